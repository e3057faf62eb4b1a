/*
 * Checks the text that KiBesprechen.Text puts together for the clipboard. It also checks that
 * KiAuswertung.SchluesselSpeichern refuses a bad key with a specific message and stays not signed
 * in. Each refusal runs in its own temporary folder, which is deleted afterwards.
 */
using System;
using System.IO;
using Xunit;

/// <summary>
/// "Mit KI besprechen" and the own API key: what lands on the clipboard, and how an empty or
/// malformed key is refused before anything is stored.
/// </summary>
public class KiBesprechenTests
{
    [Fact]
    public void Text_StelltDieEinleitungMitLeerzeileVorDenUnveraendertenBericht()
    {
        string bericht = "# Auswertung probe.trc\r\n\r\n## Teilnehmer\r\nTraktor, Feldspritze";
        // The result is the introduction, then one blank line (two CRLF), then the report
        // unchanged.
        Assert.Equal(KiBesprechen.Einleitung + "\r\n\r\n" + bericht, KiBesprechen.Text(bericht));
    }

    [Fact]
    public void LeererSchluessel_WirdMitDerLaengenmeldungAbgelehntUndNichtGespeichert()
    {
        // An empty key is refused with the length message, not the character message.
        PruefeAbgelehnt("", "Der API-Schlüssel hat nicht die erwartete Länge (20 bis 300 Zeichen).");
    }

    [Fact]
    public void SchluesselMitLeerzeichen_WirdMitDerZeichenmeldungAbgelehntUndNichtGespeichert()
    {
        // This key is 30 characters long, inside the length range, so only the spaces can cause
        // the refusal.
        PruefeAbgelehnt("sk-abcdef ghijkl mnopqr stuvwx", "Der API-Schlüssel darf keine Leerzeichen, Steuer- oder Sonderzeichen enthalten.");
    }

    private static void PruefeAbgelehnt(string schluessel, string meldung)
    {
        string ordner = Path.Combine(Path.GetTempPath(), "misaZa-KiBesprechenTests-" + Guid.NewGuid().ToString("N"));
        try
        {
            KiAuswertung ki = new KiAuswertung(ordner);
            KiErgebnis e = ki.SchluesselSpeichern(schluessel);
            Assert.False(e.Ok);
            Assert.Equal(meldung, e.Text);
            // A status still at NichtAngemeldet shows the refused key was not stored.
            Assert.Equal(KiZustand.NichtAngemeldet, ki.Status().Zustand);
        }
        finally
        {
            try { Directory.Delete(ordner, true); } catch (IOException) { }
        }
    }
}

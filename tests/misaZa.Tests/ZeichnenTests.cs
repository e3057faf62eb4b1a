/*
 * Checks the text layout helpers of Zeichnen against widths measured by Zeichnen.Breite itself, so
 * every target width is a fraction of a measured width rather than a fixed pixel count. Each test
 * wraps or shortens a text into such a width, then checks that every resulting line fits and that
 * the original text can be rebuilt from the pieces. UmbruchAnfaenge is tested on plain integers
 * instead, where the exact row starts can be written down.
 */
using System.Collections.Generic;
using System.Drawing;
using Xunit;

// Regeln, auf die sich die Aufrufer von Zeichnen verlassen: Umbruch in eine Breite, Kürzen mit
// Auslassung, Kürzen in der Mitte. Unter Mono braucht TextRenderer eine Anzeige (xvfb-run).
public class ZeichnenTests
{
    /// <summary>
    /// Shared by every test so that measuring and laying out use the same font; line contents vary
    /// with the installed font, which is why the tests compare widths and rebuilt text instead of
    /// fixed strings.
    /// </summary>
    private static readonly Font Schrift = new Font(FontFamily.GenericSansSerif, 10f);

    /// <summary>
    /// Many words separated by single spaces, so joining the wrapped lines with one space must
    /// reproduce it exactly.
    /// </summary>
    private const string Satz = "Der Traktor meldet seine Teilbreiten über den ISOBUS an das Terminal im Fahrerhaus";
    /// <summary>
    /// Starts with a drive prefix and ends with an extension, the two anchors KuerzeMitte is
    /// checked to keep.
    /// </summary>
    private const string Pfad = @"C:\Benutzer\Name\Dokumente\Mitschnitte\2024\Feld-Nord\aufnahme_0815.trc";

    [Fact]
    public void UmbrechenHaeltDieBreiteEinUndVerliertKeinWort()
    {
        // A third of the full width forces at least three lines; for example, a 600-pixel sentence
        // gets a 200-pixel limit.
        int breite = Zeichnen.Breite(Satz, Schrift) / 3;
        List<string> zeilen = Zeichnen.Umbrechen(Satz, Schrift, breite);

        Assert.True(zeilen.Count >= 3);
        foreach (string z in zeilen) Assert.True(Zeichnen.Breite(z, Schrift) <= breite, z);
        // Rejoining with one space works only if each break consumes exactly the single space
        // where it happens.
        Assert.Equal(Satz, string.Join(" ", zeilen.ToArray()));
    }

    [Fact]
    public void UmbrechenBrichtEinZuLangesWortInnen()
    {
        // One word with no spaces, so the only way to fit a third of its width is to split inside
        // the word.
        string wort = "Donaudampfschifffahrtsgesellschaftskapitaensmuetze";
        int breite = Zeichnen.Breite(wort, Schrift) / 3;
        List<string> zeilen = Zeichnen.Umbrechen(wort, Schrift, breite);

        Assert.True(zeilen.Count >= 3);
        foreach (string z in zeilen) Assert.True(Zeichnen.Breite(z, Schrift) <= breite, z);
        // Concat rather than Join, because the pieces of a split word go back together without a
        // separator.
        Assert.Equal(wort, string.Concat(zeilen.ToArray()));
    }

    [Fact]
    public void UmbrechenBehaeltZeilenumbruecheUndLeereZeilen()
    {
        // The CRLF pairs count as breaks, and the empty line between them stays as its own entry.
        Assert.Equal(new[] { "eins", "", "zwei" }, Zeichnen.Umbrechen("eins\r\n\r\nzwei", Schrift, 500).ToArray());
        // Empty input yields one empty line, not an empty list.
        Assert.Equal(new[] { "" }, Zeichnen.Umbrechen("", Schrift, 500).ToArray());
    }

    [Fact]
    public void KuerzenPasstDanachUndEndetMitAuslassung()
    {
        int breite = Zeichnen.Breite(Satz, Schrift) / 2;

        string kurz = Zeichnen.Kuerze(Satz, Schrift, breite);
        Assert.True(Zeichnen.Breite(kurz, Schrift) <= breite);
        Assert.EndsWith(Zeichnen.Auslassung, kurz);
        // Everything before the ellipsis must be an unchanged prefix of the sentence.
        Assert.StartsWith(kurz.Substring(0, kurz.Length - Zeichnen.Auslassung.Length), Satz);

        string amWort = Zeichnen.KuerzeWort(Satz, Schrift, breite);
        Assert.True(Zeichnen.Breite(amWort, Schrift) <= breite);
        Assert.EndsWith(Zeichnen.Auslassung, amWort);
        // Geschnitten wird nur nach einem ganzen Wort.
        string vorn = amWort.Substring(0, amWort.Length - Zeichnen.Auslassung.Length);
        Assert.StartsWith(vorn, Satz);
        Assert.Equal(' ', Satz[vorn.Length]);
    }

    [Fact]
    public void KuerzenLaesstPassendenTextUnveraendert()
    {
        // The exact full width is the boundary case: text that fits to the pixel comes back
        // unchanged, with no ellipsis.
        int breite = Zeichnen.Breite(Satz, Schrift);
        Assert.Equal(Satz, Zeichnen.Kuerze(Satz, Schrift, breite));
        Assert.Equal(Satz, Zeichnen.KuerzeWort(Satz, Schrift, breite));
        Assert.Equal(Pfad, Zeichnen.KuerzeMitte(Pfad, Schrift, Zeichnen.Breite(Pfad, Schrift)));
    }

    [Fact]
    public void KuerzeMitteBehaeltAnfangUndEnde()
    {
        int breite = Zeichnen.Breite(Pfad, Schrift) / 2;
        string kurz = Zeichnen.KuerzeMitte(Pfad, Schrift, breite);

        Assert.True(Zeichnen.Breite(kurz, Schrift) <= breite);
        int stelle = kurz.IndexOf(Zeichnen.Auslassung, System.StringComparison.Ordinal);
        // Requires a non-empty head before the ellipsis.
        Assert.True(stelle > 0);
        string anfang = kurz.Substring(0, stelle);
        string ende = kurz.Substring(stelle + Zeichnen.Auslassung.Length);
        Assert.StartsWith(@"C:\", anfang);
        Assert.EndsWith(".trc", ende);
        // Head and tail must be unaltered pieces of the path's start and end.
        Assert.StartsWith(anfang, Pfad);
        Assert.EndsWith(ende, Pfad);
    }

    [Fact]
    public void BegrenztKuerztDieLetzteZeile()
    {
        // A quarter of the width would need about four lines; with the limit of two, the second
        // line is shortened to end with the ellipsis, and gekuerzt reports the loss.
        int breite = Zeichnen.Breite(Satz, Schrift) / 4;
        bool gekuerzt;
        List<string> zeilen = Zeichnen.Begrenzt(Satz, Schrift, breite, 2, out gekuerzt);

        Assert.True(gekuerzt);
        Assert.Equal(2, zeilen.Count);
        Assert.EndsWith(Zeichnen.Auslassung, zeilen[1]);
        foreach (string z in zeilen) Assert.True(Zeichnen.Breite(z, Schrift) <= breite, z);

        // A single short word fits on one line, so nothing is dropped.
        Zeichnen.Begrenzt("kurz", Schrift, breite, 2, out gekuerzt);
        Assert.False(gekuerzt);
    }

    [Fact]
    public void UmbruchAnfaengeFuelltReihenMitAbstand()
    {
        // 100 + 10 + 100 passt in 250, die dritte nicht mehr; 300 ist allein zu breit und steht allein.
        Assert.Equal(new[] { 0, 2, 3, 4 }, Zeichnen.UmbruchAnfaenge(new[] { 100, 100, 100, 300, 50 }, 10, 250));
        // No widths give no row starts.
        Assert.Empty(Zeichnen.UmbruchAnfaenge(new int[0], 10, 250));
    }
}

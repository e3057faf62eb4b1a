/*
 * Turns exceptions from the adapter, the firmware check and the capture file into a screen state,
 * a short message and two lines of instructions. Zuordne picks the case first by exception type,
 * then by how the message text begins. The checks run in order and the first match wins.
 * Klassifiziere adds the exception type and text only for the fallback case. KlassifiziereReset
 * puts the warning not to connect the adapter in front of the first line of the instructions.
 */
using System;

// FEHLERTEXTE. Ausnahmen aus Adapter, Firmware-Prüfung und Mitschnittdatei werden einem Bedienzustand,
// einer Kurzmeldung und einer zweizeiligen Anleitung zugeordnet.

/// <summary>Ordnet Ausnahmen verständliche Meldungen zu.</summary>
public static class Fehlertexte
{
    private const string UnerwartetKurz = "Unerwarteter Fehler am Adapter";
    public const string NichtAnschliessen = "Adapter nicht am Schlepper anschließen.";

    /// <summary>Fehlerbild zur Ausnahme; bei unerwarteten Fehlern steht Typ und Text der Ausnahme in der Ursache.</summary>
    public static Fehlerbild Klassifiziere(Exception e)
    {
        Fehlerbild bild = Zuordne(e);
        // The fallback case is found by comparing Kurz with the constant, so no other branch may
        // use the same short text.
        if (bild.Kurz == UnerwartetKurz)
            bild.Ursache = e.GetType().Name + ": " + (e.Message ?? "");
        return bild;
    }

    private static Fehlerbild Zuordne(Exception e)
    {
        string meldung = e.Message ?? "";
        // The type check comes before the text checks, so a disconnect is recognised whatever its
        // message says.
        if (e is AdapterGetrenntException)
            return Bild(BedienZustand.KeinAdapter, "Adapter getrennt",
                        Meldetext.Zwei("Adapter wieder einstecken.", "Er wurde abgezogen."));
        // These prefix checks only work while the messages thrown elsewhere begin with exactly
        // these words.
        if (meldung.StartsWith("Kein Gerät mit"))
            return KeinAdapter();
        if (meldung.StartsWith("Mehr als ein passendes Gerät"))
            return Bild(BedienZustand.Fehler, "Mehrere Adapter gefunden",
                        Meldetext.Zwei("Nur einen Adapter einstecken.", "Dann „Adapter prüfen“ drücken."));
        if (meldung.StartsWith("CreateFile fehlgeschlagen"))
            return Bild(BedienZustand.Fehler, "Adapter wird von einem anderen Programm benutzt",
                        Meldetext.Zwei("Das andere Programm beenden.", "Dann „Adapter prüfen“; hilft das nicht: Adapter neu einstecken."));
        if (meldung.StartsWith("WinUsb_Initialize fehlgeschlagen"))
            return Bild(BedienZustand.Fehler, "Treiber passt nicht (kein WinUSB)",
                        Meldetext.Zwei("Treiber „WinUsb-Gerät“ zuordnen.", "Im Gerätemanager; siehe README, Voraussetzungen."));
        // This comes before the IOException check, so a firmware message wins even when it arrives
        // as an IOException.
        if (IstFirmwarePruefung(meldung))
            return Bild(BedienZustand.Fehler, "Firmware-Prüfung fehlgeschlagen",
                        Meldetext.Zwei("Adapter neu einstecken, „Adapter prüfen“.", "Nichts gesendet. Hilft es nicht: Protokoll weitergeben."));
        if (e is System.IO.IOException || e is UnauthorizedAccessException)
            return Bild(BedienZustand.Fehler, "Mitschnittdatei nicht beschreibbar",
                        Meldetext.Zwei("Ordner und freien Speicherplatz prüfen.", meldung));
        return Bild(BedienZustand.Fehler, UnerwartetKurz,
                    Meldetext.Zwei("Adapter neu einstecken, „Adapter prüfen“.", "Bleibt es so: Protokoll (Seite „Protokoll“) weitergeben."));
    }

    /// <summary>Wie Klassifiziere; bei einem Fehler steht zuerst der Hinweis, den Adapter nicht anzuschließen.</summary>
    public static Fehlerbild KlassifiziereReset(Exception e)
    {
        Fehlerbild bild = Klassifiziere(e);
        // The no-adapter states keep their instructions unchanged.
        if (bild.Ziel == BedienZustand.Fehler)
        {
            string erste, zweite;
            // Only the first line is kept; the second is dropped to make room for the warning.
            Meldetext.Teile(bild.Anleitung, out erste, out zweite);
            bild.Anleitung = Meldetext.Zwei(NichtAnschliessen, erste);
        }
        return bild;
    }

    private static bool IstFirmwarePruefung(string meldung)
    {
        return meldung.StartsWith("Firmware-Abfrage") || meldung.StartsWith("Unerwartete")
            || meldung.StartsWith("Firmware-Hauptversion") || meldung.StartsWith("Kommando-Endpunkt")
            || meldung.StartsWith("Daten-Endpunkt");
    }

    public static Fehlerbild KeinAdapter()
    {
        return Bild(BedienZustand.KeinAdapter, "Kein Adapter gefunden",
                    Meldetext.Zwei("Adapter einstecken.", "misaZa erkennt ihn von selbst."));
    }

    private static Fehlerbild Bild(BedienZustand ziel, string kurz, string anleitung)
    {
        return new Fehlerbild { Ziel = ziel, Kurz = kurz, Anleitung = anleitung };
    }
}

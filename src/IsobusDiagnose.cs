using System;
using System.Collections.Generic;

/// <summary>
/// Ein Fehlercode aus einer DM1/DM2-Meldung (je vier Bytes): SPN, FMI,
/// Umwandlungsbit und Auftrittszähler.
/// </summary>
public sealed class IsobusFehlercode
{
    public uint Roh;
    /// <summary>19 Bit aus Bytes 1–2 und Bits 5–7 von Byte 3.</summary>
    public int Spn;
    /// <summary>5 Bit aus Byte 3.</summary>
    public int Fmi;
    /// <summary>Bit 7 von Byte 4.</summary>
    public bool Umwandlung;
    /// <summary>7 Bit aus Byte 4: Auftrittszähler.</summary>
    public int Zaehler;
}

/// <summary>Eine DM1/DM2-Meldung: Lampenzustand (Bytes 1–2) und Fehlercodes (ab Byte 3, je vier Bytes).</summary>
public sealed class IsobusDiagnoseMeldung
{
    public List<IsobusFehlercode> Codes = new List<IsobusFehlercode>();
    /// <summary>true, wenn die Daten kürzer als zwei Lampenbytes und ein Fehlercode sind.</summary>
    public bool ZuKurz;
    /// <summary>false, wenn beide Lampenbytes 255 sind.</summary>
    public bool HatLampen;
    /// <summary>Lampenstatus: MIL, Rot-Stopp, Gelb-Warnung, Schutz (je zwei Bit).</summary>
    public byte Lampen;
    /// <summary>Blinkcode der Lampen (je zwei Bit).</summary>
    public byte Blinken;
    /// <summary>Restbytes hinter dem letzten vollständigen Fehlercode nicht alle 0xFF.</summary>
    public bool Rest;
    /// <summary>Alle vorhandenen Fehlercode-Wörter sind Leer-Markierungen.</summary>
    public bool KeinFehler;
}

public static class IsobusDiagnose
{
    public const uint PgnDm1 = 65226;
    public const uint PgnDm2 = 65227;
    /// <summary>Höchstwert des 7-Bit-Auftrittszählers.</summary>
    public const int ZaehlerNichtVerfuegbar = 0x7F;
    /// <summary>Lampenbytes (MIL, RSL, AWL, PL; je zwei Bit).</summary>
    private const int LampenBytes = 2;
    /// <summary>Je Fehlercode vier Bytes.</summary>
    private const int CodeBytes = 4;
    private const int KeinSpn = 524287;
    private const int FmiFuellwert = 0x1F;

    public static bool IstDiagnose(uint pgn) { return pgn == PgnDm1 || pgn == PgnDm2; }

    /// <summary>
    /// DM1/DM2 aus den Nutzdaten: zwei Lampenbytes, dann je vier Bytes
    /// (SPN, FMI, Umwandlungsbit, Vorkommen). Leer-Markierungen werden nicht als Fehlercode
    /// übernommen; bestehen alle Wörter daraus, ist die Meldung „kein Fehler“.
    /// </summary>
    public static IsobusDiagnoseMeldung Dekodiere(byte[] d)
    {
        var m = new IsobusDiagnoseMeldung();
        // Below two lamp bytes plus one four-byte code the message is flagged too short and
        // nothing else is filled in, so HatLampen stays false and Codes stays empty.
        if (d == null || d.Length < LampenBytes + CodeBytes) { m.ZuKurz = true; return m; }
        m.HatLampen = !(d[0] == 255 && d[1] == 255);
        m.Lampen = d[0];
        m.Blinken = d[1];
        // Only whole four-byte words count; e.g. 11 bytes give (11-2)/4 = 2 codes, and the last
        // byte is checked as remainder below.
        int anzahlCodes = (d.Length - LampenBytes) / CodeBytes;
        int leerMarken = 0;
        for (int i = 0; i < anzahlCodes; i++)
        {
            var c = Code(d, LampenBytes + i * CodeBytes);
            // Empty-marker words are counted apart from real codes, so a message made only of
            // markers reads as "no fault" instead of as a message with zero codes.
            if (IstKeinFehler(c)) leerMarken++;
            else m.Codes.Add(c);
        }
        // KeinFehler needs at least one marker and no real code; a message with both stays a fault
        // message.
        m.KeinFehler = leerMarken > 0 && m.Codes.Count == 0;
        // Trailing bytes after the last whole code are expected to be 0xFF padding; any other
        // value sets Rest.
        for (int i = LampenBytes + anzahlCodes * CodeBytes; i < d.Length; i++)
            if (d[i] != 0xFF) m.Rest = true;
        return m;
    }

    private static IsobusFehlercode Code(byte[] d, int p)
    {
        return new IsobusFehlercode
        {
            Roh = (uint)(d[p] | (d[p + 1] << 8) | (d[p + 2] << 16) | ((d[p + 3] & 0x80) << 24)),
            Spn = d[p] | (d[p + 1] << 8) | ((d[p + 2] >> 5) << 16),
            Fmi = d[p + 2] & FmiFuellwert,
            Umwandlung = (d[p + 3] & 0x80) != 0,
            Zaehler = d[p + 3] & ZaehlerNichtVerfuegbar
        };
    }

    /// <summary>
    /// Leer-Markierung eines Wortes: SPN 0, FMI 0, Zähler 0, Umwandlungsbit 0
    /// oder SPN 524287, FMI 31, Zähler 127, Umwandlungsbit 1.
    /// </summary>
    private static bool IstKeinFehler(IsobusFehlercode c)
    {
        // All-zero word: no SPN, no FMI, counter zero, conversion bit clear.
        bool alleNull = c.Spn == 0 && c.Fmi == 0 && c.Zaehler == 0 && !c.Umwandlung;
        // All-ones word: SPN 524287 (19 bits set), FMI 31, counter 127 and conversion bit set.
        bool alleEins = c.Spn == KeinSpn && c.Fmi == FmiFuellwert
                         && c.Zaehler == ZaehlerNichtVerfuegbar && c.Umwandlung;
        return alleNull || alleEins;
    }

    /// <summary>Klartext zum FMI; 22–30 bleiben nicht belegt.</summary>
    public static string FmiText(int fmi)
    {
        switch (fmi)
        {
            case 0: return "Wert gültig, aber über dem Normalbereich (schwerste Stufe)";
            case 1: return "Wert gültig, aber unter dem Normalbereich (schwerste Stufe)";
            case 2: return "Daten sprunghaft, unstetig oder falsch";
            case 3: return "Spannung über Normal oder Kurzschluss nach Plus";
            case 4: return "Spannung unter Normal oder Kurzschluss nach Masse";
            case 5: return "Strom unter Normal oder Unterbrechung";
            case 6: return "Strom über Normal oder Kurzschluss nach Masse";
            case 7: return "Mechanisches System reagiert nicht oder falsch eingestellt";
            case 8: return "Frequenz, Pulsbreite oder Periode außerhalb der Grenzen";
            case 9: return "Aktualisierungsrate falsch";
            case 10: return "Änderungsrate außerhalb der Grenzen";
            case 11: return "Ursache nicht bekannt";
            case 12: return "Defektes Gerät oder Bauteil";
            case 13: return "Nicht kalibriert oder falsch kalibriert";
            case 14: return "Besondere Anweisungen";
            case 15: return "Wert gültig, aber über dem Normalbereich (leichteste Stufe)";
            case 16: return "Wert gültig, aber über dem Normalbereich (mittlere Stufe)";
            case 17: return "Wert gültig, aber unter dem Normalbereich (leichteste Stufe)";
            case 18: return "Wert gültig, aber unter dem Normalbereich (mittlere Stufe)";
            case 19: return "Über das Netz empfangene Daten fehlerhaft";
            case 20: return "Wert driftet nach oben (Annahme, zu prüfen)";
            case 21: return "Wert driftet nach unten (Annahme, zu prüfen)";
            case 31: return "Zustand liegt vor (kein genauerer FMI)";
            // Also reached for values outside 0 to 31.
            default: return "nicht belegt (keine freie Quelle für diesen FMI)";
        }
    }

    /// <summary>Lampenstatus (2 Bit: 0 aus, 1 an, 2 reserviert, 3 nicht angegeben) mit Blinkcode.</summary>
    public static string LampeText(int status, int blinken)
    {
        if (status == 0) return "aus";
        // Any status other than 0 or 1 is named here; callers pass only two-bit values, so that is
        // 2 or 3.
        if (status != 1) return status == 2 ? "reserviert (Annahme, zu prüfen)" : "nicht angegeben (Annahme, zu prüfen)";
        if (blinken == 0) return "an, langsam blinkend";
        if (blinken == 1) return "an, schnell blinkend";
        return blinken == 3 ? "an, dauernd" : "an (Blinkcode reserviert, Annahme, zu prüfen)";
    }

    public static string LampenText(byte lampen, byte blinken)
    {
        string[] n = { "MIL", "Rot-Stopp", "Gelb-Warnung", "Schutz" };
        List<string> t = new List<string>();
        for (int i = 0; i < n.Length; i++)
        {
            // MIL sits in the top two bits, then each lamp two bits lower: shifts 6, 4, 2, 0.
            int sh = 6 - 2 * i;
            t.Add(n[i] + " " + LampeText((lampen >> sh) & 3, (blinken >> sh) & 3));
        }
        return string.Join("; ", t.ToArray());
    }
}

/*
 * Turns the lines of a .asc log into Rekord objects. AscZustand carries per-file state from line
 * to line: number base, relative-timestamp sum and whether the header is over. So one instance
 * must be fed the lines of one file in order. Zeile returns the TrcLeser result codes, and Rahmen
 * checks the fields of a data frame. Zahl parses IDs, DLC and bytes in the current base.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

// Zeilen von .asc-Dateien. Gelesen werden CAN-Datenrahmen; Fehlerrahmen, entfernte Rahmen
// und alle übrigen Zeilen werden übersprungen.
//   CAN:    "{Zeit} {Kanal} {ID}[x] {Rx|Tx} d {DLC} {Bytes …}"
public sealed class AscZustand
{
    /// <summary>
    /// When set, each timestamp is a delta and Summe holds the running absolute time in seconds.
    /// </summary>
    public bool Relativ;
    public double Summe;
    public bool KopfVorbei;
    /// <summary>
    /// Hexadecimal until a base line says dec.
    /// </summary>
    public int Basis = 16;
}

public static class AscLeser
{
    private const RegexOptions Optionen = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.ECMAScript;

    private static bool Beginnt(string z, string anfang)
    {
        return z.StartsWith(anfang, StringComparison.OrdinalIgnoreCase);
    }

    // Ob eine Zeile eine .asc-Datei beginnen kann: Kopfzeile oder Nachricht.
    public static bool IstBeginn(string z)
    {
        // Accepts any "base " line here without checking hex or dec.
        return Beginnt(z, "date ") || Beginnt(z, "base ") || Beginnt(z, "//")
            || Beginnt(z, "begin triggerblock") || Beginnt(z, "internal events logged")
            || Beginnt(z, "no internal events logged") || Nachricht.IsMatch(z);
    }

    private static bool IstKopfZeile(AscZustand s, string z)
    {
        // A base line without a timestamps part leaves Relativ false.
        Match b = BasisZeile.Match(z);
        if (b.Success)
        {
            s.Basis = string.Equals(b.Groups[1].Value, "dec", StringComparison.OrdinalIgnoreCase) ? 10 : 16;
            s.Relativ = string.Equals(b.Groups[2].Value, "relative", StringComparison.OrdinalIgnoreCase);
            return true;
        }
        // Header lines are recognised only until the first other line; after that they fall
        // through to the message check and are skipped.
        return Beginnt(z, "date ") || Beginnt(z, "//") || Beginnt(z, "internal events logged")
            || Beginnt(z, "no internal events logged") || Beginnt(z, "begin triggerblock");
    }

    // 0 = Rekord, 1 = überspringen, 2 = defekt, 3 = Kopfzeile.
    public static int Zeile(AscZustand s, string z, out Rekord r)
    {
        r = null;
        // An end-of-trigger-block line counts as a header line even after the header phase.
        if (Beginnt(z, "end triggerblock")) return TrcLeser.Kopf;
        if (!s.KopfVorbei)
        {
            if (IstKopfZeile(s, z)) return TrcLeser.Kopf;
            // The first non-header line ends the header phase for good, whether it is a message or
            // not.
            s.KopfVorbei = true;
        }
        // ECMAScript mode limits \d and \w to ASCII. A line passes with a channel number and an ID
        // before Rx/Tx, with ErrorFrame, or with CANFD.
        if (!Nachricht.IsMatch(z)) return TrcLeser.Uebersprungen;
        string[] t = z.Split(Leer, StringSplitOptions.RemoveEmptyEntries);
        double ms = double.Parse(t[0], NumberStyles.Float, CultureInfo.InvariantCulture);
        if (s.Relativ) { s.Summe += ms; ms = s.Summe; }
        // t[1] ist der Kanal: kein reines Ziffernwort (etwa CANFD) oder ein Fehlerrahmen → überspringen.
        if (!IstZiffern(t[1]) || string.Equals(t[2], "ErrorFrame", StringComparison.OrdinalIgnoreCase)) return TrcLeser.Uebersprungen;
        // Seconds become milliseconds: 1.234 gives 1234.
        return Rahmen(s, t, ms * 1000, out r);
    }

    private static bool IstZiffern(string text)
    {
        foreach (char c in text)
            if (c < '0' || c > '9') return false;
        return text.Length > 0;
    }

    // Feldfolge: t[2] ID, t[3] Rx/Tx, t[4] d oder r, t[5] DLC, t[6..] Datenbytes.
    private static int Rahmen(AscZustand s, string[] t, double ms, out Rekord r)
    {
        r = null;
        if (t.Length < 5) return TrcLeser.Fehler;
        char art = char.ToLowerInvariant(t[4][0]);
        if (art == 'r') return TrcLeser.Uebersprungen; // entfernter Rahmen enthält keine Daten
        if (art != 'd' || t.Length < 6) return TrcLeser.Fehler;
        string text = t[2];
        // A trailing x marks an extended ID and is stripped before parsing.
        bool erweitert = text[text.Length - 1] == 'x' || text[text.Length - 1] == 'X';
        if (erweitert) text = text.Substring(0, text.Length - 1);
        // Bad digits make uint.Parse throw instead of returning Fehler.
        uint kennung = Zahl(s, text);
        // 0x7FF and 0x1FFFFFFF are the 11-bit and 29-bit CAN identifier limits.
        if (kennung > (uint)(erweitert ? 0x1FFFFFFF : 0x7FF)) return TrcLeser.Fehler;
        // The DLC is read in the same base and clamped: a DLC of 15 reads 8 bytes.
        int laenge = (int)Math.Min(Zahl(s, t[5]), 8U); // höchstens 8 Datenbytes
        if (t.Length < 6 + laenge) return TrcLeser.Fehler;
        byte[] nutzdaten = new byte[laenge];
        for (int i = 0; i < laenge; i++)
        {
            uint b = Zahl(s, t[6 + i]);
            if (b > 255U) return TrcLeser.Fehler;
            nutzdaten[i] = (byte)b;
        }
        r = TrcLeser.Neu(ms, kennung, erweitert, nutzdaten);
        return TrcLeser.Gut;
    }

    private static uint Zahl(AscZustand s, string text)
    {
        // AllowHexSpecifier takes bare hex digits without a 0x prefix; None takes plain decimal
        // digits only, with no sign or spaces.
        NumberStyles art = s.Basis == 16 ? NumberStyles.AllowHexSpecifier : NumberStyles.None;
        return uint.Parse(text, art, CultureInfo.InvariantCulture);
    }

    private static readonly char[] Leer = new char[] { ' ', '\t' };
    private static readonly Regex Nachricht = new Regex(
        @"^\d+\.\d+\s+(\d+\s+(\w+\s+(Tx|Rx)|ErrorFrame)|CANFD)", Optionen);
    private static readonly Regex BasisZeile = new Regex(
        @"^base\s+(hex|dec)(?:\s+timestamps\s+(absolute|relative))?", Optionen);
}

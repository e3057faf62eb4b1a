using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>Zählung beim Lesen eines Mitschnitts: erkannte, übersprungene und
/// fehlerhafte Zeilen sowie das erkannte Format.
/// </summary>
public sealed class LeseStatistik
{
    /// <summary>Gezählte Zeilen ohne leere und Kopfzeilen.</summary>
    public long Zeilen;
    /// <summary>Gelieferte Rahmen.</summary>
    public long Rahmen;
    public long Fehlerzeilen;
    /// <summary>RTR, Fernrahmen, Fehlerrahmen oder unbekannter Zeilentyp.</summary>
    public long Uebersprungen;
    /// <summary>Erkanntes Format; "" solange der Kopf nicht bestimmt werden konnte.</summary>
    public string Format = "";
    /// <summary>Nur gefüllt, wenn das Format nicht gelesen werden kann.</summary>
    public string FormatFehler = "";
}

/// <summary>
/// Liest CAN-Mitschnitte: PCAN-TRC in den Versionen 1.0, 1.1, 1.3, 2.0 und 2.1,
/// die candump-Textform (Linux) und Vector-ASC. Das Format folgt aus dem Kopf
/// oder der ersten Datenzeile.
/// </summary>
public static class TrcLeser
{
    internal const int Gut = 0;
    internal const int Uebersprungen = 1;   // RTR, Fehlerrahmen, Fernrahmen
    internal const int Fehler = 2;
    /// <summary>
    /// Marks lines that belong to the format itself. They count neither as data nor as errors.
    /// </summary>
    internal const int Kopf = 3;            // gehört weder zur Abfolge noch zu den Zählungen

    /// <summary>
    /// Liest den Mitschnitt; erweiterte Kennungen sind auf 29 Bit, Standardkennungen
    /// auf 11 Bit begrenzt.
    /// </summary>
    public static IEnumerable<Rekord> Lese(string pfad, LeseStatistik stat)
    {
        // Latin-1 maps every byte to one character, so no input bytes cause decoding errors. The
        // 64 KB buffer suits large traces.
        using (StreamReader leser = new StreamReader(pfad, Encoding.GetEncoding("iso-8859-1"),
            false, 64 * 1024))
        {
            // The reader stays open only while the caller iterates, because of the using block in
            // an iterator.
            foreach (Rekord r in Lese(leser, Path.GetExtension(pfad), stat))
            {
                yield return r;
            }
        }
    }

    /// <summary>
    /// Liest aus einem Textstrom; die Endung wird nicht ausgewertet, das Format
    /// folgt aus dem Inhalt.
    /// </summary>
    public static IEnumerable<Rekord> Lese(TextReader leser, string endung, LeseStatistik stat)
    {
        string version = null;
        string[] spalten = null;    // aus einem TRC-2.x-Kopf: benanntes Spaltenformat
        string format = null;
        AscZustand asc = null;
        string zeile;
        while ((zeile = leser.ReadLine()) != null)
        {
            // Trimming first means indented header lines are also seen as ';' lines.
            string z = zeile.Trim();
            if (z.Length == 0)
            {
                continue;
            }
            // Zeilen mit ";" am Anfang sind Kopf oder Kommentar.
            if (z[0] == ';')
            {
                // Header lines set the version and columns only until the first data line; after
                // that the format is fixed.
                KopfZeile(z, ref version, ref spalten);
                continue;
            }
            if (format == null)
            {
                // The format is chosen once, from the headers seen so far and the first
                // non-comment line.
                format = Waehle(version, ref spalten, z, stat);
                if (format == null)
                {
                    // An unreadable format stops reading; the reason is left in stat.FormatFehler.
                    yield break;
                }
                if (format == "asc")
                {
                    asc = new AscZustand();
                }
            }
            Rekord r;
            int ergebnis = ParseZeile(format, spalten, asc, z, out r);
            if (ergebnis == Kopf)
            {
                continue;
            }
            stat.Zeilen++;
            if (ergebnis == Gut)
            {
                stat.Rahmen++;
                yield return r;
            }
            else if (ergebnis == Uebersprungen)
            {
                stat.Uebersprungen++;
            }
            else
            {
                stat.Fehlerzeilen++;
            }
        }
        if (format == null)
        {
            // No data lines at all, even if headers were present, reports the format "leer".
            stat.Format = "leer";
        }
    }

    private static void KopfZeile(string z, ref string version, ref string[] spalten)
    {
        if (z.StartsWith(";$FILEVERSION", StringComparison.Ordinal))
        {
            // eq > 0 skips lines without '=', leaving the earlier value in place.
            int eq = z.IndexOf('=');
            if (eq > 0)
            {
                version = z.Substring(eq + 1).Trim();
            }
        }
        else if (z.StartsWith(";$COLUMNS", StringComparison.Ordinal))
        {
            int eq = z.IndexOf('=');
            if (eq > 0)
            {
                // Column names are split on commas without trimming, so "N, O" would give " O" and
                // that name would not match.
                spalten = z.Substring(eq + 1).Trim().Split(',');
            }
        }
    }

    private static string Waehle(string version, ref string[] spalten, string erste, LeseStatistik stat)
    {
        // Ohne Versionskopf und ohne TRC-Datenzeile: candump oder ASC prüfen.
        if (version == null && !TrcDatenMuster.IsMatch(erste))
        {
            if (CandumpMuster.IsMatch(erste))
            {
                stat.Format = "candump";
                return "candump";
            }
            if (AscLeser.IstBeginn(erste))
            {
                stat.Format = "asc";
                return "asc";
            }
            stat.Format = "unbekannt";
            stat.FormatFehler = "weder PCAN-.trc noch candump -l noch Vector-.asc erkannt";
            return null;
        }
        if (version == null)
        {
            // A TRC data line with no version header is read with the 1.0 layout.
            version = "1.0";    // ältere PCAN-Dateien haben keinen Kopf
        }
        if (version != "1.0" && version != "1.1" && version != "1.3" && version != "2.0" && version != "2.1")
        {
            stat.FormatFehler = "TRC-Version " + version + " wird nicht unterstützt";
            stat.Format = "trc " + version;
            return null;
        }
        // Ohne COLUMNS-Zeile gelten für TRC 2.x die Standardspalten der Version.
        if (version.StartsWith("2", StringComparison.Ordinal) && spalten == null)
        {
            // 2.0 has no bus or reserved columns; 2.1 adds B and R and uses L for the length.
            spalten = version == "2.0"
                ? new string[] { "N", "O", "T", "I", "d", "l", "D" }
                : new string[] { "N", "O", "T", "B", "I", "d", "R", "L", "D" };
        }
        stat.Format = "trc " + version;
        return version;
    }

    /// <summary>
    /// Ergebnis je Zeile: Gut, Uebersprungen, Fehler oder Kopf.
    /// </summary>
    private static int ParseZeile(string format, string[] spalten, AscZustand asc, string z, out Rekord r)
    {
        r = null;
        try
        {
            if (format == "asc")
            {
                // Each parser returns one of the four result codes. A malformed number or missing
                // field throws and is counted as a line error.
                return AscLeser.Zeile(asc, z, out r);
            }
            if (format == "candump")
            {
                return ParseCandump(z, out r);
            }
            if (format.StartsWith("2", StringComparison.Ordinal))
            {
                return ParseV2(spalten, z, out r);
            }
            return ParseV1(format, z, out r);
        }
        catch (FormatException)
        {
            return Fehler;
        }
        catch (OverflowException)
        {
            return Fehler;
        }
        catch (IndexOutOfRangeException)
        {
            return Fehler;
        }
    }

    // Dezimalpunkt, unabhängig von der Systemkultur.
    private static double Zahl(string s)
    {
        return Double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    private static uint Hex(string s)
    {
        return UInt32.Parse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
    }

    private static Rekord Neu(double ms, string kennung, bool erweitert, byte[] daten)
    {
        return Neu(ms, Hex(kennung), erweitert, daten);
    }

    /// <summary>
    /// Erweiterte Kennungen werden auf 29 Bit, Standardkennungen auf 11 Bit begrenzt.
    /// </summary>
    internal static Rekord Neu(double ms, uint k, bool erweitert, byte[] daten)
    {
        return new Rekord
        {
            Art = RekordArt.Rahmen,
            Ms = ms,
            Erweitert = erweitert,
            Kennung = erweitert ? k & 0x1FFFFFFFu : k & 0x7FFu,
            Daten = daten,
            Laenge = daten.Length
        };
    }

    private static byte[] HexBytes(string[] teile, int von, int anzahl)
    {
        // The upper limit of 64 allows CAN FD frames. A DLC larger than the fields present is an
        // error, not a short frame.
        if (anzahl < 0 || anzahl > 64 || teile.Length < von + anzahl)
        {
            throw new FormatException("Datenbytes fehlen");
        }
        byte[] b = new byte[anzahl];
        for (int i = 0; i < anzahl; i++)
        {
            // Each byte field must have at most two hex digits, otherwise wider values would be
            // cut silently by the cast.
            if (teile[von + i].Length > 2)
            {
                throw new FormatException("kein Hexbyte");
            }
            b[i] = (byte)Hex(teile[von + i]);
        }
        return b;
    }

    private static int ParseV1(string version, string z, out Rekord r)
    {
        r = null;
        string[] t = z.Split(Leer, StringSplitOptions.RemoveEmptyEntries);
        // 1.0: Nummer Zeit Kennung DLC Datenbytes
        // 1.1: Nummer Zeit Rx|Tx Kennung DLC Datenbytes
        // 1.3: Nummer Zeit Bus Rx|Tx Kennung Reserviert DLC Datenbytes
        int iZeit = 1, iKennung, iDlc, ibytes;
        if (version == "1.0")
        {
            iKennung = 2; iDlc = 3; ibytes = 4;
        }
        else if (version == "1.1")
        {
            if (t[2] != "Tx" && t[2] != "Rx")
            {
                return Fehler;
            }
            iKennung = 3; iDlc = 4; ibytes = 5;
        }
        else
        {
            if (t[3] != "Tx" && t[3] != "Rx")
            {
                return Fehler;
            }
            // In 1.3 a reserved column sits between the ID and the DLC, so the DLC is at index 6.
            iKennung = 4; iDlc = 6; ibytes = 7;
        }
        // Kennung FFFFFFFF und RTR-Rahmen tragen keine verwertbaren Daten.
        if (String.Equals(t[iKennung], "FFFFFFFF", StringComparison.OrdinalIgnoreCase))
        {
            return Uebersprungen;
        }
        int dlc = Int32.Parse(t[iDlc], NumberStyles.Integer, CultureInfo.InvariantCulture);
        if (t.Length > ibytes && t[ibytes] == "RTR")
        {
            return Uebersprungen;
        }
        // More than four hex digits means an extended identifier, so 07FF counts as standard and
        // 00000123 as extended.
        r = Neu(Zahl(t[iZeit]), t[iKennung], t[iKennung].Length > 4, HexBytes(t, ibytes, dlc));
        return Gut;
    }

    private static int Index(string[] spalten, string name)
    {
        for (int i = 0; i < spalten.Length; i++)
        {
            if (spalten[i] == name)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Teilt die Zeile in höchstens max Felder; das letzte Feld (die Datenbytes)
    /// behält seine inneren Leerzeichen.
    /// </summary>
    private static string[] TeileBegrenzt(string z, int max)
    {
        List<string> teile = new List<string>();
        int i = 0;
        while (i < z.Length && teile.Count < max - 1)
        {
            while (i < z.Length && (z[i] == ' ' || z[i] == '\t'))
            {
                i++;
            }
            if (i >= z.Length)
            {
                break;
            }
            int von = i;
            while (i < z.Length && z[i] != ' ' && z[i] != '\t')
            {
                i++;
            }
            teile.Add(z.Substring(von, i - von));
        }
        while (i < z.Length && (z[i] == ' ' || z[i] == '\t'))
        {
            i++;
        }
        if (i < z.Length)
        {
            teile.Add(z.Substring(i));
        }
        return teile.ToArray();
    }

    private static int ParseV2(string[] spalten, string z, out Rekord r)
    {
        r = null;
        // The data column comes last, so its internal spaces survive and are joined again by
        // HexAusText.
        string[] t = TeileBegrenzt(z, spalten.Length);
        int iTyp = Index(spalten, "T"), iZeit = Index(spalten, "O"), iKennung = Index(spalten, "I");
        int iDaten = Index(spalten, "D"), iLaenge = Index(spalten, "l");
        if (iLaenge < 0)
        {
            iLaenge = Index(spalten, "L");
        }
        // Data is optional; time, type, ID and length are required.
        if (iTyp < 0 || iZeit < 0 || iKennung < 0 || iLaenge < 0)
        {
            return Fehler;
        }
        string typ = t[iTyp];
        // Nur die Datenrahmentypen DT, FD, FB und FE; alle anderen Typen werden übersprungen.
        if (typ != "DT" && typ != "FD" && typ != "FB" && typ != "FE")
        {
            return Uebersprungen;
        }
        int dlc = Int32.Parse(t[iLaenge], NumberStyles.Integer, CultureInfo.InvariantCulture);
        byte[] daten = new byte[0];
        if (dlc > 0 && iDaten >= 0 && t.Length > iDaten)
        {
            daten = HexAusText(t[iDaten], dlc);
        }
        r = Neu(Zahl(t[iZeit]), t[iKennung], t[iKennung].Length > 4, daten);
        return Gut;
    }

    private static byte[] HexAusText(string text, int laenge)
    {
        string hex = text.Replace(" ", "").Replace("\t", "");
        if (hex.Length % 2 != 0)
        {
            throw new FormatException("ungerade Hexlänge");
        }
        int n = hex.Length / 2;
        // For classic DLCs up to 8, extra data is cut to the DLC. Longer lengths keep every byte
        // given.
        if (laenge <= 8 && n > laenge)
        {
            n = laenge;
        }
        byte[] b = new byte[n];
        for (int i = 0; i < n; i++)
        {
            b[i] = (byte)Hex(hex.Substring(2 * i, 2));
        }
        return b;
    }

    private static int ParseCandump(string z, out Rekord r)
    {
        r = null;
        Match m = CandumpMuster.Match(z);
        if (!m.Success)
        {
            return Fehler;
        }
        string kennung = m.Groups[3].Value;
        string rest = m.Groups[5].Value;
        if (rest == "R")
        {
            return Uebersprungen;
        }
        // CAN FD: nach "##" steht eine Flaggenziffer vor den Daten.
        bool fd = m.Groups[4].Value == "##";
        if (fd)
        {
            // Drops the single flag digit after "##". For example, "##1AABB" gives data "AABB".
            rest = rest.Length > 0 ? rest.Substring(1) : rest;
        }
        if (rest.Length % 2 != 0)
        {
            return Fehler;
        }
        // candump seconds become milliseconds. An ID longer than three digits counts as extended,
        // for example 123 standard and 00000123 extended.
        r = Neu(Zahl(m.Groups[1].Value) * 1000, kennung, kennung.Length > 3,
            HexAusText(rest, fd ? 64 : 8));
        return Gut;
    }

    // Leerzeichen und Tabulator, wie sie die TRC-Erzeuger setzen — nicht der ganze
    // Weiße-Leerzeichen-Block, der auch Zeilenvorschübe und Umbrüche einschlösse.
    private static readonly char[] Leer = { ' ', '\t' };

    // candump-l: (Sekunden.Mikro) Schnittstelle Kennung#Daten — FD: ## und Flaggen.
    private static readonly Regex CandumpMuster = new Regex(
        @"^\((\d+(?:\.\d+)?)\)\s+(\S+)\s+([0-9A-Fa-f]+)(#{1,2})(R|[0-9A-Fa-f]*)(?:#\S*)?",
        RegexOptions.Compiled);

    // TRC-Datenzeile: Nummer, Klammer und Zeitstempel.
    private static readonly Regex TrcDatenMuster = new Regex(@"^\d+\)\s+\d", RegexOptions.Compiled);
}

/// <summary>
/// Schreibt einen Strom von Rahmen im PCAN-TRC-1.1-Satzformat.
/// </summary>
public sealed class TrcSchreiber
{
    private readonly TextWriter ausgabe;
    private readonly StringBuilder zeile = new StringBuilder(96);
    private ulong ersteZeit = 0;
    private bool ersteZeitGesetzt = false;

    public long Nummer = 0;
    public double LetzteMs = 0;

    public TrcSchreiber(TextWriter ausgabe)
    {
        this.ausgabe = ausgabe;
    }

    /// <summary>Kopf im TRC-1.1-Format; der Start gehört der Aufnahme (Lokalzeit).</summary>
    public void Kopf(DateTime start)
    {
        ausgabe.WriteLine(";$FILEVERSION=1.1");
        ausgabe.WriteLine(";$STARTTIME=" + start.ToOADate()
            .ToString("F10", CultureInfo.InvariantCulture));
        ausgabe.WriteLine(";");
        ausgabe.WriteLine(";   Erzeugt von misaZa (CAN-Adapter, Nur-Hoeren, 250 kbit/s)");
        ausgabe.WriteLine(";   Start: " + start.ToString("yyyy-MM-dd HH:mm:ss.fff",
            CultureInfo.InvariantCulture));
        ausgabe.WriteLine(";");
        ausgabe.WriteLine(";   Message Number");
        ausgabe.WriteLine(";   |         Time Offset (ms)");
        ausgabe.WriteLine(";   |         |        Type");
        ausgabe.WriteLine(";   |         |        |        ID (hex)");
        ausgabe.WriteLine(";   |         |        |        |     Data Length");
        ausgabe.WriteLine(";   |         |        |        |     |   Data Bytes (hex) ...");
        ausgabe.WriteLine(";---+--   ----+----  --+--  ----+---  +  -+ -- -- -- -- -- -- --");
    }

    /// <summary>Schreibt den Rahmen; liefert true, wenn einer geschrieben wurde.</summary>
    public bool Schreibe(Rekord r)
    {
        if (r.HatZeit && !ersteZeitGesetzt)
        {
            ersteZeit = r.Zeit;
            ersteZeitGesetzt = true;
        }
        if (r.Art != RekordArt.Rahmen)
        {
            return false;
        }
        Nummer++;
        // Times are relative to the first timed record, even if that record was not a frame.
        // Dividing by 1000 shows Zeit is in microseconds.
        r.Ms = (long)(r.Zeit - ersteZeit) / 1000.0;
        LetzteMs = r.Ms;
        // The shared StringBuilder is reused for every line, so this writer is single-threaded.
        ausgabe.WriteLine(Formatiere(zeile, Nummer, r));
        return true;
    }

    /// <summary>"     1)         25.810  Rx     1CD00130  8  F0 2F 09 80 22 8F 49 09"</summary>
    public static string Formatiere(StringBuilder zeile, long nummer, Rekord r)
    {
        zeile.Length = 0;
        zeile.Append(nummer.ToString(CultureInfo.InvariantCulture).PadLeft(6)).Append(")  ");
        zeile.Append(r.Ms.ToString("F3", CultureInfo.InvariantCulture).PadLeft(13)).Append("  Rx     ");
        // Standard IDs are padded to eight characters so the data columns line up with extended
        // IDs.
        zeile.Append(r.Erweitert ? r.Kennung.ToString("X8") : r.Kennung.ToString("X4").PadLeft(8));
        zeile.Append("  ").Append(r.Laenge);
        if (r.Laenge > 0)
        {
            zeile.Append("  ").Append(DciAdapter.HexText(r.Daten, 0, r.Laenge));
        }
        return zeile.ToString();
    }
}

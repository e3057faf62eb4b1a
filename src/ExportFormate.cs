using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

// EXPORTFORMATE. Der Mitschnitt wird in eines von drei Formaten geschrieben:
//   CSV      eine Zeile je Rahmen, Semikolon als Trenner, UTF-8 mit BOM, mit Kopfzeile
//   candump  (Sekunden.Mikrosekunden) can0 Kennung#Datenbytes, ASCII
//   PEAK-TRC über TrcSchreiber, ASCII
// Geschrieben wird nur in eine Datei, die es noch nicht gibt, und zwar erst in eine *.tmp-<acht Zeichen> im
// selben Ordner; erst beim Abschluss wird sie umbenannt. Zeilenende ist CRLF.

/// <summary>Ergebnis eines Exports.</summary>
public sealed class ExportErgebnis
{
    public bool Erfolg;
    public string Pfad;      // die fertige Datei (nach dem Umbenennen)
    public long Rahmen;      // wie viele davon wirklich hineingeschrieben wurden
    public string Fehler;    // großgeschrieben und im vollen Satz mit Bitte
}

/// <summary>Rekord-Listen in die drei Formate schreiben.</summary>
public static class Export
{
    public const string HexZelle = "0x";
    public const string CsvKopf = "nr;zeit_ms;kennung_hex;pgn_hex;quelle;laenge;daten_hex";
    public const string CandumpSchnittstelle = "can0";
    private const string Zeilenende = "\r\n";

    /// <summary>Dateiendung zum Format.</summary>
    public static string Endung(ExportFormat format)
    {
        return format == ExportFormat.Csv ? ".csv" :
               format == ExportFormat.Candump ? ".log" : ".trc";
    }

    /// <summary>Schreibt die Rahmen des Mitschnitts in eine neue Datei; eine vorhandene wird nicht überschrieben.</summary>
    public static ExportErgebnis Schreibe(ExportFormat format, string zielPfad,
                                          IEnumerable<Rekord> rekords, Rahmenfilter filter, DateTime startZeit)
    {
        ExportErgebnis erg = new ExportErgebnis();
        if (string.IsNullOrEmpty(zielPfad) || rekords == null)
        {
            erg.Fehler = "Es fehlt der Zielpfad oder der Mitschnitt.";
            return erg;
        }
        // A directory of that name also blocks the export, because File.Move cannot replace it.
        if (File.Exists(zielPfad) || Directory.Exists(zielPfad))
        {
            erg.Fehler = "Die Datei " + zielPfad + " gibt es schon. Sie wird nicht überschrieben; bitte einen anderen Namen wählen.";
            return erg;
        }

        // The random suffix keeps two exports to the same name from sharing one temp file.
        string temp = zielPfad + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        try
        {
            // The filter runs lazily while writing, so errors from it show up inside this try.
            erg.Rahmen = InDatei(format, temp, filter == null ? rekords : filter.Anwenden(rekords), startZeit);
            File.Move(temp, zielPfad);
            erg.Erfolg = true;
            erg.Pfad = zielPfad;
        }
        catch (IOException e) { erg.Fehler = FehlerText(e, zielPfad); }
        catch (UnauthorizedAccessException e) { erg.Fehler = FehlerText(e, zielPfad); }
        catch (ArgumentException e) { erg.Fehler = FehlerText(e, zielPfad); }
        catch (NotSupportedException e) { erg.Fehler = FehlerText(e, zielPfad); }
        // On any failure the partial temp file is removed and no frames are reported.
        if (!erg.Erfolg)
        {
            Aufraeumen(temp);
            erg.Rahmen = 0;
        }
        return erg;
    }

    /// <summary>Schreibt in eine neu angelegte Datei; gibt die Zahl der Rahmen zurück.</summary>
    private static long InDatei(ExportFormat format, string pfad, IEnumerable<Rekord> rekords, DateTime start)
    {
        Encoding kodierung = format == ExportFormat.Csv ? new UTF8Encoding(true) : Encoding.ASCII;
        // CreateNew fails if the temp name already exists instead of overwriting it.
        using (FileStream fs = new FileStream(pfad, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (StreamWriter w = new StreamWriter(fs, kodierung))
        {
            w.NewLine = Zeilenende;
            long n = Schreibe(format, w, rekords, start);
            w.Flush();
            return n;
        }
    }

    /// <summary>Schreibt in den TextWriter und gibt die Zahl der Rahmen zurück.</summary>
    private static long Schreibe(ExportFormat format, TextWriter w, IEnumerable<Rekord> rekords, DateTime start)
    {
        StringBuilder sb = new StringBuilder(96);
        long start0 = EpocheMikrosekunden(start);
        if (format == ExportFormat.Csv) w.WriteLine(CsvKopf);
        else if (format == ExportFormat.Trc) new TrcSchreiber(w).Kopf(start);
        long nr = 0;
        foreach (Rekord r in rekords)
        {
            // Only frame records are counted and numbered. Other record kinds leave no gap in nr,
            // which starts at 1.
            if (r == null || r.Art != RekordArt.Rahmen) continue;
            nr++;
            w.WriteLine(Zeile(format, sb, nr, r, start0));
        }
        return nr;
    }

    private static string Zeile(ExportFormat format, StringBuilder sb, long nr, Rekord r, long start0)
    {
        if (format == ExportFormat.Trc) return TrcSchreiber.Formatiere(sb, nr, r);
        return format == ExportFormat.Csv ? CsvZeile(sb, nr, r) : CandumpZeile(sb, r, start0);
    }

    /// <summary>CSV-Zeile, Semikolon-getrennt; PGN und Quelle nur bei erweiterter Kennung.</summary>
    public static string CsvZeile(StringBuilder sb, long nr, Rekord r)
    {
        sb.Length = 0;
        sb.Append(nr.ToString(CultureInfo.InvariantCulture)).Append(';');
        // Milliseconds with three decimals, always with "." as the separator, e.g. 12.5 gives
        // "12.500".
        sb.Append(r.Ms.ToString("F3", CultureInfo.InvariantCulture)).Append(';');
        sb.Append(HexZelle).Append(KennungHex(r)).Append(';');
        if (r.Erweitert)
        {
            uint pgn; int quelle;
            J1939.Zerlege(r.Kennung, out pgn, out quelle);
            sb.Append(HexZelle).Append(pgn.ToString("X5", CultureInfo.InvariantCulture)).Append(';')
              .Append(HexZelle).Append(quelle.ToString("X2", CultureInfo.InvariantCulture)).Append(';');
        }
        else sb.Append(";;");
        sb.Append(r.Laenge.ToString(CultureInfo.InvariantCulture)).Append(';');
        if (r.Laenge > 0) sb.Append(HexZelle).Append(DciAdapter.HexText(r.Daten, 0, r.Laenge));
        return sb.ToString();
    }

    /// <summary>candump-Zeile ( (Sekunden.Mikrosekunden) iface Kennung#Byte-Hex ).</summary>
    public static string CandumpZeile(StringBuilder sb, Rekord r, long start0)
    {
        // Rounds ms to whole microseconds and adds them to the start; 1.2345 ms gives +1235 µs.
        long zeit = start0 + (long)Math.Floor(r.Ms * 1000.0 + 0.5);
        sb.Length = 0;
        sb.Append('(').Append((zeit / 1000000).ToString(CultureInfo.InvariantCulture)).Append('.');
        // D6 keeps leading zeros in the fraction: 5 µs becomes ".000005".
        sb.Append((zeit % 1000000).ToString("D6", CultureInfo.InvariantCulture)).Append(") ")
          .Append(CandumpSchnittstelle).Append(' ');
        sb.Append(KennungHex(r)).Append('#');
        for (int i = 0; i < r.Laenge; i++) sb.Append(r.Daten[i].ToString("X2", CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    private static string KennungHex(Rekord r)
    {
        return r.Kennung.ToString(r.Erweitert ? "X8" : "X3", CultureInfo.InvariantCulture);
    }

    /// <summary>Startzeit als Unix-Mikrosekunden.</summary>
    private static long EpocheMikrosekunden(DateTime start)
    {
        DateTime epoche = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // One tick is 100 ns, so dividing by 10 gives microseconds since 1970 in UTC.
        return (start.ToUniversalTime().Ticks - epoche.Ticks) / 10;
    }

    private static void Aufraeumen(string temp)
    {
        try { File.Delete(temp); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>E/A-Ausnahme in einen Satz mit Zielpfad und Bitte übersetzen.</summary>
    public static string FehlerText(Exception e, string zielPfad)
    {
        if (e is UnauthorizedAccessException)
            return "Kein Zugriff auf " + zielPfad + ". Der Ordner ist schreibgeschützt oder die Datei ist gesperrt. Anderen Ordner wählen.";
        if (e is DirectoryNotFoundException)
            return "Der Zielordner für " + zielPfad + " ist nicht vorhanden.";
        if (e is PathTooLongException)
            return "Der Pfad ist zu lang: " + zielPfad + ". Einen kürzeren Ordner oder Namen wählen.";
        if (e is IOException)
        {
            // The low 16 bits of HResult hold the Win32 code; the message text check catches
            // platforms where that code differs.
            int hr = e.HResult & 0xFFFF;   // 0x27 ERROR_HANDLE_DISK_FULL, 0x70 ERROR_DISK_FULL
            if (hr == 0x70 || hr == 0x27 || e.Message.IndexOf("No space left", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Der Datenträger ist voll. Platz schaffen oder einen anderen Ordner wählen; die angefangene Datei wurde gelöscht.";
            return "Die Datei " + zielPfad + " konnte nicht geschrieben werden (" + e.Message + ").";
        }
        // Reached only for ArgumentException and NotSupportedException.
        return "Der Dateiname oder Pfad ist ungültig: " + zielPfad + " (" + e.Message + ").";
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

/// <summary>
/// Die Schicht zwischen Oberfläche und Auswertung. Lesen, rechnen, schreiben oder nicht,
/// und immer mit einer Meldung, die sagt was passiert ist und was zu tun ist, statt einer
/// IOException mit einer Zeilennummer darin.
///
/// Alles hier ist lokale Arbeit: Es liest Dateien, die schon auf der Platte liegen,
/// und legt neue Dateien neben dem Mitschnitt an. Nichts wird gesendet, nichts hört mit.
/// </summary>
public static class MitschnittArbeit {
    // Der Bericht bekommt seine eigene Endung, damit derselbe Mitschnitt nicht noch einmal
    // in der Mitschnitt-Liste auftaucht, sobald dieses Programm Berichte anlegt und der
    // Ordner sich mischt.
    public const string BerichtEndung = ".bericht.md";
    /// <summary>
    /// The comparison gets its own ending for the same reason as the report: it must not reappear
    /// in the recording list as a recording.
    /// </summary>
    public const string VergleichEndung = ".vergleich.md";

    // Grenze für die Auswertung. Darüber kippt die Zeitreihe sonst den Speicher, und der
    // Vergleich hält zwei Fassungen gleichzeitig. Die Grenze liegt bei 1 GB.
    public const long MaxAuswertungBytes = 1024L * 1024 * 1024;

    /// <summary>
    /// Upper bound on the counter for free names; after 99 tries FreierPfad and BerichtZiel return
    /// null and the caller reports that there are too many files.
    /// </summary>
    private const int MaxVersuche = 99;
    /// <summary>
    /// At most this many marker lines reach the report; the rest are summed up in one line, e.g.
    /// 250 markers give 200 lines plus "… und 50 weitere".
    /// </summary>
    private const int MaxMarkierungen = 200;
    /// <summary>
    /// Note and marker files above 1 MiB are not read at all; ZuGrosseQuellen names them in the
    /// report so that the gap is visible.
    /// </summary>
    private const int MaxNotizBytes = 1024 * 1024;
    private const int VergleichZeilen = 40;
    /// <summary>
    /// Every written text is normalised to CRLF; Zeilen and Eigen also rely on this separator.
    /// </summary>
    private const string Ze = "\r\n";

    // Kennung im Kopf der eigenen Berichte; nur Dateien mit ihr darf BerichtZiel überschreiben.
    private const string EigenKennung = "Erzeugt mit misaZa";

    // ---- Vorher: die Große-Datei-Prüfung, die vier Stellen haben ----

    /// <summary>Der Text im Fenster statt der Ausnahme. mitGroesse: auch die Auswertung liest alles.</summary>
    public static string Vorpruefung(string trcPfad, bool mitGroesse) {
        // A missing path yields a message instead of an exception, so the window can show it
        // directly; null is printed as an empty name.
        if (string.IsNullOrEmpty(trcPfad) || !File.Exists(trcPfad)) {
            return "Der Mitschnitt ist nicht mehr vorhanden: " + (trcPfad == null ? "" : trcPfad) + ". Liste aktualisieren.";
        }
        try {
            long bytes = new FileInfo(trcPfad).Length;
            // Only the evaluation and the comparison pass mitGroesse; Export passes false and
            // therefore accepts files of any size.
            if (mitGroesse && bytes > MaxAuswertungBytes) {
                return "Der Mitschnitt ist mit " + Anzeige.Groesse(bytes)
                    + " zu groß für die Auswertung (Grenze " + Anzeige.Groesse(MaxAuswertungBytes) + "). "
                    + "Auch Export und Weitergabe-Paket prüfen vorher auf Auftragsdaten und gehen deshalb bei dieser Größe nicht.";
            }
        } catch (IOException e) {
            return LeseFehler(e, trcPfad);
        } catch (UnauthorizedAccessException e) {
            return LeseFehler(e, trcPfad);
        }
        // Null means the check passed; every caller tests for null before continuing.
        return null;
    }

    /// <summary>Die Meldung, wenn die Datei zwischen Liste und Knopfdruck verschwunden ist oder sich nicht öffnen lässt.</summary>
    public static string LeseFehler(Exception e, string pfad) {
        string name = Path.GetFileName(pfad ?? "");
        if (e is FileNotFoundException || e is DirectoryNotFoundException) {
            return "Der Mitschnitt " + name + " ist nicht mehr vorhanden. Liste aktualisieren.";
        }
        if (e is UnauthorizedAccessException) {
            return "Kein Zugriff auf " + name + ". Die Datei ist gesperrt oder der Ordner nicht lesbar.";
        }
        if (e is OutOfMemoryException) {
            return "Der Mitschnitt " + name + " ist zu groß für den freien Arbeitsspeicher.";
        }
        if (e is IOException) {
            // The low 16 bits of the HRESULT of an IOException carry the Win32 error code, which
            // separates a locked file from other read errors.
            int win32 = e.HResult & 0xFFFF;
            if (win32 == 32 || win32 == 33) {  // ERROR_SHARING_VIOLATION, ERROR_LOCK_VIOLATION
                return name + " ist gerade von einem anderen Programm geöffnet. "
                    + "Aufnahme beenden oder das Programm schließen, dann noch einmal.";
            }
            return name + " lässt sich nicht lesen (" + e.Message + ").";
        }
        return name + " lässt sich nicht lesen (" + e.Message + ").";
    }

    /// <summary>
    /// Warum die Datei nichts hergibt. Null, wenn sie in Ordnung ist. Kein Rahmen heißt:
    /// es gibt nichts auszuwerten, und eine leere Auswertung ist sonst von "gut" nicht zu unterscheiden.
    /// </summary>
    private static string Befund(LeseStatistik st, string pfad) {
        string name = Path.GetFileName(pfad);
        // A format error takes precedence over the frame count, because an unreadable format also
        // produces zero frames.
        if (st.FormatFehler.Length > 0) {
            return name + " hat ein Format, das misaZa nicht liest: " + st.FormatFehler + ".";
        }
        if (st.Rahmen == 0) {
            return name + " enthält keine lesbaren Rahmen (" + st.Zeilen + " Zeilen, davon "
                + st.Fehlerzeilen + " defekt). Die Datei ist leer oder beschädigt.";
        }
        return null;
    }

    // ---- Auswertung ----

    public static AuswertungErgebnis Auswerte(string trcPfad) {
        AuswertungErgebnis erg = new AuswertungErgebnis();
        // The size check runs first, so the decoder never starts on a file above the limit.
        erg.Fehler = Vorpruefung(trcPfad, true);
        if (erg.Fehler != null) return erg;

        try {
            FileInfo quelle = new FileInfo(trcPfad);
            erg.QuellBytes = quelle.Length;
            erg.QuellZeitUtc = quelle.LastWriteTimeUtc;

            LeseStatistik st = new LeseStatistik();
            IsobusDekoder d = new IsobusDekoder();
            // Der Zeitverlauf sammelt beim Dekodieren mit.
            d.VerlaufSammler = new Zeitverlauf();
            foreach (Rekord r in TrcLeser.Lese(trcPfad, st)) d.Verarbeite(r);
            // Checked only after the whole file has been read, because the counters in st are
            // filled while TrcLeser.Lese is enumerated.
            erg.Fehler = Befund(st, trcPfad);
            if (erg.Fehler != null) return erg;

            IsobusSchnappschuss s = d.Schnappschuss();
            erg.Hofdaten = s.HofdatenMoeglich;
            erg.Rahmen = st.Rahmen;
            // Defective and skipped lines are both counted as unchecked; ErstellePaket treats any
            // count above zero like farm data.
            erg.Ungeprueft = st.Fehlerzeilen + st.Uebersprungen;

            string bericht = IsobusBericht.Erzeuge(s, Path.GetFileName(trcPfad));
            // The report text is passed along so that Markierungen can see whether it already
            // contains a marker section and add none.
            erg.Bericht = bericht + Markierungen(trcPfad, bericht);
            erg.Verlauf = d.VerlaufSammler;
            // The marks read here are handed to the time series recorded during decoding; a hint
            // about them is stored in erg.MarkenHinweis.
            List<KeyValuePair<double, string>> marken = ZeitverlaufMarken.Lies(trcPfad, out erg.MarkenHinweis);
            erg.Verlauf.UebernimmMarkenMs(marken);
            erg.Erfolg = true;
        } catch (IOException e) {
            erg.Fehler = LeseFehler(e, trcPfad);
        } catch (UnauthorizedAccessException e) {
            erg.Fehler = LeseFehler(e, trcPfad);
        } catch (OutOfMemoryException e) {
            erg.Fehler = LeseFehler(e, trcPfad);
        }
        return erg;
    }

    // ---- Markierungen: Begleitdatei, alter Name, von Fremden oder aus Excel ----

    public static string Markierungen(string trcPfad, string bericht) {
        // Steht der Abschnitt schon im Bericht, wäre ein zweiter das Doppel.
        if (bericht != null && bericht.IndexOf("## Markierungen", StringComparison.Ordinal) >= 0) return "";
        List<string> zeilen;
        try {
            zeilen = LiesMarkierungen(trcPfad);
        } catch (IOException e) {
            return Abschnitt("Die Markierungen konnten nicht gelesen werden (" + e.Message + ").");
        } catch (UnauthorizedAccessException e) {
            return Abschnitt("Die Markierungen konnten nicht gelesen werden (" + e.Message + ").");
        }
        string hinweis = ZuGrosseQuellen(trcPfad);
        // With no markers but an oversized source, the section still appears and says that markers
        // are missing.
        if (zeilen.Count == 0) return hinweis.Length == 0 ? "" : Abschnitt(hinweis);
        StringBuilder sb = new StringBuilder();
        // The loop stops at MaxMarkierungen even when the list is longer.
        for (int i = 0; i < zeilen.Count && i < MaxMarkierungen; i++) sb.Append("- ").Append(zeilen[i]).Append("\n");
        if (zeilen.Count > MaxMarkierungen) sb.Append("- … und ").Append(zeilen.Count - MaxMarkierungen).Append(" weitere\n");
        if (hinweis.Length > 0) sb.Append("\n").Append(hinweis);
        return Abschnitt(sb.ToString().TrimEnd('\n'));
    }

    /// <summary>
    /// Returns an empty string when nothing is too large or when the sizes cannot be read; this
    /// only adds a hint and must never break the report.
    /// </summary>
    private static string ZuGrosseQuellen(string trcPfad) {
        List<string> aus = new List<string>();
        try {
            string md = Ablage.BegleitPfad(trcPfad);
            // The older companion file takes the recording's name with .marker.csv as its ending.
            string alt = Path.ChangeExtension(trcPfad, ".marker.csv");
            if (File.Exists(md) && new FileInfo(md).Length > MaxNotizBytes) aus.Add(Path.GetFileName(md));
            if (File.Exists(alt) && new FileInfo(alt).Length > MaxNotizBytes) aus.Add(Path.GetFileName(alt));
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
        if (aus.Count == 0) return "";
        return string.Join(" und ", aus.ToArray()) + (aus.Count == 1 ? " ist" : " sind")
            + " größer als " + Anzeige.Groesse(MaxNotizBytes) + " und wurde" + (aus.Count == 1 ? "" : "n")
            + " deshalb nicht gelesen; Markierungen daraus fehlen hier.";
    }

    private static string Abschnitt(string inhalt) {
        return "\n## Markierungen\n\n" + inhalt + "\n";
    }

    /// <summary>
    /// Zuerst die Notizdatei neben dem Mitschnitt: die Listenzeilen im "## Markierungen"-Abschnitt.
    /// Gibt sie nichts her, das alte CSV mit Nummer, Zeitpunkt und Text; die Kopfzeile
    /// wird übersprungen. Dateien über MaxNotizBytes werden nicht gelesen.
    /// </summary>
    private static List<string> LiesMarkierungen(string trcPfad) {
        List<string> zeilen = new List<string>();
        string md = Ablage.BegleitPfad(trcPfad);
        if (File.Exists(md) && new FileInfo(md).Length <= MaxNotizBytes) {
            bool imAbschnitt = false;
            foreach (string zeile in File.ReadAllLines(md, Encoding.UTF8)) {
                // Any "## " heading ends the marker section, so only list lines directly under "##
                // Markierungen" are counted.
                if (zeile.StartsWith("## ", StringComparison.Ordinal)) imAbschnitt = zeile.StartsWith("## Markierungen", StringComparison.Ordinal);
                else if (imAbschnitt && zeile.StartsWith("- ", StringComparison.Ordinal)) zeilen.Add(zeile.Substring(2).Trim());
            }
            // The CSV is used only when the note file gives no marker lines, never in addition to
            // it.
            if (zeilen.Count > 0) return zeilen;
        }
        string pfad = Path.ChangeExtension(trcPfad, ".marker.csv");
        if (!File.Exists(pfad) || new FileInfo(pfad).Length > MaxNotizBytes) return zeilen;
        string[] zeilenTxt = File.ReadAllLines(pfad, Encoding.UTF8);
        // Starts at 1 to skip the header row. The split keeps the text field in one piece even if
        // it contains semicolons, e.g. "3;12.5;x;y;a;b" gives the text "a;b".
        for (int i = 1; i < zeilenTxt.Length; i++) {
            string[] f = zeilenTxt[i].Split(new[] { ';' }, 5);
            // Lines with fewer than two fields are skipped; a line without a text field still
            // appears, marked "ohne Text".
            if (f.Length < 2) continue;
            string text = f.Length >= 5 ? f[4].Trim().Trim('"') : "";
            zeilen.Add(f[0].Trim() + (text.Length > 0 ? " · " + text : " · ohne Text"));
        }
        return zeilen;
    }

    // ---- Berichtsziel: nie überschreiben, nie aufs eigene Programm ----

    /// <summary>
    /// Ist die Datei ein Bericht, den dieses Programm selbst geschrieben hat? Sie beginnt mit
    /// einer Überschrift, und die Kennung steht in den ersten 4096 Zeichen; mehr wird nicht gelesen.
    /// Fehllesen heißt: nicht meiner, einen Zähler weiter. Lieber ein zusätzlicher Bericht
    /// als einer, der die Datei eines Fremden überschreibt.
    /// </summary>
    public static bool IstEigenerBericht(string pfad) {
        try {
            using (StreamReader leser = new StreamReader(pfad, Encoding.UTF8)) {
                // At most 4096 characters are read, so a large foreign file costs no more than one
                // buffer.
                char[] puffer = new char[4096];
                int gelesen = leser.Read(puffer, 0, puffer.Length);
                // The file must start with '#' and contain the marker text; any read error counts
                // as foreign, which moves the name one counter on instead of overwriting.
                return gelesen > 0 && puffer[0] == '#'
                    && new string(puffer, 0, gelesen).IndexOf(EigenKennung, StringComparison.Ordinal) >= 0;
            }
        } catch (IOException) {
            return false;
        } catch (UnauthorizedAccessException) {
            return false;
        }
    }

    private static string Basis(string trcPfad) {
        // The full path is taken so that a relative path still yields a directory; the base keeps
        // directory and name but drops the ending.
        return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(trcPfad)),
                                 Path.GetFileNameWithoutExtension(trcPfad));
    }

    /// <summary>
    /// Ein Name, der weder als Datei noch als Ordner vergeben ist. Nicht für Berichte:
    /// die nehmen den Namen, der zum Mitschnitt gehört (BerichtZiel).
    /// </summary>
    public static string FreierPfad(string basis, string endung) {
        for (int zaehler = 1; zaehler <= MaxVersuche; zaehler++) {
            // The first try is the bare name, then -2, -3 and so on, e.g. "base.csv",
            // "base-2.csv". Invariant culture keeps the digits ASCII.
            string pfad = basis + (zaehler == 1 ? "" : "-" + zaehler.ToString(CultureInfo.InvariantCulture)) + endung;
            if (!File.Exists(pfad) && !Directory.Exists(pfad)) return pfad;
        }
        return null;
    }

    /// <summary>
    /// Ziel für den Bericht: der passende Name oder ein Zähler weiter; null, wenn nach
    /// MaxVersuche kein Name frei oder ein eigener Bericht ist.
    /// </summary>
    public static string BerichtZiel(string basis, string endung) {
        for (int zaehler = 1; zaehler <= MaxVersuche; zaehler++) {
            string pfad = basis + (zaehler == 1 ? "" : "-" + zaehler.ToString(CultureInfo.InvariantCulture)) + endung;
            // A directory with the target name is never replaced; it is skipped like a foreign
            // file.
            if (Directory.Exists(pfad)) continue;
            // Frei, oder vom eigenen Programm: dann wird ersetzt. Eine fremde Datei mit
            // gleichem Namen bleibt stehen, es geht einen Zähler weiter.
            if (!File.Exists(pfad) || IstEigenerBericht(pfad)) return pfad;
        }
        return null;
    }

    // ---- Dateiablage: eine Stelle für alle Texte ----

    /// <summary>Den Bericht über eine Zwischendatei ablegen. Rückgabe: Fehlertext oder null.</summary>
    public static string SchreibeBericht(string trcPfad, string endung, string text, string nameTeil, out string pfad) {
        pfad = null;
        string tmp = null;
        try {
            string ziel = BerichtZiel(Basis(trcPfad) + nameTeil, endung);
            if (ziel == null) return "Es gibt schon zu viele Berichte mit diesem Namen. Bitte alte Berichte aufräumen.";
            // A random suffix keeps the temporary file apart from other writes of the same target.
            tmp = ziel + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // First turns CRLF into LF, then every LF into CRLF, so mixed line endings end up as
            // CRLF without doubling any CR. The UTF-8 encoding here writes a byte order mark.
            File.WriteAllText(tmp, text.Replace(Ze, "\n").Replace("\n", Ze), new UTF8Encoding(true));
            // File.Move cannot overwrite on this framework, so the old report is deleted just
            // before. The new text is already complete on disk at that point.
            if (File.Exists(ziel)) File.Delete(ziel);
            File.Move(tmp, ziel);
            // Cleared after the move, so the finally block does not delete the report that was
            // just written.
            tmp = null;
            pfad = ziel;
            return null;
        } catch (IOException e) {
            return Export.FehlerText(e, trcPfad);
        } catch (UnauthorizedAccessException e) {
            return Export.FehlerText(e, trcPfad);
        } catch (ArgumentException e) {
            return Export.FehlerText(e, trcPfad);
        } catch (NotSupportedException e) {
            return Export.FehlerText(e, trcPfad);
        } finally {
            // Runs on both success and failure; it only removes a temporary file that was left
            // over.
            Aufraeumen(tmp);
        }
    }

    private static void Aufraeumen(string datei) {
        if (datei == null) return;
        try { File.Delete(datei); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    public static string ExportEndung(ExportFormat format) {
        // Every format other than Csv gets .candump.
        return format == ExportFormat.Csv ? ".csv" : ".candump";
    }

    /// <summary>
    /// Wann der Mitschnitt begann, in UTC. Trägt der Name die Ortszeit ("yyyy-MM-dd_HH-mm-ss"),
    /// gilt sie; sonst der letzte Schreibzeitpunkt der Datei.
    /// </summary>
    public static DateTime StartZeit(string trcPfad) {
        const string format = "yyyy-MM-dd_HH-mm-ss";
        string name = Path.GetFileNameWithoutExtension(trcPfad);
        DateTime zeit;
        if (name.Length >= format.Length && DateTime.TryParseExact(name.Substring(0, format.Length), format,
                                                                   CultureInfo.InvariantCulture, DateTimeStyles.None, out zeit)) {
            // The name carries local time without a zone; it is marked as local and then converted
            // to UTC.
            return DateTime.SpecifyKind(zeit, DateTimeKind.Local).ToUniversalTime();
        }
        // Without a time in the name, the last write time stands in for the start.
        return File.GetLastWriteTimeUtc(trcPfad);
    }

    public static ExportErgebnis Exportiere(string trcPfad, ExportFormat format, Rahmenfilter filter) {
        ExportErgebnis erg = new ExportErgebnis();
        erg.Fehler = Vorpruefung(trcPfad, false);
        if (erg.Fehler != null) return erg;

        // The export name is found before reading; unlike reports, existing exports are never
        // replaced.
        string pfad = FreierPfad(Basis(trcPfad), ExportEndung(format));
        if (pfad == null) {
            erg.Fehler = "Es gibt schon zu viele Exporte zu diesem Mitschnitt. Bitte alte Exporte aufräumen.";
            return erg;
        }
        try {
            LeseStatistik st = new LeseStatistik();
            erg = Export.Schreibe(format, pfad, TrcLeser.Lese(trcPfad, st), filter, StartZeit(trcPfad));
            // The hint is only checked after a successful write: first a defective source, then
            // zero frames passing the filter.
            string hinweis = erg.Erfolg ? (Befund(st, trcPfad) ?? (erg.Rahmen == 0
                ? "Kein Rahmen passt zum Filter. Es wurde nichts exportiert; Filter lockern." : null)) : null;
            if (hinweis != null) {
                // Eine leere oder unbrauchbare Ausgabe bleibt nicht liegen.
                Aufraeumen(pfad);
                erg.Erfolg = false;
                erg.Fehler = hinweis;
                erg.Pfad = null;
            }
        } catch (IOException e) {
            erg.Erfolg = false;
            erg.Fehler = LeseFehler(e, trcPfad);
            // An unfinished export is removed so that no partial file stays next to the recording.
            Aufraeumen(pfad);
        } catch (UnauthorizedAccessException e) {
            erg.Erfolg = false;
            erg.Fehler = LeseFehler(e, trcPfad);
            Aufraeumen(pfad);
        }
        return erg;
    }

    // ---- Vergleich ----

    /// <summary>Rückgabe: Fehlertext oder null; bei null steht das Ergebnis in markdown.</summary>
    public static string Vergleiche(string pfadA, string pfadB, out string markdown) {
        markdown = null;
        // B is only checked when A is fine; the first error is returned.
        string fehler = Vorpruefung(pfadA, true) ?? Vorpruefung(pfadB, true);
        if (fehler != null) return fehler;

        try {
            LeseStatistik stA = new LeseStatistik();
            LeseStatistik stB = new LeseStatistik();
            // Both recordings are read in parallel into one comparison, which is why both must
            // stay below the size limit.
            VergleichsErgebnis v = Vergleich.Vergleiche(TrcLeser.Lese(pfadA, stA), TrcLeser.Lese(pfadB, stB));
            string defekt = Befund(stA, pfadA) ?? Befund(stB, pfadB);
            if (defekt != null) return defekt;
            markdown = Eigen(v.Markdown(Path.GetFileName(pfadA), Path.GetFileName(pfadB), VergleichZeilen));
            return null;
        } catch (IOException e) {
            // Read errors are always reported with A's name, even when the failing file was B.
            return LeseFehler(e, pfadA);
        } catch (UnauthorizedAccessException e) {
            return LeseFehler(e, pfadA);
        } catch (OutOfMemoryException e) {
            return LeseFehler(e, pfadA);
        }
    }

    private static string Eigen(string markdown) {
        // The marker line is placed after the first paragraph, i.e. after the first blank line.
        // Without one it goes at the end.
        int ende = markdown.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        // This line contains the marker text, so IstEigenerBericht recognises the comparison as
        // the program's own file and BerichtZiel may replace it later.
        string zeile = "Erzeugt mit misaZa. Nur Auswertung, es wurde nichts gesendet.\r\n\r\n";
        return ende < 0 ? markdown + Ze + zeile : markdown.Substring(0, ende + 4) + zeile + markdown.Substring(ende + 4);
    }

    /// <summary>"2025-01-16_0421" aus dem B-Dateinamen, für "20260420_0540_vs_2025-01-16_0421.vergleich.md".</summary>
    public static string VergleichNameTeil(string pfadB) {
        return "_vs_" + Path.GetFileNameWithoutExtension(pfadB);
    }

    // ---- Weitergabe-Paket ----

    public static PaketErgebnis ErstellePaket(string trcPfad, AuswertungErgebnis auswertung, string programmVersion, DateTime jetzt) {
        return ErstellePaket(trcPfad, auswertung, programmVersion, jetzt, false);
    }

    /// <summary>
    /// Ohne Auswertung geht das Paket ohne Bericht hinaus. schwaerzen wird an
    /// Paket.Erstelle durchgereicht.
    /// </summary>
    public static PaketErgebnis ErstellePaket(string trcPfad, AuswertungErgebnis auswertung, string programmVersion, DateTime jetzt, bool schwaerzen) {
        // Without an evaluation there is no report path; the size -1 and DateTime.MinValue are
        // passed as the source values.
        if (auswertung == null) return Paket.Erstelle(trcPfad, null, false, programmVersion, jetzt, -1, DateTime.MinValue, schwaerzen);
        // Farm data or unchecked lines are passed on as one flag to Paket.Erstelle.
        return Paket.Erstelle(trcPfad, auswertung.BerichtPfad, auswertung.Hofdaten || auswertung.Ungeprueft > 0,
                              programmVersion, jetzt, auswertung.QuellBytes, auswertung.QuellZeitUtc, schwaerzen);
    }

    // ---- Fenster: Zeilen für ein Textfeld ----

    public static List<string> Zeilen(string text) {
        List<string> zeilen = new List<string>();
        // Bold markers are removed because a text field shows them as literal asterisks.
        foreach (string z in (text == null ? "" : text).Replace(Ze, "\n").Replace("**", "").Split('\n')) zeilen.Add(z);
        return zeilen;
    }
}

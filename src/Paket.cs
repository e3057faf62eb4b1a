/*
 * Builds a hand-off folder for one recording. It first checks that the recording still has the
 * size and write time seen when it was checked. It then copies every sibling file with the same
 * base name into a temporary folder next to the target, hashing each with SHA-256, or writes a
 * redacted copy and a fresh report in their place. It checks the source again, writes the readme
 * and only then renames the temporary folder to the target name. Failures come back as text in
 * PaketErgebnis, and nothing is left behind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// Ein Mitschnitt zum Weitergeben: die aufgenommene Datei und was daraus wird, in einem Ordner.
///
/// Das Ziel entsteht erst am Ende, aus einem Ordner neben der Datei; eine Ausnahme in der Mitte
/// hinterlässt deshalb keinen Weitergabe-Ordner. Die Dateien gehen über System.IO, die Prüfsumme
/// über System.Security.Cryptography.SHA256.
public static class Paket {
    public const string LiesmichName = "LIESMICH.txt";
    public const string Anhang = "_Weitergabe";

    /// <summary>
    /// Limits FreierName to the plain name plus the suffixes -2 to -99.
    /// </summary>
    const int MaxVersuche = 99;
    /// <summary>
    /// Every line written into the package ends with CRLF, including the redacted report after its
    /// line endings are normalised.
    /// </summary>
    const string Ze = "\r\n";
    const string GeaendertText = "Der Mitschnitt hat sich seit der Prüfung auf Auftragsdaten geändert (läuft noch eine Aufnahme darauf?). Es wurde kein Paket angelegt; erst die Aufnahme beenden, dann noch einmal.";

    /// <summary>
    /// The order here sets the order of the copied files in the result and in the readme's listing.
    /// </summary>
    static readonly string[] Endungen = { ".trc", ".asc", ".candump", ".md", ".log", ".marker.csv" };
    /// <summary>
    /// These files are left out when redacting, so no unredacted bus data reaches the package.
    /// </summary>
    static readonly string[] RohEndungen = { ".trc", ".asc", ".candump", ".log" };

    public static PaketErgebnis Erstelle(string trcPfad, string berichtPfad, bool enthaeltMoeglicheAuftragsdaten, string programmVersion, DateTime erstellt) {
        // Passing -1 as the checked size turns off both the unchanged-source check and the
        // copy-size check.
        return Erstelle(trcPfad, berichtPfad, enthaeltMoeglicheAuftragsdaten, programmVersion, erstellt, -1L, DateTime.MinValue);
    }

    // `geprueftBytes`: die beim Prüfen gelesene Bytezahl der Datei; -1, wenn nicht bekannt.
    // `geprueftZeitUtc`: ihre letzte Änderung aus demselben Lesen.
    public static PaketErgebnis Erstelle(string trcPfad, string berichtPfad, bool enthaeltMoeglicheAuftragsdaten, string programmVersion, DateTime erstellt, long geprueftBytes, DateTime geprueftZeitUtc) {
        return Erstelle(trcPfad, berichtPfad, enthaeltMoeglicheAuftragsdaten, programmVersion, erstellt, geprueftBytes, geprueftZeitUtc, false);
    }

    /// <summary>
    /// Main entry point. On success Erfolg is true, Ordner is the target, and Dateien lists each
    /// packaged file with its size and hash. On failure Fehler holds the message and Dateien is
    /// empty.
    /// </summary>
    public static PaketErgebnis Erstelle(string trcPfad, string berichtPfad, bool enthaeltMoeglicheAuftragsdaten, string programmVersion, DateTime erstellt, long geprueftBytes, DateTime geprueftZeitUtc, bool schwaerzen) {
        PaketErgebnis e = new PaketErgebnis();
        if (trcPfad == null || !File.Exists(trcPfad)) {
            e.Fehler = "Der Mitschnitt " + trcPfad + " ist nicht vorhanden.";
            return e;
        }
        string tempOrdner = null;
        try {
            string ordner = Path.GetDirectoryName(Path.GetFullPath(trcPfad));
            string basis = Path.GetFileNameWithoutExtension(trcPfad);
            // Example: for a recording "fahrt.trc" with "fahrt_Weitergabe" already present, the
            // target becomes "fahrt_Weitergabe-2".
            string ziel = FreierName(Path.Combine(ordner, basis + Anhang));
            if (ziel == null) {
                e.Fehler = "Es gibt schon zu viele Weitergabe-Ordner zu diesem Mitschnitt. Bitte alte Ordner aufräumen.";
                return e;
            }
            // The temporary folder sits beside the target in the same directory, so the final
            // Directory.Move is a rename. The random suffix keeps two runs from sharing a folder.
            tempOrdner = ziel + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // This first check runs before anything is created, so a changed source returns
            // without any cleanup.
            if (!QuelleUnveraendert(trcPfad, geprueftBytes, geprueftZeitUtc)) {
                e.Fehler = GeaendertText;
                return e;
            }
            Directory.CreateDirectory(tempOrdner);
            // When redacting, null is passed for the report so the original report stays out; the
            // report from the redacted copy replaces it.
            foreach (string pfad in Quellen(ordner, basis, schwaerzen ? null : berichtPfad, schwaerzen))
                e.Dateien.Add(Kopiere(pfad, Path.Combine(tempOrdner, Path.GetFileName(pfad))));
            if (schwaerzen) {
                string fehler = SchwaerzeInsPaket(trcPfad, tempOrdner, basis, e);
                // On a redaction error the partial folder is deleted here, and the counters are
                // dropped so the caller does not see a half-made result.
                if (fehler != null) { e.Fehler = fehler; Aufraeumen(tempOrdner); tempOrdner = null; e.Dateien.Clear(); e.Schwaerzung = null; return e; }
            }
            // Noch einmal nach dem Kopieren, vor dem Verschieben: die Aufnahme kann weiterlaufen
            if (!QuelleUnveraendert(trcPfad, geprueftBytes, geprueftZeitUtc)
                || (!schwaerzen && !KopieStimmt(e.Dateien, trcPfad, geprueftBytes))) {
                // The copy-size check applies only without redaction, because only then is the
                // original .trc among the copies. A source that grew during copying shows up as a
                // different byte count.
                e.Fehler = GeaendertText;
                Aufraeumen(tempOrdner);
                tempOrdner = null;
                e.Dateien.Clear();
                return e;
            }
            // The readme is written after all checks so its listing matches the final files. It is
            // not in Dateien, so it lists no hash of itself. It uses UTF-8 with a byte order mark.
            File.WriteAllText(Path.Combine(tempOrdner, LiesmichName), Liesmich(basis, e.Dateien, enthaeltMoeglicheAuftragsdaten, programmVersion, erstellt, e.Schwaerzung), new UTF8Encoding(true));
            Directory.Move(tempOrdner, ziel);
            // Cleared so that the cleanup below cannot delete the folder that has just become the
            // target.
            tempOrdner = null;
            e.Erfolg = true;
            e.Ordner = ziel;
        } catch (IOException ex) { e.Fehler = Export.FehlerText(ex, trcPfad); } catch (UnauthorizedAccessException ex) { e.Fehler = Export.FehlerText(ex, trcPfad); } catch (ArgumentException ex) { e.Fehler = Export.FehlerText(ex, trcPfad); } catch (NotSupportedException ex) { e.Fehler = Export.FehlerText(ex, trcPfad); } catch (InvalidOperationException ex) { e.Fehler = "Die Prüfsumme (SHA-256) lässt sich auf diesem Rechner nicht berechnen (" + ex.Message + ")."; }
        // Removes the temporary folder on any failure that reaches this point. Paths that already
        // cleaned up set tempOrdner to null, which makes this call do nothing.
        if (!e.Erfolg) { Aufraeumen(tempOrdner); e.Dateien.Clear(); }
        return e;
    }

    /// <summary>
    /// Example: with basis "fahrt" it looks for fahrt.trc, fahrt.asc and so on up to
    /// fahrt.marker.csv, in that order. A report whose file name matches a listed file, ignoring
    /// case, is not added a second time.
    /// </summary>
    static List<string> Quellen(string ordner, string basis, string berichtPfad, bool schwaerzen) {
        List<string> q = new List<string>();
        foreach (string endung in Endungen) {
            if (schwaerzen && Array.IndexOf(RohEndungen, endung) >= 0) continue;
            string pfad = Path.Combine(ordner, basis + endung);
            if (File.Exists(pfad)) q.Add(pfad);
        }
        if (berichtPfad != null && File.Exists(berichtPfad)) {
            bool schon = false;
            foreach (string p in q) if (string.Equals(Path.GetFileName(p), Path.GetFileName(berichtPfad), StringComparison.OrdinalIgnoreCase)) { schon = true; }
            if (!schon) q.Add(berichtPfad);
        }
        return q;
    }

    // Die .trc wird im Temp-Ordner geschwärzt, der Bericht daraufhin aus der fertigen Kopie
    // ausgewertet, damit er zur geschwärzten Kopie passt
    static string SchwaerzeInsPaket(string trcPfad, string tempOrdner, string basis, PaketErgebnis e) {
        SchwaerzZaehler z = new SchwaerzZaehler();
        LeseStatistik stat = new LeseStatistik();
        string kopie = Path.Combine(tempOrdner, basis + Schwaerzen.Zusatz + ".trc");
        ExportErgebnis exp = Export.Schreibe(ExportFormat.Trc, kopie, Schwaerzen.Schwaerze(TrcLeser.Lese(trcPfad, stat), z), null, MitschnittArbeit.StartZeit(trcPfad));
        if (!exp.Erfolg) return exp.Fehler;
        // The reader's format error is checked only after the export has run through the frames. A
        // redacted copy built from a partly unreadable recording is then refused.
        if (stat.FormatFehler.Length > 0) return "Der Mitschnitt " + Path.GetFileName(trcPfad) + " wird nicht gelesen (" + stat.FormatFehler + "). Es wurde kein Paket angelegt.";
        // Lines the reader saw that did not become frames are counted as dropped, for the readme.
        z.Verworfen = stat.Zeilen - stat.Rahmen;
        AuswertungErgebnis aw = MitschnittArbeit.Auswerte(kopie);
        if (!aw.Erfolg) return "Der Bericht aus der geschwärzten Kopie ließ sich nicht erzeugen: " + aw.Fehler + " Es wurde kein Paket angelegt.";
        string berichtTemp = Path.Combine(tempOrdner, basis + Schwaerzen.Zusatz + MitschnittArbeit.BerichtEndung);
        // Normalises CRLF to LF, then LF to CRLF, so mixed line endings all come out as CRLF.
        File.WriteAllText(berichtTemp, aw.Bericht.Replace("\r\n", "\n").Replace("\n", Ze), new UTF8Encoding(true));
        PaketDatei pkTrc = Beschreibe(kopie);
        PaketDatei pkBericht = Beschreibe(berichtTemp);
        // Inserting the report at index 0 first and the .trc second leaves the .trc first and the
        // report second.
        e.Dateien.Insert(0, pkBericht);
        e.Dateien.Insert(0, pkTrc);
        e.Schwaerzung = z;
        return null;
    }

    /// <summary>
    /// Hashes a file created inside the temporary folder and takes its length from the same open
    /// stream.
    /// </summary>
    static PaketDatei Beschreibe(string pfad) {
        PaketDatei d = new PaketDatei();
        d.Name = Path.GetFileName(pfad);
        using (SHA256 sha = SHA256.Create())
        using (FileStream q = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            d.Sha256 = Hex(sha.ComputeHash(q));
            d.Bytes = q.Length;
        }
        return d;
    }

    /// <summary>
    /// Compares the exact byte size and UTC write time with those read at check time. A missing
    /// file counts as changed, and a negative size skips the check.
    /// </summary>
    static bool QuelleUnveraendert(string trcPfad, long geprueftBytes, DateTime geprueftZeitUtc) {
        if (geprueftBytes < 0) return true;
        FileInfo fi = new FileInfo(trcPfad);
        // Bytegröße und letzte Änderung
        return fi.Exists && fi.Length == geprueftBytes && fi.LastWriteTimeUtc == geprueftZeitUtc;
    }

    /// <summary>
    /// Looks up the copied entry whose name matches the recording, ignoring case, and requires its
    /// copied byte count to equal the checked size. It returns false if no entry matches.
    /// </summary>
    static bool KopieStimmt(List<PaketDatei> dateien, string trcPfad, long geprueftBytes) {
        if (geprueftBytes < 0) return true;
        string name = Path.GetFileName(trcPfad);
        foreach (PaketDatei d in dateien) if (string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)) return d.Bytes == geprueftBytes;
        return false;
    }

    /// <summary>
    /// Tries the plain name, then name-2 up to name-99. A name counts as taken by either a folder
    /// or a file, and null means all of them are taken.
    /// </summary>
    static string FreierName(string basisName) {
        for (int i = 1; i <= MaxVersuche; i++) {
            string name = (i == 1) ? basisName : basisName + "-" + i.ToString(CultureInfo.InvariantCulture);
            if (!Directory.Exists(name) && !File.Exists(name)) return name;
        }
        return null;
    }

    /// Kopiert in einem Zug und rechnet die Prüfsumme im selben Durchlauf.
    ///
    /// Die Quelle wird zum Lesen geöffnet und mit Schreibern geteilt, da eine Aufnahme sie noch
    /// schreiben kann. Die Prüfsumme deckt die kopierten Bytes ab.
    static PaketDatei Kopiere(string quelle, string ziel) {
        PaketDatei d = new PaketDatei();
        d.Name = Path.GetFileName(ziel);
        using (SHA256 sha = SHA256.Create())
        using (FileStream rein = new FileStream(quelle, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (FileStream raus = new FileStream(ziel, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
            // The hash is fed block by block with exactly the bytes written, so the size and hash
            // describe the copy even if the source keeps growing. CreateNew makes an existing
            // target file fail with an IOException instead of overwriting it.
            byte[] puffer = new byte[81920];
            int n;
            while ((n = rein.Read(puffer, 0, puffer.Length)) > 0) {
                raus.Write(puffer, 0, n);
                sha.TransformBlock(puffer, 0, n, null, 0);
                d.Bytes += n;
            }
            // Closes the incremental hash with an empty final block so that sha.Hash is available.
            sha.TransformFinalBlock(new byte[0], 0, 0);
            d.Sha256 = Hex(sha.Hash);
        }
        return d;
    }

    /// <summary>
    /// Lowercase hex with two digits per byte, for example {0x0A, 0xFF} gives "0aff".
    /// </summary>
    public static string Hex(byte[] b) {
        StringBuilder sb = new StringBuilder(b.Length * 2);
        foreach (byte x in b) sb.Append(x.ToString("x2", CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    public static string Liesmich(string name, IList<PaketDatei> dateien, bool auftragsdaten, string programmVersion, DateTime erstellt) {
        return Liesmich(name, dateien, auftragsdaten, programmVersion, erstellt, null);
    }

    /// <summary>
    /// Builds the readme text. A warning block framed by 64 '#' characters comes first only when
    /// order data may be present. The header, the file list with size and SHA-256, and the optional
    /// redaction section follow. The closing note says whether the .trc is complete or redacted,
    /// depending on whether counters were given.
    /// </summary>
    public static string Liesmich(string name, IList<PaketDatei> dateien, bool auftragsdaten, string programmVersion, DateTime erstellt, SchwaerzZaehler schwaerzung) {
        StringBuilder s = new StringBuilder();
        if (auftragsdaten) {
            string rahmen = new string('#', 64);
            s.Append(rahmen).Append(Ze);
            s.Append("ACHTUNG: DIESES PAKET KANN AUFTRAGSDATEN ENTHALTEN").Append(Ze);
            s.Append(rahmen).Append(Ze);
            s.Append("Der Mitschnitt kann Auftrags-, Schlag- oder Applikationskartendaten des Betriebs enthalten.").Append(Ze);
            s.Append("Vor der Weitergabe prüfen und nur mit Wissen des Betriebs weitergeben.").Append(Ze).Append(Ze);
        }
        s.Append("misaZa: Weitergabe-Paket").Append(Ze).Append(Ze);
        s.Append("Mitschnitt: ").Append(name).Append(Ze);
        // Invariant culture with a fixed pattern, so the date reads the same on every system
        // locale.
        s.Append("Erstellt: ").Append(erstellt.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)).Append(Ze);
        s.Append("Programm: misaZa ").Append(programmVersion).Append(" (hört den Bus nur mit, sendet nichts)").Append(Ze).Append(Ze);
        s.Append("Inhalt (").Append(dateien.Count).Append(" Dateien):").Append(Ze).Append(Ze);
        foreach (PaketDatei d in dateien) {
            s.Append("  ").Append(d.Name).Append(", ").Append(Selbsttest.Groesse(d.Bytes)).Append(" (").Append(d.Bytes.ToString(CultureInfo.InvariantCulture)).Append(" Byte)").Append(Ze);
            s.Append("    SHA-256: ").Append(d.Sha256).Append(Ze);
        }
        if (schwaerzung != null) SchwaerzText(s, name, schwaerzung);
        s.Append(Ze).Append("Hinweis: „Keine Auftragsdaten erkannt“ ist kein Beweis, dass keine enthalten sind. misaZa erkennt nur bekannte Nachrichtenarten;").Append(Ze);
        s.Append("Zeilen, die nicht gelesen werden konnten, und unbekannte Nachrichten bleiben ungeprüft. ");
        s.Append(schwaerzung == null ? "Die Rohdaten stehen vollständig in der .trc-Datei." : "Die .trc-Datei in diesem Paket ist geschwärzt, nicht vollständig.").Append(Ze);
        s.Append(Ze).Append("Prüfsumme nachrechnen (Windows): certutil -hashfile \"Dateiname\" SHA256").Append(Ze);
        return s.ToString();
    }

    /// <summary>
    /// Writes the redaction counters. The line for dropped rows appears only when at least one row
    /// was dropped.
    /// </summary>
    static void SchwaerzText(StringBuilder sb, string name, SchwaerzZaehler z) {
        CultureInfo c = CultureInfo.InvariantCulture;
        sb.Append(Ze).Append("Geschwärzt: ").Append(name).Append(Schwaerzen.Zusatz).Append(".trc statt des Originals").Append(Ze);
        sb.Append("  Rahmen gesamt: ").Append(z.Gesamt.ToString(c)).Append(", davon geschwärzt: ").Append(z.Geschwaerzt.ToString(c)).Append(Ze);
        sb.Append("  Transportdaten (TP.DT, ETP.DT): ").Append(z.Transport.ToString(c)).Append(Ze);
        sb.Append("  Dateiserver: ").Append(z.Dateiserver.ToString(c)).Append(Ze);
        sb.Append("  Position: ").Append(z.Position.ToString(c)).Append(Ze);
        sb.Append("  Seriennummer (Identity Number im Address Claim): ").Append(z.Seriennummer.ToString(c)).Append(Ze);
        if (z.Verworfen > 0) sb.Append("  Nicht gelesene oder nicht übernommene Zeilen (stehen nicht in der Kopie): ").Append(z.Verworfen.ToString(c)).Append(Ze);
        sb.Append(Schwaerzen.Ehrlichkeit).Append(Ze);
        sb.Append("Das Original und das unveränderte Protokoll (.log) liegen nicht bei. Der Bericht stammt aus der geschwärzten Kopie. Notiz (.md) und Markierungen sind von Hand geschriebener Text und werden nicht geschwärzt; sie vor der Weitergabe lesen.").Append(Ze);
    }

    /// <summary>
    /// Does nothing for null. Errors while deleting are swallowed, so a failed cleanup never
    /// replaces the message that caused it.
    /// </summary>
    static void Aufraeumen(string tempOrdner) {
        if (tempOrdner == null) return;
        try { Directory.Delete(tempOrdner, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

public sealed class PaketDatei {
    public string Name;
    public long Bytes;
    public string Sha256;
}

/// <summary>
/// Dateien is never null. It is emptied on every failure, so callers can trust it only when Erfolg
/// is true.
/// </summary>
public sealed class PaketErgebnis {
    public bool Erfolg;
    public string Ordner;
    public string Fehler;
    public List<PaketDatei> Dateien = new List<PaketDatei>();
    // Wird beim Schwärzen belegt; das Paket sagt dann nicht mehr, dass die .trc vollständig ist
    public SchwaerzZaehler Schwaerzung;
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

// EINSTELLUNGEN. Was sich Aufzeichnung und Anzeige merken:
//   Ordner             wohin der Mitschnitt gespeichert wird (leer = Vorgabe)
//   Warnschwelle       Schwelle für die Warnung vor knappem Speicherplatz (Vorgabe: 200 MB)
//   Vorschläge         Texte für Markierungen, höchstens neun
//
// Die Datei einstellungen.txt liegt unter den lokalen Anwendungsdaten in "AlroTro\misaZa". Fehlt die Datei oder
// steht eine Zeile nicht in ihr, gelten die Vorgaben. Kaputt darf sie aber nicht machen: dann laufen die
// Vorgaben, im Lesetext steht, was nicht geklappt hat, und mit „Speichern“ wird die Datei neu geschrieben.

/// <summary>Alle Werte, mit denen Aufzeichnung und Anzeige arbeiten. Der Vorgabe-Konstruktor <c>new EinstellungenWerte()</c>
/// liefert die Werte, die ohne Einstellungsdatei gelten.</summary>
public sealed class EinstellungenWerte
{
    public string Ordner = null;                       // null = Vorgabeordner
    public long WarnMb = Einstellungen.VorgabeWarnMb;
    public List<string> Vorschlaege = Einstellungen.VorgabeVorschlaege();
    public EinstellungenWerte Kopie()
    {
        EinstellungenWerte k = new EinstellungenWerte();
        k.Ordner = Ordner;                             // ein String ist unveränderlich, kein Teilen gefährlich
        k.WarnMb = WarnMb;
        k.Vorschlaege = new List<string>(Vorschlaege);
        return k;
    }
}

/// <summary>Liest und schreibt einstellungen.txt und prüft den gewünschten Ordner, bevor er gespeichert wird.</summary>
public static class Einstellungen
{
    public const long VorgabeWarnMb = 200L;
    public const long MinWarnMb = 50L;
    public const long MaxWarnMb = 1000000L;
    public const int  MaxVorschlaege = 9;
    public const int  MaxVorschlagZeichen = 60;
    public const string DateiName = "einstellungen.txt";

    /// <summary>Die Vorschläge, die ohne Einstellungsdatei gelten.</summary>
    public static List<string> VorgabeVorschlaege()
    {
        return new List<string> { "Vorgewende", "Teilbreite aus", "Menge geändert" };
    }

    /// <summary>Frühere Vorgabelisten. Stehen sie genau so in der Datei, gelten beim Lesen die aktuellen Vorgaben.</summary>
    private static readonly string[][] FruehereVorgaben = new string[][]
    {
        new string[] { "Spritze ein", "Spritze aus", "Teilbreite links aus", "Vorgewende", "Menge geändert" },
        new string[] { "Gerät ein", "Gerät aus", "Teilbreite aus", "Vorgewende", "Menge geändert" }
    };

    private static bool IstFruehereVorgabe(List<string> liste)
    {
        foreach (string[] frueher in FruehereVorgaben)
        {
            // Only a list that matches an old default entry for entry, in the same order, counts
            // as that default.
            if (frueher.Length != liste.Count) continue;
            bool gleich = true;
            for (int i = 0; i < frueher.Length; i++)
                if (frueher[i] != liste[i]) { gleich = false; break; }
            if (gleich) return true;
        }
        return false;
    }

    /// <summary>Pfad der Einstellungsdatei unter den lokalen Anwendungsdaten.</summary>
    public static string Pfad()
    {
        string anwendungsdaten = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(Path.Combine(Path.Combine(anwendungsdaten, "AlroTro"), "misaZa"), DateiName);
    }

    /// <summary>Beim ersten Zugriff wird gelesen (oder die Vorgabe gewählt); Setze und Zuruecksetzen
    /// sind die ändernden Wege. Den Lesetext bauen Lade und Lies, hier wird er nur durchgereicht.</summary>
    public static EinstellungenWerte Aktuell
    {
        // The first read of either property loads the file once; after Zuruecksetzen the next read
        // loads it again.
        get { if (aktuell == null) aktuell = Lade(Pfad(), out ladeHinweis); return aktuell; }
    }
    public static string LadeHinweis
    {
        // Reading Aktuell first makes sure the load has run, so ladeHinweis is set before it is
        // returned.
        get { EinstellungenWerte ungenutzt = Aktuell; return ladeHinweis; }
    }

    private static EinstellungenWerte aktuell = null;
    private static string ladeHinweis = null;

    /// <summary>
    /// A value set here counts as fresh, so any earlier read note is dropped.
    /// </summary>
    public static void Setze(EinstellungenWerte w) { aktuell = w; ladeHinweis = null; }
    public static void Zuruecksetzen() { aktuell = null; ladeHinweis = null; }

    /// <summary>Fehlt die Datei, sind das die Vorgaben. Steht in ihr etwas schief, gelten die Vorgaben für
    /// alles Schief-Gelesene, der Rest bleibt, und der zweite Rückgabewert sagt, warum.</summary>
    public static EinstellungenWerte Lade(string pfad, out string hinweis)
    {
        hinweis = null;
        // A missing file is normal on first start and gives the defaults with no note.
        if (!File.Exists(pfad)) return new EinstellungenWerte();
        try { return Lies(File.ReadAllLines(pfad, Encoding.UTF8), out hinweis); }
        catch (IOException e) { hinweis = Kaputt(e.Message); }
        catch (UnauthorizedAccessException e) { hinweis = Kaputt(e.Message); }
        return new EinstellungenWerte();
    }

    private static string Kaputt(string grund)
    {
        return "Die Einstellungen ließen sich nicht lesen (" + grund +
               "). Es gelten die Vorgaben; mit „Speichern“ wird die Datei neu geschrieben.";
    }

    /// <summary>Schlüssel=Wert je Zeile, getrennt am ERSTEN „=“; Leerzeilen und Zeilen mit # zählen nicht.
    /// Hat keine Zeile die Form Schlüssel=Wert, gelten ganz die Vorgaben.</summary>
    public static EinstellungenWerte Lies(string[] zeilen, out string hinweis)
    {
        hinweis = null;
        EinstellungenWerte w = new EinstellungenWerte();
        List<string> vorschlaege = new List<string>();
        List<string> probleme = new List<string>();
        int eintraege = 0, lesbar = 0;
        foreach (string rohzeile in zeilen)
        {
            string zeile = rohzeile.Trim();
            // Blank lines and lines starting with # are not counted as entries, so a file holding
            // only comments still loads without a note.
            if (zeile.Length == 0 || zeile[0] == '#') continue;
            eintraege++;
            int trenner = zeile.IndexOf('=');
            // A line without "=" or one starting with "=" counts as an entry but not as readable;
            // if every entry is like that, the whole file counts as broken.
            if (trenner <= 0) continue;
            lesbar++;
            LiesSchluessel(w, vorschlaege, zeile.Substring(0, trenner).Trim().ToLowerInvariant(),
                           zeile.Substring(trenner + 1).Trim(), probleme);
        }
        // Suggestion lines replace the default list only if at least one usable suggestion was
        // read. An exact old default list is swapped for the current defaults.
        if (vorschlaege.Count > 0) w.Vorschlaege = IstFruehereVorgabe(vorschlaege) ? VorgabeVorschlaege() : vorschlaege;
        // Suggestions taken over above are dropped here too, since the whole file falls back to
        // the defaults.
        if (eintraege > 0 && lesbar == 0)
        {
            hinweis = Kaputt("keine Zeile im Format Schlüssel=Wert");
            return new EinstellungenWerte();
        }
        if (probleme.Count > 0)
            hinweis = "In den Einstellungen gab es ungültige Werte (" +
                      string.Join("; ", probleme.ToArray()) + "). Dafür gelten die Vorgaben.";
        return w;
    }

    private static void LiesSchluessel(EinstellungenWerte w, List<string> vorschlaege,
                                       string schluessel, string wert, List<string> probleme)
    {
        // The folder is taken as written and not checked here; PruefeOrdner does that before
        // saving. Unknown keys are ignored.
        if (schluessel == "ordner") { w.Ordner = wert; return; }
        if (schluessel == "warnschwelle_mb")
        {
            long mb;
            // NumberStyles.None rejects signs, spaces and separators, so "-5" or "1,000" count as
            // invalid. Values outside 50 to 1000000 also keep the default of 200.
            if (long.TryParse(wert, NumberStyles.None, CultureInfo.InvariantCulture, out mb) &&
                mb >= MinWarnMb && mb <= MaxWarnMb) w.WarnMb = mb;
            else probleme.Add("Warnschwelle \"" + wert + "\"");
            return;
        }
        if (schluessel == "vorschlag")
        {
            string v = BereinigeVorschlag(wert);
            // Empty, repeated and surplus suggestions beyond the ninth are dropped without a note.
            if (v.Length > 0 && vorschlaege.Count < MaxVorschlaege && !vorschlaege.Contains(v))
                vorschlaege.Add(v);
        }
    }

    /// <summary>Steuerzeichen raus, auf sechzig Zeichen begrenzt.</summary>
    public static string BereinigeVorschlag(string text)
    {
        if (text == null) return "";
        StringBuilder sb = new StringBuilder();
        foreach (char c in text) if (!char.IsControl(c)) sb.Append(c);
        string s = sb.ToString().Trim();
        // Trimming again after the cut removes a space left at the sixtieth character, so the
        // result can be shorter than sixty.
        return s.Length > MaxVorschlagZeichen ? s.Substring(0, MaxVorschlagZeichen).Trim() : s;
    }

    /// <summary>Reine Textermittlung, ohne Dateizugriff.</summary>
    public static string[] Serialisiere(EinstellungenWerte w)
    {
        List<string> zeilen = new List<string>();
        zeilen.Add("# misaZa-Einstellungen (Schlüssel=Wert, UTF-8). Wird vom Programm geschrieben.");
        // A null folder writes "ordner=" with nothing after it, which is read back as an empty
        // folder.
        zeilen.Add("ordner=" + w.Ordner);
        zeilen.Add("warnschwelle_mb=" + w.WarnMb.ToString(CultureInfo.InvariantCulture));
        foreach (string v in w.Vorschlaege) zeilen.Add("vorschlag=" + v);
        return zeilen.ToArray();
    }

    /// <summary>Erst in eine Datei daneben, dann ersetzen: ein Abbruch beim Schreiben hinterlässt keinen
    /// Rumpf. null bei Erfolg, sonst der Grund.</summary>
    public static string Speichere(string pfad, EinstellungenWerte w)
    {
        string neu = pfad + ".neu";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(pfad));
            // UTF-8 without BOM; the reader uses Encoding.UTF8, which also accepts a BOM.
            File.WriteAllLines(neu, Serialisiere(w), new UTF8Encoding(false));
            // File.Move does not overwrite, so the old file must go first. Between these two steps
            // only the ".neu" file exists.
            if (File.Exists(pfad)) File.Delete(pfad);
            File.Move(neu, pfad);
            return null;
        }
        catch (IOException e) { return Nicht(e.Message); }
        catch (UnauthorizedAccessException e) { return Nicht(e.Message); }
        catch (NotSupportedException e) { return Nicht(e.Message); }
        catch (ArgumentException e) { return Nicht(e.Message); }
    }

    private static string Nicht(string grund)
    {
        return "Die Einstellungen ließen sich nicht speichern (" + grund + ").";
    }

    /// <summary>Leer = Vorgabe. Sonst: ein voller Pfad, in den sich laut Speicherort.SchreibProbe schreiben
    /// lässt. null wenn der Ordner geht, sonst der Grund in gewöhnlicher Sprache.</summary>
    public static string PruefeOrdner(string ordner)
    {
        if (string.IsNullOrEmpty(ordner)) return null;
        string voll;
        try { voll = Path.GetFullPath(ordner); }
        catch (ArgumentException) { return "Der Ordner „" + ordner + "“ ist kein gültiger Pfad."; }
        catch (NotSupportedException) { return "Der Ordner „" + ordner + "“ ist kein gültiger Pfad."; }
        catch (PathTooLongException) { return "Der Pfad ist zu lang."; }
        // The rooted check comes after GetFullPath so that bad paths are reported as invalid
        // first. A relative name would otherwise resolve against the working directory.
        if (!Path.IsPathRooted(ordner))
            return "Bitte einen vollständigen Pfad angeben, zum Beispiel C:\\Mitschnitte.";
        string grund = Speicherort.SchreibProbe(voll);
        return grund == null ? null
             : "In den Ordner „" + voll + "“ lässt sich nicht schreiben (" + grund + "). Bitte einen anderen Ordner wählen.";
    }

    /// <summary>
    /// MB here means mebibytes: 200 × 1048576 = 209715200 bytes.
    /// </summary>
    public static long WarnBytes(EinstellungenWerte w) { return w.WarnMb * 1048576L; }
}

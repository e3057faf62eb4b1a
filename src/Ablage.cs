/*
 * Builds the storage paths and the Markdown note for a recording. NeuerPfad picks a day folder and
 * a name stamped to the second. It asks the caller's predicate whether any companion file of that
 * name already exists, and if so tries numbered suffixes. BegleitPfad swaps the extension for the
 * note. Notiz renders the summary text, and SchreibeNotiz writes it beside the .trc. SchreibeNotiz
 * returns the error text on failure instead of throwing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

// Wo ein Mitschnitt liegt: ein Ordner je Tag, Name mit der Uhrzeit bis zur Sekunde
// (2026-08-01/2026-08-01_14-32-05.trc).
public static class Ablage
{
    public const string TagesFormat = "yyyy-MM-dd";
    public const string NamenFormat = "yyyy-MM-dd_HH-mm-ss";

    // Alles, was zu einer Aufnahme gehört und deshalb nicht halb fremd liegen darf, wenn nur
    // zwei gleichzeitig starten.
    private static readonly string[] Endungen = { ".trc", ".asc", ".candump", ".log", ".md", ".marker.csv", ".fehler.log" };

    /// <summary>
    /// The loop ends only when the predicate reports a name as free. Example at 14:32:05: if any
    /// companion file of "…_14-32-05" exists, it tries "…_14-32-05-2", then "-3", and so on.
    /// Nothing is created here.
    /// </summary>
    public static string NeuerPfad(string ordner, DateTime jetzt, Func<string, bool> existiert)
    {
        string tag = Path.Combine(ordner, jetzt.ToString(TagesFormat, CultureInfo.InvariantCulture));
        string basis = jetzt.ToString(NamenFormat, CultureInfo.InvariantCulture);
        for (int i = 1; ; i++)
        {
            // Der erste Versuch trägt kein Suffix.
            string name = i == 1 ? basis : basis + "-" + i.ToString(CultureInfo.InvariantCulture);
            bool frei = true;
            // A name counts as free only when none of the seven endings exists for it. This keeps
            // the .md, .log and other files of two recordings from mixing.
            foreach (string e in Endungen)
                if (existiert(Path.Combine(tag, name + e))) { frei = false; break; }
            if (frei)
                return Path.Combine(tag, name + ".trc");
        }
    }

    public static string BegleitPfad(string trcPfad)
    {
        // Only the last extension is replaced, so "x.trc" becomes "x.md".
        return Path.ChangeExtension(trcPfad, ".md");
    }

    public static string Notiz(string trcPfad, DateTime? start, DateTime ende, long rahmen,
        long fehlermeldungen, string version, System.Collections.Generic.IList<string[]> markierungen)
    {
        // Passes null as the adapter, so the adapter line is left out of the note.
        return Notiz(trcPfad, start, ende, rahmen, fehlermeldungen, version, markierungen, null);
    }

    /// <summary>
    /// Lines end in CRLF, and a missing start is shown as a dash. Each marker needs at least two
    /// entries: m[0] is shown first, and m[1] follows; an empty m[1] prints "ohne Text".
    /// </summary>
    public static string Notiz(string trcPfad, DateTime? start, DateTime ende, long rahmen,
        long fehlermeldungen, string version, System.Collections.Generic.IList<string[]> markierungen, string adapter)
    {
        Func<DateTime, string> z = t => t.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        StringBuilder b = new StringBuilder();
        b.Append("# Mitschnitt ").Append(Path.GetFileNameWithoutExtension(trcPfad)).Append("\r\n\r\n");
        b.Append("- Start: ").Append(start.HasValue ? z(start.Value) : "–").Append("\r\n");
        b.Append("- Ende: ").Append(z(ende)).Append("\r\n");
        b.Append("- Rahmen: ").Append(rahmen.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
        b.Append("- Fehlermeldungen des Adapters: ").Append(fehlermeldungen.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
        if (!string.IsNullOrEmpty(adapter)) b.Append("- Adapter: ").Append(adapter).Append("\r\n");
        b.Append("- Programmversion: misaZa ").Append(version).Append("\r\n");
        b.Append("- Datei: ").Append(Path.GetFileName(trcPfad)).Append("\r\n\r\n");
        b.Append("## Markierungen\r\n\r\n");
        if (markierungen == null || markierungen.Count == 0)
        {
            b.Append("Keine.\r\n");
        }
        else
        {
            foreach (string[] m in markierungen)
                b.Append("- ").Append(m[0]).Append(m[1].Length > 0 ? " · " + m[1] : " · ohne Text").Append("\r\n");
        }
        return b.ToString();
    }

    // CreateNew, damit zwei gleichzeitige Aufnahmen nie dieselbe Notiz teilen.
    public static string SchreibeNotiz(string trcPfad, string text)
    {
        try
        {
            // CreateNew throws IOException when the note already exists, and that becomes the
            // return value below. The UTF8Encoding(true) writer emits a byte order mark.
            using (FileStream s = new FileStream(BegleitPfad(trcPfad), FileMode.CreateNew, FileAccess.Write, FileShare.Read))
            using (StreamWriter w = new StreamWriter(s, new UTF8Encoding(true)))
                w.Write(text);
            // Null means written; any other return is the exception message.
            return null;
        }
        catch (IOException e) { return e.Message; }
        catch (UnauthorizedAccessException e) { return e.Message; }
        catch (ArgumentException e) { return e.Message; }
        catch (NotSupportedException e) { return e.Message; }
    }
}

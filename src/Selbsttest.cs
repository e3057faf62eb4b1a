/*
 * Runs a fixed set of start-up checks and renders them as a report. Laufe builds six PruefErgebnis
 * entries in a fixed order: storage folder, free space, version, system, screen scaling and
 * adapter. Only the folder and space checks touch the disk. Gesamt reduces the list to its worst
 * level, and Bericht writes it as Markdown-style text with CRLF line ends. Anonym hides the user
 * profile in folder messages, and Groesse formats byte counts for the space line.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Ein Ergebnis des Selbsttests.
/// </summary>
public sealed class PruefErgebnis
{
    public string Name;
    public Stufe Stufe;
    public string Text;

    public PruefErgebnis(string name, Stufe stufe, string text)
    {
        Name = name;
        Stufe = stufe;
        Text = text;
    }
}

/// <summary>
/// Der Selbsttest: Geprüft werden Speicherordner, freier Platz, Bildschirmskalierung und Adapter. Fehlt der
/// Adapter, ist das nur eine Warnung, denn zum Auswerten vorhandener Dateien braucht das Programm ihn nicht.
/// </summary>
public static class Selbsttest
{
    public const int GetesteteSkalierungMax = 150;

    public static List<PruefErgebnis> Laufe(string speicherort, string programmVersion, int skalierungProzent, bool adapterGefunden, string adapterText)
    {
        return Laufe(speicherort, programmVersion, skalierungProzent, adapterGefunden, adapterText, SchreibProbe);
    }

    /// <summary>
    /// The write probe is passed in, and the shorter overload uses SchreibProbe. Free space is
    /// checked even when the folder check has failed.
    /// </summary>
    public static List<PruefErgebnis> Laufe(string speicherort, string programmVersion, int skalierungProzent, bool adapterGefunden, string adapterText, Action<string> probe)
    {
        return new List<PruefErgebnis>
        {
            Ordner(speicherort, probe),
            FreierPlatz(speicherort),
            new PruefErgebnis("Programmversion", Stufe.Ok, "misaZa " + programmVersion),
            new PruefErgebnis("System", Stufe.Ok, "Windows, " + (Environment.Is64BitOperatingSystem ? "64 Bit" : "32 Bit") + ", .NET " + Environment.Version),
            Skalierung(skalierungProzent),
            Adapter(adapterGefunden, adapterText),
        };
    }

    private static PruefErgebnis Ordner(string ordner, Action<string> probe)
    {
        if (string.IsNullOrEmpty(ordner)) return new PruefErgebnis("Speicherordner", Stufe.Fehler, "Es ist kein Ordner für die Mitschnitte eingestellt.");
        string anonym = Anonym(ordner);
        // A missing folder is reported without probing, so nothing is created here; only the text
        // says it will be created when recording starts.
        if (!System.IO.Directory.Exists(ordner)) return new PruefErgebnis("Speicherordner", Stufe.Fehler, "Der Ordner " + anonym + " ist nicht vorhanden. Beim Start der Aufnahme wird er angelegt, sofern das Recht dafür da ist.");
        try
        {
            // Only the four caught exception types become results; anything else the probe throws
            // leaves Laufe.
            probe(ordner);
        }
        catch (System.IO.IOException e)
        {
            return new PruefErgebnis("Speicherordner", Stufe.Fehler, "In den Ordner " + anonym + " lässt sich nicht schreiben (" + e.Message + ").");
        }
        catch (UnauthorizedAccessException)
        {
            return new PruefErgebnis("Speicherordner", Stufe.Fehler, "Für den Ordner " + anonym + " fehlt das Recht zum Schreiben. Anderen Ordner wählen.");
        }
        catch (ArgumentException e)
        {
            return new PruefErgebnis("Speicherordner", Stufe.Fehler, "Der Ordnerpfad " + anonym + " ist ungültig (" + e.Message + ").");
        }
        catch (NotSupportedException e)
        {
            return new PruefErgebnis("Speicherordner", Stufe.Fehler, "Der Ordnerpfad " + anonym + " wird nicht unterstützt (" + e.Message + ").");
        }

        return new PruefErgebnis("Speicherordner", Stufe.Ok, "Der Ordner " + anonym + " ist vorhanden und beschreibbar.");
    }

    private static void SchreibProbe(string ordner)
    {
        // The probe name ends in eight hex digits of a new GUID. If deleting the file fails,
        // LoescheProbe leaves it in the folder and the check still passes.
        string probe = System.IO.Path.Combine(ordner, ".selbsttest-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        System.IO.File.WriteAllBytes(probe, new byte[1]);
        Speicherort.LoescheProbe(probe);
    }

    private static PruefErgebnis FreierPlatz(string ordner)
    {
        // An empty folder and a size that FreiBytes cannot determine both end as -1 and give a
        // warning, not an error.
        long frei = string.IsNullOrEmpty(ordner) ? -1 : Speicherpruefung.FreiBytes(ordner);
        if (frei < 0) return new PruefErgebnis("Freier Platz", Stufe.Warnung, "Der freie Platz lässt sich nicht ermitteln.");
        string text = Groesse(frei) + " frei";
        // With MindestFreiStart at 200 MiB the message reads 200 MB, since 209715200 / 1048576 =
        // 200.
        if (frei < Speicherpruefung.MindestFreiStart) return new PruefErgebnis("Freier Platz", Stufe.Fehler, text + ", nötig sind mindestens " + Speicherpruefung.MindestFreiStart / 1048576 + " MB. Platz schaffen, sonst startet keine Aufnahme.");
        return new PruefErgebnis("Freier Platz", Stufe.Ok, text + " (mindestens " + Speicherpruefung.MindestFreiStart / 1048576 + " MB nötig).");
    }

    private static PruefErgebnis Skalierung(int prozent)
    {
        if (prozent <= 0) return new PruefErgebnis("Bildschirmskalierung", Stufe.Warnung, "Die Skalierung ist unbekannt.");
        // Example: 175 gives a warning, 100 and 150 are Ok, and 0 or less counts as unknown.
        if (prozent > GetesteteSkalierungMax) return new PruefErgebnis("Bildschirmskalierung", Stufe.Warnung, prozent + " %. Die Oberfläche ist nur bis " + GetesteteSkalierungMax + " % geprüft; bei mehr können Texte abgeschnitten sein.");
        return new PruefErgebnis("Bildschirmskalierung", Stufe.Ok, prozent + " % (geprüft sind 100, 125 und 150 %).");
    }

    private static PruefErgebnis Adapter(bool gefunden, string text)
    {
        string zusatz = string.IsNullOrEmpty(text) ? "" : " (" + text + ")";
        if (gefunden) return new PruefErgebnis("Adapter", Stufe.Ok, "Der Adapter wurde gefunden" + zusatz + ".");
        return new PruefErgebnis("Adapter", Stufe.Warnung, "Kein Adapter gefunden" + zusatz + ". Ohne Adapter können Sie Mitschnitte auswerten, aber nicht aufnehmen.");
    }

    public static Stufe Gesamt(IEnumerable<PruefErgebnis> ergebnisse)
    {
        Stufe gesamt = Stufe.Ok;
        foreach (PruefErgebnis e in ergebnisse)
        {
            // The first error ends the scan and warnings only lower the result; an empty list
            // counts as Ok.
            if (e.Stufe == Stufe.Fehler) return Stufe.Fehler;
            if (e.Stufe == Stufe.Warnung) gesamt = Stufe.Warnung;
        }

        return gesamt;
    }

    /// <summary>Der Testbericht als Text.</summary>
    public static string Bericht(IList<PruefErgebnis> ergebnisse, string zeitText)
    {
        System.Text.StringBuilder b = new System.Text.StringBuilder();
        b.Append("# misaZa: Selbsttest\r\n\r\n");
        // A null zeitText leaves out the time line. The overall line is computed from the same
        // list that is then printed.
        if (zeitText != null) b.Append("- Zeit: ").Append(zeitText).Append("\r\n");
        Stufe gesamt = Gesamt(ergebnisse);
        b.Append("- Gesamt: ").Append(gesamt == Stufe.Ok ? "in Ordnung" : gesamt == Stufe.Warnung ? "mit Warnungen" : "mit Fehlern").Append("\r\n\r\n");
        foreach (PruefErgebnis e in ergebnisse)
        {
            b.Append("- [").Append(e.Stufe == Stufe.Ok ? "OK" : e.Stufe == Stufe.Warnung ? "WARNUNG" : "FEHLER").Append("] ");
            b.Append(e.Name).Append(": ").Append(e.Text).Append("\r\n");
        }

        return b.ToString();
    }

    /// <summary>Ersetzt den Benutzerordner im Text durch &lt;Benutzerordner&gt;, damit der Bericht keine Benutzernamen enthält.</summary>
    public static string Anonym(string pfad)
    {
        string profileOrdner = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Nothing is replaced when pfad is null or when the profile path is unknown or shorter
        // than two characters.
        if (string.IsNullOrEmpty(profileOrdner) || pfad == null || profileOrdner.Length < 2) return pfad;
        if (!pfad.StartsWith(profileOrdner, StringComparison.OrdinalIgnoreCase)) return pfad;
        string rest = pfad.Substring(profileOrdner.Length);
        // The match must end at a separator, and case is ignored. With profile C:\Users\ab,
        // C:\Users\ab\Docs becomes <Benutzerordner>\Docs, while C:\Users\abc\x stays unchanged.
        if (rest.Length > 0 && rest[0] != '\\' && rest[0] != '/') return pfad;
        return "<Benutzerordner>" + rest;
    }

    public static string Groesse(long bytes)
    {
        string[] stufen = { "Byte", "KB", "MB", "GB", "TB" };
        double wert = bytes;
        int stufe = 0;
        // Divides by 1024 until the value is below 1024 or TB is reached: 512 gives "512 Byte",
        // 1536 gives "1,5 KB" and 209715200 gives "200,0 MB".
        while (wert >= 1024 && stufe < stufen.Length - 1) { wert /= 1024; stufe++; }
        // Above bytes one decimal is shown, with the point replaced by a comma; negative counts
        // stay in Byte.
        string zahl = stufe == 0 ? ((long)wert).ToString(System.Globalization.CultureInfo.InvariantCulture) : wert.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
        return zahl + " " + stufen[stufe];
    }
}

using System;
using System.IO;

/// <summary>Ergebnis des Einlesens einer Mitschnittdatei.</summary>
public sealed class EinleseErgebnis
{
    public bool Erfolg;
    /// <summary>Die Meldung (zwei Zeilen), wenn nichts eingelesen wurde.</summary>
    public string Fehler;
    /// <summary>Name der Kopie ohne Endung, wie ihn die Mitschnittliste führt.</summary>
    public string Name;
    /// <summary>Tagesordner der Kopie unter dem Speicherordner, wie ihn die Mitschnittliste führt.</summary>
    public string Ordner;
    /// <summary>Erkanntes Format, wie es LeseStatistik.Format nennt ("trc 1.1", "candump", "asc").</summary>
    public string Format;
}

/// <summary>
/// Übernimmt eine fremde Mitschnittdatei (PCAN-.trc, candump -l als .log oder .candump, Vector-.asc)
/// als Kopie in den Speicherordner: in den Tagesordner, benannt nach der Uhrzeit des Einlesens wie
/// eine Aufnahme. Die Kopie ist Byte für Byte das Original; die Endung folgt aus dem erkannten
/// Inhalt (.trc, .asc oder .candump), denn nur diese führt die Mitschnittliste als lesbare Quelle.
/// Das Original bleibt unberührt.
/// </summary>
public static class Einlesen
{
    /// <summary>
    /// Reads the file far enough to know its format and that it holds at least one CAN frame, then
    /// copies it into the day folder of ordner. The copy is written under a ".schreib" name first
    /// (the list skips those) and renamed at the end; an existing file is never overwritten.
    /// </summary>
    public static EinleseErgebnis Uebernimm(string pfad, string ordner, DateTime jetzt)
    {
        EinleseErgebnis erg = new EinleseErgebnis();
        string name = Path.GetFileName(pfad ?? "");
        string nichtEingelesen = "„" + name + "“ nicht eingelesen.";
        if (string.IsNullOrEmpty(pfad) || !File.Exists(pfad))
        {
            erg.Fehler = Meldetext.Zwei(nichtEingelesen, "Die Datei gibt es nicht (mehr).");
            return erg;
        }

        // Erkennen: das Format folgt aus dem Inhalt, nicht aus der Endung.
        LeseStatistik stat = new LeseStatistik();
        try
        {
            // The first frame is enough; breaking out of the loop closes the reader.
            foreach (Rekord r in TrcLeser.Lese(pfad, stat))
            {
                break;
            }
        }
        catch (IOException e) { erg.Fehler = Meldetext.Zwei(nichtEingelesen, "Die Datei lässt sich nicht lesen (" + e.Message + ")."); return erg; }
        catch (UnauthorizedAccessException e) { erg.Fehler = Meldetext.Zwei(nichtEingelesen, "Kein Zugriff auf die Datei (" + e.Message + ")."); return erg; }

        if (stat.FormatFehler.Length > 0)
        {
            erg.Fehler = Meldetext.Zwei(nichtEingelesen, "Kein lesbarer Mitschnitt: " + stat.FormatFehler + ".");
            return erg;
        }
        if (stat.Rahmen == 0)
        {
            // Also an empty file or one with only header or unreadable lines.
            erg.Fehler = Meldetext.Zwei(nichtEingelesen, "Kein Mitschnitt: Die Datei enthält keine lesbaren CAN-Rahmen.");
            return erg;
        }
        string endung = Endung(stat.Format);

        // Ziel: wie eine Aufnahme im Tagesordner, der erste freie Name zur Uhrzeit.
        string ziel = Path.ChangeExtension(Ablage.NeuerPfad(ordner, jetzt, File.Exists), endung);
        string tag = Path.GetDirectoryName(ziel);
        string temp = Path.Combine(tag, ".schreib-" + Guid.NewGuid().ToString("N").Substring(0, 8) + endung);
        try
        {
            Directory.CreateDirectory(tag);
            File.Copy(pfad, temp, false);
            // Move refuses an existing target, so a file that appeared meanwhile is kept.
            File.Move(temp, ziel);
        }
        catch (IOException e) { return Fehlschlag(erg, nichtEingelesen, e, ziel, temp); }
        catch (UnauthorizedAccessException e) { return Fehlschlag(erg, nichtEingelesen, e, ziel, temp); }
        catch (ArgumentException e) { return Fehlschlag(erg, nichtEingelesen, e, ziel, temp); }
        catch (NotSupportedException e) { return Fehlschlag(erg, nichtEingelesen, e, ziel, temp); }

        erg.Erfolg = true;
        erg.Name = Path.GetFileNameWithoutExtension(ziel);
        erg.Ordner = Path.GetFileName(tag);
        erg.Format = stat.Format;
        return erg;
    }

    /// <summary>Anzeigename eines Formats aus LeseStatistik.Format, z. B. "PCAN-TRC 1.1".</summary>
    public static string FormatName(string format)
    {
        if (string.IsNullOrEmpty(format)) return "unbekanntes Format";
        if (format.StartsWith("trc", StringComparison.Ordinal))
            return ("PCAN-TRC " + format.Substring(3).Trim()).Trim();
        if (format == "candump") return "candump";
        if (format == "asc") return "Vector-ASC";
        return format;
    }

    // Die Endung der Kopie: die Endungen, die die Mitschnittliste als Quelle kennt.
    private static string Endung(string format)
    {
        if (format == "candump") return ".candump";
        if (format == "asc") return ".asc";
        return ".trc";
    }

    private static EinleseErgebnis Fehlschlag(EinleseErgebnis erg, string nichtEingelesen, Exception e, string ziel, string temp)
    {
        try { if (File.Exists(temp)) File.Delete(temp); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        erg.Fehler = Meldetext.Zwei(nichtEingelesen, Export.FehlerText(e, ziel));
        return erg;
    }
}

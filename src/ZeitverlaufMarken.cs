using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

// ============================================================
// Zeitverlauf - Markierungen laden
// ============================================================
//
// Die Markierungen einer Aufnahme liegen in einer Datei neben ihr
// (gleicher Name, Endung ".marker.csv"). Die erste Zeile ist der Kopf,
// jede weitere Zeile eine Markierung mit Zeitstempel in der vierten
// Spalte und optionalem Kommentar in der fünften.
public static class ZeitverlaufMarken
{
    // Größere Dateien werden nicht gelesen (1 MiB).
    private const long MaxBytes = 1048576L;

    // Liefert die lesbaren Markierungen; eine leere Liste, wenn es keine
    // Markierungsdatei gibt oder sie nicht gelesen werden konnte.
    public static List<KeyValuePair<double, string>> Lies(
        string trcPfad, out string hinweis)
    {
        hinweis = "";
        // The marker file sits beside the recording; for "fahrt.trc" this gives
        // "fahrt.marker.csv", replacing only the last extension.
        string pfad = System.IO.Path.ChangeExtension(trcPfad, ".marker.csv");
        try
        {
            if (!File.Exists(pfad))
                return new List<KeyValuePair<double, string>>();
            // Checked before reading, because ReadAllLines would otherwise load the whole file
            // into memory at once.
            if (new FileInfo(pfad).Length > MaxBytes)
            {
                hinweis = "Die Markierungsdatei ist zu groß und wurde nicht gelesen.";
                return new List<KeyValuePair<double, string>>();
            }
            int defekt;
            // Throws IOException or UnauthorizedAccessException if the file vanishes or is locked
            // after the existence check; both are caught below.
            var erg = Parse(File.ReadAllLines(pfad, Encoding.UTF8), out defekt);
            // Unreadable lines are counted and skipped, so one bad line does not discard the other
            // markers.
            if (defekt > 0)
                hinweis = defekt + (defekt == 1 ? " Zeile" : " Zeilen")
                    + " der Markierungsdatei ließ" + (defekt == 1 ? "" : "en") + " sich nicht lesen.";
            return erg;
        }
        catch (System.IO.IOException)
        {
            hinweis = "Die Markierungsdatei ließ sich nicht lesen.";
        }
        catch (UnauthorizedAccessException)
        {
            hinweis = "Die Markierungsdatei ließ sich nicht lesen.";
        }
        // Every failure ends in an empty list; only the text in hinweis tells the caller why.
        return new List<KeyValuePair<double, string>>();
    }

    public static List<KeyValuePair<double, string>> Parse(string[] zeilen, out int defekt)
    {
        defekt = 0;
        var erg = new List<KeyValuePair<double, string>>();
        // Starts at 1 because the first line is the header, which is never parsed, even if empty
        // files yield no header at all.
        for (int i = 1; i < zeilen.Length; i++)
        {
            if (zeilen[i].Trim().Length == 0)
                continue;
            // Fünf Spalten, die fünfte ist der Kommentar.
            string[] feld = zeilen[i].Split(new[] { ';' }, 5);
            double s;
            // InvariantCulture expects a dot as decimal separator: "12.5" is read, "12,5" counts
            // as defective.
            if (feld.Length < 4 || !double.TryParse(feld[3].Trim(),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out s)
                || double.IsNaN(s) || double.IsInfinity(s))
            {
                defekt++;
                continue;
            }
            // A row with exactly four columns is valid and gets an empty comment; one pair of
            // surrounding quotes is removed.
            string wortlaut = feld.Length == 5 ? feld[4].Trim().Trim('"') : "";
            erg.Add(new KeyValuePair<double, string>(s, wortlaut));
        }
        return erg;
    }
}

public struct MarkenText
{
    public string Text;
    public int X;
    public bool Links;
}

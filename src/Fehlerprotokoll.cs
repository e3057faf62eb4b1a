using System;
using System.Globalization;
using System.IO;
using System.Text;

// FEHLERPROTOKOLL. Hängt Datum, Vorgang und die volle Ausnahme an eine Protokolldatei an, neben dem
// Mitschnitt oder, ohne Mitschnitt, im Ausgabeordner.

/// <summary>Schreibt Fehlerzeilen in eine Protokolldatei.</summary>
public static class Fehlerprotokoll
{
    public static string AusgabeOrdner { get { return Speicherort.Aktuell.Pfad; } }

    /// <summary>Fehlerzeile anhängen: Datum, Vorgang, volle Ausnahme.</summary>
    /// <returns>Der Pfad der Protokolldatei, oder null, wenn sich nicht schreiben ließ.</returns>
    public static string Schreibe(string trcPfad, string was, Exception e)
    {
        try
        {
            // The log sits next to the recording; "x.trc" gives "x.fehler.log".
            string pfad = string.IsNullOrEmpty(trcPfad)
                ? Path.Combine(AusgabeOrdner, "fehler.log")
                : Path.ChangeExtension(trcPfad, ".fehler.log");
            string zeile = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                         + "  " + was + Environment.NewLine
                         + (e == null ? "" : e.ToString() + Environment.NewLine)
                         + Environment.NewLine;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pfad)));
            // Appending with a BOM encoding adds the BOM only when the file is new.
            File.AppendAllText(pfad, zeile, new UTF8Encoding(true));
            return pfad;
        }
        catch (Exception)
        {
            return null;
        }
    }
}

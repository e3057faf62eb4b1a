/*
 * Saves a report's lines as a PDF beside the report, under a name that is not yet taken. Speichere
 * gets that name from Ziel and lets PdfSchreiber build the bytes, using the title from Titel. It
 * writes the bytes to a temporary file and moves that file into place; the four caught exception
 * types become a message instead of an exception. Nachsatz sums up the returned PdfErgebnis.
 */
using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Bericht und Vergleich als PDF.
///
/// Es wird neben das Ziel geschrieben und dann umbenannt, überschrieben wird nicht.
/// </summary>
public static class BerichtPdf
{
    private static readonly string[] TextEndungen = { ".bericht.md", ".vergleich.md" };
    private static readonly string[] PdfEndungen = { ".bericht.pdf", ".vergleich.pdf" };

    /// <summary>
    /// Der freie Name im Zielordner, mit der PDF-Endung passend zur Endung des Berichts; siehe FreierPfad.
    /// </summary>
    public static string Ziel(string berichtPfad)
    {
        // Both arrays are matched by index and case is ignored, so "a.bericht.md" leads to
        // FreierPfad("a", ".bericht.pdf").
        for (int i = 0; i < TextEndungen.Length; i++)
        {
            if (berichtPfad.EndsWith(TextEndungen[i], StringComparison.OrdinalIgnoreCase))
            {
                return MitschnittArbeit.FreierPfad(berichtPfad.Substring(0, berichtPfad.Length - TextEndungen[i].Length), PdfEndungen[i]);
            }
        }

        // Other names lose only their last extension, so "notiz.md" turns into "notiz" plus
        // ".pdf".
        return MitschnittArbeit.FreierPfad(Path.ChangeExtension(berichtPfad, null), ".pdf");
    }

    /// <summary>
    /// Die erste Überschrift als Titel des PDFs, sonst der Dateiname.
    /// </summary>
    private static string Titel(IList<string> zeilen, string berichtPfad)
    {
        foreach (string z in zeilen)
        {
            int stufe = TextAnsicht.Ueberschriftsstufe(z, out string text);
            if (stufe > 0) return text;
        }

        return Path.GetFileName(berichtPfad);
    }

    /// <summary>null beim Erfolg, sonst den Satz für die Meldung.</summary>
    public static string Speichere(string berichtPfad, IList<string> zeilen, string version, DateTime jetzt, out string pfad, out PdfErgebnis ergebnis)
    {
        pfad = null;
        ergebnis = null;
        string temp = null;
        try
        {
            string ziel = Ziel(berichtPfad);
            if (ziel == null) return "Es gibt schon zu viele PDF-Dateien mit diesem Namen. Bitte alte aufräumen.";
            // ergebnis is set before the file is written, so it can be non-null even when a
            // message is returned.
            ergebnis = PdfSchreiber.Erzeuge(zeilen, Titel(zeilen, berichtPfad), Path.GetFileName(berichtPfad), version, jetzt);
            temp = ziel + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            File.WriteAllBytes(temp, ergebnis.Bytes);
            // File.Move fails if the target has appeared in the meantime, so no PDF is
            // overwritten. Clearing temp afterwards keeps the finally block from deleting the
            // moved file.
            File.Move(temp, ziel);
            temp = null;
            pfad = ziel;
            return null;
        }
        catch (IOException e)
        {
            return Export.FehlerText(e, berichtPfad);
        }
        catch (UnauthorizedAccessException e)
        {
            return Export.FehlerText(e, berichtPfad);
        }
        catch (ArgumentException e)
        {
            return Export.FehlerText(e, berichtPfad);
        }
        catch (NotSupportedException e)
        {
            return Export.FehlerText(e, berichtPfad);
        }
        finally
        {
            if (temp != null)
            {
                // Delete errors are ignored so that the message of the first failure is the one
                // returned.
                try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>Kleiner Nachsatz ans Meldungsende.</summary>
    public static string Nachsatz(PdfErgebnis e)
    {
        // Example: 3 pages and 1 character that cannot be shown give "3 Seiten. 1 Zeichen nicht
        // darstellbar, als ? gesetzt."
        string seiten = e.Seiten == 1 ? "1 Seite." : Anzeige.Zahl(e.Seiten) + " Seiten.";
        if (e.NichtDarstellbar == 0) return seiten;
        return seiten + " " + (e.NichtDarstellbar == 1 ? "1 Zeichen" : Anzeige.Zahl(e.NichtDarstellbar) + " Zeichen") + " nicht darstellbar, als ? gesetzt.";
    }
}

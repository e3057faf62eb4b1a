using System;
using System.IO;

/// <summary>
/// Der Ort, an dem Mitschnitte liegen, und die Prüfung, ob dort geschrieben werden kann.
///
/// Ist das Programm installiert, liegen die Mitschnitte unter Dokumente\misaZa, sonst neben dem Programm.
/// Ist dieser Ort nicht beschreibbar, wird in den lokalen Anwendungsdatenordner ausgewichen.
/// </summary>
public static class Speicherort
{
    public const string Ordnername = "mitschnitte";
    public const string MarkerName = "installiert.txt";
    public const string DokumenteOrt = @"Dokumente\misaZa";
    private const string DokumenteOrdnername = "Mitschnitte";

    /// <summary>
    /// Both values are decided once per process. A marker file added later is not seen until
    /// restart.
    /// </summary>
    private static bool? installiert;
    private static SpeicherEntscheid? aktuell;

    /// <summary>Installiert ist das Programm, wenn neben ihm die Markierungsdatei liegt.</summary>
    public static bool IstInstalliert(string exeOrdner)
    {
        return File.Exists(Path.Combine(exeOrdner, MarkerName));
    }

    public static bool Installiert
    {
        get
        {
            if (!installiert.HasValue) installiert = IstInstalliert(AppDomain.CurrentDomain.BaseDirectory);
            return installiert.Value;
        }
    }

    /// <summary>Was die Anzeige sagt, wenn niemand einen Ordner eingetragen hat.</summary>
    public static string StandardOrt
    {
        get { return Installiert ? DokumenteOrt : "neben dem Programm"; }
    }

    /// <summary>
    /// Wählt den Standardordner; ist er nicht beschreibbar, wird in den lokalen Anwendungsdatenordner ausgewichen.
    /// </summary>
    public static SpeicherEntscheid Waehle(string exeOrdner, string lokalAppData, string dokumente, Func<string, string> schreibProbe)
    {
        SpeicherEntscheid e = new SpeicherEntscheid();
        // null means not installed, so the folder next to the program is used. An empty string
        // means Windows returned no Documents folder, and no probe is made.
        bool istDokumente = dokumente != null;
        string gewaehlt = istDokumente
            ? Path.Combine(Path.Combine(dokumente, "misaZa"), DokumenteOrdnername)
            : Path.Combine(exeOrdner, Ordnername);
        string fehler = istDokumente && dokumente.Length == 0 ? "Windows kennt keinen Ordner „Dokumente“" : schreibProbe(gewaehlt);
        if (fehler == null)
        {
            e.Pfad = gewaehlt;
            e.Ausweich = false;
            e.Grund = "";
            return e;
        }

        // The fallback folder itself is not probed here.
        string ausweich = Path.Combine(Path.Combine(lokalAppData, "misaZa"), Ordnername);
        e.Pfad = ausweich;
        e.Ausweich = true;
        e.Grund = (istDokumente ? "Der Ordner Dokumente\\misaZa ist nicht beschreibbar (" : "Der Ordner neben dem Programm ist nicht beschreibbar (") + fehler + ").";
        return e;
    }

    /// <summary>Legt den Ordner an und schreibt eine Probedatei. null beim Erfolg, sonst die Systemmeldung.</summary>
    public static string SchreibProbe(string ordner)
    {
        try
        {
            Directory.CreateDirectory(ordner);
            string probe = Path.Combine(ordner, ".schreibprobe-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            File.WriteAllText(probe, "x");
            LoescheProbe(probe);
            return null;
        }
        catch (IOException e)
        {
            return e.Message;
        }
        catch (UnauthorizedAccessException e)
        {
            return e.Message;
        }
        catch (NotSupportedException e)
        {
            return e.Message;
        }
        catch (ArgumentException e)
        {
            return e.Message;
        }
    }

    /// <summary>Entfernt die Probedatei; scheitert das, bleibt sie liegen.</summary>
    public static void LoescheProbe(string probe)
    {
        try
        {
            File.Delete(probe);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Der gültige Ort, mit Grund. Wird beim ersten Zugriff bestimmt und lässt sich mit Erzwinge festsetzen.
    /// </summary>
    public static SpeicherEntscheid Aktuell
    {
        get
        {
            if (!aktuell.HasValue) aktuell = Entscheide();
            return aktuell.Value;
        }
    }

    private static SpeicherEntscheid Entscheide()
    {
        // Only an installed program reads the Documents folder.
        string dokumente = Installiert ? Environment.GetFolderPath(Environment.SpecialFolder.Personal) : null;
        SpeicherEntscheid e = Waehle(AppDomain.CurrentDomain.BaseDirectory, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), dokumente, SchreibProbe);

        // Ein nutzbarer eigener Ordner aus den Einstellungen geht vor.
        string eigen = Einstellungen.Aktuell.Ordner;
        if (string.IsNullOrEmpty(eigen)) return e;
        string fehler = Einstellungen.PruefeOrdner(eigen);
        if (fehler != null)
        {
            // The default path is kept but counted as a fallback. The default's reason is appended
            // only if that was already a fallback.
            e.Grund = "Der in den Einstellungen gewählte Ordner ist nicht nutzbar. " + fehler + (e.Ausweich ? " " + e.Grund : "");
            e.Ausweich = true;
            return e;
        }

        // Ausweich is also true for the user's own folder. Eigen tells the two cases apart.
        return new SpeicherEntscheid
        {
            Pfad = Path.GetFullPath(eigen),
            Ausweich = true,
            Eigen = true,
            Grund = "Eigener Ordner aus den Einstellungen.",
        };
    }

    /// <summary>Beim Wechsel des Ordners aufrufen, damit der Ort neu bestimmt wird.</summary>
    public static void Wechsle()
    {
        aktuell = null;
    }

    /// <summary>Setzt den gültigen Ort fest.</summary>
    public static void Erzwinge(SpeicherEntscheid? e)
    {
        // Passing null works like Wechsle: the next read of Aktuell decides again.
        aktuell = e;
    }
}

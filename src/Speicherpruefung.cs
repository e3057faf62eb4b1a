/*
 * Checks whether a recording can be written to a folder. PruefeStart writes and deletes a one-byte
 * probe file, then compares the free space from FreiBytes with a minimum, and returns null or a
 * message. The limits are binary megabytes: 200 MiB at start and 50 MiB while running.
 */
using System;
using System.IO;

/// <summary>
/// Die Prüfung, ob am gewählten Ort ein Mitschnitt geschrieben werden kann: Schreibrecht und freier Platz.
/// </summary>
public static class Speicherpruefung
{
    public const long MindestFreiStart = 200L * 1024 * 1024;
    public const long MindestFreiLaufend = 50L * 1024 * 1024;

    /// <summary>Freier Platz auf dem Datenträger, -1 wenn er nicht bestimmt werden kann.</summary>
    public static long FreiBytes(string pfad)
    {
        try
        {
            // A relative path is resolved against the current directory first; any of the four
            // caught errors gives -1.
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(pfad))).AvailableFreeSpace;
        }
        catch (ArgumentException)
        {
            return -1;
        }
        catch (IOException)
        {
            return -1;
        }
        catch (NotSupportedException)
        {
            return -1;
        }
        catch (UnauthorizedAccessException)
        {
            return -1;
        }
    }

    /// <summary>null beim Erfolg (Platz und Schreibrecht da), sonst die Meldung für das Bedienfeld.</summary>
    public static string PruefeStart(string ordner, long mindestFrei)
    {
        string probe = Path.Combine(ordner, ".schreibtest-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(ordner);
            File.WriteAllBytes(probe, new byte[1]);
            Speicherort.LoescheProbe(probe);
        }
        catch (IOException e)
        {
            return Nicht(ordner, e);
        }
        catch (UnauthorizedAccessException e)
        {
            return Nicht(ordner, e);
        }
        catch (ArgumentException e)
        {
            return Nicht(ordner, e);
        }
        catch (NotSupportedException e)
        {
            return Nicht(ordner, e);
        }

        long frei = FreiBytes(ordner);
        // An unknown free space (-1) does not block the start; only a known value below the
        // minimum does. For example, 30 MB free against 50 MB produces the message. MB values are
        // rounded down by integer division, so 52428799 bytes shows as 49 MB.
        if (frei >= 0 && frei < mindestFrei)
        {
            return "Auf dem Datenträger sind nur " + frei / (1024 * 1024) + " MB frei, nötig sind mindestens " + mindestFrei / (1024 * 1024) + " MB. Platz schaffen, dann erneut starten.";
        }

        return null;
    }

    private static string Nicht(string ordner, Exception e)
    {
        // The folder appears exactly as given, without passing through Anonym.
        return "Der Ordner " + ordner + " lässt sich nicht beschreiben (" + e.Message + "). Ordner und Berechtigungen prüfen.";
    }
}

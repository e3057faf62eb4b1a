/*
 * Builds one list of display lines from the bundled license resources, in the order of Teile. Each
 * part after the first is preceded by a separator block with its heading. A missing resource
 * becomes a one-line notice, and texts that were read are split into lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// Die mitgelieferten Lizenztexte aus den Ressourcen, als eine lange Textwand.
///
/// Die Texte werden zeilenweise gelesen, ohne am Wortlaut etwas zu ändern. Gestrichen werden nur
/// Leerzeichen am Zeilenende.
/// </summary>
public static class Lizenztexte
{
    private static readonly string[][] Teile =
    {
        new[] { "Hinweise.txt", "" },
        new[] { "Lizenz-GPL-3.0.txt", "GNU General Public License, Version 3 (misaZa)" },
        new[] { "Lizenz-OFL-1.1.txt", "SIL Open Font License 1.1 (Schrift Poppins)" },
        new[] { "Lizenz-MIT-AgIsoStack.txt", "MIT-Lizenz (AgIsoStack++)" },
        new[] { "Lizenz-Apache-2.0.txt", "Apache License 2.0" },
    };

    public static List<string> Zusammenstellen()
    {
        List<string> eintraege = new List<string>();
        foreach (string[] teil in Teile)
        {
            // The list is non-empty after any part, so every later part gets its separator; the
            // empty first heading only leads to the "Lizenzen" fallback in the notice.
            if (eintraege.Count > 0)
            {
                eintraege.Add("");
                eintraege.Add(new string('=', 40));
                eintraege.Add(teil[1]);
                eintraege.Add(new string('=', 40));
                eintraege.Add("");
            }

            string text = Lies(teil[0]);
            if (text == null)
            {
                eintraege.Add("Der Text „" + (teil[1].Length > 0 ? teil[1] : "Lizenzen") + "“ ist in diesem Programm nicht enthalten.");
                continue;
            }

            eintraege.AddRange(Aufbereiten(text));
        }

        return eintraege;
    }

    private static string Lies(string name)
    {
        using (Stream s = Programm.Ressource(name))
        {
            if (s == null) return null;
            // A byte order mark, if present, decides the encoding; otherwise UTF-8 is used.
            using (StreamReader r = new StreamReader(s, new UTF8Encoding(false), true))
            {
                return r.ReadToEnd();
            }
        }
    }

    private static List<string> Aufbereiten(string text)
    {
        List<string> zeilen = new List<string>();
        foreach (string z in text.Replace("\r\n", "\n").Split('\n'))
        {
            // TrimEnd() removes all trailing whitespace, and a text ending in a newline yields a
            // final empty line.
            zeilen.Add(z.TrimEnd());
        }

        return zeilen;
    }
}

using System;
using System.Text;

/// <summary>
/// Meldungen haben höchstens zwei Zeilen: zuerst, was geschah, darunter, was zu tun ist.
/// Die Zeilen trennt ein "\n"; die Hinweiszeilen zeigen sie untereinander, das Protokoll
/// bekommt sie mit Flach auf einer Zeile.
/// </summary>
public static class Meldetext
{
    /// <summary>Trenner zwischen erster und zweiter Zeile.</summary>
    public const string Trenner = "\n";

    /// <summary>
    /// Two lines of a message. An empty or null part is left out, so no empty line remains.
    /// </summary>
    public static string Zwei(string erste, string zweite)
    {
        erste = erste ?? "";
        zweite = zweite ?? "";
        if (zweite.Length == 0) return erste;
        if (erste.Length == 0) return zweite;
        return erste + Trenner + zweite;
    }

    /// <summary>
    /// Splits a message at its first line break; without one the whole text is the first line and
    /// the second is empty.
    /// </summary>
    public static void Teile(string text, out string erste, out string zweite)
    {
        text = Einheitlich(text);
        int i = text.IndexOf(Trenner, StringComparison.Ordinal);
        if (i < 0)
        {
            erste = text;
            zweite = "";
            return;
        }
        erste = text.Substring(0, i);
        zweite = text.Substring(i + Trenner.Length);
    }

    /// <summary>
    /// Die Meldung auf einer Zeile, etwa für das Protokoll: die Zeilen mit einem Leerzeichen
    /// verbunden, leere Zeilen fallen weg.
    /// </summary>
    public static string Flach(string text)
    {
        string[] zeilen = Einheitlich(text).Split('\n');
        StringBuilder sb = new StringBuilder();
        foreach (string zeile in zeilen)
        {
            string z = zeile.Trim();
            if (z.Length == 0) continue;
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(z);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Aus einem Fließtext von Sätzen eine Meldung: der erste Satz oben, die übrigen darunter.
    /// Ein Satz endet an ".", "!" oder "?" vor einem Leerzeichen.
    /// </summary>
    public static string AusSaetzen(string text)
    {
        string s = Flach(text);
        for (int i = 0; i + 1 < s.Length; i++)
        {
            char c = s[i];
            if ((c == '.' || c == '!' || c == '?') && s[i + 1] == ' ')
            {
                // "Keine Rahmen seit 5 s. Zündung an?" gives "Keine Rahmen seit 5 s." and
                // "Zündung an?".
                return Zwei(s.Substring(0, i + 1), s.Substring(i + 1).Trim());
            }
        }
        return s;
    }

    // "\r\n" und einzelne "\r" werden zu "\n", null zu "".
    private static string Einheitlich(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        return text.Replace("\r\n", "\n").Replace('\r', '\n');
    }
}

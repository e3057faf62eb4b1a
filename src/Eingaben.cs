using System.Globalization;

/// <summary>
/// Prüfung von Eingaben, bevor sie in eine Datei gehen.
/// </summary>
public static class Eingaben
{
    /// <summary>
    /// Checks a marker text before it is written. Returns null when it may be written, otherwise
    /// the message for the hint row. An empty text is allowed (the marker then has only its time).
    /// Line breaks and other control characters are refused: the marker is one line in the note
    /// (.md, "- Uhrzeit · Text") and one record in the .marker.csv.
    /// </summary>
    public static string PruefeMarkierung(string text)
    {
        string t = (text ?? "").Trim();
        if (t.Length == 0) return null;
        foreach (char c in t)
        {
            UnicodeCategory art = char.GetUnicodeCategory(c);
            if (char.IsControl(c) || art == UnicodeCategory.LineSeparator || art == UnicodeCategory.ParagraphSeparator)
            {
                return Meldetext.Zwei("Markierung nicht gesetzt.",
                    "Der Text darf keine Zeilenumbrüche oder Steuerzeichen enthalten.");
            }
        }
        return null;
    }
}

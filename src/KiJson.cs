/*
 * Parses JSON text into Dictionary, List, string, double, bool and null, and builds JSON text from
 * pieces that are already serialized. Lies hands the text to a KiJsonLeser, whose methods all
 * advance one shared cursor p: Wert looks at the next character and dispatches to Objekt, Liste,
 * Zeichenkette, Wort or Zahl, passing the nesting depth down so MaxTiefe can cap it. Feld, Pfad,
 * Text, Eintraege and Zahl type-test parsed values and return null or false on any mismatch
 * instead of throwing. ObjektAus and ListeAus escape no values, so each value must already be
 * valid JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// <summary>
/// Minimaler JSON-Leser und -Schreiber für die KI-Anbindung, bewusst ohne Bibliothek.
/// </summary>
public static class KiJson
{
    /// <summary>Antworten haben eine flache Struktur; tiefe Verschachtelung ist nur ein Angriff.</summary>
    public const int MaxTiefe = 64;

    /// <summary>Liest JSON in .NET-Kollektionen. Objekte bleiben Dictionary,
    /// Zahlen werden double, Einträge bestehen aus string,
    /// double, bool, List oder null.
    /// Ungültige Eingabe löst FormatException aus.</summary>
    public static object Lies(string text)
    {
        // Null input raises the same FormatException as malformed text, so callers need to catch
        // only one exception type.
        if (text == null) throw new FormatException("JSON: kein Text");
        return new KiJsonLeser(text).LiesAlles();
    }

    /// <summary>Setzt Text als JSON-Zeichenkette ein; Steuerzeichen sowie U+2028 und U+2029
    /// werden als \uXXXX maskiert.</summary>
    public static string Zeichenkette(string s)
    {
        // Null becomes the bare literal null, not a quoted empty string.
        if (s == null) return "null";
        StringBuilder b = new StringBuilder(s.Length + 2);
        b.Append('"');
        foreach (char c in s) Maskiere(b, c);
        return b.Append('"').ToString();
    }

    private static void Maskiere(StringBuilder b, char c)
    {
        switch (c)
        {
            case '"': b.Append("\\\""); break;
            case '\\': b.Append("\\\\"); break;
            case '\n': b.Append("\\n"); break;
            case '\r': b.Append("\\r"); break;
            case '\t': b.Append("\\t"); break;
            default:
                if (c < ' ' || c == 0x2028 || c == 0x2029)
                    b.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else
                    b.Append(c);
                break;
        }
    }

    /// <summary>Baut ein JSON-Objekt aus paarweise angegebenen Namen und bereits erstellten Werten.</summary>
    public static string ObjektAus(params string[] namenUndWerte)
    {
        // An odd count means a name has no value; for example, ("a", "1", "b") is rejected.
        if (namenUndWerte.Length % 2 != 0)
            throw new ArgumentException("Namen und Werte müssen paarweise stehen.");
        StringBuilder b = new StringBuilder("{");
        for (int i = 0; i < namenUndWerte.Length; i += 2)
        {
            if (i > 0) b.Append(',');
            // Only the name is escaped, and the value is copied raw: ObjektAus("a",
            // Zeichenkette("x"), "b", "true") gives {"a":"x","b":true}.
            b.Append(Zeichenkette(namenUndWerte[i])).Append(':').Append(namenUndWerte[i + 1]);
        }
        return b.Append('}').ToString();
    }

    /// <summary>Fügt bereits erstellte Einzelwerte zu einem JSON-Array zusammen.</summary>
    public static string ListeAus(params string[] werte)
    {
        return "[" + string.Join(",", werte) + "]";
    }

    public static object Feld(object objekt, string name)
    {
        Dictionary<string, object> d = objekt as Dictionary<string, object>;
        object wert;
        // Yields null when objekt is not a Dictionary, when the key is missing, or when the stored
        // value is JSON null; callers cannot tell these cases apart.
        return d != null && d.TryGetValue(name, out wert) ? wert : null;
    }

    /// <summary>Folgt einem Pfad wie «response.status»; unbekannte oder abweichende Objektformen
    /// ergeben null statt einer Ausnahme. null meldet einen fehlenden Pfad.</summary>
    public static object Pfad(object objekt, params string[] namen)
    {
        object aktuell = objekt;
        // After one step yields null, every later Feld call also yields null, so Pfad on {"a":1}
        // with "a","b" returns null. With no names, objekt itself is returned.
        foreach (string n in namen) aktuell = Feld(aktuell, n);
        return aktuell;
    }

    public static string Text(object wert) { return wert as string; }

    public static List<object> Eintraege(object wert) { return wert as List<object>; }

    public static bool Zahl(object wert, out double zahl)
    {
        zahl = 0;
        // Only a boxed double matches, and the reader produces no other numeric type; a string "5"
        // or a bool returns false with zahl set to 0.
        if (!(wert is double)) return false;
        zahl = (double)wert;
        return true;
    }
}

/// <summary>
/// Rekursiver Abwärtsleser nach RFC 8259.
/// </summary>
internal sealed class KiJsonLeser
{
    private readonly string s;
    /// <summary>
    /// Index of the next unread character; every parsing method moves it, and Fehler reports its
    /// value.
    /// </summary>
    private int p;

    public KiJsonLeser(string text)
    {
        s = text;
        p = 0;
    }

    public object LiesAlles()
    {
        // A byte order mark is skipped only at the very start.
        if (s.Length > 0 && s[0] == '\uFEFF') p = 1;
        object wert = Wert(0);
        Leer();
        // Only whitespace may follow the single top-level value, so "1 2" fails here.
        if (p != s.Length) throw Fehler("Text nach dem Wert");
        return wert;
    }

    private FormatException Fehler(string was) { return new FormatException("JSON: " + was + " (Zeichen " + p + ")"); }

    private void Leer()
    {
        // Only the four JSON whitespace characters are skipped; any other space falls through to
        // Zahl and fails as "Wert erwartet".
        while (p < s.Length
            && (s[p] == ' ' || s[p] == '\t' || s[p] == '\r' || s[p] == '\n')) p++;
    }

    private object Wert(int tiefe)
    {
        Leer();
        if (p >= s.Length) throw Fehler("unerwartetes Ende");
        char c = s[p];
        if (c == '{' || c == '[')
        {
            // The top-level container has depth 0, so containers at depths 0 through 63 are
            // accepted and the next opening bracket throws. Scalars at depth 64 are still allowed.
            if (tiefe >= KiJson.MaxTiefe) throw Fehler("zu tief verschachtelt");
        }
        if (c == '{') return Objekt(tiefe);
        if (c == '[') return Liste(tiefe);
        if (c == '"') return Zeichenkette();
        if (c == 't') return Wort("true", true);
        if (c == 'f') return Wort("false", false);
        if (c == 'n') return Wort("null", null);
        // Every other character, including stray ones, goes to Zahl, which rejects anything that
        // is not a number.
        return Zahl();
    }

    private object Wort(string wort, object wert)
    {
        // Near the end of the text fewer characters are compared, so "tru" fails; for "trueX", the
        // X is caught later by Trenner or LiesAlles.
        if (string.CompareOrdinal(s, p, wort, 0, wort.Length) != 0)
            throw Fehler("unbekanntes Wort");
        p += wort.Length;
        return wert;
    }

    private Dictionary<string, object> Objekt(int tiefe)
    {
        Dictionary<string, object> objekt = new Dictionary<string, object>(StringComparer.Ordinal);
        p++;
        Leer();
        // The empty object is handled before the loop because the loop requires a name; "{,}" and
        // a trailing comma in {"a":1,} fail with "Name erwartet".
        if (p < s.Length && s[p] == '}') { p++; return objekt; }
        while (true)
        {
            Leer();
            if (p >= s.Length || s[p] != '"') throw Fehler("Name erwartet");
            string name = Zeichenkette();
            Leer();
            if (p >= s.Length || s[p] != ':') throw Fehler("Doppelpunkt erwartet");
            p++;
            // For a duplicate name, the later value overwrites the earlier one.
            objekt[name] = Wert(tiefe + 1);
            if (Trenner('}')) return objekt;
        }
    }

    private List<object> Liste(int tiefe)
    {
        List<object> liste = new List<object>();
        p++;
        Leer();
        // For a trailing comma in [1,], Wert meets ']' and Zahl reports "Wert erwartet".
        if (p < s.Length && s[p] == ']') { p++; return liste; }
        while (true)
        {
            liste.Add(Wert(tiefe + 1));
            if (Trenner(']')) return liste;
        }
    }

    private bool Trenner(char ende)
    {
        Leer();
        if (p >= s.Length) throw Fehler("unerwartetes Ende");
        char trenner = s[p++];
        if (trenner == ',') return false;
        if (trenner == ende) return true;
        // Stepping back makes the error position point at the unexpected character, not past it.
        p--;
        throw Fehler("Komma oder Ende erwartet");
    }

    private string Zeichenkette()
    {
        StringBuilder b = new StringBuilder();
        p++;
        while (true)
        {
            if (p >= s.Length) throw Fehler("Zeichenkette nicht beendet");
            char c = s[p++];
            if (c == '"') return b.ToString();
            // Raw characters below a space are rejected; DEL and all higher characters are
            // accepted as they are.
            if (c < ' ') throw Fehler("Steuerzeichen in Zeichenkette");
            if (c == '\\') b.Append(Escape());
            else b.Append(c);
        }
    }

    private char Escape()
    {
        if (p >= s.Length) throw Fehler("Escape nicht beendet");
        char c = s[p++];
        switch (c)
        {
            case '"': return '"';
            case '\\': return '\\';
            case '/': return '/';
            case 'b': return '\b';
            case 'f': return '\f';
            case 'n': return '\n';
            case 'r': return '\r';
            case 't': return '\t';
            case 'u': return Hex4();
            default: p--; throw Fehler("ungültiges Escape");
        }
    }

    private char Hex4()
    {
        if (p + 4 > s.Length) throw Fehler("\\u unvollständig");
        int z = 0;
        for (int i = 0; i < 4; i++)
        {
            int h = HexWert(s[p + i]);
            if (h < 0) throw Fehler("\\u mit ungültiger Ziffer");
            // For "00e9", the digits 0, 0, 14 and 9 accumulate to 0xE9, which is 233.
            z = (z << 4) + h;
        }
        p += 4;
        return (char)z;
    }

    private static int HexWert(char c)
    {
        if (c >= '0' && c <= '9') return c - '0';
        if (c >= 'a' && c <= 'f') return c - 'a' + 10;
        if (c >= 'A' && c <= 'F') return c - 'A' + 10;
        return -1;
    }

    private object Zahl()
    {
        int anfang = p;
        if (p < s.Length && s[p] == '-') p++;
        // A leading zero is consumed on its own, so "012" reads 0 and then fails on the leftover
        // "12".
        if (p < s.Length && s[p] == '0') p++;
        else if (Ziffern() == 0) throw Fehler("Wert erwartet");
        if (p < s.Length && s[p] == '.') { p++; if (Ziffern() == 0) throw Fehler("Nachkommastellen erwartet"); }
        if (p < s.Length && (s[p] == 'e' || s[p] == 'E'))
        {
            p++;
            if (p < s.Length && (s[p] == '+' || s[p] == '-')) p++;
            if (Ziffern() == 0) throw Fehler("Exponent erwartet");
        }
        // The substring has already been checked against the JSON grammar; an overflow is rethrown
        // as FormatException, so callers see every failure as one exception type.
        try { return double.Parse(s.Substring(anfang, p - anfang), NumberStyles.Float, CultureInfo.InvariantCulture); }
        catch (OverflowException) { throw Fehler("Zahl außerhalb des Bereichs"); }
    }

    private int Ziffern()
    {
        int n = 0;
        while (p < s.Length && s[p] >= '0' && s[p] <= '9') { p++; n++; }
        return n;
    }
}

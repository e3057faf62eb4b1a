/*
 * Walks a VT object pool from offset 0 and counts object IDs per type. For each object, Lese
 * creates an Objektleser anchored at the object's first byte and reads the 16-bit ID and the type
 * byte. It then dispatches through ObjektEnde, ObjektEnde2 and ObjektEnde3 by type to compute the
 * object's length, which advances the position. Any truncation or unhandled type throws
 * PoolFehler, which Lese catches; it records the message with the failing offset and still reports
 * the objects counted so far. While measuring, the first Working Set also fills the active mask
 * and language codes in the shared IsobusPoolInfo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// <summary>Ergebnis der Auswertung eines Objektpools (ISO 11783-6).</summary>
public sealed class IsobusPoolInfo
{
    public int Quelle;
    public int Ziel;
    public double StartMs;
    public double EndeMs;
    public long Bytes;
    public bool Abgeschlossen;
    public bool Gekappt;
    public int Objekte;
    public string Fehler = "";
    public List<KeyValuePair<string, int>> Typen = new List<KeyValuePair<string, int>>();
    /// <summary>
    /// Stays -1 until a Working Set object has been read; only the first one sets it.
    /// </summary>
    public int AktiveMaske = -1;
    /// <summary>
    /// Filled from the first Working Set that lists at least one language, as two-character codes
    /// joined by ", ".
    /// </summary>
    public string Sprachen = "";
}

/// <summary>
/// Thrown for every truncation or unhandled layout while parsing; Lese catches it and stores the
/// message.
/// </summary>
internal sealed class PoolFehler : Exception
{
    public PoolFehler(string text) : base(text) { }
}

/// <summary>Liest einen Objektpool Objekt für Objekt und zählt die Objekttypen.</summary>
public static class IsobusPool
{
    private static readonly Dictionary<int, string> Typnamen = BaueTypnamen();

    private static Dictionary<int, string> BaueTypnamen()
    {
        // Each pair is a decimal type number, '=', then a display name; the list is not in numeric
        // order, but each number appears once.
        string[] paare = {
            "0=Working Set", "1=Datenmaske", "2=Alarmmaske", "3=Container", "34=Fenstermaske",
            "4=Softkey-Maske", "5=Softkey", "6=Taste", "35=Tastengruppe", "7=Eingabe Ja/Nein",
            "8=Eingabe Text", "9=Eingabe Zahl", "10=Eingabe Liste", "11=Ausgabe Text",
            "12=Ausgabe Zahl", "37=Ausgabe Liste", "13=Linie", "14=Rechteck", "15=Ellipse",
            "16=Polygon", "17=Zeigerinstrument", "18=Balken linear", "19=Balken bogenförmig",
            "36=Grafikkontext", "44=Animation", "20=Bild", "46=Grafikdaten",
            "47=Working-Set-Sonderbedienung", "48=Skalierte Grafik", "21=Zahlenvariable",
            "22=Textvariable", "23=Schriftattribute", "24=Linienattribute", "25=Füllattribute",
            "26=Eingabeattribute", "38=Erweiterte Eingabeattribute", "39=Farbtabelle",
            "40=Objektbezeichnungsliste", "27=Objektzeiger", "41=Externe Objektdefinition",
            "42=Externer Referenzname", "43=Externer Objektzeiger", "28=Makro",
            "29=Aux-Funktion Typ 1", "30=Aux-Eingang Typ 1", "31=Aux-Funktion Typ 2",
            "32=Aux-Eingang Typ 2", "33=Aux-Bezeichner Typ 2"
        };
        Dictionary<int, string> d = new Dictionary<int, string>();
        foreach (string paar in paare)
        {
            int s = paar.IndexOf('=');
            d[int.Parse(paar.Substring(0, s), CultureInfo.InvariantCulture)] = paar.Substring(s + 1);
        }
        return d;
    }

    public static string Typname(int typ)
    {
        string n;
        // Unknown types get a generic label such as "Typ 49" instead of failing.
        return Typnamen.TryGetValue(typ, out n) ? n : "Typ " + typ.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Länge des Objekts ab seinem Anfang; erfasst beim Working Set aktive Maske und Sprachen.</summary>
    private static long ObjektEnde(Objektleser p, IsobusPoolInfo info)
    {
        // Each case first requires the fixed header, then reads counts from it to skip variable
        // lists and the trailing macro references. The returned offset, relative to the object
        // start, is the object's length. Every layout returns at least 5, so Lese always advances.
        switch (p.Typ)
        {
            case 0:
            {
                // Working Set layout: child count at byte 7 (6 bytes each, from byte 10), macro
                // count at byte 8 and language count at byte 9, then two bytes per language after
                // the macros. Example: 2 children, one macro reference not starting with 255 and
                // one language give Kinder(10,2,6) = 22, Makros(22,1) = 24 and a length of 26.
                p.Brauche(10);
                if (info.AktiveMaske < 0) info.AktiveMaske = p.U16(5);
                int sprachen = p.U8(9);
                int ende = p.Makros(p.Kinder(10, p.U8(7), 6), p.U8(8));
                p.Brauche((long)ende + 2L * sprachen);
                if (info.Sprachen.Length == 0) info.Sprachen = Sprachen(p, ende, sprachen);
                return ende + 2 * sprachen;
            }
            case 1:
                p.Brauche(8);
                return p.Makros(p.Kinder(8, p.U8(6), 6), p.U8(7));
            case 2:
                p.Brauche(10);
                return p.Makros(p.Kinder(10, p.U8(8), 6), p.U8(9));
            case 3:
                p.Brauche(10);
                return p.Makros(p.Kinder(10, p.U8(8), 6), p.U8(9));
            case 34:
            {
                p.Brauche(17);
                // Two lists follow the header: byte 14 counts 2-byte entries starting at 17, byte
                // 15 counts 6-byte entries after them, and byte 16 counts macros.
                int pos = p.Kinder(p.Kinder(17, p.U8(14), 2), p.U8(15), 6);
                return p.Makros(pos, p.U8(16));
            }
            case 4:
                p.Brauche(6);
                return p.Makros(p.Kinder(6, p.U8(4), 2), p.U8(5));
            case 5:
                p.Brauche(7);
                return p.Makros(p.Kinder(7, p.U8(5), 6), p.U8(6));
            case 6:
                p.Brauche(13);
                return p.Makros(p.Kinder(13, p.U8(11), 6), p.U8(12));
            case 35:
            {
                p.Brauche(9);
                // The macro count is not in the fixed header but in the byte right after the
                // 2-byte entries, hence the extra check before reading it.
                int pos = p.Kinder(9, p.U8(8), 2);
                p.Brauche(pos + 1L);
                return p.Makros(pos + 1, p.U8(pos));
            }
            case 7:
                p.Brauche(13);
                return p.Makros(13, p.U8(12));
            case 8:
            {
                p.Brauche(18);
                // One length byte sits at 16; the macro count is read at 18 plus that length, so a
                // length of 4 puts it at 22 and the macros start at 23.
                int laenge = p.U8(16);
                p.Brauche(18L + laenge + 1L);
                return p.Makros(18 + laenge + 1, p.U8(18 + laenge));
            }
            case 9:
                p.Brauche(38);
                return p.Makros(38, p.U8(37));
            case 10:
                p.Brauche(13);
                // The list count is at byte 10 and its 2-byte entries start at 13, while the macro
                // count sits at byte 12.
                return p.Makros(p.Kinder(13, p.U8(10), 2), p.U8(12));
            case 11:
            {
                p.Brauche(16);
                // A 16-bit length at 14 is followed by that many bytes from 16, with the macro
                // count right behind them.
                int laenge = p.U16(14);
                p.Brauche(16L + laenge + 1L);
                return p.Makros(16 + laenge + 1, p.U8(16 + laenge));
            }
            case 12:
                p.Brauche(29);
                return p.Makros(29, p.U8(28));
            case 37:
                p.Brauche(12);
                return p.Makros(p.Kinder(12, p.U8(10), 2), p.U8(11));
            default:
                return ObjektEnde2(p);
        }
    }

    private static long ObjektEnde2(Objektleser p)
    {
        switch (p.Typ)
        {
            case 13:
                p.Brauche(11);
                return p.Makros(11, p.U8(10));
            case 14:
                p.Brauche(13);
                return p.Makros(13, p.U8(12));
            case 15:
                p.Brauche(15);
                return p.Makros(15, p.U8(14));
            case 16:
            {
                p.Brauche(14);
                // Each point takes four bytes from byte 14, so 3 points reach offset 26 before the
                // macro references.
                int punkte = p.U8(12);
                p.Brauche(14L + 4 * punkte);
                return p.Makros(14 + 4 * punkte, p.U8(13));
            }
            case 17:
                p.Brauche(21);
                return p.Makros(21, p.U8(20));
            case 18:
                p.Brauche(24);
                return p.Makros(24, p.U8(23));
            case 19:
                p.Brauche(27);
                return p.Makros(27, p.U8(26));
            case 20:
            {
                p.Brauche(17);
                // A 32-bit raw-data length sits at 12; the data start at 17 and the macro count is
                // byte 16. Brauche rejects any length beyond the remaining pool, so the later cast
                // to int cannot overflow.
                long rohdaten = p.U32(12);
                p.Brauche(17L + rohdaten);
                return p.Makros((int)(17L + rohdaten), p.U8(16));
            }
            case 21:
                p.Brauche(7);
                // Fixed size with no macro list.
                return 7;
            case 22:
            case 28:
            {
                p.Brauche(5);
                // A 16-bit payload length sits at byte 3; the object is the 5-byte header plus the
                // payload, with no macros.
                int laenge = p.U16(3);
                p.Brauche(5L + laenge);
                return 5 + laenge;
            }
            case 23:
            case 24:
            case 25:
                p.Brauche(8);
                return p.Makros(8, p.U8(7));
            case 26:
            {
                p.Brauche(6);
                // The length byte is at 4; the macro count follows at 5 plus that length.
                int laenge = p.U8(4);
                p.Brauche(5L + laenge + 1L);
                return p.Makros(5 + laenge + 1, p.U8(5 + laenge));
            }
            case 38:
            {
                p.Brauche(5);
                int pos = 5;
                // Byte 4 counts groups. Each group is two bytes, the second of which counts the
                // 4-byte entries that follow. Example: one group with count 3 moves pos from 5 to
                // 19, and the macro count is then read at 19.
                for (int n = p.U8(4); n > 0; n--)
                {
                    p.Brauche(pos + 2L);
                    pos += 2 + 4 * p.U8(pos + 1);
                }
                p.Brauche(pos + 1L);
                return p.Makros(pos + 1, p.U8(pos));
            }
            default:
                return ObjektEnde3(p);
        }
    }

    private static long ObjektEnde3(Objektleser p)
    {
        long ende;
        switch (p.Typ)
        {
            case 39:
                p.Brauche(5);
                // The 16-bit length at byte 3 covers the bytes after the 5-byte header.
                ende = 5L + p.U16(3);
                p.Brauche(ende);
                return ende;
            case 27:
                p.Brauche(5);
                return 5;
            case 29:
            case 31:
                p.Brauche(6);
                return p.Kinder(6, p.U8(5), 6);
            case 30:
                p.Brauche(7);
                return p.Kinder(7, p.U8(6), 6);
            case 32:
                p.Brauche(6);
                return p.Kinder(6, p.U8(5), 6);
            case 33:
                p.Brauche(6);
                return 6;
            case 47:
                p.Brauche(5);
                ende = 5L + p.U16(3);
                p.Brauche(ende);
                return ende;
            case 40:
                p.Brauche(5);
                // A 16-bit entry count sits at byte 3, with seven bytes per entry.
                ende = 5L + 7L * p.U16(3);
                p.Brauche(ende);
                return ende;
            default:
                // Any type not handled in the three switches, e.g. 44 or 46, ends parsing of the
                // pool here.
                throw new PoolFehler("Objekttyp " + p.Typ + " (Objekt " + p.Id + "): Layout nicht belegt/umgesetzt");
        }
    }

    /// <summary>Sprachkürzel (je zwei Zeichen) aus dem Working-Set-Objekt.</summary>
    private static string Sprachen(Objektleser p, int pos, int anzahl)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < anzahl; i++)
        {
            if (i > 0) sb.Append(", ");
            // Each byte is cast straight to a char, so each code is two single-byte characters.
            sb.Append((char)p.U8(pos + 2 * i)).Append((char)p.U8(pos + 2 * i + 1));
        }
        return sb.ToString();
    }

    /// <summary>Liest die ersten <paramref name="laenge"/> Bytes als Objektpool und trägt Anzahl, Typen und Fehler in <paramref name="info"/> ein.</summary>
    public static void Lese(byte[] daten, int laenge, IsobusPoolInfo info)
    {
        // Keyed by object ID, so an ID that appears twice counts once, with the type of its last
        // occurrence.
        Dictionary<int, int> objekte = new Dictionary<int, int>();
        long pos = 0;
        try
        {
            while (pos < laenge)
            {
                // A fresh reader per object makes every offset in the layout code relative to that
                // object's first byte.
                Objektleser o = new Objektleser(daten, laenge, (int)pos);
                // Three bytes are needed for the 16-bit ID and the type byte.
                if (o.Frei < 3) throw new PoolFehler("Pool endet mitten im Objektkopf");
                o.Id = o.U16(0);
                o.Typ = o.U8(2);
                long objektLaenge = ObjektEnde(o, info);
                objekte[o.Id] = o.Typ;
                // pos advances only after the whole object has been measured, so the offset in an
                // error message is the start of the failing object.
                pos += objektLaenge;
            }
        }
        catch (PoolFehler f)
        {
            // Parsing stops at the first error; objects counted before it remain in the result.
            info.Fehler = f.Message + " (Byte " + pos + " von " + laenge + ")";
        }
        info.Objekte = objekte.Count;
        Dictionary<string, int> anzahl = new Dictionary<string, int>();
        // Counts are grouped by display name, and the names are then sorted ordinally.
        foreach (int typ in objekte.Values)
        {
            string name = Typname(typ);
            int n;
            anzahl.TryGetValue(name, out n);
            anzahl[name] = n + 1;
        }
        // Typen is rebuilt on each call, whereas AktiveMaske and Sprachen keep values set by an
        // earlier call with the same info.
        info.Typen.Clear();
        foreach (KeyValuePair<string, int> kv in anzahl) info.Typen.Add(kv);
        info.Typen.Sort((x, y) => string.CompareOrdinal(x.Key, y.Key));
    }

    /// <summary>Lesezugriff auf ein Objekt ab seinem Anfang, begrenzt auf die Poollänge.</summary>
    private sealed class Objektleser
    {
        private readonly byte[] daten;
        private readonly int basis;
        private readonly int grenze;
        public int Typ;
        public int Id;

        public Objektleser(byte[] daten, int laenge, int ab)
        {
            this.daten = daten;
            grenze = laenge;
            basis = ab;
        }

        /// <summary>
        /// Counts the bytes from the object start to laenge, the given pool length, not to the end
        /// of the array.
        /// </summary>
        public int Frei { get { return grenze - basis; } }

        /// <summary>
        /// Takes a long so that callers' sums of offsets and counts are compared without int
        /// overflow.
        /// </summary>
        public void Brauche(long k)
        {
            if (Frei < k) throw new PoolFehler("Objekt " + Id + " (" + Typname(Typ) + ") abgeschnitten");
        }

        public int U8(int k)
        {
            // Offsets are relative to basis; reading at or beyond Frei is treated as truncation.
            if (k < 0 || k >= Frei) throw new PoolFehler("Objekt " + Id + " (" + Typname(Typ) + ") abgeschnitten");
            return daten[basis + k];
        }

        /// <summary>
        /// Little-endian: byte k is the low byte.
        /// </summary>
        public int U16(int k) { return U8(k) | (U8(k + 1) << 8); }

        /// <summary>
        /// Combines two little-endian 16-bit halves into an unsigned 32-bit value held in a long.
        /// </summary>
        public long U32(int k) { return (uint)U16(k) | ((long)(uint)U16(k + 2) << 16); }

        /// <summary>Überspringt Makroverweise (2 Bytes, 4 Bytes bei Kennung 255).</summary>
        public int Makros(int pos, int anzahl)
        {
            for (int i = 0; i < anzahl; i++)
            {
                // A reference whose first byte is 255 takes four bytes, otherwise two; only that
                // first byte is read.
                if (pos >= Frei) throw new PoolFehler("Makroverweis abgeschnitten");
                pos += U8(pos) == 255 ? 4 : 2;
            }
            return pos;
        }

        public int Kinder(int pos, int anzahl, int jeKind)
        {
            // Checks that the whole list fits before skipping it; the entries themselves are not
            // read.
            Brauche(pos + (long)jeKind * anzahl);
            return pos + jeKind * anzahl;
        }
    }
}

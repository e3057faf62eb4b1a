/*
 * Splits a reassembled device description object pool into devices and elements, and declares
 * record types for diagnostic results. Lese walks the buffer object by object. Objekt picks a
 * parser from each object's three-byte tag and returns the offset of the next object. Device
 * records go straight into info.Geraete, while element, process-data and property records are kept
 * in a Sammlung keyed by object ID. Zusammenfassen then resolves child references, so children may
 * appear after their element. A bounds or format error ends the walk and sets info.Fehler, but
 * whatever was collected is still summarized.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Ports;
using System.Runtime;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
#pragma warning disable 618,675
public sealed class IsobusDdopGeraet
{
    public string Bezeichner;        // DVC
    public string Software;          // DVC
    public string Seriennummer;      // DVC
    public string Name;             // 64 Bit, als Hex in umgekehrter Byte-Reihenfolge
    /// <summary>
    /// Written by Geraet as lowercase hex in the order the bytes appear, unlike Name.
    /// </summary>
    public string Strukturlabel;     // 7 Byte
}

/// <summary>
/// Built from one DET record; Ddis is filled only for elements that make it into
/// IsobusDdopInfo.Elemente.
/// </summary>
public sealed class IsobusDdopElement
{
    public int Nummer;
    public int Typ;
    public int Eltern;               // Objekt-ID des Elternobjekts
    public string Bezeichner = "";
    public string Ddis = "";         // zugeordnete DDIs samt Benennung, "; "-getrennt
}

public sealed class IsobusDdopInfo
{
    public int  Quelle, Ziel;
    public double StartMs, EndeMs;
    public long Bytes;
    public bool Gekappt;
    public System.Collections.Generic.List<IsobusDdopGeraet> Geraete = new System.Collections.Generic.List<IsobusDdopGeraet>();
    public System.Collections.Generic.List<IsobusDdopElement> Elemente = new System.Collections.Generic.List<IsobusDdopElement>();
    /// <summary>
    /// Counts every distinct element object ID read, including those beyond MaxElemente; a repeated
    /// object ID replaces the earlier element and is counted once.
    /// </summary>
    public int ElementeGesamt;
    public int Teilbreiten;          // DET Typ 4
    public int Einheiten;            // DET Typ 5
    public string Fehler = "";       // nicht leer, wenn die Zerlegung abgebrochen wurde
}

/// <summary>
/// Zerlegung eines reassemblierten DDOP-Objektpools in Geräte und Elemente.
/// </summary>
public static class IsobusDdop
{
    /// <summary>
    /// Caps only the Elemente list; ElementeGesamt, Teilbreiten and Einheiten still count every
    /// element.
    /// </summary>
    public const int MaxElemente = 2000;
    /// <summary>
    /// Bounds how many objects of any tag Lese walks, so a long run of garbage tags ends with an
    /// error.
    /// </summary>
    const int MaxObjekte = 20000;

    /// <summary>
    /// Bounds-checked view over the first N bytes of B; any read past N throws
    /// IndexOutOfRangeException, which Lese turns into an error message.
    /// </summary>
    sealed class Daten
    {
        public byte[] B;
        public int N;
        public int U8(int i)
        {
            // Checks against N, not B.Length, so bytes after the pool's stated length are never
            // read; with N = 10, U8(10) throws.
            if (i < 0 || i >= N) throw new IndexOutOfRangeException();
            return B[i];
        }
        /// <summary>
        /// Little-endian: bytes 0x34, 0x12 give 0x1234 = 4660.
        /// </summary>
        public int U16(int i) { return U8(i) | (U8(i + 1) << 8); }
        /// <summary>
        /// The fourth byte is shifted into the sign bit, so FF FF FF FF reads as -1.
        /// </summary>
        public int S32(int i) { return U8(i) | (U8(i + 1) << 8) | (U8(i + 2) << 16) | (U8(i + 3) << 24); }
        /// <summary>
        /// Clamps instead of throwing: asking for 7 bytes with 3 left returns 3, and with none left
        /// returns an empty array.
        /// </summary>
        public byte[] Teil(int von, int anzahl)
        {
            int n = Math.Max(0, Math.Min(anzahl, N - von));
            byte[] t = new byte[n];
            if (n > 0) Array.Copy(B, von, t, 0, n);
            return t;
        }
        /// <summary>
        /// One length byte, then that many UTF-8 bytes; for 03 'A' 'B' 'C' at i it returns "ABC"
        /// with neu = i + 4. neu follows the declared length even if Teil cut the text short, which
        /// Lese catches by comparing the end offset with the length.
        /// </summary>
        public string Text(int i, out int neu)
        {
            int n = U8(i);
            neu = i + 1 + n;
            return Encoding.UTF8.GetString(Teil(i + 1, n));
        }
        public bool Tag(int i, string t)
        {
            // Returns false instead of throwing when fewer than three bytes remain.
            if (i + 3 > N) return false;
            return B[i] == t[0] && B[i + 1] == t[1] && B[i + 2] == t[2];
        }
        public bool IrgendeinTag(int i)
        {
            return Tag(i, "DVC") || Tag(i, "DET") || Tag(i, "DPD") || Tag(i, "DPT") || Tag(i, "DVP");
        }
    }

    /// <summary>
    /// Two uppercase hex digits per byte; {0x01, 0xAB} gives "01AB", or "AB01" when umgekehrt.
    /// </summary>
    static string Hex(byte[] b, bool umgekehrt)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < b.Length; i++)
            sb.Append(b[umgekehrt ? b.Length - 1 - i : i].ToString("X2", CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    /// <summary>
    /// Reads designator, software text, 8-byte Name, serial number, 7-byte structure label and
    /// 7-byte localization label in that order, then returns the offset after them.
    /// </summary>
    static int Geraet(Daten d, int j, IsobusDdopInfo info)
    {
        IsobusDdopGeraet g = new IsobusDdopGeraet();
        g.Bezeichner = d.Text(j, out j);
        g.Software = d.Text(j, out j);
        // Teil does not advance j, so the fixed-size fields are stepped over by hand; a short read
        // here is caught only by Lese's end check.
        g.Name = Hex(d.Teil(j, 8), true).ToUpperInvariant();
        j += 8;
        g.Seriennummer = d.Text(j, out j);
        g.Strukturlabel = Hex(d.Teil(j, 7), false).ToLowerInvariant();
        j += 7;
        j += 7;                                  // Lokalisierungslabel, 7 Byte
        // If the next byte does not begin a known tag, it is taken as a length prefix and skipped
        // with its bytes: a 02 followed by two bytes moves j by 3.
        if (j < d.N && !d.IrgendeinTag(j)) j += 1 + d.U8(j);
        info.Geraete.Add(g);
        return j;
    }

    /// <summary>
    /// DET layout after the object ID: type byte, designator, element number, parent object ID,
    /// child count, then one 16-bit object ID per child.
    /// </summary>
    static int Element(Daten d, int oid, int j, Sammlung s)
    {
        IsobusDdopElement e = new IsobusDdopElement();
        e.Typ = d.U8(j);
        e.Bezeichner = d.Text(j + 1, out j);
        e.Nummer = d.U16(j);
        e.Eltern = d.U16(j + 2);
        // At most 65535 from a 16-bit field, so the refs array stays bounded.
        int anzahl = d.U16(j + 4);
        j += 6;
        int[] refs = new int[anzahl];
        for (int i = 0; i < anzahl; i++)
            refs[i] = d.U16(j + 2 * i);
        j += 2 * anzahl;
        // Stored only after every read succeeded, so a truncated element is never added.
        s.Elemente[oid] = e;
        s.Refs[oid] = refs;
        return j;
    }

    static int Objekt(Daten d, int i, Sammlung s, IsobusDdopInfo info)
    {
        // Tag (3 Byte), danach die Objekt-ID (2 Byte)
        int oid = d.U16(i + 3);
        int j = i + 5;
        if (d.Tag(i, "DVC")) return Geraet(d, j, info);
        else if (d.Tag(i, "DET")) return Element(d, oid, j, s);
        else if (d.Tag(i, "DPD"))
        {
            // Reads whose results are discarded still check bounds, so a truncated object throws
            // rather than moving j past the data.
            s.ProzessdatenDdi[oid] = d.U16(j);
            d.U8(j + 3);                         // Auslösemethoden
            int neben;
            d.Text(j + 4, out neben);
            d.U16(neben);                        // Darstellungsobjekt-ID
            return neben + 2;
        }
        else if (d.Tag(i, "DPT"))
        {
            int neben;
            // The value and DDI are stored as a DDI/value pair keyed by the property object's ID.
            d.Text(j + 6, out neben);
            s.Eigenschaften[oid] = new KeyValuePair<int, int>(d.U16(j), d.S32(j + 2));
            d.U16(neben);                        // Darstellungsobjekt-ID
            return neben + 2;
        }
        else
        {
            // DVP, hier nicht ausgewertet
            d.S32(j);                            // Offset
            // Only DVP reaches this branch, because Lese calls Objekt only when IrgendeinTag is
            // true.
            d.S32(j + 4);                        // Skalierung
            d.U8(j + 8);                         // Nachkommastellen
            int neben;
            d.Text(j + 9, out neben);
            return neben;
        }
    }

    /// <summary>
    /// For each child ID it checks process data first, then properties; IDs matching neither are
    /// skipped. A DPD with DDI 1 yields "1 (name)", a property DDI 5 with value 100 yields "5 = 100
    /// (name, Eigenschaft)". No matches give "".
    /// </summary>
    static string DdiListe(Sammlung s, int[] refs)
    {
        List<string> abs = new List<string>();
        foreach (int r in refs)
        {
            int ddi;
            if (s.ProzessdatenDdi.TryGetValue(r, out ddi))
                abs.Add(ddi + " (" + IsobusProzess.DdiName(ddi) + ")");
            else
            {
                KeyValuePair<int, int> eigen;
                if (s.Eigenschaften.TryGetValue(r, out eigen))
                    abs.Add(eigen.Key + " = " + eigen.Value + " (" + IsobusProzess.DdiName(eigen.Key) + ", Eigenschaft)");
            }
        }
        return string.Join("; ", abs.ToArray());
    }

    /// <summary>
    /// Lookup tables keyed by object ID, filled while walking and read only after the whole pool is
    /// parsed.
    /// </summary>
    sealed class Sammlung
    {
        public Dictionary<int, IsobusDdopElement> Elemente = new Dictionary<int, IsobusDdopElement>();
        public Dictionary<int, int[]> Refs = new Dictionary<int, int[]>();
        public Dictionary<int, int> ElementTyp = new Dictionary<int, int>();
        public Dictionary<int, int> ProzessdatenDdi = new Dictionary<int, int>();
        public Dictionary<int, KeyValuePair<int, int>> Eigenschaften = new Dictionary<int, KeyValuePair<int, int>>();
    }

    /// <summary>b: reassemblierter Objektpool, laenge: ihr Umfang.</summary>
    public static void Lese(byte[] b, int laenge, IsobusDdopInfo info)
    {
        // N is set to laenge, so the walk stays within the stated pool length.
        Daten d = new Daten();
        d.B = b;
        d.N = laenge;
        Sammlung r = new Sammlung();
        int i = 0, objekte = 0;
        try
        {
            // One or two trailing bytes, too few for a tag, are ignored without an error.
            while (i + 3 <= laenge)
            {
                // An unknown tag ends the walk because object sizes come only from parsing, so
                // there is no way to skip it.
                if (!d.IrgendeinTag(i))
                    throw new FormatException("unbekannte Tabellenkennung " + Hex(d.Teil(i, 3), false) + " bei Byte " + i);
                if (++objekte > MaxObjekte)
                    throw new FormatException("mehr als " + MaxObjekte + " Objekte");
                int neu = Objekt(d, i, r, info);
                // Needed because clamped reads can yield an end offset past laenge without any
                // read throwing.
                if (neu > laenge)
                    throw new FormatException("Objekt reicht über das Ende hinaus");
                i = neu;
            }
        }
        catch (IndexOutOfRangeException) { info.Fehler = "DDOP-Zerlegung bei Byte " + i + " abgebrochen: Daten enden mitten im Objekt"; }
        catch (FormatException e) { info.Fehler = "DDOP-Zerlegung bei Byte " + i + " abgebrochen: " + e.Message; }
        // Runs after an error too, so objects parsed before the abort still appear.
        Zusammenfassen(r, info);
    }

    static void Zusammenfassen(Sammlung s, IsobusDdopInfo info)
    {
        List<KeyValuePair<int, IsobusDdopElement>> sortiert = new List<KeyValuePair<int, IsobusDdopElement>>(s.Elemente);
        // Sorted by element number, ties broken by object ID, giving a stable order.
        sortiert.Sort(delegate(KeyValuePair<int, IsobusDdopElement> a, KeyValuePair<int, IsobusDdopElement> b)
        {
            int c = a.Value.Nummer.CompareTo(b.Value.Nummer);
            return c != 0 ? c : a.Key.CompareTo(b.Key);
        });
        info.ElementeGesamt = sortiert.Count;
        foreach (KeyValuePair<int, IsobusDdopElement> p in sortiert)
        {
            if (p.Value.Typ == 4) info.Teilbreiten++;
            if (p.Value.Typ == 5) info.Einheiten++;
            // Past the cap, counting continues but the list and DDI text are skipped.
            if (info.Elemente.Count >= MaxElemente) continue;
            // Refs always has this key because Element stores both entries together.
            p.Value.Ddis = DdiListe(s, s.Refs[p.Key]);
            info.Elemente.Add(p.Value);
        }
    }
}

/// <summary>
/// Plain data records for diagnostic results; nothing in this file fills them.
/// </summary>
public sealed class IsobusDiagnoseCode
{
    public int Spn, Fmi, Zaehler;
    public bool Umwandlung;
    public long Anzahl;
    public double ErsteMs, LetzteMs;
    internal uint Roh;
}

public sealed class IsobusDiagnoseGeraet
{
    public int Quelle, Dm;
    public long Meldungen, KeinFehler, ZuKurz, MitRest;
    public double ErsteMs, LetzteMs;
    public bool HatLampen;
    public byte Lampen, Blinken;            // MIL, RSL, AWL, PL / SA, MIL, RSL, AWL, PL
    public long CodesVerworfen;              // Codes jenseits der Anzeigegrenze (je Schlüssel gezählt)
    public System.Collections.Generic.List<IsobusDiagnoseCode> Codes = new System.Collections.Generic.List<IsobusDiagnoseCode>();
}

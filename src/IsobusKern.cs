/*
 * Shared building blocks for the ISOBUS decoders: a dictionary-backed set, PGN constants with a
 * table of readable names, splitting of a 29-bit J1939 identifier, hex formatting, the record for
 * a received message, and decoding of the 64-bit NAME. PgnName looks in the fixed name table first
 * and only then falls back to the proprietary ranges tested by IstProprietaer. IsobusName.Aus
 * unpacks the eight NAME bytes once. Its text properties then pass the decoded fields to
 * IsobusTabellen lookups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Menge, deren Einträge über ein Wörterbuch verwaltet werden.
/// </summary>
public sealed class IsobusMenge<T> : System.Collections.Generic.IEnumerable<T>
{
    /// <summary>
    /// Only the keys matter; every stored value is true.
    /// </summary>
    private readonly Dictionary<T, bool> inhalt = new Dictionary<T, bool>();

    public IsobusMenge() { }
    public IsobusMenge(System.Collections.Generic.IEnumerable<T> quelle)
    {
        // Duplicates in the source collapse into one entry instead of throwing.
        foreach (T t in quelle) inhalt[t] = true;
    }

    public int Count { get { return inhalt.Count; } }
    /// <summary>true, wenn der Eintrag neu ist.</summary>
    public bool Add(T t)
    {
        // Returns false without changing anything when the item is already present, so callers can
        // use the result to detect the first sighting.
        if (inhalt.ContainsKey(t)) return false;
        inhalt[t] = true;
        return true;
    }
    public bool Contains(T t) { return inhalt.ContainsKey(t); }
    public System.Collections.Generic.IEnumerator<T> GetEnumerator() { return inhalt.Keys.GetEnumerator(); }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return inhalt.Keys.GetEnumerator(); }
}

public static class IsobusKern
{
    // ---- J1939-21 Nachrichtenkennungen (PGN) --------------------------------------
    /// <summary>Prozessdaten des Task Controller (ISO 11783-10).</summary>
    public const uint PgnProzessdaten = 0xCB00;
    public const uint PgnEtpDt = 0xC700;
    public const uint PgnEtpCm = 0xC800;

    /// <summary>Virtual Terminal an ECU und ECU an Virtual Terminal, ISO 11783-6.</summary>
    public const uint PgnVtZuEcu = 0xE600;
    public const uint PgnEcuZuVt = 0xE700;
    public const uint PgnTpDt = 0xEB00;
    public const uint PgnTpCm = 0xEC00;
    /// <summary>Adressanspruch (ISO 11783-5, PGN 60928).</summary>
    public const uint PgnAdressanspruch = 0xEE00;
    /// <summary>Working-Set-Master (PGN 65037).</summary>
    public const uint PgnWorkingSetMaster = 0xFE0D;
    /// <summary>Radbasierte Geschwindigkeit und Wegstrecke (PGN 65096).</summary>
    public const uint PgnRadGeschwindigkeit = 0xFE48;
    /// <summary>Bodenbasierte Geschwindigkeit und Wegstrecke (PGN 65097).</summary>
    public const uint PgnBodenGeschwindigkeit = 0xFE49;
    /// <summary>Machine Selected Speed (PGN 61474).</summary>
    public const uint PgnMaschinenGeschwindigkeit = 0xF022;

    /// <summary>Klartextnamen bekannter PGNs.</summary>
    private static readonly Dictionary<uint, string> PgnNamen = BaueNamen();

    private static Dictionary<uint, string> BaueNamen()
    {
        // Each pair is a hex PGN, '=', then a display name; the key is parsed as hexadecimal, so
        // "EE00" becomes 60928.
        string[] paare = {
            "AC00=Agricultural Guidance Machine Info", "AD00=Agricultural Guidance System Command",
            "C300=Diagnosemeldung 22", "C700=ETP Datenpaket", "C800=ETP Verbindungssteuerung",
            "CB00=Prozessdaten (Task Controller)", "CC00=Request for Repetition Rate",
            "DF00=Diagnosemeldung 13", "E600=Virtual Terminal an ECU", "E700=ECU an Virtual Terminal",
            "E800=Acknowledge", "EA00=PGN-Anforderung (Request)", "EB00=TP Datenpaket",
            "EC00=TP Verbindungssteuerung", "EE00=Address Claim", "EF00=Proprietary A",
            "F022=Machine Selected Speed", "F0E4=Heartbeat", "FC8D=Product Identification",
            "FC8E=Control Function Functionalities", "FD32=Diagnostic Protocol Identification",
            "FD43=Machine Selected Speed Command", "FE0D=Working Set Master", "FE0F=Language Command",
            "FE47=Maintain Power", "FE48=Radbasierte Geschwindigkeit und Weg",
            "FE49=Bodenbasierte Geschwindigkeit und Weg", "FDC5=ECU Identification",
            "FECA=DM1 aktive Fehler", "FECB=DM2 frühere Fehler", "FECC=DM3", "FED3=DM11",
            "FED8=Commanded Address", "FEDA=Software Identification",
            "FD02=All Implements Stop Operations Switch State", "FEE6=Time/Date",
            "FEEB=Component Identification", "FE43=Hintere Zapfwelle (PGN 65091)",
            "FE44=Vordere Zapfwelle (PGN 65092)", "FE45=Hinteres Hubwerk (PGN 65093)",
            "FE46=Vorderes Hubwerk (PGN 65094)"
        };
        Dictionary<uint, string> d = new Dictionary<uint, string>();
        foreach (string paar in paare)
        {
            int s = paar.IndexOf('=');
            // Indexer assignment means a repeated PGN would overwrite the earlier name instead of
            // throwing.
            d[uint.Parse(paar.Substring(0, s), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture)]
                = paar.Substring(s + 1);
        }
        return d;
    }

    /// <summary>
    /// Proprietäre Bereiche: Proprietary A (PDU1 0xEF00, auch mit Datenseite 1)
    /// und Proprietary B (0xFF00–0xFFFF).
    /// </summary>
    public static bool IstProprietaer(uint pgn)
    {
        // Masking with 0x1FF00 keeps the data-page bit and the PDU format byte but drops the low
        // byte, so any PDU1 destination still matches: 0xEF23 and 0x1EF05 both count as
        // Proprietary A.
        uint l = pgn & 0x1FF00; // J1939-21 PDU1
        if (l == 0xEF00 || l == 0x1EF00) return true;
        // Only data page 0 qualifies for Proprietary B: 0x1FF10 gives g = 0x1FF10, which exceeds
        // 0xFFFF.
        uint g = pgn & 0x1FFFF;
        return g >= 0xFF00 && g <= 0xFFFF; // J1939-21 PDU2
    }

    public static string PgnName(uint pgn)
    {
        string n;
        // Table names take precedence, so exactly 0xEF00 returns the table entry rather than
        // reaching the fallback.
        if (PgnNamen.TryGetValue(pgn, out n)) return n;
        // A PDU format byte of 0xFF means Proprietary B; anything else reaching here is in the
        // Proprietary A range, e.g. 0x1EF00.
        if (IstProprietaer(pgn)) return (pgn & 0xFF00) == 0xFF00 ? "Proprietary B" : "Proprietary A";
        return "unbekannt";
    }

    /// <summary>Zerlegt eine J1939-29-Bit-Kennung: Priorität 3 Bit, PGN 18 Bit, Quelladresse 8 Bit.</summary>
    public static void Zerlege(uint kennung, out int prio, out uint pgn, out int ziel, out int quelle)
    {
        // Worked example: 0x18EEFF1C gives priority 6, PF 0xEE, PS 0xFF and source 0x1C; since
        // 0xEE < 0xF0 it is PDU1, so the PGN is 0xEE00 and the destination is 0xFF. Bits above 28
        // are ignored.
        prio = (int)((kennung >> 26) & 7);
        // Bits 24–25 become bits 16–17 of the PGN, so the PGN spans up to 18 bits.
        uint reserviert = (kennung >> 24) & 3;
        uint pf = (kennung >> 16) & 0xFF;
        uint ps = (kennung >> 8) & 0xFF;
        quelle = (int)(kennung & 0xFF);
        if (pf < 0xF0) // PDU1 (peer to peer): PGN ohne PS, Ziel = PS
        {
            pgn = (reserviert << 16) | (pf << 8);
            ziel = (int)ps;
        }
        else // PDU2 (broadcast): PGN mit PS
        {
            // For PDU2 the PS byte belongs to the PGN and no destination is encoded, so 0xFF is
            // reported as the destination.
            pgn = (reserviert << 16) | (pf << 8) | ps;
            ziel = 0xFF;
        }
    }

    public static string Hex(long wert, int stellen)
    {
        // Produces uppercase hex with at least the given number of digits; longer values are not
        // cut. For example, Hex(0xEE00, 5) is "0EE00" and Hex(0x1EF00, 4) is "1EF00".
        return wert.ToString("X" + stellen.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    }
}

/// <summary>Eine vollständig empfangene Nachricht (einzeln oder mehrteilig zusammengesetzt).</summary>
public sealed class IsobusNachricht
{
    public double Ms;
    public double StartMs;
    public int Prio;
    public uint Pgn;
    public int Quelle;
    public int Ziel;
    public byte[] Daten;
    public long Laenge;
    /// <summary>
    /// Empty for single-frame messages; IsobusHofdaten compares this field to "ETP".
    /// </summary>
    public string Mehrteilig = "";
    /// <summary>
    /// Number of CAN frames that made up the message; defaults to 1.
    /// </summary>
    public int Rahmen = 1;
}

// ---- NAME (ISO 11783-5 / J1939-81) -------------------------------------------------

public sealed class IsobusName
{
    public ulong Roh;
    public int Identitaet;            // Bit 0–20
    public int Hersteller;            // Bit 21–31
    public int EcuInstanz;            // Bit 32–34
    public int FunktionsInstanz;      // Bit 35–39
    public int Funktion;              // Bit 40–47
    public int Geraeteklasse;         // Bit 49–55
    public int GeraeteklasseInstanz;  // Bit 56–59
    public int Industriegruppe;       // Bit 60–62
    public bool SelbstKonfigurierbar; // Bit 63

    public static IsobusName Aus(byte[] d)
    {
        if (d == null || d.Length != 8) throw new ArgumentException("NAME braucht 8 Bytes");
        // Byte 0 is least significant because the loop shifts in byte 7 first, so
        // {0x01,0,0,0,0,0,0,0x80} yields 0x8000000000000001.
        ulong z = 0;
        for (int i = 7; i >= 0; i--) z = (z << 8) | d[i];
        // Bit 48 is not copied into any field; it remains only in Roh.
        return new IsobusName
        {
            Roh = z,
            Identitaet = (int)(z & 0x1FFFFF),
            Hersteller = (int)((z >> 21) & 0x7FF),
            EcuInstanz = (int)((z >> 32) & 0x7),
            FunktionsInstanz = (int)((z >> 35) & 0x1F),
            Funktion = (int)((z >> 40) & 0xFF),
            Geraeteklasse = (int)((z >> 49) & 0x7F),
            GeraeteklasseInstanz = (int)((z >> 56) & 0xF),
            Industriegruppe = (int)((z >> 60) & 0x7),
            SelbstKonfigurierbar = ((z >> 63) & 1) == 1
        };
    }

    public string HerstellerText { get { return IsobusTabellen.Hersteller(Hersteller); } }
    public string IndustrieText { get { return IsobusTabellen.Industriegruppe(Industriegruppe); } }
    public string KlasseText { get { return IsobusTabellen.Geraeteklasse(Industriegruppe, Geraeteklasse); } }
    public string FunktionText { get { return IsobusTabellen.Funktion(Funktion, Industriegruppe, Geraeteklasse); } }

    /// <summary>Rollenhinweis: VT = Virtual Terminal (Funktion 29), TC = Task Controller (Funktion 130).</summary>
    public string Rolle
    {
        get {
            // Function 29 counts as VT for industry group 2 or 0; the TC check additionally
            // requires device class 0 and industry group 2.
            if (Funktion == 29 && (Industriegruppe == 2 || Industriegruppe == 0)) return "VT";
            if (Funktion == 130 && Geraeteklasse == 0 && Industriegruppe == 2) return "TC";
            return "";
        }
    }
}

/*
 * Turns a list of text lines into the bytes of a complete PDF. Lines are first reduced to WinAnsi
 * codes, then grouped into headings, paragraphs and tables, wrapped to a fixed number of
 * characters, and placed onto A4 pages under keep-together rules. Last, they are written out as
 * page objects with content streams and a cross-reference table. PdfMarke resolves paired markers
 * and stores boldness as bit 256 of each char; Aufteilung.Text later splits lines into bold and
 * normal runs by that bit, and Platt removes it again. Erzeuge fixes the order: Wandle before
 * BaueBloecke, and Verteile before the footers, so the total page count is known when the footers
 * are built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

/// <summary>
/// Ein PDF hat hier Schriften ohne Kursiv, und _ / * gehoeren mitten im Wort (Art_/_Auslauf)
/// ohnehin dazu, deshalb werden rohe Marken hier nur in genau geschlossenen Paaren am Wort-Rand
/// geloest und sonst in den Text uebernommen. Das Bit 8 (FettBit) trennt Fett von normal.
/// </summary>
public static class PdfMarke
{
    /// <summary>
    /// Wandle leaves every char at or below 0xFF, so bit 256 is free to carry boldness. Roh sets
    /// it, and Platt masks it off before any byte is written.
    /// </summary>
    public const int FettBit = 256;

    /// <summary>
    /// Any value of 256 or above counts as bold, so this only gives a meaningful answer for text
    /// that has gone through Wandle.
    /// </summary>
    public static bool IstFett(char c) => c >= FettBit;

    public static string Loese(string text)
    {
        // Text without any marker character is returned unchanged, skipping the builder.
        if (text.IndexOf('*') < 0 && text.IndexOf('_') < 0 && text.IndexOf('`') < 0)
        {
            return text;
        }
        var sb = new StringBuilder(text.Length);
        // Fuelle starts non-bold over the whole string; bold arises only inside a resolved **
        // pair.
        Fuelle(sb, text, 0, text.Length, false);
        return sb.ToString();
    }

    /// <summary>Fuer Texte, die bereits markiert umbrochen worden sind (Markenzeichen).</summary>
    public static string Platt(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            // Masking with 0xFF drops FettBit and keeps the WinAnsi code, e.g. a bold 'A' stored
            // as 0x141 becomes 0x41.
            sb.Append((char)(c & 0xFF));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns the index of the closing marke within [von, bis), or -1. The enclosed text must not
    /// start with a space. The closer must not sit at von or right after a space, and must end at
    /// bis or be followed by a char that NachOk accepts. Backtick spans are stepped over, so a
    /// marker inside them never closes the pair.
    /// </summary>
    static int Schluss(string s, int von, int bis, string marke)
    {
        if (von >= bis || s[von] == ' ')
        {
            return -1;
        }
        for (int i = von; i + marke.Length <= bis; i++)
        {
            if (s[i] == '`')
            {
                // The count bis-i-1 keeps the search before bis; ende > i+1 needs at least one
                // char between the backticks, so "``" is not a span.
                int ende = s.IndexOf('`', i + 1, bis - i - 1);
                if (ende > i + 1)
                {
                    i = ende; //Code ist wortwoertlich, * darin bedeutet nicht Fett
                    continue;
                }
            }
            //Wie beim Oeffner: der Schluss gilt erst am Wort-Rand.
            if (string.CompareOrdinal(s, i, marke, 0, marke.Length) != 0 || i == von || s[i - 1] == ' ')
            {
                continue;
            }
            int hinter = i + marke.Length;
            if (hinter == bis || NachOk(s[hinter]))
            {
                return i;
            }
        }
        return -1;
    }

    static bool VorOk(char c) => "".IndexOf(c) >= 0;
    static bool NachOk(char c) => "".IndexOf(c) >= 0;

    /// <summary>
    /// Copies chars unchanged, except that in bold every non-space char gets FettBit. Spaces stay
    /// plain so that FettMaske can decide about them later.
    /// </summary>
    static void Roh(StringBuilder sb, string s, int von, int bis, bool fett)
    {
        for (int i = von; i < bis; i++)
        {
            sb.Append((char)(fett && s[i] != ' ' ? s[i] | FettBit : s[i]));
        }
    }

    /// <summary>
    /// Walks [von, bis) from left to right. It recurses into a resolved ** pair with fett true and
    /// into a _ pair with the current fett, so _ only removes its markers. Example: "**ab**" finds
    /// its closer at 4, whose end is bis, so "ab" is appended with FettBit and both marker pairs
    /// vanish.
    /// </summary>
    static void Fuelle(StringBuilder sb, string s, int von, int bis, bool fett)
    {
        int i = von;
        while (i < bis)
        {
            char c = s[i];
            //Wie bei Kursiv: vorn muss ein Rand stehen, sonst bleibt das Kommando stehen.
            bool rand = i == von || VorOk(s[i - 1]);
            if (c == '`')
            {
                int ende = s.IndexOf('`', i + 1, bis - i - 1);
                if (ende > i + 1)
                {
                    // A backtick span is copied without its backticks, keeping the current fett;
                    // markers inside it are not interpreted.
                    Roh(sb, s, i + 1, ende, fett);
                    i = ende + 1;
                    continue;
                }
            }
            if (c == '*' && i + 1 < bis && s[i + 1] == '*')
            {
                // The opener must stand at a boundary (rand), and the search for the closer starts
                // behind both stars.
                int ende = rand ? Schluss(s, i + 2, bis, "**") : -1;
                // Schluss returns at least i+2 on success, so only -1 fails this test.
                if (ende > 0)
                {
                    Fuelle(sb, s, i + 2, ende, true);
                    i = ende + 2;
                    continue;
                }
                Roh(sb, s, i, i + 2, fett); //verwaistes Markenkommando bleibt stehen
                i += 2;
                continue;
            }
            // Only a single underscore at a boundary opens; "__" falls through and is copied one
            // char at a time.
            if (c == '_' && rand && i + 1 < bis && s[i + 1] != '_')
            {
                int ende = Schluss(s, i + 1, bis, "_");
                if (ende > 0)
                {
                    // The enclosed text is recursed with the same fett, so the underscores
                    // disappear without any change of style.
                    Fuelle(sb, s, i + 1, ende, fett);
                    i = ende + 1;
                    continue;
                }
            }
            // Any other char, including an unmatched single opener, is copied as it stands.
            Roh(sb, s, i, i + 1, fett);
            i++;
        }
    }
}

/// <summary>
/// Ergebnis des PDF-Satzes: DIN A4, Courier in 9 pt. PDF 1.4 von Hand geschrieben,
/// ohne Bibliothek, Standardschriften (WinAnsi), nicht eingebettet.
/// </summary>
public sealed class PdfErgebnis
{
    /// <summary>
    /// At least 1, because Aufteilung always starts with one page, even without input.
    /// </summary>
    public int Seiten;
    /// <summary>Zeichen, die nach Vereinfachung des Zeichensatzes (Pfeile, Tabs) nicht darstellbar blieben.</summary>
    public int NichtDarstellbar;
    /// <summary>Seiten, die mit einer Ueberschrift enden; bei 0 gibt es keine solche Stelle.</summary>
    public int UeberschriftAmSeitenende;
    /// <summary>
    /// Stays an empty array until Erzeuge stores the finished file.
    /// </summary>
    public byte[] Bytes = new byte[0];
}

public static class PdfSchreiber
{
    const double SeiteBreite = 595.28;
    const double SeiteHoehe = 841.89;
    const double Rand = 56.7;
    /// <summary>
    /// Courier glyphs are 0.6 of the font size wide, so x positions and rule widths are chars × 0.6
    /// × size; at 9 pt one char is 5.4 pt.
    /// </summary>
    const double Zeichenbreite = 0.6;
    const double FliessGroesse = 9;
    const double FliessZeile = 11;
    const double LinieHoehe = 4;
    const double LinieStaerke = 0.5;
    const double FussGroesse = 8;
    const double FussZeile = 9.5;
    const double FussUnten = 28;

    /// <summary>
    /// Absorbs floating-point rounding in the floor of BreiteFuer and in the bottom-margin test of
    /// Passt.
    /// </summary>
    const double Toleranz = 0.000001;

    /// <summary>
    /// Top of the text area in PDF coordinates, with the origin at the bottom left; Aufteilung.Kopf
    /// counts down from here.
    /// </summary>
    const double KopfTop = SeiteHoehe - Rand;
    /// <summary>
    /// Used as the height of a full page's text area when deciding that a table row or list entry
    /// can never fit whole.
    /// </summary>
    const double Satzhoehe = 728.49;

    /// <summary>
    /// Fixed object numbers. Baue writes them in this order, so the offset list lines up with the
    /// xref; page i gets object 6+2i and its content stream 7+2i.
    /// </summary>
    const int ObjektKatalog = 1;
    const int ObjektSeiten = 2;
    const int ObjektSchrift = 3;
    const int ObjektSchriftFett = 4;
    const int ObjektInfo = 5;
    const int ErsteSeitenObjekt = 6;

    /// <summary>
    /// Indexed by heading level 1 to 3; entry 0 is never read, because level 0 uses the body
    /// constants.
    /// </summary>
    static readonly double[] KopfGroesse = { 0, 14, 11, 10 };
    static readonly double[] KopfZeile = { 0, 17, 14, 12.5 };
    /// <summary>
    /// Space above a heading, which is dropped when the heading opens a page.
    /// </summary>
    static readonly double[] KopfDavor = { 0, 14, 10, 6 };

    /// <summary>
    /// WinAnsi-Plaetze 0x80-0x9F und die Unicode-Zeichen, die dort liegen (-1: frei).
    /// </summary>
    static readonly int[] Hochbereich =
    {
        //80              81  82    83    84    85    86    87    88    89    8A    8B    8C  8D    8E    8F
          0x20AC,        -1, 0x201A, 0x0192, 0x201E, 0x2026, 0x2020, 0x2021, 0x02C6, 0x2030, 0x0160, 0x2039, 0x0152, -1,   0x017D, -1,
        //90 91    92    93    94    95    96    97    98    99    9A    9B    9C  9D    9E    9F
             -1, 0x2018, 0x2019, 0x201C, 0x201D, 0x2022, 0x2013, 0x2014, 0x02DC, 0x2122, 0x0161, 0x203A, 0x0153, -1, 0x017E, 0x0178,
    };

    /// <summary>
    /// Returns the WinAnsi code for c, or -1. Printable ASCII and Latin-1 map to themselves; other
    /// chars are looked up in Hochbereich, where index i stands for code 0x80+i. The -1 entries
    /// never match, since a char is never negative, and control chars end at -1.
    /// </summary>
    static int Abbilden(char c)
    {
        if (c >= ' ' && c <= '~')
        {
            return c;
        }
        //Latin-1 liegt in WinAnsi auf den Unicode-Plaetzen.
        if (c >= 0xA0 && c <= 0xFF)
        {
            return c;
        }
        for (int i = 0; i < Hochbereich.Length; i++)
        {
            if (Hochbereich[i] == c)
            {
                return 0x80 + i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Replaces a tab with four spaces and the arrow with "-&gt;", maps everything else through
    /// Abbilden, and writes '?' for each unmappable char while raising fehlend. A surrogate pair
    /// counts once and yields a single '?'.
    /// </summary>
    static string Wandle(string text, ref int fehlend)
    {
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\t')
            {
                sb.Append("    ");
                continue;
            }
            if (c == '\u2192')
            {
                sb.Append("->");
                continue;
            }
            int code = Abbilden(c);
            if (code >= 0)
            {
                sb.Append((char)code);
            }
            else
            {
                if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    i++;
                }
                fehlend++;
                sb.Append('?');
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Chars per line at a font size, e.g. 9 pt: 481.88 / 5.4 = 89.24, giving 89; 8 pt footer:
    /// 100.39, giving 100. Toleranz keeps an exact quotient from dropping one below.
    /// </summary>
    static int BreiteFuer(double groesse)
    {
        return (int)Math.Floor(481.88 / (Zeichenbreite * groesse) + Toleranz);
    }

    /// <summary>
    /// Returns the heading level and sets text to the trimmed heading text, e.g. "## Titel" gives 2
    /// and "Titel", and "#### x" is capped to 3. Lines such as "#Titel", "#", "## " or seven or
    /// more '#' give 0, with text left as the whole line.
    /// </summary>
    static int Ueberschriftsstufe(string zeile, out string text)
    {
        text = zeile;
        int tiefe = 0;
        while (tiefe < zeile.Length && zeile[tiefe] == '#')
        {
            tiefe++;
        }
        if (tiefe == 0 || tiefe > 6 || tiefe >= zeile.Length || zeile[tiefe] != ' ')
        {
            return 0;
        }
        string rest = zeile.Substring(tiefe + 1).Trim();
        if (rest.Length == 0)
        {
            return 0;
        }
        text = rest;
        return Math.Min(tiefe, 3);
    }

    /// <summary>
    /// One heading, one source line of body text, or one table; Zeilen holds the wrapped lines, or
    /// for a table the lines it was set into.
    /// </summary>
    sealed class Block
    {
        public int Stufe;
        public List<string> Zeilen = new List<string>();
        public PdfTabellenSatz Tabelle;
        /// <summary>
        /// An empty source line, which still takes one 11 pt line unless it falls at a page top.
        /// </summary>
        public bool IstLeer => Stufe == 0 && Zeilen.Count == 1 && Zeilen[0].Length == 0;
    }

    /// <summary>
    /// A null list yields a single page with only its footer; null lines inside the list are
    /// treated as empty.
    /// </summary>
    public static PdfErgebnis Erzeuge(IList<string> zeilen, string titel, string dateiname, string version, DateTime erstellt)
    {
        var ergebnis = new PdfErgebnis();
        var bloecke = new List<Block>();
        if (zeilen != null)
        {
            var vereinfacht = new List<string>();
            foreach (string zeile in zeilen)
            {
                vereinfacht.Add(Wandle(zeile ?? "", ref ergebnis.NichtDarstellbar));
            }
            BaueBloecke(vereinfacht, bloecke);
        }
        var seiten = Verteile(bloecke, ergebnis);
        ergebnis.Seiten = seiten.Count;
        // Page numbers are appended per page after Verteile, once the total is known.
        string fussLinks = "misaZa " + (version ?? "") + " · " + (dateiname ?? "") + " · Seite ";
        var fussZeilen = new List<string>[seiten.Count];
        for (int i = 0; i < seiten.Count; i++)
        {
            int verlust = 0;
            // verlust is thrown away, so footer chars never count toward NichtDarstellbar.
            string links = Wandle(fussLinks + (i + 1).ToString(CultureInfo.InvariantCulture) + " von " + seiten.Count.ToString(CultureInfo.InvariantCulture), ref verlust);
            fussZeilen[i] = Umbrechen(links, BreiteFuer(FussGroesse));
        }
        ergebnis.Bytes = Baue(seiten, fussZeilen, titel ?? "", version ?? "", erstellt);
        return ergebnis;
    }

    /// <summary>
    /// Height the start of a table needs on the current page: the header lines plus the rule plus
    /// the first two rows. Example: one header line and rows of 1 and 2 lines give 11+4+11+22 = 48.
    /// A list needs only its first entry.
    /// </summary>
    static double TabellenAnfang(Block t)
    {
        var s = t.Tabelle;
        double hoehe = s.Liste ? 0 : s.KopfZeilen * FliessZeile + LinieHoehe; //Wiederholungskopf + Linie unter dem Kopf
        int bis = Math.Min(s.Liste ? 1 : 2, s.Reihen.Count); //Liste: erster Eintrag; sonst mindestens zwei Zeilen hinter dem Kopf
        for (int i = 0; i < bis; i++)
        {
            hoehe += s.Reihen[i] * FliessZeile;
        }
        return hoehe;
    }

    /// <summary>
    /// Mindesthoehe am Seitenende: ein Absatz, der mit ':' endet, bleibt beim Anfang der folgenden Tabelle.
    /// </summary>
    static double TabellenNachlauf(List<Block> bloecke, int index)
    {
        Block b = bloecke[index];
        if (b.Stufe != 0 || b.IstLeer)
        {
            return 0;
        }
        // Empty blocks between the paragraph and the table are added, because they must stay on
        // the same page as well.
        double leer = 0;
        int i = index + 1;
        while (i < bloecke.Count && bloecke[i].IstLeer)
        {
            leer += bloecke[i].Zeilen.Count * FliessZeile;
            i++;
        }
        if (i >= bloecke.Count || bloecke[i].Tabelle == null)
        {
            return 0;
        }
        // Platt is applied so that a bold colon still matches. Headings, empty blocks and
        // paragraphs not followed by a table return 0.
        string letzte = PdfMarke.Platt(b.Zeilen[b.Zeilen.Count - 1]).TrimEnd(' ');
        return letzte.EndsWith(":", StringComparison.Ordinal) ? leer + TabellenAnfang(bloecke[i]) : 0;
    }

    /// <summary>Absatzanfang und Orphan: mind. zwei Zeilen am neuen Seitenkopf.</summary>
    static int Mindest(Block b)
    {
        // A paragraph of 1 to 3 lines is kept whole; longer ones need two lines at the bottom of a
        // page.
        return b.Zeilen.Count < 4 ? b.Zeilen.Count : 2;
    }

    /// <summary>
    /// Example: a 3-line paragraph needs 33 plus its table lead, while a 6-line paragraph needs 22
    /// without it.
    /// </summary>
    static double AbsatzAnfang(List<Block> bloecke, int index)
    {
        Block b = bloecke[index];
        double hoehe = Mindest(b) * ZeilenhoeheDes(b);
        if (b.Zeilen.Count < 4)
        {
            hoehe += TabellenNachlauf(bloecke, index); //kurzer Absatz direkt vor einer Tabelle bleibt mit ihr zusammen
        }
        return hoehe;
    }

    /// <summary>
    /// Abstand zwischen Ueberschrift und vorhergehendem Text: die Ueberschrift holt
    /// ihre naechste Zeile mit, wenn sonst nichts mehr vor die eigene passt.
    /// </summary>
    static double Bedarf(List<Block> bloecke, int index)
    {
        // Counts the heading's own lines plus what must follow it. Empty blocks add 11 each, up to
        // the first real block: a chained heading adds its gap and, recursively, its own need; a
        // table adds TabellenAnfang; a paragraph adds AbsatzAnfang. Example: a one-line level-2
        // heading (14), one empty line (11) and a 5-line paragraph (22) give 47.
        Block b = bloecke[index];
        double hoehe = b.Zeilen.Count * KopfZeile[b.Stufe];
        for (int i = index + 1; i < bloecke.Count; i++)
        {
            Block folge = bloecke[i];
            if (folge.IstLeer)
            {
                hoehe += FliessZeile;
            }
            else
            {
                hoehe += folge.Stufe > 0 ? KopfDavor[folge.Stufe] + Bedarf(bloecke, i) :
                    (folge.Tabelle != null ? TabellenAnfang(folge) : AbsatzAnfang(bloecke, i));
                break;
            }
        }
        return hoehe;
    }

    static void SetzeTabelle(Aufteilung a, Block block)
    {
        var s = block.Tabelle;
        // The table starts on a new page unless its header and first rows fit, or the page is
        // still empty.
        if (!a.Anfang && !a.Passt(TabellenAnfang(block)))
        {
            a.NeueSeite();
        }
        if (s.Liste)
        {
            SetzeListe(a, s);
            return;
        }
        SetzeTabellenkopf(a, s);
        // Room below the repeated header on a fresh page; a row taller than this is split line by
        // line instead of being moved whole.
        double hoehemax = Satzhoehe - s.KopfZeilen * FliessZeile - LinieHoehe;
        int reihe = s.KopfZeilen;
        foreach (int hoehe in s.Reihen)
        {
            bool passtNie = hoehe * FliessZeile > hoehemax;
            // Ordinary rows move to the next page whole, and the header is repeated there.
            if (!passtNie && !a.Passt(hoehe * FliessZeile))
            {
                a.NeueSeite();
                SetzeTabellenkopf(a, s);
            }
            for (int i = 0; i < hoehe; i++)
            {
                // An oversized row breaks at single lines, again with the header repeated above
                // it.
                if (passtNie && !a.Passt(FliessZeile))
                {
                    a.NeueSeite();
                    SetzeTabellenkopf(a, s);
                }
                a.Text(s.Zeilen[reihe + i], false, FliessGroesse, FliessZeile);
            }
            reihe += hoehe;
        }
    }

    /// <summary>
    /// Listen ohne Tabellenkopf und Linie: zwischen den Eintraegen eine halbe Zeile
    /// Luecke, am Seitenkopf keine.
    /// </summary>
    static void SetzeListe(Aufteilung a, PdfTabellenSatz t)
    {
        // Height of a full page; an entry taller than this is set line by line across page breaks.
        double platz = Satzhoehe;
        int zeile = 0;
        for (int e = 0; e < t.Reihen.Count; e++)
        {
            int hoehe = t.Reihen[e];
            bool passtNie = hoehe * FliessZeile > platz;
            // Half a line (5.5 pt) before each entry except the first.
            double davor = e == 0 ? 0 : FliessZeile / 2;
            if (!a.Anfang && !passtNie && !a.Passt(davor + hoehe * FliessZeile))
            {
                a.NeueSeite();
            }
            // The gap is applied only when something already stands on the page.
            if (!a.Anfang)
            {
                a.Kopf -= davor;
            }
            for (int i = 0; i < hoehe; i++)
            {
                if (!a.Passt(FliessZeile) && !a.Anfang)
                {
                    a.NeueSeite(); //Liste ohne Kopf auf der Folgeseite, davor nichts
                }
                // The first line of each entry is bold.
                a.Text(t.Zeilen[zeile + i], i == 0, FliessGroesse, FliessZeile);
            }
            zeile += hoehe;
        }
    }

    static void SetzeTabellenkopf(Aufteilung a, PdfTabellenSatz t)
    {
        for (int i = 0; i < t.KopfZeilen; i++)
        {
            a.Text(t.Zeilen[i], true, FliessGroesse, FliessZeile);
        }
        a.Linie(t.Breite);
    }

    /// <summary>
    /// Places every block onto pages by moving Kopf down. Before each line it checks the
    /// keep-together rules and opens a new page when a rule fails.
    /// </summary>
    static List<List<Stueck>> Verteile(List<Block> bloecke, PdfErgebnis ergebnis)
    {
        var a = new Aufteilung();
        for (int bi = 0; bi < bloecke.Count; bi++)
        {
            Block b = bloecke[bi];
            if (b.Tabelle != null)
            {
                SetzeTabelle(a, b);
                continue;
            }
            if (b.Stufe > 0)
            {
                // Headings get their gap, and move to a new page unless the gap, the heading and
                // its following need all fit.
                double davor = a.Anfang ? 0 : KopfDavor[b.Stufe];
                if (!a.Anfang && !a.Passt(davor + Bedarf(bloecke, bi)))
                {
                    a.NeueSeite();
                    davor = 0; //Ueberschrift ganz oben auf der neuen Seite ohne Luecke
                }
                a.Kopf -= davor;
            }
            double nachlauf = TabellenNachlauf(bloecke, bi);
            for (int i = 0; i < b.Zeilen.Count; i++)
            {
                string text = b.Zeilen[i];
                double hoehe = ZeilenhoeheDes(b);
                // Multi-line paragraphs: the first line checks AbsatzAnfang; a paragraph of 4 or
                // more lines also checks, at its second-to-last line, that two lines plus the
                // table lead fit, so a single last line is never carried alone.
                if (b.Stufe == 0 && !a.Anfang && b.Zeilen.Count > 1)
                {
                    bool zweiZeilen = b.Zeilen.Count < 4;
                    if (i == 0 && !a.Passt(AbsatzAnfang(bloecke, bi)))
                    {
                        a.NeueSeite();
                    }
                    else if (!zweiZeilen && i == b.Zeilen.Count - 2 && !a.Passt(2 * hoehe + nachlauf))
                    {
                        a.NeueSeite();
                    }
                }
                else if (b.Stufe == 0 && !a.Anfang && nachlauf > 0 && !a.Passt(hoehe + nachlauf))
                {
                    // A one-line paragraph ending in ':' moves with the start of the table that
                    // follows.
                    a.NeueSeite();
                }
                // Final check for every line; an empty page always takes the line, so a line
                // taller than the page cannot loop.
                if (!a.Passt(hoehe) && !a.Anfang)
                {
                    a.NeueSeite();
                }
                // Blank lines at a page top are dropped.
                if (text.Length == 0 && a.Anfang)
                {
                    continue;
                }
                // Heading lines are set bold and flagged, so the count below can find pages that
                // end on a heading.
                a.Text(text, b.Stufe > 0, b.Stufe == 0 ? FliessGroesse : KopfGroesse[b.Stufe], hoehe, b.Stufe > 0);
            }
        }
        foreach (var seite in a.Seiten)
        {
            if (seite.Count > 0 && seite[seite.Count - 1].Ueberschrift)
            {
                ergebnis.UeberschriftAmSeitenende++;
            }
        }
        return a.Seiten;
    }

    static string Zahl(double wert)
    {
        // Up to two decimals with a dot in any locale, e.g. 841.89 gives "841.89" and 9 gives "9".
        return wert.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Writes each char as a single byte, keeping only its low eight bits; callers pass PDF syntax,
    /// numbers and WinAnsi text.
    /// </summary>
    static void Asc(Stream ms, string text)
    {
        var bytes = new byte[text.Length];
        for (int i = 0; i < text.Length; i++)
        {
            bytes[i] = (byte)text[i];
        }
        ms.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Writes a PDF literal string, escaping ( ) and \ with a backslash. The bytes are WinAnsi
    /// codes, because the text went through Wandle and Platt.
    /// </summary>
    static void Zeichenkette(Stream ms, string text)
    {
        ms.WriteByte((byte)'(');
        foreach (char c in text)
        {
            if (c == '(' || c == ')' || c == '\\')
            {
                ms.WriteByte((byte)'\\');
            }
            ms.WriteByte((byte)c);
        }
        ms.WriteByte((byte)')');
    }

    /// <summary>
    /// UTF-16BE bytes with a FEFF prefix as a hex string, so the title and producer keep chars
    /// outside WinAnsi.
    /// </summary>
    static string HexText(string text)
    {
        var sb = new StringBuilder("<FEFF");
        foreach (byte b in Encoding.BigEndianUnicode.GetBytes(text))
        {
            sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }
        return sb.Append('>').ToString();
    }

    /// <summary>
    /// Writes the placed pieces first, then the footer lines, stacked upward from FussUnten: with
    /// two lines the first sits at 37.5 and the second at 28.
    /// </summary>
    static byte[] Inhalt(List<Stueck> stuecke, List<string> fussZeilen)
    {
        var ms = new MemoryStream();
        foreach (Stueck s in stuecke)
        {
            if (s.LinieBreite > 0)
            {
                Linie(ms, s.X, s.Y, s.LinieBreite);
            }
            else
            {
                Zeile(ms, s.Fett, s.Groesse, s.X, s.Y, s.Text);
            }
        }
        for (int i = 0; i < fussZeilen.Count; i++)
        {
            if (fussZeilen[i].Length == 0)
            {
                continue;
            }
            Zeile(ms, false, FussGroesse, Rand, FussUnten + (fussZeilen.Count - 1 - i) * FussZeile, fussZeilen[i]);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Records the offset before writing. versatz[k] must belong to object k+1, so objects must be
    /// written in ascending order without gaps.
    /// </summary>
    static void Objekt(MemoryStream ms, List<long> versatz, int nummer, string inhalt)
    {
        versatz.Add(ms.Position);
        Asc(ms, nummer.ToString(CultureInfo.InvariantCulture) + " 0 obj\n" + inhalt + "\nendobj\n");
    }

    static string Nr(int nummer)
    {
        return nummer.ToString(CultureInfo.InvariantCulture);
    }

    static byte[] Baue(List<List<Stueck>> seiten, List<string>[] fussZeilen, string titel, string version, DateTime erstellt)
    {
        var ms = new MemoryStream();
        var versatz = new List<long>();
        Asc(ms, "%PDF-1.4\n");
        ms.Write(new byte[] { 37, 226, 227, 207, 211, 10 }, 0, 6);
        Objekt(ms, versatz, ObjektKatalog, "<< /Type /Catalog /Pages " + Nr(ObjektSeiten) + " 0 R >>");
        var kinder = new StringBuilder();
        for (int i = 0; i < seiten.Count; i++)
        {
            // Page objects take every second number, because each one is followed by its content
            // stream.
            kinder.Append(Nr(ErsteSeitenObjekt + 2 * i)).Append(" 0 R ");
        }
        Objekt(ms, versatz, ObjektSeiten, "<< /Type /Pages /Kids [" + kinder.ToString().TrimEnd() + "] /Count " + Nr(seiten.Count) + " >>");
        Objekt(ms, versatz, ObjektSchrift, "<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>");
        Objekt(ms, versatz, ObjektSchriftFett, "<< /Type /Font /Subtype /Type1 /BaseFont /Courier-Bold /Encoding /WinAnsiEncoding >>");
        // "Z" is added only for DateTimeKind.Utc; other kinds are written without a zone.
        string datum = "D:" + erstellt.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + (erstellt.Kind == DateTimeKind.Utc ? "Z" : "");
        Objekt(ms, versatz, ObjektInfo, "<< /Title " + HexText(titel) + " /Producer " + HexText("misaZa " + version) + " /CreationDate (" + datum + ") >>");
        for (int i = 0; i < seiten.Count; i++)
        {
            int seitenObjekt = ErsteSeitenObjekt + 2 * i;
            int inhaltObjekt = seitenObjekt + 1;
            Objekt(ms, versatz, seitenObjekt, "<< /Type /Page /Parent " + Nr(ObjektSeiten) + " 0 R /MediaBox [0 0 " + Zahl(SeiteBreite) + " " + Zahl(SeiteHoehe)
                + "] /Resources << /Font << /F1 " + Nr(ObjektSchrift) + " 0 R /F2 " + Nr(ObjektSchriftFett) + " 0 R >> >> /Contents " + Nr(inhaltObjekt) + " 0 R >>");
            // The content is built first so its exact byte length can go into /Length ahead of the
            // stream data.
            byte[] inhalt = Inhalt(seiten[i], fussZeilen[i]);
            versatz.Add(ms.Position);
            Asc(ms, Nr(inhaltObjekt) + " 0 obj\n<< /Length " + Nr(inhalt.Length) + " >>\nstream\n");
            ms.Write(inhalt, 0, inhalt.Length);
            Asc(ms, "endstream\nendobj\n");
        }
        long xref = ms.Position;
        // Entry 0 is the free-list head. Every entry is 20 bytes: ten offset digits, a space, five
        // generation digits, a space, the type letter, a space and a newline.
        Asc(ms, "xref\n0 " + Nr(versatz.Count + 1) + "\n0000000000 65535 f \n");
        foreach (long v in versatz)
        {
            Asc(ms, v.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
        }
        // startxref points back to the xref offset taken before it was written.
        Asc(ms, "trailer\n<< /Size " + Nr(versatz.Count + 1) + " /Root " + Nr(ObjektKatalog) + " 0 R /Info " + Nr(ObjektInfo) + " 0 R >>\nstartxref\n"
            + xref.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n");
        return ms.ToArray();
    }

    static Block BaueBlock(string zeile)
    {
        string text;
        int stufe = Ueberschriftsstufe(zeile, out text);
        var block = new Block();
        block.Stufe = stufe;
        // Wrap widths per level: body 89, H1 57, H2 73, H3 80 chars.
        var zeilen = Umbrechen(PdfMarke.Loese(text), BreiteFuer(stufe == 0 ? FliessGroesse : KopfGroesse[stufe]));
        if (stufe == 0)
        {
            Aufzaehlungszeichen(zeilen);
        }
        block.Zeilen = zeilen;
        return block;
    }

    /// <summary>Ein fuehrendes "- " wird zum Aufzaehlungspunkt (WinAnsi 0x95).</summary>
    static void Aufzaehlungszeichen(List<string> zeilen)
    {
        // Umbrechen always returns at least one line, so index 0 exists.
        string erste = zeilen[0];
        int einzug = 0;
        while (einzug < erste.Length && erste[einzug] == ' ')
        {
            einzug++;
        }
        // Needs some text after "- "; lines made only of dashes and spaces are left unchanged.
        if (einzug + 2 >= erste.Length || erste[einzug] != '-' || erste[einzug + 1] != ' ' || erste.Trim(' ', '-').Length == 0)
        {
            return;
        }
        // Only the dash is replaced; the space after it and the rest stay.
        zeilen[0] = erste.Substring(0, einzug) + '\u0095' + erste.Substring(einzug + 1);
    }

    static void BaueBloecke(List<string> zeilen, List<Block> bloecke)
    {
        int i = 0;
        while (i < zeilen.Count)
        {
            // ende < 0 means no table starts at i; otherwise the table covers i up to ende.
            int ende = PdfTabelle.Ende(zeilen, i);
            PdfTabellenSatz satz = ende < 0 ? null : PdfTabelle.Setze(zeilen, i, ende, BreiteFuer(FliessGroesse));
            if (satz != null && satz.Zeilen.Count > 0)
            {
                var block = new Block();
                block.Tabelle = satz;
                block.Zeilen = satz.Zeilen;
                bloecke.Add(block);
                i = ende;
            }
            else
            {
                // Without a table this turns just line i into a block; if the table setter gives
                // nothing, each line up to ende becomes its own block.
                for (int bis = ende < 0 ? i + 1 : ende; i < bis; i++)
                {
                    bloecke.Add(BaueBlock(zeilen[i]));
                }
            }
        }
    }

    /// <summary>
    /// Zeichengenauer Umbruch: Trennung an Leerzeichen, nachlaufende Leerzeichen auf der
    /// Vorzeile verworfen; ein Wort laenger als die Zeile wird hart getrennt.
    /// </summary>
    static List<string> Umbrechen(string text, int breite)
    {
        // Example with breite 10, "aaaa bbbb cccc": the scan from index 10 down finds the space at
        // 9, giving "aaaa bbbb"; the remaining "cccc" fits, giving a second line. An empty text
        // gives one empty line.
        var zeilen = new List<string>();
        text = text.TrimEnd(' ');
        int einzug = 0;
        while (einzug < text.Length && text[einzug] == ' ')
        {
            einzug++;
        }
        int fortsetzung = einzug; //Folgezeilen stehen unter dem Text, bei einer Aufzaehlung "- " hinter dem Strich
        if (text.Length - einzug >= 2 && string.CompareOrdinal(text, einzug, "- ", 0, 2) == 0)
        {
            fortsetzung = einzug + 2;
            while (fortsetzung < text.Length && text[fortsetzung] == ' ')
            {
                fortsetzung++;
            }
        }
        // The continuation indent is capped at a quarter of the width, e.g. 22 for 89.
        int folgen = Math.Min(fortsetzung, Math.Max(0, breite / 4));
        int beginn = 0;
        bool erste = true;
        while (true)
        {
            int zeileeinzug = erste ? 0 : folgen;
            int zl = breite - zeileeinzug;
            if (text.Length - beginn <= zl)
            {
                zeilen.Add(new string(' ', zeileeinzug) + text.Substring(beginn));
                break;
            }
            int umbruch = -1;
            // The first line skips its leading indent, so indenting spaces are never break points.
            // The scan includes index beginn+zl, so a space right after a full line allows that
            // full-width line.
            int suche0 = beginn + (erste ? einzug : 0);
            int suche1 = beginn + zl;
            for (int i = suche1; i > suche0; i--)
            {
                if (text[i] == ' ')
                {
                    umbruch = i;
                    break;
                }
            }
            // Without a space the word is cut at exactly zl chars.
            int trennung = umbruch < 0 ? beginn + zl : umbruch;
            string abschnitt = text.Substring(beginn, trennung - beginn).TrimEnd(' ');
            zeilen.Add(new string(' ', zeileeinzug) + abschnitt);
            beginn = trennung;
            // Spaces at the start of the next line are dropped.
            while (beginn < text.Length && text[beginn] == ' ')
            {
                beginn++;
            }
            erste = false;
            if (beginn >= text.Length)
            {
                break;
            }
        }
        return zeilen;
    }

    static double ZeilenhoeheDes(Block b)
    {
        return b.Stufe == 0 ? FliessZeile : KopfZeile[b.Stufe];
    }

    /// <summary>
    /// Holds the pages, the current page, the top of the free space (Kopf) and Anfang, which stays
    /// true until the first Text lands on the page.
    /// </summary>
    sealed class Aufteilung
    {
        public List<List<Stueck>> Seiten = new List<List<Stueck>>();
        public List<Stueck> Seite = new List<Stueck>();
        public double Kopf = KopfTop;
        public bool Anfang = true;

        public Aufteilung()
        {
            Seiten.Add(Seite);
        }

        public void NeueSeite()
        {
            Seite = new List<Stueck>();
            Seiten.Add(Seite);
            Kopf = KopfTop;
            Anfang = true;
        }

        public bool Passt(double hoehe)
        {
            // A height fits if its bottom stays at or above the bottom margin.
            return Kopf - hoehe >= Rand - Toleranz;
        }

        public void Text(string text, bool fett, double groesse, double hoehe)
        {
            Text(text, fett, groesse, hoehe, false);
        }

        public void Text(string text, bool fett, double groesse, double hoehe, bool ueberschrift)
        {
            // Centers the font in its line and lifts the baseline by 0.2 × size: 9 pt in 11 gives
            // Kopf − 11 + 1 + 1.8 = Kopf − 8.2.
            double basis = Kopf - hoehe + (hoehe - groesse) / 2 + 0.2 * groesse;
            if (fett)
            {
                // A line that is bold as a whole becomes one piece, with no runs.
                Setze(PdfMarke.Platt(text), true, groesse, Rand, basis, ueberschrift);
            }
            else
            {
                var fettmaske = FettMaske(text);
                int beginn = 0;
                // Splits the line into runs of equal boldness; the loop goes to text.Length to
                // close the last run.
                for (int i = 1; i <= text.Length; i++)
                {
                    if (i < text.Length && fettmaske[i] == fettmaske[beginn])
                    {
                        continue;
                    }
                    string teil = PdfMarke.Platt(text.Substring(beginn, i - beginn));
                    if (teil.Trim(' ').Length > 0)
                    {
                        // Monospace lets a run start at its column × 0.6 × size; runs of only
                        // spaces are skipped.
                        Setze(teil, fettmaske[beginn], groesse, Rand + beginn * Zeichenbreite * groesse, basis, false);
                    }
                    beginn = i;
                }
            }
            Kopf -= hoehe;
            Anfang = false;
        }

        void Setze(string text, bool fett, double groesse, double x, double y, bool ueberschrift)
        {
            if (text.Length == 0)
            {
                return;
            }
            Seite.Add(new Stueck
            {
                Text = text,
                Fett = fett,
                Groesse = groesse,
                X = x,
                Y = y,
                Ueberschrift = ueberschrift,
            });
        }

        /// <summary>
        /// Fett je Zeichen aus dem FettBit; Leerraum ist fett, wenn er zwischen zwei fetten Zeichen liegt.
        /// </summary>
        static bool[] FettMaske(string text)
        {
            // A space is bold only when the nearest non-spaces on both sides are bold, so a bold
            // "a b" stays one run; leading and trailing spaces stay normal.
            var maske = new bool[text.Length];
            for (int i = 0; i < text.Length; i++)
            {
                maske[i] = PdfMarke.IstFett(text[i]);
            }
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != ' ')
                {
                    continue;
                }
                int l = i - 1;
                while (l >= 0 && text[l] == ' ')
                {
                    l--;
                }
                int r = i + 1;
                while (r < text.Length && text[r] == ' ')
                {
                    r++;
                }
                maske[i] = l >= 0 && r < text.Length && maske[l] && maske[r];
            }
            return maske;
        }

        /// <summary>
        /// The rule sits in the middle of a 4 pt band, its width is chars × 5.4, and Anfang is not
        /// changed.
        /// </summary>
        public void Linie(int zeichen)
        {
            Seite.Add(new Stueck
            {
                X = Rand,
                Y = Kopf - LinieHoehe / 2,
                LinieBreite = zeichen * Zeichenbreite * FliessGroesse,
            });
            Kopf -= LinieHoehe;
        }
    }

    /// <summary>
    /// A piece is a rule when LinieBreite &gt; 0 and a text run otherwise.
    /// </summary>
    sealed class Stueck
    {
        public string Text;
        public bool Fett;
        public double Groesse;
        public double X, Y;
        public double LinieBreite;
        public bool Ueberschrift;
    }

    static void Linie(Stream ms, double x, double y, double breite)
    {
        // q and Q wrap the 0.5 pt width and 0.4 gray stroke, so later text is unaffected.
        Asc(ms, "q " + Zahl(LinieStaerke) + " w 0.4 G " + Zahl(x) + " " + Zahl(y) + " m " + Zahl(x + breite) + " " + Zahl(y) + " l S Q\n");
    }

    static void Zeile(Stream ms, bool fett, double groesse, double x, double y, string text)
    {
        // F1 and F2 are the Courier and Courier-Bold resources named on every page.
        Asc(ms, "BT /" + (fett ? "F2 " : "F1 ") + Zahl(groesse) + " Tf " + Zahl(x) + " " + Zahl(y) + " Td ");
        Zeichenkette(ms, text);
        Asc(ms, " Tj ET\n");
    }

}

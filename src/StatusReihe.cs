/*
 * Paints a strip of equal-width columns, each with an icon and title, a large value and, unless
 * compact, a note below it. Setze stores each column's data in parallel arrays indexed by column,
 * rebuilds the accessible description and repaints, but only when something changed. OnPaint lays
 * out every column from those arrays. OnMouseMove measures against the same widths to show the
 * full text as a tooltip when painting truncates it. The height is computed once in the
 * constructor from the fonts and the compact flag.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// Die Statusreihe der Oberfläche: gleich breite Spalten auf einem Streifen, jede mit Bildchen und Titel,
// dem Wert in großer Schrift und (außer in der kompakten Form) einer Notiz darunter.
// Ist ein Wert in seiner Spalte gekürzt, zeigt ein Tipp ihn ganz.
public sealed class StatusReihe : Control
{
    /// <summary>
    /// This array is indexed like titel, and OnPaint reads symbole[i] for every title, so it needs
    /// at least titel.Length entries.
    /// </summary>
    private readonly Symbol[] symbole;
    private readonly string[] titel;
    private readonly string[] werte;
    private readonly string[] notizen;
    private readonly Color[] wertFarben;
    private readonly Font titelSchrift = Farben.Normal(10.5f);
    private readonly Font wertSchrift = Farben.Fett(15f);
    private readonly Font notizSchrift = Farben.Normal(10.5f);
    private readonly bool kompakt;
    /// <summary>
    /// This is the column whose tooltip was last handled, or -1, so mouse moves within one column
    /// skip measuring and re-showing.
    /// </summary>
    private int tippSpalte = -1;
    private Color symbolFarbe = Farben.Akzent;

    public StatusReihe(Symbol[] symbole, string[] titel, bool kompakt)
    {
        this.symbole = symbole;
        this.titel = titel;
        this.kompakt = kompakt;
        werte = new string[titel.Length];
        notizen = new string[titel.Length];
        wertFarben = new Color[titel.Length];
        for (int i = 0; i < titel.Length; i++)
        {
            werte[i] = "–";
            notizen[i] = "";
            wertFarben[i] = Farben.Text;
        }
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                 | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = false;
        AccessibleRole = AccessibleRole.Grouping;
        AccessibleName = "Status";
        Height = FesteHoehe;
    }

    private int Innen
    {
        get { return Skala.Px(kompakt ? 14 : 28); }
    }

    private int FesteHoehe
    {
        get
        {
            // The total is two paddings, the title line, a Skala.Px(4) gap and the value line,
            // plus, in the full form, a Skala.Px(2) gap and the note line, then 2 extra pixels.
            return 2 * Innen + Zeichnen.Zeilenabstand(titelSchrift) + Skala.Px(4)
                   + Zeichnen.Zeilenabstand(wertSchrift)
                   + (kompakt ? 0 : Skala.Px(2) + Zeichnen.Zeilenabstand(notizSchrift)) + 2;
        }
    }

    // Farbe der Zierbildchen. Nur das Zierbild hängt daran -- Titel, Wert und Notiz haben ihre eigenen Farben.
    public Color SymbolFarbe
    {
        get { return symbolFarbe; }
        set { symbolFarbe = value; Invalidate(); }
    }

    public void Setze(int i, string wert, string notiz, Color wertFarbe)
    {
        notiz = notiz ?? "";
        // Unchanged input returns early, so repeated updates with the same text cost no
        // description rebuild and no repaint. Null notiz has already become "" and so compares
        // equal to a stored empty note.
        if (werte[i] == wert && notizen[i] == notiz && wertFarben[i] == wertFarbe)
        {
            return;
        }
        werte[i] = wert;
        notizen[i] = notiz;
        wertFarben[i] = wertFarbe;
        AccessibleDescription = Beschreibung();
        Invalidate();
    }

    private string Beschreibung()
    {
        string reine = "";
        for (int i = 0; i < werte.Length; i++)
        {
            reine += (i > 0 ? "; " : "") + titel[i] + ": " + werte[i]
                     + (notizen[i].Length > 0 ? ", " + notizen[i] : "");
        }
        return reine;
    }

    private int SpaltenBreite
    {
        // This is integer division, so leftover pixels stay empty at the right edge: a width of
        // 805 over 4 columns gives 201 each, with 1 pixel unused.
        get { return Width / titel.Length; }
    }

    private int Links(int i)
    {
        // Column 0 starts at the left edge, and every later column starts Innen to the right of
        // its separator line.
        return i * SpaltenBreite + (i == 0 ? 0 : Innen);
    }

    private int Textbreite(int i)
    {
        // If the column width is 200, Innen is 28 and Skala.Px(16) is 16, column 1 gets 156 and
        // column 0 gets 184. The floor of 20 keeps very narrow columns from going negative.
        return Math.Max(20, SpaltenBreite - (i == 0 ? 0 : Innen) - Skala.Px(16));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (titel.Length == 0)
        {
            return;
        }
        // Math.Max(1, ...) prevents division by zero when the control is narrower than the column
        // count. The clamp sends points past the last full column, such as the leftover pixels, to
        // the last column.
        int spalte = Math.Max(0, Math.Min(titel.Length - 1, e.X / Math.Max(1, SpaltenBreite)));
        if (spalte == tippSpalte)
        {
            return;
        }
        tippSpalte = spalte;
        // Den ganzen Wert als Tipp, wenn er in der schmalen Spalte gekürzt ist
        bool gekuerzt = Zeichnen.Breite(werte[spalte], wertSchrift) > Textbreite(spalte)
                        || Zeichnen.Breite(notizen[spalte], notizSchrift) > Textbreite(spalte);
        // An empty text goes out when nothing is truncated, and the test uses the widths that
        // OnPaint truncates to.
        Tipp.Zeige(this, gekuerzt ? werte[spalte] + (notizen[spalte].Length > 0 ? " · " + notizen[spalte] : "") : "",
                   e.Location);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // Resetting lets the tooltip of the same column show again when the mouse comes back.
        tippSpalte = -1;
        base.OnMouseLeave(e);
    }

    // Oberkante des Inhaltsblocks, damit er senkrecht mittig steht
    private int InhaltOben(int th, int wh)
    {
        int inhalt = kompakt
            ? th + Skala.Px(4) + Zeichnen.Versalen(wertSchrift)[1]
            : th + Skala.Px(4) + wh + Skala.Px(2) + Zeichnen.Versalen(notizSchrift)[1];
        // This takes half the free height above the content block, with >>1 halving the
        // difference.
        return (Height - Zeichnen.Versalen(titelSchrift)[0] - inhalt) >> 1;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Zeichnen.Hintergrund(this, g);
        Zeichnen.Linie(g, 0, 0, Width, 0);
        Zeichnen.Linie(g, 0, Height - 1, Width, Height - 1);

        int symbolGroesse = Skala.Px(16);
        int th = Zeichnen.Zeilenabstand(titelSchrift);
        int wh = Zeichnen.Zeilenabstand(wertSchrift);
        int oben = InhaltOben(th, wh);

        for (int i = 0; i < titel.Length; i++)
        {
            int x = Links(i);
            int tb = Textbreite(i);
            int y = oben;

            if (i > 0)
            {
                Zeichnen.Linie(g, i * SpaltenBreite, Innen / 2, i * SpaltenBreite,
                               Height - Innen / 2);
            }

            // Bildchen links vom Titel
            Symbole.Zeichne(g, symbole[i],
                            new Rectangle(x, Zeichnen.SymbolOben(titelSchrift, y, symbolGroesse), symbolGroesse, symbolGroesse),
                            symbolFarbe);
            // The title starts after the icon plus a Skala.Px(10) gap and is truncated to the
            // width left after both.
            TextRenderer.DrawText(g, Zeichnen.KuerzeWort(titel[i], titelSchrift, tb - symbolGroesse - Skala.Px(10)),
                                  titelSchrift, new Point(x + symbolGroesse + Skala.Px(10), y), Farben.Fliesstext,
                                  TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                                  | TextFormatFlags.NoPadding);
            y += th + Skala.Px(4);

            TextRenderer.DrawText(g, Zeichnen.KuerzeWort(werte[i], wertSchrift, tb), wertSchrift,
                                  new Point(x, y), wertFarben[i],
                                  TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                                  | TextFormatFlags.NoPadding);
            // The compact form stops after the value, in step with FesteHoehe, which leaves out
            // the note line for it.
            if (kompakt)
            {
                continue;
            }
            y += wh + Skala.Px(2);
            TextRenderer.DrawText(g, Zeichnen.KuerzeWort(notizen[i], notizSchrift, tb), notizSchrift,
                                  new Point(x, y), Farben.Gedaempft,
                                  TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                                  | TextFormatFlags.NoPadding);
        }
    }
}

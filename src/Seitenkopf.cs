/*
 * Draws a page header as one control of fixed height: a letter-spaced kicker line, a bold title
 * whose last word is in the accent colour, a short bar, and an optional one-line sentence. The
 * constructor splits the title and sets Height from FesteHoehe. OnPaint walks down the same
 * vertical steps in the same order, so the two must change together. The large variant uses a
 * bigger title font, larger gaps, muted kicker and bar colours, and tighter title letters.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

// Seitenkopfzeile – Block am Seitenanfang: kleine Rubrik mit Zeichenabstand, fetter Titel mit
// farbigem letztem Wort, ein kurzer Balken darunter und auf Wunsch ein Satz. Es gibt eine große
// und eine kleine Fassung.
public sealed class Seitenkopf : Control
{
    readonly bool gross;
    readonly string kicker;
    readonly string vorn;
    readonly string akzent;
    readonly string satz;

    readonly Font titelSchrift;
    readonly Font kickerSchrift = Farben.Fett(10.5f);
    readonly Font satzSchrift = Farben.Normal(12.0f);

    public Seitenkopf(bool gross, string kicker, string titel, string satz)
    {
        this.gross = gross;
        this.kicker = kicker;
        this.satz = satz ?? "";
        // Split at the last space. For "Neue Karte", vorn is "Neue " with its trailing space and
        // akzent is "Karte". A title with no space is all accent, and vorn stays empty.
        int p = titel.LastIndexOf(' ');
        vorn = p < 0 ? "" : titel.Substring(0, p + 1);
        akzent = p < 0 ? titel : titel.Substring(p + 1);
        titelSchrift = Farben.Fett(gross ? 30.0f : 22.0f);
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = false;
        AccessibleRole = AccessibleRole.Grouping;
        AccessibleName = titel;
        Height = FesteHoehe;
    }

    int KickerH { get { return Zeichnen.ZeilenHoehe(kickerSchrift); } }
    int TitelH { get { return Zeichnen.ZeilenHoehe(titelSchrift); } }
    // in der großen Fassung rücken die Titelbuchstaben um ein Pixel zusammen
    int Abstand { get { return Skala.Px(gross ? -1 : 0); } }

    int FesteHoehe
    {
        get
        {
            // Sum of the kicker, the gap, the title, the gap below the title and the 3 px bar. A
            // sentence adds 20 px of space plus one line of its font.
            int h = KickerH + Skala.Px(gross ? 6 : 2) + TitelH + Skala.Px(gross ? 14 : 8) + Skala.Px(3);
            if (satz.Length > 0)
                h += Skala.Px(20)
                    + Zeichnen.Zeilenabstand(satzSchrift);
            return h;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Zeichnen.Hintergrund(this, g);
        int y = 0;

        Zeichnen.TextMitAbstand(g, kicker, kickerSchrift, new Point(0, y), gross ? Farben.Gedaempft : Farben.Akzent, Skala.Px(2));
        y += KickerH + Skala.Px(gross ? 6 : 2);

        int x = 0;
        int frei = Width;
        string voll = Zeichnen.Kuerze(vorn + akzent, titelSchrift, frei);
        // The title is drawn in two colours only when it fits unshortened. Otherwise the shortened
        // text is drawn once in the plain text colour, with no accent.
        if (voll == vorn + akzent)
        {
            if (vorn.Length > 0) x = Zeichnen.TextMitAbstand(g, vorn, titelSchrift, new Point(0, y), Farben.Text, Abstand);
            Zeichnen.TextMitAbstand(g, akzent, titelSchrift, new Point(x, y), Farben.Akzent, Abstand);
        }
        else
        {
            TextRenderer.DrawText(g, voll, titelSchrift, new Point(0, y), Farben.Text,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }
        y += TitelH + Skala.Px(gross ? 14 : 8);

        using (SolidBrush b = new SolidBrush(gross ? Farben.Gedaempft : Farben.Akzent))
            g.FillRectangle(b, 0, y, Skala.Px(72), Skala.Px(3));

        if (satz.Length > 0)
        {
            y += Skala.Px(3) + Skala.Px(20);
            TextRenderer.DrawText(g, Zeichnen.Kuerze(satz, satzSchrift, frei), satzSchrift, new Point(0, y),
                Farben.Fliesstext, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }
    }
}

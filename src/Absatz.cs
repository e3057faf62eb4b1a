using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

// Ein selbst gezeichneter Absatz: Text, der auf die Breite des Feldes umbrochen wird, in fester
// Schrift und Farbe, auf Wunsch mit einer Linie darunter.
public sealed class Absatz : Control
{
    readonly Font schrift;
    readonly Color farbe;
    readonly bool unterlinie;

    public Absatz(string text, Color farbe) : this(text, farbe, Farben.Normal(11.5f), false) { }

    string text = "";
    Absatz(string text, Color farbe, Font schrift, bool unterlinie)
    {
        // The private constructor does not turn a null text into "", unlike Setze.
        this.text = text;
        this.farbe = farbe;
        this.schrift = schrift;
        this.unterlinie = unterlinie;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = false;
        AccessibleRole = AccessibleRole.StaticText;
        AccessibleName = text;
    }

    public static readonly Font AbschnittSchrift = Farben.Fett(12.0f);

    // Textwechsel nach dem Anlegen.
    public void Setze(string neu)
    {
        neu = neu ?? "";
        if (neu == text) return;
        text = neu;
        AccessibleName = neu;
        Invalidate();
    }

    public static Absatz Abschnitt(string text)
    {
        // fett, mit Linie darunter
        return new Absatz(text, Farben.Text, AbschnittSchrift, true);
    }

    // Feldname über einem Eingabefeld.
    public static Absatz Feldname(string text)
    {
        return new Absatz(text, Farben.Text, Farben.Fett(10.5f), false);
    }

    // Hilfe unter einem Eingabefeld.
    public static Absatz Hilfe(string text)
    {
        return new Absatz(text, Farben.Fliesstext, Farben.Normal(10.5f), false);
    }

    static int UmbruchBreite(int breite)
    {
        // ein Rand von mindestens 5 % der Breite, damit die Zeile nicht rechts an der Spalte hängt
        breite = Math.Max(40, breite);
        return breite - Math.Max(Skala.Px(8), breite / 20);
    }

    List<string> Zeilen(int breite)
    {
        return Zeichnen.Umbrechen(text, schrift, UmbruchBreite(breite));
    }

    public int HoeheFuer(int breite)
    {
        // The height depends on the width, so the parent should ask again after a width change;
        // the fixed control Height is not used here.
        return Zeilen(breite).Count * Zeichnen.Zeilenabstand(schrift)
            + Skala.Px(2) + (unterlinie ? Skala.Px(8) : 0);
    }

    // Grundlinie relativ zur oberen Feldkante.
    public int Grundlinie
    {
        get { return Zeichnen.Versalen(schrift)[1]; }
    }

    // Bei einer einzigen Zeile endet das sichtbare Rechteck dort, wo die Tinte des Textes endet.
    public Rectangle SichtRechteck
    {
        get
        {
            List<string> z = Zeilen(Width);
            if (z.Count != 1) return new Rectangle(0, 0, Width, Height);
            // Element [1] of Tinte is taken as the right edge of the ink; the rectangle never gets
            // wider than the control.
            return new Rectangle(0, 0, Math.Min(Width, Zeichnen.Tinte(z[0], schrift)[1]), Height);
        }
    }

    // Unterkante jeder Zeile; die letzte reicht bis zur Unterkante des Feldes.
    public int[] Zeilenenden()
    {
        int n = Zeilen(Width).Count;
        int zh = Zeichnen.Zeilenabstand(schrift);
        int[] e = new int[n];
        for (int i = 0; i < n; i++) e[i] = (i + 1) * zh;
        // The last line end is moved to the control height, so any extra space below the text
        // belongs to the last line.
        if (n > 0) e[n - 1] = Height;
        return e;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Zeichnen.Hintergrund(this, e.Graphics);
        Zeichnen.Block(e.Graphics, Zeilen(Width), schrift, 0, 0, farbe);
        if (unterlinie) Haarlinie(e.Graphics, Width, Height - 1);
    }

    // 1 px hohe Linie in der Linienfarbe.
    static void Haarlinie(Graphics g, int breite, int y)
    {
        using (SolidBrush b = new SolidBrush(Farben.Linie)) g.FillRectangle(b, 0, y, breite, 1);
    }

    // Abschnittszeile mit Linie, auch für andere Anzeigen, die sie selbst zeichnen.
    public static int AbschnittHoehe
    {
        get { return Zeichnen.Zeilenabstand(AbschnittSchrift) + Skala.Px(2) + Skala.Px(8); }
    }

    public static void ZeichneAbschnitt(Graphics g, string text, int y, int breite)
    {
        Zeichnen.Block(g, new List<string> { Zeichnen.Kuerze(text, AbschnittSchrift, breite) },
            AbschnittSchrift, 0, y, Farben.Text);
        // The line sits on the last pixel of AbschnittHoehe, so anyone drawing this row and using
        // that height gets the line at the bottom edge.
        Haarlinie(g, breite, y + AbschnittHoehe - 1);
    }
}

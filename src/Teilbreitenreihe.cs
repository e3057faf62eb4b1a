/*
 * Previews section states as one bar per element, under a heading that carries a warning that the
 * assignment is unchecked, plus the data source. Below the bars sit a legend and a count summary.
 * Waehle picks the value array from a list of IsobusTeilbreiten. Setze stores a copy of it with
 * its source, rebuilds the accessible description and repaints. OnPaint draws the heading, then
 * either the empty hint or the bars, their numbers and the legend. The height is fixed by
 * FesteHoehe, built from the same row heights the drawing methods use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

// Teilbreitenreihe – Vorschau der Teilbreiten am Fahrzeug.
//
// Ein Balken je Element mit den Zuständen 0, 1, 2 und 3. 2 steht dafür, dass das Anbaugerät
// einen Fehler meldet – das dürfen wir nicht mit "abgeschaltet" (0) verwechseln. Alle übrigen
// Werte gelten als unbekannt.
public sealed class Teilbreitenreihe : Control
{
    public const int An = 1;
    public const int Aus = 0;
    public const int Fehler = 2;
    public const int NichtVorhanden = 3;

    public const string LeerText = "Noch keine Teilbreiten gemeldet."
        + " Sie erscheinen hier, sobald ein Task Controller sie sendet.";
    public const string UngeprueftText = "Zuordnung ungeprüft";

    public Teilbreitenreihe()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = false;
        AccessibleRole = AccessibleRole.Grouping;
        AccessibleName = "Teilbreiten";
        Height = FesteHoehe;
        Beschreibe();
    }

    int KopfH { get { return Absatz.AbschnittHoehe; } }
    int KopfLuft { get { return Skala.Px(10); } }

    int BalkenH { get { return Skala.Px(34); } }
    int ZifferH { get { return Zeichnen.Zeilenabstand(kleinSchrift); } }
    int LegendeH { get { return Zeichnen.Zeilenabstand(kleinSchrift); } }
    // Kein Außenrand.
    int Rand { get { return 0; } }

    /// <summary>
    /// Heading, 10 px of space, the 34 px bar row, a number line, 6 px and a legend line. Rand is
    /// 0, so the margin terms add nothing.
    /// </summary>
    int FesteHoehe { get { return 2 * Rand + KopfH + KopfLuft + BalkenH + ZifferH + Skala.Px(6) + LegendeH; } }

    readonly Font kleinSchrift = Farben.Normal(9.0f);
    readonly Font textSchrift = Farben.Normal(10.0f);

    int[] werte = new int[0];
    string herkunft = "";

    public int Anzahl { get { return werte.Length; } }
    public bool IstLeer { get { return werte.Length == 0; } }

    public void Setze(int[] neu, string woher)
    {
        int[] n = neu ?? new int[0];
        woher = woher ?? "";
        // Returns early when source and values are both unchanged, so repeated identical updates
        // do not repaint. The array is cloned, so later changes to the caller's array do not reach
        // the display.
        if (woher == herkunft && Gleich(n, werte)) return;
        werte = (int[])n.Clone();
        herkunft = woher;
        Beschreibe();
        Invalidate();
    }

    static bool Gleich(int[] a, int[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    // Anzahl der Werte 0, 1, 2, 3 und der übrigen (unbekannt).
    public static int[] Zaehle(int[] w)
    {
        int[] e = new int[5];
        // Values outside 0..3, negatives included, land in slot 4. For {1, 1, 2, 7} the result is
        // {0, 2, 1, 0, 1}.
        foreach (int v in w) e[(v >= 0 && v <= 3) ? v : 4]++;
        return e;
    }

    public static string Zusammenfassung(int[] w)
    {
        if (w.Length == 0) return "keine Teilbreiten gemeldet";
        int[] e = Zaehle(w);
        // For {1, 0, 2, 9} this yields "1 von 4 an, 1 Fehler, 1 unbekannt". Off and missing
        // sections are not named separately.
        string s = e[An] + " von " + w.Length + " an";
        if (e[Fehler] > 0) s += ", " + e[Fehler] + " Fehler";
        if (e[4] > 0) s += ", " + e[4] + " unbekannt";
        return s;
    }

    // Passen die Kopfzeile und – ohne Werte – der Leerhinweis ohne Kürzung in die Fläche?
    public bool TextenPassen()
    {
        // Repeats ZeichneKopf's x arithmetic up to the end of the warning text. The source text is
        // not counted, because it is shortened to whatever room remains.
        int k = Rand + Zeichnen.Breite("Teilbreiten", Absatz.AbschnittSchrift) + Skala.Px(14)
            + Skala.Px(16) + Skala.Px(6) + Zeichnen.Breite(UngeprueftText, textSchrift) + Rand;
        if (k > Width) return false;
        if (werte.Length > 0) return true;
        bool gekuerzt;
        // The empty hint may use at most two lines. It fits only when it was not cut and those
        // lines fit below the heading.
        List<string> l = Zeichnen.Begrenzt(LeerText, textSchrift, Math.Max(40, Width - 2 * Rand), 2, out gekuerzt);
        int v = Height - (Rand + KopfH + KopfLuft) - Rand;
        return !gekuerzt && l.Count * Zeichnen.Zeilenabstand(textSchrift) <= v;
    }

    void Beschreibe()
    {
        AccessibleDescription = Zusammenfassung(werte) + ". Zuordnung ungeprüft"
            + (herkunft.Length > 0 ? ". " + herkunft : "") + ".";
    }

    // Bevorzugt den Istzustand, danach den Sollzustand. Je Seite zählt zuerst die verdichtete
    // Sicht mit den meisten Elementen; fehlt sie, werden die einzelnen Elemente nach ihrer
    // Nummer zusammengesetzt.
    public static int[] Waehle(List<IsobusTeilbreiten> liste, out string woher)
    {
        woher = "";
        if (liste == null) return new int[0];
        // The first pass looks only at actual state and the second at target state. The first pass
        // that finds any values wins.
        for (int durchgang = 0; durchgang < 2; durchgang++)
        {
            bool ist = durchgang == 0;
            // die am weitesten aufgelöste Sicht der Seite
            IsobusTeilbreiten genau = null;
            // Among condensed entries, the one with the most values wins. On equal length the
            // earlier entry stays, because the comparison is strict.
            foreach (IsobusTeilbreiten t in liste)
                if (t.Ist == ist && t.Verdichtet && t.Werte.Length > 0
                    && (genau == null || t.Werte.Length > genau.Werte.Length)) genau = t;
            if (genau != null) { woher = Herkunft(ist, genau.Quelle); return genau.Werte; }

            List<IsobusTeilbreiten> teile = new List<IsobusTeilbreiten>();
            foreach (IsobusTeilbreiten t in liste)
                if (t.Ist == ist && !t.Verdichtet && t.Werte.Length > 0) teile.Add(t);
            if (teile.Count == 0) continue;
            // Otherwise each single entry contributes only its first value, ordered by Element.
            // Equal Element numbers still give separate bars. The source comes from the first
            // entry after sorting.
            teile.Sort(delegate(IsobusTeilbreiten a, IsobusTeilbreiten b) { return a.Element.CompareTo(b.Element); });
            int[] w = new int[teile.Count];
            for (int i = 0; i < w.Length; i++) w[i] = teile[i].Werte[0];
            woher = Herkunft(ist, teile[0].Quelle);
            return w;
        }
        return new int[0];
    }

    static string Herkunft(bool ist, int quelle)
    {
        // The source number is written as at least two uppercase hex digits, e.g. 138 becomes
        // "Quelle 8A".
        return (ist ? "Istzustand" : "Sollzustand") + ", Quelle " + quelle.ToString("X2");
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Zeichnen.Hintergrund(this, g);
        ZeichneKopf(g);

        if (werte.Length == 0) ZeichneLeer(g);
        else { ZeichneBalken(g); ZeichneLegende(g); }
    }

    void ZeichneKopf(Graphics g)
    {
        Absatz.ZeichneAbschnitt(g, "Teilbreiten", Rand, Width - 2 * Rand);

        // y ist die doppelte Mitte der Versalen der Kopfzeile
        int[] versalen = Zeichnen.Versalen(Absatz.AbschnittSchrift);
        // TextMitte receives this doubled value. The icon top is (y - d) >> 1, the middle minus
        // half the 16 px icon.
        int y = 2 * Rand + versalen[0] + versalen[1];
        int x = Rand + Zeichnen.Breite("Teilbreiten", Absatz.AbschnittSchrift) + Skala.Px(14);

        int d = Skala.Px(16);
        Symbole.Zeichne(g, Symbol.Hinweis,
            new Rectangle(x, (y - d) >> 1, d, d), Farben.Warnung);
        x += d + Skala.Px(6);

        Zeichnen.TextMitte(g, UngeprueftText, textSchrift, x, y, Farben.Warnung);
        x += Zeichnen.Breite(UngeprueftText, textSchrift) + Skala.Px(14);

        int rest = Width - x - Rand;
        // The source is shown only when more than 40 px remain after the warning, shortened to
        // that room.
        if (herkunft.Length > 0 && rest > Skala.Px(40))
            Zeichnen.TextMitte(g, Zeichnen.Kuerze(herkunft, textSchrift, rest), textSchrift, x, y,
                Farben.Gedaempft);
    }

    void ZeichneLeer(Graphics g)
    {
        // Über die ganze Fläche und mittig.
        int oben = Rand + KopfH + KopfLuft;
        Rectangle r = new Rectangle(Rand, oben, Width - 2 * Rand, Height - oben - Rand);
        bool gekuerzt;
        List<string> zeilen = Zeichnen.Begrenzt(LeerText, textSchrift, Math.Max(40, r.Width), 2, out gekuerzt);
        Zeichnen.Block(g, zeilen, textSchrift, r.X, Zeichnen.BlockOben(textSchrift, zeilen.Count,
            Zeichnen.Mitte2(r)), Farben.Gedaempft);
    }

    // Hat jeder Balken mindestens 8 px, trennt sie die gewünschte Lücke; sonst nur 1 px.
    public static void Segment(int verfuegbar, int n, int wunschLuecke, out int breite, out int luecke)
    {
        // For 300 px and 10 bars each slot would be 30 px, so a 3 px gap is kept and bars are (300
        // - 27) / 10 = 27 px wide. With 60 bars, 300 / 60 = 5 is below 8, so the gap is 1 px and
        // bars are (300 - 59) / 60 = 4 px.
        luecke = verfuegbar / Math.Max(1, n) >= 8 ? wunschLuecke : 1;
        breite = Math.Max(1, (verfuegbar - luecke * (n - 1)) / Math.Max(1, n));
    }

    void ZeichneBalken(Graphics g)
    {
        int n = werte.Length;
        int verfuegbar = Width - 2 * Rand;
        int breite, luecke;
        Segment(verfuegbar, n, Skala.Px(3), out breite, out luecke);
        int gesamt = n * breite + (n - 1) * luecke;
        // Centres the row. With 3 px left over, x0 is 1, leaving 2 px on the right.
        int x0 = Rand + (verfuegbar - gesamt) / 2;
        int oben = Rand + KopfH + KopfLuft;

        bool breitGenug = breite >= Skala.Px(20);
        Zeichnen.Linie(g, Rand, oben + BalkenH, Rand + verfuegbar - 1, oben + BalkenH);

        for (int i = 0; i < n; i++)
        {
            Rectangle r = new Rectangle(x0 + i * (breite + luecke), oben, breite, BalkenH);
            ZeichneSegment(g, new Rectangle(r.X, r.Y, r.Width, r.Height - 1), werte[i]);

            // bei breiten Balken jede Nummer, sonst jede 5. sowie Anfang und Ende
            bool zeig = breitGenug || i == 0 || ((i + 1) % 5 == 0) || i == n - 1;
            // With 12 narrow bars the numbers 1, 5, 10 and 12 are drawn.
            if (zeig) ZeichneZiffer(g, r, i + 1, i == 0 || i == n - 1 || breitGenug ? 0 : 1);
        }
    }

    void ZeichneZiffer(Graphics g, Rectangle r, int nr, int nurMitte)
    {
        string s = nr.ToString();
        int b = Zeichnen.Breite(s, kleinSchrift);
        // Centred under its bar, but clamped so the number never runs past the control's left or
        // right edge.
        int x = Math.Max(Rand / 2, Math.Min(Width - Rand / 2 - b, r.X + (r.Width - b) / 2));
        TextRenderer.DrawText(g, s, kleinSchrift, new Point(x, r.Bottom + Skala.Px(2)),
            Farben.Gedaempft, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    }

    // Die Zustände als schmaler Balken am unteren Rand:
    //   an       Akzent, volle Höhe
    //   aus      Gedämpft, gut ein Drittel hoch
    //   Fehler   Fehlerfarbe, volle Höhe, dazu ein kurzer Querstrich oben
    //   fehlt    Gedämpft, flach
    //   sonst    gedämpfter leerer Rahmen, gut halb hoch
    public static void ZeichneSegment(Graphics g, Rectangle r, int wert)
    {
        // The bar is at most 4 px wide, one pixel narrower than its slot and at least 2 px. It is
        // centred in the slot and grows upward from the slot's bottom edge.
        int bw = Math.Max(2, Math.Min(Skala.Px(4), r.Width - 1));
        int x = r.X + (r.Width - bw) / 2;
        int y = r.Bottom;
        int voll = Math.Max(3, r.Height);
        // "aus" is 35 % of the height, unknown values 60 %; both keep at least 3 px.
        int drittelHoch = Math.Max(3, r.Height * 35 / 100);
        int halbHoch = Math.Max(3, r.Height * 60 / 100);

        if (wert == An)
            using (SolidBrush b = new SolidBrush(Farben.Akzent))
                g.FillRectangle(b, x, y - voll, bw, voll);
        else if (wert == Aus)
            using (SolidBrush b = new SolidBrush(Farben.Gedaempft))
                g.FillRectangle(b, x, y - drittelHoch, bw, drittelHoch);
        else if (wert == Fehler)
        {
            int strich = Math.Max(2, Skala.Px(3));
            // The error stroke is never narrower than the bar and at most 4 px wider, limited to
            // the slot width otherwise.
            int sbw = Math.Min(Math.Max(bw, r.Width), bw + Skala.Px(4));
            using (SolidBrush b = new SolidBrush(Farben.Fehler))
            {
                g.FillRectangle(b, x, y - voll, bw, voll);
                g.FillRectangle(b, r.X + (r.Width - sbw) / 2, y - voll, sbw, strich);
            }
        }
        else if (wert == NichtVorhanden)
            using (SolidBrush b = new SolidBrush(Farben.Gedaempft))
                g.FillRectangle(b, x, y - Math.Max(2, Skala.Px(2)), bw, Math.Max(2, Skala.Px(2)));
        else
            using (Pen p = new Pen(Farben.Gedaempft))
                g.DrawRectangle(p, x, y - halbHoch, Math.Max(1, bw - 1), halbHoch - 1);
    }

    void ZeichneLegende(Graphics g)
    {
        string[] namen = { "an", "aus", "Fehler", "nicht vorhanden", "unbekannt" };
        int[] muster = { An, Aus, Fehler, NichtVorhanden, -1 };
        int unten = Height - Rand - LegendeH;
        int x = Rand;
        int sh = Math.Max(8, LegendeH - Skala.Px(6));

        for (int i = 0; i < namen.Length; i++)
        {
            int b = Zeichnen.Breite(namen[i], kleinSchrift);
            // Items are placed left to right, and the loop stops at the first one that does not
            // fit. Later items are dropped, not wrapped.
            if (x + Skala.Px(8) + Skala.Px(6) + b > Width - Rand) break;
            // As in the heading, 2 * unten + LegendeH is twice the row's middle. The swatch top is
            // that middle minus half its height.
            ZeichneSegment(g, new Rectangle(x, (2 * unten + LegendeH - sh) >> 1, Skala.Px(8), sh), muster[i]);
            Zeichnen.TextMitte(g, namen[i], kleinSchrift, x + Skala.Px(8) + Skala.Px(6),
                2 * unten + LegendeH, Farben.Gedaempft);
            x += Skala.Px(8) + Skala.Px(6) + b + Skala.Px(16);
        }

        // rechts die Zusammenfassung, sofern sie passt
        string z = Zusammenfassung(werte);
        int zb = Zeichnen.Breite(z, kleinSchrift);
        // The summary is right-aligned and drawn only if it stays clear of the last legend item.
        if (x + zb < Width - Rand)
            Zeichnen.TextMitte(g, z, kleinSchrift, Width - Rand - zb, 2 * unten + LegendeH,
                Farben.Fliesstext);
    }
}

/*
 * Shows a list of text lines in a fixed-pitch font, with its own scroll bar, optional "#" and "##"
 * headings, and copying of the whole text. Setze stores the raw lines. Rechne wraps them once per
 * text width into parallel lists of line text, heading level and top offset, then tells the scroll
 * bar the total and visible height. OnPaint draws only from those lists. While the scroll position
 * is at the bottom, the view follows newly set lines to the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// Textansicht mit eigenem Rahmen und eigener Rollleiste. Der ganze Text lässt sich über das
// Kontextmenü oder mit Strg+C kopieren.
public sealed class TextAnsicht : Control, IRollbar
{
    const int RandPx = 14;

    readonly ContextMenuStrip menue;
    readonly RollBalken balken = new RollBalken();
    readonly Font schrift = Farben.Fest(10.5f);

    List<string> zeilen = new List<string>();
    List<string> umbrochen = new List<string>();
    List<int> stufen = new List<int>();
    List<int> oben = new List<int>();
    int gesamtHoehe = 0;

    // Überschriften: „# " und „## " in fetter Schrift. Standard ist aus.
    readonly Font kopf1 = Farben.Fett(12.0f);
    readonly Font kopf2 = Farben.Fett(10.5f);
    bool ueberschriften = false;

    /// <summary>
    /// -1 forces the next Rechne to rewrap. Rechne otherwise rewraps only when Textbreite differs
    /// from this.
    /// </summary>
    int umbruchBreite = -1;
    bool amEnde = true;
    string leerText = "";

    public TextAnsicht()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        ForeColor = Farben.Fliesstext;
        TabStop = true;
        AccessibleRole = AccessibleRole.Text;

        balken.Gescrollt += delegate
        {
            // Scrolling to the bottom turns following back on, and scrolling up turns it off.
            amEnde = balken.Wert >= balken.Gesamt - balken.Sichtbar;
            Invalidate();
        };
        Controls.Add(balken);

        menue = Menue.Neu();
        menue.Items.Add(Menue.Eintrag("Alles kopieren", delegate { KopiereAlles(); }));
        ContextMenuStrip = menue;
    }

    // Meldet das Ergebnis jedes Kopierens.
    public enum KopierErgebnis { Kopiert, Leer, Gesperrt }
    public event Action<KopierErgebnis> Kopiert;

    public RollBalken Balken { get { return balken; } }

    int Zeile { get { return Zeichnen.Zeilenabstand(schrift); } }
    int Rand { get { return Skala.Px(RandPx); } }
    /// <summary>
    /// Leaves room for the scroll bar, both margins and 4 px, but never less than 40 px.
    /// </summary>
    int Textbreite { get { return Math.Max(40, Width - RollBalken.BalkenBreite - 2 * Rand - 4); } }
    int Sichtbar { get { return Math.Max(0, Height - 2 * Skala.Px(8) - 2); } }

    // Höhe zu gegebener Zeilenzahl und umgekehrt.
    public int HoeheFuerZeilen(int n) { return n * Zeile + 2 * Skala.Px(8) + 2; }
    /// <summary>
    /// Both use 8 px top and bottom plus 2 px of border. With 16 px lines and no scaling, 10 lines
    /// need 178 px, and 178 px gives back 10.
    /// </summary>
    public int ZeilenFuerHoehe(int hoehe) { return Math.Max(0, (hoehe - 2 * Skala.Px(8) - 2) / Zeile); }

    public bool Ueberschriften
    {
        get { return ueberschriften; }
        set
        {
            if (ueberschriften == value) return;
            ueberschriften = value;
            umbruchBreite = -1;
            if (zeilen != null) Rechne();
            Invalidate();
        }
    }

    // Stufe der Zeile (0, 1 oder 2) und ihr Text ohne Markierung. Eine Zeile zählt als
    // Überschrift, wenn sie mit „# " oder „## " beginnt und danach noch Text hat.
    public static int Ueberschriftsstufe(string zeile, out string text)
    {
        text = zeile;
        if (zeile == null) return 0;
        int stufe = zeile.StartsWith("## ", StringComparison.Ordinal) ? 2
            : zeile.StartsWith("# ", StringComparison.Ordinal) ? 1 : 0;
        if (stufe == 0) return 0;
        // stufe + 1 skips the marker and its space, so "## Titel" becomes "Titel". "##  " with
        // only blanks stays level 0 with the line unchanged.
        string rest = zeile.Substring(stufe + 1).Trim();
        if (rest.Length == 0) return 0;
        text = rest;
        return stufe;
    }

    // Hinweis, der ohne Inhalt oben in der Fläche steht.
    public void SetzeLeer(string text)
    {
        if (text != leerText) { leerText = text ?? ""; Invalidate(); }
    }

    // Zurück zum Anfang; neuen Zeilen folgt die Ansicht dann nicht mehr ans Ende.
    public void ZumAnfang()
    {
        amEnde = false;
        balken.Wert = 0;
        Invalidate();
    }

    public void Setze(List<string> neu)
    {
        zeilen = neu ?? new List<string>();
        umbruchBreite = -1;
        Rechne();
        // Dem Ende folgen, wenn man dort stand.
        if (amEnde) balken.Wert = balken.Gesamt;
        Invalidate();
    }

    void Rechne()
    {
        if (umbruchBreite != Textbreite)
        {
            umbruchBreite = Textbreite;
            List<string> um = new List<string>(zeilen.Count + 8);
            List<int> st = new List<int>(zeilen.Count + 8);
            List<int> ob = new List<int>(zeilen.Count + 8);
            int y = 0;
            foreach (string raw in zeilen)
            {
                string t = raw;
                int s = ueberschriften ? Ueberschriftsstufe(raw, out t) : 0;
                Font f = SchriftFuer(s);
                int h = Zeichnen.Zeilenabstand(f);
                // A heading after earlier lines gets one body line of space above. Only y moves,
                // so no empty line is stored.
                if (s > 0 && um.Count > 0) y += Zeile; // etwas Luft davor
                foreach (string teil in Zeichnen.Umbrechen(t, f, umbruchBreite))
                {
                    um.Add(teil);
                    st.Add(s);
                    ob.Add(y);
                    y += h;
                }
            }
            umbrochen = um;
            stufen = st;
            oben = ob;
            gesamtHoehe = y;
        }
        // Runs even without rewrapping, so a height change still updates the scroll bar's visible
        // range.
        balken.Setze(gesamtHoehe, Sichtbar);
    }

    Font SchriftFuer(int stufe) { return stufe == 1 ? kopf1 : stufe == 2 ? kopf2 : schrift; }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        if (balken == null) return;
        int b = RollBalken.BalkenBreite;
        // The scroll bar sits 2 px in from the right edge and 1 px from the top and bottom, inside
        // the border line.
        balken.SetBounds(Width - b - 2, 1, b, Math.Max(1, Height - 2));
        if (zeilen != null)
        {
            Rechne();
            if (amEnde) balken.Wert = balken.Gesamt;
        }
        Invalidate();
    }

    public void Rad(int delta) { balken.Rad(delta); }
    protected override void OnMouseWheel(MouseEventArgs e) { balken.Rad(e.Delta); }
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Focus(); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override bool IsInputKey(Keys k)
    {
        switch (k & Keys.KeyCode)
        {
            case Keys.PageUp: case Keys.PageDown: case Keys.End: case Keys.Home: case Keys.Up: case Keys.Down:
                return true;
            default: return base.IsInputKey(k);
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Ctrl+C is taken before the scroll bar sees the key.
        if (e.Control && e.KeyCode == Keys.C)
        {
            KopiereAlles();
            e.Handled = true;
            return;
        }
        if (balken.Taste(e.KeyCode)) e.Handled = true;
    }

    // Gesamten Text in die Zwischenablage legen: mit dem Kontextmenü oder mit Strg+C.
    public string AllerText() { return string.Join("\r\n", zeilen.ToArray()); }

    public KopierErgebnis KopiereAlles()
    {
        KopierErgebnis er = KopierErgebnis.Kopiert;
        string text = AllerText();
        // Empty text is not put on the clipboard, and the listed clipboard failures become
        // Gesperrt. The Kopiert event gets the result either way.
        if (text.Length == 0) er = KopierErgebnis.Leer;
        else try { Clipboard.SetText(text); }
        catch (ExternalException) { er = KopierErgebnis.Gesperrt; }
        catch (ArgumentException) { er = KopierErgebnis.Gesperrt; }
        catch (System.Threading.ThreadStateException) { er = KopierErgebnis.Gesperrt; }
        Action<KopierErgebnis> k = Kopiert;
        if (k != null) k(er);
        return er;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Zeichnen.Hintergrund(this, g);
        Zeichnen.Linie(g, 0, 0, Width, 0);
        if (Focused && ShowFocusCues)
            using (SolidBrush b = new SolidBrush(Farben.Akzent)) g.FillRectangle(b, 0, 0, Width, 2);

        int abstand = Skala.Px(8);
        // Clipping keeps scrolled text off the 8 px margins and the 1 px border.
        g.IntersectClip(new Rectangle(1, 1 + abstand, Width - 2, Math.Max(0, Height - 2 - 2 * abstand)));
        int y0 = abstand + 1 - balken.Wert;
        for (int i = 0; i < umbrochen.Count; i++)
        {
            int y = y0 + oben[i];
            if (y > Height) break;
            // Lines are skipped only once they lie more than three body lines above the top. The
            // loop stops at the first line below the bottom, since offsets only grow.
            if (y + 3 * Zeile < 0 || umbrochen[i].Length == 0) continue;
            bool kopf = stufen[i] > 0;
            TextRenderer.DrawText(g, umbrochen[i], SchriftFuer(stufen[i]), new Point(Rand, y),
                kopf ? Farben.Text : Farben.Fliesstext,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }

        // The hint appears only when nothing is wrapped. It uses at most three lines at a fixed 12
        // px from the top and does not scroll.
        if (umbrochen.Count == 0 && leerText.Length > 0)
        {
            bool gekuerzt;
            Zeichnen.Block(g, Zeichnen.Begrenzt(leerText, schrift, Textbreite, 3, out gekuerzt),
                schrift, Rand, Skala.Px(12), Farben.Gedaempft);
        }
    }
}

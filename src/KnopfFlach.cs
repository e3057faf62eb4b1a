using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// Ein flacher, selbst gezeichneter Knopf: Haupt (gefüllt in Akzentfarbe), Geist (Rahmen),
// Text (ohne Rahmen, auch als Reiter), Stopp (gefüllt rot) und Link. Davor auf Wunsch ein
// Bildchen, dahinter auf Wunsch das Tastenkürzel. Bedienbar mit der Maus und mit Enter oder
// Leertaste, wenn er den Fokus hat.
public sealed class KnopfFlach : Control, IButtonControl
{
    // Unsichtbarer Rand um den Knopfkörper; dort sitzt der Fokusrahmen.
    private const int RandPx = 3;
    // Innenabstand links und rechts im Körper; mit dem Rand sind es 25 Pixel bis zum Inhalt.
    private const int InnenPx = 22;
    private const int SymbolPx = 16;
    private const int SymbolLuftPx = 8;
    private const int KuerzelLuftPx = 10;
    private const int RundungPx = 6;

    private readonly Font schrift = Farben.Fett(10.5f);
    private readonly Font linkSchrift = Farben.Normal(10.5f);
    private readonly Font kuerzelSchrift = Farben.Normal(9.5f);

    private KnopfStil stil = KnopfStil.Geist;
    private Symbol zeichen = Symbol.Keins;
    private string kuerzel = "";
    private bool markiert = false;
    private bool reiter = false;
    private bool ruhigerLink = false;
    private bool unterstrichen = false;
    private int mindestBreite = 0;
    private string[] messTexte = new string[0];
    private string[] messKuerzel = new string[0];
    private bool ueber = false;
    private DialogResult dialogErgebnis = DialogResult.None;

    public KnopfFlach()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick
            | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        // A double click counts as two clicks, like an ordinary button.
        SetStyle(ControlStyles.StandardDoubleClick, false);
        TabStop = true;
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.PushButton;
        Size = GetPreferredSize(Size.Empty);
    }

    /// <summary>Appearance of the button; a change re-measures the width.</summary>
    public KnopfStil Stil
    {
        get { return stil; }
        set
        {
            if (value == stil) return;
            stil = value;
            AccessibleRole = Rolle();
            Nachmessen();
            Invalidate();
        }
    }

    /// <summary>Symbol drawn before the text; Symbol.Keins leaves the space out.</summary>
    public Symbol Zeichen
    {
        get { return zeichen; }
        set
        {
            if (value == zeichen) return;
            zeichen = value;
            Nachmessen();
            Invalidate();
        }
    }

    /// <summary>Shortcut shown after the text, e.g. "F5"; empty shows none.</summary>
    public string Kuerzel
    {
        get { return kuerzel; }
        set
        {
            value = value ?? "";
            if (value == kuerzel) return;
            kuerzel = value;
            Nachmessen();
            Invalidate();
        }
    }

    /// <summary>Marks the chosen tab or option with an accent bar under the text.</summary>
    public bool Markiert
    {
        get { return markiert; }
        set
        {
            if (value == markiert) return;
            markiert = value;
            Invalidate();
        }
    }

    /// <summary>
    /// The button is one tab of a row: unmarked tabs are drawn muted, and screen readers hear a
    /// tab instead of a push button.
    /// </summary>
    public bool Reiter
    {
        get { return reiter; }
        set
        {
            if (value == reiter) return;
            reiter = value;
            AccessibleRole = Rolle();
            Invalidate();
        }
    }

    /// <summary>A link in the muted text colour that turns to the accent only under the mouse.</summary>
    public bool RuhigerLink
    {
        get { return ruhigerLink; }
        set
        {
            if (value == ruhigerLink) return;
            ruhigerLink = value;
            Invalidate();
        }
    }

    /// <summary>Text drawn with a line under it, also without the mouse over it.</summary>
    public bool Unterstrichen
    {
        get { return unterstrichen; }
        set
        {
            if (value == unterstrichen) return;
            unterstrichen = value;
            Invalidate();
        }
    }

    /// <summary>
    /// Smallest width in unscaled pixels (96 dpi); 0 lets the content decide. Setting it resizes
    /// the button at once.
    /// </summary>
    public int MindestBreite
    {
        get { return mindestBreite; }
        set
        {
            value = Math.Max(0, value);
            if (value == mindestBreite) return;
            mindestBreite = value;
            Nachmessen();
        }
    }

    /// <summary>
    /// Measures the width against all given labels and shortcuts (pairwise by index), so the
    /// button keeps one width when its text switches between them.
    /// </summary>
    public void MesseTexte(string[] texte, string[] kuerzelListe)
    {
        messTexte = texte ?? new string[0];
        messKuerzel = kuerzelListe ?? new string[0];
        Nachmessen();
    }

    /// <summary>Left edge of what is visible: the frame, or for Text and Link the content.</summary>
    public int SichtLinks
    {
        get { return OhneRahmen ? InhaltLinks : Rand; }
    }

    /// <summary>Right edge of what is visible, measured from the left edge of the button.</summary>
    public int SichtRechts
    {
        get { return OhneRahmen ? InhaltLinks + InhaltBreite(Text, kuerzel) : Width - Rand; }
    }

    /// <summary>Baseline of the text, measured from the top edge of the button.</summary>
    public int Grundlinie
    {
        get { return Zeichnen.TextOben(Schrift, Height) + Zeichnen.Versalen(Schrift)[1]; }
    }

    // ----- IButtonControl --------------------------------------------------------------------

    /// <summary>Result handed to the form when the button is clicked; None leaves the form open.</summary>
    public DialogResult DialogResult
    {
        get { return dialogErgebnis; }
        set { dialogErgebnis = value; }
    }

    public void NotifyDefault(bool wert)
    {
        // The look does not change for the default button.
    }

    public void PerformClick()
    {
        // Like a disabled or hidden button, which cannot be clicked either.
        if (Enabled && Visible) OnClick(EventArgs.Empty);
    }

    protected override void OnClick(EventArgs e)
    {
        // The form gets its result before the Click handlers run, as with an ordinary button.
        if (dialogErgebnis != DialogResult.None)
        {
            Form f = FindForm();
            if (f != null) f.DialogResult = dialogErgebnis;
        }
        base.OnClick(e);
    }

    // ----- Maße ------------------------------------------------------------------------------

    private bool OhneRahmen { get { return stil == KnopfStil.Text || stil == KnopfStil.Link; } }
    private Font Schrift { get { return stil == KnopfStil.Link ? linkSchrift : schrift; } }
    private static int Rand { get { return Skala.Px(RandPx); } }

    // Abstand der Kante zum Inhalt: Links haben nur den Rand für den Fokusrahmen.
    private int Seitenabstand
    {
        get { return stil == KnopfStil.Link ? Rand : Rand + Skala.Px(InnenPx); }
    }

    private int InhaltBreite(string text, string kurz)
    {
        int b = Zeichnen.Breite(text ?? "", Schrift);
        if (zeichen != Symbol.Keins) b += Skala.Px(SymbolPx) + Skala.Px(SymbolLuftPx);
        if (!string.IsNullOrEmpty(kurz)) b += Skala.Px(KuerzelLuftPx) + Zeichnen.Breite(kurz, kuerzelSchrift);
        return b;
    }

    // Der Inhalt steht waagrecht in der Mitte, wenn der Knopf breiter ist als er.
    private int InhaltLinks
    {
        get { return Math.Max(Seitenabstand, (Width - InhaltBreite(Text, kuerzel)) / 2); }
    }

    private int NatuerlicheBreite()
    {
        int inhalt = InhaltBreite(Text, kuerzel);
        for (int i = 0; i < messTexte.Length; i++)
        {
            inhalt = Math.Max(inhalt, InhaltBreite(messTexte[i], i < messKuerzel.Length ? messKuerzel[i] : ""));
        }
        return Math.Max(Skala.Px(mindestBreite), inhalt + 2 * Seitenabstand);
    }

    private int NatuerlicheHoehe()
    {
        int zeile = Zeichnen.Zeilenabstand(Schrift);
        if (stil == KnopfStil.Link) return zeile + 2 * Rand + Skala.Px(2);
        return Math.Max(Skala.Px(38), zeile + Skala.Px(14)) + 2 * Rand;
    }

    public override Size GetPreferredSize(Size vorschlag)
    {
        return new Size(NatuerlicheBreite(), NatuerlicheHoehe());
    }

    // Only the width follows the content; a height set by the layout (tabs) stays.
    private void Nachmessen()
    {
        Width = NatuerlicheBreite();
    }

    protected override void OnTextChanged(EventArgs e)
    {
        Nachmessen();
        Invalidate();
        base.OnTextChanged(e);
    }

    private AccessibleRole Rolle()
    {
        if (reiter) return AccessibleRole.PageTab;
        return stil == KnopfStil.Link ? AccessibleRole.Link : AccessibleRole.PushButton;
    }

    // ----- Bedienung -------------------------------------------------------------------------

    protected override void OnMouseEnter(EventArgs e) { ueber = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { ueber = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnEnabledChanged(EventArgs e)
    {
        // A disabled button loses its hover look, since it gets no MouseLeave any more.
        if (!Enabled) ueber = false;
        Invalidate();
        base.OnEnabledChanged(e);
    }

    protected override bool IsInputKey(Keys k)
    {
        // Return and Space must count as input keys, otherwise the form uses them before
        // OnKeyDown.
        return k == Keys.Return || k == Keys.Space || base.IsInputKey(k);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
        {
            e.Handled = true;
            OnClick(EventArgs.Empty);
        }
        base.OnKeyDown(e);
    }

    // ----- Zeichnen --------------------------------------------------------------------------

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Zeichnen.Hintergrund(this, g);
        SmoothingMode alt = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int rand = Rand;
        Rectangle koerper = new Rectangle(rand, rand, Math.Max(1, Width - 2 * rand - 1), Math.Max(1, Height - 2 * rand - 1));
        Color farbe = ZeichneKoerper(g, koerper);
        // The focus frame shows only with keyboard use, so a mouse click leaves no frame.
        if (Focused && ShowFocusCues && Bedienart.Tastatur)
        {
            using (GraphicsPath p = Zeichnen.Rundung(new Rectangle(1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3)), Skala.Px(RundungPx) + 2))
            using (Pen stift = new Pen(Farben.AkzentHell, 2f))
            {
                g.DrawPath(stift, p);
            }
        }
        g.SmoothingMode = alt;
        ZeichneInhalt(g, farbe);
    }

    /// <summary>Draws frame or fill of the style and returns the colour for symbol and text.</summary>
    private Color ZeichneKoerper(Graphics g, Rectangle koerper)
    {
        bool frei = Enabled;
        switch (stil)
        {
            case KnopfStil.Haupt:
            case KnopfStil.Stopp:
            {
                Color grund = stil == KnopfStil.Haupt
                    ? (ueber ? Farben.AkzentHell : Farben.Akzent)
                    : (ueber ? Farben.Ueber(Color.White, 0.15, Farben.Fehler) : Farben.Fehler);
                using (GraphicsPath p = Zeichnen.Rundung(koerper, Skala.Px(RundungPx)))
                using (SolidBrush b = new SolidBrush(frei ? grund : Farben.GesperrtFlaeche))
                {
                    g.FillPath(b, p);
                }
                return frei ? Farben.AkzentText : Farben.GesperrtText;
            }
            case KnopfStil.Geist:
            {
                using (GraphicsPath p = Zeichnen.Rundung(koerper, Skala.Px(RundungPx)))
                {
                    if (!frei || ueber)
                    {
                        using (SolidBrush b = new SolidBrush(frei ? Farben.Hover : Farben.GesperrtFlaeche))
                            g.FillPath(b, p);
                    }
                    using (Pen stift = new Pen(!frei ? Farben.GesperrtRahmen : ueber ? Farben.RahmenGeistAktiv : Farben.RahmenGeist))
                        g.DrawPath(stift, p);
                }
                return frei ? Farben.Text : Farben.GesperrtText;
            }
            case KnopfStil.Link:
                if (!frei) return Farben.GesperrtText;
                if (ruhigerLink) return ueber ? Farben.Akzent : Farben.Gedaempft;
                return ueber ? Farben.AkzentHell : Farben.Akzent;
            default:
                if (!frei) return Farben.GesperrtText;
                // Unmarked tabs step back; the marked tab and plain text buttons stay bright.
                if (ueber) return Farben.Text;
                if (reiter) return markiert ? Farben.Text : Farben.Gedaempft;
                return Farben.Fliesstext;
        }
    }

    private void ZeichneInhalt(Graphics g, Color farbe)
    {
        Font f = Schrift;
        int x = InhaltLinks;
        int start = x;
        int oben = Zeichnen.TextOben(f, Height);
        if (zeichen != Symbol.Keins)
        {
            int s = Skala.Px(SymbolPx);
            Symbole.Zeichne(g, zeichen, new Rectangle(x, Zeichnen.SymbolOben(f, oben, s), s, s), farbe);
            x += s + Skala.Px(SymbolLuftPx);
        }
        TextRenderer.DrawText(g, Text, f, new Point(x, oben), farbe,
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        int textEnde = x + Zeichnen.Breite(Text, f);
        int grundlinie = oben + Zeichnen.Versalen(f)[1];
        bool linie = unterstrichen || (stil == KnopfStil.Link && ueber && Enabled);
        if (linie)
        {
            using (SolidBrush b = new SolidBrush(farbe))
                g.FillRectangle(b, x, grundlinie + Skala.Px(2), Math.Max(1, textEnde - x), Math.Max(1, Skala.Px(1)));
        }
        if (kuerzel.Length > 0)
        {
            // The shortcut stands on the same baseline as the text, in a smaller, quieter font.
            int kx = textEnde + Skala.Px(KuerzelLuftPx);
            int ky = grundlinie - Zeichnen.Versalen(kuerzelSchrift)[1];
            Color leise = stil == KnopfStil.Haupt || stil == KnopfStil.Stopp
                ? Farben.Ueber(farbe, 0.7, stil == KnopfStil.Haupt ? Farben.Akzent : Farben.Fehler)
                : Farben.Gedaempft;
            TextRenderer.DrawText(g, kuerzel, kuerzelSchrift, new Point(kx, ky), Enabled ? leise : Farben.GesperrtText,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }
        if (markiert)
        {
            // The accent bar spans the content, just below the text.
            int ende = start + InhaltBreite(Text, kuerzel);
            int dicke = Math.Max(2, Skala.Px(2));
            int y = Math.Min(Height - dicke, grundlinie + Skala.Px(6));
            using (SolidBrush b = new SolidBrush(Farben.Akzent))
                g.FillRectangle(b, start, y, Math.Max(1, ende - start), dicke);
        }
    }
}

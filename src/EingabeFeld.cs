using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// Ein Eingabefeld im Stil der Oberfläche: ein randloses Textfeld in einem gerundeten, dunklen
// Kasten. Enter meldet Eingabe, jede Änderung des Textes Geaendert. Der Fokus liegt im inneren
// Textfeld; das Feld selbst nimmt keinen.
public sealed class EingabeFeld : Control
{
    private const int InnenPx = 12;
    private const int RundungPx = 6;

    private readonly Feld feld = new Feld();
    private readonly Font schrift = Farben.Normal(11f);
    private bool gesperrt = false;
    private bool ueber = false;

    // Das Textfeld nimmt Enter selbst, auch wenn das Fenster einen Standardknopf hätte.
    private sealed class Feld : TextBox
    {
        protected override bool IsInputKey(Keys k)
        {
            return (k & Keys.KeyCode) == Keys.Return && (k & (Keys.Alt | Keys.Control)) == 0 || base.IsInputKey(k);
        }
    }

    public EingabeFeld()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        Cursor = Cursors.IBeam;
        feld.BorderStyle = BorderStyle.None;
        feld.Font = schrift;
        feld.BackColor = Farben.Dunkler;
        feld.ForeColor = Farben.Text;
        feld.TabStop = true;
        feld.TextChanged += delegate
        {
            EventHandler h = Geaendert;
            if (h != null) h(this, EventArgs.Empty);
        };
        feld.KeyDown += FeldTaste;
        // The page scrolls to the field when the inner box takes focus, so the field reports it as
        // its own.
        feld.GotFocus += delegate(object o, EventArgs e) { Invalidate(); OnGotFocus(e); };
        feld.LostFocus += delegate(object o, EventArgs e) { Invalidate(); OnLostFocus(e); };
        feld.MouseEnter += delegate { SetzeUeber(true); };
        feld.MouseLeave += delegate { SetzeUeber(ClientRectangle.Contains(PointToClient(Cursor.Position))); };
        Controls.Add(feld);
        Height = Hoehe;
    }

    /// <summary>Height every input field is laid out with.</summary>
    public static int Hoehe
    {
        get { return Math.Max(Skala.Px(40), Zeichnen.Zeilenabstand(Farben.Normal(11f)) + Skala.Px(14)); }
    }

    /// <summary>Raised when Enter is pressed in the field, unless it is locked.</summary>
    public event EventHandler Eingabe;

    /// <summary>Raised on every change of the text, typed or set.</summary>
    public event EventHandler Geaendert;

    public override string Text
    {
        get { return feld.Text; }
        set { feld.Text = value ?? ""; }
    }

    /// <summary>Name of the field for screen readers.</summary>
    public void Beschrifte(string name)
    {
        AccessibleName = name;
        feld.AccessibleName = name;
    }

    /// <summary>Puts the cursor into the field and selects its text, so typing replaces it.</summary>
    public void Fokus()
    {
        feld.Focus();
        feld.SelectAll();
    }

    public void Leere()
    {
        feld.Clear();
    }

    /// <summary>
    /// A locked field shows its text but takes no input, no Enter and no Tab stop.
    /// </summary>
    public bool Gesperrt
    {
        get { return gesperrt; }
        set
        {
            if (value == gesperrt) return;
            gesperrt = value;
            feld.ReadOnly = value;
            feld.TabStop = !value;
            feld.BackColor = Flaeche;
            feld.ForeColor = value ? Farben.GesperrtText : Farben.Text;
            Invalidate();
        }
    }

    /// <summary>Hides the typed characters, e.g. for a key.</summary>
    public bool Verdeckt
    {
        get { return feld.UseSystemPasswordChar; }
        set { feld.UseSystemPasswordChar = value; }
    }

    // Die Füllung muss deckend sein, weil das Textfeld keinen durchscheinenden Grund kennt.
    private Color Flaeche
    {
        get { return gesperrt ? Farben.Ueber(Color.White, Farben.GesperrtFlaeche.A / 255.0, Farben.Fenster) : Farben.Dunkler; }
    }

    private void FeldTaste(object sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Return || e.Alt || e.Control) return;
        // No beep from the single-line box and no line break.
        e.Handled = true;
        e.SuppressKeyPress = true;
        if (gesperrt) return;
        EventHandler h = Eingabe;
        if (h != null) h(this, EventArgs.Empty);
    }

    private void SetzeUeber(bool neu)
    {
        if (neu == ueber) return;
        ueber = neu;
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e) { SetzeUeber(true); base.OnMouseEnter(e); }

    protected override void OnMouseLeave(EventArgs e)
    {
        // Moving onto the inner box also leaves this control; that still counts as over it.
        SetzeUeber(ClientRectangle.Contains(PointToClient(Cursor.Position)));
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // A click on the margin around the box still puts the cursor into it.
        feld.Focus();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int innen = Skala.Px(InnenPx);
        feld.SetBounds(innen, Math.Max(0, (Height - feld.Height) / 2), Math.Max(1, Width - 2 * innen), feld.Height);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Zeichnen.Hintergrund(this, g);
        SmoothingMode alt = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle kasten = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
        Color rahmen = gesperrt ? Farben.GesperrtRahmen
            : feld.Focused ? Farben.Akzent
            : ueber ? Farben.RahmenGeistAktiv : Farben.RahmenGeist;
        using (GraphicsPath p = Zeichnen.Rundung(kasten, Skala.Px(RundungPx)))
        {
            using (SolidBrush b = new SolidBrush(Flaeche)) g.FillPath(b, p);
            using (Pen stift = new Pen(rahmen, feld.Focused ? 2f : 1f)) g.DrawPath(stift, p);
        }
        g.SmoothingMode = alt;
    }
}

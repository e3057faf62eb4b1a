using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Eine Merkmalszeile: Beschriftung links, Wert rechts. Der Wert wird auf eine
/// Zeile gekürzt und vollständig als Hinweis gezeigt; mit Umbrechen bricht er
/// stattdessen in der Wertspalte um.
/// </summary>
public sealed class WertZeile : Control
{
    /// <summary>
    /// The caption is drawn at the left edge; the value column starts at titelBreite, scaled to the
    /// current dpi.
    /// </summary>
    private readonly string titel;
    private readonly int titelBreite;            // in 96-dpi-Pixeln
    /// <summary>
    /// Height and wrapping are both measured with this font, so it must match the one used in
    /// OnPaint.
    /// </summary>
    private readonly Font schrift = Farben.Normal(11.5f);
    private string wert = "";

    public WertZeile(string titel, int titelBreitePx)
    {
        this.titel = titel;
        titelBreite = titelBreitePx;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = false;
        AccessibleRole = AccessibleRole.StaticText;
        // One line of text plus a small margin; HoeheFuer gives the taller height when the value
        // wraps.
        Height = Zeichnen.Zeilenabstand(schrift) + Skala.Px(6);
    }

    /// <summary>Wert bricht um (für Ordnerzeilen), sonst Kürzung mit Hinweis.</summary>
    public bool Umbrechen { get; set; }

    public void Setze(string neu)
    {
        neu = neu ?? "";
        // An unchanged value returns early, so repeated calls cause no repaint and no hint update.
        if (neu == wert)
        {
            return;
        }
        wert = neu;
        // Screen readers receive caption and value together, because only the value is painted as
        // text.
        AccessibleName = titel + ": " + wert;
        AktualisiereTipp();
        Invalidate();
    }

    private void AktualisiereTipp()
    {
        // A hint appears only when the single-line value is wider than the space left of it.
        // Wrapped rows show all their text, so they get an empty hint, which removes it.
        Tipp.Setze(this, !Umbrechen && Zeichnen.Breite(wert, schrift)
            > Math.Max(20, Width - Skala.Px(titelBreite)) ? wert : "");
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // The available width changes on resize, so whether the value is cut must be checked
        // again.
        AktualisiereTipp();      // Umbruch oder Kürzung hängt von der Breite ab
    }

    /// <summary>Wertzeilen bei der gegebenen Breite.</summary>
    private List<string> WertZeilen(int breite)
    {
        // Leaves at least 40 px for the value even when the caption column takes up the whole
        // width.
        int platz = Math.Max(40, breite - Skala.Px(titelBreite));
        // Wraps a little short of the column, by 8 px or a twentieth of it. For a 400 px column
        // that is 20 px, which gives a 380 px wrap width.
        return Zeichnen.Umbrechen(wert, schrift, platz - Math.Max(Skala.Px(8), platz / 20));
    }

    /// <summary>Wirklich nötige Höhe für den Inhalt — der Ordnerblock wächst.</summary>
    public int HoeheFuer(int breite)
    {
        // An empty value still takes one row, so the row never collapses to its margin alone.
        int zeilen = Umbrechen ? Math.Max(1, WertZeilen(breite).Count) : 1;
        return zeilen * Zeichnen.Zeilenabstand(schrift) + Skala.Px(6);
    }

    /// <summary>
    /// Der anzuzeigende Wert: ein Pfad kürzt in der Mitte, sodass Anfang und Ende
    /// sichtbar bleiben, der übrige Text am Wort.
    /// </summary>
    private string Gezeigt(int breite)
    {
        // Any slash or backslash marks a path. A path is cut in the middle so its drive and file
        // name stay visible.
        bool pfad = wert.IndexOf('\\') >= 0 || wert.IndexOf('/') >= 0;
        return pfad ? Zeichnen.KuerzeMitte(wert, schrift, breite)
            : Zeichnen.KuerzeWort(wert, schrift, breite);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Zeichnen.Hintergrund(this, g);
        TextRenderer.DrawText(g, titel, schrift, new Point(0, 0), Farben.Gedaempft,
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        int spalte = Skala.Px(titelBreite);
        if (Umbrechen)
        {
            // Uses the same width as HoeheFuer, so the painted rows match the height the parent
            // reserved.
            Zeichnen.Block(g, WertZeilen(Width), schrift, spalte, 0, Farben.Fliesstext);
            return;
        }
        // The 20 px minimum matches AktualisiereTipp, so the hint and the cut text agree on when
        // the value is cut.
        TextRenderer.DrawText(g, Gezeigt(Math.Max(20, Width - spalte)), schrift,
            new Point(spalte, 0), Farben.Fliesstext,
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    }
}

/// <summary>
/// Statuszeile: ein fetter, farbiger Kopf und danach der übrige Text, der bei
/// Platzmangel am Wort gekürzt und vollständig als Hinweis gezeigt wird.
/// </summary>
public sealed class ZustandsZeile : Control
{
    private readonly Font kopfSchrift = Farben.Fett(11.5f);
    private readonly Font restSchrift = Farben.Normal(11.5f);
    private string kopf = "";
    private string rest = "";
    private Color kopfFarbe = Farben.Warnung;

    public ZustandsZeile()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = false;
        AccessibleRole = AccessibleRole.StaticText;
        // Statuszeile has only a 2 px margin, compared with 6 px for WertZeile, so it stays more
        // compact.
        Height = Zeichnen.Zeilenabstand(restSchrift) + Skala.Px(2);
    }

    /// <summary>Der Hinweiskopf, wie er geschrieben steht — unabhängig vom Platz.</summary>
    public string Kopf { get { return kopf; } }

    public void Setze(string neuerKopf, Color farbe, string neuerRest)
    {
        neuerKopf = neuerKopf ?? "";
        neuerRest = neuerRest ?? "";
        // The color is compared too, so a change of severity with the same text still repaints.
        if (neuerKopf == kopf && neuerRest == rest && farbe == kopfFarbe)
        {
            return;
        }
        kopf = neuerKopf;
        rest = neuerRest;
        kopfFarbe = farbe;
        // Accessibility gets the full text with separator, even when the painted rest is cut.
        AccessibleName = Voll();
        Invalidate();
        // Must run after the fields are set, because the hint compares the new rest with its cut
        // version.
        StelleTippEin();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        StelleTippEin();         // bei jeder Breite: gekürzt → Text am Mauszeiger
    }

    private int KopfBreite
    {
        // The 10 px gap follows the head only when there is one; with no head the rest starts at
        // the left edge.
        get { return kopf.Length > 0 ? Zeichnen.Breite(kopf, kopfSchrift) + Skala.Px(10) : 0; }
    }

    /// <summary>Was vom Rest in die verbleibende Breite passt, am Wort gekürzt.</summary>
    private string GezeigterRest
    {
        get { return Zeichnen.KuerzeWort(rest, restSchrift, Math.Max(20, Width - KopfBreite)); }
    }

    private void StelleTippEin()
    {
        // The hint shows the whole line, head included, only when the rest was actually cut.
        Tipp.Setze(this, GezeigterRest != rest ? Voll() : "");
    }

    private string Voll()
    {
        // The dot separator is used only when both parts are present, so there is never a dangling
        // separator.
        return kopf.Length > 0 && rest.Length > 0 ? kopf + " · " + rest : kopf + rest;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Zeichnen.Hintergrund(this, g);
        if (kopf.Length > 0)
        {
            TextRenderer.DrawText(g, kopf, kopfSchrift, new Point(0, 0), kopfFarbe,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }
        TextRenderer.DrawText(g, GezeigterRest, restSchrift,
            new Point(KopfBreite, 0), Farben.Gedaempft,
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    }
}


/// <summary>
/// Gemeinsamer, selbst gezeichneter Hinweis (ToolTip) mit dunklem Hintergrund,
/// Rahmen und umbrochenem Text.
/// </summary>
public static class Tipp
{
    const int MaxBreite = 460;
    /// <summary>
    /// One ToolTip is shared by all controls and created on first use. Aufraeumen releases it.
    /// </summary>
    static System.Windows.Forms.ToolTip tip = null;
    static readonly Font Schrift = Farben.Normal(9f);

    static ToolTip Holen()
    {
        if (tip != null)
        {
            return tip;
        }
        tip = new ToolTip();
        // Owner drawing takes over both size and painting, so the Popup and Draw handlers below
        // are required.
        tip.OwnerDraw = true;        // der Rahmen nach der Vorgabe, nicht der System-Gelbrahmen
        tip.InitialDelay = 400;
        tip.ReshowDelay = 200;
        tip.AutoPopDelay = 20000;
        tip.Popup += delegate(object s, PopupEventArgs e)
        {
            string text = tip.GetToolTip(e.AssociatedControl);
            // The size must use the same wrapping as the Draw handler, or the text would be
            // clipped or padded.
            e.ToolTipSize = Mass(text);
        };
        tip.Draw += delegate(object s, DrawToolTipEventArgs e)
        {
            Graphics g = e.Graphics;
            using (var hintergrund = new SolidBrush(Farben.Dunkler))
            {
                g.FillRectangle(hintergrund, e.Bounds);
            }
            using (var rand = new Pen(Farben.RahmenGeist))
            {
                g.DrawRectangle(rand, 0, 0, e.Bounds.Width - 1, e.Bounds.Height - 1);
            }
            // Derselbe Umbruch wie bei der Größenbestimmung.
            List<string> zeilen = Zeichnen.Umbrechen(e.ToolTipText, Schrift,
                Skala.Px(MaxBreite));
            // Text starts 10 px from the left to match the padding added in Mass, and is centered
            // vertically by BlockOben.
            Zeichnen.Block(g, zeilen, Schrift, Skala.Px(10),
                Zeichnen.BlockOben(Schrift, zeilen.Count, e.Bounds.Height - 1),
                Farben.Text);
        };
        return tip;
    }

    /// <summary>Die Größe folgt der geschriebenen Höhe, nicht der Schriftgröße.</summary>
    private static Size Mass(string text)
    {
        List<string> zeilen = Zeichnen.Umbrechen(text, Schrift, Skala.Px(MaxBreite));
        int breite = 0;
        foreach (string zeile in zeilen)
        {
            breite = Math.Max(breite, Zeichnen.Breite(zeile, Schrift));
        }
        // The first line's height is the ink height from Versalen, not the full line spacing. Each
        // later line adds one line spacing, and there are 10 px of padding top and bottom.
        int[] grenzen = Zeichnen.Versalen(Schrift);
        return new Size(
            breite + 2 * Skala.Px(10),
            (grenzen[1] - grenzen[0]) + (zeilen.Count - 1) * Zeichnen.Zeilenabstand(Schrift)
                + 2 * Skala.Px(10));
    }

    public static void Setze(Control c, string text)
    {
        // Passing null clears the hint in the same way as an empty string.
        Holen().SetToolTip(c, text ?? "");
    }

    /// <summary>
    /// Zeigt den Hinweis unabhängig vom Mauszeiger unterhalb des gegebenen Orts;
    /// ein leerer Text verbirgt ihn.
    /// </summary>
    public static void Zeige(Control c, string text, Point ort)
    {
        ToolTip t = Holen();
        if (string.IsNullOrEmpty(text))
        {
            t.Hide(c);
            return;
        }
        // The hint is placed 20 px below the point so it does not cover that point. It stays for
        // 20 s, the same as AutoPopDelay.
        t.Show(text, c, ort.X, ort.Y + Skala.Px(20), 20000);
    }

    public static void Aufraeumen()
    {
        if (tip != null)
        {
            tip.Dispose();
            // Resetting to null lets Holen build a fresh ToolTip if one is needed again later.
            tip = null;
        }
    }
}

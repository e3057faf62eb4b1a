/*
 * Draws the left navigation strip, with the logo on top and seven entries. Choosing an entry
 * raises SeiteGewaehlt with the page whose enum value equals the entry's index. Five entries are
 * stacked below the logo, and Info and Einstellungen sit at the bottom.
 */
using System.Drawing;
using System.Windows.Forms;
using System;

public sealed class Seitenleiste : Control {
    public const int BreitePx = 232;

    readonly Bitmap logo;
    /// <summary>
    /// Indexed by the Seite value, so namen and symbole below must follow the order of the Seite
    /// enum.
    /// </summary>
    readonly NavEintrag[] eintraege = new NavEintrag[7];

    public Seitenleiste(Bitmap logo) {
        this.logo = logo;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Farben.Dunkler;
        Dock = DockStyle.Left;
        Width = Skala.Px(BreitePx);
        AccessibleRole = AccessibleRole.Grouping;
        AccessibleName = "Navigation";
        string[] namen = { "Start", "Aufnahme", "Mitschnitte", "Protokoll", "Info", "Einstellungen", "Live-Protokoll" };
        Symbol[] symbole = { Symbol.Start, Symbol.Aufnahme, Symbol.Mitschnitte, Symbol.Protokoll, Symbol.Info, Symbol.Regler, Symbol.Bus };
        for (int i = 0; i < eintraege.Length; i++) {
            // Declared inside the loop so that each click handler captures its own page.
            Seite ziel = (Seite)i;
            eintraege[i] = new NavEintrag(ziel, namen[i], symbole[i]);
            eintraege[i].Click += delegate { if (SeiteGewaehlt != null) SeiteGewaehlt(ziel); };
            // Swaps indices 4 to 6 so that tabbing follows the visible order: Live-Protokoll, then
            // Einstellungen, then Info.
            eintraege[i].TabIndex = i == 4 ? 6 : i == 5 ? 5 : i == 6 ? 4 : i;
            Controls.Add(eintraege[i]);
        }
        Setze(Seite.Start, false);
    }

    public event Action<Seite> SeiteGewaehlt;

    public NavEintrag Eintrag(Seite s) { return eintraege[(int)s]; }

    public void Setze(Seite aktiv, bool nimmtAuf) {
        // Only the Aufnahme entry can show the recording state.
        for (int i = 0; i < eintraege.Length; i++) eintraege[i].Setze(i == (int)aktiv, i == (int)Seite.Aufnahme && nimmtAuf);
    }

    int LogoHoehe { get { return Skala.Px(56); } }

    protected override void OnLayout(LayoutEventArgs e) {
        base.OnLayout(e);
        // Layout can run while the constructor is still adding entries. Nothing is placed until
        // the last entry exists.
        if (eintraege == null || eintraege[eintraege.Length - 1] == null) return;
        int innen = Skala.Px(18);
        int breite = Width - 2 * innen - 1;
        // If Skala.Px returns its argument unchanged, the entries start at y=124 and step by 48:
        // 124, 172, 220, 268 and 316.
        int y = Skala.Px(28) + LogoHoehe + Skala.Px(40);
        foreach (Seite s in new Seite[] { Seite.Start, Seite.Aufnahme, Seite.Mitschnitte, Seite.Protokoll, Seite.LiveProtokoll }) {
            eintraege[(int)s].SetBounds(innen, y, breite, eintraege[(int)s].Height);
            y += Skala.Px(48);
        }
        NavEintrag info = eintraege[(int)Seite.Info];
        NavEintrag einst = eintraege[(int)Seite.Einstellungen];
        // Info is kept 28 scaled pixels above the bottom edge, and Einstellungen sits 4 pixels
        // above Info.
        info.SetBounds(innen, Height - Skala.Px(28) - info.Height, breite, info.Height);
        einst.SetBounds(innen, info.Top - Skala.Px(4) - einst.Height, breite, einst.Height);
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.Clear(Farben.Dunkler);
        if (logo != null) {
            int innen = Skala.Px(28);
            // The logo is scaled to the logo height and capped at the available width. Its height
            // is then derived from that width, which keeps the aspect ratio. A 200×100 logo
            // becomes 112×56 at 100 % scale.
            int breite = Math.Min(Width - 2 * innen, (int)Math.Round((double)LogoHoehe * logo.Width / logo.Height));
            Rectangle r = new Rectangle(innen, Skala.Px(28), breite, (int)Math.Round((double)breite * logo.Height / logo.Width));
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(logo, r);
        }
        Zeichnen.Linie(g, Width - 1, 0, Width - 1, Height);
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

// Die eigene Rückfrage des Programms: ein kleines, randloses Fenster in den Farben der
// Oberfläche mit Stufenzeichen, Titel, Text und einer Reihe flacher Knöpfe. Auf Wunsch liegt
// solange ein abgedunkeltes Abbild über dem Besitzerfenster.
public static class Dialog
{
    /// <summary>
    /// Asks a yes/no question. True only when the ja button is chosen; the nein button, Escape
    /// and closing the window give false.
    /// </summary>
    public static bool Zeige(IWin32Window besitzer, Stufe stufe, string titel, string text,
        string ja, string nein, bool schleier)
    {
        // The safe answer stands left, the main button right of it.
        return Waehle(besitzer, stufe, titel, text, new[] { nein, ja }, 1, 0, schleier) == 1;
    }

    /// <summary>
    /// Offers the buttons in the given order and returns the index of the chosen one. haupt is
    /// drawn as the main button and has the focus; abbruch is the answer for Escape and for
    /// closing the window.
    /// </summary>
    public static int Waehle(IWin32Window besitzer, Stufe stufe, string titel, string text,
        string[] knoepfe, int haupt, int abbruch, bool schleier)
    {
        int wahl = abbruch;
        using (Rueckfrage f = new Rueckfrage(stufe, titel, text))
        {
            for (int i = 0; i < knoepfe.Length; i++)
            {
                int nummer = i;
                KnopfFlach k = new KnopfFlach();
                k.Text = knoepfe[i];
                k.Stil = i == haupt ? KnopfStil.Haupt : KnopfStil.Geist;
                k.Size = k.GetPreferredSize(Size.Empty);
                k.DialogResult = i == abbruch ? DialogResult.Cancel : DialogResult.OK;
                k.Click += delegate { wahl = nummer; };
                f.Knoepfe.Add(k);
            }
            if (abbruch >= 0 && abbruch < knoepfe.Length) f.CancelButton = f.Knoepfe[abbruch];
            if (haupt >= 0 && haupt < knoepfe.Length) f.Start = f.Knoepfe[haupt];
            f.Lege();
            Schleier decke = schleier ? Schleier.Lege(besitzer) : null;
            try
            {
                if (besitzer == null) f.StartPosition = FormStartPosition.CenterScreen;
                f.ShowDialog(besitzer);
            }
            finally
            {
                // Lege only returns a veil for a visible Form, so the cast holds whenever there is one.
                if (decke != null) decke.Entferne((Form)besitzer);
            }
        }
        return wahl;
    }

    private sealed class Rueckfrage : Form
    {
        private const int RandPx = 28;
        private const int SymbolPx = 22;
        private const int BreitePx = 500;

        public readonly List<KnopfFlach> Knoepfe = new List<KnopfFlach>();
        public KnopfFlach Start;

        private readonly Stufe stufe;
        private readonly string text;
        private readonly Font titelSchrift = Farben.Fett(14f);
        private readonly Font textSchrift = Farben.Normal(11f);
        private List<string> titelZeilen = new List<string>();
        private List<string> textZeilen = new List<string>();
        private int textOben;

        public Rueckfrage(Stufe stufe, string titel, string text)
        {
            this.stufe = stufe;
            this.text = text ?? "";
            Text = titel ?? "";
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;
            BackColor = Farben.Fenster;
            ForeColor = Farben.Text;
            Font = textSchrift;
            AccessibleRole = AccessibleRole.Dialog;
            AccessibleDescription = this.text;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        }

        /// <summary>Measures text and buttons and places them; sets the window size.</summary>
        public void Lege()
        {
            int rand = Skala.Px(RandPx);
            int abstand = Skala.Px(10);
            int reihe = 0, hoehe = 0;
            foreach (KnopfFlach k in Knoepfe)
            {
                reihe += k.Width + abstand;
                hoehe = Math.Max(hoehe, k.Height);
            }
            reihe = Math.Max(0, reihe - abstand);
            // The button row may make the window wider, but the text keeps a readable width.
            int breite = Math.Max(Skala.Px(BreitePx), reihe + 2 * rand);
            int innen = breite - 2 * rand;
            int symbol = Skala.Px(SymbolPx);
            int titelLinks = symbol + Skala.Px(12);
            titelZeilen = Zeichnen.Umbrechen(Text, titelSchrift, innen - titelLinks);
            textZeilen = new List<string>();
            foreach (string absatz in text.Replace("\r\n", "\n").Split('\n'))
            {
                // An empty paragraph stays as an empty line between the others.
                if (absatz.Trim().Length == 0) textZeilen.Add("");
                else textZeilen.AddRange(Zeichnen.Umbrechen(absatz, textSchrift, innen));
            }
            int y = rand + Math.Max(1, titelZeilen.Count) * Zeichnen.Zeilenabstand(titelSchrift) + Skala.Px(14);
            textOben = y;
            y += textZeilen.Count * Zeichnen.Zeilenabstand(textSchrift) + Skala.Px(24);
            // The buttons stand right-aligned; their invisible 3 px margin is taken back at the edge.
            int x = breite - rand + Skala.Px(3);
            for (int i = Knoepfe.Count - 1; i >= 0; i--)
            {
                KnopfFlach k = Knoepfe[i];
                x -= k.Width;
                k.Location = new Point(x, y + (hoehe - k.Height) / 2);
                k.TabIndex = i;
                x -= abstand;
            }
            Controls.AddRange(Knoepfe.ToArray());
            ClientSize = new Size(breite, y + hoehe + Skala.Px(20));
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (Start != null)
            {
                Start.Select();
                Start.Focus();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Farben.Fenster);
            using (Pen stift = new Pen(Farben.RahmenGeist))
                g.DrawRectangle(stift, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            int rand = Skala.Px(RandPx);
            int symbol = Skala.Px(SymbolPx);
            Color farbe = stufe == Stufe.Info ? Farben.Akzent : Farben.Stufenfarbe(stufe);
            Symbole.Zeichne(g, Farben.Stufensymbol(stufe),
                new Rectangle(rand, Zeichnen.SymbolOben(titelSchrift, rand, symbol), symbol, symbol), farbe);
            Zeichnen.Block(g, titelZeilen, titelSchrift, rand + symbol + Skala.Px(12), rand, Farben.Text);
            Zeichnen.Block(g, textZeilen, textSchrift, rand, textOben, Farben.Fliesstext);
        }
    }
}

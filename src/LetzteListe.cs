/*
 * Draws a custom-painted list of the three most recent recordings, each with name and size, or a
 * single hint row when there are none. Setze accepts the full list plus an error text, keeps the
 * first three and repaints only when something visible changed. OnPaint draws a header and then
 * either the rows or the hint. Spalte holds the settings of one table column.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>Die letzten drei Mitschnitte, je mit Name und Größe,
/// oder ein Hinweis, wenn noch keiner da ist oder der Ordner nicht lesbar ist.</summary>
public sealed class LetzteListe : Control
{
    /// <summary>
    /// Also fixes the control height: header plus three rows.
    /// </summary>
    public const int Zeilen = 3;
    private readonly Font titelSchrift = Farben.Normal(10.5f);
    private readonly Font schrift = Farben.Normal(10.5f);
    private List<MitschnittZeile> eintraege = new List<MitschnittZeile>();
    private string fehler = null;

    public LetzteListe()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = false;
        AccessibleRole = AccessibleRole.List;
        AccessibleName = "Letzte Mitschnitte";
        Height = KopfHoehe + Zeilen * ZeileHoehe;
    }

    public static int KopfHoehe { get { return Skala.Px(40); } }
    public static int ZeileHoehe { get { return Skala.Px(42); } }

    public void Setze(List<MitschnittZeile> alle, string neuerFehler)
    {
        // alle must not be null; with 5 entries the first 3 are kept, with 2 both are kept.
        List<MitschnittZeile> neu = alle.GetRange(0, Math.Min(Zeilen, alle.Count));
        // Entries are compared by name and byte count in order; if nothing changed, no repaint
        // happens.
        bool gleich = neuerFehler == fehler && neu.Count == eintraege.Count;
        for (int i = 0; gleich && i < neu.Count; i++)
            gleich = neu[i].Name == eintraege[i].Name && neu[i].Bytes == eintraege[i].Bytes;
        if (gleich) return;
        eintraege = neu;
        fehler = neuerFehler;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Zeichnen.Hintergrund(this, g);
        Zeichnen.TextMitte(g, "Letzte Mitschnitte", titelSchrift, 0, KopfHoehe, Farben.Gedaempft);

        int zeile = ZeileHoehe;
        int icon = Skala.Px(18);
        int textoben = Zeichnen.TextOben(schrift, zeile - 1);
        // With no entries, the first row shows either the folder error, preferred in warning
        // colours, or the empty-list note.
        if (eintraege.Count == 0)
        {
            string text = fehler != null ? "Ordner nicht lesbar: " + fehler
                : "Noch keine Mitschnitte. Nach der ersten Aufnahme erscheinen sie hier.";
            Zeichnen.Linie(g, 0, KopfHoehe, Width, KopfHoehe);
            Color farbe = fehler != null ? Farben.FehlerText : Farben.Gedaempft;
            Symbole.Zeichne(g, fehler != null ? Symbol.Warnung : Symbol.Datei,
                new Rectangle(Skala.Px(2), KopfHoehe + 1 + (zeile - 1 - icon) / 2, icon, icon), farbe);
            int links = icon + Skala.Px(18);
            TextRenderer.DrawText(g, Zeichnen.Kuerze(text, schrift, Width - links), schrift,
                new Point(links, KopfHoehe + 1 + textoben), farbe,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            return;
        }

        for (int i = 0; i < eintraege.Count; i++)
        {
            // Row i starts at KopfHoehe + i·ZeileHoehe and has a separator line above it.
            int y = KopfHoehe + i * zeile;
            Zeichnen.Linie(g, 0, y, Width, y);
            Symbole.Zeichne(g, Symbol.Datei, new Rectangle(Skala.Px(2), y + 1 + (zeile - 1 - icon) / 2, icon, icon), Farben.Gedaempft);
            string groesse = Anzeige.Groesse(eintraege[i].Bytes);
            int breite = Zeichnen.Breite(groesse, schrift);
            int oben = y + 1 + textoben;
            // The size is right-aligned, and the name is shortened to leave room for the size plus
            // a gap.
            TextRenderer.DrawText(g, groesse, schrift,
                new Point(Width - breite, oben), Farben.Gedaempft,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            int links = icon + Skala.Px(18);
            TextRenderer.DrawText(g, Zeichnen.Kuerze(eintraege[i].Name, schrift,
                Width - links - breite - Skala.Px(20)), schrift, new Point(links, oben), Farben.Text,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }
    }
}
/// <summary>Eine Spalte der Fehlertabelle.</summary>
public sealed class Spalte
{
    public string Titel;
    public int Breite;
    public bool Rechts;
    public string Tipp;
    public string Muster;
    public bool Waechst;

    /// <summary>
    /// Tipp stays null; Muster and Waechst are set by no constructor and keep null and false.
    /// </summary>
    public Spalte(string titel, int breite, bool rechts) : this(titel, breite, rechts, null) { }

    public Spalte(string titel, int breite, bool rechts, string tipp)
    {
        Titel = titel;
        Breite = breite;
        Rechts = rechts;
        Tipp = tipp;
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

// Eine Hinweiszeile: das Zeichen der Stufe und die Meldung in ihrer Farbe, auf eine feste Zahl
// von Zeilen umbrochen. Zeilenumbrüche in der Meldung bleiben erhalten; was nicht hineinpasst,
// wird am Wort gekürzt und ganz als Tipp gezeigt. Ohne Meldung steht dort der Ruhetext.
public sealed class HinweisZeile : Control
{
    private const int SymbolPx = 16;
    private const int SymbolLuftPx = 8;

    private readonly int zeilen;
    private readonly Font schrift = Farben.Normal(10.5f);
    private Stufe stufe = Stufe.Info;
    private string meldung = "";
    private string ruhe = "";
    private string festerName = null;

    public HinweisZeile(int zeilen)
    {
        this.zeilen = Math.Max(1, zeilen);
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = false;
        AccessibleRole = AccessibleRole.StaticText;
        Height = VolleHoehe;
    }

    /// <summary>Raised when the shown message changes, including when it is emptied.</summary>
    public event EventHandler Geaendert;

    /// <summary>The current message, "" when there is none (the resting text does not count).</summary>
    public string Meldung { get { return meldung; } }

    /// <summary>
    /// Height for all of its lines. It stays the same when a layout squeezes the control to 0, so
    /// the layout can ask for it again.
    /// </summary>
    public int VolleHoehe
    {
        get { return zeilen * Zeichnen.Zeilenabstand(schrift) + Skala.Px(4); }
    }

    /// <summary>Shows a message at the given level; an empty text empties the line.</summary>
    public void Setze(Stufe neueStufe, string text)
    {
        text = text ?? "";
        // The same message again does nothing, so a caller may set it on every tick. With no text
        // the level does not matter, since nothing of it is shown.
        if (text == meldung && (text.Length == 0 || neueStufe == stufe)) return;
        stufe = neueStufe;
        meldung = text;
        Neu();
    }

    /// <summary>Removes the message; the resting text shows again, if there is one.</summary>
    public void Leere()
    {
        if (meldung.Length == 0) return;
        meldung = "";
        Neu();
    }

    /// <summary>Text shown, muted and without symbol, whenever there is no message.</summary>
    public void SetzeRuhe(string text)
    {
        text = text ?? "";
        if (text == ruhe) return;
        ruhe = text;
        if (meldung.Length > 0) return;
        Beschreibe();
        StelleTippEin();
        Invalidate();
    }

    /// <summary>
    /// Gives the line a fixed accessible name; the message is then read as its description
    /// instead of replacing the name.
    /// </summary>
    public void FesterName(string name)
    {
        festerName = name;
        Beschreibe();
    }

    private void Neu()
    {
        Beschreibe();
        StelleTippEin();
        Invalidate();
        EventHandler h = Geaendert;
        if (h != null) h(this, EventArgs.Empty);
    }

    private string Gezeigt { get { return meldung.Length > 0 ? meldung : ruhe; } }

    private static List<string> Absaetze(string text)
    {
        List<string> teile = new List<string>();
        foreach (string teil in text.Replace("\r\n", "\n").Split('\n'))
        {
            // Empty paragraphs would only cost one of the few lines.
            if (teil.Trim().Length > 0) teile.Add(teil.Trim());
        }
        return teile;
    }

    private void Beschreibe()
    {
        string text = Meldetext.Flach(Gezeigt);
        if (festerName != null)
        {
            AccessibleName = festerName;
            AccessibleDescription = text;
        }
        else
        {
            AccessibleName = text;
        }
    }

    private int TextLinks
    {
        get { return meldung.Length > 0 ? Skala.Px(SymbolPx) + Skala.Px(SymbolLuftPx) : 0; }
    }

    private int TextBreite
    {
        get { return Math.Max(Skala.Px(20), Width - TextLinks); }
    }

    /// <summary>
    /// The lines to draw at the given width, at most as many as the line has; gekuerzt tells
    /// whether text had to be left out.
    /// </summary>
    private List<string> Zeilen(string text, int breite, int hoechstens, out bool gekuerzt)
    {
        List<string> absaetze = Absaetze(text);
        gekuerzt = false;
        if (hoechstens == 1)
        {
            // On one line the paragraphs follow each other.
            string flach = string.Join(" ", absaetze);
            string kurz = Zeichnen.KuerzeWort(flach, schrift, breite);
            gekuerzt = kurz != flach;
            return new List<string> { kurz };
        }
        List<string> alle = new List<string>();
        foreach (string absatz in absaetze) alle.AddRange(Zeichnen.Umbrechen(absatz, schrift, breite));
        if (alle.Count <= hoechstens) return alle;
        // The last line takes everything that is left and is cut at a word.
        string rest = string.Join(" ", alle.GetRange(hoechstens - 1, alle.Count - hoechstens + 1));
        List<string> gezeigt = alle.GetRange(0, hoechstens - 1);
        string letzte = Zeichnen.KuerzeWort(rest, schrift, breite);
        gekuerzt = letzte != rest;
        gezeigt.Add(letzte);
        return gezeigt;
    }

    private void StelleTippEin()
    {
        bool gekuerzt;
        int hoechstens = meldung.Length > 0 ? zeilen : 1;
        Zeilen(Gezeigt, TextBreite, hoechstens, out gekuerzt);
        Tipp.Setze(this, gekuerzt ? Meldetext.Flach(Gezeigt) : "");
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Whether the text is cut depends on the width.
        StelleTippEin();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Zeichnen.Hintergrund(this, g);
        int oben = Skala.Px(2);
        bool gekuerzt;
        if (meldung.Length == 0)
        {
            if (ruhe.Length == 0) return;
            Zeichnen.Block(g, Zeilen(ruhe, TextBreite, 1, out gekuerzt), schrift, 0, oben, Farben.Gedaempft);
            return;
        }
        Color farbe = Farben.Stufenfarbe(stufe);
        int s = Skala.Px(SymbolPx);
        Symbole.Zeichne(g, Farben.Stufensymbol(stufe), new Rectangle(0, Zeichnen.SymbolOben(schrift, oben, s), s, s), farbe);
        // Information is written in the body colour; only the symbol carries the level colour.
        Zeichnen.Block(g, Zeilen(meldung, TextBreite, zeilen, out gekuerzt), schrift, TextLinks, oben,
            stufe == Stufe.Info ? Farben.Fliesstext : farbe);
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Flache Liste mit Kopfzeile und gleich hohen Zeilen, eigenem Rollbalken,
/// Auswahl als Akzentstreifen und Zeilentrennlinien, ohne Zellenrahmen. Die
/// Höhe des Listenbereichs ist ein Vielfaches der Zeilenhöhe, die letzte
/// sichtbare Zeile passt daher ganz ins Fenster.
///
/// Die Liste kennt ihre Daten nicht. Sie fragt je Zeile die Zellentexte bei
/// einer Quelle nach, die per Delegat hineingegeben wird. Spaltenköpfe zeigen
/// ihren Tipp, gekürzte Zellen ihren vollständigen Text.
/// </summary>
public sealed class ListeFlach : Control, IRollbar, IHintergrund
{
    private const int RandPx = 16, Luft = 20;
    private readonly Spalte[] spalten;
    private readonly Font zeilenSchrift;
    private ZeilenQuelle quelle;
    private readonly RollBalken balken = new RollBalken();
    private readonly Font kopfSchrift = Farben.Fett(10f);

    private int anzahl = 0, auswahl = -1;
    private string leerText = "";
    private Stufe leerStufe = Stufe.Info;
    private string tippText = "";

    public ListeFlach(Spalte[] spalten, Font zeilenSchrift)
    {
        this.spalten = spalten;
        this.zeilenSchrift = zeilenSchrift;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer, true);
        ForeColor = Farben.Fliesstext;
        TabStop = true;
        AccessibleRole = AccessibleRole.List;
        balken.Gescrollt += delegate { Invalidate(); };
        Controls.Add(balken);
    }

    /// <summary>Ist die Liste leer, erscheinen links ausgerichtet das Symbol der Stufe und der Text.</summary>
    public void SetzeLeer(Stufe stufe, string text)
    {
        if (stufe == leerStufe && text == leerText) return;
        leerStufe = stufe;
        leerText = text ?? "";
        Invalidate();
    }

    public event EventHandler AuswahlGeaendert;

    public int Anzahl { get { return anzahl; } }
    public int Auswahl { get { return auswahl; } }
    public int ScrollWert { get { return balken.Wert; } set { balken.Wert = value; } }
    public RollBalken Balken { get { return balken; } }

    /// <summary>Zeilenhöhe: mindestens 32 Pixel, sonst Zeilenabstand der Schrift plus Luft.</summary>
    private int ZeilenHoehe { get { return Math.Max(Skala.Px(32), Zeichnen.Zeilenabstand(zeilenSchrift) + Skala.Px(10)); } }
    private int KopfHoehe { get { return Skala.Px(44); } }

    /// <summary>Die Höhe des Bereichs unter der Kopfzeile, ein Vielfaches der
    /// Zeilenhöhe: die letzte Zeile passt immer ganz ins Fenster.</summary>
    private int ListenHoehe
    {
        get
        {
            int rest = Math.Max(0, Height - KopfHoehe - 2), z = ZeilenHoehe;
            // When at least one row fits, the area is rounded down to whole rows, e.g. rest 150
            // and row height 32 give 128 (four rows); below one row the raw rest is used.
            return rest >= z ? (rest / z) * z : rest;
        }
    }

    private int LinienEnde { get { return Width - RollBalken.BalkenBreite - 4; } }

    /// <summary>Höhe, die für die Kopfzeile und n Zeilen gebraucht würde.</summary>
    public int HoeheFuerZeilen(int n)
    {
        return KopfHoehe + 2 + Math.Max(1, n) * ZeilenHoehe;
    }

    /// <summary>Anbindung der Quelle der Zellentexte.</summary>
    public void Quelle(ZeilenQuelle q) { quelle = q; Invalidate(); }

    public void Setze(int neueAnzahl, int neueAuswahl)
    {
        anzahl = Math.Max(0, neueAnzahl);
        auswahl = (neueAuswahl >= 0 && neueAuswahl < anzahl) ? neueAuswahl : -1;
        // The scroll bar range is the total height of all rows against the visible area, so it
        // must be reset whenever the count changes.
        balken.Setze(anzahl * ZeilenHoehe, ListenHoehe);
        Invalidate();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // OnLayout can run from the base constructor before the field initialiser has assigned the
        // scroll bar, so a null check is needed here.
        if (balken == null) return;
        int bb = RollBalken.BalkenBreite;
        balken.SetBounds(Width - bb - 2, KopfHoehe + 1, bb, Math.Max(1, ListenHoehe));
        // The visible height depends on Height, so after a resize the range has to be recomputed,
        // not only the position of the bar.
        balken.Setze(anzahl * ZeilenHoehe, ListenHoehe);
        Invalidate();
    }

    public void Rad(int delta) { balken.Rad(delta); }

    protected override void OnMouseWheel(MouseEventArgs e) { balken.Rad(e.Delta); }

    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override bool IsInputKey(Keys k)
    {
        switch (k & Keys.KeyCode)
        {
            case Keys.Up: case Keys.Down: case Keys.PageUp: case Keys.PageDown:
            case Keys.Home: case Keys.End:
                return true;
        }
        return base.IsInputKey(k);
    }

    private void WaehleAus(int i)
    {
        if (anzahl == 0) return;
        // Out-of-range indexes from paging or End are clamped to the first or last row instead of
        // being rejected.
        i = Math.Max(0, Math.Min(anzahl - 1, i));
        auswahl = i;
        // Gerollt wird nur, wenn die Zeile aus dem sichtbaren Teil herausfällt.
        int oben = i * ZeilenHoehe, unten = oben + ZeilenHoehe;
        if (oben < balken.Wert) balken.Wert = oben;
        else if (unten > balken.Wert + ListenHoehe) balken.Wert = unten - ListenHoehe;
        Invalidate();
        var h = AuswahlGeaendert;
        if (h != null) h(this, EventArgs.Empty);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // One page is the number of whole visible rows minus one, so one row of context stays in
        // view; it is at least one, even in a very short list.
        int seite = Math.Max(1, ListenHoehe / ZeilenHoehe - 1);
        int akt = auswahl < 0 ? 0 : auswahl;
        switch (e.KeyCode)
        {
            // With no selection, Up and Down both start at the first row rather than moving from
            // it.
            case Keys.Up: WaehleAus(auswahl < 0 ? 0 : akt - 1); break;
            case Keys.Down: WaehleAus(auswahl < 0 ? 0 : akt + 1); break;
            case Keys.PageUp: WaehleAus(akt - seite); break;
            case Keys.PageDown: WaehleAus(akt + seite); break;
            case Keys.Home: WaehleAus(0); break;
            case Keys.End: WaehleAus(anzahl - 1); break;
            // Other keys return before Handled is set, so they keep their normal handling.
            default: return;
        }
        e.Handled = true;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (e.Y < KopfHoehe + 1) return;
        // The row index counts from the top of the scrolled content, so the scroll offset is added
        // before dividing by the row height.
        int i = (e.Y - KopfHoehe - 1 + balken.Wert) / ZeilenHoehe;
        if (i >= 0 && i < anzahl) WaehleAus(i);
    }

    // ----- Spaltenbreiten und Messung --------------------------------------

    /// <summary>Engster Zustand der Kopfzeile: Titelbreite plus Luft.</summary>
    private int KopfMindest(int i)
    {
        int luft = Skala.Px(Luft);
        return Zeichnen.Breite(spalten[i].Titel, kopfSchrift) + luft +
               (spalten[i].Rechts ? Skala.Px(8) : Skala.Px(4));
    }

    /// <summary>Zellenbreiten für eine innere Breite: Spalten mit fester Breite
    /// werden mindestens so breit wie Kopf und Muster; die übrige Breite füllt
    /// die Spalte ohne feste Breite, danach wird Mehrbreite verteilt.</summary>
    private int[] Breiten(int gesamt)
    {
        var b = new int[spalten.Length];
        int rest = gesamt;
        for (int i = 0; i < b.Length; i++)
        {
            if (spalten[i].Breite > 0)
            {
                // A fixed column never gets narrower than its title or its sample text, even if
                // its configured width is smaller; the shortfall is taken out of the remaining
                // width.
                b[i] = Math.Max(Math.Max(Skala.Px(spalten[i].Breite), KopfMindest(i)), MusterMindest(i));
                rest -= b[i];
            }
        }
        for (int i = 0; i < b.Length; i++)
            if (spalten[i].Breite == 0) b[i] = Math.Max(KopfMindest(i), Math.Max(Skala.Px(120), rest));
        VerteileMehrbreite(b, rest);
        return b;
    }

    /// <summary>Engster Zustand einer Datenspalte: die Breite ihres Musters plus Luft.</summary>
    private int MusterMindest(int i)
    {
        return string.IsNullOrEmpty(spalten[i].Muster)
            ? 0 : Zeichnen.Breite(spalten[i].Muster, zeilenSchrift) + Skala.Px(Luft) + Skala.Px(4);
    }

    /// <summary>Breite, die der Text einer Spalte in den ersten 200 Zeilen fordert, mit Luft.</summary>
    private int TextBedarf(int i)
    {
        int n = 0;
        if (quelle == null) return n;
        // Only the first 200 rows are measured, so that width calculation stays cheap for long
        // lists; wider text further down is shortened.
        for (int z = 0; z < anzahl && z < 200; z++)
        {
            var zl = quelle(z);
            if (zl != null && i < zl.Length) n = Math.Max(n, Zeichnen.Breite(zl[i] ?? "", zeilenSchrift));
        }
        return n + Skala.Px(Luft);
    }

    /// <summary>Mehrbreite: was die letzte Spalte ohne feste Breite über ihren Bedarf hinaus hat, geht an wachsende Spalten, deren Text nicht hineinpasst; höchstens zwei Runden.</summary>
    private void VerteileMehrbreite(int[] b, int rest)
    {
        int letzte = -1;
        for (int i = 0; i < b.Length; i++)
            if (spalten[i].Breite == 0) letzte = i;
        if (letzte < 0) return;
        // Only what the last flexible column has beyond the larger of its title width and its own
        // text needs is handed out; with no flexible column nothing is moved.
        int ueberlauf = b[letzte] - Math.Max(KopfMindest(letzte), TextBedarf(letzte));
        for (int runde = 0; runde < 2 && ueberlauf > 0; runde++)
        {
            int wachs = 0;
            for (int i = 0; i < b.Length; i++) if (spalten[i].Waechst && TextBedarf(i) > b[i]) wachs++;
            if (wachs == 0) break;
            // The share per growing column is at least one pixel, so small overflows are still
            // distributed; a second round hands out what the first left over.
            int teil = Math.Max(1, ueberlauf / wachs);
            for (int i = 0; i < b.Length && ueberlauf > 0; i++)
            {
                if (!spalten[i].Waechst) continue;
                // Each growing column receives no more than it lacks, no more than its share and
                // no more than the overflow still left.
                int n = Math.Min(Math.Min(Math.Max(0, TextBedarf(i) - b[i]), teil), ueberlauf);
                b[i] += n; b[letzte] -= n; ueberlauf -= n;
            }
        }
    }

    /// <summary>Wie viele Textzellen einer Spalte (in den ersten 200 Zeilen)
    /// derzeit gekürzt dargestellt werden.</summary>
    public int GekuerzteZellen(int spalte)
    {
        // The same inner width as in OnPaint is used, so the count matches what is actually drawn.
        var breiten = Breiten(Width - RollBalken.BalkenBreite - 4 - 2 * Skala.Px(RandPx));
        int n = 0;
        for (int i = 0; quelle != null && i < anzahl && i < 200; i++)
        {
            var z = quelle(i);
            if (z != null && spalte < z.Length &&
                Zeichnen.Breite(z[spalte] ?? "", zeilenSchrift) > breiten[spalte] - Skala.Px(Luft)) n++;
        }
        return n;
    }

    /// <summary>Ob jeder Spaltentitel in seine Spaltenbreite passt und alle
    /// Spalten im Fenster liegen.</summary>
    public bool KoepfeVollstaendig()
    {
        var breiten = Breiten(Width - RollBalken.BalkenBreite - 4 - 2 * Skala.Px(RandPx));
        int x = Skala.Px(RandPx), rechts = Width - RollBalken.BalkenBreite - 4;
        for (int i = 0; i < spalten.Length; i++)
        {
            int ueber = Zeichnen.Breite(spalten[i].Titel, kopfSchrift) - (breiten[i] - Skala.Px(Luft));
            // A title counts as complete only when it fits inside its column minus the gap and the
            // column ends before the scroll bar.
            if (ueber > 0 || x + breiten[i] - Skala.Px(Luft) > rechts) return false;
            x += breiten[i];
        }
        return true;
    }

    // ----- Zeichnen ----------------------------------------------------------

    public void MalHintergrund(Graphics g, Rectangle bereich)
    {
        var alt = g.Save();
        g.IntersectClip(bereich);
        Zeichnen.Hintergrund(this, g);
        // Separator lines and the selection stripe are clipped to the list area so they never
        // paint over the header.
        g.IntersectClip(new Rectangle(1, KopfHoehe + 1, Math.Max(0, Width - 2), ListenHoehe));
        if (anzahl > 0) ZeichneStreifen(g, LinienEnde - 1);
        g.Restore(alt);
    }

    /// <summary>Auswahlstreifen in Akzentfarbe am linken Rand und Zeilentrennlinien der sichtbaren Zeilen.</summary>
    private void ZeichneStreifen(Graphics g, int innen)
    {
        int zh = ZeilenHoehe;
        // Only rows from the first one at least partly visible are drawn; y0 becomes negative when
        // that row is partly scrolled above the area.
        int erste = balken.Wert / zh;
        int y0 = KopfHoehe + 1 + erste * zh - balken.Wert;
        for (int i = erste; i < anzahl && y0 < Height; i++)
        {
            if (i == auswahl)
                using (var b = new SolidBrush(Farben.Akzent))
                    g.FillRectangle(b, 1, y0 + Skala.Px(5), Math.Max(2, Skala.Px(3)),
                                    Math.Max(1, zh - 1 - Skala.Px(10)));
            Zeichnen.Linie(g, 1, y0 + zh - 1, innen, y0 + zh - 1);
            y0 += zh;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        string tipp = "";
        if (e.Y < KopfHoehe)
        {
            var breiten = Breiten(Width - RollBalken.BalkenBreite - 4 - 2 * Skala.Px(RandPx));
            int x0 = Skala.Px(RandPx);
            for (int i = 0; i < spalten.Length; i++)
            {
                if (e.X >= x0 && e.X < x0 + breiten[i]) { tipp = spalten[i].Tipp ?? ""; break; }
                x0 += breiten[i];
            }
        }
        else tipp = GekuerzterText(e.Location);
        // The tip is only updated when its text changes, so moving inside the same cell does not
        // reopen it.
        if (tipp != tippText) { tippText = tipp; Tipp.Zeige(this, tipp, e.Location); }
    }

    /// <summary>Der vollständige Text einer Zelle, falls die Zelle nicht
    /// vollständig angezeigt wird, sonst ein leerer Text.</summary>
    private string GekuerzterText(Point p)
    {
        if (quelle == null || p.Y < KopfHoehe + 1) return "";
        int i = (p.Y - KopfHoehe - 1 + balken.Wert) / ZeilenHoehe;
        if (i < 0 || i >= anzahl) return "";
        var zell = quelle(i);
        var breiten = Breiten(Width - RollBalken.BalkenBreite - 4 - 2 * Skala.Px(RandPx));
        int x0 = Skala.Px(RandPx);
        for (int c = 0; c < spalten.Length; c++)
        {
            if (p.X >= x0 && p.X < x0 + breiten[c])
            {
                string text = (zell != null && c < zell.Length) ? (zell[c] ?? "") : "";
                // A cell only yields its text when that text is wider than the column minus the
                // gap, matching the shortening done when drawing.
                return Zeichnen.Breite(text, zeilenSchrift) > Math.Max(1, breiten[c] - Skala.Px(Luft)) ? text : "";
            }
            x0 += breiten[c];
        }
        return "";
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        tippText = "";
        Tipp.Zeige(this, "", Point.Empty);
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        int innen = Width - RollBalken.BalkenBreite - 4;
        int rand = Skala.Px(RandPx);
        var breiten = Breiten(innen - 2 * rand);

        Zeichnen.Hintergrund(this, g);
        ZeichneKopf(g, breiten, rand);

        var alt = g.Save();
        g.IntersectClip(new Rectangle(1, KopfHoehe + 1, Width - 2,
                                      anzahl == 0 ? Math.Max(0, Height - KopfHoehe - 2) : ListenHoehe));
        if (anzahl == 0) ZeichneLeer(g, innen);
        else ZeichneZeilen(g, breiten, rand, LinienEnde - 1);
        g.Restore(alt);
    }

    private void ZeichneKopf(Graphics g, int[] breiten, int rand)
    {
        int x = rand;
        for (int i = 0; i < spalten.Length; i++)
        {
            Zelle(g, spalten[i].Titel, kopfSchrift,
                  new Rectangle(x, 1, breiten[i] + Nachgabe(i), KopfHoehe - 1), Farben.Gedaempft,
                  spalten[i].Rechts, Nachgabe(i) > 0);
            x += breiten[i];
        }
        Zeichnen.Linie(g, 0, KopfHoehe, LinienEnde - 1, KopfHoehe);
        if (Focused && ShowFocusCues)
            using (var b = new SolidBrush(Farben.Akzent))
                g.FillRectangle(b, 0, KopfHoehe - 1, LinienEnde, 2);
    }

    private void ZeichneZeilen(Graphics g, int[] breiten, int rand, int innen)
    {
        ZeichneStreifen(g, innen);
        int zh = ZeilenHoehe;
        int erste = balken.Wert / zh;
        int y0 = KopfHoehe + 1 + erste * zh - balken.Wert;
        for (int i = erste; i < anzahl && y0 < Height; i++)
        {
            var zell = quelle != null ? quelle(i) : null;
            int x = rand;
            for (int c = 0; c < spalten.Length; c++)
            {
                string text = (zell != null && c < zell.Length) ? zell[c] : "";
                Zelle(g, text, zeilenSchrift,
                      new Rectangle(x, y0, breiten[c] + Nachgabe(c), zh - 1),
                      i == auswahl ? Farben.Text : Farben.Fliesstext, spalten[c].Rechts, Nachgabe(c) > 0);
                x += breiten[c];
            }
            y0 += zh;
        }
    }

    /// <summary>Nachgabe der letzten Spalte auf ihrem rechten Rand, wenn sie rechtsbündig ist.</summary>
    private int Nachgabe(int spalte)
    {
        // Only a right-aligned last column may extend into the right margin, so its text ends near
        // the edge instead of a full gap inside it.
        return spalte == spalten.Length - 1 && spalten[spalte].Rechts ? Skala.Px(RandPx) : 0;
    }

    private static void Zelle(Graphics g, string text, Font f, Rectangle feld, Color farbe, bool rechts, bool bisKante)
    {
        // Cells running up to the edge keep only a small gap, others the normal gap before the
        // next column.
        int re = bisKante ? Skala.Px(4) : Skala.Px(Luft);   // Luft vor dem Spaltenrand
        int innen = Math.Max(1, feld.Width - re);
        string t = Zeichnen.KuerzeWort(text ?? "", f, innen);
        Zeichnen.TextImKasten(g, t, f, new Rectangle(feld.X, feld.Y, innen, feld.Height), farbe,
                              rechts ? StringAlignment.Far : StringAlignment.Near);
    }

    /// <summary>Der Leertext links ausgerichtet unter der Kopfzeile, mit dem Symbol der Stufe davor und höchstens vier Zeilen.</summary>
    private void ZeichneLeer(Graphics g, int innen)
    {
        if (leerText.Length == 0) return;
        int rand = Skala.Px(24), luft = Skala.Px(Luft);
        // The text column is the inner width minus both margins, the icon and the gap between icon
        // and text.
        int spalte = innen - 2 * rand - luft - Skala.Px(12);
        Color farbe = leerStufe == Stufe.Info ? Farben.Gedaempft : Farben.Stufenfarbe(leerStufe);
        int oben = KopfHoehe + Skala.Px(28);
        int y1 = oben + Skala.Px(1);
        Symbole.Zeichne(g, leerStufe == Stufe.Info ? Symbol.Info : Farben.Stufensymbol(leerStufe),
                        new Rectangle(rand, Zeichnen.SymbolOben(zeilenSchrift, y1, luft), luft, luft), farbe);
        bool erschoepft;
        var zeilen = Zeichnen.Begrenzt(leerText, zeilenSchrift, spalte, 4, out erschoepft);
        Zeichnen.Block(g, zeilen, zeilenSchrift, rand + luft + Skala.Px(12), y1, farbe);
    }

    protected override void Dispose(bool aufraeumen)
    {
        base.Dispose(aufraeumen);
    }
}

/// <summary>
/// Veröffentlichter Stand der Livedaten; er wird nur als Ganzes ausgetauscht.
/// </summary>
public sealed class LiveStand
{
    public LiveSchnappschuss Zaehler;
    public IsobusSchnappschuss Isobus;
    public long Verworfen;       // am Eingang verworfen, weil die Warteschlange voll war
    public long Version;         // je Veröffentlichung um eins erhöht
    public string Fehler;
}

/// <summary>
/// Nimmt die gelesenen Rekorde in eine begrenzte Warteschlange auf und verbucht
/// sie in einem eigenen Hintergrundfaden in Zähler, ISOBUS-Dekoder und Livelog.
/// Ein neuer Stand wird höchstens alle 250 ms veröffentlicht.
/// </summary>
public sealed class Livedaten
{
    private const int TaktMs = 50;

    /// <summary>Grenze der Warteschlange. Was darüber hinaus auflaufen würde, wird verworfen und gezählt.</summary>
    public const int MaxWarteschlange = 50000;
    /// <summary>Mindestabstand zwischen zwei Veröffentlichungen in ms.</summary>
    public const int VeroeffentlichenMs = 250;

    private LiveStand stand;
    public readonly Livelog Livelog = new Livelog();
    private readonly Thread faden;
    private readonly object sperre = new object();     // Schutz von Warteschlange und Stand
    private List<Rekord> eingang = new List<Rekord>();
    private long verworfen = 0;
    private bool beenden = false;

    public Livedaten()
    {
        stand = Leer(0, null);
        faden = new Thread(Lauf);
        faden.IsBackground = true;
        faden.Name = "misaZa-Live";
        faden.Start();
    }

    /// <summary>Aktueller Stand für den Anzeigefaden; der Verarbeitungsfaden wechselt ihn nur als Ganzes.</summary>
    public LiveStand Aktuell { get { lock (sperre) { return stand; } } }

    /// <summary>Übergibt gelesene Rekorde an die Warteschlange; was nicht mehr hineinpasst, wird verworfen und gezählt.</summary>
    public void Gib(List<Rekord> liste)
    {
        if (liste == null || liste.Count == 0) return;
        lock (sperre)
        {
            if (beenden) return;
            int frei = MaxWarteschlange - eingang.Count;
            if (liste.Count > frei)
            {
                // A partly fitting list is cut: the front part is queued and only the rest is
                // counted as dropped; with no free space the whole list is dropped.
                verworfen += liste.Count - Math.Max(0, frei);
                if (frei <= 0) return;
                eingang.AddRange(liste.GetRange(0, frei));
            }
            else eingang.AddRange(liste);
        }
    }

    /// <summary>Fordert den Verarbeitungsfaden zum Beenden auf und wartet höchstens zwei Sekunden auf ihn.</summary>
    public void Beende()
    {
        lock (sperre) { beenden = true; Monitor.Pulse(sperre); }
        // Joining from the worker thread itself would deadlock, so that case is skipped.
        if (!ReferenceEquals(faden, Thread.CurrentThread)) faden.Join(2000);
    }

    private static LiveStand Leer(long version, string fehler)
    {
        return new LiveStand { Zaehler = new Livezaehler().Schnappschuss(0), Isobus = new IsobusDekoder().Schnappschuss(), Version = version, Fehler = fehler };
    }

    private void Lauf()
    {
        var zaehler = new Livezaehler();
        var isobus = new IsobusDekoder();
        var sw = Stopwatch.StartNew();
        double letzteMs = 0;
        long letzteAnkunftMs = 0;
        // Starting at minus the interval allows the first publication as soon as data has been
        // processed.
        long version = 0, letztVeroeffentlicht = -VeroeffentlichenMs;
        bool verbraucht = false;
        string fehler = null;   // nur der erste Fehler wird festgehalten
        while (true)
        {
            try
            {
                List<Rekord> zuVerbuchen;
                long verworfenBisher;
                lock (sperre)
                {
                    // Waiting releases the lock so Gib can add records; the timeout wakes the loop
                    // every tick even without a pulse.
                    if (!beenden) Monitor.Wait(sperre, TaktMs);        // je Takt oder beim Beenden aufwachen
                    if (beenden) break;
                    zuVerbuchen = eingang;
                    // The queue is swapped under the lock and processed outside it, so producers
                    // are never blocked by the processing.
                    eingang = new List<Rekord>();
                    verworfenBisher = verworfen;
                }
                foreach (var r in zuVerbuchen)
                {
                    // A failing record is skipped so the rest are still counted; only the first
                    // error is kept for display.
                    try { zaehler.Verbuche(r); isobus.Verarbeite(r); this.Livelog.Aufnahme(r); } catch (Exception ex) { if (fehler == null) fehler = ex.GetType().Name + ": " + ex.Message; }
                    // The newest frame time is tied to the stopwatch reading of when it arrived,
                    // so the current bus time can be extrapolated later.
                    if (r.Art == RekordArt.Rahmen && r.Ms > letzteMs) { letzteMs = r.Ms; letzteAnkunftMs = sw.ElapsedMilliseconds; }
                }
                // Once data has arrived, publishing continues every interval even without new
                // records, so time-based values keep moving.
                verbraucht = verbraucht || zuVerbuchen.Count > 0;
                if (!verbraucht || sw.ElapsedMilliseconds - letztVeroeffentlicht < VeroeffentlichenMs) continue;
                letztVeroeffentlicht = sw.ElapsedMilliseconds;
                // Estimated bus time: last frame time plus wall time since it, e.g. frame at 1000
                // ms seen 300 ms ago gives 1300 ms.
                double jetzt = letzteMs + (sw.ElapsedMilliseconds - letzteAnkunftMs);
                var neu = new LiveStand { Zaehler = zaehler.Schnappschuss(jetzt), Isobus = isobus.Schnappschuss(), Verworfen = verworfenBisher, Version = ++version, Fehler = fehler };
                // The new state is swapped under the lock so readers see either the old or the new
                // state, never a partial one.
                lock (sperre) stand = neu;
            }
            catch (Exception ex) { if (fehler == null) fehler = ex.GetType().Name + ": " + ex.Message; }
        }
    }
}

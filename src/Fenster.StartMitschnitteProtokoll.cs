/*
 * Builds and lays out three pages of the main form: the recordings list, the log view and the
 * start page. Each Baue method creates its page's controls once, adds them to a panel or surface,
 * sets the tab order and hooks Resize so that the matching Lege…Aus method repositions the
 * controls only while that page is the current one. Every layout walks down a running y coordinate
 * in Skala.Px units, with a footer or text area anchored to the bottom of seitenHost. The
 * recordings list reads the folder through Mitschnitte.Lies into mitschnitteAnsicht, and the list
 * pulls each row from that through MitschnittZelle. The start page scrolls by laying out twice:
 * once unscrolled to measure its height, then at the scroll bar's value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

public sealed partial class Fenster : Form
{
    /// <summary>
    /// Message texts built by Meldetext.Zwei from a headline and a second sentence.
    /// </summary>
    public static readonly string ZuendungHinweis = Meldetext.Zwei(
        "Aufnahme vor dem Einschalten der Zündung starten.",
        "So sind die Anmeldungen der Geräte am Bus im Mitschnitt.");

    public static readonly string LiveUnvollstaendig = Meldetext.Zwei(
        "Live-Ansicht unvollständig.",
        "Die Aufnahme in der Datei ist nicht betroffen.");

    private static readonly string MarkeStandardText = Meldetext.Zwei(
        "Text optional, leer = nur Zeitpunkt.", "Vorschlag klicken oder Ziffer.");

    /// <summary>
    /// Bold font created once in a static field and shared by every instance rather than made per
    /// control.
    /// </summary>
    private static readonly Font KiSchrift = Farben.Fett(10.5f);

    private enum KiSicht { Bereit, Modellwahl }

    /// <summary>
    /// Creates the recordings page and stores its controls in fields. It has to run before any
    /// layout, because LegeMitschnitteAus returns early while seiteMitschnitte or ordnerZeile is
    /// still null.
    /// </summary>
    private Control BaueSeiteMitschnitte()
    {
        seiteMitschnitte = new Panel { Dock = DockStyle.Fill, BackColor = Farben.Fenster };

        kopfMitschnitte = new Seitenkopf(false, "misaZa", "Alle Mitschnitte", null);
        btnAktualisieren = NeuerKnopf("Aktualisieren", KnopfStil.Geist, Symbol.Aktualisieren, "",
            (o, e) => AktualisiereMitschnitte(true));
        btnOrdnerM = NeuerKnopf("Ordner öffnen", KnopfStil.Geist, Symbol.Ordner, "",
            (o, e) => OeffneOrdner());

        hintMitschnitte = new HinweisZeile(2);
        // A hint change triggers a new layout only while ansichtOffen and KiAktiv are both true.
        // In every other state the controls move only on the next Resize.
        hintMitschnitte.Geaendert += (o, e) => {
            if (ansichtOffen && KiAktiv) LegeMitschnitteAus();
        };
        BaueAktionen();

        // Four columns, in the same order as the four strings MitschnittZelle returns for each
        // row.
        Spalte[] spalten = {
            new Spalte("Mitschnitt", 0, false),
            new Spalte("Datum", 136, false),
            new Spalte("Größe", 88, true),
            new Spalte("Dateien", 240, false, "Welche Dateien zu diesem Mitschnitt gehören: trc, log, Notiz, Markierungen, Fehlerprotokoll"),
        };
        // The pattern has the same character layout as the "dd.MM.yyyy HH:mm" format used in
        // MitschnittZelle.
        spalten[1].Muster = "00.00.0000 00:00";
        listeMitschnitte = new ListeFlach(spalten, Farben.Normal(10f));
        listeMitschnitte.AccessibleName = "Mitschnitte";
        // The list holds only a row count. Cell texts are fetched on demand through
        // MitschnittZelle.
        listeMitschnitte.Quelle(new ZeilenQuelle(MitschnittZelle));
        ordnerZeile = new WertZeile("Ordner", FussTitelPx);

        Control[] reihe = { kopfMitschnitte, btnAktualisieren, btnOrdnerM, hintMitschnitte, listeMitschnitte, ordnerZeile };
        foreach (var c in reihe) seiteMitschnitte.Controls.Add(c);
        BaueExport();
        BaueAnsicht();

        // Tab order follows list order: header, list actions, export panel, detail-view controls,
        // then kiRoll, the folder footer and ansichtPfad. Controls hidden in the current mode are
        // listed as well.
        var tab = new List<Control>(new Control[] {
            kopfMitschnitte, btnAktualisieren, btnOrdnerM, hintMitschnitte, listeMitschnitte,
            btnAuswerten, btnExport, btnVergleich, btnPaket, btnEinlesen, btnVergleichAbbruch,
            exportBeschriftung, exportFilter, exportHinweis, btnFormatCsv, btnFormatCandump, btnExportStart, btnExportAbbruch,
            btnZurueck, btnAnsichtKopieren, btnAnsichtKi, btnAnsichtPdf, btnReiterBericht, btnReiterVerlauf, btnReiterKi,
            ansichtText, verlaufRoll });
        tab.Add(kiRoll);
        tab.Add(ordnerZeile);
        tab.Add(ansichtPfad);
        Tabfolge(tab.ToArray());
        ZeigeModus();

        // Layout runs only while this page is current, so resizes on a hidden page do no work.
        seiteMitschnitte.Resize += (o, e) => { if (aktuelleSeite == Seite.Mitschnitte) LegeMitschnitteAus(); };
        return seiteMitschnitte;
    }

    /// <summary>
    /// Places the header row and the folder footer, then gives the band between them to
    /// LegeAnsichtAus or LegeListeAus, depending on ansichtOffen.
    /// </summary>
    private void LegeMitschnitteAus()
    {
        if (seiteMitschnitte == null || ordnerZeile == null || seitenHost == null) return;
        Size flaeche = seitenHost.ClientSize;
        int x = SeitenRand();
        int w = SeitenBreite(flaeche.Width);
        int y = Skala.Px(28);
        // The header gets the width left over after both buttons and one gap, but never less than
        // 100. Example: w=800, buttons 120 and 130, gap 10 gives a header 540 wide.
        int knoepfe = btnAktualisieren.Width + btnOrdnerM.Width + Skala.Px(AbsatzAbstandPx);
        kopfMitschnitte.SetBounds(x, y, Math.Max(100, w - knoepfe), kopfMitschnitte.Height);
        // Both buttons are vertically centred on the header. The folder button sits flush right, 3
        // scaled pixels past the content edge.
        int knopfY = y + (kopfMitschnitte.Height - btnOrdnerM.Height) / 2;
        btnOrdnerM.Location = new Point(x + w - btnOrdnerM.Width + Skala.Px(3), knopfY);
        btnAktualisieren.Location = new Point(btnOrdnerM.Left - Skala.Px(AbsatzAbstandPx) - btnAktualisieren.Width, knopfY);
        y += kopfMitschnitte.Height + Skala.Px(12);
        // The footer is anchored 14 scaled pixels above the bottom of the host, whatever height
        // the content above it takes.
        int fussY = flaeche.Height - Skala.Px(14) - ordnerZeile.Height;
        ordnerZeile.SetBounds(x, fussY, w, ordnerZeile.Height);
        if (ansichtOffen) LegeAnsichtAus(x, y, w, fussY);
        else LegeListeAus(x, y, w, fussY);
    }

    /// <summary>
    /// Stacks the wrapped action buttons, then the hint row, then the optional export panel, and
    /// gives the remaining height above the footer to the list.
    /// </summary>
    private void LegeListeAus(int x, int y, int w, int fussY)
    {
        y = LegeFluss(new Control[] { btnAuswerten, btnExport, btnVergleich, btnPaket, btnEinlesen }, x - Skala.Px(3), y, w);
        y += Skala.Px(12);
        int hintBreite = w;
        // While the compare-abort button is visible, it takes the right end of the hint row, and
        // the hint shrinks to the rest (at least 100).
        if (btnVergleichAbbruch.Visible)
        {
            btnVergleichAbbruch.Location = new Point(x + w - btnVergleichAbbruch.Width + Skala.Px(3),
                y + (hintMitschnitte.VolleHoehe - btnVergleichAbbruch.Height) / 2);
            hintBreite = Math.Max(100, w - btnVergleichAbbruch.Width - Skala.Px(AbsatzAbstandPx));
        }
        hintMitschnitte.SetBounds(x, y, hintBreite, hintMitschnitte.VolleHoehe);
        y += hintMitschnitte.VolleHoehe + Skala.Px(4);
        // The export panel is inserted below the hint only while exportOffen is set. Its returned
        // bottom edge plus 8 becomes the list's top.
        if (exportOffen) y = LegeExportAus(x, y, w) + Skala.Px(8);
        int rest = fussY - Skala.Px(AbsatzAbstandPx) - y;
        // The list is hidden only when the export panel is open and less than 120 scaled pixels
        // remain. Otherwise it gets at least 120, so with rest=80 and export closed it is still
        // 120 high.
        bool sichtbar = !exportOffen || rest >= Skala.Px(120);
        listeMitschnitte.Visible = sichtbar;
        if (sichtbar) listeMitschnitte.SetBounds(x, y, ListenBreite(w), Math.Max(Skala.Px(120), rest));
    }

    /// <summary>
    /// Lays buttons out in wrapped rows. Zeichnen.UmbruchAnfaenge returns the first button index of
    /// each row, and a row ends where the next one starts. Row height is the tallest button in it.
    /// The result is the bottom of the last row without the trailing gap, or the input y if there
    /// are no rows. Example: if the starts are {0,2}, buttons 0 and 1 share the first row and
    /// button 2 starts a second row one gap lower.
    /// </summary>
    private static int LegeFluss(Control[] knoepfe, int x, int y, int breite)
    {
        int abstand = Skala.Px(AbsatzAbstandPx);
        int unten = y;
        int[] breiten = new int[knoepfe.Length];
        for (int i = 0; i < breiten.Length; i++) breiten[i] = knoepfe[i].Width;
        // The allowed width is widened by 3 scaled pixels to match the 3-pixel left shift the
        // caller applies to x.
        int[] anfaenge = Zeichnen.UmbruchAnfaenge(breiten, abstand, breite + Skala.Px(3));
        for (int zeile = 0; zeile < anfaenge.Length; zeile++)
        {
            int ende = zeile + 1 < anfaenge.Length ? anfaenge[zeile + 1] : knoepfe.Length;
            int links = x;
            int hoehe = 0;
            for (int k = anfaenge[zeile]; k < ende; k++)
            {
                knoepfe[k].Location = new Point(links, y);
                links += knoepfe[k].Width + abstand;
                hoehe = Math.Max(hoehe, knoepfe[k].Height);
            }
            unten = y + hoehe;
            y = unten + abstand;
        }
        return unten;
    }

    private string[] MitschnittZelle(int index)
    {
        // Reads the field once, so a list swapped in by AktualisiereMitschnitte during this call
        // cannot mix the count check with a different list.
        var ansicht = mitschnitteAnsicht;
        // An out-of-range index yields four null cells instead of an exception.
        if (index < 0 || index >= ansicht.Count) return new string[4];
        MitschnittZeile m = ansicht[index];
        // The row whose trc path equals vergleichA, compared case-insensitively, gets the "A: "
        // prefix.
        bool istA = vergleichA != null
            && string.Equals(Mitschnitte.TrcPfad(AusgabeOrdner, m), vergleichA, StringComparison.OrdinalIgnoreCase);
        return new[] { (istA ? "A: " : "") + m.Name, m.Zeit.ToString("dd.MM.yyyy HH:mm"), Anzeige.Groesse(m.Bytes), m.Dateien };
    }

    /// <summary>
    /// Reloads the folder and keeps the previous selection by exact, case-sensitive name. If that
    /// name is gone, the first row is selected, and an empty list selects -1. The byte sum feeds
    /// the status message.
    /// </summary>
    private void AktualisiereMitschnitte(bool meldeErgebnis)
    {
        string fehler;
        List<MitschnittZeile> zeilen = Mitschnitte.Lies(AusgabeOrdner, out fehler);
        string gewaehlt = null;
        int auswahl = listeMitschnitte.Auswahl;
        if (auswahl >= 0 && auswahl < mitschnitteAnsicht.Count) gewaehlt = mitschnitteAnsicht[auswahl].Name;
        int neueAuswahl = -1;
        long summe = 0;
        for (int i = 0; i < zeilen.Count; i++)
        {
            summe += zeilen[i].Bytes;
            if (gewaehlt != null && zeilen[i].Name == gewaehlt) neueAuswahl = i;
        }
        mitschnitteAnsicht = zeilen;
        // The empty-list text is reset on every refresh, so it switches between the error text and
        // the info text as the read succeeds or fails.
        listeMitschnitte.SetzeLeer(fehler != null ? Stufe.Fehler : Stufe.Info,
            fehler != null ? "Ordner nicht lesbar. Prüfen, ob er noch existiert." : "Noch keine Mitschnitte. Gespeicherte Aufnahmen erscheinen hier.");
        if (neueAuswahl < 0 && zeilen.Count > 0) neueAuswahl = 0;
        listeMitschnitte.Setze(zeilen.Count, neueAuswahl);
        ordnerZeile.Setze(AusgabeOrdner);
        // A read error is reported twice: through z.Melde and as an error message on the page.
        if (fehler != null)
        {
            z.Melde("Mitschnitt-Ordner nicht lesbar: " + fehler);
            Melde(Seite.Mitschnitte, Stufe.Fehler, Meldetext.Zwei("Ordner nicht lesbar.", fehler + " „Ordner öffnen“ zeigt, ob er noch da ist."));
        }
        else if (meldeErgebnis || zeilen.Count > 0)
        {
            Melde(Seite.Mitschnitte, Stufe.Ok, zeilen.Count == 0
                ? "Aktualisiert: noch keine Mitschnitte im Ordner."
                : Meldetext.Zwei("Aktualisiert: " + zeilen.Count + (zeilen.Count == 1 ? " Mitschnitt" : " Mitschnitte") + " · " + Anzeige.Groesse(summe),
                    zeilen.Count >= Mitschnitte.MaxZeilen ? "Nur die neuesten; ältere liegen weiter im Ordner." : ""), 8);
        }
    }

    private Control BaueSeiteProtokoll()
    {
        seiteProtokoll = new Panel { Dock = DockStyle.Fill, BackColor = Farben.Fenster };
        kopfProtokoll = new Seitenkopf(false, "misaZa", "Protokoll mitlesen", null);
        btnKopieren = NeuerKnopf("Alles kopieren", KnopfStil.Geist, Symbol.Kopieren, "", (o, e) => KopiereProtokoll());
        hintProtokoll = new HinweisZeile(1);
        txtProtokoll = new TextAnsicht();
        txtProtokoll.AccessibleName = "Protokoll";
        txtProtokoll.SetzeLeer("Noch keine Einträge.");
        // Results of copying from the text view are reported on the log page through ZeigeKopiert.
        txtProtokoll.Kopiert += ZeigeKopiert;

        Control[] reihe = { kopfProtokoll, btnKopieren, hintProtokoll, txtProtokoll };
        foreach (var c in reihe) seiteProtokoll.Controls.Add(c);
        Tabfolge(reihe);
        seiteProtokoll.Resize += (o, e) => { if (aktuelleSeite == Seite.Protokoll) LegeProtokollAus(); };
        return seiteProtokoll;
    }

    private void KopiereProtokoll()
    {
        txtProtokoll.KopiereAlles();
    }

    private void ZeigeKopiert(TextAnsicht.KopierErgebnis ergebnis)
    {
        MeldeKopiert(Seite.Protokoll, ergebnis);
    }

    /// <summary>
    /// Maps a copy result to a message. Any result other than Kopiert or Leer is reported as a busy
    /// clipboard and stays longer (15 instead of 6).
    /// </summary>
    private void MeldeKopiert(Seite ort, TextAnsicht.KopierErgebnis ergebnis)
    {
        if (ergebnis == TextAnsicht.KopierErgebnis.Kopiert)
            Melde(ort, Stufe.Ok, "Kopiert.", 6);
        else if (ergebnis == TextAnsicht.KopierErgebnis.Leer)
            Melde(ort, Stufe.Info, "Nichts zu kopieren.", 6);
        else
            Melde(ort, Stufe.Fehler, Meldetext.Zwei("Zwischenablage ist gerade belegt.", "In einem Moment noch einmal versuchen."), 15);
    }

    private void LegeProtokollAus()
    {
        if (seiteProtokoll == null || txtProtokoll == null || seitenHost == null) return;
        Size flaeche = seitenHost.ClientSize;
        int x = SeitenRand();
        int w = SeitenBreite(flaeche.Width);
        int y = Skala.Px(28);
        kopfProtokoll.SetBounds(x, y, Math.Max(100, w - btnKopieren.Width), kopfProtokoll.Height);
        btnKopieren.Location = new Point(x + w - btnKopieren.Width + Skala.Px(3), y + (kopfProtokoll.Height - btnKopieren.Height) / 2);
        y += kopfProtokoll.Height + Skala.Px(8);
        hintProtokoll.SetBounds(x, y, w, hintProtokoll.Height);
        y += hintProtokoll.Height + Skala.Px(9);
        // The text view fills the page down to 14 scaled pixels above the bottom, with a minimum
        // height of 120.
        txtProtokoll.SetBounds(x, y, w, Math.Max(Skala.Px(120), flaeche.Height - Skala.Px(14) - y));
    }

    /// <summary>
    /// Updates only while seiten[3] is visible and the line total has changed. gesehenZeilen is not
    /// advanced while the page is hidden, so the first state after showing it with a different
    /// total refills the view.
    /// </summary>
    private void AktualisiereProtokoll(Messdaten.Stand s)
    {
        if (!seiten[3].Visible || s.ZeilenGesamt == gesehenZeilen) return;
        gesehenZeilen = s.ZeilenGesamt;
        List<string> zeilen;
        // The lines are copied under the z.Sperre lock, so the view gets a snapshot rather than
        // the live list.
        lock (z.Sperre) zeilen = new List<string>(z.Zeilen);
        txtProtokoll.Setze(zeilen);
        // Once lines exist, the copy button switches to the primary style.
        btnKopieren.Stil = zeilen.Count > 0 ? KnopfStil.Haupt : KnopfStil.Geist;
        btnKopieren.Invalidate();
    }

    private Control BaueSeiteStart()
    {
        startFlaeche = new HeroFlaeche(fotoFeld, 0.55f, 0.15f);
        startFlaeche.Dock = DockStyle.Fill;
        kopfStart = new Seitenkopf(true, "misaZa", "Mithören am ISOBUS", "Nur Hören. Das Programm sendet nichts auf den Bus.");
        btnStartKnopf = NeuerKnopf("Aufnahme starten", KnopfStil.Haupt, Symbol.Aufnahme, "F5", (o, e) => StartStopp());
        btnStartKnopf.MesseTexte(new[] { "Aufnahme starten", "Aufnahme stoppen" }, new[] { "F5", "F5" });
        btnPruefen = NeuerKnopf("Adapter prüfen", KnopfStil.Geist, Symbol.Aktualisieren, "", (o, e) => PruefeAdapter());
        btnOrdnerStart = NeuerKnopf("Ordner öffnen", KnopfStil.Text, Symbol.Ordner, "", (o, e) => OeffneOrdner());
        hintStart = new HinweisZeile(2);

        statusStart = new StatusReihe(new[] { Symbol.Adapter, Symbol.Bus, Symbol.Ordner }, new[] { "Adapter", "Bus", "Speicherordner" }, false);
        statusStart.SymbolFarbe = Farben.Gedaempft;
        letzte = new LetzteListe();
        btnAlle = NeuerKnopf("Alle anzeigen", KnopfStil.Link, Symbol.Keins, "", (o, e) => ZeigeSeite(Seite.Mitschnitte));
        btnAlle.RuhigerLink = true;

        startBalken = new RollBalken();
        startFlaeche.Balken = startBalken;
        // Scrolling lays the page out again at the new scroll value, wrapped in
        // Zeichnen.OhneZwischenbild.
        startBalken.Gescrollt += (o, e) => { if (aktuelleSeite == Seite.Start) Zeichnen.OhneZwischenbild(startFlaeche, () => LegeStartAus()); };

        Control[] reihe = { kopfStart, btnStartKnopf, btnPruefen, btnOrdnerStart, hintStart, statusStart, letzte, btnAlle };
        foreach (var c in reihe) startFlaeche.Controls.Add(c);
        startFlaeche.Controls.Add(startBalken);
        // btnAlle is placed over the header area of letzte (see the layout), so it must stay in
        // front of that control.
        btnAlle.BringToFront();
        // When any of these buttons gets focus, the page scrolls to bring it into view. Each
        // handler captures its own local copy of the button.
        foreach (var b in new[] { btnStartKnopf, btnPruefen, btnOrdnerStart, btnAlle })
        { var kk = b; kk.GotFocus += (o, e) => ZeigeStartSteuerelement(kk); }
        Tabfolge(kopfStart, btnStartKnopf, btnPruefen, btnOrdnerStart, hintStart, statusStart, letzte, btnAlle, startBalken);
        startFlaeche.Resize += (o, e) => { if (aktuelleSeite == Seite.Start) LegeStartAus(); };
        return startFlaeche;
    }

    /// <summary>
    /// Two passes: first at scroll 0 to measure the content height plus a 24-pixel margin, then
    /// again at the bar's value. Example: content 900 in a 600-high host sets the bar to (924,
    /// 600). The bar hugs the right edge 4 pixels in and shows only when Noetig is true.
    /// </summary>
    private void LegeStartAus()
    {
        if (startFlaeche == null || letzte == null || seitenHost == null) return;
        int hV = seitenHost.ClientSize.Height;
        int volles = LegeStartAus(0) + Skala.Px(24);
        startBalken.Setze(volles, hV);
        LegeStartAus(startBalken.Wert);
        int bB = RollBalken.BalkenBreite;
        startBalken.SetBounds(seitenHost.ClientSize.Width - bB - Skala.Px(4), 0, bB, hV);
        startBalken.Visible = startBalken.Noetig;
        startBalken.BringToFront();
    }

    /// <summary>
    /// Positions every start control shifted up by rollt and returns the content height. Because
    /// rollt is added back, the return value is the same for any scroll value.
    /// </summary>
    private int LegeStartAus(int rollt)
    {
        Size flaeche = seitenHost.ClientSize;
        int x = SeitenRand();
        int w = SeitenBreite(flaeche.Width);
        int y = Skala.Px(40) - rollt;
        kopfStart.SetBounds(x, y, w, kopfStart.Height);
        y += kopfStart.Height + Skala.Px(28);
        btnStartKnopf.Location = new Point(x - Skala.Px(3), y);
        btnPruefen.Location = new Point(btnStartKnopf.Right + Skala.Px(AbsatzAbstandPx), y);
        btnOrdnerStart.Location = new Point(btnPruefen.Right + Skala.Px(AbsatzAbstandPx), y);
        Rectangle knoepfe = Rectangle.Union(btnStartKnopf.Bounds, btnOrdnerStart.Bounds);
        y += btnStartKnopf.Height + Skala.Px(11);
        int hintBreite = Math.Min(w, Skala.Px(HinweisBreitePx));
        hintStart.SetBounds(x, y, hintBreite, hintStart.Height);
        y += hintStart.Height + Skala.Px(14);
        statusStart.SetBounds(x, y, Math.Min(w, Skala.Px(BlockBreitePx)), statusStart.Height);
        y += statusStart.Height + Skala.Px(20);
        int blockBreite = Math.Min(w, Skala.Px(BlockBreitePx));
        letzte.SetBounds(x, y, blockBreite, letzte.Height);
        // The link is right-aligned to the block and vertically centred within
        // LetzteListe.KopfHoehe. The +1 before halving rounds up.
        btnAlle.Location = new Point(x + blockBreite - btnAlle.Width, y + ((LetzteListe.KopfHoehe - btnAlle.Height + 1) >> 1));
        // The protected width passed to the surface is the rightmost of the button row plus 24,
        // the hint and the status row.
        int schutz = Math.Max(knoepfe.Right + Skala.Px(24), Math.Max(hintStart.Right, statusStart.Right));
        startFlaeche.SetzeRuhezonen(new Rectangle[0], Skala.Px(44));
        startFlaeche.SetzeSchutz(schutz, Skala.Px(200));
        return y + letzte.Height + rollt;
    }

    /// <summary>
    /// Scrolls so the focused control plus a 16-pixel margin is inside the viewport. Example: top
    /// at 5 gives oben=-11, so Wert drops by 11 but never below 0. A bottom at 620 in a 600-high
    /// host raises Wert by 36.
    /// </summary>
    private void ZeigeStartSteuerelement(Control c)
    {
        int hV = seitenHost.ClientSize.Height;
        int oben = c.Top - Skala.Px(16);
        int unten = c.Bottom + Skala.Px(16);
        if (oben < 0) startBalken.Wert = Math.Max(0, startBalken.Wert + oben);
        else if (unten > hV) startBalken.Wert = startBalken.Wert + unten - hV;
    }

    /// <summary>
    /// Reads the same folder as the recordings page and passes the rows and any error text to the
    /// start page's recent list.
    /// </summary>
    private void AktualisiereLetzte()
    {
        string fehler;
        List<MitschnittZeile> zeilen = Mitschnitte.Lies(AusgabeOrdner, out fehler);
        letzte.Setze(zeilen, fehler);
    }
}

/*
 * Runs the live-log page, the recording marker and the background jobs of the recordings page.
 * Live log: the page is built once, laid out by hand from the page host's size, and refreshed by
 * AktualisiereLivelog from a snapshot of the current live log. That snapshot is filtered into two
 * virtual lists, one for messages and one for PGN/source summaries. A rebuild happens only when
 * the log, its version, the device version, the filter or the view changes; the ll* fields hold
 * what was last shown. Marker: markers go to a CSV beside the trace file, with frame number and
 * time read under z.Sperre. Background jobs: one job at a time runs on a worker thread, and its
 * result or exception comes back to the UI thread through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

public sealed partial class Fenster : Form
{
    // --- Live-Protokoll --------------------------------------------------------------------
    Control BaueSeiteLivelog()
    {
        // Creates every control of the page without positions; LegeLivelogAus places them later,
        // on Resize while this page is current and at the end of every refresh.
        seiteLivelog = new Panel { Dock = DockStyle.Fill, BackColor = Farben.Fenster };
        kopfLivelog = new Seitenkopf(false, "misaZa", "Bus live mitlesen", null);
        btnLlPause = NeuerKnopf("Pause", KnopfStil.Haupt, Symbol.Keins, "",
            delegate { SchaltePause(); });
        // Both captions are registered because AktualisiereLivelog switches the text between
        // "Pause" and "Weiter" depending on the log state.
        btnLlPause.MesseTexte(new[] { "Pause", "Weiter" }, new[] { "", "" });
        btnLlPause.AccessibleName = "Pause oder Weiter";
        btnLlKopieren = NeuerKnopf("Kopieren", KnopfStil.Geist, Symbol.Kopieren, "",
            delegate { KopiereLivelog(); });
        btnLlNachrichten = NeuerKnopf("Nachrichten", KnopfStil.Text, Symbol.Keins, "",
            delegate { SetzeLlAnsicht(false); });
        btnLlNachrichten.Markiert = true;
        btnLlSumme = NeuerKnopf("Zusammenfassung", KnopfStil.Text, Symbol.Keins, "",
            delegate { SetzeLlAnsicht(true); });
        btnLlNachrichten.Reiter = true;
        btnLlSumme.Reiter = true;
        btnLlNachrichten.AccessibleName = "Ansicht Nachrichten";
        btnLlSumme.AccessibleName = "Ansicht Zusammenfassung";
        lblLlFilter = Absatz.Feldname("Filter");
        txtLlFilter = new EingabeFeld();
        txtLlFilter.Beschrifte("Filter für das Live-Protokoll, leer lassen für alle Nachrichten. Beispiel: pgn=FE48 quelle=80");
        // The filter is re-parsed on every text change; invalid input only reports an error and
        // leaves the previously accepted filter active.
        txtLlFilter.Geaendert += delegate { LiesLlFilter(); };
        hintLivelog = new HinweisZeile(3);
        infoLivelog = new ZustandsZeile();
        datenLivelog = Absatz.Hilfe(LlDatenHinweis);
        // The message list draws through LlNachrichtAnzeige, which strips trailing raw bytes from
        // the content column, while copying uses LlNachrichtZelle with the full text.
        listeLlNachrichten = BaueLlListe("Nachrichten", new[] {
            new Spalte("Zeit (s)", 72, true), new Spalte("PGN", 58, false),
            Waechst(new Spalte("Name", 130, false)), Waechst(new Spalte("Quelle", 100, false)),
            new Spalte("Ziel", 50, false), new Spalte("Länge", 58, true),
            new Spalte("Inhalt", 0, false) }, LlNachrichtAnzeige);
        // The summary list uses the same cell function for display and for copying, so both show
        // identical text.
        listeLlSumme = BaueLlListe("Zusammenfassung", new[] {
            new Spalte("PGN", 64, false), new Spalte("Name", 0, false),
            Waechst(new Spalte("Quelle", 200, false)), new Spalte("Anzahl", 90, true),
            new Spalte("Rate (1/s)", 110, true) }, LlSummeZelle);
        // Both lists start with the "no recording" text until AktualisiereLivelog or ZeigeLlLeer
        // replaces it.
        listeLlNachrichten.SetzeLeer(Stufe.Info, LlLeerKeineAufnahme);
        listeLlSumme.SetzeLeer(Stufe.Info, LlLeerKeineAufnahme);
        listeLlSumme.Visible = false;
        Control[] kinder = { kopfLivelog, btnLlPause, btnLlKopieren, btnLlNachrichten,
            btnLlSumme, lblLlFilter, txtLlFilter, hintLivelog, infoLivelog, datenLivelog,
            listeLlNachrichten, listeLlSumme };
        foreach (Control k in kinder)
        {
            seiteLivelog.Controls.Add(k);
        }
        // Tab order follows the visual order from the header down to the two lists.
        Tabfolge(kopfLivelog, btnLlPause, btnLlKopieren, btnLlNachrichten, btnLlSumme,
            lblLlFilter, txtLlFilter, hintLivelog, infoLivelog, datenLivelog,
            listeLlNachrichten, listeLlSumme);
        // Layout is skipped while another page is shown; AktualisiereLivelog lays the page out
        // again at the end of each refresh.
        seiteLivelog.Resize += delegate { if (aktuelleSeite == Seite.LiveProtokoll) LegeLivelogAus(); };
        return seiteLivelog;
    }

    /// <summary>
    /// Changes the column in place and returns it, so it can be wrapped around a constructor inside
    /// an array initializer.
    /// </summary>
    static Spalte Waechst(Spalte s)
    {
        s.Waechst = true;
        return s;
    }

    static ListeFlach BaueLlListe(string name, Spalte[] spalten, ZeilenQuelle quelle)
    {
        ListeFlach liste = new ListeFlach(spalten, Farben.Normal(10f));
        liste.AccessibleName = name;
        liste.Quelle(quelle);
        return liste;
    }

    void LegeLivelogAus()
    {
        // Guards against calls before the page or the host exist; the rows below are then stacked
        // top-down by advancing y.
        if (seiteLivelog == null || listeLlSumme == null || seitenHost == null)
        {
            return;
        }
        Size inhalt = seitenHost.ClientSize;
        int rand = SeitenRand();
        int breite = SeitenBreite(inhalt.Width);
        int y = Skala.Px(28);
        // The header is narrowed by the width of both buttons plus a 10 px gap, but never below
        // 100 px.
        int kopfbreite = btnLlPause.Width + btnLlKopieren.Width + Skala.Px(10);
        kopfLivelog.SetBounds(rand, y, Math.Max(100, breite - kopfbreite), kopfLivelog.Height);
        // Centres the buttons vertically on the header. Pause sits at the right edge, 3 px past
        // it, and Kopieren sits 10 px to its left.
        int by = y + (kopfLivelog.Height - btnLlPause.Height) / 2;
        btnLlPause.Location = new Point(rand + breite - btnLlPause.Width + Skala.Px(3), by);
        btnLlKopieren.Location = new Point(btnLlPause.Left - Skala.Px(10) - btnLlKopieren.Width, by);
        y += kopfLivelog.Height + Skala.Px(12);
        // Ansicht und Filter nebeneinander, wenn der Filter daneben noch Platz hat; sonst
        // rückt der Filter in eine eigene Zeile.
        btnLlNachrichten.Location = new Point(rand - Skala.Px(25), y);
        btnLlSumme.Location = new Point(btnLlNachrichten.Right - Skala.Px(25)
            + Skala.Px(16), y);
        // The filter first tries to sit in the same row, right of the view tabs with a 20 px gap.
        int filterx = btnLlSumme.Right + Skala.Px(20);
        int feldnamebreite = Zeichnen.Breite("Filter", Farben.Fett(10.5f)) + Skala.Px(14);
        // Worked example at scale 1: rand 40, breite 600, filterx 300, label 60 gives 40+600-360 =
        // 280 px, so the filter stays inline. With breite 500 it gives 180 px, below 220, so the
        // filter moves to its own row at rand with 500-60 = 440 px.
        int filterbreite = rand + breite - (filterx + feldnamebreite);
        int zeilenhoehe = Math.Max(btnLlNachrichten.Height, EingabeFeld.Hoehe);
        if (filterbreite < Skala.Px(220))
        {
            y += btnLlNachrichten.Height + Skala.Px(8);
            filterx = rand;
            filterbreite = breite - feldnamebreite;
        }
        // The label is centred vertically on the input field, using the height it needs at the
        // label width.
        lblLlFilter.SetBounds(filterx, y + (EingabeFeld.Hoehe - lblLlFilter.HoeheFuer(feldnamebreite)) / 2,
            feldnamebreite, lblLlFilter.HoeheFuer(feldnamebreite));
        txtLlFilter.SetBounds(filterx + feldnamebreite, y, Math.Max(100, filterbreite), EingabeFeld.Hoehe);
        // Advances by the taller of tab row and input field. When the filter wrapped, y already
        // includes the tab row.
        y += zeilenhoehe + Skala.Px(4);
        hintLivelog.SetBounds(rand, y, breite, hintLivelog.Height);
        y += hintLivelog.Height + Skala.Px(4);
        infoLivelog.SetBounds(rand, y, breite, infoLivelog.Height);
        y += infoLivelog.Height + Skala.Px(2);
        int datenhoehe = datenLivelog.HoeheFuer(breite);
        datenLivelog.SetBounds(rand, y, breite, datenhoehe);
        y += datenhoehe + Skala.Px(10);
        // The list fills the remaining height down to 14 px above the host's bottom edge, at least
        // 120 px. Both lists get the same rectangle because only one is visible at a time.
        Rectangle listenbereich = new Rectangle(rand, y, ListenBreite(breite),
            Math.Max(Skala.Px(120), inhalt.Height - Skala.Px(14) - y));
        listeLlNachrichten.SetBounds(listenbereich.X, listenbereich.Y, listenbereich.Width, listenbereich.Height);
        listeLlSumme.SetBounds(listenbereich.X, listenbereich.Y, listenbereich.Width, listenbereich.Height);
    }

    void SetzeLlAnsicht(bool summe)
    {
        // Forces a rebuild because the info line text depends on which view is active, even if the
        // log has not changed.
        llSumme = summe;
        btnLlNachrichten.Markiert = !summe;
        btnLlSumme.Markiert = summe;
        listeLlNachrichten.Visible = !summe;
        listeLlSumme.Visible = summe;
        llNeuBauen = true;
        AktualisiereLivelog();
    }

    void SchaltePause()
    {
        // Without live data there is no log to pause, so only a notice is shown.
        Livedaten live = z.Live;
        if (live == null)
        {
            Melde(Seite.LiveProtokoll, Stufe.Info, "Keine Aufnahme aktiv: Es gibt nichts anzuhalten.", 6);
            return;
        }
        // Toggles the pause state; the forced rebuild then updates the button caption and the
        // "Pausiert" info line.
        if (live.Livelog.Pausiert)
        {
            live.Livelog.Weiter();
        }
        else
        {
            live.Livelog.Pausiere();
        }
        llNeuBauen = true;
        AktualisiereLivelog();
    }

    void LiesLlFilter()
    {
        // Checking happens in two stages: a syntax parse, then LivelogAnsicht.Pruefe. Either
        // failure returns before llFilter is touched.
        Rahmenfilter f;
        string fehler;
        if (!Rahmenfilter.Lies(txtLlFilter.Text, out f, out fehler))
        {
            Melde(Seite.LiveProtokoll, Stufe.Fehler, fehler, 0);
            return;
        }
        string pruefFehler = LivelogAnsicht.Pruefe(f);
        if (pruefFehler != null)
        {
            Melde(Seite.LiveProtokoll, Stufe.Fehler, pruefFehler, 0);
            return;
        }
        // A valid filter clears the page's pending own text and the hint, so an earlier filter
        // error disappears.
        eigenText[(int)Seite.LiveProtokoll] = null;
        hintLivelog.Leere();
        // An empty filter is stored as null, which the filter calls receive as "no filter".
        llFilter = f.IstLeer ? null : f;
        llNeuBauen = true;
        AktualisiereLivelog();
    }

    void KopiereLivelog()
    {
        // Copies exactly the filtered rows of the current view in displayed order, newest message
        // first, with untruncated content.
        IList<string[]> zeilen = new List<string[]>();
        int n = llSumme ? llSummen.Count : llZeilen.Count;
        for (int i = 0; i < n; i++)
        {
            zeilen.Add(llSumme ? LlSummeZelle(i) : LlNachrichtZelle(i));
        }
        if (zeilen.Count == 0)
        {
            MeldeKopiert(Seite.LiveProtokoll, TextAnsicht.KopierErgebnis.Leer);
            return;
        }
        // The header row matches the view being copied.
        string text = LivelogAnsicht.KopierText(zeilen, llSumme ? LivelogAnsicht.KopfSumme : LivelogAnsicht.KopfNachrichten);
        try
        {
            // Clipboard failures of these three kinds are all reported as "locked"; nothing else
            // is caught here.
            Clipboard.SetText(text);
            MeldeKopiert(Seite.LiveProtokoll, TextAnsicht.KopierErgebnis.Kopiert);
        }
        catch (ExternalException)
        {
            MeldeKopiert(Seite.LiveProtokoll, TextAnsicht.KopierErgebnis.Gesperrt);
        }
        catch (ArgumentException)
        {
            MeldeKopiert(Seite.LiveProtokoll, TextAnsicht.KopierErgebnis.Gesperrt);
        }
        catch (ThreadStateException)
        {
            MeldeKopiert(Seite.LiveProtokoll, TextAnsicht.KopierErgebnis.Gesperrt);
        }
    }

    // Zeile i der angezeigten Liste. Der Bus schreibt neu nach unten, die Liste zeigt neu
    // nach oben (index 0): Durch den Verlauf laufen, heißt von hinten nach vorn zählen.
    string[] LlNachrichtZelle(int index)
    {
        // Reverses the index, e.g. with 5 rows index 0 maps to row 4, the newest. Out-of-range
        // indexes yield 7 empty cells, one per message column.
        int zeile = llZeilen.Count - 1 - index;
        if (zeile < 0 || zeile >= llZeilen.Count)
        {
            return new string[7];
        }
        return LivelogAnsicht.Zellen(llZeilen[zeile], llGeraete);
    }

    string[] LlNachrichtAnzeige(int index)
    {
        // Column 6 is the content column; only the displayed copy is shortened.
        string[] zelle = LlNachrichtZelle(index);
        if (zelle.Length > 6 && zelle[6] != null)
        {
            zelle[6] = OhneBytes(zelle[6]);
        }
        return zelle;
    }

    // Schneidet Rohbytes ab, die hinter " · " oder ": " an den Inhalt angehängt sind.
    internal static string OhneBytes(string inhalt)
    {
        // " · " is tried before ": ", each at its last occurrence. "Speed: 12.5 · 0A FF" becomes
        // "Speed: 12.5", and "Status: 01 02" becomes "Status". stelle > 0 keeps a separator at
        // position 0 from cutting everything.
        foreach (string abstand in new[] { " · ", ": " })
        {
            int stelle = inhalt.LastIndexOf(abstand, StringComparison.Ordinal);
            // The tail must consist only of uppercase hex digits and spaces; otherwise the next
            // separator is tried and finally the text is returned unchanged.
            if (stelle > 0 && SindBytes(inhalt.Substring(stelle + abstand.Length)))
            {
                return inhalt.Substring(0, stelle);
            }
        }
        return inhalt;
    }

    static bool SindBytes(string text)
    {
        // An empty tail does not count as bytes, so text ending in a separator stays whole.
        if (text.Length == 0)
        {
            return false;
        }
        foreach (char c in text)
        {
            // Lowercase hex letters fail this test, so such a tail is not treated as bytes.
            if (c != ' ' && (c < '0' || c > '9') && (c < 'A' || c > 'F'))
            {
                return false;
            }
        }
        return true;
    }

    static string Nachrichten(long n)
    {
        // Singular only for exactly 1; 0 and all other counts use the plural.
        return Anzeige.Zahl(n) + (n == 1 ? " Nachricht" : " Nachrichten");
    }

    string[] LlSummeZelle(int index)
    {
        // Out-of-range indexes yield 5 empty cells, one per summary column.
        if (index < 0 || index >= llSummen.Count)
        {
            return new string[5];
        }
        return LivelogAnsicht.ZellenSumme(llSummen[index], llGeraete);
    }

    void AktualisiereLivelog()
    {
        // Refreshing is only done while the page is visible; when it is opened again, the version
        // check sees what changed meanwhile.
        if (seiteLivelog == null || !seiten[(int)Seite.LiveProtokoll].Visible)
        {
            return;
        }
        Livedaten live = z.Live;
        Livelog log = live == null ? null : live.Livelog;
        // ZeigeLlLeer returns true only when a log exists, which also means live is not null
        // below.
        if (!ZeigeLlLeer(log))
        {
            return;
        }
        long version = log.Version;
        long geraeteversion = live.Aktuell.Version;
        // Skips the rebuild when the same log object, the same log and device versions are still
        // current and nothing forced a rebuild.
        if (!llNeuBauen && log == llQuelle && version == llGesehen && geraeteversion == llGeraeteStand)
        {
            return;
        }
        llNeuBauen = false;
        llQuelle = log;
        llGesehen = version;
        llGeraeteStand = geraeteversion;
        // Device names are rebuilt each time because the source columns show them and the device
        // version may have changed.
        llGeraete = LivelogAnsicht.Geraetenamen(live.Aktuell.Isobus);
        LivelogStand stand = log.Lies();
        llZeilen = LivelogAnsicht.Filtere(stand.Zeilen, llFilter);
        llSummen = LivelogAnsicht.FiltereSummen(stand.Summen, llFilter);
        // A total of 0 means nothing has arrived yet; otherwise an empty list means the filter
        // hides everything.
        string leerText = stand.Gesamt == 0 ? LlLeerWartet : LlLeerFilter;
        listeLlNachrichten.SetzeLeer(Stufe.Info, leerText);
        // Auch wer gerade die Zusammenfassung liest, soll den Grund für die leere Liste sehen.
        listeLlSumme.SetzeLeer(Stufe.Info, leerText);
        listeLlNachrichten.Setze(llZeilen.Count, -1);
        listeLlSumme.Setze(llSummen.Count, -1);
        btnLlPause.Text = stand.Pausiert ? "Weiter" : "Pause";
        btnLlPause.Invalidate();
        infoLivelog.Setze(stand.Pausiert ? "Pausiert" : "", Farben.Warnung, InfoText(stand));
        LegeLivelogAus();
    }

    bool ZeigeLlLeer(Livelog log)
    {
        // Returns true when there is a log to show. Otherwise it clears the page once and returns
        // false.
        if (log != null)
        {
            return true;
        }
        // null source with version -2 marks "already cleared", so repeated calls without a
        // recording do no list or layout work.
        if (llQuelle == null && llGesehen == -2L)
        {
            return false;
        }
        // Resetting llQuelle also makes the next recording's log differ from it, forcing a full
        // rebuild.
        llQuelle = null;
        llGesehen = -2L;
        llNeuBauen = false;
        llZeilen = new List<LivelogZeile>();
        llSummen = new List<LivelogSumme>();
        listeLlNachrichten.SetzeLeer(Stufe.Info, LlLeerKeineAufnahme);
        listeLlSumme.SetzeLeer(Stufe.Info, LlLeerKeineAufnahme);
        listeLlNachrichten.Setze(0, -1);
        listeLlSumme.Setze(0, -1);
        btnLlPause.Text = "Pause";
        btnLlPause.Invalidate();
        infoLivelog.Setze("", Farben.Warnung, "");
        LegeLivelogAus();
        return false;
    }

    string InfoText(LivelogStand st)
    {
        // Example in the message view with a filter: "12 von 500 Nachrichten im Puffer, neueste
        // oben", counting shown rows against the whole buffer.
        string sicht = llSumme
            ? Anzeige.Zahl(llSummen.Count) + " von " + Anzeige.Zahl(st.Summen.Length) + " PGN/Quelle-Paaren"
            : Anzeige.Zahl(llZeilen.Count) + " von " + Anzeige.Zahl(st.Zeilen.Length) + " Nachrichten im Puffer, neueste oben";
        // While paused the count since the pause is put in front, e.g. "3 Nachrichten seit Pause ·
        // …".
        string zeile = st.Pausiert ? Nachrichten(st.SeitPause) + " seit Pause · " + sicht : sicht;
        // Dropped old messages only matter to the message list, so that note is hidden in the
        // summary view.
        if (st.Verworfen > 0 && !llSumme)
        {
            zeile += " · " + Anzeige.Zahl(st.Verworfen) + " ältere verworfen";
        }
        // The summary overflow count is shown in both views.
        if (st.SummenVerworfen > 0)
        {
            zeile += " · " + Nachrichten(st.SummenVerworfen) + " ohne Platz in der Zusammenfassung";
        }
        return zeile;
    }

    static string Bereinige(string text)
    {
        // Semicolons are the marker file's column separator and line breaks would split a row.
        // CRLF is replaced first so it becomes one space, not two.
        return text.Replace(";", ",").Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
    }

    // --- Marke -----------------------------------------------------------------------------
    void MarkeRueckmeldung(Stufe stufe, string text)
    {
        // The hint always gets the text; on other pages it is also shown at the bottom, because
        // the hint is not visible there.
        hintMarke.Setze(stufe, text);
        if (aktuelleSeite != Seite.Aufnahme)
        {
            MeldeUnten(stufe, text);
        }
    }

    void AktualisiereVorschlaege()
    {
        leisteMarke.Setze(Einstellungen.Aktuell.Vorschlaege);
    }

    void NimmVorschlag(string vorschlag)
    {
        txtMarke.Text = vorschlag;
        SetzeMarkierung();
    }

    bool NimmZiffer(Keys taste)
    {
        // Returns true only when the key was used. Only on the recording page; Ctrl or Shift
        // combinations are left alone.
        if (aktuelleSeite != Seite.Aufnahme || (taste & (Keys.Control | Keys.Shift)) != 0)
        {
            return false;
        }
        // In einem Textfeld schreibt eine Ziffer ohne Alt-Taste in den Text.
        if ((taste & Keys.Alt) == 0 && ActiveControl is TextBoxBase)
        {
            return false;
        }
        // Digits 1–9 from the top row or the number pad map to suggestions 0–8.
        Keys koerper = taste & Keys.KeyCode;
        for (int i = 0; i < 9; i++)
        {
            if (koerper != (Keys.D1 + i) && koerper != (Keys.NumPad1 + i))
            {
                continue;
            }
            // If no suggestion exists at that slot, the key is not consumed and takes its normal
            // effect.
            string vorschlag = leisteMarke.Vorschlag(i);
            if (vorschlag == null)
            {
                return false;
            }
            NimmVorschlag(vorschlag);
            return true;
        }
        return false;
    }

    void SetzeMarkierung()
    {
        // The rules for the current state decide whether marking is allowed; otherwise the user is
        // told to start a recording.
        if (!Bedienregeln.Fuer(zustand, startmenueNoetig).Markierung)
        {
            MarkeRueckmeldung(Stufe.Info, Meldetext.Zwei("Markierungen gibt es nur während einer Aufnahme.",
                "Erst die Aufnahme starten (F5)."));
            return;
        }
        // Invalid text leaves the input in place and returns focus to it, so it can be corrected.
        string fehler = Eingaben.PruefeMarkierung(txtMarke.Text);
        if (fehler != null)
        {
            MarkeRueckmeldung(Stufe.Warnung, fehler);
            txtMarke.Fokus();
            return;
        }
        // Nummer und Zeit des letzten Rahmens werden gemeinsam unter der Sperre gelesen,
        // damit die Markierung zum Mitschnitt passt.
        long nummer;
        double trcMs;
        lock (z.Sperre)
        {
            nummer = z.LetzteNummer;
            trcMs = z.LetzteMs;
        }
        // Run time is read outside the lock, so it may differ slightly from the frame number and
        // time read above.
        double sekunden = z.LaufSekunden();
        // The counter advances even if writing fails, so numbers in messages keep counting every
        // attempt.
        markerNummer++;
        string text = txtMarke.Text.Trim();
        DateTime jetzt = DateTime.Now;
        string uhr = jetzt.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        // Die Markierung wird auch dann gemerkt, wenn die Datei nicht geschrieben werden kann.
        markierungen.Add(new[] { uhr, text });
        bool geschrieben = SchreibeMarkierung(uhr, sekunden, nummer, trcMs, text);
        MarkeRueckmeldung(geschrieben ? Stufe.Ok : Stufe.Fehler,
            geschrieben
                ? Meldetext.Zwei("Markierung " + markerNummer + " um " + uhr, text.Length > 0 ? text : "ohne Text")
                : Meldetext.Zwei("Markierung nicht gespeichert.",
                    "Platz und Schreibrecht im Ordner prüfen (siehe Protokoll)."));
        txtMarke.Leere();
        if (aktuelleSeite == Seite.Aufnahme)
        {
            txtMarke.Fokus();
        }
    }

    bool SchreibeMarkierung(string uhr, double sekunden, long nummer, double trcMs, string text)
    {
        // Only IO and access errors are turned into false; other exceptions reach the caller.
        try
        {
            // The file is opened lazily on the first marker. If opening fails, markerDatei stays
            // null and the next marker tries again.
            if (markerDatei == null)
            {
                string pfad;
                lock (z.Sperre)
                {
                    // The path is read under the lock. The trace path gets its extension replaced,
                    // e.g. "x.trc" becomes "x.marker.csv".
                    pfad = Path.ChangeExtension(z.TrcPfad, ".marker.csv");
                }
                // An existing file is overwritten and written as UTF-8 with a byte order mark; the
                // header columns match the row format below.
                markerDatei = new StreamWriter(pfad, false, new UTF8Encoding(true));
                markerDatei.WriteLine("Uhrzeit;Sekunden_seit_Start;Rahmennummer;Trc_Zeit_ms;Text");
            }
            markerDatei.WriteLine(uhr + ";" + sekunden.ToString("F3", CultureInfo.InvariantCulture)
                + ";" + nummer.ToString(CultureInfo.InvariantCulture)
                + ";" + trcMs.ToString("F3", CultureInfo.InvariantCulture)
                + ";" + Bereinige(text));
            // Flushes after every marker so each line is on disk even if the program ends without
            // closing the file.
            markerDatei.Flush();
            return true;
        }
        catch (IOException e)
        {
            z.Melde("Markierung konnte nicht gespeichert werden: " + e.Message);
            return false;
        }
        catch (UnauthorizedAccessException e)
        {
            z.Melde("Markierung konnte nicht gespeichert werden: " + e.Message);
            return false;
        }
    }

    void SchliesseMarkierungsdatei()
    {
        // Does nothing when no marker was written.
        if (markerDatei == null)
        {
            return;
        }
        try
        {
            markerDatei.Close();
        }
        catch (IOException e)
        {
            z.Melde("Markierungsdatei konnte nicht geschlossen werden: " + e.Message);
        }
        // Cleared even when Close failed, so a later marker opens a fresh file.
        markerDatei = null;
    }

    // --- Aktionen auf der Seite Mitschnitte --------------------------------------------------
    void BaueAktionen()
    {
        // Creates the action buttons of the recordings page and adds them; their positions are not
        // set here.
        btnAuswerten = NeuerKnopf("Auswerten", KnopfStil.Haupt, Symbol.Protokoll, "",
            delegate { Auswerten(); });
        btnExport = NeuerKnopf("Exportieren", KnopfStil.Geist, Symbol.Datei, "",
            delegate { SchalteExport(); });
        btnVergleich = NeuerKnopf("Vergleichen", KnopfStil.Geist, Symbol.Pfeil, "",
            delegate { Vergleichen(); });
        btnPaket = NeuerKnopf("Weitergabe-Paket", KnopfStil.Geist, Symbol.Ordner, "",
            delegate { ErstellePaket(); });
        btnEinlesen = NeuerKnopf("Datei einlesen…", KnopfStil.Geist, Symbol.Datei, "",
            delegate { WaehleUndLeseEin(); });
        // Both comparison captions are registered because SetzeVergleichA switches between them.
        btnVergleich.MesseTexte(new[] { VergleichKnopfText(false), VergleichKnopfText(true) }, new[] { "", "" });
        btnVergleichAbbruch = NeuerKnopf("Vergleich abbrechen", KnopfStil.Text, Symbol.Schliessen, "",
            delegate { SetzeVergleichA(null, ""); });
        Tipp.Setze(btnAuswerten, "Bericht über Geräte, Teilbreiten und die Brauchbarkeit der Aufnahme");
        Tipp.Setze(btnExport, "Als Tabelle (CSV) oder candump-Datei speichern");
        Tipp.Setze(btnVergleich, "Zwei Mitschnitte gegenüberstellen");
        Tipp.Setze(btnPaket, "Ordner mit Daten und Prüfsummen zum Weitergeben");
        Tipp.Setze(btnEinlesen, "Mitschnitt eines anderen Programms in den Speicherordner kopieren: PCAN-.trc, candump -l oder Vector-.asc");
        Control[] kinder = { btnAuswerten, btnExport, btnVergleich, btnPaket, btnEinlesen, btnVergleichAbbruch };
        foreach (Control k in kinder)
        {
            seiteMitschnitte.Controls.Add(k);
        }
    }

    // Längere Arbeiten laufen auf einem Hintergrund-Thread, das Ergebnis kommt über
    // BeginInvoke zurück ins Fenster. Es läuft immer nur eine Arbeit zugleich.
    void StarteAuftrag(Seite ort, string was, string trcPfad, Func<object> arbeit, Action<object> fertig)
    {
        // The flag is set and cleared only on the UI thread: here, and in BeendeAuftrag via
        // BeginInvoke. That keeps it to one job at a time.
        if (MeldeLaufendenAuftrag(ort))
        {
            return;
        }
        auftragLaeuft = true;
        auftragName = was;
        Melde(ort, Stufe.Info, Meldetext.Zwei(was + " läuft.", "Das Programm bleibt währenddessen bedienbar."), 0);
        // Any exception from the work is captured and handed to BeendeAuftrag instead of ending
        // the thread.
        Thread faden = new Thread(delegate()
        {
            object ergebnis = null;
            Exception fehler = null;
            try
            {
                ergebnis = arbeit();
            }
            catch (Exception e)
            {
                fehler = e;
            }
            ZurueckInsFenster(delegate { BeendeAuftrag(ort, was, trcPfad, ergebnis, fehler, fertig); });
        });
        // A background thread does not keep the process alive when the window closes.
        faden.IsBackground = true;
        faden.Name = "misaZa Auftrag";
        faden.Start();
    }

    bool MeldeLaufendenAuftrag(Seite ort)
    {
        if (!auftragLaeuft)
        {
            return false;
        }
        Melde(ort, Stufe.Warnung, Meldetext.Zwei("„" + auftragName + "“ läuft noch.", "Erst danach etwas Neues starten."), 8);
        return true;
    }

    void ZurueckInsFenster(MethodInvoker m)
    {
        try
        {
            // A disposed window cannot take BeginInvoke; the catch covers the window closing
            // between the check and the call.
            if (!IsDisposed)
            {
                BeginInvoke(m);
            }
        }
        catch (InvalidOperationException)
        {
            // Das Fenster wird gerade geschlossen: Das Ergebnis hat keinen Empfänger mehr.
        }
    }

    void BeendeAuftrag(Seite ort, string was, string trcPfad, object ergebnis, Exception fehler, Action<object> fertig)
    {
        // Cleared first so that a failure still frees the slot, and so the completion callback may
        // start a new job.
        auftragLaeuft = false;
        if (fehler == null)
        {
            try
            {
                // Exceptions thrown while showing the result are treated like failures of the work
                // itself.
                fertig(ergebnis);
                return;
            }
            catch (Exception e)
            {
                fehler = e;
            }
        }
        // Failures go to the error log beside the trace file, to z.Melde and to the page message,
        // in that order.
        Fehlerprotokoll.Schreibe(trcPfad, was + " fehlgeschlagen", fehler);
        z.Melde(was + " fehlgeschlagen: " + fehler.GetType().Name + ": " + fehler.Message);
        Melde(ort, Stufe.Fehler, Meldetext.Zwei(was + " ist fehlgeschlagen.",
            "Noch einmal versuchen. Einzelheiten im Fehlerprotokoll neben dem Mitschnitt." + UrsacheFuerAnwender(fehler)), 0);
    }

    // Nur Datei- und Rechtefehler haben eine Ursache, mit der der Anwender etwas anfangen kann.
    internal static string UrsacheFuerAnwender(Exception fehler)
    {
        // Any other exception type yields an empty string, so its message is not shown to the
        // user.
        if (!(fehler is IOException) && !(fehler is UnauthorizedAccessException))
        {
            return "";
        }
        string ursache = (fehler.Message ?? "").Trim();
        if (ursache.Length == 0)
        {
            return "";
        }
        // Example: "Access denied" becomes " Ursache: Access denied."; a message already ending in
        // a period gets none added.
        return " Ursache: " + ursache + (ursache.EndsWith(".", StringComparison.Ordinal) ? "" : ".");
    }

    bool WaehleMitschnitt(out string trcPfad, out string name)
    {
        trcPfad = null;
        name = null;
        // The index is checked against the view list, which holds the rows the list shows.
        int auswahl = listeMitschnitte.Auswahl;
        if (auswahl < 0 || auswahl >= mitschnitteAnsicht.Count)
        {
            Melde(Seite.Mitschnitte, Stufe.Info, "Erst in der Liste einen Mitschnitt wählen.", 8);
            listeMitschnitte.Focus();
            return false;
        }
        MitschnittZeile zeile = mitschnitteAnsicht[auswahl];
        name = zeile.Name;
        // A null path means the selected entry has no recording file that these actions can use.
        trcPfad = Mitschnitte.TrcPfad(AusgabeOrdner, zeile);
        if (trcPfad == null)
        {
            Melde(Seite.Mitschnitte, Stufe.Warnung, Meldetext.Zwei("Zu „" + zeile.Name + "“ gibt es keine Mitschnitt-Datei.",
                "Nur Mitschnitte (.trc, eingelesene .asc oder .candump) lassen sich auswerten, exportieren, vergleichen."), 10);
            return false;
        }
        return true;
    }

    void Auswerten()
    {
        string trc;
        string name;
        if (!WaehleMitschnitt(out trc, out name))
        {
            return;
        }
        // Analysing and saving the report both run on the worker; the trace path is given for the
        // error log.
        StarteAuftrag(Seite.Mitschnitte, "Auswerten von " + name, trc, delegate()
        {
            AuswertungErgebnis ergebnis = MitschnittArbeit.Auswerte(trc);
            if (ergebnis.Erfolg)
            {
                // A failed save is stored in BerichtFehler, so a good analysis still counts as a
                // success.
                ergebnis.BerichtFehler = MitschnittArbeit.SchreibeBericht(trc, ".bericht.md", ergebnis.Bericht, "", out ergebnis.BerichtPfad);
            }
            return ergebnis;
        }, delegate(object o) { ZeigeAuswertung((AuswertungErgebnis)o); });
    }

    void ZeigeAuswertung(AuswertungErgebnis ergebnis)
    {
        // An unsuccessful analysis only shows its error text; no report view is opened.
        if (!ergebnis.Erfolg)
        {
            Melde(Seite.Mitschnitte, Stufe.Fehler, ergebnis.Fehler, 0);
            return;
        }
        // The report is shown even when saving it failed; the warning follows afterwards.
        ZeigeAnsicht(MitschnittArbeit.Zeilen(ergebnis.Bericht), ergebnis.BerichtPfad, true);
        ZeigeVerlauf(ergebnis);
        AktualisiereMitschnitte(false);
        if (ergebnis.BerichtFehler != null)
        {
            Melde(Seite.Mitschnitte, Stufe.Warnung, Meldetext.Zwei("Bericht nicht gespeichert.", ergebnis.BerichtFehler), 0);
            return;
        }
        // Reports that may contain job data are flagged with warning level instead of OK.
        Melde(Seite.Mitschnitte, ergebnis.Hofdaten ? Stufe.Warnung : Stufe.Ok,
            ergebnis.Hofdaten
                ? Meldetext.Zwei("Ausgewertet. Der Mitschnitt kann Auftragsdaten enthalten.",
                    Anzeige.Zahl(ergebnis.Rahmen) + " Rahmen, Bericht: " + Path.GetFileName(ergebnis.BerichtPfad))
                : Meldetext.Zwei("Ausgewertet: " + Anzeige.Zahl(ergebnis.Rahmen) + " Rahmen.",
                    "Bericht gespeichert als " + Path.GetFileName(ergebnis.BerichtPfad)), 0);
    }

    internal static string VergleichKnopfText(bool aGemerkt)
    {
        return aGemerkt ? "Mit A vergleichen" : "Vergleichen";
    }

    internal static string VergleichZeilenText(string nameA)
    {
        // Empty or null name gives an empty line.
        return string.IsNullOrEmpty(nameA)
            ? ""
            : Meldetext.Zwei("A gemerkt: " + nameA + ".", "Zweiten Mitschnitt wählen, dann „Mit A vergleichen“ drücken.");
    }

    void SetzeVergleichA(string trcPfad, string name)
    {
        // Passing null forgets A. The button caption and the hint follow, and the list is redrawn.
        vergleichA = trcPfad;
        vergleichAName = name ?? "";
        btnVergleich.Text = VergleichKnopfText(trcPfad != null);
        eigenText[(int)Seite.Mitschnitte] = null;
        if (trcPfad != null)
        {
            hintMitschnitte.Setze(Stufe.Info, VergleichZeilenText(vergleichAName));
        }
        else
        {
            hintMitschnitte.Leere();
        }
        listeMitschnitte.Invalidate();
        ZeigeModus();
        LegeMitschnitteAus();
    }

    // Der erste Klick merkt Mitschnitt A, der zweite vergleicht den gewählten mit A.
    void Vergleichen()
    {
        string trcPfad;
        string name;
        if (!WaehleMitschnitt(out trcPfad, out name))
        {
            return;
        }
        // A remembered A whose file no longer exists counts as none, so the current selection
        // becomes the new A.
        if (vergleichA == null || !File.Exists(vergleichA))
        {
            SetzeVergleichA(trcPfad, name);
            return;
        }
        // Choosing A again cancels; paths are compared case-insensitively.
        if (string.Equals(vergleichA, trcPfad, StringComparison.OrdinalIgnoreCase))
        {
            SetzeVergleichA(null, "");
            Melde(Seite.Mitschnitte, Stufe.Info, "Vergleich abgebrochen.", 8);
            return;
        }
        // A and B are both valid and different here.
        StarteVergleich(vergleichA, trcPfad, name);
    }

    void StarteVergleich(string pfadA, string pfadB, string nameB)
    {
        string nameA = Path.GetFileNameWithoutExtension(pfadA);
        // The report is saved beside A with a name part taken from B; A's path also receives the
        // error log.
        StarteAuftrag(Seite.Mitschnitte, "Vergleich von " + nameA + " mit " + nameB, pfadA, delegate()
        {
            string bericht;
            string berichtPfad = null;
            string speicherFehler = null;
            string fehler = MitschnittArbeit.Vergleiche(pfadA, pfadB, out bericht);
            if (fehler == null)
            {
                speicherFehler = MitschnittArbeit.SchreibeBericht(pfadA, ".vergleich.md", bericht,
                    MitschnittArbeit.VergleichNameTeil(pfadB), out berichtPfad);
            }
            // Packs the result as the four-entry array that ZeigeVergleich reads by position.
            return new[] { fehler, bericht, berichtPfad, speicherFehler };
        }, delegate(object o) { ZeigeVergleich((string[])o); });
    }

    // Aufbau des Ergebnisses: Fehler, Bericht, Berichtspfad, Fehler beim Speichern.
    void ZeigeVergleich(string[] ergebnis)
    {
        // A is forgotten before showing the outcome, so the next click starts a new pair.
        SetzeVergleichA(null, "");
        if (ergebnis[0] != null)
        {
            Melde(Seite.Mitschnitte, Stufe.Fehler, ergebnis[0], 0);
            return;
        }
        ZeigeAnsicht(MitschnittArbeit.Zeilen(ergebnis[1]), ergebnis[2], false);
        AktualisiereMitschnitte(false);
        if (ergebnis[3] != null)
        {
            Melde(Seite.Mitschnitte, Stufe.Warnung, Meldetext.Zwei("Vergleich nicht gespeichert.", ergebnis[3]), 0);
        }
        else
        {
            Melde(Seite.Mitschnitte, Stufe.Ok, Meldetext.Zwei("Verglichen.",
                "Bericht gespeichert als " + Path.GetFileName(ergebnis[2])), 0);
        }
    }
}

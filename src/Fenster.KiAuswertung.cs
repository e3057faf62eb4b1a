/*
 * Runs the report view's AI-evaluation tab, its PDF export, the hand-off package, and the tab bar
 * with the timeline, all inside the partial Fenster form. Each AI action follows one pattern: it
 * captures its inputs, passes a worker delegate to StarteKi, and handles the returned KiErgebnis
 * in a callback that updates the shared state (kiStatus, kiSicht, kiLaeuft, kiHatAntwort,
 * kiDanachAuswerten) and posts a message. Streamed answer parts collect in kiPuffer under a lock,
 * and kiGeneration drops parts from runs that are no longer current. ZeigeKiTeile derives each
 * control's visibility from that state, and the Lege… layout methods place controls and return the
 * next free y so they can be chained.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

public sealed partial class Fenster
{
    // ---- KI-Auswertung im Bericht ---------------------------------------

    private void SpeichereKiSchluessel()
    {
        // The service and the key text are captured here, so the worker delegate only uses these
        // locals and never reads the text box.
        KiAuswertung dienst = Dienst();
        string schluessel = kiSchluesselFeld.Text;
        StarteKi(
            delegate (CancellationToken t) { return dienst.SchluesselSpeichern(schluessel); },
            delegate (KiErgebnis e)
            {
                // On failure the field keeps its text and the key panel stays open. On success the
                // field is cleared, the panel is closed and the status is reloaded.
                if (!e.Ok) { ZeigeKiFehler(e); return; }
                kiSchluesselFeld.Leere();
                kiSchluesselOffen = false;
                LadeKiStatus();
                // The success message is skipped when the reloaded status carries a Hinweis.
                if (kiStatus.Hinweis == null)
                    Melde(Seite.Mitschnitte, Stufe.Ok, "API-Schlüssel gespeichert.", 15);
            });
    }

    private void KopiereKiNutzung()
    {
        // When KopiereFuerKi returns false, no message is shown.
        if (!KopiereFuerKi("chatgpt.com/settings/usage")) return;
        Melde(Seite.Mitschnitte, Stufe.Ok, Meldetext.Zwei(
            "Adresse kopiert.", "Im Browser einfügen: chatgpt.com/settings/usage"), 20);
    }

    private void MeldeKiAb()
    {
        // The subscription state only selects which sign-out text the confirmation dialog shows.
        bool abo = kiStatus.Zustand == KiZustand.Abo;
        if (!Dialog.Zeige(this, Stufe.Info, "Abmelden?", KiTexte.AbmeldeText(abo),
            "Abmelden", "Abbrechen", true)) return;

        KiAuswertung dienst = Dienst();
        StarteKi(
            delegate (CancellationToken t) { return dienst.Abmelden(t); },
            delegate (KiErgebnis e)
            {
                // The answer is cleared and the status is reloaded before e.Ok is checked, so the
                // view is refreshed even after a failed sign-out.
                LoescheKiAntwort();
                LadeKiStatus();
                if (!e.Ok) { ZeigeKiFehler(e); return; }
                // If the result text contains "Widerruf", the sign-out counts as local only: the
                // message is shown as a warning with duration 0 instead of Ok with 15.
                bool nurLokal = e.Text != null && e.Text.IndexOf("Widerruf", StringComparison.Ordinal) >= 0;
                Melde(Seite.Mitschnitte, nurLokal ? Stufe.Warnung : Stufe.Ok,
                    e.Text ?? "Abgemeldet.", nurLokal ? 0 : 15);
            });
    }

    private void WaehleKiModell(bool danachAuswerten)
    {
        kiDanachAuswerten = danachAuswerten;
        KiAuswertung dienst = Dienst();
        Melde(Seite.Mitschnitte, Stufe.Info, "Modelle werden geladen …", 30);
        StarteKi(
            delegate (CancellationToken t) { return dienst.Modelle(t); },
            delegate (KiErgebnis e)
            {
                if (!e.Ok || e.Modelle == null || e.Modelle.Count == 0)
                {
                    kiDanachAuswerten = false;
                    if (!e.Ok) ZeigeKiFehler(e);
                    else Melde(Seite.Mitschnitte, Stufe.Warnung,
                        "Der Dienst nennt keine Modelle. Bitte später noch einmal versuchen.", 0);
                    return;
                }
                kiModelle = e.Modelle;
                // The current model is preselected. If it is not in the list, FindIndex returns -1
                // and row 0 is marked instead.
                int markiert = kiModelle.FindIndex(delegate (KiModell m) { return m.Id == kiStatus.Modell; });
                kiModellListe.Setze(kiModelle.Count, markiert < 0 ? 0 : markiert);
                // Switching kiSicht to Modellwahl makes ZeigeKiTeile and LegeKiAus show the list
                // with its two buttons in place of the ready view.
                kiSicht = KiSicht.Modellwahl;
                Melde(Seite.Mitschnitte, Stufe.Info,
                    "Modell aus der Liste wählen und übernehmen.", 20);
            });
    }

    private void UebernimmKiModell()
    {
        int i = kiModellListe.Auswahl;
        // Guards against having no selection (-1) and against an index beyond the current
        // kiModelle list.
        if (i < 0 || i >= kiModelle.Count) return;
        string id = kiModelle[i].Id;
        KiAuswertung dienst = Dienst();
        StarteKi(
            delegate (CancellationToken t) { return dienst.ModellWaehlen(id); },
            delegate (KiErgebnis e)
            {
                if (!e.Ok) { ZeigeKiFehler(e); return; }
                kiSicht = KiSicht.Bereit;
                LadeKiStatus();
                Melde(Seite.Mitschnitte, Stufe.Ok, "Modell gewählt: " + id, 15);
                // The flag is read and reset before BeginneKiAuswertung runs, so a later plain
                // model change does not start an evaluation.
                bool danach = kiDanachAuswerten;
                kiDanachAuswerten = false;
                if (danach) BeginneKiAuswertung();
            });
    }

    private void BeginneKiAuswertung()
    {
        // The checks run in this order: an empty report, then a report over MaxBerichtZeichen,
        // then a missing model. Only the first two end with an error message.
        string bericht = ansichtText.AllerText();
        if (string.IsNullOrWhiteSpace(bericht))
        {
            Melde(Seite.Mitschnitte, Stufe.Fehler, "Es gibt keinen Bericht zum Auswerten.", 0);
            return;
        }
        if (bericht.Length > KiAuswertung.MaxBerichtZeichen)
        {
            Melde(Seite.Mitschnitte, Stufe.Fehler, Meldetext.Zwei(
                "Der Bericht ist zu lang für die KI-Auswertung.",
                "Es wurde nichts gesendet."), 0);
            return;
        }
        // With no model set, the model list opens with danachAuswerten true, and UebernimmKiModell
        // calls back here once a model has been accepted.
        if (kiStatus.Modell.Length == 0)
        {
            WaehleKiModell(true);
            return;
        }

        // The generation is captured before the modal dialog. If kiGeneration changes while the
        // dialog is open, or the form is disposed, nothing is sent.
        int gen = kiGeneration;
        if (!Dialog.Zeige(this, Stufe.Info, "Bericht an OpenAI senden?",
            KiTexte.DatenschutzText(bericht.Length), "Senden", "Abbrechen", true))
            return;

        if (gen != kiGeneration || IsDisposed) return;

        KiAuswertung dienst = Dienst();
        string frage = kiFrage.Text;
        LoescheKiAntwort();
        kiHatAntwort = true;
        kiLaeuft = true;
        StarteKi(
            delegate (CancellationToken t)
            {
                // Each streamed part goes to SammleKiZuwachs tagged with the captured generation.
                // The final KiErgebnis goes to ZeigeKiErgebnis.
                return dienst.Werte(bericht, frage, delegate (string teil)
                    { SammleKiZuwachs(gen, teil); }, t);
            },
            ZeigeKiErgebnis);
        btnKiAbbruch.Focus();
        // Passes the abort button's top minus 8 scaled pixels to kiRoll.ZeigeAb.
        kiRoll.ZeigeAb(btnKiAbbruch.Top - Skala.Px(8));
    }

    // Läuft im Arbeitsfaden: die Teile werden im Puffer gesammelt und höchstens alle 100 ms
    // auf die Oberfläche gebracht. Teile einer verworfenen Auswertung fallen weg.
    private void SammleKiZuwachs(int gen, string teil)
    {
        string stand;
        lock (kiPuffer)
        {
            // Volatile.Read is used because this method runs on the worker thread while
            // kiGeneration is read here without further synchronisation.
            if (gen != Volatile.Read(ref kiGeneration)) return;
            // Every current part is appended, but a snapshot is only taken once KiTaktMs have
            // passed since the last one. Example with a last tick at 1000 ms: a part at 1040 is
            // only buffered, and a part at 1110 produces a snapshot with both parts.
            kiPuffer.Append(teil);
            long jetzt = kiUhr.ElapsedMilliseconds;
            if (jetzt - kiLetzterTakt < KiTaktMs) return;
            kiLetzterTakt = jetzt;
            // The snapshot is copied to a string inside the lock, so the UI delegate never touches
            // the StringBuilder. Parts that arrive after the last snapshot are shown by
            // ZeigeKiErgebnis, which reads the whole buffer.
            stand = kiPuffer.ToString();
        }
        AufKiOberflaeche(gen, delegate ()
        {
            // Once ZeigeKiErgebnis has cleared kiLaeuft, a late snapshot can no longer overwrite
            // the final answer.
            if (kiLaeuft) ZeigeKiAntwort(stand);
        });
    }

    private void ZeigeKiAntwort(string text)
    {
        // CRLF is normalised to LF before the split, giving one list entry per line. A lone CR
        // stays in the text.
        kiAntwort.Setze(new List<string>(text.Replace("\r\n", "\n").Split('\n')));
    }

    private void ZeigeKiErgebnis(KiErgebnis e)
    {
        kiLaeuft = false;

        // Der Puffer ist hier still, die Auswertung ist vorbei.
        string antwort;
        lock (kiPuffer) { antwort = kiPuffer.ToString(); }
        // Whatever text arrived stays visible, even after a cancellation or an error. If the run
        // is stopped before the first part, kiHatAntwort turns false and the answer area is
        // hidden.
        kiHatAntwort = antwort.Length > 0;
        ZeigeKiAntwort(antwort);

        if (e.Ok) ZeigeKiHinweis(e);
        else if (e.Abgebrochen) Melde(Seite.Mitschnitte, Stufe.Info, "Auswertung abgebrochen.", 15);
        else ZeigeKiFehler(e);
    }

    private void ZeigeKiHinweis(KiErgebnis e)
    {
        if (string.IsNullOrEmpty(e.Text)) return;
        if (e.Unvollstaendig) kiNotizText = e.Text;
        else Melde(Seite.Mitschnitte, Stufe.Warnung, e.Text, 0);
    }

    private void ZeigeKiTeile()
    {
        // The three states abgemeldet, bereit and modellwahl exclude one another, and all are
        // false when the AI tab is not visible.
        bool sichtbar = ansichtOffen && ansichtIstBericht && KiAktiv;
        kiRoll.Visible = sichtbar;
        bool abgemeldet = sichtbar && !KiAngemeldet;
        bool bereit = sichtbar && KiAngemeldet && kiSicht == KiSicht.Bereit;
        bool modellwahl = sichtbar && KiAngemeldet && kiSicht == KiSicht.Modellwahl;

        kiIntro.Visible = abgemeldet;
        // While a sign-in is running, only the wait text and its cancel button are shown. The key
        // panel also needs kiSchluesselOffen and no running sign-in.
        bool warte = abgemeldet && kiAnmeldeLaeuft;
        kiWarte.Visible = warte;
        btnKiAnmeldeAbbruch.Visible = warte;
        btnKiAnmelden.Visible = abgemeldet && !warte;
        btnKiSchluesselWahl.Visible = abgemeldet && !warte;
        bool schluessel = abgemeldet && kiSchluesselOffen && !kiAnmeldeLaeuft;
        kiSchluesselHinweis.Visible = schluessel;
        kiSchluesselFeld.Visible = schluessel;
        btnKiSchluesselSpeichern.Visible = schluessel;

        kiNutzung.Visible = bereit;
        btnKiAbmelden.Visible = bereit;
        btnKiModell.Visible = bereit;
        kiModellName.Visible = bereit;
        btnKiNutzung.Visible = bereit && kiStatus.Zustand == KiZustand.Abo;
        kiFrageName.Visible = bereit;
        kiFrage.Visible = bereit;
        btnKiAuswerten.Visible = bereit;
        // Abort is offered only during a run. Copy is offered only after a run that produced text.
        btnKiAbbruch.Visible = bereit && kiLaeuft;
        btnKiKopieren.Visible = bereit && kiHatAntwort && !kiLaeuft;
        kiNotiz.Visible = bereit && kiHatAntwort && kiNotizText.Length > 0;
        kiAntwortKopf.Visible = bereit && kiHatAntwort;
        kiAntwort.Visible = bereit && kiHatAntwort;

        kiModellListe.Visible = modellwahl;
        btnKiModellOk.Visible = modellwahl;
        btnKiModellAbbruch.Visible = modellwahl;
    }

    /// <summary>
    /// Sizes the paragraph to its height at width w and returns its bottom y, which the layout
    /// methods use as the next y.
    /// </summary>
    private static int LegeAbsatz(Absatz a, int x, int y, int w)
    {
        int h = a.HoeheFuer(w);
        a.SetBounds(x, y, w, h);
        return y + h;
    }

    // Satz und Knöpfe stehen in einer Zeile; reicht die Breite nicht, steht der Satz über den Knöpfen.
    private int LegeKiZeile(Absatz a, string text, Control[] knoepfe, int x, int y, int w)
    {
        // The measured text width gets 10 % plus 16 scaled pixels of slack. Example: 200 px of
        // text gives 220 + 16 = 236.
        int textBreite = Zeichnen.Breite(text, KiSchrift) * 11 / 10 + Skala.Px(16);
        int breiteGes = 0, hoehe = 0;
        foreach (Control k in knoepfe) { breiteGes += k.Width; hoehe = Math.Max(hoehe, k.Height); }

        if (textBreite + breiteGes > w)
        {
            y = LegeAbsatz(a, x, y, w) + Skala.Px(4);
            // Needs a non-empty array whose first entry is a KnopfFlach. Text-style buttons move
            // 25 px left, others 3 px.
            return LegeFluss(knoepfe, x - Skala.Px(((KnopfFlach)knoepfe[0]).Stil == KnopfStil.Text ? 25 : 3), y, w);
        }
        int ah = a.HoeheFuer(textBreite);
        // The paragraph and each button are centred vertically on the tallest button's height, and
        // the row's bottom is returned.
        a.SetBounds(x, y + (hoehe - ah) / 2, textBreite, ah);
        int kx = x + textBreite;
        foreach (Control k in knoepfe)
        {
            k.Location = new Point(kx, y + (hoehe - k.Height) / 2);
            kx += k.Width;
        }
        return y + hoehe;
    }

    private void LegeKiAus(int x, int y, int w, int hoehe)
    {
        // Nothing is placed unless the report view is open and the AI tab is active.
        if (!ansichtOffen || !ansichtIstBericht || !KiAktiv) return;
        int rand = Skala.Px(25);
        // The scroll area starts rand pixels left of x, so content placed at x = rand lines up
        // with x. Its height is at least 60 scaled pixels.
        kiRoll.SetBounds(x - rand, y, w + rand, Math.Max(Skala.Px(60), hoehe));
        int h = kiRoll.Height;
        int breiteInnen = Math.Max(Skala.Px(200), kiRoll.BreiteInnen - rand);
        int eng = Skala.Px(AbsatzAbstandPx);
        int gesamt;
        if (!KiAngemeldet) gesamt = LegeKiAbgemeldet(rand, 0, breiteInnen);
        else if (kiSicht == KiSicht.Modellwahl) gesamt = LegeKiModellwahl(rand, 0, breiteInnen, h);
        else gesamt = LegeKiBereit(rand, 0, breiteInnen, h, eng);
        // Content taller than the visible height gets 4 px extra so it can scroll. Otherwise the
        // height is capped at h. Example with h = 300: gesamt 298 gives 300, and gesamt 320 gives
        // 324.
        kiRoll.SetzeInhaltHoehe(gesamt > h ? gesamt + Skala.Px(4) : Math.Min(gesamt + Skala.Px(4), h));
    }

    private int LegeKiAbgemeldet(int x, int y, int w)
    {
        y = LegeAbsatz(kiIntro, x, y + Skala.Px(AbsatzAbstandPx), w) + Skala.Px(14);
        if (kiAnmeldeLaeuft)
        {
            y = LegeAbsatz(kiWarte, x, y, w) + Skala.Px(8);
            btnKiAnmeldeAbbruch.Location = new Point(x - Skala.Px(3), y);
            return y + btnKiAnmeldeAbbruch.Height;
        }
        btnKiAnmelden.Location = new Point(x - Skala.Px(3), y);
        y += btnKiAnmelden.Height + Skala.Px(6);
        // The key button sits 25 px left of x, against 3 px for the sign-in button, matching the
        // offsets used for text-style buttons in LegeKiZeile.
        btnKiSchluesselWahl.Location = new Point(x - Skala.Px(25), y);
        y += btnKiSchluesselWahl.Height;
        if (!kiSchluesselOffen) return y;

        y = LegeAbsatz(kiSchluesselHinweis, x, y + Skala.Px(6), w) + Skala.Px(8);
        // The key field never grows wider than 560 scaled pixels.
        kiSchluesselFeld.SetBounds(x, y, Math.Min(w, Skala.Px(560)), EingabeFeld.Hoehe);
        y += EingabeFeld.Hoehe + Skala.Px(AbsatzAbstandPx);
        btnKiSchluesselSpeichern.Location = new Point(x - Skala.Px(3), y);
        return y + btnKiSchluesselSpeichern.Height;
    }

    private int LegeKiNutzung(int x, int y, int w, bool abo)
    {
        string text = KiNutzungText;
        int[] tinte = Zeichnen.Tinte(text, KiSchrift);
        int hoehe = Math.Max(btnKiAbmelden.Height, abo ? btnKiNutzung.Height : 0);

        // Ein kurzer Satz sitzt neben den Knöpfen, er bricht nur, wenn es nicht geht.
        int textBreite = Zeichnen.Breite(text, KiSchrift) * 21 / 20 + Skala.Px(8);
        // With a subscription, the usage button is placed 14 px right of tinte[1] from
        // Zeichnen.Tinte, shifted by the button's SichtLinks.
        int tinteX = x + tinte[1] + Skala.Px(14) - btnKiNutzung.SichtLinks;
        int abmeldeX = x + w - btnKiAbmelden.Width;
        // The row stays single when the usage button (with a subscription) or the text (without
        // one) ends at or before the sign-out button's left edge. Otherwise LegeKiZeile places it,
        // listing the usage button first.
        bool nebeneinander = (abo ? tinteX + btnKiNutzung.Width : x + textBreite) <= abmeldeX;

        if (!nebeneinander)
            return LegeKiZeile(kiNutzung, text,
                abo ? new Control[] { btnKiNutzung, btnKiAbmelden } : new Control[] { btnKiAbmelden }, x, y, w);

        if (abo)
            textBreite = Math.Min(textBreite, tinteX + btnKiNutzung.SichtLinks - x);

        int th = kiNutzung.HoeheFuer(textBreite);
        int mitte = y + (hoehe - btnKiAbmelden.Height) / 2;
        // The text is aligned to the sign-out button's baseline, not centred.
        kiNutzung.SetBounds(x, mitte + btnKiAbmelden.Grundlinie - kiNutzung.Grundlinie, textBreite, th);
        if (abo)
            btnKiNutzung.Location = new Point(tinteX, y + (hoehe - btnKiNutzung.Height) / 2);
        btnKiAbmelden.Location = new Point(abmeldeX, mitte);
        return y + hoehe;
    }

    private int LegeKiModellZeile(int x, int y, int w)
    {
        // Knopf und Modellkennung teilen sich die Zeile, nur wenn der Platz nicht reicht,
        // steht der Knopf eine Zeile tiefer.
        bool gesetzt = kiStatus.Modell.Length > 0;
        string marke = gesetzt ? "Modell: " : "";
        string kennung = gesetzt ? kiStatus.Modell : KiModellText;
        int knopfRand = w - btnKiModell.Width - Skala.Px(AbsatzAbstandPx);
        // Button and model share a row only if at least 120 scaled pixels remain left of the
        // button.
        bool nebeneinander = knopfRand >= Skala.Px(120);

        int platz = (nebeneinander ? knopfRand : w) - Skala.Px(16);
        // Measuring the label with and without a trailing "M" gives its width including the
        // trailing space.
        int markeBreite = Zeichnen.Breite(marke + "M", KiSchrift) - Zeichnen.Breite("M", KiSchrift);
        string text = marke + Zeichnen.KuerzeWort(kennung, KiSchrift, Math.Max(Skala.Px(40), platz * 10 / 11 - markeBreite));
        kiModellName.Setze(text);
        kiModellName.AccessibleDescription = KiModellText;
        int textBreite = Zeichnen.Breite(text, KiSchrift) * 11 / 10 + Skala.Px(16);

        if (!nebeneinander)
        {
            y = LegeAbsatz(kiModellName, x, y, w) + Skala.Px(4);
            btnKiModell.Location = new Point(x + w - btnKiModell.Width, y);
            return y + btnKiModell.Height;
        }
        btnKiModell.Location = new Point(x + w - btnKiModell.Width, y);
        kiModellName.SetBounds(x, y + btnKiModell.Grundlinie - kiModellName.Grundlinie, textBreite, kiModellName.HoeheFuer(textBreite));
        return y + btnKiModell.Height;
    }

    private int LegeKiBereit(int x, int y, int w, int sicht, int luft)
    {
        int eng = Skala.Px(6);
        // abmeldeEin is the part of the sign-out button right of its visible edge, less 3 px. Rows
        // below the usage row lose that width, so their right edges meet the visible edge.
        int abmeldeEin = Math.Max(0, btnKiAbmelden.Width - btnKiAbmelden.SichtRechts - Skala.Px(3));
        y = LegeKiNutzung(x, y, w, kiStatus.Zustand == KiZustand.Abo) + Skala.Px(2);
        w -= abmeldeEin;

        y = LegeKiModellZeile(x, y, w) + eng;
        y = LegeAbsatz(kiFrageName, x, y, w) + Skala.Px(2);
        y = LegeKiFrage(x, y, w, eng);

        if (!kiHatAntwort) return y;
        return LegeKiAntwort(x, y + eng, w, sicht);
    }

    private int LegeKiFrage(int x, int y, int w, int eng)
    {
        List<Control> knoepfe = new List<Control> { btnKiAuswerten };
        // Relies on ZeigeKiTeile having set the abort button's visibility before layout runs.
        if (btnKiAbbruch.Visible) knoepfe.Add(btnKiAbbruch);

        // Die Knöpfe sitzen am rechten Rand, rechtsbündig hinter dem Feld.
        int knoepfeBreite = 0, kh = 0;
        int spalt = Skala.Px(AbsatzAbstandPx);
        foreach (Control k in knoepfe) { knoepfeBreite += k.Width; kh = Math.Max(kh, k.Height); }
        int knopfX = x + w - knoepfeBreite;
        // The field runs up to the buttons plus 3 px of overlap, minus the paragraph gap.
        int feldBreite = knopfX + Skala.Px(3) - spalt - x;

        // With at least 240 scaled pixels for the field, field and buttons share one row, centred
        // on the taller of the two.
        if (feldBreite >= Skala.Px(240))
        {
            int zh = Math.Max(kh, EingabeFeld.Hoehe);
            kiFrage.SetBounds(x, y + (zh - EingabeFeld.Hoehe) / 2, feldBreite, EingabeFeld.Hoehe);
            foreach (Control k in knoepfe)
            {
                k.Location = new Point(knopfX, y + (zh - k.Height) / 2);
                knopfX += k.Width;
            }
            return y + zh;
        }
        kiFrage.SetBounds(x, y, w, EingabeFeld.Hoehe);
        y += EingabeFeld.Hoehe + eng;
        // Below the field, the buttons stay right-aligned if they fit within w plus 3 px.
        // Otherwise LegeFluss wraps them.
        if (knoepfeBreite <= w + Skala.Px(3))
        {
            foreach (Control k in knoepfe)
            {
                k.Location = new Point(knopfX, y);
                knopfX += k.Width;
            }
            return y + kh;
        }
        return LegeFluss(knoepfe.ToArray(), x - Skala.Px(3), y, w);
    }

    private int LegeKiAntwort(int x, int y, int w, int sicht)
    {
        int lücke = Skala.Px(4);
        int khoehe = kiAntwortKopf.HoeheFuer(w);

        // Der Kopieren-Knopf steht neben dem Antwortkopf, wenn der Satz und der Knopf dort
        // Platz finden, sonst rückt er darunter.
        int kopfBreite = w, zeile = khoehe, neben = 0;
        bool nebeneinander = false;
        if (btnKiKopieren.Visible)
        {
            int knopfHoehe = btnKiKopieren.Height;
            neben = w - btnKiKopieren.Width - Skala.Px(AbsatzAbstandPx);
            int zn = Math.Max(kiAntwortKopf.HoeheFuer(neben), knopfHoehe);
            // The copy button sits beside the header only if the header gets at least
            // 240 px and the row is no taller than stacking would be.
            nebeneinander = neben >= Skala.Px(240) && zn <= khoehe + lücke + knopfHoehe;
            zeile = nebeneinander ? zn : khoehe + lücke + knopfHoehe;
            kopfBreite = nebeneinander ? neben : w;
        }

        int unten = kiNotiz.Visible ? kiNotiz.HoeheFuer(w) + lücke : 0;
        // The answer gets the visible height left after the gap, the note and the header row, but
        // never less than three lines. Example: sicht 600, y 200, gap 4, no note and a 30 px row
        // give 366 px.
        int antwort = sicht - y - lücke - unten - zeile;
        int antwortHoehe = kiAntwort.HoeheFuerZeilen(Math.Max(3, kiAntwort.ZeilenFuerHoehe(antwort)));
        // The unused remainder above the answer pushes it down, so the answer, note and header end
        // at the bottom of the visible area.
        kiAntwort.SetBounds(x, y + Math.Max(0, antwort - antwortHoehe), w, antwortHoehe);
        y = kiAntwort.Bottom + lücke;
        // The order top to bottom is answer, note, then header row. The header row holds the copy
        // button beside or below the header.
        if (kiNotiz.Visible) y = LegeAbsatz(kiNotiz, x, y, w) + lücke;

        int kopfHoehe = kiAntwortKopf.HoeheFuer(kopfBreite);
        if (nebeneinander)
        {
            kiAntwortKopf.SetBounds(x, y + (zeile - kopfHoehe) / 2, kopfBreite, kopfHoehe);
            btnKiKopieren.Location = new Point(x + w - btnKiKopieren.Width,
                y + (zeile - btnKiKopieren.Height) / 2);
            return y + zeile;
        }
        kiAntwortKopf.SetBounds(x, y, w, kopfHoehe);
        y += kopfHoehe;
        if (btnKiKopieren.Visible)
        {
            btnKiKopieren.Location = new Point(x + w - btnKiKopieren.Width, y + lücke);
            y += lücke + btnKiKopieren.Height;
        }
        return y;
    }

    private int LegeKiModellwahl(int x, int y, int w, int sicht)
    {
        int knopfHoehe = btnKiModellOk.Height;
        // The list fills the space left above the buttons, but shows at least three rows and never
        // more rows than there are models.
        int listeHoehe = sicht - y - knopfHoehe - Skala.Px(12);
        // With two models, the outer Math.Min yields the height for just two rows.
        listeHoehe = Math.Min(kiModellListe.HoeheFuerZeilen(kiModelle.Count),
            Math.Max(kiModellListe.HoeheFuerZeilen(3), listeHoehe));
        kiModellListe.SetBounds(x, y, w, listeHoehe);

        Control[] knoepfe = { btnKiModellOk, btnKiModellAbbruch };
        return LegeFluss(knoepfe, x - Skala.Px(3), y + listeHoehe + Skala.Px(12), w);
    }

    // ---- PDF -------------------------------------------------------

    private void BaueAnsichtPdf()
    {
        btnAnsichtPdf = NeuerKnopf("Als PDF speichern", KnopfStil.Geist, Symbol.Datei, "",
            delegate (object s, EventArgs a) { SpeicherePdf(); });
        seiteMitschnitte.Controls.Add(btnAnsichtPdf);
    }

    private void SpeicherePdf()
    {
        // An export needs a file path whose folder exists. Otherwise a warning explains why
        // nothing was saved.
        if (ansichtDatei == null || !Directory.Exists(Path.GetDirectoryName(ansichtDatei)))
        { Melde(Seite.Mitschnitte, Stufe.Warnung, Meldetext.Zwei(
            "PDF nicht gespeichert.", "Der Bericht liegt nicht als Datei vor; es gibt keinen Ordner dafür."), 0); return; }

        List<string> zeilen = MitschnittArbeit.Zeilen(ansichtText.AllerText());
        string name; PdfErgebnis ergebnis;
        // Speichere returns an error text or null, and reports the file name and counts through
        // the out parameters.
        string fehler = BerichtPdf.Speichere(ansichtDatei, zeilen,
            Programm.Version, DateTime.Now, out name, out ergebnis);

        if (fehler != null) { Melde(Seite.Mitschnitte, Stufe.Fehler,
            Meldetext.Zwei("PDF nicht gespeichert.", fehler), 0); return; }
        AktualisiereMitschnitte(false);
        // If any characters could not be rendered (NichtDarstellbar > 0), the success message
        // becomes a warning.
        Melde(Seite.Mitschnitte, ergebnis.NichtDarstellbar > 0 ? Stufe.Warnung : Stufe.Ok,
            Meldetext.Zwei("PDF gespeichert: " + Path.GetFileName(name), BerichtPdf.Nachsatz(ergebnis)), 0);
    }

    // Das Paket holt alles selbst aus den Dateien, der Bericht der Ansicht bleibt außen vor.
    private void ErstellePaket()
    {
        string pfad, name;
        if (!WaehleMitschnitt(out pfad, out name)) return;
        if (MeldeLaufendenAuftrag(Seite.Mitschnitte)) return;

        // Dialog.Waehle's result is compared with PaketAbbrechen and PaketGeschwaerzt. Any other
        // choice builds an unchanged copy.
        int wahl = Dialog.Waehle(this, Stufe.Info, "Weitergabe-Paket",
            "Geschwärzt: Statt des Mitschnitts liegt eine Kopie bei, in der Transport-, Dateiserver-, "
            + "Positionsdaten und die Seriennummer überschrieben sind. Herstellereigene Nachrichten, "
            + "Terminal- und Prozessdaten bleiben darin lesbar.\r\n\r\nUnverändert: Mitschnitt und "
            + "Protokoll werden so kopiert, wie sie sind.",
            new[] { "Abbrechen", "Unverändert", "Geschwärzt" }, PaketGeschwaerzt, PaketAbbrechen, true);
        if (wahl == PaketAbbrechen) { Melde(Seite.Mitschnitte, Stufe.Info, "Weitergabe-Paket abgebrochen.", 8); return; }
        StartePaket(pfad, name, wahl == PaketGeschwaerzt);
    }

    private void StartePaket(string trc, string name, bool schwaerzen)
    {
        // The first delegate builds the package from the pre-check result. The second expects a
        // PaketErgebnis and casts to it.
        StarteMitVorpruefung(schwaerzen ? "Geschwärztes Weitergabe-Paket" : "Weitergabe-Paket", trc, name, true,
            delegate(AuswertungErgebnis a)
                { return MitschnittArbeit.ErstellePaket(trc, a, Programm.Version, DateTime.Now, schwaerzen); },
            delegate(object o) { ZeigePaket((PaketErgebnis)o); });
    }

    private void ZeigePaket(PaketErgebnis p)
    {
        if (!p.Erfolg) { Melde(Seite.Mitschnitte, Stufe.Fehler, p.Fehler, 0); return; }
        AktualisiereMitschnitte(false);
        // A null Schwaerzung marks an unredacted package, which gets a plain Ok message with the
        // file count.
        if (p.Schwaerzung == null)
        { Melde(Seite.Mitschnitte, Stufe.Ok, Meldetext.Zwei(
            "Weitergabe-Paket angelegt: " + Path.GetFileName(p.Ordner),
            p.Dateien.Count + " Dateien, Prüfsummen in der LIESMICH.txt. „Ordner öffnen“ zeigt den Ort."), 0); return; }

        SchwaerzZaehler zaehler = p.Schwaerzung;
        // A redacted package is reported as a warning listing each counter, since some data stays
        // readable.
        Melde(Seite.Mitschnitte, Stufe.Warnung, Meldetext.Zwei(
            "Geschwärztes Paket angelegt: " + Path.GetFileName(p.Ordner),
            Anzeige.Zahl(zaehler.Geschwaerzt) + " von " + Anzeige.Zahl(zaehler.Gesamt) + " Rahmen geschwärzt "
            + "(Transport " + Anzeige.Zahl(zaehler.Transport) + ", Dateiserver " + Anzeige.Zahl(zaehler.Dateiserver)
            + ", Position " + Anzeige.Zahl(zaehler.Position) + ", Seriennummer " + Anzeige.Zahl(zaehler.Seriennummer)
            + "). Herstellereigene, Terminal- und Prozessdaten bleiben lesbar: vor der Weitergabe selbst prüfen."), 0);
    }

    // ---- Zeitverlauf -------------------------------------------------
    // Die Reiterleiste sitzt oben in der Ansicht; neue Verlaufsdaten setzen sie auf den Bericht zurück.

    private bool VerlaufAktiv { get { return reiter == AnsichtReiter.Verlauf; } }
    /// <summary>
    /// Both tab properties compare the single reiter field, so at most one of them is true at a
    /// time.
    /// </summary>
    private bool KiAktiv { get { return reiter == AnsichtReiter.Ki; } }

    private void BaueVerlauf()
    {
        btnReiterBericht = NeuerKnopf("Bericht", KnopfStil.Text, Symbol.Keins, "",
            delegate (object s, EventArgs a) { SetzeReiter(AnsichtReiter.Bericht); });
        btnReiterVerlauf = NeuerKnopf("Zeitverlauf", KnopfStil.Text, Symbol.Keins, "",
            delegate (object s, EventArgs a) { SetzeReiter(AnsichtReiter.Verlauf); });
        btnReiterKi = NeuerKnopf("KI-Auswertung", KnopfStil.Text, Symbol.Keins, "",
            delegate (object s, EventArgs a) { SetzeReiter(AnsichtReiter.Ki); });
        KnopfFlach[] alle = { btnReiterBericht, btnReiterVerlauf, btnReiterKi };
        string[] lang = { "Bericht", "Zeitverlauf", "KI-Auswertung" };
        string[] leer = { "", "", "" };
        foreach (KnopfFlach k in alle)
        {
            k.Reiter = true;
            // Every tab button is measured against all three labels, with empty alternates.
            k.MesseTexte(lang, leer);
        }
        btnReiterBericht.AccessibleName = "Ansicht Bericht";
        btnReiterVerlauf.AccessibleName = "Ansicht Zeitverlauf";
        btnReiterKi.AccessibleName = "Ansicht KI-Auswertung";

        verlaufRoll = new RollFlaeche();
        verlaufRoll.AccessibleName = "Zeitverlauf des Mitschnitts";
        verlaufRoll.TabStop = true;
        verlaufFlaeche = new ZeitverlaufFlaeche(verlaufRoll);

        foreach (Control c in new Control[] { btnReiterBericht, btnReiterVerlauf,
                     btnReiterKi, verlaufRoll })
            seiteMitschnitte.Controls.Add(c);
        SetzeReiterMarkierung();
    }

    private void SetzeVerlaufDaten(Zeitverlauf daten, string hinweisMarken)
    {
        verlaufDaten = daten;
        // reiter is set directly, bypassing SetzeReiter, so new data neither opens the AI tab nor
        // resets the scroll position.
        reiter = AnsichtReiter.Bericht;
        verlaufFlaeche.Setze(daten, hinweisMarken);
        SetzeReiterMarkierung();
    }

    private void ZeigeVerlauf(AuswertungErgebnis a)
    {
        SetzeVerlaufDaten(a.Verlauf, a.MarkenHinweis);
        ZeigeModus();
        LegeMitschnitteAus();
    }

    private void SetzeVerlaufAnsicht(bool verlauf) { SetzeReiter(verlauf ? AnsichtReiter.Verlauf : AnsichtReiter.Bericht); }

    private void SetzeReiter(AnsichtReiter neu)
    {
        // Requesting the timeline without data falls back to the report tab.
        reiter = neu == AnsichtReiter.Verlauf && verlaufDaten == null ? AnsichtReiter.Bericht : neu;
        if (KiAktiv) OeffneKi();
        SetzeReiterMarkierung();
        ZeigeModus();
        LegeMitschnitteAus();
        // Every tab change scrolls the timeline back to the top.
        verlaufRoll.Balken.Wert = 0;
    }

    private void SetzeReiterMarkierung()
    {
        btnReiterBericht.Markiert = reiter == AnsichtReiter.Bericht;
        btnReiterVerlauf.Markiert = VerlaufAktiv;
        btnReiterKi.Markiert = KiAktiv;
    }

    private bool ReiterSichtbar { get { return ansichtOffen && ansichtIstBericht; } }
    /// <summary>
    /// The timeline tab needs both the report view and timeline data.
    /// </summary>
    private bool VerlaufReiterDa { get { return ReiterSichtbar && verlaufDaten != null; } }

    private void ZeigeVerlaufTeile()
    {
        btnReiterBericht.Visible = ReiterSichtbar;
        btnReiterKi.Visible = ReiterSichtbar;
        btnReiterVerlauf.Visible = VerlaufReiterDa;
        verlaufRoll.Visible = VerlaufReiterDa && VerlaufAktiv;
    }

    // Die Reiter stehen nebeneinander oben links; der Zeitverlauf nur, wenn es ihn gibt.
    private int LegeVerlaufReiter(int x, int y)
    {
        KnopfFlach[] reiterKnoepfe = VerlaufReiterDa
            ? new KnopfFlach[] { btnReiterBericht, btnReiterVerlauf, btnReiterKi }
            : new KnopfFlach[] { btnReiterBericht, btnReiterKi };
        int xi = x - Skala.Px(25);
        foreach (KnopfFlach k in reiterKnoepfe)
        {
            k.Location = new Point(xi, y);
            // Each following tab starts 9 scaled pixels before the previous tab's right edge
            // (minus 25, plus 16). Example: a tab at 0 that is 120 wide puts the next one at 111.
            xi = k.Right - Skala.Px(25) + Skala.Px(16);
        }
        return y + btnReiterBericht.Height;
    }

    private void LegeVerlaufFlaeche(int x, int y, int w, int h)
    {
        int balkenBreite = RollBalken.BalkenBreite + Skala.Px(8);
        // The scroll area is widened by the scrollbar width plus 8 px, and the timeline is then
        // laid out at the area's inner width.
        verlaufRoll.SetBounds(x, y, w + balkenBreite, h);
        verlaufFlaeche.Lege(verlaufRoll.BreiteInnen, h);
    }

}

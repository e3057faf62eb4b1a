/*
 * Runs the main window's state machine: key routing, the close sequence, button enablement, the
 * periodic tick and the status display. A timer calls Tick, which checks the recording (aufnahme)
 * and reset job (auftrag), starts a background adapter search every SucheTakte ticks, applies its
 * result on the UI thread, and then redraws from one snapshot of z. SetzeZustand is the central
 * step: it stores state and hint texts, derives button enablement from Bedienregeln.Fuer, moves
 * focus away from disabled buttons, and refreshes the display. Closing while work runs is
 * cancelled and sets schliessenNach; a later tick calls Close once both jobs are gone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

public sealed partial class Fenster : Form {
    /* Welche Sondertaste die Oberfläche zum Rollen benutzt: Rolltasten ohne
       Zusatztaste, dazu Strg+Home und Strg+Ende. */
    internal static Keys RollTaste(Keys taste) {
        // Splits the key into key code and modifiers. Ctrl+End gives kern End and zusatz Control,
        // so End is returned; Shift+PageDown has zusatz Shift and falls through to None.
        Keys kern = taste & Keys.KeyCode;
        Keys zusatz = taste & Keys.Modifiers;
        // A plain key counts only when IstRolltaste accepts it; any modifier at all rules this
        // branch out.
        if(zusatz == Keys.None && IstRolltaste(kern)) return kern;
        if(zusatz == Keys.Control && (kern == Keys.Home || kern == Keys.End))
            return kern;
        // Every other combination, such as Shift or Alt with a scroll key, means the page does not
        // scroll.
        return Keys.None;
    }

    /* Ob das Element mit dem Fokus die Taste selbst braucht. */
    internal static bool BrauchtTaste(Control fokus, Keys taste) {
        // These two controls take every key themselves, so the page never scrolls while they have
        // focus.
        if(fokus is ListeFlach || fokus is TextAnsicht) return true;
        TextBoxBase box = fokus as TextBoxBase;
        if(box == null) return false;

        // einzeilig: Seitentasten bleiben Sache der Seite, Mehrzeiliges will sie
        return box.Multiline || !IstSeitenTaste(taste);
    }

    private static bool IstSeitenTaste(Keys taste) {
        Keys kern = taste & Keys.KeyCode;
        // Prior and Next are PageUp and PageDown; Home and End count as page keys only together
        // with Ctrl.
        return kern == Keys.Prior || kern == Keys.Next
            || ((taste & Keys.Control) != 0
                && (kern == Keys.Home || kern == Keys.End));
    }

    /* Der Rollbalken der aktuellen Seite, falls sie einen hat. */
    private RollBalken SeitenBalken() {
        // Pages not listed, such as Mitschnitte or Protokoll, fall to default and have no scroll
        // bar to drive.
        switch(aktuelleSeite) {
            case Seite.Start: return startBalken;
            case Seite.Aufnahme: return seiteAufnahme.Balken;
            case Seite.Info: return seiteInfo.Balken;
            case Seite.Einstellungen: return seiteEinst.Balken;
            default: return null;
        }
    }

    /* Ob die Seite gerollt hat; nur wenn sie zu rollen hat. */
    private bool RolleSeite(Keys taste) {
        RollBalken balken = SeitenBalken();
        // Returning false lets ProcessCmdKey pass the key on to normal processing instead of
        // swallowing it.
        if (balken == null || !balken.Noetig) return false;
        balken.Taste(taste);
        return true;
    }

    /* Öffnet den Ordner mit den Mitschnitten und sagt, warum es nicht geht. */
    private void OeffneOrdner() {
        // The page is taken at the moment of the request, so a failure is reported where the
        // button was pressed.
        Seite ort = aktuelleSeite;
        try {
            // Creating the folder first means a not-yet-existing output folder can still be
            // opened; an existing folder is left as it is.
            Directory.CreateDirectory(AusgabeOrdner);
            // Explorer is started only when OeffneAusserhalbWindows returns false; the quotes keep
            // a path with spaces as one argument.
            if(!Programm.OeffneAusserhalbWindows(AusgabeOrdner)) Process.Start("explorer.exe", "\"" + AusgabeOrdner + "\"");
        } catch(Win32Exception e) {
            MeldeOrdnerFehler(ort, e.Message);
        } catch(IOException e) {
            MeldeOrdnerFehler(ort, e.Message);
        } catch(UnauthorizedAccessException e) {
            MeldeOrdnerFehler(ort, e.Message);
        }
    }

    private void MeldeOrdnerFehler(Seite ort, string grund) {
        string text = Meldetext.Zwei("Ordner lässt sich nicht öffnen.",
            "Pfad im Explorer einfügen: " + AusgabeOrdner + " (" + grund + ")");
        // On the Protokoll page the message goes to the bottom status bar instead of the page's
        // own hint line.
        if(ort == Seite.Protokoll) MeldeUnten(Stufe.Fehler, text);
        else Melde(ort, Stufe.Fehler, text);
    }

    /* Legt die Verknüpfung im Startmenü an. */
    private void LegeInsStartmenue() {
        // Info and Einstellungen both offer this; the message goes to the page it was asked from.
        Seite ort = aktuelleSeite;
        try {
            // Anlegen returns the path of the created shortcut, which is shown in the success
            // message.
            string datei = Startmenue.Anlegen();
            // The flag is cleared before SetzeZustand runs again with the unchanged texts, so
            // Bedienregeln.Fuer recomputes enablement and the button reads "already created".
            startmenueNoetig = false;
            SetzeZustand(zustand, statusKurz, hinweisText, hinweisStufe);
            Melde(ort, Stufe.Ok,
                Meldetext.Zwei("Verknüpfung „misaZa“ angelegt.", datei));
        } catch(Exception e) {
            // Only failures the user can fix by moving the program are reported; anything else is
            // rethrown to the general error handling. An ArgumentException is the empty path of a
            // Programs folder the system does not name (Mono outside Windows).
            if(e is COMException || e is IOException
                    || e is UnauthorizedAccessException
                    || e is InvalidCastException || e is ArgumentException) {
                Melde(ort, Stufe.Fehler,
                    Meldetext.Zwei("Verknüpfung nicht angelegt.",
                        "Programm in einen Ordner mit Schreibrecht legen. " + e.Message));
                return;
            }
            // A bare throw keeps the original stack trace for the general error handling.
            throw;
        }
    }

    /* Ein zweiter Programmstart holt dieses Fenster nach vorn (Programm.HolenNachricht). */
    protected override void WndProc(ref Message m) {
        // The zero check keeps an unregistered message id from matching message 0.
        if(Programm.HolenNachricht != 0 && m.Msg == Programm.HolenNachricht) {
            HoleNachVorn();
            return;
        }
        base.WndProc(ref m);
    }

    private void HoleNachVorn() {
        // The window is restored from minimized first, so Show and Activate bring back a visible
        // window.
        if(WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        Activate();
        BringToFront();
    }

    /// <summary>
    /// ProcessCmdKey runs before the focused control sees the key. The order decides priority: F5,
    /// F8, Ctrl+digit, NimmZiffer, then scrolling. So F5 starts or stops recording even while a
    /// text box has focus.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys taste) {
        if(taste == Keys.F5) {
            StartStopp();
            return true;
        }
        if(taste == Keys.F8) {
            SetzeMarkierung();
            return true;
        }
        Seite ziel;
        if(SeiteZuTaste(taste, out ziel)) {
            ZeigeSeite(ziel);
            return true;
        }
        // If NimmZiffer consumes the key, processing stops here.
        if(NimmZiffer(taste)) return true;
        Keys roll = RollTaste(taste);
        // BrauchtTaste gets the original key with its modifiers, so a single-line box can tell
        // Ctrl+Home from plain Home.
        if (roll != Keys.None && !BrauchtTaste(FokusElement(), taste)) {
            // Pfeile bleiben in der Seitenleiste, wenn sie den Fokus hat
            if (IstPfeil(roll) && FokusInSeitenleiste()) {
                // Handing the arrow to base processing lets the sidebar navigate with it instead
                // of the page scrolling.
                return base.ProcessCmdKey(ref msg, taste);
            }
            if (RolleSeite(roll)) return true;
        }
        return base.ProcessCmdKey(ref msg, taste);
    }

    /* Seitensprung per Strg+Ziffer 1 bis 7, oben oder auf dem Ziffernblock, ohne Alt. */
    internal static bool SeiteZuTaste(Keys taste, out Seite ziel) {
        ziel = Seite.Start;
        // Ctrl is required and Alt rules a key out, which also rejects AltGr, since it arrives as
        // Ctrl+Alt; Shift is allowed.
        if((taste & Keys.Control) == 0 || (taste & Keys.Alt) != 0) return false;

        Keys kern = taste & Keys.KeyCode;
        // Keys.D0 is 48 and NumPad0 is 96, so Null+1+i gives D1 to D7 and Null+49+i gives NumPad1
        // to NumPad7. For i = 2, D3 (51) or NumPad3 (99) selects the page with numeric value 2.
        const int Null = (int)Keys.D0; // D1 bis D7 und NumPad1 bis NumPad7
        for(int i = 0; i < 7; i++) {
            if(kern == (Keys)(Null + 1 + i) || kern == (Keys)(Null + 49 + i)) {
                ziel = (Seite)i;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the dialog's answer; OnFormClosing treats false as "keep recording" and leaves the
    /// close cancelled.
    /// </summary>
    private bool FrageBeenden() {
        return Dialog.Zeige(this, Stufe.Info, "Aufnahme beenden und schließen?",
            "Die Aufnahme läuft noch. Wenn Sie jetzt schließen, wird sie sauber beendet "
            + "und die Datei gespeichert.",
            "Beenden und schließen", "Weiter aufnehmen", true);
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
        // schliessenErlaubt is set once closing has been decided, for example by PruefeAuftraege
        // before its Close call, so this second pass closes without asking again.
        if(schliessenErlaubt) { base.OnFormClosing(e); return; }

        // Work is also in progress when only auftragLaeuft is set while both job references are
        // null.
        bool arbeitet = aufnahme != null || auftrag != null || auftragLaeuft;

        /* Windows-Abmeldung oder Taskmanager: alles sofort und synchron beenden. */
        if(e.CloseReason == CloseReason.WindowsShutDown
                || e.CloseReason == CloseReason.TaskManagerClosing) {
            // A shutdown or Task Manager close is never cancelled; the UI thread blocks until the
            // jobs end or each wait times out.
            StoppeAllesSynchron();
            base.OnFormClosing(e);
            return;
        }
        if(!arbeitet) { base.OnFormClosing(e); return; }

        // The close is cancelled first; every later branch either keeps it cancelled or resets
        // Cancel itself after a confirmation.
        e.Cancel = true;
        // A repeated close request while the stop is in progress only goes through the
        // grace-period check.
        if(schliessenNach) { FrageNachFrist(e); return; }
        // With both references null, arbeitet can only come from auftragLaeuft, which gets its own
        // dialog.
        if(aufnahme == null && auftrag == null) { FrageAuftragAbbrechen(e); return; }

        // Only an active recording asks first; if the user declines, Cancel stays true and nothing
        // changes.
        if(zustand == BedienZustand.Aufnahme && !FrageBeenden()) return;

        // From here PruefeAuftraege closes the window once both jobs are gone and shows a warning
        // after 20 seconds, measured by this stopwatch.
        schliessenNach = true;
        schliessenUhr.Restart();
        if(aufnahme != null) {
            // Stoppe only requests the end and does not wait here; the tick notices when the
            // recording has finished.
            aufnahme.Stoppe();
            SetzeZustand(BedienZustand.Beende, "Aufnahme wird beendet, Datei wird geschrieben …",
                "Fenster schließt sich, sobald die Datei fertig ist.", Stufe.Info);
        } else {
            SetzeZustand(BedienZustand.Beende, "Fenster wird geschlossen …", "", Stufe.Info);
        }
        // Update repaints at once, so the new status text is visible before the handler returns.
        Update();
    }

    /* Entfernt Reste früherer Aufnahmen aus dem Ausgabeordner und protokolliert,
       was sich nicht entfernen ließ. */
    private void RaeumeResteAuf() {
        // Entferne returns the files it could not remove; each one is logged with no recording
        // path and no exception.
        List<string> verfehlt = Reste.Entferne(AusgabeOrdner, null);
        foreach(string datei in verfehlt) Fehlerprotokoll.Schreibe(null, datei, null);
    }

    /* Fragt, ob der laufende Vorgang abgebrochen werden soll. */
    private void FrageAuftragAbbrechen(FormClosingEventArgs e) {
        bool ja = Dialog.Zeige(this, Stufe.Warnung, "Trotzdem schließen?",
            "„" + auftragName + "“ läuft noch. Wenn Sie jetzt schließen, wird der Vorgang "
            + "abgebrochen und die Datei wird nicht fertig.",
            "Trotzdem schließen", "Weiter warten", true);
        // On "yes" the close is re-allowed and the base handler runs, so the Form's FormClosing
        // event still fires.
        if(!ja) return;
        schliessenErlaubt = true;
        e.Cancel = false;
        base.OnFormClosing(e);
    }

    /* Innerhalb der ersten 20 Sekunden nach dem Beenden wird nur gewartet,
       danach darf man trotzdem schließen. */
    private void FrageNachFrist(FormClosingEventArgs e) {
        // The 20000 ms limit is the same one PruefeAuftraege uses. A second close after 5 s only
        // shows a note; after 25 s the user may force the close.
        if(schliessenUhr.ElapsedMilliseconds < 20000L) {
            MeldeUnten(Stufe.Info, "Fenster schließt sich, sobald die Datei fertig ist.");
            return;
        }
        bool ja = Dialog.Zeige(this, Stufe.Warnung, "Trotzdem schließen?",
            "Die Datei wird noch geschrieben. Wenn Sie jetzt schließen, kann der "
            + "Mitschnitt am Ende unvollständig sein.",
            "Trotzdem schließen", "Weiter warten", true);
        if(!ja) return;
        schliessenErlaubt = true;
        e.Cancel = false;
        base.OnFormClosing(e);
    }

    /* Stoppt Aufnahme und Vorgänge und wartet auf sie. */
    private void StoppeAllesSynchron() {
        // The timer is stopped first so Tick no longer runs its checks once this shutdown path has
        // begun.
        timer.Stop();
        if(aufnahme != null) {
            aufnahme.Stoppe();
            SetzeZustand(BedienZustand.Beende, "Aufnahme wird beendet, Datei wird geschrieben …", "", Stufe.Info);
            Update();
            // Each wait is bounded by ShutdownWarteMs, so with both jobs present the blocking can
            // last up to twice that.
            aufnahme.Warte(ShutdownWarteMs);
        }
        if(auftrag != null) auftrag.Warte(ShutdownWarteMs);
        // The marker file is closed only after the recording and the job have been waited for.
        SchliesseMarkierungsdatei();
    }

    /* Der Name der laufenden Mitschnittdatei. */
    private string AktuellerPfad() {
        // Reading under z.Sperre keeps the path read in step with code that changes it under the
        // same lock.
        lock(z.Sperre) return z.TrcPfad;
    }

    /* Zeigt einen unerwarteten Fehler in der Oberfläche an und
       schreibt ihn ins Fehlerprotokoll. */
    public void MeldeFehler(Exception e) {
        // The log entry is written before the throttle check, so every occurrence reaches the
        // error log even when the display is held back.
        string datei = Fehlerprotokoll.Schreibe(AktuellerPfad(), "Unerwarteter Fehler in der Oberfläche", e);
        // The key is type name plus message, so repeats of the same error can be held back while a
        // different one still shows.
        if(!oberflaechenFehler.Darf(e.GetType().Name + ":" + e.Message)) return;
        z.Melde("UNERWARTETER FEHLER in der Oberfläche: " + e.Message);
        // The sentence about the recording appears only while aufnahme exists, and the log path
        // only when Schreibe returned one.
        MeldeUnten(Stufe.Fehler, Meldetext.Zwei("Unerwarteter Fehler im Programm.",
                (aufnahme != null ? "Die Aufnahme läuft weiter. " : "")
                + (datei != null ? "Fehlerprotokoll: " + datei : "")), 60);
    }

    /// <summary>
    /// Static so it can run without a window; Aktuell may be null, and then no recording is stopped
    /// and no path is passed to the log.
    /// </summary>
    public static void Notfall(Exception e) {
        Fenster fenster = Aktuell;
        string datei = Fehlerprotokoll.Schreibe(fenster == null ? null : fenster.AktuellerPfad(),
            "Unbehandelte Ausnahme", e);
        // Laufende Aufnahme noch beenden, damit die Mitschnittdatei sauber geschlossen wird
        if(fenster != null && fenster.aufnahme != null) {
            fenster.aufnahme.Stoppe();
            // Waits at most 15000 ms for the file to be closed before the emergency message
            // appears.
            fenster.aufnahme.Warte(15000);
        }
        Programm.ZeigeNotfall("misaZa muss beendet werden. Starten Sie das Programm danach neu."
            + "\n\nEine laufende Aufnahme wurde, soweit möglich, gespeichert."
            + (datei != null ? "\nEinzelheiten stehen im Fehlerprotokoll: " + datei : ""));
    }

    /* Setzt den Bedienzustand und die Freigaben der Knöpfe. */
    private void SetzeZustand(BedienZustand neu, string kurz, string hinweis, Stufe stufe) {
        // Own page messages on Start and Aufnahme are cleared only on a real state change;
        // re-applying the same state, as LegeInsStartmenue does, keeps them.
        if(neu != zustand) { eigenText[(int)Seite.Start] = null; eigenText[(int)Seite.Aufnahme] = null; }
        zustand = neu;
        statusKurz = kurz;
        hinweisText = hinweis;
        hinweisStufe = stufe;
        // Enablement depends only on the new state and startmenueNoetig.
        Freigaben f = Bedienregeln.Fuer(neu, startmenueNoetig);

        /* Vor der Umstellung wird der Knopf mit dem Fokus gemerkt. */
        KnopfFlach alt = FokusKnopf();

        // Both start/stop buttons always show the same enabled state, style, text and symbol.
        foreach(KnopfFlach k in new KnopfFlach[] {btnStartStopp, btnStartKnopf}) {
            k.Enabled = f.StartStoppKnopf;
            k.Stil = f.Stopp ? KnopfStil.Stopp : KnopfStil.Haupt;
            k.Text = f.Stopp ? "Aufnahme stoppen" : "Aufnahme starten";
            k.Zeichen = f.Stopp ? Symbol.Stopp : Symbol.Start;
        }

        // In the demo "Prüfen" stays disabled whatever the rules allow.
        btnPruefen.Enabled = f.Pruefen && !demoAktiv;
        SetzePruefenRang(neu);
        btnOrdnerStart.Enabled = f.Ordner;
        btnOrdnerM.Enabled = f.Ordner;
        btnOrdnerInfo.Enabled = f.Ordner;

        btnMarke.Enabled = f.Markierung;
        txtMarke.Gesperrt = !f.Markierung;

        btnStartmenue.Enabled = f.Startmenue;
        btnStartEinst.Enabled = f.Startmenue;
        btnStartmenue.Text = startmenueNoetig
            ? "Ins Startmenü legen"
            : "Im Startmenü (schon angelegt)";

        // The borrowed focus is given back first if the original button is free again; after that,
        // focus is lent away if the formerly focused button has just been disabled.
        GibFokusZurueck();
        UebergibFokus(alt);
        UseWaitCursor = f.Warten;
        // A waiting state with no hint of its own gets a default text so the hint line is not
        // empty.
        if(f.Warten && string.IsNullOrEmpty(hinweisText)) hinweisText = "Bitte warten …";
        AktualisiereAnzeige();
    }

    private void SetzeKiFreigaben(bool beschaeftigt)
    {
        // Works like the focus handling in SetzeZustand; every control in this group is enabled or
        // locked together.
        KnopfFlach alt = FokusKnopf();
        KnopfFlach[] alleKnoepfe = {btnKiAnmelden, btnKiSchluesselWahl,
            btnKiSchluesselSpeichern, btnKiNutzung, btnKiAbmelden, btnKiModell,
            btnKiAuswerten, btnKiModellOk, btnKiModellAbbruch};
        foreach(KnopfFlach k in alleKnoepfe) k.Enabled = !beschaeftigt;
        kiFrage.Gesperrt = beschaeftigt;
        kiSchluesselFeld.Gesperrt = beschaeftigt;
        kiModellListe.Enabled = !beschaeftigt;
        UebergibFokus(alt);
    }

    /* Der Knopf im Fenster, der den Fokus hat, sonst null. */
    private KnopfFlach FokusKnopf() {
        Control c = this;
        // Follows ActiveControl through nested containers down to the innermost focused control;
        // anything but a KnopfFlach yields null.
        while(c is ContainerControl && ((ContainerControl)c).ActiveControl != null)
            c = ((ContainerControl)c).ActiveControl;
        return c as KnopfFlach;
    }

    /* Stil von „Prüfen“: Haupt, solange kein Adapter da ist oder ein Fehler
       vorliegt, sonst der Geisterrahmen. */
    private void SetzePruefenRang(BedienZustand neu) {
        // In Verbinde and Beende neither branch applies and the button keeps its previous style.
        if(neu == BedienZustand.KeinAdapter || neu == BedienZustand.Fehler) {
            btnPruefen.Stil = KnopfStil.Haupt;
        }
        else if(neu == BedienZustand.Bereit || neu == BedienZustand.Aufnahme) {
            btnPruefen.Stil = KnopfStil.Geist;
        }
        btnPruefen.Invalidate();
    }

    /* Wird der Knopf mit dem Fokus gesperrt, geht der Fokus an den freien Knopf
       derselben Seite mit der kleinsten Tabstufe; beide werden gemerkt. */
    private void UebergibFokus(KnopfFlach alt) {
        // Nothing to do when no button had focus or it is still enabled.
        if(alt == null || alt.Enabled) return;

        Control seite = alt.Parent;
        while(seite != null && Array.IndexOf(seiten, seite) < 0) seite = seite.Parent;
        if(seite == null) return;

        KnopfFlach ziel = null;
        // Among free candidates with TabIndex 3 and 1, the one with 1 is chosen.
        SammleFreienKnopf(seite, ref ziel);
        if(ziel == null) return;

        ziel.Focus();
        // The pair is remembered so GibFokusZurueck can undo the move later.
        fokusGeliehenVon = alt;
        fokusGeliehenAn = ziel;
    }

    /* Gibt den Fokus an den gemerkten Knopf zurück, sobald er wieder frei ist. */
    private void GibFokusZurueck() {
        KnopfFlach alt = fokusGeliehenVon;
        KnopfFlach ziel = fokusGeliehenAn;
        // The pair stays stored until the original button is enabled again.
        if(alt == null || !alt.Enabled) return;
        fokusGeliehenVon = null;
        fokusGeliehenAn = null;
        // Focus moves back only if it is still on the substitute; if the user has moved it
        // elsewhere, it is left there.
        if(ziel.Focused && alt.Visible) alt.Focus();
    }

    /* Sucht unter "c" den freien, sichtbaren Knopf mit der kleinsten Tabstufe. */
    private static void SammleFreienKnopf(Control c, ref KnopfFlach bester) {
        // A recursive depth-first search over all descendants; with equal TabIndex the first one
        // found wins, because the comparison is strict.
        foreach(Control kind in c.Controls) {
            KnopfFlach knopf = kind as KnopfFlach;
            if(knopf != null && knopf.Enabled && knopf.Visible && knopf.TabStop
                    && (bester == null || knopf.TabIndex < bester.TabIndex)) {
                bester = knopf;
            }
            SammleFreienKnopf(kind, ref bester);
        }
    }

    /* Was im Bus-Feld steht. */
    public static string BusAnzeige(string busZustand) {
        // Null counts as empty. Empty, "–" and "-" mean no data yet; " Aktiv " becomes "Nur Hören
        // · Bus Aktiv".
        string zustand = (busZustand ?? "").Trim();
        if(zustand.Length == 0 || zustand == "–" || zustand == "-")
            return "Bus: noch keine Daten";
        return "Nur Hören · Bus " + zustand;
    }

    private void AktualisiereAnzeige() {
        // One snapshot per refresh, so all fields shown come from the same reading.
        Messdaten.Stand s = z.Lies();

        // Outside recording the verdict stays Ok with empty text, and ZeigeHinweise then falls
        // back to the stored hint.
        Befund befund = new Befund(Stufe.Ok, "");
        bool nimmtAuf = zustand == BedienZustand.Aufnahme;
        if(nimmtAuf) {
            befund = Busbewertung.Bewerte(s.SekundenOhneRahmen, s.BusZustand, s.RxMax, s.TxMax,
                s.Fehlermeldungen, s.Ueberlaeufe, s.Rahmen);
        }

        // After the demo has ended its final duration stays frozen; otherwise Math.Max turns a
        // negative value such as -2 s into 0.
        System.TimeSpan dauer = demoAktiv && demoEndeGemeldet
            ? demoEndeDauer : System.TimeSpan.FromSeconds(Math.Max(0, s.LaufSekunden));

        ZeigeStatusStart(s);
        ZeigeStatusAufnahme(s, befund, dauer);
        ZeigeHinweise(befund);

        nav.Setze(aktuelleSeite, nimmtAuf);

        // No current file path shows a dash for both the file and its size.
        bool gibDatei = !string.IsNullOrEmpty(s.TrcPfad);
        dateiZeile.Setze(gibDatei ? s.TrcPfad : "–");
        groesseZeile.Setze(gibDatei ? Anzeige.Groesse(s.DateiBytes) : "–");

        AktualisiereEmpfang(s);
        AktualisiereLive(s);
        AktualisiereProtokoll(s);
        AktualisiereLivelog();
        PruefeProtokollFehler(s);

        /* Eine befristete Meldung in der Statusleiste verschwindet nach ihrer Zeit. */
        if(statusBis != DateTime.MinValue && DateTime.Now > statusBis) {
            statusBis = DateTime.MinValue;
            statusleiste.Leere();
        }
    }

    /* Kurzname eines Zustands. */
    private static string ZustandKurz(BedienZustand z) {
        switch(z) {
            case BedienZustand.Aufnahme: return "Nimmt auf";
            case BedienZustand.Bereit: return "Bereit";
            case BedienZustand.Verbinde: return "Verbinde …";
            case BedienZustand.Beende: return "Beende …";
            case BedienZustand.Fehler: return "Fehler";
            // The default covers KeinAdapter and any value not listed.
            default: return "Kein Adapter";
        }
    }

    /* Die Schriftfarbe eines Zustands; bei der Aufnahme nach der Busbewertung. */
    private Color ZustandsFarbe(Befund befund) {
        switch(zustand) {
            case BedienZustand.Aufnahme:
                // Stages compare by enum order: Warnung and above take their stage colour,
                // anything lower shows the Ok colour.
                return befund.Stufe >= Stufe.Warnung ? Farben.Stufenfarbe(befund.Stufe) : Farben.Ok;
            case BedienZustand.Bereit:
                return Farben.Ok;
            case BedienZustand.Fehler:
                return Farben.FehlerText;
            case BedienZustand.KeinAdapter:
                return Farben.Warnung;
            default:
                return Farben.Info;
        }
    }

    private void ZeigeStatusStart(Messdaten.Stand s) {
        bool aktiv = zustand == BedienZustand.Bereit || zustand == BedienZustand.Aufnahme;
        // Demo comes first, then KeinAdapter, then Bereit ("Gefunden") or Aufnahme ("Verbunden");
        // any other state shows its short name.
        string inhalt = demoAktiv ? "Keiner (Demo)"
            : zustand == BedienZustand.KeinAdapter ? "Nicht gefunden"
            : aktiv ? (zustand == BedienZustand.Aufnahme ? "Verbunden" : "Gefunden")
            : ZustandKurz(zustand);
        // Inactive states use the state colour with a neutral verdict, since no bus verdict exists
        // for them.
        Color farbe = aktiv ? Farben.Akzent : ZustandsFarbe(new Befund(Stufe.Ok, ""));
        // The second line prefers statusKurz in inactive states, otherwise the firmware; the two
        // overrides below take precedence.
        string von = !aktiv && !string.IsNullOrEmpty(statusKurz) ? statusKurz
            : s.Firmware != null ? "Firmware " + s.Firmware : "CAN-Adapter";
        if(zustand == BedienZustand.KeinAdapter && !demoAktiv) von = "misaZa sucht weiter";
        if(aktiv && fremdGeraet != null && !demoAktiv)
            von = Adapterwahl.Name(fremdGeraet);
        statusStart.Setze(0, inhalt, von, farbe);
        statusleiste.SetzeRuhe(Ruhetext());

        string bus;
        if(zustand == BedienZustand.Aufnahme) {
            bus = BusAnzeige(s.BusZustand);
        } else {
            // Bereit without a foreign adapter means the DCI adapter after its reset, which
            // ResetFertig describes as disconnected from the bus.
            bus = zustand == BedienZustand.Bereit && fremdGeraet == null
                ? "Nur Hören · getrennt" : "Nur Hören";
        }
        statusStart.Setze(1, "250 kbit/s", bus, Farben.Text);

        SpeicherEntscheid wo = Speicherort.Aktuell;
        string ortAnzeige = Path.GetFileName(AusgabeOrdner);
        // Own folder takes precedence over the fallback folder; otherwise the standard location is
        // named.
        string ortLaufend = wo.Eigen ? "eigener Ordner, siehe Einstellungen"
            : wo.Ausweich ? "Ausweichordner, siehe Info"
            : Speicherort.StandardOrt;
        statusStart.Setze(2, ortAnzeige, ortLaufend, Farben.Text);
    }

    /* Der ruhende Text der Statusleiste, pro Zustand verschieden. */
    private string Ruhetext() {
        if(demoAktiv) return "Wiedergabe eines Mitschnitts: kein Adapter, keine Aufnahme";
        switch(zustand) {
            case BedienZustand.Aufnahme: return "Nur Hören · 250 kbit/s · Adapter nimmt auf";
            case BedienZustand.Bereit: return "Nur Hören · 250 kbit/s · Adapter gefunden";
            case BedienZustand.KeinAdapter: return "Nur Hören · 250 kbit/s · Adapter nicht gefunden";
            default: return "Nur Hören · 250 kbit/s · " + ZustandKurz(zustand);
        }
    }

    /* Die Aufnahme-Zellen; Werte nur während der Aufnahme oder der Demo. */
    private void ZeigeStatusAufnahme(Messdaten.Stand s, Befund befund, TimeSpan dauer) {
        // Duration, frame and error counts are shown only while recording or in the demo;
        // otherwise they show dashes.
        bool zeigeWerte = zustand == BedienZustand.Aufnahme || demoAktiv;
        statusAufnahme.Setze(0, demoAktiv ? "Demo" : ZustandKurz(zustand), "", ZustandsFarbe(befund));
        statusAufnahme.Setze(1, zeigeWerte ? Anzeige.Dauer(dauer) : "–", "", Farben.Text);
        statusAufnahme.Setze(2, zeigeWerte ? Anzeige.Zahl(s.Rahmen) : "–", "", Farben.Text);
        // The error count turns red as soon as at least one error message was counted.
        statusAufnahme.Setze(3, zeigeWerte ? Anzeige.Zahl(s.Fehlermeldungen) : "–", "",
            zeigeWerte && s.Fehlermeldungen > 0 ? Farben.FehlerText : Farben.Text);
    }

    /* Der Hinweis, wenn nicht in den Standardordner gespeichert wird. */
    internal static string AusweichHinweis(bool eigenerOrdner) {
        return eigenerOrdner
            ? Meldetext.Zwei("Eigener Ordner aus den Einstellungen.", "Der Pfad steht auf der Seite „Info“.")
            : Meldetext.Zwei("Mitschnitte liegen im Ausweichordner.", "Der Standardordner ist nicht beschreibbar. Grund: Seite „Info“.");
    }

    private void ZeigeHinweise(Befund befund) {
        Stufe vorStufe = hinweisStufe;
        string vorText = hinweisText;
        // During recording a non-empty bus verdict replaces the stored hint; the fallback-folder
        // warning is used only when there is no hint at all.
        if(zustand == BedienZustand.Aufnahme && befund.Text.Length > 0) {
            vorStufe = befund.Stufe;
            vorText = Meldetext.AusSaetzen(befund.Text);
        } else if (string.IsNullOrEmpty(vorText)) {
            if(Speicherort.Aktuell.Ausweich) {
                vorStufe = Stufe.Warnung;
                vorText = AusweichHinweis(Speicherort.Aktuell.Eigen);
            }
        }

        foreach(Seite s in new[] {
            Seite.Start, Seite.Aufnahme, Seite.Mitschnitte, Seite.Protokoll,
            Seite.Info, Seite.Einstellungen, Seite.LiveProtokoll})
        {
            Stufe stufe;
            string text;
            HinweisZeile zeile = HinweisFuer(s);
            bool gehoertZur = s == Seite.Start || s == Seite.Aufnahme;
            // Per page the priority is: own message, then the shared hint (Start and Aufnahme
            // only), then the page-specific line; otherwise the line is cleared.
            if(EigeneMeldung(s, out stufe, out text)) {
                zeile.Setze(stufe, text);
            } else if(gehoertZur && !string.IsNullOrEmpty(vorText)) {
                zeile.Setze(vorStufe, vorText);
            } else if(s == Seite.Mitschnitte && vergleichA != null) {
                zeile.Setze(Stufe.Info, VergleichZeilenText(vergleichAName));
            } else if(s == Seite.Info && fremdInfo.Length > 0) {
                zeile.Setze(fremdInfoStufe, fremdInfo);
            } else if(s == Seite.Einstellungen && einstOffen) {
                zeile.Setze(Stufe.Warnung, "Ungespeicherte Änderungen");
            } else {
                zeile.Leere();
            }
        }
    }

    /* Meldet einmal, dass das Protokoll nicht geschrieben werden kann;
       ist der Fehler vorbei, verschwindet die Meldung. */
    private void PruefeProtokollFehler(Messdaten.Stand s) {
        // Only the message this method set is cleared, and resetting the flag lets a later new
        // error be reported again.
        if(s.ProtokollFehler == null) {
            if(protokollFehlerGezeigt) eigenText[(int)Seite.Protokoll] = null;
            protokollFehlerGezeigt = false;
            return;
        }
        // One message per error episode: the first tick with an error reports it, and later ticks
        // stay silent until the error clears.
        if(protokollFehlerGezeigt) return;
        protokollFehlerGezeigt = true;
        string text = Meldetext.Zwei("Protokoll lässt sich nicht speichern.",
            "Die Aufnahme läuft weiter. Platz und Schreibrecht prüfen: " + s.ProtokollFehler);
        Melde(Seite.Protokoll, Stufe.Fehler, text, 0);
        MeldeUnten(Stufe.Fehler, text, 60);
    }
    private static string AusgabeOrdner { get { return Fehlerprotokoll.AusgabeOrdner; } }

    private void Tick(object sender, EventArgs e) {
        try {
            // The counter sets the search rhythm: the search starts on tick 1 and then every
            // SucheTakte ticks.
            tickZaehler++;
            PruefeAuftraege();
            PruefeDemoQuelle();

            /* Der Adapter wird laufend gesucht, damit Start und Anzeige ihn
               bemerken, wenn er gesteckt wird. */
            if(!demoAktiv && Bedienregeln.SuchtAdapter(zustand) && !schliessenNach && tickZaehler % SucheTakte == 1) {
                StarteSuche();
            }

            // suchWahl is written by the search thread; it is read once into a local and cleared,
            // so each result is applied exactly once on the UI thread.
            Adapterwahl w = suchWahl;
            if(w != null) {
                suchWahl = null;
                WerteSucheAus(w);
            }

            AktualisiereAnzeige();
        } catch(Exception ex) {
            if(!tickFehler.Darf(ex.GetType().Name + ":" + ex.Message)) return;
            z.Melde("Interner Fehler in der Anzeige: " + ex.Message);
            Fehlerprotokoll.Schreibe(AktuellerPfad(),
                "Interner Fehler in der Anzeige (wiederholte gleiche Fehler höchstens einmal je Minute)", ex);
        }
    }

    private void PruefeAuftraege() {
        if(aufnahme != null) {
            // A finished recording is wrapped up; a recording that has really begun moves the
            // state from Verbinde to Aufnahme.
            if(!aufnahme.Laeuft) AufnahmeFertig();
            else if(zustand == BedienZustand.Verbinde && aufnahme.NimmtAuf)
                SetzeZustand(BedienZustand.Aufnahme, null, "", Stufe.Ok);
        }
        if(auftrag != null && !auftrag.Laeuft) ResetFertig();
        // Once both jobs are gone, schliessenErlaubt lets the Close call pass OnFormClosing
        // without questions.
        if(schliessenNach && aufnahme == null && auftrag == null) {
            schliessenErlaubt = true;
            Close();
        } else if(schliessenNach && !fristGemeldet && schliessenUhr.ElapsedMilliseconds > 20000L) {
            fristGemeldet = true;
            SetzeZustand(BedienZustand.Beende, "Beenden dauert länger als üblich …",
                Meldetext.Zwei("Die Datei wird noch geschrieben.", "Bitte warten. Erneut schließen fragt nach."),
                Stufe.Warnung);
        }
    }

    /* Startet die Adaptersuche im Hintergrund, falls keine mehr läuft. */
    private void StarteSuche() {
        // At most one search thread runs at a time; a tick during a search does nothing.
        if(sucher != null && sucher.IsAlive) return;
        // The result reaches the UI only through suchWahl; a background thread does not keep the
        // process alive at exit.
        sucher = new Thread(delegate() { suchWahl = SucheAdapter(); });
        sucher.IsBackground = true;
        sucher.Start();
    }

    /* Sucht zuerst den DCI-Adapter, sonst fremde Adapter. */
    private Adapterwahl SucheAdapter() {
        string dciText;
        // The DCI adapter takes precedence; dciText is also passed on when none is found, for the
        // classification of the failure.
        if(DciAdapter.GeraetVorhanden(out dciText))
            return Adapterwahl.Waehle(true, dciText, null, null, null);
        try {
            // The libraries are searched again only once per check requested through
            // PruefeAdapter.
            if(bibliothekenNeu) {
                bibliothekenNeu = false;
                Fremdadapter.BibliothekenNeuSuchen();
            }
            return Adapterwahl.Waehle(false, dciText, Fremdadapter.Suche(),
                Fremdadapter.LetzteHinweise, Fremdadapter.LetzterSuchfehler);
        } catch(Exception e) {
            // A failed search still yields a result with empty lists and the exception text, so
            // the UI always gets an answer.
            return Adapterwahl.Waehle(false, dciText, new List<FremdGeraet>(), new string[0],
                e.GetType().Name + ": " + e.Message);
        }
    }

    /* Übernimmt das Ergebnis der Adaptersuche in die Oberfläche. */
    private void WerteSucheAus(Adapterwahl w) {
        // A result that arrives after the state has left searching, for example during a
        // recording, is dropped.
        if(!Bedienregeln.SuchtAdapter(zustand)) return;
        ZeigeFremdInfo(w);

        // The request flag is consumed here, so only the first result after a check counts as
        // requested.
        bool angefordert = pruefenAngefordert;
        pruefenAngefordert = false;
        if(w.Art == AdapterArt.Dci) {
            WerteDciAus();
        } else if(w.Art == AdapterArt.Fremd) {
            WerteFremdAus(w.Geraet, angefordert);
        } else {
            WerteKeinenAus(w);
        }
    }

    /* DCI-Adapter eingesteckt: er hat Vorrang und wird in Reset gesetzt. */
    private void WerteDciAus() {
        // A switch from a foreign adapter to DCI triggers a reset even in Bereit; an unchanged DCI
        // in Bereit does not.
        bool frischerWechsel = fremdGeraet != null;
        fremdGeraet = null;
        
        if(zustand == BedienZustand.KeinAdapter || (frischerWechsel && zustand == BedienZustand.Bereit)) {
            StarteReset(null, Stufe.Info);
        }
    }

    /* Fremder Adapter gefunden: geöffnet wird er erst beim Start. */
    private void WerteFremdAus(FremdGeraet g, bool angefordert) {
        
        // A change of adapter is detected by its display name only.
        bool neu = fremdGeraet == null || fremdGeraet.Anzeigename != g.Anzeigename;
        fremdGeraet = g;
        // Bereit is set when no adapter was known, when a requested check ends a failure, or when
        // a different adapter appears while ready.
        if(zustand == BedienZustand.KeinAdapter || (angefordert && zustand == BedienZustand.Fehler) || (neu && zustand == BedienZustand.Bereit))
            SetzeZustand(BedienZustand.Bereit, null, Adapterwahl.BereitHinweis(g), Stufe.Info);
        if(angefordert) MeldeAufnahme(Stufe.Info, Meldetext.Zwei("Adapter geprüft.",
            "In der Geräteliste gefunden, geöffnet wird er erst beim Start."));
    }

    /* Kein Adapter gefunden. */
    private void WerteKeinenAus(Adapterwahl w) {
        fremdGeraet = null;
        // The DCI text is wrapped in an exception so the same classifier as for real errors can be
        // used.
        Fehlerbild fehler = Fehlertexte.Klassifiziere(new Exception(w.DciText));
        string hinweis = fehler.Ziel == BedienZustand.KeinAdapter
            && w.NichtNutzbar.Length > 0 ? w.NichtNutzbar : fehler.Anleitung;
        // The state and log are updated only on a change, so repeated searches with the same
        // result do not write the log again.
        if(zustand != fehler.Ziel || statusKurz != fehler.Kurz || hinweisText != hinweis) {
            if(fehler.Ursache != null) {
                z.Melde("Adapter-Suche: " + fehler.Ursache);
                Fehlerprotokoll.Schreibe(null, "Adapter-Suche: " + fehler.Ursache, null);
            }
            SetzeZustand(fehler.Ziel, fehler.Kurz, hinweis,
                fehler.Ziel == BedienZustand.Fehler ? Stufe.Fehler : Stufe.Warnung);
        }
    }

    /* Merkt sich den Info-Text der Adaptersuche und protokolliert ihn bei Änderung. */
    private void ZeigeFremdInfo(Adapterwahl w) {
        // Unchanged info text is neither stored again nor logged again.
        if(w.InfoText == fremdInfo) return;
        fremdInfo = w.InfoText;
        fremdInfoStufe = w.InfoStufe;
        if(fremdInfo.Length > 0) z.Melde("Adaptersuche: " + Meldetext.Flach(fremdInfo));
    }

    private void StarteReset(string vorHinweis, Stufe vorStufe) {
        // The hint is remembered for ResetFertig, which shows it after a successful reset.
        merkHinweis = vorHinweis;
        merkStufe = vorStufe;
        auftrag = new ResetAuftrag(z);
        auftrag.Starte();
        SetzeZustand(BedienZustand.Verbinde, "Adapter wird in Reset gesetzt …",
            "Adapter wird vom Bus getrennt.", Stufe.Info);
    }

    private void ResetFertig() {
        ResetAuftrag fertig = auftrag;
        auftrag = null;
        // While closing the state is not changed; PruefeAuftraege then closes the window.
        if(schliessenNach) return;
        if(fertig.Fehler == null) {
            string hinweis = merkHinweis ?? "Adapter ist im Reset, vom Bus getrennt.";
            // Without a remembered hint the default text is shown with stage Ok.
            SetzeZustand(BedienZustand.Bereit, null, hinweis,
                merkHinweis == null ? Stufe.Ok : merkStufe);
        } else {
            z.Melde("Adapter zurücksetzen fehlgeschlagen: " + fertig.Fehler.Message);
            Fehlerbild fehler = Fehlertexte.KlassifiziereReset(fertig.Fehler);
            // The log gets an entry only when the classifier names a cause.
            if(fehler.Ursache != null)
                Fehlerprotokoll.Schreibe(null, "Adapter zurücksetzen fehlgeschlagen", fertig.Fehler);
            if(merkHinweis != null) z.Melde(Meldetext.Flach(merkHinweis));
            string hinweis = fehler.Anleitung;
            SetzeZustand(fehler.Ziel, fehler.Kurz, hinweis,
                fehler.Ziel == BedienZustand.Fehler ? Stufe.Fehler : Stufe.Warnung);
        }
    }

    /* Prüft den Adapter noch einmal: einen fremden per neuer Suche,
       sonst per Reset. */
    private void PruefeAdapter() {
        if(demoAktiv) return;
        // The same rule as the button's enablement applies, so a call by another route cannot
        // bypass it.
        if(!Bedienregeln.Fuer(zustand, startmenueNoetig).Pruefen) return;
        // The next search also scans the libraries again.
        bibliothekenNeu = true;
        if(fremdGeraet != null) {
            pruefenAngefordert = true;
            StarteSuche();
            return;
        }
        StarteReset(null, Stufe.Info);
    }

    private void StartStopp() {
        Freigaben f = Bedienregeln.Fuer(zustand, startmenueNoetig);
        // Start has precedence over Stop; if the rules allow neither, the key or button does
        // nothing.
        if(f.Start) StarteAufnahme();
        else if(f.Stopp) StoppeAufnahme();
    }

}

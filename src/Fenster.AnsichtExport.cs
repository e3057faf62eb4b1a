/*
 * Drives the result view, the export panel and the AI panel on the trace page of the main window.
 * Export first runs a background check of the trace for possible operation data. If the check
 * flags data or leaves lines unchecked, the user must confirm, and only then does the real work
 * start as a second job. The flags ansichtOffen, exportOffen and the AI state are shared;
 * ZeigeModus turns them into control visibility, and a layout pass follows it. AI calls run on the
 * thread pool and report back through a generation counter, so results from a discarded run are
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

    public sealed partial class Fenster
    {
        /// <summary>
        /// Chains two jobs. The check job runs first. Its completion callback may ask for
        /// confirmation, and only from there is the job that runs tue started, with the check
        /// result passed in. Nothing is created if the check fails or the user declines.
        /// </summary>
        void StarteMitVorpruefung(string was, string trc, string name, bool schreibeBericht,
            Func<AuswertungErgebnis, object> tue, Action<object> fertig)
        {
            StarteAuftrag(Seite.Mitschnitte, "Prüfung von " + name + " auf Auftragsdaten", trc,
                () =>
                {
                    AuswertungErgebnis erg = MitschnittArbeit.Auswerte(trc);
                    // The report file is written only when the check succeeded and the caller
                    // asked for it. Its error and path are kept on the same result object, which
                    // the completion callback receives.
                    if (erg.Erfolg && schreibeBericht)
                    {
                        erg.BerichtFehler = MitschnittArbeit.SchreibeBericht(
                            trc, ".bericht.md", erg.Bericht, "", out erg.BerichtPfad);
                    }
                    return erg;
                },
                o =>
                {
                    AuswertungErgebnis erg = (AuswertungErgebnis)o;
                    if (!erg.Erfolg) { Melde(Seite.Mitschnitte, Stufe.Fehler, erg.Fehler, 0); return; }
                    // The dialog is skipped only when no operation data was found and every line
                    // could be checked (Ungeprueft is 0).
                    if (erg.Hofdaten || erg.Ungeprueft > 0)
                    {
                        if (!BestaetigeHofdaten(was, erg))
                        {
                            Melde(Seite.Mitschnitte, Stufe.Info,
                                Meldetext.Zwei(was + " abgebrochen.",
                                    "Mögliche Auftragsdaten oder nicht ganz geprüft. Es wurde nichts erstellt."), 12);
                            return;
                        }
                    }
                    // Starting this inside the first job's completion callback means the work in
                    // tue cannot begin before the check has finished and been confirmed.
                    StarteAuftrag(Seite.Mitschnitte, was + " für " + name, trc,
                        () => tue(erg), fertig);
                });
        }

        /// <summary>
        /// Builds the warning from up to two reasons, each added only when its condition holds,
        /// then returns the dialog's answer; true means continue. Example: Hofdaten false and
        /// Ungeprueft 3 gives only the unchecked-lines sentence with the formatted 3.
        /// </summary>
        bool BestaetigeHofdaten(string was, AuswertungErgebnis a)
        {
            string gruende = (a.Hofdaten
                    ? "misaZa hat Nachrichten gefunden, die Auftragsdaten des Betriebs enthalten können, etwa Schlagnamen oder Applikationskarten. Der Bericht zeigt deren Inhalt nicht, Export und Weitergabe-Paket enthalten aber die Rohdaten. "
                    : "")
                + (a.Ungeprueft > 0
                    ? Anzeige.Zahl(a.Ungeprueft) + " Zeilen ließen sich nicht prüfen (nicht lesbar oder keine Datenrahmen). Darin könnten Auftragsdaten stehen; „keine erkannt“ ist hier kein Beweis. Export und Weitergabe-Paket enthalten die Rohdaten. "
                    : "");
            return Dialog.Zeige(this, Stufe.Warnung, "Mögliche Auftragsdaten",
                gruende + "Nur weitergeben, wenn der Betrieb einverstanden ist.\r\n\r\nTrotzdem fortfahren: " + was + "?",
                "Trotzdem fortfahren", "Abbrechen", true);
        }

        /// <summary>
        /// Creates the view controls once and adds them to the trace page. The PDF, history and AI
        /// builders are called here too. This must run before ZeigeAnsicht or ZeigeModus, which
        /// dereference these fields.
        /// </summary>
        void BaueAnsicht()
        {
            ansichtText = new TextAnsicht();
            ansichtText.AccessibleName = "Ergebnis der Auswertung";
            ansichtText.Kopiert += e => MeldeKopiert(Seite.Mitschnitte, e);

            btnZurueck = NeuerKnopf("Zurück zur Liste", KnopfStil.Geist, Symbol.Pfeil, "",
                (o, e) => SchliesseAnsicht());
            btnAnsichtKopieren = NeuerKnopf("Alles kopieren", KnopfStil.Geist, Symbol.Kopieren, "",
                (o, e) => ansichtText.KopiereAlles());
            btnAnsichtKi = NeuerKnopf("Mit KI besprechen", KnopfStil.Geist, Symbol.Frage, "",
                (o, e) => BesprecheMitKi());

            ansichtPfad = new WertZeile("Gespeichert", 100);
            BaueAnsichtPdf();
            BaueVerlauf();
            BaueKi();

            foreach (Control c in new Control[] {
                ansichtText, btnZurueck, btnAnsichtKopieren, btnAnsichtKi, ansichtPfad })
            {
                seiteMitschnitte.Controls.Add(c);
            }
        }

        void ZeigeAnsicht(List<string> zeilen, string gespeichert, bool istBericht)
        {
            // Any AI run or answer from a previous view is discarded before the new content is
            // shown.
            VerwerfeKi();
            // The flags are set before ZeigeModus because it reads them to decide what is visible.
            ansichtOffen = true;
            ansichtIstBericht = istBericht;
            SetzeVerlaufDaten(null, "");
            ZeigeModus();
            LegeMitschnitteAus();
            // A null path shows the "not saved" label, and ansichtDatei stays null.
            ansichtPfad.Setze(gespeichert ?? "nicht gespeichert");
            ansichtDatei = gespeichert;
            ansichtText.Ueberschriften = istBericht;
            ansichtText.Setze(zeilen);
            // Resetting the scroll value makes each newly shown text start at its top.
            ansichtText.Balken.Wert = 0;
            btnZurueck.Focus();
        }

        /// <summary>
        /// Only the view flag is cleared. exportOffen is left as it was, so ZeigeModus brings the
        /// export panel back if it was open before.
        /// </summary>
        void SchliesseAnsicht()
        {
            VerwerfeKi();
            ansichtOffen = false;
            ZeigeModus();
            LegeMitschnitteAus();
            listeMitschnitte.Focus();
        }

        /// <summary>
        /// Visibility is derived only from ansichtOffen, exportOffen, KiAktiv, reiter,
        /// ansichtIstBericht and vergleichA, so it can be called after any of them change.
        /// </summary>
        void ZeigeModus()
        {
            foreach (Control c in new Control[] { btnAuswerten, btnExport, btnVergleich, btnPaket, btnEinlesen, listeMitschnitte })
            {
                c.Visible = !ansichtOffen;
            }
            btnVergleichAbbruch.Visible = !ansichtOffen && vergleichA != null;
            ZeigeExportFelder(!ansichtOffen && exportOffen);
            foreach (Control c in new Control[] { btnZurueck, ansichtPfad })
            {
                c.Visible = ansichtOffen;
            }
            bool ki = ansichtOffen && KiAktiv;
            // This overrides the loop above for ansichtPfad. With the view open and AI active, the
            // path line and the folder line are both hidden.
            ansichtPfad.Visible = ansichtOffen && !ki;
            ordnerZeile.Visible = !ki;
            // The text, copy and PDF controls appear only on the report tab. The AI button also
            // needs the shown text to be a report.
            bool textSicht = ansichtOffen && reiter == AnsichtReiter.Bericht;
            ansichtText.Visible = textSicht;
            btnAnsichtKopieren.Visible = textSicht;
            btnAnsichtKi.Visible = textSicht && ansichtIstBericht;
            btnAnsichtPdf.Visible = textSicht;
            ZeigeVerlaufTeile();
            ZeigeKiTeile();
        }

        /// <summary>
        /// Lays out top to bottom with y as the running cursor: button row, then tabs (beside the
        /// back button or below the hint), then the hint. The path line is pinned just above fussY,
        /// and the text fills the space between.
        /// </summary>
        void LegeAnsichtAus(int x, int y, int w, int fussY)
        {
            Control[] zeileUnten = reiter == AnsichtReiter.Bericht
                ? new[] { btnZurueck, btnAnsichtKopieren, btnAnsichtKi, btnAnsichtPdf }
                : new[] { btnZurueck };
            int zeileY = y;
            // The row starts 3 scaled pixels left of x, and the cursor moves 6 scaled pixels below
            // what LegeFluss returns.
            y = LegeFluss(zeileUnten, x - Skala.Px(3), y, w) + Skala.Px(6);
            bool nebenZurueck = KiAktiv && ReiterSichtbar && ReiterNebenZurueck(x, w);
            if (nebenZurueck)
            {
                LegeVerlaufReiter(btnZurueck.Right + Skala.Px(25),
                    zeileY + (btnZurueck.Height - btnReiterBericht.Height) / 2);
                // When the tabs sit beside the back button, y is recomputed from the row's top
                // using the taller of the button and a tab.
                y = zeileY + Math.Max(btnZurueck.Height, btnReiterBericht.Height) + Skala.Px(6);
            }
            // The hint collapses to zero height only when AI is active and it has no message to
            // show.
            bool mitAnsicht = KiAktiv && hintMitschnitte.Meldung.Length == 0;
            hintMitschnitte.Visible = !mitAnsicht;
            hintMitschnitte.SetBounds(x, y, w, mitAnsicht ? 0 : hintMitschnitte.VolleHoehe);
            if (!mitAnsicht) y += hintMitschnitte.VolleHoehe + Skala.Px(6);
            if (ReiterSichtbar && !nebenZurueck) y = LegeVerlaufReiter(x, y) + Skala.Px(6);
            int pfadY = fussY - Skala.Px(4) - ansichtPfad.Height;
            ansichtPfad.SetBounds(x, pfadY, w, ansichtPfad.Height);
            // Example: pfadY 500 and y 300 give 500 − 16 − 300 = 184 px of text height. A result
            // below 120 scaled pixels is raised to 120.
            int textH = Math.Max(Skala.Px(120), pfadY - Skala.Px(16) - y);
            ansichtText.SetBounds(x, y, w, textH);
            LegeVerlaufFlaeche(x, y, w, textH);
            // The AI area reaches past fussY by the folder line's height, which is the space that
            // line frees when ZeigeModus hides it while AI is active.
            LegeKiAus(x, y, w, (fussY + ordnerZeile.Height) - y);
        }

        /// <summary>
        /// Estimates the right edge of the tab row placed 25 px right of the back button, assuming
        /// every tab has the report tab's width. Example at scale 1 with width 100, three tabs and
        /// Right 200: 200 + 2·91 + 75 = 457, which fits when x + w ≥ 457.
        /// </summary>
        bool ReiterNebenZurueck(int x, int w)
        {
            int anzahl = VerlaufReiterDa ? 3 : 2;
            int breite = btnReiterBericht.Width;
            int ende = btnZurueck.Right + (anzahl - 1) * (breite - Skala.Px(25) + Skala.Px(16)) + breite - Skala.Px(25);
            return ende <= x + w;
        }

        /// <summary>
        /// Index 0 is cancel, 1 the first site and 2 the second.
        /// </summary>
        void BesprecheMitKi()
        {
            string[] knoepfe = { "Abbrechen", "ChatGPT", "Claude" };
            int wahl = Dialog.Waehle(this, Stufe.Info, "Mit KI besprechen",
                "misaZa kopiert den Bericht in die Zwischenablage und öffnet die gewählte Seite im Browser. Dort fügen Sie ihn selbst ein (Strg+V). Bei diesem Weg sendet misaZa nichts ins Internet.\r\n\r\nDer Bericht kann Angaben zu Ihrer Maschine enthalten. Vor dem Einfügen prüfen.",
                knoepfe, 1, 0, true);
            if (wahl == 0) return;
            string ziel = wahl == 1 ? "https://chatgpt.com/" : "https://claude.ai/new";
            // Copying happens before the browser opens. If the clipboard is busy, KopiereFuerKi
            // has already reported it and no page is opened.
            if (!KopiereFuerKi(KiBesprechen.Text(ansichtText.AllerText()))) return;
            try
            {
                // The platform-specific opener is tried first. Only when it returns false is
                // explorer.exe started with the address.
                if (!Programm.OeffneAusserhalbWindows(ziel)) System.Diagnostics.Process.Start("explorer.exe", ziel);
                Melde(Seite.Mitschnitte, Stufe.Ok, KiBesprechen.Erfolg, 20);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // If the browser fails to start, the report is already on the clipboard, so the
                // message tells the user to open the page by hand.
                Melde(Seite.Mitschnitte, Stufe.Fehler,
                    Meldetext.Zwei("Browser lässt sich nicht öffnen.",
                        "Bericht ist kopiert: " + ziel + " selbst öffnen, mit Strg+V einfügen."), 0);
            }
        }

        // Die Zwischenablage ist systemweit nur einmal vorhanden, ein anderes Programm kann sie gerade halten.
        bool KopiereFuerKi(string text)
        {
            // Clipboard.SetText throws ExternalException when the clipboard cannot be taken,
            // ArgumentException for null or empty text, and ThreadStateException off an STA
            // thread. All three get the same message and a false result.
            try
            {
                System.Windows.Forms.Clipboard.SetText(text);
                return true;
            }
            catch (System.Runtime.InteropServices.ExternalException) { }
            catch (System.ArgumentException) { }
            catch (System.Threading.ThreadStateException) { }
            Melde(Seite.Mitschnitte, Stufe.Fehler,
                Meldetext.Zwei("Zwischenablage ist gerade belegt.", "In einem Moment noch einmal versuchen."), 15);
            return false;
        }

        void WaehleUndLeseEin()
        {
            // Nothing is offered while another job is running on this page.
            if (MeldeLaufendenAuftrag(Seite.Mitschnitte)) return;
            string quelle;
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "Mitschnitt einlesen";
                dlg.Filter = "Mitschnitte (*.trc;*.log;*.candump;*.asc)|*.trc;*.log;*.candump;*.asc|Alle Dateien (*.*)|*.*";
                dlg.CheckFileExists = true;
                dlg.Multiselect = false;
                dlg.RestoreDirectory = true;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The file name is read before the using block disposes the dialog.
                quelle = dlg.FileName;
            }
            LeseDateiEin(quelle);
        }

        void LeseDateiEin(string pfad)
        {
            // The output folder is read on the UI thread, so the background lambda never touches
            // the form. DateTime.Now inside the lambda is evaluated when the job actually runs.
            string ordner = AusgabeOrdner;
            StarteAuftrag(Seite.Mitschnitte, "Einlesen von " + Path.GetFileName(pfad), null,
                () => Einlesen.Uebernimm(pfad, ordner, DateTime.Now),
                o => ZeigeEingelesen((EinleseErgebnis)o));
        }

        void ZeigeEingelesen(EinleseErgebnis e)
        {
            if (!e.Erfolg) { Melde(Seite.Mitschnitte, Stufe.Fehler, e.Fehler, 0); return; }
            // The list is refreshed first so the new copy is in mitschnitteAnsicht. The first
            // entry matching both name and folder is then selected; with no match, the selection
            // stays as it was.
            AktualisiereMitschnitte(false);
            for (int i = 0; i < mitschnitteAnsicht.Count; i++)
            {
                if (mitschnitteAnsicht[i].Name == e.Name && mitschnitteAnsicht[i].Ordner == e.Ordner)
                {
                    listeMitschnitte.Setze(mitschnitteAnsicht.Count, i);
                    break;
                }
            }
            Melde(Seite.Mitschnitte, Stufe.Ok,
                Meldetext.Zwei("Eingelesen: " + e.Name + " (" + Einlesen.FormatName(e.Format) + ")",
                    "Kopie im Speicherordner, das Original bleibt unberührt."), 12);
        }

        string ExportHilfe
        {
            get
            {
                // Line breaks are normalised to "\n" for the hint control.
                return ("Beispiel: pgn=CB00 quelle=80 zeit=10-25 daten=A1 00\r\n"
                    + "Hexadezimal: pgn, quelle, kennung (mit /Maske), daten. zeit in Sekunden: 10-25, 10- oder -25.").Replace("\r\n", "\n");
            }
        }

        void BaueExport()
        {
            exportBeschriftung = new Absatz("Export: Filter eintragen (leer lassen = alle Rahmen) und Format wählen.", Farben.Gedaempft);
            exportFilter = new EingabeFeld();
            exportFilter.Beschrifte("Filter für den Export, leer lassen für alle Rahmen");
            // Pressing Enter in the filter starts the export just as the button does.
            exportFilter.Eingabe += delegate { StarteExport(); };
            exportHinweis = new HinweisZeile(2);
            btnFormatCsv = NeuerKnopf("CSV", KnopfStil.Text, Symbol.Keins, "", delegate { SetzeExportFormat(ExportFormat.Csv); });
            btnFormatCsv.Markiert = true;
            btnFormatCandump = NeuerKnopf("candump", KnopfStil.Text, Symbol.Keins, "", delegate { SetzeExportFormat(ExportFormat.Candump); });
            btnFormatCsv.Reiter = true;
            btnFormatCandump.Reiter = true;
            string[] fmtNamen = { "CSV", "candump" };
            btnFormatCsv.AccessibleName = "Format CSV";
            btnFormatCandump.AccessibleName = "Format candump";
            btnFormatCsv.MesseTexte(fmtNamen, new[] { "", "" });
            btnFormatCandump.MesseTexte(fmtNamen, new[] { "", "" });
            btnExportStart = NeuerKnopf("Jetzt exportieren", KnopfStil.Haupt, Symbol.Datei, "", delegate { StarteExport(); });
            btnExportAbbruch = NeuerKnopf("Abbrechen", KnopfStil.Text, Symbol.Schliessen, "", delegate { SchalteExport(); });
            foreach (Control c in new Control[] { exportBeschriftung, exportFilter, exportHinweis, btnFormatCsv, btnFormatCandump, btnExportStart, btnExportAbbruch })
                seiteMitschnitte.Controls.Add(c);
        }

        /// <summary>
        /// This list repeats the one in BaueExport, so a new export control has to be added to
        /// both.
        /// </summary>
        void ZeigeExportFelder(bool sichtbar)
        {
            Control[] felder = { exportBeschriftung, exportFilter, exportHinweis, btnFormatCsv, btnFormatCandump, btnExportStart, btnExportAbbruch };
            foreach (Control f in felder) f.Visible = sichtbar;
        }

        void SchalteExport()
        {
            string trc, name;
            // Opening the panel requires a selected trace, but closing it does not.
            if (!exportOffen && !WaehleMitschnitt(out trc, out name)) return;
            exportOffen = !exportOffen;
            // Resetting the hint on open clears any filter error left from an earlier attempt.
            if (exportOffen) exportHinweis.Setze(Stufe.Info, ExportHilfe);
            SetzeMitschnittRang();
            ZeigeModus();
            LegeMitschnitteAus();
            if (exportOffen) exportFilter.Fokus(); else btnExport.Focus();
        }

        /// <summary>
        /// While export is open, Auswerten is shown as a ghost button, leaving the export start
        /// button as the main action.
        /// </summary>
        void SetzeMitschnittRang()
        {
            btnExportStart.Stil = KnopfStil.Haupt;
            btnAuswerten.Stil = exportOffen ? KnopfStil.Geist : KnopfStil.Haupt;
            btnAuswerten.Invalidate();
        }

        /// <summary>
        /// Exactly one format button is marked at a time, matching exportFormat.
        /// </summary>
        void SetzeExportFormat(ExportFormat f)
        {
            exportFormat = f;
            btnFormatCsv.Markiert = f == ExportFormat.Csv;
            btnFormatCandump.Markiert = f == ExportFormat.Candump;
        }

        /// <summary>
        /// Stacks the label, filter and hint, then returns the bottom y of the button row from
        /// LegeExportZeile.
        /// </summary>
        int LegeExportAus(int x, int y, int w)
        {
            int beschHoehe = exportBeschriftung.HoeheFuer(w);
            exportBeschriftung.SetBounds(x, y, w, beschHoehe);
            y += beschHoehe + Skala.Px(4);
            exportFilter.SetBounds(x, y, w, EingabeFeld.Hoehe);
            y += EingabeFeld.Hoehe + Skala.Px(2);
            exportHinweis.SetBounds(x, y, w, exportHinweis.Height);
            y += exportHinweis.Height + Skala.Px(6);
            return LegeExportZeile(x, y, w);
        }

        /// <summary>
        /// The format tabs are shifted left by randL, and the second tab is drawn over the first
        /// one's margin. Start and cancel are right-aligned and wrap to a new row when they would
        /// come within 24 px of the tabs. Example at scale 1: formatRechts 180 + 24 + rueck 240 =
        /// 444 &gt; x + w = 400, so startY moves down by the tab height plus 8.
        /// </summary>
        int LegeExportZeile(int x, int y, int w)
        {
            int randL = Skala.Px(25);
            int ueber = Skala.Px(16);
            int luecke = Skala.Px(24);
            int abstand = Skala.Px(AbsatzAbstandPx);
            int randR = Skala.Px(3);
            btnFormatCsv.Location = new Point(x - randL, y);
            btnFormatCandump.Location = new Point(btnFormatCsv.Right - randL + ueber, y);
            int formatRechts = btnFormatCandump.Right - randL;
            int rueck = btnExportAbbruch.Width + abstand + btnExportStart.Width - 2 * randR;
            int startY = y;
            if (formatRechts + luecke + rueck > x + w) startY = y + btnFormatCsv.Height + Skala.Px(8);
            btnExportStart.Location = new Point(x + w - btnExportStart.Width + randR, startY);
            btnExportAbbruch.Location = new Point(btnExportStart.Left - abstand - btnExportAbbruch.Width + 2 * randR, startY);
            // The returned bottom uses the taller of the start button and a tab.
            return startY + Math.Max(btnExportStart.Height, btnFormatCsv.Height);
        }

        void StarteExport()
        {
            string trc, name;
            if (!WaehleMitschnitt(out trc, out name)) return;
            Rahmenfilter filter;
            string fehler;
            // An unparsable filter shows the error in the hint and puts focus back in the field;
            // no job starts.
            if (!Rahmenfilter.Lies(exportFilter.Text, out filter, out fehler))
            {
                exportHinweis.Setze(Stufe.Fehler, fehler);
                exportFilter.Fokus();
                return;
            }
            exportHinweis.Setze(Stufe.Info, ExportHilfe);
            // Format and filter are captured in locals, so switching the format tab while the job
            // runs does not change the export in progress.
            ExportFormat format = exportFormat;
            StarteMitVorpruefung("Export als " + (format == ExportFormat.Csv ? "CSV" : "candump"),
                trc, name, false,
                a => MitschnittArbeit.Exportiere(trc, format, filter),
                o => ZeigeExport((ExportErgebnis)o));
        }

        void ZeigeExport(ExportErgebnis e)
        {
            // On success, the panel is closed and the list refreshed so the new file appears. The
            // decimal-point note is added only when the path ends with the CSV extension, ignoring
            // case.
            if (!e.Erfolg) { Melde(Seite.Mitschnitte, Stufe.Fehler, e.Fehler, 0); return; }
            exportOffen = false;
            SetzeMitschnittRang();
            ZeigeModus();
            LegeMitschnitteAus();
            AktualisiereMitschnitte(false);
            Melde(Seite.Mitschnitte, Stufe.Ok,
                Meldetext.Zwei("Exportiert: " + Anzeige.Zahl(e.Rahmen) + " Rahmen.",
                    Path.GetFileName(e.Pfad) + " liegt neben dem Mitschnitt."
                    + (e.Pfad.EndsWith(Export.Endung(ExportFormat.Csv), StringComparison.OrdinalIgnoreCase)
                        ? " Dezimalzeichen: Punkt." : "")), 0);
        }

        /// <summary>
        /// Every AI control is created hidden inside kiRoll's content. Tab order follows KiFolge,
        /// and focusing a tab stop scrolls it into view.
        /// </summary>
        void BaueKi()
        {
            kiIntro = Absatz.Hilfe("Der angezeigte Bericht wird an OpenAI gesendet und dort von einem KI-Modell ausgewertet. Nichts geschieht ohne Ihren Knopfdruck. Laut OpenAI funktioniert das mit den Tarifen Plus und Pro. Es ist ein Vorschau-Dienst, der sich ändern kann.");
            kiWarte = Absatz.Hilfe("Im Browser anmelden … misaZa wartet bis zu 5 Minuten.");
            kiSchluesselHinweis = Absatz.Hilfe("Die Abrechnung läuft getrennt über Ihr OpenAI-Konto, nicht über das ChatGPT-Abo. Der Schlüssel bleibt verschlüsselt auf diesem Rechner.");
            kiNutzung = Absatz.Feldname("");
            kiModellName = Absatz.Feldname("");
            kiFrageName = Absatz.Feldname("Ihre Frage (optional)");
            kiAntwortKopf = Absatz.Hilfe("Hinweis: Diese Antwort stammt von einer KI und kann Fehler enthalten. Sie ist keine Aussage zu Zulassung oder Gerätekontrolle.");
            kiNotiz = Absatz.Hilfe("");
            btnKiAnmelden = NeuerKnopf("Mit ChatGPT anmelden", KnopfStil.Haupt, Symbol.Keins, "", (o, e) => MeldeKiAn());
            btnKiAnmeldeAbbruch = NeuerKnopf("Abbrechen", KnopfStil.Geist, Symbol.Keins, "", (o, e) => BrecheKiAb());
            btnKiSchluesselWahl = NeuerKnopf("Eigenen OpenAI-Schlüssel verwenden", KnopfStil.Text, Symbol.Keins, "", (o, e) => SchalteKiSchluessel());
            btnKiSchluesselWahl.Unterstrichen = true;
            btnKiSchluesselSpeichern = NeuerKnopf("Speichern", KnopfStil.Haupt, Symbol.Keins, "", (o, e) => SpeichereKiSchluessel());
            btnKiNutzung = NeuerKnopf("Nutzung verwalten", KnopfStil.Text, Symbol.Keins, "", (o, e) => KopiereKiNutzung());
            btnKiAbmelden = NeuerKnopf("Abmelden", KnopfStil.Text, Symbol.Keins, "", (o, e) => MeldeKiAb());
            btnKiModell = NeuerKnopf("Modell wählen", KnopfStil.Geist, Symbol.Keins, "", (o, e) => WaehleKiModell(false));
            btnKiAuswerten = NeuerKnopf("Bericht auswerten lassen", KnopfStil.Haupt, Symbol.Keins, "", (o, e) => BeginneKiAuswertung());
            btnKiAbbruch = NeuerKnopf("Abbrechen", KnopfStil.Geist, Symbol.Keins, "", (o, e) => BrecheKiAb());
            btnKiKopieren = NeuerKnopf("Antwort kopieren", KnopfStil.Geist, Symbol.Kopieren, "", (o, e) => kiAntwort.KopiereAlles());
            btnKiModellOk = NeuerKnopf("Übernehmen", KnopfStil.Haupt, Symbol.Haken, "", (o, e) => UebernimmKiModell());
            // Cancelling the model choice returns to Bereit and drops any pending request to
            // evaluate after choosing.
            btnKiModellAbbruch = NeuerKnopf("Abbrechen", KnopfStil.Geist, Symbol.Keins, "", (o, e) => { kiSicht = KiSicht.Bereit; kiDanachAuswerten = false; AktualisiereKi(); });
            kiFrage = new EingabeFeld();
            kiFrage.Beschrifte("Ihre Frage (optional)");
            kiSchluesselFeld = new EingabeFeld();
            kiSchluesselFeld.Beschrifte("OpenAI-Schlüssel");
            kiSchluesselFeld.Verdeckt = true;
            kiAntwort = new TextAnsicht();
            kiAntwort.AccessibleName = "Antwort der KI";
            kiAntwort.Ueberschriften = true;
            kiAntwort.Kopiert += e => MeldeKopiert(Seite.Mitschnitte, e);
            kiModellListe = new ListeFlach(new[] { new Spalte("Modell", 0, false) }, Farben.Normal(10f));
            kiModellListe.AccessibleName = "Modelle zur Auswahl";
            kiModellListe.Quelle(new ZeilenQuelle(
                i => new[] { i >= 0 && i < kiModelle.Count ? (string.IsNullOrEmpty(kiModelle[i].Name) ? kiModelle[i].Id : kiModelle[i].Name) : "" }));
            kiRoll = new RollFlaeche();
            kiRoll.AccessibleName = "KI-Auswertung";
            kiRoll.Visible = false;
            Control[] folge = KiFolge();
            for (int i = 0; i < folge.Length; i++)
            {
                Control c = folge[i];
                c.TabIndex = i;
                c.Visible = false;
                kiRoll.Inhalt.Controls.Add(c);
                if (c.TabStop) c.GotFocus += delegate { kiRoll.ZeigeSteuerelement(c); };
            }
            seiteMitschnitte.Controls.Add(kiRoll);
        }

        /// <summary>
        /// The order here sets the tab order, and only controls listed here are placed in kiRoll.
        /// </summary>
        Control[] KiFolge()
        {
            return new Control[] {
                kiIntro, kiWarte,
                btnKiAnmelden, btnKiAnmeldeAbbruch,
                btnKiSchluesselWahl, kiSchluesselHinweis, kiSchluesselFeld, btnKiSchluesselSpeichern,
                kiNutzung, btnKiNutzung, btnKiAbmelden, kiModellName, btnKiModell,
                kiFrageName, kiFrage, btnKiAuswerten, btnKiAbbruch, btnKiKopieren,
                kiNotiz, kiAntwortKopf, kiAntwort,
                kiModellListe, btnKiModellOk, btnKiModellAbbruch };
        }

        bool KiAngemeldet
        {
            // Any state other than NichtAngemeldet counts as signed in.
            get { return kiStatus.Zustand != KiZustand.NichtAngemeldet; }
        }

        string KiNutzungText
        {
            // Any state other than Abo is described as using the user's own key.
            get { return kiStatus.Zustand == KiZustand.Abo ? "Nutzt Ihr ChatGPT-Abo" : "Nutzt Ihren OpenAI-Schlüssel"; }
        }

        string KiModellText
        {
            get { return kiStatus.Modell.Length > 0 ? "Modell: " + kiStatus.Modell : "Noch kein Modell gewählt"; }
        }

        KiAuswertung Dienst()
        {
            // The service object is created on first use and reused after that.
            if (kiDienst == null) kiDienst = new KiAuswertung();
            return kiDienst;
        }

        void OeffneKi()
        {
            // The status is not reloaded while an AI call is running.
            if (!kiBeschaeftigt) LadeKiStatus();
        }

        void LadeKiStatus()
        {
            // The status is read on the UI thread. A Hinweis is shown as a warning that stays up
            // (duration 0).
            kiStatus = Dienst().Status();
            if (kiStatus.Hinweis != null) Melde(Seite.Mitschnitte, Stufe.Warnung, kiStatus.Hinweis, 0);
        }

        /// <summary>
        /// The labels are refreshed first, then visibility, layout and enabled state, because the
        /// layout depends on the visibility just set.
        /// </summary>
        void AktualisiereKi()
        {
            btnKiAnmelden.Stil = kiSchluesselOffen ? KnopfStil.Geist : KnopfStil.Haupt;
            btnKiAnmelden.Invalidate();
            kiNutzung.Setze(KiNutzungText);
            kiModellName.Setze(KiModellText);
            kiNotiz.Setze(kiNotizText);
            ZeigeModus();
            LegeMitschnitteAus();
            SetzeKiFreigaben(kiBeschaeftigt);
        }

        void FokusiereKi()
        {
            Control aktiv = FokusElement();
            // Focus is left alone if it is already on a usable control. Otherwise it goes to the
            // first usable control in the fixed order; if none is usable, nothing changes.
            if (IstBedienbar(aktiv)) return;
            Control[] reihenfolge = { btnKiAuswerten, kiModellListe, btnKiAnmelden, btnKiAnmeldeAbbruch, btnKiAbbruch };
            foreach (Control c in reihenfolge)
            {
                if (IstBedienbar(c)) { c.Focus(); return; }
            }
        }

        // Jeder gestartete Aufruf bekommt einen Abbruch.
        void StarteKi(Func<System.Threading.CancellationToken, KiErgebnis> arbeit, Action<KiErgebnis> fertig)
        {
            // Each call gets a new token source, which BrecheKiAb and VerwerfeKi cancel.
            kiAbbruch = new System.Threading.CancellationTokenSource();
            System.Threading.CancellationToken token = kiAbbruch.Token;
            // The generation is captured before the work starts. AufKiOberflaeche compares it
            // later, so a view that was discarded never receives this result.
            int gen = kiGeneration;
            kiBeschaeftigt = true;
            AktualisiereKi();
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                KiErgebnis erg;
                // Any exception becomes a failed result, so fertig always runs and the busy flag
                // is cleared.
                try { erg = arbeit(token); }
                catch (Exception) { erg = KiErgebnis.Schlecht("Bei der KI-Auswertung ist ein unerwarteter Fehler aufgetreten. Bitte versuchen Sie es erneut."); }
                AufKiOberflaeche(gen, delegate
                {
                    // Order on completion: clear busy, run the callback, refresh the panel, then
                    // move focus.
                    kiBeschaeftigt = false;
                    fertig(erg);
                    AktualisiereKi();
                    FokusiereKi();
                });
            });
        }

        void AufKiOberflaeche(int gen, Action tu)
        {
            // Without a window handle, BeginInvoke cannot post. The InvalidOperationException
            // catch covers the handle being destroyed between this check and the call.
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke((System.Windows.Forms.MethodInvoker)delegate
                {
                    // The check is repeated on the UI thread because VerwerfeKi may have raised
                    // kiGeneration after the work finished.
                    if (gen == kiGeneration && !IsDisposed) tu();
                });
            }
            catch (InvalidOperationException) { }
        }

        void VerwerfeKi()
        {
            bool lief = kiBeschaeftigt;
            // Raising the generation makes every callback still queued from earlier calls a no-op.
            System.Threading.Interlocked.Increment(ref kiGeneration);
            if (kiAbbruch != null) { kiAbbruch.Cancel(); kiAbbruch = null; }
            kiBeschaeftigt = false;
            kiAnmeldeLaeuft = false;
            kiLaeuft = false;
            kiSchluesselOffen = false;
            kiDanachAuswerten = false;
            kiSicht = KiSicht.Bereit;
            LoescheKiAntwort();
            kiFrage.Leere();
            kiSchluesselFeld.Leere();
            // Enabled states are restored only if a call was running when the view was discarded.
            if (lief) SetzeKiFreigaben(false);
        }

        void LoescheKiAntwort()
        {
            kiHatAntwort = false;
            kiNotizText = "";
            // The buffer is cleared while holding its own lock, the same object that other code
            // locks when using kiPuffer.
            lock (kiPuffer) kiPuffer.Length = 0;
            kiAntwort.ZumAnfang();
            kiAntwort.Setze(new List<string>());
        }

        void BrecheKiAb()
        {
            // This only signals cancellation. The busy flag and the panel reset happen when the
            // worker returns and its completion callback runs.
            if (kiAbbruch != null) kiAbbruch.Cancel();
        }

        void ZeigeKiFehler(KiErgebnis e)
        {
            Melde(Seite.Mitschnitte, Stufe.Fehler, e.Text ?? "Bei der KI-Auswertung ist ein unerwarteter Fehler aufgetreten. Bitte versuchen Sie es erneut.", 0);
            // When a new sign-in is required, the status is replaced by a default KiStatus and the
            // panel returns to Bereit.
            if (e.NeuAnmelden)
            {
                kiStatus = new KiStatus();
                kiSicht = KiSicht.Bereit;
            }
        }

        void MeldeKiAn()
        {
            // The flag is set before StarteKi because StarteKi refreshes the panel immediately.
            kiAnmeldeLaeuft = true;
            KiAuswertung d = Dienst();
            StarteKi(
                token => d.Anmelden(token),
                e =>
                {
                    kiAnmeldeLaeuft = false;
                    // The status is reloaded whatever the outcome. "Angemeldet." is shown only
                    // when LadeKiStatus did not already show a warning.
                    LadeKiStatus();
                    if (e.Abgebrochen) Melde(Seite.Mitschnitte, Stufe.Info, "Anmeldung abgebrochen.", 15);
                    else if (!e.Ok) ZeigeKiFehler(e);
                    else if (kiStatus.Hinweis == null) Melde(Seite.Mitschnitte, Stufe.Ok, "Angemeldet.", 15);
                });
            // Focus moves to the sign-in cancel button so the wait can be stopped from the
            // keyboard.
            btnKiAnmeldeAbbruch.Focus();
        }

        void SchalteKiSchluessel()
        {
            // While the key entry is open, the sign-in button is shown as a ghost button, and
            // focus moves into the key field.
            kiSchluesselOffen = !kiSchluesselOffen;
            AktualisiereKi();
            if (kiSchluesselOffen) kiSchluesselFeld.Fokus();
        }
    }

/*
 * Runs the recording workflow of the main window and builds the recording page. StarteAufnahme
 * checks free space and creates the day folder, resets the markers and the views, and creates and
 * starts a Mitschnitt in the field aufnahme. StoppeAufnahme only asks that recording to stop.
 * AufnahmeFertig takes the finished recording out of the field, writes the companion note, and
 * picks the next operating state from its Ausgang. The recording page shows either a live panel or
 * a list of received IDs, switched by SetzeAnsicht. The refresh methods compare stored version
 * numbers (gesehenVersion, gesehenLive) so they only redraw on change, and LegeAufnahmeAus stacks
 * the controls from top to bottom.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

public sealed partial class Fenster : Form
{
	// --------------------------------------------------------- aufnahme

	/// <summary>Startet einen neuen Mitschnitt, sofern genug Speicher frei ist und der Tagesordner angelegt werden kann.</summary>
	private void StarteAufnahme()
	{
		// PruefeStart returns null when a start is allowed and a warning text otherwise; the
		// threshold comes from the current settings through WarnBytes.
		var warnung = Speicherpruefung.PruefeStart(AusgabeOrdner, Einstellungen.WarnBytes(Einstellungen.Aktuell));
		if (warnung != null)
		{
			z.Melde("Aufnahme nicht gestartet: " + warnung);
			MeldeAufnahme(Stufe.Fehler, Meldetext.Zwei("Aufnahme nicht gestartet.", warnung));
			return;
		}
		// NeuerPfad receives File.Exists as a callback, so its choice of path can depend on which
		// files already exist.
		var pfad = Ablage.NeuerPfad(AusgabeOrdner, DateTime.Now, File.Exists);
		try
		{
			// The folder must exist before the Mitschnitt is created. On failure the method
			// returns before any marker or view state is reset, so the previous recording's marks
			// stay untouched.
			Directory.CreateDirectory(Path.GetDirectoryName(pfad));
		}
		catch (Exception ex)
		{
			var satz = "Der Tagesordner " + Path.GetDirectoryName(pfad) + " lässt sich nicht anlegen (" + ex.Message + "). "
				+ "Ordner und Berechtigungen prüfen.";
			z.Melde("Aufnahme nicht gestartet: " + satz);
			MeldeAufnahme(Stufe.Fehler, Meldetext.Zwei("Aufnahme nicht gestartet.", "Tagesordner nicht anlegbar: " + ex.Message));
			return;
		}
		// Numbering and the mark list are cleared before the new recording, because
		// SchreibeBegleitnotiz writes markierungen into the note of whichever recording ends next.
		markerNummer = 0;
		markierungen.Clear();
		txtMarke.Leere();
		ZeigeMarkeStandard();
		NeueLive();
		z.NeueAufnahme(pfad);
		if (fremdGeraet != null)
		{
			z.Melde("Fremdadapter, am Gerät ungetestet: " + fremdGeraet.Anzeigename);
		}
		// The field aufnahme marks a running recording; StoppeAufnahme reads it, and
		// AufnahmeFertig clears it.
		aufnahme = Mitschnitt.Neu(z, pfad, fremdGeraet);
		aufnahme.Starte();
		SetzeZustand(BedienZustand.Verbinde, "Adapter wird eingestellt …",
			"Mithören wird vorbereitet.", Stufe.Info);
		ZeigeSeite(Seite.Aufnahme);
	}

	/// <summary>Beendet den aktiven Mitschnitt und meldet den Zwischenzustand.</summary>
	private void StoppeAufnahme()
	{
		// When no recording is active the call does nothing, so a second stop request is harmless.
		var mitschnitt = aufnahme;
		if (mitschnitt == null)
		{
			return;
		}
		mitschnitt.Stoppe();
		// The field aufnahme stays set here; only AufnahmeFertig clears it and leaves the Beende
		// state.
		SetzeZustand(BedienZustand.Beende, "Beende die Aufnahme …", "Datei wird geschlossen, Adapter zurückgesetzt.", Stufe.Info);
	}

	/// <summary>
	/// Ohne Fremdgerät führt der Weg über den Reset des Adapters, mit Fremdgerät
	/// direkt in den Zustand Bereit.
	/// </summary>
	private void ZurueckZuBereit(string hinweis, Stufe stufe)
	{
		// With a foreign device a null hint selects the device's default ready text at Info level;
		// any given hint keeps the caller's level.
		if (fremdGeraet == null)
		{
			StarteReset(hinweis, stufe);
		}
		else
		{
			SetzeZustand(BedienZustand.Bereit, null, hinweis ?? Adapterwahl.BereitHinweis(fremdGeraet), hinweis == null ? Stufe.Info : stufe);
		}
	}

	/// <summary>
	/// Der Mitschnitt ist abgeschlossen: Markierungsdatei schließen, Begleitnotiz
	/// schreiben und je nach Ausgang den nächsten Zustand wählen.
	/// </summary>
	private void AufnahmeFertig()
	{
		// The field is cleared first so the rest of the method already sees no active recording.
		// The local is not null-checked, so a recording must exist when this runs.
		var mitschnitt = aufnahme;
		aufnahme = null;
		// The marker file is closed before the note is written and the recordings list is
		// refreshed.
		SchliesseMarkierungsdatei();
		AktualisiereMitschnitte(false);
		// One snapshot feeds both the message and the note, so both show the same frame and error
		// counts.
		var st = z.Lies();
		// The text combines file name, frame count and error count. It stays empty when no trace
		// file was written, and the Gestoppt branch relies on that.
		var gemerkt = File.Exists(mitschnitt.TrcPfad)
			? Meldetext.Zwei("Mitschnitt gespeichert.",
				Path.GetFileName(mitschnitt.TrcPfad) + ": " + Anzeige.Zahl(st.Rahmen) + " Rahmen, " + Anzeige.Zahl(st.Fehlermeldungen) + " Fehler")
			: "";
		SchreibeBegleitnotiz(mitschnitt, st);
		// When the window is to close afterwards, the note is still written but no state change or
		// message follows.
		if (schliessenNach)
		{
			return;
		}
		switch (mitschnitt.Ausgang)
		{
			case Ausgang.Gestoppt:
				// An empty message becomes null, so ZurueckZuBereit falls back to its default
				// ready text instead of showing an empty hint.
				ZurueckZuBereit(gemerkt.Length > 0 ? gemerkt : null, Stufe.Ok);
				break;
			case Ausgang.Getrennt:
				AdapterAbgezogen(gemerkt);
				break;
			case Ausgang.Speicher:
				// The same two-part text goes to the status line for 60 and becomes the hint of
				// the ready state.
				var mehrMeldung = Meldetext.Zwei("Datenträger fast voll, Aufnahme beendet.", "Platz schaffen, dann neu starten.");
				MeldeUnten(Stufe.Warnung, mehrMeldung, 60);
				ZurueckZuBereit(mehrMeldung, Stufe.Warnung);
				break;
			default:
				// Every Ausgang other than the three named ones is treated as an unexpected
				// failure.
				AufnahmeFehler(mitschnitt, gemerkt);
				break;
		}
	}

	/// <summary>
	/// Schreibt Anfang, Ende, Rahmen, Fehler und Markierungen als begleitende
	/// Textdatei neben den Mitschnitt.
	/// </summary>
	private void SchreibeBegleitnotiz(Mitschnitt mitschnitt, Messdaten.Stand st)
	{
		// Without a trace file there is nothing to annotate, so no note file is created.
		if (!File.Exists(mitschnitt.TrcPfad))
		{
			return;
		}
		// The start time is only passed when the snapshot has one; otherwise null. The adapter
		// name is fixed without a foreign device and taken from Adapterwahl with one.
		var zusammenfassung = Ablage.Notiz(mitschnitt.TrcPfad, st.HatStart ? (DateTime?)st.Start : null,
			DateTime.Now, st.Rahmen, st.Fehlermeldungen, Programm.Version, markierungen,
			fremdGeraet == null ? "dSPACE DCI-CAN2" : Adapterwahl.Name(fremdGeraet));
		// SchreibeNotiz returns null on success and an error text otherwise. A failure is logged
		// twice but does not stop AufnahmeFertig.
		var notizFehler = Ablage.SchreibeNotiz(mitschnitt.TrcPfad, zusammenfassung);
		if (notizFehler != null)
		{
			z.Melde("Begleitnotiz konnte nicht geschrieben werden: " + notizFehler);
			Fehlerprotokoll.Schreibe(mitschnitt.TrcPfad, "Begleitnotiz konnte nicht geschrieben werden", null);
		}
	}

	/// <summary>Adapter wurde während eines Mitschnitts abgezogen.</summary>
	private void AdapterAbgezogen(string zus)
	{
		// The text is shown both in the status line and as the hint of the KeinAdapter state.
		var einstecken = Meldetext.Zwei("Adapter abgezogen, Mitschnitt gespeichert.", "Adapter wieder einstecken.");
		MeldeUnten(Stufe.Warnung, einstecken, 60);
		SetzeZustand(BedienZustand.KeinAdapter, "Adapter abgezogen, Aufnahme beendet",
			einstecken, Stufe.Warnung);
	}

	/// <summary>
	/// Ein unerwartet abgebrochener Mitschnitt. Eine Ursache kommt ins
	/// Fehlerprotokoll; kam keine Aufnahme zustande, folgt der Zustand aus dem
	/// Fehlerbild, sonst geht es zurück in den Zustand Bereit.
	/// </summary>
	private void AufnahmeFehler(Mitschnitt mitschnitt, string zus)
	{
		var fehlerBild = mitschnitt.Bild;
		// Only a known cause is written to the error log; the user message is built from Anleitung
		// either way.
		if (fehlerBild.Ursache != null)
		{
			Fehlerprotokoll.Schreibe(mitschnitt.TrcPfad, "Aufnahme mit unerwartetem Fehler beendet: " + fehlerBild.Ursache, null);
		}
		string teilEins, teilZwei;
		// Only the first part of the instruction is used in the messages below.
		Meldetext.Teile(fehlerBild.Anleitung, out teilEins, out teilZwei);
		var fehlerSatz = fehlerBild.Anleitung;
		// When no recording came about, the failure image decides the state. For the Fehler target
		// the text is prefixed with the connection instruction and shown at Fehler level; any
		// other target shows at Warnung level.
		if (!mitschnitt.WarAufnahme)
		{
			if (fehlerBild.Ziel == BedienZustand.Fehler) fehlerSatz = Meldetext.Zwei("Adapter nicht am Schlepper anschließen.", teilEins);
			SetzeZustand(fehlerBild.Ziel, fehlerBild.Kurz, fehlerSatz, fehlerBild.Ziel == BedienZustand.Fehler ? Stufe.Fehler : Stufe.Warnung);
		}
		else
		{
			// After a real recording the short text plus the first instruction part goes to the
			// status line and becomes a Fehler-level hint on the way back to ready.
			var enthalteneMeldung = Meldetext.Zwei(fehlerBild.Kurz + ".", teilEins);
			MeldeUnten(Stufe.Fehler, enthalteneMeldung, 60);
			ZurueckZuBereit(enthalteneMeldung, Stufe.Fehler);
		}
	}

	/// <summary>
	/// Meldung zu einer Aktion (Start, Stopp, Markierung) auf den Seiten Start und
	/// Aufnahme; auf anderen Seiten zusätzlich in der Statuszeile.
	/// </summary>
	private void MeldeAufnahme(Stufe stufe, string text)
	{
		// Both pages always receive the message; the status line adds it only when neither page is
		// showing, so the user still sees it.
		Melde(Seite.Start, stufe, text);
		Melde(Seite.Aufnahme, stufe, text);
		if (aktuelleSeite != Seite.Start && aktuelleSeite != Seite.Aufnahme)
		{
			MeldeUnten(stufe, text);
		}
	}

	/// <summary>Baut die Seite Aufnahme mit Kopf, Markierung, Umschalter, Live-Ansicht, Empfangsliste und Fußzeilen.</summary>
	private Control BaueSeiteAufnahme()
	{
		// Controls are only created here; positions are set later by LegeAufnahmeAus, which reads
		// these fields.
		seiteAufnahme = new RollFlaeche();
		seiteAufnahme.Dock = DockStyle.Fill;
		kopfAufnahme = new Seitenkopf(false, "misaZa", "Mitschnitt aufnehmen", null);
		btnStartStopp = NeuerKnopf("Aufnahme starten", KnopfStil.Haupt, Symbol.Aufnahme, "F5", new EventHandler(delegate { StartStopp(); }));
		// The button receives both labels it switches between, each with its F5 key hint.
		btnStartStopp.MesseTexte(new string[] { "Aufnahme starten", "Aufnahme stoppen" }, new string[] { "F5", "F5" });
		statusAufnahme = new StatusReihe(new Symbol[] { Symbol.Aufnahme, Symbol.Uhr, Symbol.Bus, Symbol.Warnung },
			new string[] { "Status", "Dauer", "Rahmen", "Fehler" }, true);
		hintAufnahme = new HinweisZeile(2);
		txtMarke = new EingabeFeld();
		txtMarke.Beschrifte("Text der Markierung");
		// Enter in the text field and the mark button both lead to SetzeMarkierung.
		txtMarke.Eingabe += new EventHandler(delegate { SetzeMarkierung(); });
		leisteMarke = new Vorschlagsleiste();
		leisteMarke.Gewaehlt += new Action<string>(NimmVorschlag);
		AktualisiereVorschlaege();
		btnMarke = NeuerKnopf("Markierung setzen", KnopfStil.Geist, Symbol.Markierung, "F8", new EventHandler(delegate { SetzeMarkierung(); }));
		hintMarke = new HinweisZeile(1);
		// This needs hintMarke, created on the line above.
		ZeigeMarkeStandard();
		// The list must exist before BaueLiveAnsicht, because its closing SetzeAnsicht call sets
		// listeEmpfang.Visible.
		listeEmpfang = BaueEmpfangsliste();
		BaueLiveAnsicht();
		dateiZeile = new WertZeile("Datei", FussTitelPx);
		groesseZeile = new WertZeile("Größe", FussTitelPx);
		seiteAufnahme.Kopf.Controls.Add(kopfAufnahme);
		seiteAufnahme.Kopf.Controls.Add(btnStartStopp);
		// The array order is both the add order and the tab order given to Tabfolge.
		Control[] inhalt = new Control[] { statusAufnahme, hintAufnahme, txtMarke, btnMarke, leisteMarke, hintMarke, btnLive, btnKennungen, liveFlaeche, listeEmpfang, dateiZeile, groesseZeile };
		foreach (var teil in inhalt) seiteAufnahme.Inhalt.Controls.Add(teil);
		Tabfolge(inhalt);
		// listeGeraete sits inside liveFlaeche but is still listed, so focusing it scrolls it into
		// view.
		Control[] fokussierbar = new Control[] { txtMarke, btnMarke, leisteMarke, btnLive, btnKennungen, listeEmpfang, listeGeraete };
		foreach (var teil in fokussierbar)
		{
			// Each handler captures its own control through this per-iteration local.
			var ziel = teil;
			ziel.GotFocus += new EventHandler(delegate { seiteAufnahme.ZeigeSteuerelement(ziel); });
		}
		// Layout on resize only runs while the recording page is the current page.
		seiteAufnahme.Resize += new EventHandler(delegate
		{
			if (aktuelleSeite == Seite.Aufnahme)
			{
				LegeAufnahmeAus();
			}
		});
		return seiteAufnahme;
	}

	/// <summary>Liste der empfangenen Kennungen, eine Zeile je Kennung.</summary>
	private ListeFlach BaueEmpfangsliste()
	{
		var spalten = new Spalte[]
		{
			new Spalte("Kennung", 88, false, "Kennung (CAN-ID) als Hexadezimalzahl: 8 Stellen bei erweiterter, 3 Stellen bei Standard-Kennung"),
			new Spalte("PGN", 60, false, "Parametergruppennummer (PGN) als Hexadezimalzahl, nur bei erweiterten Kennungen (J1939/ISOBUS)"),
			new Spalte("Quelle", 66, false, "Quelladresse des Absenders als Hexadezimalzahl, nur bei erweiterten Kennungen"),
			new Spalte("Anzahl", 84, true, "Wie viele Rahmen mit dieser Kennung bisher angekommen sind"),
			new Spalte("Zyklus ms", 92, true, "Mittlerer Abstand zwischen zwei Rahmen dieser Kennung in Millisekunden"),
			new Spalte("Länge", 68, true, "Anzahl der Datenbytes im letzten Rahmen"),
			new Spalte("Letzte Daten", 0, false, "Datenbytes des letzten Rahmens als Hexadezimalzahlen"),
		};
		var liste = new ListeFlach(spalten, Farben.Fest(10f));
		liste.AccessibleName = "Empfangsliste";
		// Rows are not stored in the list; it asks EmpfangZeile for each row's texts by index.
		liste.Quelle(new ZeilenQuelle(EmpfangZeile));
		return liste;
	}

	/// <summary>Ordnet Kopf, Markierung, Umschalter, Ansichtsfläche und Fußzeilen der Seite Aufnahme an.</summary>
	private void LegeAufnahmeAus()
	{
		// Resize can fire before the page or the host is fully built, so layout is skipped until
		// then.
		if (seiteAufnahme == null || dateiZeile == null || seitenHost == null)
		{
			return;
		}
		var flaeche = seitenHost.ClientSize;
		var rand = SeitenRand();
		var breite = Math.Max(100, seiteAufnahme.BreiteInnen - 2 * rand);
		var y = Skala.Px(28);
		// The heading gets the width left of the start button. The button is right-aligned,
		// shifted by Px(3), and centred vertically on the heading; for example heading 40 and
		// button 32 gives an offset of 4.
		kopfAufnahme.SetBounds(rand, y, breite - btnStartStopp.Width, kopfAufnahme.Height);
		btnStartStopp.Location = new Point(rand + breite - btnStartStopp.Width + Skala.Px(3), y + (kopfAufnahme.Height - btnStartStopp.Height) / 2);
		var kopfHoehe = y + kopfAufnahme.Height + Skala.Px(AbsatzAbstandPx);
		// The heading block becomes the fixed top part, and y restarts below so the following
		// positions are relative to the scrolling content.
		seiteAufnahme.SetzeFeste(kopfHoehe, 0);
		y = Skala.Px(6);
		statusAufnahme.SetBounds(rand, y, breite, statusAufnahme.Height);
		y += statusAufnahme.Height + Skala.Px(6);
		hintAufnahme.SetBounds(rand, y, breite, hintAufnahme.Height);
		y += hintAufnahme.Height + Skala.Px(8);
		btnMarke.Location = new Point(rand + breite - btnMarke.Width + Skala.Px(3), y + (EingabeFeld.Hoehe - btnMarke.Height) / 2);
		// The text field takes the width left of the mark button minus a paragraph gap, at least
		// 100.
		txtMarke.SetBounds(rand, y, Math.Max(100, breite - btnMarke.Width - Skala.Px(AbsatzAbstandPx)), EingabeFeld.Hoehe);
		y += EingabeFeld.Hoehe + Skala.Px(2);
		hintMarke.SetBounds(rand, y, breite, hintMarke.Height);
		y += hintMarke.Height + Skala.Px(6);
		var reiterHoehe = Vorschlagsleiste.Hoehe;
		btnLive.Height = reiterHoehe;
		btnKennungen.Height = reiterHoehe;
		var reiterY = y;
		// This is the width left of both tab buttons, their Px(6) gap, and a further Px(12)
		// margin, at least 100.
		var leisteBreite = Math.Max(100, rand + breite - (btnLive.Width + Skala.Px(6) + btnKennungen.Width) - Skala.Px(12) - rand);
		// If the suggestions would wrap taller than one tab row at that width, the bar gets its
		// own full-width row and the tabs move below it. Otherwise bar and tabs share one row,
		// whose height is the taller of the two.
		if (leisteMarke.HoeheFuer(leisteBreite) > reiterHoehe)
		{
			leisteMarke.SetBounds(rand, y, breite, leisteMarke.HoeheFuer(breite));
			y += leisteMarke.Height + Skala.Px(6);
			reiterY = y;
			y += reiterHoehe;
		}
		else
		{
			leisteMarke.SetBounds(rand, y, leisteBreite, leisteMarke.HoeheFuer(leisteBreite));
			y += Math.Max(reiterHoehe, leisteMarke.Height);
		}
		btnKennungen.Location = new Point(rand + breite - btnKennungen.Width + Skala.Px(3), reiterY);
		btnLive.Location = new Point(btnKennungen.Left - Skala.Px(6) - btnLive.Width, reiterY);
		y += Skala.Px(8);
		var fussHoehe = dateiZeile.Height;
		// The free height is what remains below y after the heading, the footer row, a paragraph
		// gap and a Px(14) bottom margin.
		var frei = flaeche.Height - kopfHoehe - Skala.Px(14) - fussHoehe - Skala.Px(AbsatzAbstandPx) - y;
		var liveHoehe = LegeLiveAus(Math.Max(100, breite));
		// The view is never shorter than the free height. In live mode it is at least the live
		// content height, so with frei 200 and liveHoehe 450 it gets 450 and the page scrolls
		// instead of cutting content.
		var hoehe = Math.Max(zeigeLive ? Math.Max(Skala.Px(100), liveHoehe) : Skala.Px(KennungenMindestPx), frei);
		liveFlaeche.Bounds = new Rectangle(rand, y, breite, hoehe);
		// Both views share one rectangle, but only one is visible; the list width comes from
		// ListenBreite.
		listeEmpfang.Bounds = new Rectangle(rand, y, ListenBreite(breite), hoehe);
		var fussY = y + hoehe + Skala.Px(AbsatzAbstandPx);
		var groesseBreite = Skala.Px(210);
		dateiZeile.SetBounds(rand, fussY, breite - groesseBreite - Skala.Px(16), dateiZeile.Height);
		groesseZeile.SetBounds(rand + breite - groesseBreite, fussY, groesseBreite, groesseZeile.Height);
		// The reported content height lets the scrolling surface know how far it can scroll.
		seiteAufnahme.SetzeInhaltHoehe(fussY + fussHoehe + Skala.Px(14));
	}

	private void ZeigeMarkeStandard()
	{
		hintMarke.Setze(Stufe.Info, MarkeStandardText);
	}

	/// <summary>Zieht die Empfangsliste nach, wenn sich der Messstand geändert hat; die Auswahl bleibt auf derselben Kennung.</summary>
	private void AktualisiereEmpfang(Messdaten.Stand s)
	{
		// The empty-list text is set on every call, before the early return, so it follows the
		// operating state even when the data is unchanged.
		listeEmpfang.SetzeLeer(Stufe.Info, zustand == BedienZustand.Aufnahme
			? "Warte auf Rahmen vom Bus … Je Kennung erscheint hier eine Zeile."
			: "Keine Aufnahme aktiv. „Aufnahme starten“ (F5) beginnt das Mithören.");
		// Redraw is skipped while the live view is shown, while the page is hidden, or when the
		// snapshot version has already been shown.
		if (zeigeLive || !seiten[(int)Seite.Aufnahme].Visible || s.Version == gesehenVersion)
		{
			return;
		}
		uint kennung = 0;
		var erweitert = false;
		var gewaehlt = false;
		var auswahl = listeEmpfang.Auswahl;
		// The selection is remembered by ID and format rather than by index, because new IDs shift
		// indices after sorting.
		if (auswahl >= 0 && auswahl < ansicht.Count)
		{
			kennung = ansicht[auswahl].Kennung;
			erweitert = ansicht[auswahl].Erweitert;
			gewaehlt = true;
		}
		var tabelle = KopiereTabelle();
		gesehenVersion = s.Version;
		var neueAuswahl = -1;
		// The loop runs only if something was selected; if that ID is gone, neueAuswahl stays -1
		// and nothing is selected.
		for (var i = 0; gewaehlt && i < tabelle.Count; i++)
		{
			if (tabelle[i].Kennung == kennung && tabelle[i].Erweitert == erweitert)
			{
				neueAuswahl = i;
				break;
			}
		}
		ansicht = tabelle;
		listeEmpfang.Setze(tabelle.Count, neueAuswahl);
	}

	/// <summary>Kopiert die Kennungstabelle unter der Sperre und sortiert nach Kennung.</summary>
	private List<Eintrag> KopiereTabelle()
	{
		List<Eintrag> kopie;
		// The lock is held only while copying; sorting runs on the private copy after it is
		// released.
		lock (z.Sperre)
		{
			kopie = new List<Eintrag>(z.Tabelle.Count);
			foreach (var eintrag in z.Tabelle.Values)
			{
				kopie.Add(eintrag.Kopie());
			}
		}
		kopie.Sort(new Comparison<Eintrag>(delegate(Eintrag x, Eintrag y)
		{
			var vergleich = x.Kennung.CompareTo(y.Kennung);
			// Equal IDs are ordered standard before extended, so 0x100 in both formats appears as
			// two adjacent rows.
			return vergleich != 0 ? vergleich : x.Erweitert.CompareTo(y.Erweitert);
		}));
		return kopie;
	}

	private string[] EmpfangZeile(int index)
	{
		// Reading ansicht once keeps the bounds check and the access on the same list, even if
		// ansicht is replaced meanwhile.
		var liste = ansicht;
		if (index < 0 || index >= liste.Count)
		{
			// Out-of-range rows get seven null cells, one per column.
			return new string[7];
		}
		var eintrag = liste[index];
		var pgnText = "";
		var quelleText = "";
		if (eintrag.Erweitert)
		{
			uint pgn;
			int quelle;
			// PGN and source are only derived for extended IDs; standard IDs leave both cells
			// empty.
			J1939.Zerlege(eintrag.Kennung, out pgn, out quelle);
			pgnText = pgn.ToString("X5");
			quelleText = quelle.ToString("X2");
		}
		return new string[]
		{
			eintrag.Erweitert ? eintrag.Kennung.ToString("X8") : eintrag.Kennung.ToString("X3"),
			pgnText,
			quelleText,
			eintrag.Anzahl.ToString("N0"),
			double.IsNaN(eintrag.Zyklus) ? "" : eintrag.Zyklus.ToString("F1"),
			eintrag.Laenge.ToString(),
			DciAdapter.HexText(eintrag.Daten, 0, eintrag.Laenge),
		};
	}

	// ------------------------------------------------- live (Seite Aufnahme)

	/// <summary>
	/// Live-Ansicht der Aufnahmeseite. Die Knöpfe "Live" und "Kennungen" schalten
	/// zwischen ihr und der Empfangsliste um (SetzeAnsicht).
	/// </summary>
	private void BaueLiveAnsicht()
	{
		btnLive = NeuerKnopf("Live", KnopfStil.Text, Symbol.Bus, "", new EventHandler(delegate { SetzeAnsicht(true); }));
		btnKennungen = NeuerKnopf("Kennungen", KnopfStil.Text, Symbol.Protokoll, "", new EventHandler(delegate { SetzeAnsicht(false); }));
		// The initial marking matches the SetzeAnsicht(true) call at the end.
		btnLive.Markiert = true;
		btnLive.Reiter = true;
		btnKennungen.Reiter = true;
		liveFlaeche = new Panel();
		liveFlaeche.BackColor = Farben.Fenster;
		liveFlaeche.AccessibleName = "Live-Ansicht";
		liveZuendung = new HinweisZeile(2);
		liveZuendung.Setze(Stufe.Info, ZuendungHinweis);
		statusLive = new StatusReihe(new Symbol[] { Symbol.Bus, Symbol.Aufnahme, Symbol.Warnung },
			new string[] { "Rahmen je Sekunde", "Buslast (geschätzt)", "Fehler" }, true);
		liveWarnung = new HinweisZeile(2);
		liveWarnung.AccessibleName = "Hinweis zur Live-Ansicht";
		teilbreiten = new Teilbreitenreihe();
		liveSoll = new WertZeile("Sollmenge", LiveTitelPx);
		liveIst = new WertZeile("Istmenge", LiveTitelPx);
		liveGeraeteTitel = new Absatz("Geräte am Bus", Farben.Text);
		listeGeraete = BaueGeraeteliste();
		liveGeraeteHinweis = new Absatz("Nur, was Geräte von sich aus senden. misaZa fragt nichts an.", Farben.Gedaempft);
		Control[] liveTeile = new Control[] { liveZuendung, statusLive, liveWarnung, teilbreiten, liveSoll, liveIst, liveGeraeteTitel, listeGeraete, liveGeraeteHinweis };
		foreach (var liveTeil in liveTeile) liveFlaeche.Controls.Add(liveTeil);
		Tabfolge(liveTeile);
		// This also hides listeEmpfang, so it must already exist (see BaueSeiteAufnahme).
		SetzeAnsicht(true);
	}

	/// <summary>
	/// Liste der Geräte am Bus: Adresse, Hersteller, Funktion, Nachrichtenzahl sowie
	/// Modell, Serie und Software, soweit die Geräte das von sich aus senden.
	/// </summary>
	private ListeFlach BaueGeraeteliste()
	{
		var spalten = new Spalte[]
		{
			new Spalte("Adr.", 52, false, "Quelladresse des Geräts als Hexadezimalzahl"),
			new Spalte("Hersteller", 130, false, "Hersteller laut Anmeldung des Geräts am Bus (Name aus der Herstellerliste, sonst die Nummer)"),
			new Spalte("Funktion", 170, false, "Gerätefunktion laut Anmeldung des Geräts am Bus"),
			new Spalte("Nachr.", 76, true, "Anzahl der Nachrichten dieses Geräts"),
			new Spalte("Modell, Serie, Software", 0, false, "Modell, Seriennummer und Softwarestand: nur was das Gerät von sich aus gesendet hat; misaZa fragt nichts an"),
		};
		// Manufacturer and function are the columns marked to grow.
		spalten[1].Waechst = true;
		spalten[2].Waechst = true;
		var liste = new ListeFlach(spalten, Farben.Fest(10f));
		liste.AccessibleName = "Geräteliste";
		liste.Quelle(new ZeilenQuelle(GeraeteZeileText));
		return liste;
	}

	private string[] GeraeteZeileText(int index)
	{
		var liste = geraete;
		// Out-of-range rows get five null cells, one per column.
		return index < 0 || index >= liste.Count ? new string[5] : Geraeteliste.Zeile(liste[index]);
	}

	private void SetzeAnsicht(bool live)
	{
		zeigeLive = live;
		btnLive.Markiert = live;
		btnKennungen.Markiert = !live;
		liveFlaeche.Visible = live;
		listeEmpfang.Visible = !live;
		if (live)
		{
			// Resetting to -1 forces the next refresh to redraw the view just shown, since -1
			// differs from version 0 used when no live state exists.
			gesehenLive = -1;
		}
		else
		{
			gesehenVersion = -1;
		}
		if (aktuelleSeite == Seite.Aufnahme)
		{
			LegeAufnahmeAus();
		}
	}

	/// <summary>
	/// Lays out the live panel's children for width w and returns the height used, which
	/// LegeAufnahmeAus uses as the live view's minimum height.
	/// </summary>
	private int LegeLiveAus(int w)
	{
		if (liveFlaeche == null || listeGeraete == null)
		{
			return 0;
		}
		var y = 0;
		var abstand = Skala.Px(AbsatzAbstandPx);
		liveZuendung.SetBounds(0, y, w, liveZuendung.Height);
		y += liveZuendung.Height + abstand;
		statusLive.SetBounds(0, y, w, statusLive.Height);
		y += statusLive.Height + abstand;
		// The warning row takes space only while it is open, so opening or closing it changes the
		// returned height.
		liveWarnung.Visible = liveWarnungOffen;
		if (liveWarnungOffen)
		{
			liveWarnung.SetBounds(0, y, w, liveWarnung.Height);
			y += liveWarnung.Height + abstand;
		}
		teilbreiten.SetBounds(0, y, w, teilbreiten.Height);
		y += teilbreiten.Height + abstand;
		liveSoll.SetBounds(0, y, w, liveSoll.Height);
		y += liveSoll.Height + Skala.Px(2);
		liveIst.SetBounds(0, y, w, liveIst.Height);
		y += liveIst.Height + abstand;
		var gt = liveGeraeteTitel.HoeheFuer(w);
		liveGeraeteTitel.SetBounds(0, y, w, gt);
		y += gt + Skala.Px(4);
		// The list height follows geraeteSichtbarZeilen, which AktualisiereLive keeps within its
		// row bounds.
		listeGeraete.SetBounds(0, y, w, listeGeraete.HoeheFuerZeilen(geraeteSichtbarZeilen));
		y += listeGeraete.Height + Skala.Px(6);
		var gh = liveGeraeteHinweis.HoeheFuer(w);
		liveGeraeteHinweis.SetBounds(0, y, w, gh);
		y += gh + Skala.Px(8);
		return y;
	}

	private void AktualisiereLive(Messdaten.Stand s)
	{
		if (liveFlaeche == null || !zeigeLive || !seiten[(int)Seite.Aufnahme].Visible)
		{
			return;
		}
		var live = z.Live;
		var stand = live == null ? null : live.Aktuell;
		// Without live data the version counts as 0, so a missing state is drawn once and then
		// skipped.
		var version = stand == null ? 0L : stand.Version;
		if (version == gesehenLive)
		{
			return;
		}
		gesehenLive = version;
		var leer = stand == null || stand.Version == 0;
		ZeigeLiveKennzahlen(stand, s, leer);
		// Data counts as incomplete only when it is not empty and has either an error or discarded
		// entries.
		var unvollstaendig = !(leer || stand.Fehler == null && stand.Verworfen == 0);
		liveWarnung.Setze(Stufe.Warnung, unvollstaendig ? LiveUnvollstaendig : "");
		ZeigeLiveInhalte(stand, leer);
		// The row count is clamped between the two bounds; with bounds 3 and 8, 12 devices show 8
		// rows and 1 device shows 3.
		var sichtbar = Math.Max(MindestGeraeteZeilen, Math.Min(HoechstGeraeteZeilen, geraete.Count));
		// A new layout is needed only when the warning row or the list height changes, since only
		// those alter the live panel's height.
		if (unvollstaendig != liveWarnungOffen || sichtbar != geraeteSichtbarZeilen)
		{
			liveWarnungOffen = unvollstaendig;
			geraeteSichtbarZeilen = sichtbar;
			if (aktuelleSeite == Seite.Aufnahme)
			{
				LegeAufnahmeAus();
			}
		}
	}

	/// <summary>
	/// Kennzahlenzeile der Live-Ansicht: Rahmen je Sekunde und geschätzte Buslast
	/// über zwei Sekunden, Fehler aus dem Stand des Mitschnitts. Vor dem ersten
	/// Empfang steht statt der Zahlen ein Gedankenstrich.
	/// </summary>
	private void ZeigeLiveKennzahlen(LiveStand st, Messdaten.Stand s, bool leer)
	{
		if (leer)
		{
			statusLive.Setze(0, "–", "", Farben.Text);
			statusLive.Setze(1, "–", "", Farben.Text);
			statusLive.Setze(2, "–", "", Farben.Text);
			return;
		}
		var sm = st.Zaehler;
		// Both rates are rounded to whole numbers and formatted with the current culture's
		// grouping.
		statusLive.Setze(0, Math.Round(sm.RahmenProSekunde2s).ToString("N0", CultureInfo.CurrentCulture), "", Farben.Text);
		statusLive.Setze(1, "ca. " + Math.Round(sm.GeschaetzteBuslastProzent2s).ToString("N0", CultureInfo.CurrentCulture) + " %", "", Farben.Text);
		// The error count comes from the recording snapshot, not the live state, and turns red
		// above zero.
		statusLive.Setze(2, Anzeige.Zahl(s.Fehlermeldungen), "",
			s.Fehlermeldungen > 0 ? Farben.FehlerText : Farben.Text);
	}

	/// <summary>
	/// Einzelfelder und Geräteliste der Live-Ansicht. Nur Beobachtungen: misaZa fragt
	/// nichts an.
	/// </summary>
	private void ZeigeLiveInhalte(LiveStand st, bool leer)
	{
		var prozess = leer ? null : st.Isobus;
		var bedingung = "";
		// Without process data no segments are shown and the condition text stays empty.
		var dezi = prozess == null ? new int[0] : Teilbreitenreihe.Waehle(prozess.Teilbreiten, out bedingung);
		teilbreiten.Setze(dezi, bedingung);
		liveSoll.Setze(MengeText(prozess == null ? null : prozess.LetzteSollmenge));
		liveIst.Setze(MengeText(prozess == null ? null : prozess.LetzteIstmenge));
		geraete = Geraeteliste.Baue(prozess);
		// The selection is clamped to the new list; an empty list gives -1, which means no
		// selection.
		var auswahl = Math.Min(listeGeraete.Auswahl, geraete.Count - 1);
		listeGeraete.Setze(geraete.Count, auswahl);
		listeGeraete.SetzeLeer(Stufe.Info, "Noch kein Gerät gemeldet. Geräte erscheinen, sobald sie sich anmelden.");
	}

	/// <summary>
	/// Anzeige eines Prozesswertes als Rohwert mit DDI und Element; die Einheit ist
	/// nicht geprüft.
	/// </summary>
	public static string MengeText(IsobusProzessdatum p)
	{
		// A missing value is shown as "nicht gemeldet" rather than as an empty field.
		if (p == null)
		{
			return "nicht gemeldet";
		}
		// The raw value is shown unscaled with its DDI, the DDI's name and the element number.
		return p.Wert.ToString("N0", CultureInfo.CurrentCulture) + " (Rohwert, Einheit ungeprüft)" +
			" · DDI " + p.Ddi + " " + IsobusProzess.DdiName(p.Ddi) + " · Element " + p.Element;
	}

	// ------------------------------------------------------ einstellungen

	/// <summary>Baut die Seite Einstellungen: Speicherort, Mindestplatz, Startmenü und Vorschläge für Markierungen.</summary>
	private Control BaueSeiteEinstellungen()
	{
		seiteEinst = new RollFlaeche();
		seiteEinst.Dock = DockStyle.Fill;
		kopfEinst = new Seitenkopf(false, "misaZa", "Einstellungen", null);
		einstText = new Absatz("Speicherort, Mindestplatz für Aufnahmen und Vorschläge zum Markieren.", Farben.Fliesstext);
		einstOrdnerTitel = Absatz.Abschnitt("Speicherort");
		einstOrdnerName = Absatz.Feldname("Ordner für Mitschnitte (leer = " + Speicherort.StandardOrt + ")");
		txtOrdner = new EingabeFeld();
		txtOrdner.Beschrifte("Speicherordner");
		btnOrdnerWahl = NeuerKnopf("Ordner wählen", KnopfStil.Geist, Symbol.Ordner, "", new EventHandler(delegate { WaehleOrdner(); }));
		einstOrdnerStand = Absatz.Hilfe("");
		einstSpeicherTitel = Absatz.Abschnitt("Speicherplatz");
		einstWarnName = Absatz.Feldname("Mindestens freier Speicher");
		txtWarn = new EingabeFeld();
		txtWarn.Beschrifte("Mindestens freier Speicher in Megabyte");
		einstWarnEinheit = new Absatz("MB", Farben.Fliesstext);
		einstWarnHilfe = Absatz.Hilfe("Darunter startet keine Aufnahme.");
		einstStartTitel = Absatz.Abschnitt("Startmenü");
		einstStartZeile = new WertZeile("Eintrag", EinstTitelPx);
		// After the start menu entry is created, the display is refreshed so the button and row
		// show the new status.
		btnStartEinst = NeuerKnopf("Ins Startmenü legen", KnopfStil.Geist, Symbol.Startmenue, "", new EventHandler(delegate
		{
			LegeInsStartmenue();
			ZeigeEinstellungenStartmenue();
		}));
		btnStartEinst.MesseTexte(new string[] { "Ins Startmenü legen", "Im Startmenü (schon angelegt)" }, new string[] { "", "" });
		einstVorschlagTitel = Absatz.Abschnitt("Vorschläge für Markierungen");
		einstVorschlagHilfe = Absatz.Hilfe("Die Ziffern 1 bis 9 wählen den Vorschlag. Alles leer lassen = Vorgaben.");
		// txtVorschlag and einstZiffer must already exist with at least this length; each slot
		// gets a field and its digit label, numbered from 1.
		for (var i = 0; i < txtVorschlag.Length; i++)
		{
			txtVorschlag[i] = new EingabeFeld();
			txtVorschlag[i].Beschrifte("Vorschlag " + (i + 1));
			einstZiffer[i] = new Absatz((i + 1).ToString(), Farben.Gedaempft);
		}
		btnEinstSpeichern = NeuerKnopf("Speichern", KnopfStil.Haupt, Symbol.Haken, "", new EventHandler(delegate { SpeichereEinstellungen(); }));
		btnEinstVorgaben = NeuerKnopf("Vorgaben einsetzen", KnopfStil.Geist, Symbol.Aktualisieren, "", new EventHandler(delegate { LadeEinstVorgaben(); }));
		hintEinst = new HinweisZeile(1);
		// The controls are only added here; LegeEinstellungenAus positions them on resize while
		// the settings page is current.
		FuegeEinstellungenEin();
		seiteEinst.Resize += new EventHandler(delegate
		{
			if (aktuelleSeite == Seite.Einstellungen)
			{
				LegeEinstellungenAus();
			}
		});
		return seiteEinst;
	}
}

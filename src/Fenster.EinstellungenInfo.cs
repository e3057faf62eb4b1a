/*
 * Builds, lays out and runs the settings page and the info page of the main form. On the settings
 * page, every edit in a text field compares the entered values with the saved settings and updates
 * the footer hint. The field's Eingabe event saves: the fields are read and checked, written to
 * the settings file, applied and then shown again. Both pages are laid out from top to bottom with
 * a running y coordinate, scaled through Skala.Px, and each layout ends by telling its scroll area
 * how tall the content is. On the info page, the license text and the self-test report are hidden
 * views that are shown on demand, so showing either one triggers a new layout before the page
 * scrolls to it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

public sealed partial class Fenster : Form
{
	/// <summary>
	/// Puts the settings controls on the page and wires them up. The list order is also the tab
	/// order, and each number label comes directly before its suggestion field. The content and the
	/// footer get separate tab sequences.
	/// </summary>
	private void FuegeEinstellungenEin()
	{
		var sammlung = new List<Control>
		{
			kopfEinst, einstText,
			einstOrdnerTitel, einstOrdnerName, txtOrdner, btnOrdnerWahl, einstOrdnerStand,
			einstSpeicherTitel, einstWarnName, txtWarn, einstWarnEinheit, einstWarnHilfe,
			einstStartTitel, einstStartZeile, btnStartEinst,
			einstVorschlagTitel, einstVorschlagHilfe,
		};
		for (int i = 0; i < txtVorschlag.Length; i++)
		{
			sammlung.Add(einstZiffer[i]);
			sammlung.Add(txtVorschlag[i]);
		}
		foreach (var c in sammlung)
			seiteEinst.Inhalt.Controls.Add(c);
		Tabfolge(sammlung.ToArray());
		var fixe = new Control[] { btnEinstSpeichern, btnEinstVorgaben, hintEinst };
		foreach (var c in fixe)
			seiteEinst.Fuss.Controls.Add(c);
		Tabfolge(fixe);
		// Draws a line one pixel high across the top edge of the footer to separate it from the
		// scrolling content.
		seiteEinst.Fuss.Paint += delegate (object o, PaintEventArgs e)
		{
			using (var pinsel = new SolidBrush(Farben.Linie))
				e.Graphics.FillRectangle(pinsel, 0, 0, seiteEinst.Fuss.Width, 1);
		};
		// Was den Fokus bekommt, wird in den sichtbaren Bereich der Seite gerollt.
		foreach (var knopf in new Control[] { btnOrdnerWahl, btnStartEinst })
		{
			// The local copy gives each handler its own control to scroll into view.
			var ziel = knopf;
			ziel.GotFocus += delegate { seiteEinst.ZeigeSteuerelement(ziel); };
		}
		foreach (var feld in txtVorschlag)
		{
			var ziel = feld;
			ziel.GotFocus += delegate { seiteEinst.ZeigeSteuerelement(ziel); };
		}
		foreach (var feld in new EingabeFeld[] { txtOrdner, txtWarn })
		{
			var ziel = feld;
			ziel.GotFocus += delegate { seiteEinst.ZeigeSteuerelement(ziel); };
		}
		// One shared handler: an Eingabe event in any of these fields saves the whole page, not
		// just that field.
		EventHandler speichern = delegate { SpeichereEinstellungen(); };
		txtOrdner.Eingabe += speichern;
		txtWarn.Eingabe += speichern;
		foreach (var feld in txtVorschlag)
			feld.Eingabe += speichern;
		// Every change checks the unsaved state again, so the hint and the folder status line
		// follow the typing.
		EventHandler geaendert = delegate { AktualisiereEinstGeaendert(); };
		txtOrdner.Geaendert += geaendert;
		txtWarn.Geaendert += geaendert;
		foreach (var feld in txtVorschlag)
			feld.Geaendert += geaendert;
	}

	/// <summary>
	/// Fills the fields from the saved settings. Suggestion fields beyond the saved count are
	/// cleared.
	/// </summary>
	private void ZeigeEinstellungen()
	{
		var e = Einstellungen.Aktuell;
		txtOrdner.Text = e.Ordner;
		txtWarn.Text = e.WarnMb.ToString(CultureInfo.CurrentCulture);
		for (int i = 0; i < txtVorschlag.Length; i++)
			txtVorschlag[i].Text = i < e.Vorschlaege.Count ? e.Vorschlaege[i] : "";
		ZeigeEinstellungenStartmenue();
		string hinweis = Einstellungen.LadeHinweis;
		// The load hint is shown only while the page has no message of its own, so an existing
		// message is not overwritten.
		if (hinweis != null && eigenText[(int)Seite.Einstellungen] == null)
			Melde(Seite.Einstellungen, Stufe.Warnung, hinweis, 0);
		// Runs last so the hint reflects that the fields now equal the saved state.
		AktualisiereEinstGeaendert();
	}

	private void ZeigeEinstellungenStartmenue()
	{
		einstStartZeile.Setze(startmenueNoetig ? "kein Eintrag (freiwillig)" : "vorhanden: „misaZa“ im Startmenü");
		btnStartEinst.Text = startmenueNoetig ? "Ins Startmenü legen" : "Im Startmenü (schon angelegt)";
	}

	/// <summary>Gibt es auf der Einstellungsseite Änderungen, die noch nicht gespeichert sind?</summary>
	/// <param name="gespeichert">Der zuletzt gespeicherte Stand.</param>
	internal static bool EinstellungenUngespeichert(EinstellungenWerte gespeichert, string ordner, string warn, IList<string> vorschlaege)
	{
		// The entered folder is trimmed before the comparison. A null saved folder counts as
		// empty.
		if (!string.Equals((ordner ?? "").Trim(), gespeichert.Ordner ?? "", StringComparison.Ordinal))
			return true;
		long zahl;
		// NumberStyles.None accepts digits only, with no sign, separators or spaces, which is why
		// the text is trimmed first. Text that can't be parsed counts as a change. For example,
		// saved 500 and entered " 500 " gives 500, so there is no change.
		if (!long.TryParse((warn ?? "").Trim(), NumberStyles.None, CultureInfo.CurrentCulture, out zahl) || zahl != gespeichert.WarnMb)
			return true;
		// Compares by position: each cleaned field is checked against the saved entry at the same
		// index, and fields past the end of the saved list are checked against "".
		for (int i = 0; i < vorschlaege.Count; i++)
		{
			string was = i < gespeichert.Vorschlaege.Count ? gespeichert.Vorschlaege[i] : "";
			if (!string.Equals(Einstellungen.BereinigeVorschlag(vorschlaege[i] ?? ""), was, StringComparison.Ordinal))
				return true;
		}
		// Saved entries beyond the number of fields also count as unsaved.
		return gespeichert.Vorschlaege.Count > vorschlaege.Count;
	}

	/// <summary>
	/// Works out whether edits are unsaved, updates the footer hint and the folder status line, and
	/// lays the page out again.
	/// </summary>
	private void AktualisiereEinstGeaendert()
	{
		// Returns early while the footer hint or the last suggestion field has not been created
		// yet.
		if (hintEinst == null || txtVorschlag[txtVorschlag.Length - 1] == null)
			return;
		var vorschlaege = new string[txtVorschlag.Length];
		for (int i = 0; i < vorschlaege.Length; i++)
			vorschlaege[i] = txtVorschlag[i].Text;
		bool offen = EinstellungenUngespeichert(Einstellungen.Aktuell, txtOrdner.Text, txtWarn.Text, vorschlaege);
		einstOffen = offen;
		// Warnungen und Fehler bleiben stehen
		Stufe stufeEinst; string textEinst;
		bool eigen = EigeneMeldung(Seite.Einstellungen, out stufeEinst, out textEinst);
		// Once there are unsaved edits, a page message below warning level (for example the
		// "saved" confirmation) is dropped so that the unsaved-changes warning can take its place.
		// This relies on Stufe ordering Warnung above the lower levels.
		if (offen && eigen && stufeEinst < Stufe.Warnung)
		{
			eigenText[(int)Seite.Einstellungen] = null;
			eigen = false;
		}
		if (!eigen)
		{
			if (offen)
				hintEinst.Setze(Stufe.Warnung, "Ungespeicherte Änderungen");
			else
				hintEinst.Leere();
		}
		// The status line has three cases: a new non-empty folder is named, a folder cleared to
		// empty means the default folder, and an unchanged folder shows the output folder in use.
		string neu = txtOrdner.Text.Trim();
		bool wechsel = !string.Equals(neu, Einstellungen.Aktuell.Ordner ?? "", StringComparison.Ordinal);
		einstOrdnerStand.Setze(wechsel && neu.Length > 0 ? "Wird nach dem Speichern verwendet: " + neu
			: wechsel ? "Wird nach dem Speichern verwendet: der Standardordner (" + Speicherort.StandardOrt + ")"
			: "Wird verwendet: " + AusgabeOrdner);
		// Texts may have changed length, so the page is laid out again, but only while it is
		// visible.
		if (aktuelleSeite == Seite.Einstellungen)
			LegeEinstellungenAus();
	}

	private void LegeEinstellungenAus()
	{
		// Returns until the page, the hint, the page host and the last number label exist.
		if (seiteEinst == null || hintEinst == null || seitenHost == null ||
			einstZiffer[einstZiffer.Length - 1] == null)
			return;
		int rand = SeitenRand();
		// The content column is the inner width minus both margins, and never less than 100
		// pixels.
		int breite = Math.Max(100, seiteEinst.BreiteInnen - 2 * rand);
		int y = Skala.Px(28);
		int abstand = Skala.Px(10);
		int steuerAbstand = Skala.Px(6);
		int unter = Skala.Px(4);
		kopfEinst.SetBounds(rand, y, breite, kopfEinst.Height);
		y += kopfEinst.Height + Skala.Px(14);
		y = Stelle(einstText, rand, y, breite);

		y = Stelle(einstOrdnerTitel, rand, y + Skala.Px(AbschnittAbstandPx), breite) + abstand;
		y = Stelle(einstOrdnerName, rand, y, breite) + unter;
		// Bei genügend Breite steht der Wählen-Knopf neben dem Feld, sonst darunter.
		bool nebenAnfasser = breite >= Skala.Px(OrdnerNebenPx);
		int knopfBreite = btnOrdnerWahl.Width;
		txtOrdner.SetBounds(rand, y, nebenAnfasser ? breite - knopfBreite - abstand : breite, EingabeFeld.Hoehe);
		if (nebenAnfasser)
		{
			// With enough width, the button sits at the right edge of the column, 3 scaled pixels
			// further right, and is centered vertically on the field.
			btnOrdnerWahl.Location = new Point(rand + breite - knopfBreite + Skala.Px(3), y + (EingabeFeld.Hoehe - btnOrdnerWahl.Height) / 2);
			y += EingabeFeld.Hoehe;
		}
		else
		{
			y += EingabeFeld.Hoehe + steuerAbstand;
			// Without enough width, the button goes below the field and is moved 3 scaled pixels
			// left, like the other buttons that start at the margin.
			btnOrdnerWahl.Location = new Point(rand - Skala.Px(3), y);
			y += btnOrdnerWahl.Height;
		}
		y = Stelle(einstOrdnerStand, rand, y + unter, breite);

		y = Stelle(einstSpeicherTitel, rand, y + Skala.Px(AbschnittAbstandPx), breite) + abstand;
		y = Stelle(einstWarnName, rand, y, breite) + unter;
		// The number field is at most 160 scaled pixels wide. The unit label follows it, centered
		// on the field's height.
		int warnBreite = Math.Min(breite, Skala.Px(160));
		int einheitStelle = Skala.Px(SeitenRandPx);
		txtWarn.SetBounds(rand, y, warnBreite, EingabeFeld.Hoehe);
		einstWarnEinheit.SetBounds(
			rand + warnBreite + Skala.Px(10),
			y + (EingabeFeld.Hoehe - einstWarnEinheit.HoeheFuer(einheitStelle)) / 2, einheitStelle,
			einstWarnEinheit.HoeheFuer(einheitStelle));
		y = Stelle(einstWarnHilfe, rand, y + EingabeFeld.Hoehe + unter, breite);

		y = Stelle(einstStartTitel, rand, y + Skala.Px(AbschnittAbstandPx), breite) + abstand;
		einstStartZeile.SetBounds(rand, y, breite, einstStartZeile.Height);
		y += einstStartZeile.Height + steuerAbstand;
		btnStartEinst.Location = new Point(rand - Skala.Px(3), y);
		y += btnStartEinst.Height;

		y = Stelle(einstVorschlagTitel, rand, y + Skala.Px(AbschnittAbstandPx), breite) + abstand;
		y = Stelle(einstVorschlagHilfe, rand, y, breite) + abstand;
		// Each number label sits in a fixed column and is centered on its field. The field takes
		// the rest of the width, but at least 100 pixels.
		int zifferSpalte = Skala.Px(ZifferPx);
		for (int i = 0; i < txtVorschlag.Length; i++)
		{
			int zh = einstZiffer[i].HoeheFuer(zifferSpalte);
			einstZiffer[i].SetBounds(rand, y + (EingabeFeld.Hoehe - zh) / 2, zifferSpalte, zh);
			txtVorschlag[i].SetBounds(rand + zifferSpalte, y, Math.Max(100, breite - zifferSpalte), EingabeFeld.Hoehe);
			y += EingabeFeld.Hoehe + steuerAbstand;
		}

		// The bottom margin matches the top offset of 28.
		seiteEinst.SetzeInhaltHoehe(y + Skala.Px(28));
		LegeEinstFussAus(rand, breite);
	}

	/// <summary>Einstellungsfuß: die Knöpfe links, die Meldung rechts auf gleicher Höhe, solange der Platz reicht; sonst landet die Meldung eine Zeile darunter.</summary>
	private void LegeEinstFussAus(int x, int w)
	{
		// Places the footer buttons in one row and fits the message beside them or below them,
		// then sets the footer height.
		int knopfOben = Skala.Px(14);
		int knopfHoehe = btnEinstSpeichern.Height;
		btnEinstSpeichern.Location = new Point(x - Skala.Px(3), knopfOben);
		btnEinstVorgaben.Location = new Point(btnEinstSpeichern.Right + Skala.Px(10), knopfOben);
		int meldungLinks = btnEinstVorgaben.Right + Skala.Px(16);
		// Space left to the right of the buttons. For example, x=24, w=600 and a right button edge
		// of 300 give meldungLinks=316 and platz=308, so the message stays in the row if 308 is at
		// least the scaled MeldungsplatzMinPx.
		int platz = x + w - meldungLinks;
		int hoehe = knopfOben + knopfHoehe + Skala.Px(14);
		Rectangle meldung;
		if (platz >= Skala.Px(MeldungsplatzMinPx))
			meldung = new Rectangle(meldungLinks, knopfOben + (knopfHoehe - hintEinst.Height) / 2, platz, hintEinst.Height);
		else
		{
			// If the space is too small, the message takes the full width under the buttons and
			// the footer grows to its bottom plus 14.
			meldung = new Rectangle(x, knopfOben + knopfHoehe + Skala.Px(4), w, hintEinst.Height);
			hoehe = meldung.Bottom + Skala.Px(14);
		}
		hintEinst.Bounds = meldung;
		seiteEinst.SetzeFeste(0, hoehe);
	}

	/// <summary>
	/// Gives the paragraph the height it needs at width w and returns the y just below it, so calls
	/// can be chained.
	/// </summary>
	private static int Stelle(Absatz a, int x, int y, int w)
	{
		int h = a.HoeheFuer(w);
		a.SetBounds(x, y, w, h);
		return y + h;
	}

	/// <summary>
	/// Opens a folder picker. It starts in the current folder only if the field names an existing
	/// directory, and a cancelled dialog leaves the field unchanged.
	/// </summary>
	private void WaehleOrdner()
	{
		using (var dlg = new FolderBrowserDialog())
		{
			dlg.Description = "Ordner für die Mitschnitte wählen";
			if (txtOrdner.Text.Length > 0 && Directory.Exists(txtOrdner.Text))
				dlg.SelectedPath = txtOrdner.Text;
			if (dlg.ShowDialog(this) == DialogResult.OK)
				txtOrdner.Text = dlg.SelectedPath;
		}
	}

	/// <summary>
	/// Fills the fields with the defaults without saving them. The empty folder stands for the
	/// default folder.
	/// </summary>
	private void LadeEinstVorgaben()
	{
		txtOrdner.Text = "";
		txtWarn.Text = Einstellungen.VorgabeWarnMb.ToString(CultureInfo.CurrentCulture);
		List<string> vorgaben = Einstellungen.VorgabeVorschlaege();
		for (int i = 0; i < txtVorschlag.Length; i++)
			txtVorschlag[i].Text = i < vorgaben.Count ? vorgaben[i] : "";
		Melde(Seite.Einstellungen, Stufe.Info, Meldetext.Zwei("Vorgaben eingesetzt.", "Mit „Speichern“ übernehmen."));
	}

	/// <summary>Liest die Werte der Einstellungsseite in eine Wertmenge. Bei ungültigen Werten wird der Fehler gemeldet und null zurückgegeben.</summary>
	private EinstellungenWerte LeseEinstellungenFelder()
	{
		// Reads and checks the fields. The check fails if the number can't be parsed as digits
		// only or lies outside MinWarnMb..MaxWarnMb; then the user is warned, the number field
		// gets focus, and null is returned.
		var w = new EinstellungenWerte { Ordner = txtOrdner.Text.Trim() };
		long zahl;
		if (!long.TryParse(txtWarn.Text.Trim(), NumberStyles.None, CultureInfo.CurrentCulture, out zahl) ||
			zahl < Einstellungen.MinWarnMb || zahl > Einstellungen.MaxWarnMb)
		{
			Melde(Seite.Einstellungen, Stufe.Warnung, "Mindestplatz: ganze Zahl von " + Einstellungen.MinWarnMb + " bis " + Einstellungen.MaxWarnMb + " Megabyte.");
			txtWarn.Fokus();
			return null;
		}
		w.WarnMb = zahl;
		var vorschlaege = new List<string>();
		// Each entry is cleaned, empty entries are skipped, and repeats are dropped while the
		// first order is kept. For example, "a", "b", "a" becomes ["a", "b"].
		foreach (var feld in txtVorschlag)
		{
			string eintrag = Einstellungen.BereinigeVorschlag(feld.Text);
			if (eintrag.Length > 0 && !vorschlaege.Contains(eintrag))
				vorschlaege.Add(eintrag);
		}
		// If every field is empty, the default suggestions are used.
		w.Vorschlaege = vorschlaege.Count > 0 ? vorschlaege : Einstellungen.VorgabeVorschlaege();
		return w;
	}

	/// <summary>
	/// Saves in this order: read and check the fields, refuse a folder change during recording,
	/// check the folder only if it changed, write the file, and only then apply the values in
	/// memory. A failed write therefore leaves Einstellungen.Aktuell unchanged.
	/// </summary>
	private void SpeichereEinstellungen()
	{
		EinstellungenWerte w = LeseEinstellungenFelder();
		if (w == null)
			return;
		bool ordner = !string.Equals(w.Ordner, Einstellungen.Aktuell.Ordner ?? "", StringComparison.Ordinal);
		if (ordner && zustand == BedienZustand.Aufnahme)
		{
			Melde(Seite.Einstellungen, Stufe.Warnung, Meldetext.Zwei("Ordner jetzt nicht änderbar.", "Erst die Aufnahme beenden."));
			return;
		}
		// An unchanged folder is not checked again.
		string problem = ordner ? Einstellungen.PruefeOrdner(w.Ordner) : null;
		if (problem != null)
		{
			Melde(Seite.Einstellungen, Stufe.Fehler, problem);
			txtOrdner.Fokus();
			return;
		}
		problem = Einstellungen.Speichere(Einstellungen.Pfad(), w);
		if (problem != null)
		{
			Melde(Seite.Einstellungen, Stufe.Fehler, problem);
			return;
		}
		// After the values are applied, the storage location is switched if the folder changed.
		// The suggestions are refreshed and the fields are filled again, which also clears the
		// unsaved state.
		Einstellungen.Setze(w);
		if (ordner)
			Speicherort.Wechsle();
		AktualisiereVorschlaege();
		ZeigeEinstellungen();
		Melde(Seite.Einstellungen, Stufe.Ok, Meldetext.Zwei("Gespeichert.",
			ordner ? "Neue Mitschnitte landen im neuen Ordner." : ""), 20);
	}

	/// <summary>
	/// Shows the load hint both on the settings page and in the bottom message area. Without a hint
	/// it does nothing.
	/// </summary>
	private void ZeigeEinstellungsHinweis()
	{
		string text = Einstellungen.LadeHinweis;
		if (text == null)
			return;
		Melde(Seite.Einstellungen, Stufe.Warnung, text, 0);
		MeldeUnten(Stufe.Warnung, text, 30);
	}

	/// <summary>Der Lizenzteil der Info-Seite: Hinweis in drei Absätzen, Lizenztext einklappbar.</summary>
	private Control[] BaueLizenzenInfo()
	{
		// Creates the license part of the info page and returns its controls in tab order.
		infoLizenzTitel = new Absatz("Lizenzen und Hinweise", Farben.Text);
		infoLizenzZeile = new Absatz(LizenzZeile, Farben.Fliesstext);
		// der Hinweis wird in drei Absätze geteilt
		int anfangZwei = HinweisBlock.IndexOf("Es ersetzt keine");
		// Both marker phrases must occur in HinweisBlock, the second after the first. Otherwise
		// IndexOf returns -1 and Substring throws.
		int anfangDrei = HinweisBlock.IndexOf("Mitschnitte können");
		infoHinweisBlock = new Absatz(HinweisBlock.Substring(0, anfangZwei).TrimEnd(), Farben.Fliesstext);
		infoHinweisBlock2 = new Absatz(HinweisBlock.Substring(anfangZwei, anfangDrei - anfangZwei).TrimEnd(), Farben.Fliesstext);
		infoHinweisBlock3 = new Absatz(HinweisBlock.Substring(anfangDrei), Farben.Fliesstext);
		btnLizenzen = NeuerKnopf(LizenzenAnzeigen, KnopfStil.Geist, Symbol.Datei, "", delegate { SchalteLizenzen(); });
		// The button is given both of the labels it switches between.
		btnLizenzen.MesseTexte(new[] { LizenzenAnzeigen, LizenzenAusblenden }, new[] { "", "" });
		// The license text view starts hidden. Its content is loaded the first time it is shown.
		lizenzText = new TextAnsicht();
		lizenzText.AccessibleName = "Lizenzen der enthaltenen Bestandteile";
		lizenzText.Visible = false;
		lizenzText.Kopiert += delegate (TextAnsicht.KopierErgebnis ergebnis) { MeldeKopiert(Seite.Info, ergebnis); };
		return new Control[]
		{
			infoLizenzTitel, infoLizenzZeile, infoHinweisBlock, infoHinweisBlock2, infoHinweisBlock3,
			btnLizenzen, lizenzText
		};
	}

	/// <summary>
	/// Stacks the title, license line, the three hint paragraphs and the button, and returns the y
	/// below them. The license text takes space only while it is visible.
	/// </summary>
	private int LegeLizenzenAus(int x, int y, int w)
	{
		int h = infoLizenzTitel.HoeheFuer(w);
		infoLizenzTitel.SetBounds(x, y, w, h);
		y += h + Skala.Px(4);
		h = infoLizenzZeile.HoeheFuer(w);
		infoLizenzZeile.SetBounds(x, y, w, h);
		y += h + Skala.Px(4);
		foreach (var hinweis in new[] { infoHinweisBlock, infoHinweisBlock2, infoHinweisBlock3 })
		{
			h = hinweis.HoeheFuer(w);
			hinweis.SetBounds(x, y, w, h);
			y += h + Skala.Px(10);
		}
		y += Skala.Px(2);
		y = LegeFluss(new Control[] { btnLizenzen }, x - Skala.Px(3), y, w) + Skala.Px(6);
		if (lizenzText.Visible)
		{
			lizenzText.SetBounds(x, y, w, Skala.Px(LizenzHoehePx));
			y += lizenzText.Height + Skala.Px(8);
		}
		return y;
	}

	private void SchalteLizenzen()
	{
		// Switches visibility and the button label, then lays the page out again so the positions
		// are current before scrolling.
		bool zeigen = !lizenzText.Visible;
		lizenzText.Visible = zeigen;
		btnLizenzen.Text = zeigen ? LizenzenAusblenden : LizenzenAnzeigen;
		LegeInfoAus();
		if (!zeigen)
			return;
		// The text is put together once. lizenzGeladen prevents doing it again on later toggles.
		if (!lizenzGeladen)
		{
			lizenzText.Setze(Lizenztexte.Zusammenstellen());
			lizenzGeladen = true;
		}
		lizenzText.Balken.Wert = 0;
		// Scrolls the page so the button sits 8 scaled pixels below the visible top, with the text
		// under it.
		seiteInfo.ZeigeAb(btnLizenzen.Top - Skala.Px(8));
	}

	private Control BaueSeiteInfo()
	{
		seiteInfo = new RollFlaeche();
		seiteInfo.Dock = DockStyle.Fill;
		kopfInfo = new Seitenkopf(false, "misaZa", "Über misaZa", null);
		infoText = new Absatz(
			"misaZa hört am ISOBUS mit und speichert den Datenverkehr als Mitschnitt. " +
			"Kein Netzwerk nötig, die Bitrate ist fest 250 kbit/s.", Farben.Fliesstext);
		// The title column is as wide as the widest of the seven titles, measured in pixels and
		// converted back to unscaled units, plus some spacing, so all the values line up. Math.Max
		// keeps any larger earlier value.
		foreach (string titel in new[]
		{
			"Version", "Copyright", "Entwickler", "Programm", "Speicherordner", "Schrift", "Bitrate"
		})
			infoTitelPx = Math.Max(infoTitelPx, (int)Math.Ceiling(Zeichnen.Breite(titel, Farben.Normal(11.5f)) / Skala.Faktor) + InfoTitelLuftPx);
		infoVersion = new WertZeile("Version", infoTitelPx);
		infoCopyright = new WertZeile("Copyright", infoTitelPx);
		infoAutor = new WertZeile("Entwickler", infoTitelPx);
		infoExe = new WertZeile("Programm", infoTitelPx);
		infoSpeicher = new WertZeile("Speicherordner", infoTitelPx);
		infoSchrift = new WertZeile("Schrift", infoTitelPx);
		// der Hinweis, falls Poppins nicht eingebettet ist, kann lang sein
		infoSchrift.Umbrechen = true;
		infoBitrate = new WertZeile("Bitrate", infoTitelPx);
		btnStartmenue = NeuerKnopf("Ins Startmenü legen", KnopfStil.Geist, Symbol.Startmenue, "", delegate { LegeInsStartmenue(); });
		btnStartmenue.MesseTexte(new[] { "Ins Startmenü legen", "Im Startmenü (schon angelegt)" }, new[] { "", "" });
		btnOrdnerInfo = NeuerKnopf("Ordner öffnen", KnopfStil.Geist, Symbol.Ordner, "", delegate { OeffneOrdner(); });
		btnSelbsttest = NeuerKnopf("Selbsttest", KnopfStil.Geist, Symbol.Haken, "",
			delegate { StarteSelbsttest(); });
		hintInfo = new HinweisZeile(2);
		// The path row has no title and a title width of zero. LegePfadAus moves it in under the
		// value column of the storage row.
		infoSpeicherPfad = new WertZeile("", 0);
		selbsttestText = new TextAnsicht();
		selbsttestText.AccessibleName = "Ergebnis des Selbsttests";
		selbsttestText.Visible = false;
		selbsttestText.Kopiert += delegate (TextAnsicht.KopierErgebnis ergebnis) { MeldeKopiert(Seite.Info, ergebnis); };
		var lizenz = BaueLizenzenInfo();
		var flaechen = new Control[]
		{
			kopfInfo, infoText,
			infoVersion, infoCopyright, infoAutor, infoExe, infoSpeicher, infoSpeicherPfad,
			infoSchrift, infoBitrate, btnStartmenue, btnOrdnerInfo, btnSelbsttest, hintInfo, selbsttestText
		};
		foreach (var c in flaechen)
			seiteInfo.Inhalt.Controls.Add(c);
		foreach (var c in lizenz)
			seiteInfo.Inhalt.Controls.Add(c);
		// One tab sequence covers the whole content, with the license controls at the end as they
		// were added.
		Tabfolge(seiteInfo.Inhalt.Controls);
		var zumFussUndHilfe = new Control[] { btnStartmenue, btnOrdnerInfo, btnSelbsttest, selbsttestText, btnLizenzen, lizenzText };
		foreach (var c in zumFussUndHilfe)
		{
			var ziel = c;
			ziel.GotFocus += delegate { seiteInfo.ZeigeSteuerelement(ziel); };
		}
		// Lays the page out again on resize only while the info page is the current page.
		seiteInfo.Resize += delegate
		{
			if (aktuelleSeite == Seite.Info)
				LegeInfoAus();
		};
		return seiteInfo;
	}

	/// <summary>
	/// Fills the value rows and then lays the page out, because the row heights depend on the
	/// texts.
	/// </summary>
	private void AktualisiereInfo()
	{
		infoVersion.Setze(Programm.Version);
		infoCopyright.Setze("© 2026 Erika Muster");
		infoAutor.Setze("Erika Muster");
		infoExe.Setze(System.Reflection.Assembly.GetExecutingAssembly().Location);
		// Storage: your own folder from the settings, otherwise a fallback folder with its reason,
		// otherwise the default location.
		SpeicherEntscheid ort = Speicherort.Aktuell;
		infoSpeicher.Setze(ort.Eigen ? "eigener Ordner aus den Einstellungen"
			: ort.Ausweich ? "Ausweichordner: " + ort.Grund : Speicherort.StandardOrt);
		infoSpeicherPfad.Setze(AusgabeOrdner);
		infoSchrift.Setze(Schriften.PoppinsAktiv
			? "Poppins (eingebettet)"
			: Schriften.Hinweis);
		infoBitrate.Setze("250 kbit/s (fest)");
		LegeInfoAus();
	}

	/// <summary>
	/// Stacks the header, intro text, value rows, buttons, hint, optional self-test report and
	/// license part, then sets the content height.
	/// </summary>
	private void LegeInfoAus()
	{
		if (seiteInfo == null || hintInfo == null || seitenHost == null)
			return;
		int rand = SeitenRand();
		int breite = Math.Max(100, seiteInfo.BreiteInnen - 2 * rand);
		int y = Skala.Px(28);
		kopfInfo.SetBounds(rand, y, breite, kopfInfo.Height);
		y += kopfInfo.Height + Skala.Px(14);
		int h = infoText.HoeheFuer(breite);
		infoText.SetBounds(rand, y, breite, h);
		y += h + Skala.Px(16);
		foreach (var zeile in new[] { infoVersion, infoCopyright, infoAutor, infoExe, infoSpeicher, infoSchrift, infoBitrate })
		{
			h = zeile.HoeheFuer(breite);
			zeile.SetBounds(rand, y, breite, h);
			y += h + Skala.Px(2);
			// The path row comes directly after the storage row.
			if (zeile == infoSpeicher)
				y = LegePfadAus(rand, y, breite);
		}
		y += Skala.Px(16);
		// The button widths are set before the flow layout places the buttons.
		GleicheKnopfbreite(breite);
		y = LegeFluss(new Control[] { btnStartmenue, btnOrdnerInfo, btnSelbsttest }, rand - Skala.Px(3), y, breite) + Skala.Px(6);
		hintInfo.SetBounds(rand, y, breite, hintInfo.Height);
		y += hintInfo.Height + Skala.Px(8);
		if (selbsttestText.Visible)
		{
			selbsttestText.SetBounds(rand, y, breite, Skala.Px(SelbsttestHoehePx));
			y += selbsttestText.Height + Skala.Px(8);
		}
		y = LegeLizenzenAus(rand, y + Skala.Px(12), breite);
		seiteInfo.SetzeInhaltHoehe(y + Skala.Px(16));
	}

	private void GleicheKnopfbreite(int w)
	{
		// Die beiden Knöpfe bekommen nur dann die gleiche Breite, wenn alle drei in eine Zeile passen.
		btnOrdnerInfo.MindestBreite = 0;
		btnSelbsttest.MindestBreite = 0;
		int gleich = Math.Max(btnOrdnerInfo.Width, btnSelbsttest.Width);
		int abstand = Skala.Px(AbsatzAbstandPx);
		if (btnStartmenue.Width + 2 * gleich + 2 * abstand <= w + Skala.Px(3))
		{
			int gleichDp = (int)Math.Ceiling(gleich / Skala.Faktor);
			btnOrdnerInfo.MindestBreite = gleichDp;
			btnSelbsttest.MindestBreite = gleichDp;
		}
	}

	/// <summary>
	/// The path width is at least 60. The method returns the y below the row plus 2.
	/// </summary>
	private int LegePfadAus(int x, int y, int w)
	{
		// der Pfad rückt um die Titelbreite ein und nimmt die Restbreite
		int px = x + Skala.Px(infoTitelPx);
		int pw = Math.Max(60, w - Skala.Px(infoTitelPx));
		int hoehe = infoSpeicherPfad.Height;
		infoSpeicherPfad.SetBounds(px, y, pw, hoehe);
		return y + hoehe + Skala.Px(2);
	}

	private void StarteSelbsttest()
	{
		// The values are copied into locals before the job starts, so the job uses the state from
		// the moment of the click. For example, a scale factor of 1.25 gives prozent 125.
		string ordner = AusgabeOrdner;
		int prozent = (int)Math.Round(Skala.Faktor * 100);
		bool adapter = zustand == BedienZustand.Bereit || zustand == BedienZustand.Aufnahme;
		string adapterText = statusKurz;
		StarteAuftrag(Seite.Info, "Selbsttest", null,
			() => Selbsttest.Laufe(ordner, Programm.Version, prozent, adapter, adapterText),
			obj => ZeigeSelbsttest((List<PruefErgebnis>)obj));
	}

	/// <summary>
	/// Makes the report visible before laying out, so it gets its bounds, then fills it and scrolls
	/// it to the top. The message level comes from the overall result, and the page finally scrolls
	/// to the report.
	/// </summary>
	private void ZeigeSelbsttest(List<PruefErgebnis> ergebnisse)
	{
		string bericht = Selbsttest.Bericht(ergebnisse, DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
		selbsttestText.Visible = true;
		LegeInfoAus();
		selbsttestText.Setze(MitschnittArbeit.Zeilen(bericht));
		selbsttestText.Balken.Wert = 0;
		Stufe stufe = Selbsttest.Gesamt(ergebnisse);
		Melde(Seite.Info, stufe, stufe == Stufe.Ok ? "Selbsttest: alles in Ordnung."
			: Meldetext.Zwei(stufe == Stufe.Warnung ? "Selbsttest: mit Warnungen." : "Selbsttest: es gibt Fehler.",
				"Einzelheiten stehen unten."), 0);
		// zum Bericht rollen
		seiteInfo.ZeigeAb(selbsttestText.Top - Skala.Px(8));
	}
}

// PdfTabelle.cs -- Tabellen in Textschreibweise ("| a | b |") für die PDF-Ausgabe setzen.

using System;
using System.Collections.Generic;
using System.Text;

/// <summary>Erkennt Tabellen aus Zeilen mit senkrechten Strichen und setzt sie in feste
/// Spalten. Passt die Tabelle nicht in die Breite, wird sie als Liste gesetzt.</summary>
public static class PdfTabelle {
	/// <summary>
	/// Gap placed between neighbouring columns; Setze counts its length into the total width.
	/// </summary>
	private const string Abstand = "  ";
	/// <summary>
	/// Used only by the list fallback: the indent for later cells of a row and for wrapped first
	/// cells.
	/// </summary>
	private const int ListeEinzug = 2;
	/// <summary>
	/// Caps how far the wrapped lines of a later cell hang under its heading prefix, so a long
	/// heading cannot push continuation lines far right.
	/// </summary>
	private const int MaxHang = 16;
	/// <summary>
	/// The list fallback always wraps to this fixed width, not to the breite passed to Setze.
	/// </summary>
	private const int ListeBreite = 89;

	private static bool BeginntMitStrich(string zeile) {
		// Leading spaces are ignored, so an indented row still counts as a table row.
		return zeile.TrimStart(' ').StartsWith("|", StringComparison.Ordinal);
	}

	/// <summary>Zellen einer Tabellenzeile; "\|" steht für einen Strich im Text.</summary>
	private static List<string> Zellen(string zeile) {
		// Drops the leading bar, and also a trailing bar unless it is escaped; "| a | b |" leaves
		// " a | b ", which splits into the cells "a" and "b".
		string rest = zeile.Trim(' ').Substring(1);
		if (rest.EndsWith("|", StringComparison.Ordinal) &&
		    (rest.Length < 2 || rest[rest.Length - 2] != '\\'))
			rest = rest.Substring(0, rest.Length - 1);
		List<string> zellen = new List<string>();
		StringBuilder zelle = new StringBuilder();
		for (int i = 0; i < rest.Length; i++) {
			char z = rest[i];
			// An escaped bar is kept as text without its backslash, and i++ skips it so it does
			// not split the cell.
			if (z == '\\' && i + 1 < rest.Length && rest[i + 1] == '|') {
				zelle.Append('|');
				i++;
			} else if (z == '|') {
				zellen.Add(zelle.ToString().Trim(' '));
				zelle.Length = 0;
			} else {
				zelle.Append(z);
			}
		}
		// The last cell is added after the loop, so a row with no inner bar still gives one cell.
		zellen.Add(zelle.ToString().Trim(' '));
		return zellen;
	}

	private static bool IstTrennzeile(string zeile) {
		if (!BeginntMitStrich(zeile)) return false;
		foreach (string zelle in Zellen(zeile)) {
			// Every cell must hold only dashes and colons and at least one dash, as in "---:"; one
			// empty cell rules the row out.
			if (zelle.Length == 0 || zelle.IndexOf('-') < 0) return false;
			foreach (char z in zelle)
				if (z != '-' && z != ':') return false;
		}
		return true;
	}

	/// <summary>Index der ersten Zeile nach der Tabelle, die bei von beginnt; -1, wo dort
	/// keine Tabelle mit Trennzeile steht.</summary>
	public static int Ende(IList<string> zeilen, int von) {
		// A table needs a head row followed directly by a separator row, and then takes every
		// following line that starts with a bar. With the head at 5, the separator at 6, rows at 7
		// and 8 and plain text at 9, this returns 9.
		if (von + 1 >= zeilen.Count || !BeginntMitStrich(zeilen[von]) || !IstTrennzeile(zeilen[von + 1]))
			return -1;
		int ende = von + 2;
		while (ende < zeilen.Count && BeginntMitStrich(zeilen[ende])) ende++;
		return ende;
	}

	private static List<string> Umbruch(string text, int breite) {
		List<string> zeilen = new List<string>();
		// Text that fits keeps its own spacing. Otherwise words are rejoined with single spaces,
		// and a word longer than breite gets its own overlong line.
		if (text.Length <= breite) {
			zeilen.Add(text);
			return zeilen;
		}
		string zeile = "";
		foreach (string wort in text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
			if (zeile.Length == 0) {
				zeile = wort;
			} else if (zeile.Length + 1 + wort.Length <= breite) {
				zeile = zeile + " " + wort;
			} else {
				zeilen.Add(zeile);
				zeile = wort;
			}
		}
		if (zeile.Length > 0) zeilen.Add(zeile);
		return zeilen;
	}

	private static int LaengstesWort(List<string[]> reihen, int spalte) {
		int laengste = 0;
		foreach (string[] reihe in reihen)
			foreach (string wort in reihe[spalte].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
				if (wort.Length > laengste) laengste = wort.Length;
		return laengste;
	}

	/// <summary>
	/// A column with no space in any row cannot be wrapped, so its minimum stays at its full width.
	/// </summary>
	private static bool HatLeerzeichen(List<string[]> reihen, int spalte) {
		foreach (string[] reihe in reihen)
			if (reihe[spalte].IndexOf(' ') >= 0) return true;
		return false;
	}

	/// <summary>Setzt die Tabelle zwischen von und ende in die gegebene Breite. Spalten mit
	/// Leerzeichen werden umbrochen, aber nie schmaler als ihr längstes Wort.</summary>
	public static PdfTabellenSatz Setze(IList<string> zeilen, int von, int ende, int breite) {
		// The separator row only supplies alignment and is skipped as data, so reihen[0] is the
		// head row.
		List<string> trenner = Zellen(zeilen[von + 1]);
		List<List<string>> gelesen = new List<List<string>>();
		int spalten = 0;
		for (int i = von; i < ende; i++) {
			if (i == von + 1) continue;
			gelesen.Add(Zellen(zeilen[i]).ConvertAll<string>(PdfMarke.Loese));
			spalten = Math.Max(spalten, gelesen[gelesen.Count - 1].Count);
		}
		List<string[]> reihen = new List<string[]>();
		foreach (List<string> zellen in gelesen) {
			// Short rows are padded with empty cells up to the widest row.
			string[] reihe = new string[spalten];
			for (int s = 0; s < spalten; s++)
				reihe[s] = s < zellen.Count ? zellen[s] : "";
			reihen.Add(reihe);
		}
		bool[] rechts = new bool[spalten];
		// Only a separator cell that ends with a colon and does not start with one right-aligns:
		// "---:" aligns right, while ":---:" and ":---" align left.
		for (int s = 0; s < spalten && s < trenner.Count; s++)
			rechts[s] = trenner[s].EndsWith(":", StringComparison.Ordinal) &&
			            !trenner[s].StartsWith(":", StringComparison.Ordinal);
		int[] breiten = new int[spalten];
		foreach (string[] reihe in reihen)
			for (int s = 0; s < spalten; s++)
				breiten[s] = Math.Max(breiten[s], reihe[s].Length);
		// Widths 10, 20 and 5 give 35 plus two gaps of 2, so the total is 39.
		int gesamt = (spalten - 1) * Abstand.Length;
		foreach (int b in breiten) gesamt += b;
		int[] mindest = new int[spalten];
		for (int s = 0; s < spalten; s++)
			mindest[s] = HatLeerzeichen(reihen, s) ? Math.Max(1, LaengstesWort(reihen, s)) : breiten[s];
		// Each pass narrows the widest column that is still above its minimum, by at most the
		// overshoot. With breite 30, the total of 39 loses 9 from the 20-wide column in one pass
		// if its minimum allows it. When no column can shrink, the table is set as a list.
		while (gesamt > breite) {
			int breiteste = -1;
			for (int s = 0; s < spalten; s++)
				if (breiten[s] > mindest[s] && (breiteste < 0 || breiten[s] > breiten[breiteste]))
					breiteste = s;
			if (breiteste < 0) return Liste(reihen, spalten);
			int weg = Math.Min(gesamt - breite, breiten[breiteste] - mindest[breiteste]);
			breiten[breiteste] -= weg;
			gesamt -= weg;
		}
		PdfTabellenSatz satz = new PdfTabellenSatz();
		for (int r = 0; r < reihen.Count; r++) {
			int vorher = satz.Zeilen.Count;
			Reihe(satz.Zeilen, reihen[r], breiten, rechts);
			// The head's line count goes to KopfZeilen, and each later row adds its own line count
			// to Reihen, because a wrapped row spans several lines.
			if (r == 0) satz.KopfZeilen = satz.Zeilen.Count;
			else satz.Reihen.Add(satz.Zeilen.Count - vorher);
		}
		foreach (string zeile in satz.Zeilen)
			if (zeile.Length > satz.Breite) satz.Breite = zeile.Length;
		return satz;
	}

	private static void Reihe(List<string> aus, string[] zellen, int[] breiten, bool[] rechts) {
		int spalten = zellen.Length;
		List<string>[] umbrochen = new List<string>[spalten];
		int hoehe = 1;
		for (int s = 0; s < spalten; s++) {
			// The row is as tall as its tallest wrapped cell, and shorter cells are filled with
			// blank padded lines so later columns stay aligned.
			umbrochen[s] = Umbruch(zellen[s], breiten[s]);
			hoehe = Math.Max(hoehe, umbrochen[s].Count);
		}
		for (int z = 0; z < hoehe; z++) {
			StringBuilder zeile = new StringBuilder();
			for (int s = 0; s < spalten; s++) {
				string text = z < umbrochen[s].Count ? umbrochen[s][z] : "";
				if (s > 0) zeile.Append(Abstand);
				zeile.Append(rechts[s] ? text.PadLeft(breiten[s]) : text.PadRight(breiten[s]));
			}
			// Trailing padding is trimmed, so Breite can end up below the breite that was asked
			// for.
			aus.Add(zeile.ToString().TrimEnd(' '));
		}
	}

	/// <summary>Ersatz für zu breite Tabellen: je Reihe die nicht leeren Zellen untereinander,
	/// mit der Überschrift der Spalte davor.</summary>
	private static PdfTabellenSatz Liste(List<string[]> reihen, int spalten) {
		PdfTabellenSatz satz = new PdfTabellenSatz();
		satz.Liste = true;
		string[] kopf = reihen[0];
		// A lone row is listed itself without headings. Otherwise the first row only supplies
		// headings and is not listed.
		int erste = reihen.Count > 1 ? 1 : 0;
		for (int r = erste; r < reihen.Count; r++) {
			int vorher = satz.Zeilen.Count;
			bool anfang = true;
			for (int s = 0; s < spalten; s++) {
				string text = reihen[r][s];
				if (text.Length == 0) continue;
				string ueberschrift = erste == 1 ? kopf[s] : "";
				string praefix = ueberschrift.Length == 0 ? "" : ueberschrift + ": ";
				// The first cell starts at the margin and wraps under ListeEinzug. Later cells
				// start at ListeEinzug and wrap under their prefix, so "Gewicht: " (9 characters)
				// continues at column 11.
				Haengend(satz.Zeilen, praefix + text, anfang ? 0 : ListeEinzug,
				         anfang ? ListeEinzug : ListeEinzug + Math.Min(praefix.Length, MaxHang), ListeBreite);
				anfang = false;
			}
			// A row with only empty cells adds no lines and no entry.
			if (satz.Zeilen.Count > vorher) satz.Reihen.Add(satz.Zeilen.Count - vorher);
		}
		foreach (string zeile in satz.Zeilen)
			if (zeile.Length > satz.Breite) satz.Breite = zeile.Length;
		return satz;
	}

	/// <summary>Umbricht den Text mit hängendem Einzug; zu lange Wörter werden hart geteilt.</summary>
	private static void Haengend(List<string> aus, string text, int einzug, int folge, int breite) {
		StringBuilder zeile = new StringBuilder(new string(' ', einzug));
		int anfang = einzug;
		foreach (string wort in text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
			string rest = wort;
			while (true) {
				// anfang is the current line's indent, so a length equal to it means the line
				// holds no word yet.
				bool leer = zeile.Length == anfang;
				if (leer && anfang + rest.Length <= breite) {
					zeile.Append(rest);
					break;
				}
				if (!leer && zeile.Length + 1 + rest.Length <= breite) {
					zeile.Append(' ').Append(rest);
					break;
				}
				// A word too long for an empty line is cut to fill it and the rest is retried on a
				// new line. With breite 89 and indent 2, a 100-character word gives 87 characters,
				// then 13.
				if (leer) {
					zeile.Append(rest.Substring(0, breite - anfang));
					rest = rest.Substring(breite - anfang);
				}
				aus.Add(zeile.ToString());
				zeile = new StringBuilder(new string(' ', folge));
				anfang = folge;
			}
		}
		// The last line is kept only if it holds text beyond its indent.
		if (zeile.Length > anfang) aus.Add(zeile.ToString());
	}
}

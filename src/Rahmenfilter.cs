// RahmenFilter.cs -- das Suchfeld: Rahmen suchen, ohne ein Skript zu schreiben.
//
//   - Bedingungen werden mit "und" verknüpft; Listen trennen Leerzeichen, Komma oder
//     Semikolon; in den Daten steht "??" für ein beliebiges Byte.
//   - Eingabefehler werden gemeldet; der Filter ist dann null.
//   - Treffer sind die Original-Rahmen in ihrer Reihenfolge.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// <summary>Ein Filter aus Bedingungen über Kennung, Zeit und Datenbytes eines Rahmens.
/// Bedingungen auf null bzw. false gelten nicht.</summary>
public sealed class Rahmenfilter {
	/// <summary>
	/// Search box filter: conditions joined with "and"; a parse error leaves no filter at all.
	/// </summary>
	public const string Hilfe =
		"Beispiel: pgn=CB00 quelle=80 zeit=10-25 daten=A1 00\r\n" +
		"Hexadezimal: pgn, quelle, kennung (mit /Maske), daten. zeit in Sekunden: 10-25, 10- oder -25.";

	private static readonly string[] Begriffe = { "pgn", "quelle", "zeit", "kennung", "daten" };
	/// <summary>
	/// All 29 bits of an extended CAN identifier, used both as the default mask and as the largest
	/// allowed value.
	/// </summary>
	public const uint KennungMaskeVoll = 0x1FFFFFFF;

	public int[] Quellen;            // null: jede Quelladresse
	public uint[] Pgns;              // null: jede PGN
	public bool HatZeitraum;
	/// <summary>
	/// Bounds are stored in milliseconds, although the user types seconds.
	/// </summary>
	public double VonMs, BisMs;
	public bool HatKennung;
	public uint KennungWert, KennungMaske = KennungMaskeVoll;
	/// <summary>
	/// Byte values 0 to 255, or -1 for the "??" wildcard.
	/// </summary>
	public int[] Muster;             // -1 trifft jedes Byte

	/// <summary>Liest eine Suchzeichenkette. Bei Fehlern ist filter null und fehler nennt
	/// den Grund.</summary>
	public static bool Lies(string eingabe, out Rahmenfilter filter, out string fehler) {
		filter = new Rahmenfilter();
		fehler = null;
		List<KeyValuePair<string, string>> paare;
		fehler = Zerlege(eingabe, out paare);
		if (fehler == null) {
			List<string> gesehen = new List<string>();
			foreach (KeyValuePair<string, string> p in paare) {
				// A repeated term is rejected; left alone, the later Setze call would silently
				// overwrite the earlier value.
				if (gesehen.Contains(p.Key)) {
					fehler = "„" + p.Key + "“ ist doppelt angegeben. Alle Werte" +
					         " gehören hinter ein einziges „" + p.Key + "=“.";
					break;
				}
				gesehen.Add(p.Key);
				fehler = filter.Setze(p.Key, p.Value);
				if (fehler != null) break;
			}
		}
		// On any error the half-filled filter is thrown away, so callers never see partial
		// conditions.
		if (fehler != null) { filter = null; return false; }
		return true;
	}

	/// <summary>Zerlegt die Zeichenkette in Paare aus Begriff und Wert. Leerzeichen trennen die
	/// Teile; Teile ohne "=" gehören zum Wert des vorigen Begriffs.</summary>
	private static string Zerlege(string eingabe, out List<KeyValuePair<string, string>> paare) {
		paare = new List<KeyValuePair<string, string>>();
		// A null input behaves like an empty one and gives an empty filter that matches every
		// frame.
		string text = (eingabe ?? "");
		string[] teile = text.Split(new[] { ' ', '\t', '\r', '\n' },
			StringSplitOptions.RemoveEmptyEntries);
		string begriff = null, wert = "";
		foreach (string teil in teile) {
			int gleich = teil.IndexOf('=');
			if (gleich < 0) {
				if (begriff == null)
					return "„" + teil + "“ steht ohne Filterbegriff davor. Schreiben Sie zum" +
						" Beispiel pgn=" + teil + " oder daten=" + teil + ".";
				// Lists may contain spaces, e.g. "daten=A1 00", so parts without "=" are joined
				// back onto the previous value.
				wert = (wert.Length == 0 ? teil : wert + " " + teil);
				continue;
			}
			if (begriff != null) paare.Add(new KeyValuePair<string, string>(begriff, wert));
			// Term names are case-insensitive; the value keeps its case.
			begriff = teil.Substring(0, gleich).ToLowerInvariant();
			wert = teil.Substring(gleich + 1);
			// Checked after the assignment, so the message can show the term as the user typed it.
			if (Array.IndexOf(Begriffe, begriff) < 0)
				return "Unbekannter Filterbegriff „" + teil.Substring(0, gleich) + "“. Erlaubt" +
					" sind: " + string.Join(", ", Begriffe) + ".";
		}
		if (begriff != null) paare.Add(new KeyValuePair<string, string>(begriff, wert));
		return null;
	}

	private string Setze(string begriff, string wert) {
		// Catches "pgn=" followed directly by another term, which gives an empty value.
		if (wert.Trim().Length == 0)
			return "„" + begriff + "“ braucht einen Wert, zum Beispiel " + Beispiel(begriff) + ".";
		switch (begriff) {
			case "pgn": return LiesPgn(wert);
			case "quelle": return LiesQuelle(wert);
			case "zeit": return LiesZeit(wert);
			case "kennung": return LiesKennung(wert);
			default: return LiesDaten(wert);
		}
	}

	private static string Beispiel(string begriff) {
		switch (begriff) {
			case "pgn": return "pgn=CB00";
			case "quelle": return "quelle=80";
			case "zeit": return "zeit=10-25";
			case "kennung": return "kennung=18EF8021";
			default: return "daten=A1 00";
		}
	}

	private static string[] Liste(string wert) {
		return wert.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
	}

	/// <summary>Eine Hexzahl der vorgegebenen Größe; die Fehlermeldungen geben das
	/// erwartete Format an (PGN bis 2^18-1, Quelle ein Byte, Kennung 2^29-1).</summary>
	private static string Hex(string text, string was, uint maximum, out uint wert) {
		wert = 0;
		string roh = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text.Substring(2) : text;
		// More than eight digits would overflow uint; the length check gives the same message as
		// other bad hex instead of a parse failure.
		if (roh.Length == 0 || roh.Length > 8 || !uint.TryParse(roh, NumberStyles.AllowHexSpecifier,
			CultureInfo.InvariantCulture, out wert))
			return "„" + text + "“ ist keine gültige Hexzahl für " + was + ". Erlaubt sind" +
				" die Ziffern 0–9 und die Buchstaben A–F.";
		if (wert > maximum)
			return "„" + text + "“ ist zu groß für " + was + "; erlaubt ist höchstens " +
				maximum.ToString("X", CultureInfo.InvariantCulture) + ".";
		return null;
	}

	private string LiesPgn(string wert) {
		List<uint> gesehen = new List<uint>();
		foreach (string roh in Liste(wert)) {
			uint pgn;
			string fehler = Hex(roh, "eine PGN", 0x3FFFF, out pgn);
			if (fehler != null) return fehler;
			// Duplicates are dropped while keeping the order, e.g. "CB00 cb00 FEF1" becomes {
			// 0xCB00, 0xFEF1 }.
			if (!gesehen.Contains(pgn)) gesehen.Add(pgn);
		}
		// Reached when the value holds only separators, e.g. "pgn=,;".
		if (gesehen.Count == 0) return "„pgn“ braucht einen Wert, zum Beispiel pgn=CB00.";
		Pgns = gesehen.ToArray();
		return null;
	}

	private string LiesQuelle(string wert) {
		List<int> gesehen = new List<int>();
		foreach (string roh in Liste(wert)) {
			uint adresse;
			string fehler = Hex(roh, "eine Quelladresse", 0xFF, out adresse);
			if (fehler != null) return fehler;
			if (!gesehen.Contains((int)adresse)) gesehen.Add((int)adresse);
		}
		if (gesehen.Count == 0) return "„quelle“ braucht einen Wert, zum Beispiel quelle=80.";
		Quellen = gesehen.ToArray();
		return null;
	}

	/// <summary>Kennung, optional mit Maske: der Rahmen gilt als passend, wo er unter der
	/// Maske gleich der Kennung ist. Ohne Maske zählt die volle 29-Bit-Kennung. Die Maske
	/// auf Null würde jeden Rahmen treffen.</summary>
	private string LiesKennung(string wert) {
		// Example: "18EF8021/1FFFFF00" matches every frame with IDs 18EF8000 to 18EF80FF.
		string[] teile = wert.Replace(" ", "").Split('/');
		if (teile.Length > 2)
			return "Die Kennung darf nur einen Schrägstrich für die Maske enthalten, zum" +
				" Beispiel kennung=18EF8021/1FFFFF00.";
		uint kennung;
		string fehler = Hex(teile[0], "eine Kennung", KennungMaskeVoll, out kennung);
		if (fehler != null) return fehler;
		uint maske = KennungMaskeVoll;
		if (teile.Length == 2) fehler = Hex(teile[1], "die Maske", KennungMaskeVoll, out maske);
		if (fehler != null) return fehler;
		HatKennung = true;
		KennungWert = kennung;
		KennungMaske = maske;
		return null;
	}

	/// <summary>Zeitraum in Sekunden: "10-25", "10-" bzw. "-25". Grenzen im Datensatz sind
	/// Millisekunden; das Komma ist in der Eingabe wahlweise Punkt oder Komma (deutsche
	/// Oberfläche).</summary>
	private string LiesZeit(string wert) {
		string text = wert.Replace(" ", "");
		// The first '-' splits the range; numbers cannot be negative, so no minus sign is lost.
		int trenn = text.IndexOf('-');
		if (trenn < 0) return "Die Zeit braucht Anfang und Ende in Sekunden, zum Beispiel" +
			" zeit=10-25 (oder zeit=10- ab 10 s, zeit=-25 bis 25 s).";
		// An open end uses double.MaxValue, which Beschreibung shows as "Ende".
		double von = 0, bis = double.MaxValue;
		string fehler = null;
		if (trenn > 0) fehler = Sekunde(text.Substring(0, trenn), out von);
		// The end bound is parsed only when text follows the dash, so "10-" keeps the open end.
		if (fehler == null && trenn < text.Length - 1) fehler = Sekunde(text.Substring(trenn + 1), out bis);
		if (fehler != null) return fehler;
		// A lone "-" names no bound and is rejected.
		if (trenn == 0 && text.Length == 1)
			return "Die Zeit braucht mindestens einen Wert, zum Beispiel zeit=10-25.";
		if (bis < von) return "Die Zeit endet (" + Sekunden(bis) + " s) vor ihrem Anfang (" +
			Sekunden(von) + " s). Schreiben Sie den kleineren Wert zuerst.";
		HatZeitraum = true;
		VonMs = von;
		BisMs = bis;
		return null;
	}

	private static string Sekunde(string text, out double ms) {
		ms = 0;
		double wert;
		bool gelesen = double.TryParse(text.Replace(',', '.'), NumberStyles.Float,
			CultureInfo.InvariantCulture, out wert);
		// NaN, infinity and negative times are rejected, so the range check in Passt always has
		// ordered finite bounds, except for the open end.
		if (!gelesen || double.IsNaN(wert) || double.IsInfinity(wert) || wert < 0)
			return "„" + text + "“ ist keine Zeit in Sekunden. Beispiel: zeit=10-25 oder" +
				" zeit=1,5-3.";
		// Example: "1,5" becomes 1.5 and then 1500 ms.
		ms = wert * 1000;
		return null;
	}

	/// <summary>Folge aus Bytes, mit festem Joker "??". Mehr als acht Bytes passen in keinen
	/// CAN-Rahmen und sind immer ein Fehler.</summary>
	private string LiesDaten(string wert) {
		string roh = wert.Replace(" ", "").Replace(",", "");
		// Commas and spaces are removed first, so "A1,00" and "A100" give the same two bytes.
		if (roh.Length == 0 || roh.Length % 2 != 0)
			return "Die Daten bestehen aus Bytes mit je zwei Hexziffern, zum Beispiel daten=A1 00" +
				" (gefunden: „" + wert + "“, das sind " + roh.Length + " Zeichen).";
		if (roh.Length > 16)
			return "Ein CAN-Rahmen hat höchstens 8 Datenbyte, das Suchmuster hat " +
				(roh.Length / 2) + ".";
		int[] muster = new int[roh.Length / 2];
		for (int i = 0; i < muster.Length; i++) {
			string zwei = roh.Substring(2 * i, 2);
			// The wildcard is checked before Hex, which would reject "?".
			if (zwei == "??") { muster[i] = -1; continue; }
			uint value;
			string fehler = Hex(zwei, "ein Datenbyte", 0xFF, out value);
			if (fehler != null) return fehler;
			muster[i] = (int)value;
		}
		Muster = muster;
		return null;
	}

	public bool IstLeer {
		get { return Quellen == null && Pgns == null && !HatZeitraum && !HatKennung && Muster == null; }
	}

	/// <summary>True, wo der Rahmen dem Filter entspricht. Nur Datensätze der Art Rahmen
	/// können passen.</summary>
	public bool Passt(Rekord r) {
		if (r == null || r.Art != RekordArt.Rahmen) return false;
		if (HatZeitraum && (r.Ms < VonMs || r.Ms > BisMs)) return false;
		// Both sides are masked, so bits outside the mask in KennungWert never decide the result.
		if (HatKennung && ((r.Kennung & KennungMaske) != (KennungWert & KennungMaske))) return false;
		if (Quellen != null || Pgns != null) {
			if (!QuelleUndPgnPassen(r)) return false;
		}
		if (Muster != null && !EnthaeltMuster(r.Daten, r.Laenge, Muster)) return false;
		return true;
	}

	/// <summary>Quelle und PGN kommen aus derselben erweiterten Kennung; Rahmen mit
	/// Standardkennung passen nie.</summary>
	private bool QuelleUndPgnPassen(Rekord r) {
		if (!r.Erweitert) return false;
		uint pgn;
		int quelle;
		J1939.Zerlege(r.Kennung, out pgn, out quelle);
		if (Quellen != null && Array.IndexOf(Quellen, quelle) < 0) return false;
		return Pgns == null || Array.IndexOf(Pgns, pgn) >= 0;
	}

	/// <summary>Folge aus Bytes, mit festem Joker "??" an beliebiger Stelle.</summary>
	public static bool EnthaeltMuster(byte[] daten, int laenge, int[] muster) {
		if (daten == null || muster.Length == 0) return muster.Length == 0;
		// Only the first laenge bytes count, capped at the array size, so a stored length larger
		// than the buffer cannot index past it.
		int ende = (laenge < daten.Length ? laenge : daten.Length);
		// Matches at any offset: the pattern "?? 00" matches data 12 00 34 at offset 0.
		for (int start = 0; start + muster.Length <= ende; start++) {
			bool alle = true;
			for (int i = 0; i < muster.Length && alle; i++)
				alle = (muster[i] < 0 || daten[start + i] == muster[i]);
			if (alle) return true;
		}
		return false;
	}

	/// <summary>Treffer in ihrer Reihenfolge.</summary>
	public IEnumerable<Rekord> Anwenden(IEnumerable<Rekord> rekords) {
		foreach (Rekord r in rekords)
			if (Passt(r)) yield return r;
	}

	/// <summary>Was der Filter verlangt, in einem Satz.</summary>
	public string Beschreibung() {
		if (IstLeer) return "alle Rahmen";
		List<string> teile = new List<string>();
		// HexListe sorts the values as text, so the description does not depend on input order.
		if (Pgns != null) teile.Add("PGN " + HexListe(Pgns, "X"));
		if (Quellen != null) teile.Add("Quelle " + HexListe(Quellen, "X2"));
		if (HatZeitraum)
			teile.Add("Zeit " + Sekunden(VonMs) + " bis " +
				(BisMs >= double.MaxValue ? "Ende" : Sekunden(BisMs)) + " s");
		if (HatKennung)
			teile.Add("Kennung " + KennungWert.ToString("X") + " mit Maske " +
				KennungMaske.ToString("X"));
		if (Muster != null) teile.Add("Daten enthalten " + MusterText(Muster));
		return string.Join(", ", teile.ToArray());
	}

	private static string Sekunden(double ms) {
		return (ms / 1000.0).ToString("0.###", CultureInfo.InvariantCulture);
	}

	private static string HexListe<T>(IEnumerable<T> werte, string format) where T : IFormattable {
		List<string> liste = new List<string>();
		foreach (T w in werte) liste.Add(w.ToString(format, CultureInfo.InvariantCulture));
		liste.Sort(StringComparer.Ordinal);
		return string.Join(" ", liste.ToArray());
	}

	private static string MusterText(int[] muster) {
		StringBuilder text = new StringBuilder();
		for (int i = 0; i < muster.Length; i++) {
			if (i > 0) text.Append(' ');
			text.Append(muster[i] < 0 ? "??" : muster[i].ToString("X2", CultureInfo.InvariantCulture));
		}
		return text.ToString();
	}
}

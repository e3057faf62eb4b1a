/*
 * Compares two recordings of CAN frames identifier by identifier and turns scale and label
 * placement for plotted signal curves into plain numbers; it also holds a clickable suggestion bar
 * and a DPI scale factor. Vergleiche runs each recording through Sammle, which collects one Stand
 * per key. It then builds one row per key from the union of both key sets via Zeile, Uebernehme
 * and Bewerte, and sorts the rows by score. VerlaufSkala and VerlaufRechnung compute axis bounds,
 * ticks and label positions without drawing anything. Vorschlagsleiste and the drawing helpers
 * size everything through Skala.Px, whose factor is measured once on first use and then cached.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Globalization;
using System.Media;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>Ordnet zwei Mitschnitte je CAN-Kennung und vergleicht Lage, Länge, Zyklus und Bits.</summary>
public static class Vergleich {
	/// <summary>
	/// Per recording, once this many distinct keys exist, frames with a new key are only counted in
	/// Verworfen; frames of keys already collected are still accounted.
	/// </summary>
	public const int MaxKennungen = 4096;
	/// <summary>
	/// Up to this many distinct values are kept per byte position; a further new value only sets
	/// Mehr for that position.
	/// </summary>
	public const int MaxWerte = 8;
	/// <summary>
	/// Cycle times are flagged when the larger divided by the smaller exceeds this ratio, e.g. 100
	/// ms against 130 ms gives 1.3 and is flagged, 100 against 120 gives 1.2 and is not.
	/// </summary>
	public const double ZyklusSchwelle = 1.25;

	public static VergleichsErgebnis Vergleiche(IEnumerable<Rekord> a, IEnumerable<Rekord> b) {
		Sammlung sa = Sammle(a), sb = Sammle(b);
		VergleichsErgebnis e = new VergleichsErgebnis();
		e.RahmenA = sa.Rahmen; e.RahmenB = sb.Rahmen;
		e.KennungenA = sa.Staende.Count; e.KennungenB = sb.Staende.Count;
		e.VerworfeneRahmenA = sa.Verworfen; e.VerworfeneRahmenB = sb.Verworfen;
		// Used as a set for the union of keys from both recordings; the bool values carry no
		// meaning.
		Dictionary<uint, bool> alle = new Dictionary<uint, bool>();
		foreach (uint k in sa.Staende.Keys) alle[k] = true;
		foreach (uint k in sb.Staende.Keys) alle[k] = true;
		foreach (uint k in alle.Keys) {
			Stand x, y;
			sa.Staende.TryGetValue(k, out x); sb.Staende.TryGetValue(k, out y);
			e.Zeilen.Add(Zeile(k, x, y));
		}
		// Highest score first, and ties are ordered by ascending identifier so the order is stable
		// from run to run.
		e.Zeilen.Sort(delegate(KennungVergleich x, KennungVergleich y) {
			int c = y.Auffaelligkeit.CompareTo(x.Auffaelligkeit);
			return c != 0 ? c : x.Kennung.CompareTo(y.Kennung);
		});
		return e;
	}

	/// <summary>
	/// Accumulator for one key, with arrays indexed by byte position 0 to 7: Hat marks positions
	/// seen at least once, Maske collects bits that ever differed from Erstwert, and Werte holds
	/// the distinct values.
	/// </summary>
	private sealed class Stand {
		public long Anzahl;
		public double Erster, Letzter;
		public bool[] Hat = new bool[8];
		public byte[] Erstwert = new byte[8];
		public byte[] Maske = new byte[8];
		public List<byte>[] Werte = new List<byte>[8];
		public bool[] Mehr = new bool[8];
	}

	private sealed class Sammlung {
		public long Rahmen, Verworfen;
		public Dictionary<uint, Stand> Staende = new Dictionary<uint, Stand>();
	}

	private static Sammlung Sammle(IEnumerable<Rekord> rekords) {
		Sammlung s = new Sammlung();
		foreach (Rekord r in rekords) {
			if (r == null || r.Art != RekordArt.Rahmen) continue;
			s.Rahmen++;
			// Standard identifiers get the top bit set so that a standard and an extended frame
			// with the same number stay separate; Zeile reverses this and masks back to 29 bits.
			uint schluessel = r.Kennung | (r.Erweitert ? 0u : 0x80000000u);
			Stand st;
			if (!s.Staende.TryGetValue(schluessel, out st)) {
				// The limit is checked only when a key is new.
				if (s.Staende.Count >= MaxKennungen) { s.Verworfen++; continue; }
				st = new Stand();
				// Times are seeded from the first frame, and Verbuche widens them with min and
				// max, so out-of-order timestamps still give the full span.
				st.Erster = r.Ms; st.Letzter = r.Ms;
				s.Staende[schluessel] = st;
			}
			Verbuche(st, r);
		}
		return s;
	}

	private static void Verbuche(Stand st, Rekord r) {
		st.Anzahl++;
		if (r.Ms < st.Erster) st.Erster = r.Ms;
		if (r.Ms > st.Letzter) st.Letzter = r.Ms;
		// Only the first eight data bytes count; positions beyond a shorter frame's length stay
		// untouched for that frame.
		int breite = r.Laenge;
		if (breite > 8) breite = 8;
		for (int i = 0; i < breite; i++) {
			byte b = r.Daten[i];
			if (!st.Hat[i]) {
				st.Hat[i] = true;
				st.Erstwert[i] = b;
				st.Werte[i] = new List<byte>();
			}
			// XOR against the first value, ORed up over all frames: first 0x12 and later 0x16
			// leaves mask 0x04.
			st.Maske[i] |= (byte)(b ^ st.Erstwert[i]);
			// A value already listed never sets Mehr; only a ninth distinct value does.
			if (st.Werte[i].Contains(b)) continue;
			if (st.Werte[i].Count < MaxWerte) st.Werte[i].Add(b);
			else st.Mehr[i] = true;
		}
	}

	private static KennungVergleich Zeile(uint schluessel, Stand a, Stand b) {
		KennungVergleich k = new KennungVergleich();
		// A clear top bit means the key came from an extended frame, as set up in Sammle.
		k.Erweitert = (schluessel & 0x80000000u) == 0;
		k.Kennung = schluessel & 0x1FFFFFFFu;
		if (k.Erweitert) {
			uint pgn; int quelle;
			// Only extended identifiers are handed to J1939.Zerlege, whose outputs fill Pgn and
			// Quelle.
			J1939.Zerlege(k.Kennung, out pgn, out quelle);
			k.Pgn = pgn; k.Quelle = quelle;
		}
		k.NurInA = b == null;
		k.NurInB = a == null;
		// Uebernehme writes into the arrays held by k at indexes 0 to 7, so they must already have
		// eight entries.
		if (a != null) Uebernehme(a, out k.AnzahlA, out k.ZyklusA, out k.GeaenderteBytesA, k.BitMaskeA, k.WerteA, k.WerteAMehr);
		if (b != null) Uebernehme(b, out k.AnzahlB, out k.ZyklusB, out k.GeaenderteBytesB, k.BitMaskeB, k.WerteB, k.WerteBMehr);
		Bewerte(k);
		return k;
	}

	private static void Uebernehme(Stand s, out long anzahl, out double zyklus, out int geaendert,
			byte[] maske, byte[][] werte, bool[] mehr) {
		anzahl = s.Anzahl;
		// Average interval is span divided by gaps: five frames from 0 to 400 ms give 100 ms.
		// Fewer than two frames give -1, which Bewerte skips because it requires positive values.
		zyklus = s.Anzahl >= 2 ? (s.Letzter - s.Erster) / (s.Anzahl - 1) : -1;
		geaendert = 0;
		for (int i = 0; i < 8; i++) {
			maske[i] = s.Maske[i];
			mehr[i] = s.Mehr[i];
			werte[i] = s.Hat[i] ? s.Werte[i].ToArray() : new byte[0];
			// Bit i marks byte position i as changing; changes in bytes 0 and 3 give 0x09.
			if (s.Maske[i] != 0) geaendert |= 1 << i;
		}
	}

	private static void Bewerte(KennungVergleich k) {
		List<string> gruende = new List<string>();
		int punkt = 0;
		// A key present in only one recording gets a fixed 1000 points, and its bytes and cycle
		// are not compared.
		if (k.NurInA) { punkt += 1000; gruende.Add("nur in A"); }
		else if (k.NurInB) { punkt += 1000; gruende.Add("nur in B"); }
		else {
			for (int i = 0; i < 8; i++) punkt += ByteBewerten(k, i, gruende);
			if (k.ZyklusA > 0 && k.ZyklusB > 0 && Math.Max(k.ZyklusA, k.ZyklusB) / Math.Min(k.ZyklusA, k.ZyklusB) > ZyklusSchwelle) {
				punkt += 60;
				gruende.Add("Zyklus A " + Math.Round(k.ZyklusA) + " ms, B " + Math.Round(k.ZyklusB) + " ms");
			}
		}
		k.Auffaelligkeit = punkt;
		k.Grund = string.Join("; ", gruende.ToArray());
	}

	/// <summary>
	/// Returns 0 when either side never had this byte. One side varying and the other constant
	/// gives 150. Both constant but different gives 300. Both varying with an overflowed list gives
	/// 0, since the lists are incomplete. Otherwise the value sets are compared: equal sets give 0,
	/// partial overlap gives 100, for example A {01,02} against B {02,03}, and no overlap gives
	/// 300.
	/// </summary>
	private static int ByteBewerten(KennungVergleich k, int i, List<string> gruende) {
		byte[] A = k.WerteA[i], B = k.WerteB[i];
		if (A.Length == 0 || B.Length == 0) return 0;
		bool mA = k.WerteAMehr[i] || A.Length > 1, mB = k.WerteBMehr[i] || B.Length > 1;
		if (mA != mB) {
			gruende.Add("Byte " + i + " ändert sich nur in " + (mA ? "A" : "B"));
			return 150;
		}
		if (!mA) {
			if (A[0] == B[0]) return 0;
			gruende.Add("Byte " + i + ": A immer " + A[0].ToString("X2") + ", B immer " + B[0].ToString("X2"));
			return 300;
		}
		if (k.WerteAMehr[i] || k.WerteBMehr[i]) return 0;
		bool gleiche = false;
		// The values in each list are distinct, so equal length plus every A value found in B
		// means equal sets.
		bool alleGleich = A.Length == B.Length;
		foreach (byte v in A) {
			if (Array.IndexOf(B, v) >= 0) gleiche = true; else alleGleich = false;
		}
		if (alleGleich) return 0;
		gruende.Add("Byte " + i + ": " + (gleiche ? "Werte teilweise verschieden" : "Werte ganz verschieden")
			+ " (A " + HexListe(A) + ", B " + HexListe(B) + ")");
		return gleiche ? 100 : 300;
	}

	/// <summary>
	/// Two-digit uppercase hex joined by spaces, e.g. {1, 10} gives "01 0A".
	/// </summary>
	public static string HexListe(byte[] werte) {
		string[] teile = new string[werte.Length];
		for (int i = 0; i < teile.Length; i++) teile[i] = werte[i].ToString("X2");
		return string.Join(" ", teile);
	}
}
/// <summary>Feste Skala und Beschriftung für einen sinnvollen Signalverlauf.</summary>
public struct VerlaufSkala {
	public double Lo, Hi, Schritt;
	public int Dezimalen;
	public bool Konstant;

	/// <summary>
	/// Multiples of the power of ten that are tried in ascending order as the upper bound of a
	/// counter axis.
	/// </summary>
	private static readonly double[] RundeFaktoren = new double[] {
		1, 1.2, 1.4, 1.6, 1.8, 2, 2.2, 2.5, 3, 3.5, 4, 4.5, 5, 5.5, 6, 7, 8, 9, 10
	};

	/// <summary>Absolute Toleranz für exakte Schrittgrenzen und konstante Signale.</summary>
	private const double KonstantToleranz = 1e-9;

	/// <summary>
	/// The largest value should fill between 80 and 95 percent of the chosen upper bound.
	/// </summary>
	public const double ZaehlAnteilMin = 0.8;
	public const double ZaehlAnteilMax = 0.95;

	/// <summary>Rundet eine Breite auf 1, 2, 5 oder 10 mal die passende Zehnerpotenz.</summary>
	public static double RundAuf(double x) {
		// Zero, negative, NaN and infinity all give 1.
		if (!(x > 0) || double.IsInfinity(x)) return 1;
		double s = Math.Pow(10, Math.Floor(Math.Log10(x)));
		double m = x / s;
		// For 0.37, s is 0.1 and m is 3.7, so the result is 0.5. The tiny tolerances keep an exact
		// 2 or 5 from jumping up a step through floating-point error.
		return s * (m <= 1.000000001 ? 1 : m <= 2.000000001 ? 2 : m <= 5.000000001 ? 5 : 10);
	}

	private static int DezimalenFuer(double schritt) {
		// A step of 0.05 gives ceil(1.301) = 2 decimals. Subtracting the tolerance keeps 0.1 at 1
		// decimal even if the logarithm comes out a hair above 1.
		return schritt >= 1 ? 0 : (int)Math.Ceiling(-Math.Log10(schritt) - KonstantToleranz);
	}

	/// <summary>Passende Obergrenze für eine Zählerachse aus gerundeten Faktoren der Zehnerpotenz.</summary>
	private static double ZaehlObergrenze(double gross) {
		// Takes the first candidate bound at which the value stays at or below 95 percent. If the
		// value is also at least 80 percent of that bound, the bound is used; otherwise RundAuf is
		// used. For 87 the candidate 90 fails and 100 is chosen. For 97 the first pass fails, and
		// the second pass, ten times larger, yields 120.
		double nullstufe = Math.Pow(10, Math.Floor(Math.Log10(gross)));
		for (int x = 0; x < 2; x++) {
			foreach (double b in RundeFaktoren) {
					double g = b * nullstufe * (x == 0 ? 1 : 10);
					if (gross <= ZaehlAnteilMax * g + KonstantToleranz) return gross >= ZaehlAnteilMin * g - KonstantToleranz ? g : RundAuf(gross);
			}
		}
		return RundAuf(gross);
	}

	/// <summary>Anzahl Nachkommastellen für eine feste Zählverlaufsgrenze.</summary>
	private static int DezimalenFuerGrenze(double hi) {
		// Fewest decimals, up to 4, at which rounding leaves hi unchanged: 2.5 gives 1 and 120
		// gives 0.
		for (int x = 0; x < 4; x++)
			if (Math.Abs(hi - Math.Round(hi, x)) < KonstantToleranz * Math.Max(1, Math.Abs(hi))) return x;
		return 4;
	}

	/// <summary>Ober- und Untergrenze eines Verlaufs ermitteln. Parameter: kleinster und größter Istwert.</summary>
	public static VerlaufSkala Fuer(double klein, double gross, bool vonNull) {
		VerlaufSkala v = new VerlaufSkala();
		if (gross < klein) { double tmp = klein; klein = gross; gross = tmp; }
		// The tolerance is relative for large values and absolute below 1.
		v.Konstant = gross - klein <= KonstantToleranz * Math.Max(1, Math.Abs(gross));
		if (v.Konstant && !vonNull) {
			// A flat signal is centred with one step each side, the step being 5 percent of the
			// value, rounded. For 230, 11.5 rounds to 20, giving 210 to 250; for 0 the range is -1
			// to 1.
			v.Schritt = Math.Abs(klein) < KonstantToleranz ? 1 : RundAuf(Math.Abs(klein) * 0.05);
			v.Lo = klein - v.Schritt;
			v.Hi = klein + v.Schritt;
		} else if (vonNull && klein >= 0) {
			v.Lo = 0;
			v.Hi = ZaehlObergrenze(gross > KonstantToleranz ? gross : 1);
			v.Schritt = v.Hi / 4;
		} else {
			// Otherwise 8 percent margin is added on each side, and the bounds snap outward to
			// step multiples. For 10 to 60 the margin is 4, 58/4 rounds to a step of 20, and the
			// axis runs 0 to 80.
			double rand = (gross - klein) * 0.08;
			v.Schritt = RundAuf((gross - klein + 2 * rand) / 4);
			v.Lo = Math.Floor((klein - rand) / v.Schritt + KonstantToleranz) * v.Schritt;
			v.Hi = Math.Ceiling((gross + rand) / v.Schritt - KonstantToleranz) * v.Schritt;
		}
		// With vonNull and a changing signal, decimals follow Hi; in every other case they follow
		// the step.
		v.Dezimalen = vonNull && !v.Konstant ? DezimalenFuerGrenze(v.Hi) : DezimalenFuer(v.Schritt);
		return v;
	}

	public string Text(double wert) {
		// Formats with a dot and then swaps in a decimal comma: 3.14159 with two decimals gives
		// "3,14".
		return wert.ToString("F" + Dezimalen, CultureInfo.InvariantCulture).Replace('.', ',');
	}
}
/// <summary>Teilung und Platz der Zeitachse beziehungsweise der Ereignismarken im Verlauf.</summary>
public static class VerlaufRechnung {
	/// <summary>Ab dieser Zeit zeigt die Zeitachse Minuten und Sekunden statt Sekunden.</summary>
	public const double MinutenAb = 2 * 60.0;
	/// <summary>Mögliche Schrittweiten der Zeitachse in Sekunden.</summary>
	private static readonly double[] Schritte = { 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600, 7200, 14400, 28800, 86400 };

	/// <summary>Schnittpunkte gut lesbarer Größe im vorhandenen Zeitbereich 0 bis ende Sekunden.</summary>
	public static List<double> Teilung(double ende, int breitePx, int abstandPx) {
		List<double> xs = new List<double>();
		// Without a positive end or width, only the tick 0 is returned.
		if (!(ende > 0) || breitePx <= 0) { xs.Add(0); return xs; }
		double s = Schritte[Schritte.Length - 1];
		// Picks the smallest step whose pixel spacing reaches abstandPx. For 600 s on 1000 px with
		// 80 px spacing, a step needs at least 48 s, so 60 is chosen.
		foreach (double c in Schritte) {
			if (c / ende * breitePx >= abstandPx) { s = c; break; }
		}
		double t = 0;
		// The tolerance keeps a tick from landing on the end itself, which is appended separately
		// below.
		while (t < ende - 1e-9) { xs.Add(t); t += s; }
		// Liegt der letzte Teilpunkt zu nah am Ende, entfällt er.
		if (xs.Count > 1 && (ende - xs[xs.Count - 1]) / ende * breitePx < abstandPx * 0.6) xs.RemoveAt(xs.Count - 1);
		xs.Add(ende);
		return xs;
	}

	/// <summary>Lagen der Achsenbeschriftungen - überlappende mittlere Beschriftungen erhalten -1.</summary>
	public static int[] AchsenLagen(IList<int> xs, IList<int> breiten, int links, int rechts, int luft) {
		// Labels are centred on their ticks and clamped to links and rechts. The first and last
		// labels are always placed, and middle ones are placed from left to right only if they
		// keep luft from the previous placed label and from the last label.
		int n = xs.Count;
		int[] lagen = new int[n];
		for (int i = 0; i < n; i++) lagen[i] = -1;
		if (n == 0) return lagen;
		lagen[0] = Math.Max(links, Math.Min(xs[0] - breiten[0] / 2, rechts - breiten[0]));
		int rechtsGrenze = int.MaxValue;
		if (n > 1) {
			lagen[n - 1] = Math.Max(links, Math.Min(xs[n - 1] - breiten[n - 1] / 2, rechts - breiten[n - 1]));
			rechtsGrenze = lagen[n - 1];
		}
		int frei = lagen[0] + breiten[0];
		for (int i = 1; i < n - 1; i++) {
			int xp = Math.Max(links, Math.Min(rechts - breiten[i], xs[i] - breiten[i] / 2));
			if (xp < frei + luft || xp + breiten[i] + luft > rechtsGrenze) continue;
			lagen[i] = xp;
			frei = xp + breiten[i];
		}
		return lagen;
	}

	/// <summary>Zeitwert als Sekunden, Minuten:Sekunden oder Stunden:Minuten:Sekunden.</summary>
	public static string ZeitText(double sekunden, bool minuten, bool stunden) {
		// Rounds to whole seconds: 3725 gives "1:02:05" with hours and "62:05" with minutes only.
		long s = (long)Math.Round(sekunden);
		if (!minuten) return s.ToString(CultureInfo.InvariantCulture) + " s";
		return stunden
			? (s / 3600) + ":" + (s / 60 % 60).ToString("00") + ":" + (s % 60).ToString("00")
			: (s / 60) + ":" + (s % 60).ToString("00");
	}

	/// <summary>Beschriftung der Zeitachse für die gewählte Einheit.</summary>
	public static string ZeitEinheit(double ende) {
		// Below 120 s the axis uses seconds, below one hour min:s, and above that h:min:s.
		return ende < MinutenAb ? "Zeit in s" : ende < 3600 ? "Zeit in min:s" : "Zeit in h:min:s";
	}

	/// <summary>Text wortweise vom Ende her kürzen, bis er passt - sonst nur die Nummer, null wenn nichts passt.</summary>
	public static string Gekuerzt(string nr, string text, int platz, Func<string, int> breite, string auslassung) {
		// Drops words from the end and appends the ellipsis only when something was cut: "3 Motor
		// aus Stufe", then "3 Motor aus…", then "3 Motor…". With no words left to try, only the
		// number or null remains.
		string[] woerter = text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		for (int n = woerter.Length; n >= 1; n--) {
			string kurz = nr + " " + string.Join(" ", woerter, 0, n) + (n < woerter.Length ? auslassung : "");
			if (breite.Invoke(kurz) <= platz) return kurz;
		}
		return breite.Invoke(nr) <= platz ? nr : null;
	}

	/// <summary>
	/// Sinnvolle Anordnung der Marken - rechts oder links der Marke, gekürzt oder ausgelassen.
	/// </summary>
	public static List<MarkenText> Marken(IList<int> xs, IList<string> texte, int links, int rechts,
			int luft, Func<string, int> breite, string auslassung) {
		List<MarkenText> ergebnis = new List<MarkenText>();
		// Holds the right edge taken by earlier labels, so a label placed to the left of its
		// marker cannot run into them.
		int frei = links;
		for (int i = 0; i < xs.Count; i++) {
			int mitte = xs[i];
			string nr = (i + 1).ToString(CultureInfo.InvariantCulture);
			string liste = nr + " " + (texte[i].Length > 0 ? texte[i] : "ohne Text");
			int nachste = i + 1 < xs.Count ? xs[i + 1] : int.MaxValue;
			// Space between this marker and the next one, or rechts, with luft kept on each side
			// plus once more. For marker 100, next 200 and luft 4 this gives 196 - 104 - 4 = 88.
			int rechterPlatz = Math.Min(nachste - luft, rechts) - (mitte + luft) - luft;
			int linkerPlatz = mitte - luft - Math.Max(frei, links) - luft;
			MarkenText m = new MarkenText();
			m.X = mitte;
			string anzeige = null;
			// Order of choice: full text on the right, full text on the left, shortened text on
			// the roomier side, then the bare number on the other side.
			if (breite.Invoke(liste) <= rechterPlatz) anzeige = liste;
			else if (breite.Invoke(liste) <= linkerPlatz) { anzeige = liste; m.Links = true; }
			else {
				bool nachLinks = linkerPlatz > rechterPlatz;
				anzeige = Gekuerzt(nr, texte[i].Length > 0 ? texte[i] : "ohne Text",
					nachLinks ? linkerPlatz : rechterPlatz, breite, auslassung);
				m.Links = nachLinks;
				if (anzeige == null) {
					anzeige = Gekuerzt(nr, "", nachLinks ? rechterPlatz : linkerPlatz, breite, auslassung);
					m.Links = !nachLinks;
				}
			}
			// An omitted label still moves the free edge to its marker.
			if (anzeige == null) { frei = Math.Max(frei, mitte); continue; }
			m.Text = anzeige;
			ergebnis.Add(m);
			// A right label blocks up to its own right edge; a left label sits before its marker,
			// so only the marker position is blocked.
			frei = m.Links ? Math.Max(frei, mitte) : mitte + luft + breite.Invoke(anzeige);
		}
		return ergebnis;
	}
}
/// <summary>Vorschlagsleiste unter einer Textzeile - erhält ausgewählte Vorschläge.</summary>
public sealed class Vorschlagsleiste : Control {
	private readonly Font ziffer = Farben.Fett(10), text = Farben.Normal(10);
	private List<string> vorschlaege = new List<string>();
	/// <summary>
	/// unter is the field under the mouse, -1 for none; fokusIndex is the field chosen by keyboard.
	/// </summary>
	private int unter = -1, fokusIndex = 0;

	public Vorschlagsleiste() {
		// Selectable together with TabStop lets the bar take keyboard focus; double buffering
		// avoids flicker on the frequent Invalidate calls.
		SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
			| ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		TabStop = true;
		Cursor = Cursors.Hand;
		AccessibleRole = AccessibleRole.Grouping;
		AccessibleName = "Vorschläge für Markierungen";
		Height = Hoehe;
	}

	/// <summary>Ausgewählter Vorschlag.</summary>
	public event Action<string> Gewaehlt;

	private static int ZifferBreite(int i, Font f) {
		return Zeichnen.Breite((i + 1).ToString(), f) + Skala.Px(6);
	}

	public static int Hoehe { get { return Skala.Px(32); } }
	public int Anzahl { get { return vorschlaege.Count; } }
	/// <summary>Vorschlag am Index - null bei Index außerhalb der Liste.</summary>
	public string Vorschlag(int index) {
		return index >= 0 && index < vorschlaege.Count ? vorschlaege[index] : null;
	}

	/// <summary>
	/// Copies the list, resets hover and focus, and lists "1 a; 2 b" in the accessible description.
	/// </summary>
	public void Setze(List<string> neu) {
		vorschlaege = new List<string>(neu);
		fokusIndex = 0;
		unter = -1;
		string tastenbild = "";
		for (int x = 0; x < vorschlaege.Count; x++) tastenbild += (x > 0 ? "; " : "") + (x + 1) + " " + vorschlaege[x];
		AccessibleDescription = "Ziffer 1 bis 9 oder Klick übernimmt einen Vorschlag: " + tastenbild;
		Invalidate();
	}

	/// <summary>Felder der umbrochenen Vorschläge bei der angegebenen Breite.</summary>
	private List<Rectangle> FelderBei(int breite) {
		List<Rectangle> ergebnis = new List<Rectangle>();
		int abstand = Skala.Px(6), rand = Skala.Px(10), h = Hoehe - 1;
		int[] breiten = new int[vorschlaege.Count];
		for (int i = 0; i < breiten.Length; i++)
			breiten[i] = Math.Min(Math.Max(breite, 1), 2 * rand + ZifferBreite(i, ziffer) + Zeichnen.Breite(vorschlaege[i], text));
		// UmbruchAnfaenge returns the index at which each row begins; rows are stacked Hoehe plus
		// abstand apart.
		int[] zeilen = Zeichnen.UmbruchAnfaenge(breiten, abstand, breite);
		for (int z = 0; z < zeilen.Length; z++) {
			int ende = z + 1 < zeilen.Length ? zeilen[z + 1] : breiten.Length, x = 0, y = z * (Hoehe + abstand);
			for (int i = zeilen[z]; i < ende; i++) { ergebnis.Add(new Rectangle(x, y, breiten[i], h)); x += breiten[i] + abstand; }
		}
		return ergebnis;
	}

	public List<Rectangle> Felder() { return FelderBei(Width); }
	/// <summary>Höhe aller umbrochenen Vorschläge bei der breite.</summary>
	public int HoeheFuer(int breite) {
		List<Rectangle> f = FelderBei(breite);
		// With no suggestions the height of a single row is kept.
		return f.Count == 0 ? Hoehe : f[f.Count - 1].Bottom + 1;
	}
	public int Sichtbar { get { return Felder().Count; } }

	/// <summary>Meldet den Vorschlag am Index.</summary>
	private void Waehle(int i) {
		Action<string> g = Gewaehlt;
		// The range check makes a click outside every field, where Treffer gives -1, do nothing.
		if (g != null && i >= 0 && i < vorschlaege.Count) g(vorschlaege[i]);
	}

	protected override void OnMouseMove(MouseEventArgs e) {
		int n = Treffer(e.Location);
		if (n != unter) { unter = n; Invalidate(); }
		base.OnMouseMove(e);
	}

	protected override void OnMouseLeave(EventArgs e) {
		unter = -1;
		Invalidate();
		base.OnMouseLeave(e);
	}

	protected override void OnMouseClick(MouseEventArgs e) {
		Waehle(Treffer(e.Location));
		base.OnMouseClick(e);
	}

	protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
	protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

	protected override bool IsInputKey(Keys k) {
		// Claiming these keys makes them reach OnKeyDown instead of moving focus between dialog
		// controls.
		return k == Keys.Left || k == Keys.Right || k == Keys.Return || k == Keys.Space || base.IsInputKey(k);
	}

	private int Treffer(Point p) {
		List<Rectangle> f = Felder();
		for (int i = 0; i < f.Count; i++) if (f[i].Contains(p)) return i;
		return -1;
	}

	protected override void OnKeyDown(KeyEventArgs e) {
		// At least 1, so the upper limit for fokusIndex never falls below 0 when the bar is empty.
		int n = Math.Max(1, Sichtbar);
		if (e.KeyCode == Keys.Right) { fokusIndex = Math.Min(n - 1, fokusIndex + 1); e.Handled = true; Invalidate(); }
		else if (e.KeyCode == Keys.Left) { fokusIndex = Math.Max(0, fokusIndex - 1); e.Handled = true; Invalidate(); }
		else if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) { e.Handled = true; Waehle(fokusIndex); }
		base.OnKeyDown(e);
	}

	protected override void OnPaint(PaintEventArgs e) {
		Graphics g = e.Graphics;
		Zeichnen.Hintergrund(this, g);
		List<Rectangle> f = Felder();
		for (int i = 0; i < f.Count; i++) {
			// The focus underline appears only with keyboard focus, focus cues shown and keyboard
			// operation active.
			bool fokus = Focused && i == fokusIndex && ShowFocusCues && Bedienart.Tastatur;
			Color farbe = fokus ? Farben.AkzentHell : (i == unter ? Farben.Akzent : Farben.Text);
			int y = Zeichnen.Mitte2(f[i]), x = f[i].X, textBegin = x + ZifferBreite(i, ziffer);
			Zeichnen.TextMitte(g, (i + 1).ToString(), ziffer, x, y, fokus ? Farben.AkzentHell : Farben.Gedaempft);
			Zeichnen.TextMitte(g, vorschlaege[i], text, textBegin, y, farbe);
			if (!fokus) continue;
			// The underline sits 3 scaled pixels below the text's lowest ink and is clipped to the
			// field.
			int linie = Zeichnen.TextOben(text, y) + Zeichnen.TintenUnten(text) + Skala.Px(3);
			int rechts = Math.Min(f[i].Right, textBegin + Zeichnen.Breite(vorschlaege[i], text));
			using (SolidBrush b = new SolidBrush(Farben.AkzentHell))
				g.FillRectangle(b, x, linie, Math.Max(1, rechts - x), 2);
		}
	}
}
public static class Skala {
	/// <summary>
	/// 0 means not yet measured. A value of 0 or less set through Erzwinge makes the next read
	/// measure again.
	/// </summary>
	private static float faktor = 0;

	/// <summary>Faktor zwischen logischen Pixeln und der Größe bei 96 dpi.</summary>
	public static float Faktor {
		get {
			if (faktor > 0) return faktor;
			try {
				// Screen DPI divided by 96: at 144 dpi the factor is 1.5. If the measurement
				// throws one of the two caught exceptions, the factor is 1.
				using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) faktor = g.DpiX / 96f;
			} catch (ExternalException) { faktor = 1; }
			catch (ArgumentException) { faktor = 1; }
			return faktor;
		}
	}

	/// <summary>Setzt den Faktor fest.</summary>
	public static void Erzwinge(float neu) { faktor = neu; }

	/// <summary>Bei der aktuellen Auflösung in Pixeln nach der Skalierung anpassen.</summary>
	public static int Px(int wert) { return (int)Math.Round(wert * Faktor); }
}

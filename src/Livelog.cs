using System;
using System.Collections.Generic;

// Das Live-Log: die rohen Rahmen der laufenden Aufnahme, je Zeile zerlegt,
// dazu ein Zaehlstand je PGN und Quelle.
//
// Pause ist ein Blick, kein Anhalten: die Aufnahme laeuft weiter, die Anzeige
// liest bis zum Weiter den eingefrorenen Stand.
public sealed class Livelog {
	// Der Anzeigepuffer haelt nur die juengsten Zeilen.
	public const int MaxZeilen = 5000;
	public Livelog() : this(MaxZeilen) { }

	readonly LivelogZeile[] ring;
	readonly object sperre = new object();
	readonly Dictionary<long, LivelogSumme> summen = new Dictionary<long, LivelogSumme>();
	int kopf = 0;
	int belegt = 0;
	long gesamt = 0;
	long verworfen = 0;
	long summenVerworfen = 0;
	long version = 0;
	bool pausiert = false;
	long gesamtBeiPause = 0;
	LivelogStand eingefroren = null;

	public const int MaxSummen = 4096;

	public Livelog(int maxZeilen) {
		// The requested size is clamped to 1..MaxZeilen, so zero or a negative size still yields a
		// one-slot ring and a larger one is capped at 5000.
		this.ring = new LivelogZeile[Math.Max(1, Math.Min(maxZeilen, MaxZeilen))];
	}

	public long Version { get { lock (sperre) { return version; } } }
	public bool Pausiert { get { lock (sperre) { return pausiert; } } }

	public void Aufnahme(Rekord r) {
		LivelogZeile zeile = LivelogDekodierer.Zeile(r);
		if (zeile == null) { return; }
		lock (sperre) {
			gesamt++;
			version++;
			// Ring is full: the slot at kopf holds the oldest line, so kopf moves on and that line
			// is overwritten by the store below. verworfen counts these evictions.
			if (belegt == ring.Length) {
				// Der Aelteste faellt heraus.
				kopf = (kopf + 1) % ring.Length;
				belegt--;
				verworfen++;
			}
			// The free slot sits belegt places after kopf, modulo the length. Example with length
			// 5000, kopf 4998 and belegt 3: the new line goes to slot 1.
			ring[(kopf + belegt) % ring.Length] = zeile;
			belegt++;
			Zaehle(zeile);
		}
	}

	void Zaehle(LivelogZeile z) {
		// Key is the PGN shifted left by 8 with the low source byte in the low 8 bits, so every
		// PGN and source pair gets its own entry. Example: PGN 0xF004 from source 0x00 gives
		// 0xF00400.
		long schluessel = ((long)z.Pgn << 8) | (uint)(z.Quelle & 0xFF);
		LivelogSumme s;
		if (!summen.TryGetValue(schluessel, out s)) {
			// Once 4096 distinct pairs exist, new pairs are only counted in summenVerworfen. Pairs
			// already present keep counting.
			if (summen.Count >= MaxSummen) { summenVerworfen++; return; }
			s = new LivelogSumme() { Pgn = z.Pgn, Quelle = z.Quelle, PgnText = z.PgnText, Name = z.Name, ErsteMs = z.Ms };
			summen[schluessel] = s;
		}
		s.Anzahl++;
		s.LetzteMs = z.Ms;
		s.Kennung = z.Kennung;
	}

	public void Pausiere() {
		lock (sperre) {
			if (pausiert) { return; }
			// The frozen copy is taken under the same lock that Aufnahme uses, so it cannot hold a
			// half-written line.
			eingefroren = Kopiere();
			gesamtBeiPause = gesamt;
			pausiert = true;
			version++;
		}
	}

	public void Weiter() {
		lock (sperre) {
			if (!pausiert) { return; }
			pausiert = false;
			eingefroren = null;
			version++;
		}
	}

	public LivelogStand Lies() {
		lock (sperre) {
			// While paused, the lines and sums come from the frozen copy, but the counters are the
			// live ones, so SeitPause shows how many frames arrived since Pausiere.
			LivelogStand s = pausiert ? eingefroren : Kopiere();
			return new LivelogStand() {
				Zeilen = s.Zeilen, Summen = s.Summen,
				Gesamt = pausiert ? gesamt : s.Gesamt,
				Verworfen = pausiert ? verworfen : s.Verworfen,
				SummenVerworfen = pausiert ? summenVerworfen : s.SummenVerworfen,
				Pausiert = pausiert,
				SeitPause = pausiert ? gesamt - gesamtBeiPause : 0
			};
		}
	}

	/// <summary>
	/// Must be called with sperre held. The lines come out oldest first, and the sums are sorted by
	/// key, so by PGN first and then by source.
	/// </summary>
	LivelogStand Kopiere() {
		LivelogStand s = new LivelogStand();
		s.Zeilen = new LivelogZeile[belegt];
		for (int i = 0; i < belegt; i++) { s.Zeilen[i] = ring[(kopf + i) % ring.Length]; }
		List<long> schluessel = new List<long>(summen.Keys);
		schluessel.Sort();
		s.Summen = new LivelogSumme[schluessel.Count];
		// The sums are copied because Zaehle keeps changing the live objects after the snapshot is
		// handed out.
		for (int i = 0; i < schluessel.Count; i++) { s.Summen[i] = summen[schluessel[i]].Kopie(); }
		s.Gesamt = gesamt;
		s.Verworfen = verworfen;
		s.SummenVerworfen = summenVerworfen;
		return s;
	}
}

// Reine Busauslastungs*schätzung*.
public static class BuslastSchaetzung {
	public const double Bitrate = 250000;
	// Kopf plus Ende, ohne Stopfbits.
	public const int KopfBitsStandard = 47;
	public const int KopfBitsErweitert = 67;
	// Konservativer Zuschlag für Stopfbits.
	public const double StopfZuschlag = 0.2;

	public static double Bits(bool erweitert, int laenge) {
		// The length is clamped to 0..8 data bytes, so longer lengths are billed as 8 bytes.
		int b = laenge < 0 ? 0 : (laenge > 8 ? 8 : laenge);
		double nominal = (erweitert ? KopfBitsErweitert : KopfBitsStandard) + 8.0 * b;
		// Example: an extended frame with 8 bytes is (67 + 64) * 1.2 = 157.2 bits.
		return nominal * (1 + StopfZuschlag);
	}

	public static double Bits(Rekord r) { return Bits(r.Erweitert, r.Laenge); }

	public static double Prozent(double bits, double sekunden) {
		if (sekunden <= 0) { return 0; }
		// Example: 157.2 bits per frame at 1000 frames in one second is 157200 / 250000 = 62.88
		// percent.
		return bits / (Bitrate * sekunden) * 100.0;
	}
}

// Einträge der Tabellen im Schnappschuss: lesbare Zeilen aus den rohen
// Zählwerken.
public sealed class QuellenZeile {
	public int Adresse;        // 0 bis 253
	public long Rahmen;
	public double LetzterMs;
}

public sealed class PgnZeile {
	public uint Pgn;
	public long Rahmen;
	public double MittlererZyklusMs; // -1, solange unbestimmt (weniger als zwei)
}

// Fester Schnappschuss der Live-Zählwerte: alles Lesbare liegt hier fertig
// zerlegt vor, die Anzeige sperrt nur für die Kopie.
public sealed class LiveSchnappschuss {
	public long GesamtRahmen;
	public double RahmenProSekunde2s;
	public double RahmenProSekundeMittel;
	public double GeschaetzteBuslastProzent2s;
	public double GeschaetzteBuslastProzentMittel;
	// Letzte 60 Sekunden, Index 0 die älteste.
	public double[] VerlaufGeschaetzteBuslastProzent;
	public double[] VerlaufRahmenProSekunde;
	public int AnzahlKennungen;
	public bool KennungenAbgeschnitten;
	public List<QuellenZeile> Quellen;
	public long RahmenAndereQuellen; // Standardrahmen und Quellen ab 254
	public List<PgnZeile> TopPgn;    // die 10 häufigsten PGN
}

// Die Live-Zählwerte, ohne eigenen Thread und ohne Dateizugriff. Die Werte
// sind Schätzungen aus 250 kBit/s und je Rahmen 47 oder 67 Kopfbits,
// 8 Bit je Datenbyte und 20 Prozent konservativem Stopfzuschlag.
public sealed class Livezaehler {
	// 20 Zählfenster à 100 Millisekunden ergeben gleitend die letzten
	// zwei Sekunden. Je Fenster auch ein Rahmenzähler, damit die Rahmen/s
	// nur auf das feste 2-Sekunden-Fenster laufen.
	public const int FensterEimer = 20;
	public const double EimerMs = 100.0;
	public const int VerlaufSekunden = 60;

	// Bewusst beschränkte Tabellen: über der Grenze wird nicht mehr
	// aufgenommen, nur gezählt.
	public const int MaxQuellen = 254;
	public const int MaxKennungen = 4096;
	public const int MaxPgn = 1024;
	public const int TopAnzahl = 10;

	readonly object sperre = new object();
	readonly long[] eimerId = new long[FensterEimer];
	readonly long[] eimerRahmen = new long[FensterEimer];
	readonly double[] eimerBits = new double[FensterEimer];
	readonly long[] sekId = new long[VerlaufSekunden];
	readonly long[] sekRahmen = new long[VerlaufSekunden];
	readonly double[] sekBits = new double[VerlaufSekunden];
	readonly long[] quelleRahmen = new long[MaxQuellen];
	readonly double[] quelleLetzter = new double[MaxQuellen];
	readonly Dictionary<uint, bool> kennungen = new Dictionary<uint, bool>();
	readonly Dictionary<uint, PgnStand> pgns = new Dictionary<uint, PgnStand>();
	long gesamt = 0;
	double gesamtBits = 0;
	long andere = 0;
	bool kennungenAbgeschnitten = false;
	double ersterMs = 0;

	public Livezaehler() {
		for (int i = 0; i < FensterEimer; i++) { eimerId[i] = -1; }
		for (int i = 0; i < VerlaufSekunden; i++) { sekId[i] = -1; }
	}

	// Je Rekord; gezählt werden nur Datenrahmen.
	public void Verbuche(Rekord r) {
		if (r == null || r.Art != RekordArt.Rahmen) { return; }
		double ms = r.Ms < 0 ? 0 : r.Ms;
		double bits = BuslastSchaetzung.Bits(r);
		lock (sperre) {
			if (gesamt == 0) { ersterMs = ms; }
			gesamt++;
			gesamtBits += bits;
			Eintragen(eimerId, eimerRahmen, eimerBits,
				(long)Math.Floor(ms / EimerMs), bits);
			Eintragen(sekId, sekRahmen, sekBits, (long)Math.Floor(ms / 1000.0), bits);
			KennungMerken(r);
			if (r.Erweitert) { QuelleUndPgn(r, ms); } else { andere++; }
		}
	}

	// Ältere Umlaufwerte werden verworfen, sonst würde ein verspäteter
	// Rahmen ein jüngeres Fenster löschen.
	static void Eintragen(long[] ids, long[] rahmen, double[] bits, long id, double b) {
		// Window ids only grow, so the slot is the id modulo the slot count. A slot holding a
		// newer id rejects a late frame, and a slot holding an older id is reset before it counts.
		int i = (int)(id % ids.Length);
		if (ids[i] > id) { return; }
		if (ids[i] < id) { ids[i] = id; rahmen[i] = 0; bits[i] = 0; }
		rahmen[i]++;
		bits[i] += b;
	}

	void KennungMerken(Rekord r) {
		// Bit 31 marks standard identifiers here, so a standard and an extended frame with the
		// same numeric id count as two identifiers.
		uint schluessel = r.Kennung | (r.Erweitert ? 0u : 0x80000000u);
		if (kennungen.ContainsKey(schluessel)) { return; }
		if (kennungen.Count >= MaxKennungen) { kennungenAbgeschnitten = true; return; }
		kennungen.Add(schluessel, true);
	}

	void QuelleUndPgn(Rekord r, double ms) {
		uint pgn;
		int quelle;
		J1939.Zerlege(r.Kennung, out pgn, out quelle);   // Quelle ist hier 0 bis 255
		// Addresses 254 and 255 have no slot and are added to andere, together with the standard
		// frames.
		if (quelle < MaxQuellen) {
			quelleRahmen[quelle]++;
			quelleLetzter[quelle] = ms;
		} else {
			andere++;
		}
		PgnStand stand;
		if (!pgns.TryGetValue(pgn, out stand)) {
			// Once MaxPgn distinct PGNs exist, new PGNs are dropped without being counted. Only
			// the identifier table records truncation.
			if (pgns.Count >= MaxPgn) { return; }
			stand = new PgnStand() { Erster = ms, Letzter = ms };
			pgns[pgn] = stand;
		}
		stand.Rahmen++;
		// Erster and Letzter are widened in both directions, so out-of-order timestamps still give
		// the full span.
		if (ms < stand.Erster) { stand.Erster = ms; }
		if (ms > stand.Letzter) { stand.Letzter = ms; }
	}

	// Fixer Schnappschuss aller Zählwerte unter der Sperre.
	public LiveSchnappschuss Schnappschuss(double jetztMs) {
		LiveSchnappschuss s = new LiveSchnappschuss();
		s.VerlaufGeschaetzteBuslastProzent = new double[VerlaufSekunden];
		s.VerlaufRahmenProSekunde = new double[VerlaufSekunden];
		s.Quellen = new List<QuellenZeile>();
		lock (sperre) {
			s.GesamtRahmen = gesamt;
			Fenster(s, jetztMs);
			Verlauf(s, jetztMs);
			s.AnzahlKennungen = kennungen.Count;
			s.KennungenAbgeschnitten = kennungenAbgeschnitten;
			s.RahmenAndereQuellen = andere;
			QuellenFuellen(s);
			s.TopPgn = TopPgnBilden();
		}
		return s;
	}

	void Fenster(LiveSchnappschuss s, double jetztMs) {
		if (gesamt == 0) { return; }
		// Ein Zeitpunkt vor dem ersten Rahmen zählt als der erste Rahmen.
		double t = jetztMs < ersterMs ? ersterMs : jetztMs;
		long eimer = (long)Math.Floor(t / EimerMs);
		long rahmen = 0;
		double bits = 0;
		for (int i = 0; i < FensterEimer; i++) {
			// Only slots whose id lies in the last 20 windows up to and including the current one
			// count. Stale slots and slots ahead of t are skipped.
			if (eimerId[i] <= eimer - FensterEimer || eimerId[i] > eimer) { continue; }
			rahmen += eimerRahmen[i];
			bits += eimerBits[i];
		}
		// In den ersten zwei Sekunden zählt nur die Spanne seit dem ersten
		// Rahmen, mindestens aber ein Fenster.
		double span = (FensterEimer - 1) * EimerMs + (t - eimer * EimerMs);
		// Early in a recording the span is shortened to the time since the first frame, so the
		// rate is not diluted by time before it.
		if (t - ersterMs < span) { span = t - ersterMs; }
		if (span < EimerMs) { span = EimerMs; }
		s.RahmenProSekunde2s = rahmen / (span / 1000.0);
		s.GeschaetzteBuslastProzent2s = BuslastSchaetzung.Prozent(bits, span / 1000.0);
		double laufSek = (t - ersterMs) / 1000.0;
		// The 1 ms floor avoids a division by zero when only one frame has been seen.
		if (laufSek < 0.001) { laufSek = 0.001; }
		s.RahmenProSekundeMittel = gesamt / laufSek;
		s.GeschaetzteBuslastProzentMittel = BuslastSchaetzung.Prozent(gesamtBits, laufSek);
	}

	void Verlauf(LiveSchnappschuss s, double jetztMs) {
		long sek = (long)Math.Floor((jetztMs < 0 ? 0 : jetztMs) / 1000.0);
		for (int i = 0; i < VerlaufSekunden; i++) {
			// Index 0 holds the second 59 seconds before now, and index 59 holds the current
			// second.
			long id = sek - (VerlaufSekunden - 1) + i;
			if (id < 0) { continue; }   // vor Beginn der Zeitrechnung, Werte bleiben 0
			int j = (int)(id % VerlaufSekunden);
			if (sekId[j] != id) { continue; }   // Fenster ist veraltet oder leer
			s.VerlaufRahmenProSekunde[i] = sekRahmen[j];
			s.VerlaufGeschaetzteBuslastProzent[i] = BuslastSchaetzung.Prozent(sekBits[j], 1.0);
		}
	}

	void QuellenFuellen(LiveSchnappschuss s) {
		for (int q = 0; q < MaxQuellen; q++) {
			long n = quelleRahmen[q];
			if (n == 0) { continue; }
			QuellenZeile z = new QuellenZeile();
			z.Adresse = q;
			z.Rahmen = n;
			z.LetzterMs = quelleLetzter[q];
			s.Quellen.Add(z);
		}
	}

	List<PgnZeile> TopPgnBilden() {
		List<PgnZeile> l = new List<PgnZeile>();
		foreach (KeyValuePair<uint, PgnStand> kv in pgns) {
			PgnZeile z = new PgnZeile();
			z.Pgn = kv.Key;
			z.Rahmen = kv.Value.Rahmen;
			z.MittlererZyklusMs = kv.Value.Rahmen < 2 ? -1
				: (kv.Value.Letzter - kv.Value.Erster) / (kv.Value.Rahmen - 1);
			l.Add(z);
		}
		l.Sort(delegate(PgnZeile a, PgnZeile b) {
			// Sorted by frame count, highest first. Ties go by ascending PGN, so the order stays
			// stable from one snapshot to the next.
			int c = b.Rahmen.CompareTo(a.Rahmen);
			return c != 0 ? c : a.Pgn.CompareTo(b.Pgn);
		});
		if (l.Count > TopAnzahl) { l.RemoveRange(TopAnzahl, l.Count - TopAnzahl); }
		return l;
	}

	// Zählstand einer PGN: Rahmen und der Abstand des allerersten zum
	// allerletzten Rahmen, durch die Zwischenliegenden geteilt.
	sealed class PgnStand {
		public long Rahmen;
		public double Erster;
		public double Letzter;
	}
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

// Die Messdaten stehen hier, und nur hier.
//
// Aufnahme-Thread schreibt (Verbuche), der UI-Thread liest (Lies) --
// immer unter demselben Sperrobjekt, sonst liest die Anzeige eine nur
// halb geschriebene Zeile.
public sealed class Messdaten {
	public const int MaxKennungen = 4096;
	const int MaxZeilen = 2000;   // Anzeigepuffer; das Protokoll auf der Platte hat keine Grenze

	// Zählstände der laufenden Aufnahme.
	public long Rahmen;
	public long FdRahmen;
	public long Rtr;
	public long Fehlermeldungen;
	public long Ueberlaeufe;
	public long Unbekannt;
	public long Defekt;
	public int RxMax;
	public int TxMax;
	public DateTime Start;

	// Die gemeinsame Sperre aller Felder.
	public readonly object Sperre = new object();

	// Geräteinformation des Adapters.
	public string Firmware = null;
	public string Bootloader = null;
	public string Seriennummer = null;
	public string BusZustand = "–";
	public bool HatStart = false;

	// Aufnahmestand.
	public string TrcPfad = "";
	public long DateiBytes = 0;
	public long LetzteNummer = 0;
	public double LetzteMs = 0;

	// Optionaler Abnehmer der verbuchten Rekorde.
	public volatile Livedaten Live = null;
	long letzterRahmenMs = 0;
	long startMs = 0;   // Uhr-Zeitstempel des Aufnahmebeginns (Laufzeit),
	                    // getrennt von Start (Datum/Uhrzeit)
	static readonly System.Diagnostics.Stopwatch Uhr
		= System.Diagnostics.Stopwatch.StartNew();

	public readonly Dictionary<uint, Eintrag> Tabelle = new Dictionary<uint, Eintrag>();
	public long VerworfeneKennungen = 0;
	public long Version = 0;
	public readonly List<string> Zeilen = new List<string>();
	public long ZeilenGesamt = 0;

	StreamWriter protokoll = null;
	readonly List<string> ausstehend = new List<string>();
	readonly object schreibSperre = new object();
	public string ProtokollFehler = null;

	// Beim Schliessen (null) gehen die ausstehenden Zeilen noch in die alte
	// Datei; danach beginnt der Puffer leer.
	public StreamWriter Protokoll {
		get {
			lock (Sperre) { return protokoll; }
		}
		set {
			lock (schreibSperre) lock (Sperre) {
				// On closing, the lines still waiting are written to the old writer while the lock
				// is held, so no line ends up in the next file.
				if (value == null && protokoll != null) {
					Schreibe(protokoll, ausstehend.ToArray());
				}
				ausstehend.Clear();
				protokoll = value;
			}
		}
	}

	// Fester Schnappschuss der Zählfelder: kleiner Sperrbereich, die
	// Anzeige arbeitet auf dieser privaten Kopie.
	public struct Stand {
		public string Firmware;
		public string Bootloader;
		public string Seriennummer;
		public string BusZustand;
		public string TrcPfad;
		public string ProtokollFehler;
		public long Rahmen;
		public long Fehlermeldungen;
		public long Ueberlaeufe;
		public long DateiBytes;
		public long Version;
		public long ZeilenGesamt;
		public int RxMax;
		public int TxMax;
		public bool HatStart;
		public DateTime Start;
		// Sekunden seit dem letzten Datenrahmen (Uhr)
		public double SekundenOhneRahmen;
		public double LaufSekunden;
	}

	public Stand Lies() {
		lock (Sperre) {
			Stand s = new Stand();
			s.ProtokollFehler = ProtokollFehler;
			s.Firmware = Firmware;
			s.Bootloader = Bootloader;
			s.Seriennummer = Seriennummer;
			s.BusZustand = BusZustand;
			s.TrcPfad = TrcPfad;
			s.Rahmen = Rahmen;
			s.Fehlermeldungen = Fehlermeldungen;
			s.Ueberlaeufe = Ueberlaeufe;
			s.DateiBytes = DateiBytes;
			s.Version = Version;
			s.ZeilenGesamt = ZeilenGesamt;
			s.RxMax = RxMax;
			s.TxMax = TxMax;
			s.HatStart = HatStart;
			s.Start = Start;
			// Both times come from the same monotonic Stopwatch, so a change of the wall clock
			// does not affect them.
			s.SekundenOhneRahmen = (Uhr.ElapsedMilliseconds - letzterRahmenMs) / 1000.0;
			s.LaufSekunden = HatStart
				? (Uhr.ElapsedMilliseconds - startMs) / 1000.0 : 0;
			return s;
		}
	}

	public void Melde(string text) {
		string zeile = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + text;
		lock (Sperre) {
			Zeilen.Add(zeile);
			// Only the newest 2000 lines stay in memory. ZeilenGesamt still counts every line ever
			// reported.
			if (Zeilen.Count > MaxZeilen) { Zeilen.RemoveRange(0, Zeilen.Count - MaxZeilen); }
			ZeilenGesamt++;
			// Lines are only queued while a protocol file is open, so messages reported before
			// that never reach the file.
			if (protokoll != null) { ausstehend.Add(zeile); }
		}
		SchreibeAus();
	}

	// Schreibt die ausstehenden Zeilen ausserhalb der Sperre in die Datei;
	// nur ein Thread zugleich, und nie aus einem Aufruf unter der Sperre.
	void SchreibeAus() {
		// Melde is also called from within Verbuche while Sperre is held. In that case nothing is
		// written here, and the outer call to SchreibeAus after the lock is released writes it
		// out.
		while (!Monitor.IsEntered(Sperre)) {
			// If another thread is already writing, this one returns. That writer picks up the new
			// lines through the loop check below.
			if (!Monitor.TryEnter(schreibSperre)) { return; }
			try {
				StreamWriter datei;
				string[] zeilen;
				lock (Sperre) {
					datei = protokoll;
					zeilen = ausstehend.ToArray();
					ausstehend.Clear();
				}
				if (datei != null && zeilen.Length > 0) { Schreibe(datei, zeilen); }
			} finally {
				Monitor.Exit(schreibSperre);
			}
			// Zwischen dem Herausnehmen und dem Freigeben koennen neue Zeilen
			// dazugekommen sein, deren Schreiber die Sperre belegt fand.
			lock (Sperre) {
				if (ausstehend.Count == 0) { break; }
			}
		}
	}

	void Schreibe(StreamWriter p, string[] zeilen) {
		if (zeilen.Length == 0) { return; }
		try {
			foreach (string z in zeilen) { p.WriteLine(z); }
			p.Flush();
		} catch (IOException e) {
			MerkeProtokollFehler(e.Message);
		} catch (ObjectDisposedException e) {
			// Nur ein Fehler, wenn dieses Protokoll noch das aktuelle ist.
			if (ReferenceEquals(Protokoll, p)) { MerkeProtokollFehler(e.Message); }
		}
	}

	void MerkeProtokollFehler(string text) {
		// Der erste Fehler bleibt stehen.
		lock (Sperre) { ProtokollFehler = ProtokollFehler ?? text; }
	}

	// Laufzeit seit MarkiereLaeuft, vorher 0.
	public double LaufSekunden() {
		lock (Sperre) {
			return HatStart ? (Uhr.ElapsedMilliseconds - startMs) / 1000.0 : 0;
		}
	}

	public void SetzeFirmware(string firmware, string bootloader, string seriennummer) {
		lock (Sperre) {
			this.Firmware = firmware;
			this.Bootloader = bootloader;
			this.Seriennummer = seriennummer;
		}
	}

	// Setzt die Zähler für eine neue Aufnahme zurück.
	public void NeueAufnahme(string trcPfad) {
		lock (Sperre) {
			Rahmen = 0; FdRahmen = 0; Rtr = 0; Fehlermeldungen = 0;
			Ueberlaeufe = 0; Unbekannt = 0; Defekt = 0; RxMax = 0; TxMax = 0;
			BusZustand = "aktiv"; HatStart = false;
			DateiBytes = 0; LetzteNummer = 0; LetzteMs = 0;
			TrcPfad = trcPfad; ProtokollFehler = null;
			Tabelle.Clear(); VerworfeneKennungen = 0;
			Version++;
		}
	}

	// Markiert den Beginn der Aufnahme.
	public void MarkiereLaeuft(DateTime start) {
		lock (Sperre) {
			Start = start;
			HatStart = true;
			letzterRahmenMs = Uhr.ElapsedMilliseconds;
			startMs = letzterRahmenMs;
		}
	}

	public double SekundenOhneRahmen() {
		lock (Sperre) {
			// Before MarkiereLaeuft, letzterRahmenMs is 0, so this returns the time since the
			// Stopwatch started.
			return (Uhr.ElapsedMilliseconds - letzterRahmenMs) / 1000.0;
		}
	}

	// Verbucht ein Paket Rekorde und gibt es danach an den Live-Abnehmer weiter.
	public void Verbuche(List<Rekord> liste, TrcSchreiber trc) {
		lock (Sperre) {
			foreach (Rekord r in liste) { VerbucheEinen(r); }
			LetzteNummer = trc.Nummer;
			LetzteMs = trc.LetzteMs;
			Version++;
		}
		Livedaten live = Live;
		// Live is read once into a local, so a parallel reset to null cannot land between the
		// check and the call. The hand-off happens outside the lock.
		if (live != null) { live.Gib(liste); }
		SchreibeAus();
	}

	void VerbucheEinen(Rekord r) {
		switch (r.Art) {
			case RekordArt.Rahmen:
				Rahmen++; letzterRahmenMs = Uhr.ElapsedMilliseconds;
				TabelleFuehren(r);
				break;
			case RekordArt.FdRahmen: FdRahmen++; letzterRahmenMs = Uhr.ElapsedMilliseconds; break;
			case RekordArt.Rtr: Rtr++; letzterRahmenMs = Uhr.ElapsedMilliseconds; break;
			case RekordArt.Fehler:
				FehlerVerbuchen(r);
				break;
			case RekordArt.Status:
				StatusVerbuchen(r);
				break;
			case RekordArt.Ueberlauf:
				Ueberlaeufe++;
				Melde("WARNUNG: Überlauf im Adapter, Rahmen verloren");
				break;
			case RekordArt.Ignoriert: break;
			case RekordArt.Defekt: Defekt++; break;
			default: Unbekannt++; break;
		}
	}

	void FehlerVerbuchen(Rekord r) {
		Fehlermeldungen++;
		if (r.Tx > TxMax) {
			TxMax = r.Tx;
			Melde("WARNUNG: Sende-Fehlerzähler " + r.Tx
				+ " (im Nur-Hören-Modus erwartet: 0)");
		}
		if (r.Rx > RxMax) { RxMax = r.Rx; }
	}

	void StatusVerbuchen(Rekord r) {
		string busText = RekordZerleger.BusText(r.StatusByte);
		if (busText != BusZustand) {
			BusZustand = busText;
			Melde("Buszustand des Adapters: " + busText);
		}
	}

	void TabelleFuehren(Rekord r) {
		// Unlike Livezaehler, bit 31 marks extended identifiers here. Both tables still keep
		// standard and extended frames apart.
		uint schluessel = r.Kennung | (r.Erweitert ? 0x80000000u : 0);
		Eintrag e;
		if (!Tabelle.TryGetValue(schluessel, out e)) {
			if (Tabelle.Count >= MaxKennungen) {
				// The warning is only issued on the first dropped identifier. After that, dropped
				// identifiers are only counted.
				if (VerworfeneKennungen == 0) {
					Melde("WARNUNG: mehr als " + MaxKennungen
						+ " verschiedene Kennungen, weitere erscheinen nicht in der Liste"
						+ " (der Mitschnitt ist vollständig)");
				}
				VerworfeneKennungen++;
				return;
			}
			e = new Eintrag();
			e.Kennung = r.Kennung;
			e.Erweitert = r.Erweitert;
			Tabelle[schluessel] = e;
		} else {
			// Zyklus is only set from the second frame on. For the first frame it stays NaN.
			e.Zyklus = r.Ms - e.Ms;
		}
		e.Ms = r.Ms;
		e.Anzahl++;
		e.Laenge = r.Laenge;
		// The array is cleared before copying, so shorter frames leave no old bytes behind.
		Array.Clear(e.Daten, 0, 8);
		Buffer.BlockCopy(r.Daten, 0, e.Daten, 0, r.Laenge);
	}
}

// Eintrag der Kennungstabelle.
public sealed class Eintrag {
	public uint Kennung;
	public bool Erweitert;
	public long Anzahl;
	public double Ms;      // letzter Rahmen dieser Kennung
	// Zeit seit dem vorigen Rahmen DERSELBEN Kennung, in Millisekunden, aus der
	// Empfangszeit. NaN, solange es diesen vorigen Rahmen im Mitschnitt nicht gibt.
	public double Zyklus = double.NaN;
	public int Laenge;
	public byte[] Daten = new byte[8];

	public Eintrag Kopie() {
		Eintrag k = new Eintrag();
		k.Kennung = Kennung; k.Erweitert = Erweitert; k.Anzahl = Anzahl;
		k.Ms = Ms; k.Zyklus = Zyklus; k.Laenge = Laenge;
		Buffer.BlockCopy(Daten, 0, k.Daten, 0, 8);
		return k;
	}
}

// Der Mitschnitt, den ein Fenster sieht: die eigene DCI-Aufnahme oder die
// Aufnahme über ein fremdes Gerät. Alles, was die Bildschirmseite liest,
// geht über diese Mitte.
public abstract class Mitschnitt {
	public abstract string TrcPfad { get; }
	public abstract bool Laeuft { get; }
	public abstract bool NimmtAuf { get; }
	public abstract bool WarAufnahme { get; }
	public abstract Ausgang Ausgang { get; }
	public abstract Fehlerbild Bild { get; }
	public abstract void Starte();
	public abstract void Stoppe();
	public abstract bool Warte(int ms);

	public static Mitschnitt Neu(Messdaten z, string pfad, FremdGeraet geraet) {
		if (geraet == null) {
			return new DciMitschnitt(new Aufnahme(z, pfad));
		}
		return new FremdMitschnitt(new FremdAufnahme(z, pfad, geraet.ErzeugeQuelle()));
	}
}

sealed class DciMitschnitt : Mitschnitt {
	readonly Aufnahme aufnahme;

	public DciMitschnitt(Aufnahme aufnahme) {
		this.aufnahme = aufnahme;
	}

	public override string TrcPfad { get { return aufnahme.TrcPfad; } }
	public override bool Laeuft { get { return aufnahme.Laeuft; } }
	public override bool NimmtAuf { get { return aufnahme.NimmtAuf; } }
	public override bool WarAufnahme { get { return aufnahme.WarAufnahme; } }
	public override Ausgang Ausgang { get { return aufnahme.Ausgang; } }
	public override Fehlerbild Bild { get { return aufnahme.Bild; } }
	public override void Starte() { aufnahme.Starte(); }
	public override void Stoppe() { aufnahme.Stoppe(); }
	public override bool Warte(int ms) { return aufnahme.Warte(ms); }
}

sealed class FremdMitschnitt : Mitschnitt {
	readonly FremdAufnahme aufnahme;

	public FremdMitschnitt(FremdAufnahme aufnahme) {
		this.aufnahme = aufnahme;
	}

	public override string TrcPfad { get { return aufnahme.TrcPfad; } }
	public override bool Laeuft { get { return aufnahme.Laeuft; } }
	public override bool NimmtAuf { get { return aufnahme.NimmtAuf; } }
	public override bool WarAufnahme { get { return aufnahme.WarAufnahme; } }
	public override Ausgang Ausgang { get { return aufnahme.Ausgang; } }
	public override Fehlerbild Bild { get { return aufnahme.Bild; } }
	public override void Starte() { aufnahme.Starte(); }
	public override void Stoppe() { aufnahme.Stoppe(); }
	public override bool Warte(int ms) { return aufnahme.Warte(ms); }
}

// Ergebnis einer Auswertung, wie es das Programm anzeigt.
public sealed class AuswertungErgebnis {
	public bool Erfolg;
	public string Fehler;
	public string Bericht;
	public bool Hofdaten;
	public long Ungeprueft;
	public DateTime QuellZeitUtc;
	public long Rahmen;
	public string BerichtPfad;
	public string BerichtFehler;
	public Zeitverlauf Verlauf;
	public long QuellBytes = -1;
	public string MarkenHinweis = "";
}

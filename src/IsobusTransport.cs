/*
 * Reassembles ISOBUS multi-frame transfers from single CAN frames fed one by one to Verarbeite.
 * Control frames open or abort sessions in two dictionaries, one for TP and one for ETP, keyed by
 * source and destination. Data frames fill the matching session until it is complete, and then a
 * combined IsobusNachricht is returned. Other frames pass through as single-frame messages.
 * Payload is buffered only for PGNs that InhaltNoetig selects. Text reports collect in a capped
 * list, and OffeneSitzungen reports the sessions still unfinished at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security;

/// <summary>
/// BAM- (TP.CM 32) und RTS/CTS-Meldungen (TP.CM 16, ETP.CM 20)
/// zu vollständigen Nachrichten zusammensetzen. Abgebrochene Sitzungen
/// (TP.CM 255, ETP.CM 255) werden verworfen. Der Puffer wird nur für
/// benötigte Inhalte angelegt und ist auf MaxPuffer je Sitzung begrenzt.
/// </summary>
public sealed class IsobusTransport
{
	/// <summary>Obergrenze der Pufferung je TP-/ETP-Sitzung.</summary>
	public const int MaxPuffer = 4 * 1024 * 1024;

	/// <summary>
	/// When a dictionary reaches this count, Begrenze drops every session in it before the new one
	/// is added.
	/// </summary>
	private const int MaxSitzungen = 512;
	/// <summary>
	/// Only the first 50 reports are kept, while MeldungenGesamt keeps counting beyond that.
	/// </summary>
	private const int MaxMeldungen = 50;
	private const int TpPaketNutzlast = 7;
	private readonly Dictionary<int, Sitzung> tp = new Dictionary<int, Sitzung>();
	private readonly Dictionary<int, Sitzung> etp = new Dictionary<int, Sitzung>();
	private readonly List<string> meldungen = new List<string>();

	/// <summary>Gesamtzahl aller Transportmeldungen; die Meldungsliste selbst ist auf MaxMeldungen begrenzt.</summary>
	public long MeldungenGesamt;

	/// <summary>
	/// Returns a copy, so callers cannot change the internal list.
	/// </summary>
	public List<string> Meldungen { get { return new List<string>(meldungen); } }

	/// <summary>Der Transport-Adapter rekonstruiert die Nutzlast nur für Inhalt, den dieses Programm spaeter auswertet.</summary>
	public static bool InhaltNoetig(uint pgn)
	{
		return pgn == IsobusKern.PgnProzessdaten || pgn == IsobusKern.PgnVtZuEcu || pgn == IsobusKern.PgnEcuZuVt || IsobusDiagnose.IstDiagnose(pgn);
	}

	private sealed class Sitzung
	{
		public uint Pgn;
		public long Groesse;
		public int Pakete;
		public byte[] Puffer;
		public bool[] Gesehen;
		public int Anzahl;
		public long Empfangen;
		public long Offset;
		public double Start;
		public int Prio;
		public int Rahmen;
		public HashSet<long> Adressen;
	}

	/// <summary>
	/// Packs two 8-bit addresses into one key; / 256 and % 256 recover them. For example, source
	/// 0x80 and destination 0x26 give 128 * 256 + 38 = 32806.
	/// </summary>
	private static int Schluessel(int quelle, int ziel) { return quelle * 256 + ziel; }
	private static string Sa(int a) { return IsobusKern.Hex(a, 2); }
	private static string Zeit(double ms) { return (ms / 1000.0).ToString("F3", CultureInfo.InvariantCulture); }

	private void Melde(string text)
	{
		MeldungenGesamt++;
		if (meldungen.Count < MaxMeldungen)
			meldungen.Add(text);
	}

	/// <summary>Verarbeitet einen Rahmen mit Zeitangabe ms. Rückgabe ist null, solange ein Transport offen ist oder der Rahmen eine Transport-Steuermeldung ist.</summary>
	public IsobusNachricht Verarbeite(double ms, uint kennung, byte[] d)
	{
		IsobusNachricht n = new IsobusNachricht();
		n.Ms = ms;
		n.StartMs = ms;
		n.Daten = d;
		n.Laenge = d.Length;
		IsobusKern.Zerlege(kennung, out n.Prio, out n.Pgn, out n.Ziel, out n.Quelle);
		// Frames shorter than 8 bytes skip transport handling and pass through unchanged; this
		// also keeps the reads up to d[7] in bounds.
		if (d.Length >= 8)
		{
			if (n.Pgn == IsobusKern.PgnTpCm)
			{
				TpCm(n);
				return null;
			}
			if (n.Pgn == IsobusKern.PgnEtpCm)
			{
				EtpCm(n);
				return null;
			}
			if (n.Pgn == IsobusKern.PgnTpDt)
				return TpDt(n);
			if (n.Pgn == IsobusKern.PgnEtpDt)
				return EtpDt(n);
		}
		return n;
	}

	private static uint PgnAus(byte[] d)
	{
		// The transferred PGN is carried little-endian in bytes 5 to 7.
		return (uint)d[5] | ((uint)d[6] << 8) | ((uint)d[7] << 16);
	}

	private void Begrenze(Dictionary<int, Sitzung> t)
	{
		// Gegen Speicher-Aufblähung: zu viele parallele Sitzungen → Zurücksetzen.
		if (t.Count >= MaxSitzungen)
			t.Clear();
	}

	private void TpCm(IsobusNachricht n)
	{
		byte[] d = n.Daten;
		int steuer = d[0];
		if (steuer == 16 || steuer == 32)
		{
			Sitzung s = new Sitzung();
			s.Pgn = PgnAus(d);
			// Announced size, little-endian in bytes 1 and 2; byte 3 gives the packet count.
			s.Groesse = d[1] | (d[2] << 8);
			s.Pakete = d[3];
			s.Start = n.Ms;
			s.Prio = n.Prio;
			s.Rahmen = 1;
			if (InhaltNoetig(s.Pgn))
				s.Puffer = Fuelle(new byte[s.Pakete * TpPaketNutzlast]);
			// 256 flags cover every possible sequence byte.
			s.Gesehen = new bool[256];
			// Code 32 sessions are stored under destination 255, so only data frames addressed to
			// 255 match them in TpDt.
			int ziel = steuer == 32 ? 255 : n.Ziel;
			int schluessel = Schluessel(n.Quelle, ziel);
			Begrenze(tp);
			if (tp.ContainsKey(schluessel))
				Melde("TP von " + Sa(n.Quelle) + " an " + Sa(ziel) + " bei " + Zeit(n.Ms)
					+ "s neu begonnen, vorherige unvollständig");
			// A restart replaces the unfinished session under the same key after reporting it.
			tp[schluessel] = s;
		}
		else if (steuer == 255)
		{
			Abbruch(tp, n, "TP");
		}
	}

	private byte[] Fuelle(byte[] b)
	{
		for (int i = 0; i < b.Length; i++) b[i] = 255;
		return b;
	}

	private void Abbruch(Dictionary<int, Sitzung> t, IsobusNachricht n, string art)
	{
		// Zuerst Empfänger → Sender, dann Sender → Empfänger; unbekannte Sitzungen bleiben unbeachtet.
		int schluessel = Schluessel(n.Ziel, n.Quelle);
		int gegenrichtung = Schluessel(n.Quelle, n.Ziel);
		// Tries the reversed direction first, for an abort sent by the receiver, then the same
		// direction.
		int gefunden = t.ContainsKey(schluessel) ? schluessel : t.ContainsKey(gegenrichtung) ? gegenrichtung : -1;
		if (gefunden < 0)
			return;
		Melde(art + "-Abbruch bei " + Zeit(n.Ms) + "s (Sitzung " + Sa(gefunden / 256)
			+ "->" + Sa(gefunden % 256) + ", Grund " + n.Daten[1] + ")");
		t.Remove(gefunden);
	}

	private IsobusNachricht TpDt(IsobusNachricht n)
	{
		int schluessel = Schluessel(n.Quelle, n.Ziel);
		Sitzung s;
		if (!tp.TryGetValue(schluessel, out s))
			return null;
		int seq = n.Daten[0];
		// Rahmen counts every data frame, duplicates included, on top of the 1 for the control
		// frame.
		s.Rahmen++;
		// Anzahl counts distinct sequence numbers only. Numbers outside 1..Pakete also count but
		// are not copied, which is why completion is followed by the gap check below.
		if (!s.Gesehen[seq])
		{
			s.Gesehen[seq] = true;
			s.Anzahl++;
		}
		if (s.Puffer != null && seq >= 1 && seq <= s.Pakete)
			Array.Copy(n.Daten, 1, s.Puffer, (seq - 1) * TpPaketNutzlast, TpPaketNutzlast);
		if (s.Anzahl < s.Pakete)
			return null;
		tp.Remove(schluessel);
		List<int> fehlen = new List<int>();
		for (int i = 1; i <= s.Pakete; i++)
			if (!s.Gesehen[i])
				fehlen.Add(i);
		if (fehlen.Count > 0)
			Melde("TP " + Sa(n.Quelle) + "->" + Sa(n.Ziel) + " bei " + Zeit(n.Ms)
				+ "s: " + fehlen.Count + " Pakete fehlen");
		// Length is the announced size, capped at what the packets can carry. Size 20 with 3
		// packets gives 20; size 30 with 3 packets gives 21.
		long laengeIst = Math.Min(s.Groesse, (long)s.Pakete * TpPaketNutzlast);
		return Fertig(n, s, "TP", laengeIst);
	}

	private static readonly byte[] Leer = new byte[0];

	/// <summary>Baut die zusammengesetzte Nachricht; die Nutzlast wird nur im angegebenen Umfang aus dem Sitzungspuffer kopiert.</summary>
	private IsobusNachricht Fertig(IsobusNachricht n, Sitzung s, string art, long laenge)
	{
		IsobusNachricht r = new IsobusNachricht();
		r.Ms = n.Ms;
		r.StartMs = s.Start;
		r.Prio = s.Prio;
		r.Pgn = s.Pgn;
		r.Quelle = n.Quelle;
		r.Ziel = n.Ziel;
		r.Mehrteilig = art;
		r.Rahmen = s.Rahmen;
		r.Laenge = laenge;
		if (s.Puffer == null)
		{
			// Without a buffer, the shared empty array is used while Laenge still reports the full
			// size.
			r.Daten = Leer;
			return r;
		}
		// The copy is capped at the buffer length, so for ETP Daten can be shorter than Laenge
		// once MaxPuffer applies.
		int anzahl = (int)Math.Min(laenge, (long)s.Puffer.Length);
		byte[] puffer = new byte[anzahl];
		Array.Copy(s.Puffer, puffer, anzahl);
		r.Daten = puffer;
		return r;
	}

	private void EtpCm(IsobusNachricht n)
	{
		byte[] d = n.Daten;
		int steuer = d[0];
		int schluessel = Schluessel(n.Quelle, n.Ziel);
		if (steuer == 20)
		{
			Sitzung s = new Sitzung();
			s.Pgn = PgnAus(d);
			// Four bytes little-endian, cast through uint so sizes with the top bit set stay
			// positive in the long field.
			s.Groesse = (uint)(d[1] | (d[2] << 8) | (d[3] << 16) | (d[4] << 24));
			s.Start = n.Ms;
			s.Prio = n.Prio;
			s.Rahmen = 1;
			if (InhaltNoetig(s.Pgn))
				s.Puffer = new byte[Math.Min(s.Groesse, (long)MaxPuffer)];
			// Tracks the byte positions already written, so repeated packets are ignored.
			s.Adressen = new HashSet<long>();
			Begrenze(etp);
			if (etp.ContainsKey(schluessel))
				Melde("ETP von " + Sa(n.Quelle) + " an " + Sa(n.Ziel) + " bei " + Zeit(n.Ms)
					+ "s neu begonnen, vorherige unvollständig");
			etp[schluessel] = s;
		}
		else if (steuer == 22)
		{
			Sitzung s;
			if (etp.TryGetValue(schluessel, out s))
				s.Offset = d[2] | (d[3] << 8) | (d[4] << 16);
		}
		else if (steuer == 255)
		{
			Abbruch(etp, n, "ETP");
		}
	}

	private IsobusNachricht EtpDt(IsobusNachricht n)
	{
		int schluessel = Schluessel(n.Quelle, n.Ziel);
		Sitzung s;
		if (!etp.TryGetValue(schluessel, out s))
			return null;
		int seq = n.Daten[0];
		s.Rahmen++;
		// Byte position of the packet: with offset 255 and sequence 1, (255 + 0) * 7 = 1785.
		long adr = (s.Offset + (seq - 1)) * 7L;
		if (adr >= 0 && adr < s.Groesse && s.Adressen.Add(adr))
		{
			// The last packet may carry fewer than 7 bytes: with size 10 and position 7, only 3
			// bytes are used.
			long nutzBytes = Math.Min(7L, s.Groesse - adr);
			// Bytes beyond the capped buffer still add to Empfangen but are not stored.
			if (s.Puffer != null && adr + nutzBytes <= s.Puffer.Length)
				Array.Copy(n.Daten, 1, s.Puffer, (int)adr, (int)nutzBytes);
			s.Empfangen += nutzBytes;
		}
		// Repeated packets are counted only once in Empfangen.
		if (s.Empfangen < s.Groesse)
			return null;
		etp.Remove(schluessel);
		// Completion is reached when the received byte count equals the announced size.
		return Fertig(n, s, "ETP", s.Groesse);
	}

	/// <summary>Offene Sitzungen nach Mitschnittende melden.</summary>
	public List<string> OffeneSitzungen()
	{
		// TP progress is reported in packets and ETP progress in bytes, matching how each session
		// tracks completion.
		List<string> r = new List<string>();
		foreach (KeyValuePair<int, Sitzung> k in tp)
			r.Add("TP " + Sa(k.Key / 256) + "->" + Sa(k.Key % 256) + " (PGN "
				+ IsobusKern.Hex(k.Value.Pgn, 5) + ") unvollständig: " + k.Value.Anzahl
				+ " von " + k.Value.Pakete + " Paketen");
		foreach (KeyValuePair<int, Sitzung> k in etp)
			r.Add("ETP " + Sa(k.Key / 256) + "->" + Sa(k.Key % 256) + " (PGN "
				+ IsobusKern.Hex(k.Value.Pgn, 5) + ") unvollständig: " + k.Value.Empfangen
				+ " von " + k.Value.Groesse + " Bytes");
		return r;
	}
}

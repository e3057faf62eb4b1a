/*
 * Plain result types for one ISOBUS evaluation, holding counters, time ranges and lists but no
 * processing logic apart from two derived properties. IsobusSchnappschuss is the root object and
 * gathers lists of the other row types. IsobusVtStand and IsobusTcStand group the results for the
 * two sub-areas, and IsobusKernfrage sorts its hits into three separate lists. Every list field
 * starts as an empty list, so readers can iterate without null checks.
 */
using System;
using System.Collections.Generic;
using System.Security;

/// <summary>
/// Ergebnis- und Hilfstypen einer ISOBUS-Auswertung, bewusst frei von
/// UI-Verweisen.
/// </summary>
public sealed class IsobusTeilnehmer
{
	public int Adresse;
	/// <summary>
	/// A reference field with no initializer, so it is null until something assigns it.
	/// </summary>
	public IsobusName Name;
	public long Nachrichten;
	/// <summary>
	/// A separate count kept next to the Namen list.
	/// </summary>
	public int NamenVerschieden;
	public List<ulong> Namen = new List<ulong>();
}

public sealed class IsobusPgnZeile
{
	public uint Pgn;
	public int Quelle;
	public long Anzahl;
	public double ErsteMs;
	public double LetzteMs;
	public bool Proprietaer;
	public IsobusMenge<int> Ziele = new IsobusMenge<int>();
	public IsobusMenge<long> Laengen = new IsobusMenge<long>();
	public string Mehrteilig = "";
	public string Name = "";
	/// <summary>
	/// Messages per second over the observed span, with Anzahl - 1 intervals between the first and
	/// last message. For example, 11 messages from 0 ms to 2000 ms give 10 / 2.0 = 5 per second.
	/// </summary>
	public double Rate
	{
		// Fewer than two messages, or a span of zero or less, yields 0 rather than a division by
		// zero or a negative rate.
		get { return Anzahl >= 2 && LetzteMs > ErsteMs ? (Anzahl - 1) / ((LetzteMs - ErsteMs) / 1000.0) : 0; }
	}
}

public sealed class IsobusMaskenwechsel
{
	public double Ms;
	public int Arbeitsgruppe;
	public int Datenmaske;
	public int Softkeymaske;
}

public sealed class IsobusWartung
{
	public int Adresse;
	public int Version;
	public long Anzahl;
	public double ErsteMs;
	public double LetzteMs;
}

public sealed class IsobusVtFunktion
{
	public int Code;
	public long Anzahl;
	public string Richtung = "";
}

public sealed class IsobusVtEreignis
{
	public double Ms;
	public int Quelle;
	public int Ziel;
	public int Code;
	public string Richtung = "";
	public string Beschreibung = "";
}

public sealed class IsobusPoolAntwort
{
	public double Ms;
	public int Quelle;
	public int Ziel;
	public byte[] Daten;
}

public sealed class IsobusVtStand
{
	public long StatusAnzahl;
	public double StatusErsteMs;
	public double StatusLetzteMs;
	public List<int> StatusQuellen = new List<int>();
	/// <summary>
	/// A dictionary keyed by int, so each key holds at most one version value.
	/// </summary>
	public Dictionary<int, int> VtVersion = new Dictionary<int, int>();
	public List<IsobusMaskenwechsel> Maskenwechsel = new List<IsobusMaskenwechsel>();
	public List<IsobusWartung> Wartung = new List<IsobusWartung>();
	public long PoolsGesamt;
	public List<IsobusVtFunktion> Funktionen = new List<IsobusVtFunktion>();
	public List<IsobusPoolInfo> Pools = new List<IsobusPoolInfo>();
	public List<IsobusPoolAntwort> PoolAntworten = new List<IsobusPoolAntwort>();
	public long BedienungGesamt;
	public List<IsobusVtEreignis> Bedienung = new List<IsobusVtEreignis>();
	public long AnzeigeGesamt;
	public List<IsobusVtEreignis> Anzeige = new List<IsobusVtEreignis>();
}

public sealed class IsobusTcBefehl
{
	public int Quelle;
	public int Ziel;
	public int Unterbefehl;
	public long Anzahl;
}

public sealed class IsobusTcStand
{
	public long StatusAnzahl;
	public double StatusErsteMs;
	public double StatusLetzteMs;
	public List<int> StatusQuellen = new List<int>();
	/// <summary>
	/// Starts at -1 instead of the default 0, so it is distinguishable from a real zero value.
	/// </summary>
	public int LetzteStatusBits = -1;
	public List<IsobusTcStatus> Statuswechsel = new List<IsobusTcStatus>();
	public List<IsobusTcVersion> Versionen = new List<IsobusTcVersion>();
	public List<IsobusTcBefehl> Befehle = new List<IsobusTcBefehl>();
	public long DdopsGesamt;
	public List<IsobusDdopInfo> Ddops = new List<IsobusDdopInfo>();
	public long Telegramme;
	public long Werte;
}

/// <summary>Eine Wertänderung in der Prozessdaten-Zeitreihe.</summary>
public sealed class IsobusWertAenderung
{
	public double Ms;
	public int Wert;
}

public sealed class IsobusProzessGruppe
{
	public int Befehl;
	public int Quelle;
	public int Ziel;
	public int Element;
	public int Ddi;
	public long Anzahl;
	public int Min;
	public int Max;
	public int Erster;
	public int Letzter;
	public double ErsteMs;
	public double LetzteMs;
	/// <summary>
	/// Marked internal, unlike the surrounding fields, so only code in the same assembly can reach
	/// it.
	/// </summary>
	internal IsobusMenge<int> Werte = new IsobusMenge<int>();
	public int Verschiedene;
	public bool VerschiedeneMehr;
	public bool WerteZurueckgehalten;
	/// <summary>
	/// Recorded value changes for the group.
	/// </summary>
	public List<IsobusWertAenderung> Aenderungen = new List<IsobusWertAenderung>();
}

public sealed class IsobusTeilbreiten
{
	public int Quelle;
	public int Element;
	public bool Ist;
	public bool Verdichtet;
	public double LetzteMs;
	/// <summary>
	/// Starts as an empty array rather than null, so Length can be read without a null check.
	/// </summary>
	public int[] Werte = new int[0];
}

/// <summary>Treffer der Kernfrage: wo taucht ein fragliches Signal auf, und liegt es an den Soll- oder den Istmengen?</summary>
public sealed class IsobusTreffer
{
	public int Quelle;
	public int Ziel;
	public int Element;
	public int Ddi;
	public string DdiName = "";
	public int Befehl;
	public long Anzahl;
	public int Verschiedene;
	public string Nachricht = "";
}

public sealed class IsobusKernfrage
{
	public bool TabelleFehlt;
	public bool Teilbreitenzustaende;
	public bool Sollmenge;
	public bool Istmenge;
	public List<IsobusTreffer> TeilbreitenTreffer = new List<IsobusTreffer>();
	public List<IsobusTreffer> SollTreffer = new List<IsobusTreffer>();
	public List<IsobusTreffer> IstTreffer = new List<IsobusTreffer>();
}

public sealed class IsobusFahrzeug
{
	public bool Geschwindigkeit;
	public uint Pgn;
	public int Quelle;
	public long Anzahl;
	public long Ungueltig;
	public long Rueckwaerts;
	public double ErsteMs;
	public double LetzteMs;
	public bool HatBereich;
	public double Min;
	public double Max;
	public bool HatWeg;
	public long WegErst;
	public long WegLetzt;
}

public sealed class IsobusHofMerkmal
{
	public long Nachrichten;
	public long Rahmen;
	public bool Annahme;
	public string Merkmal = "";
	public string Pgn = "";
}

public sealed class IsobusSchnappschuss
{
	public long Rahmen;
	public long Rahmen11Bit;
	public long Mehrteilige;
	// Zeitlicher Erfassungsbereich ueber alle Nachrichtenrahmen.
	public double StartMs;
	public double EndeMs;
	public long PgnZeilenVerworfen;
	public long TransportmeldungenGesamt;
	public long ProzessGruppenVerworfen;
	public List<IsobusTeilnehmer> Teilnehmer = new List<IsobusTeilnehmer>();
	public List<int> AdressenOhneClaim = new List<int>();
	public List<IsobusPgnZeile> Pgn = new List<IsobusPgnZeile>();
	public List<string> Transportmeldungen = new List<string>();
	public List<string> OffeneUebertragungen = new List<string>();
	public IsobusVtStand Vt = new IsobusVtStand();
	public IsobusTcStand Tc = new IsobusTcStand();
	public List<IsobusProzessGruppe> Prozessdaten = new List<IsobusProzessGruppe>();
	/// <summary>
	/// Both fields have no initializer and stay null until they are assigned.
	/// </summary>
	public IsobusProzessdatum LetzteSollmenge;
	public IsobusProzessdatum LetzteIstmenge;
	public List<IsobusTeilbreiten> Teilbreiten = new List<IsobusTeilbreiten>();
	public IsobusKernfrage Kernfrage = new IsobusKernfrage();
	public List<IsobusFahrzeug> Fahrzeug = new List<IsobusFahrzeug>();
	public List<IsobusDiagnoseGeraet> Diagnose = new List<IsobusDiagnoseGeraet>();
	public long DiagnoseVerworfen;
	public List<IsobusHofMerkmal> Hofdaten = new List<IsobusHofMerkmal>();
	/// <summary>
	/// Computed on each read instead of being stored, so it tracks the current contents of
	/// Hofdaten; it is true once at least one entry exists.
	/// </summary>
	public bool HofdatenMoeglich { get { return Hofdaten.Count > 0; } }
}

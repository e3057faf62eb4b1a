/*
 * Converts task-controller process-data numbers into text, sorts DDIs into feature classes and
 * unpacks 8-byte process-data messages. Name lookups go through Aus over fixed arrays. DDI names
 * come from IsobusTabellen.DdiTabelle, and Klasse derives a bitmask from substrings of that name
 * and caches it in a lock-guarded dictionary. Zerlege, Status and Version each inspect the command
 * nibble of byte 0 and return null when the message is too short or not of their kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Prozessdaten-Routinen (ISO 11783-10): Benennung der Befehle, Unterbefehle,
/// Versionen und Elementtypen, Einordnung der DDIs in Teilbreitenzustand,
/// Sollmenge, Istmenge und mögliche Hofdaten sowie die Zerlegung eines
/// Prozessdaten-Telegramms.
/// </summary>
public static class IsobusProzess
{
	/// <summary>Prozessdaten-Befehl »Wert«.</summary>
	public const int WertBefehl = 3;

	/// <summary>Prozessdaten-Befehl »Wert setzen mit Quittung«.</summary>
	public const int WertSetzenBefehl = 10;

	// Merkmalklassen der DDIs (Bitmaske), abgeleitet aus dem Tabellennamen.
	private const int KlasseTeilbreite = 1;
	private const int KlasseSoll = 2;
	private const int KlasseIst = 4;
	private const int KlasseHofdaten = 8;

	/// <summary>
	/// Falls back to the index as decimal text for negative indexes, indexes past the end and null
	/// gaps; for example, BefehlName(11) gives "11".
	/// </summary>
	private static string Aus(string[] t, int i)
	{
		return (i >= 0 && i < t.Length && t[i] != null) ? t[i] : i.ToString(CultureInfo.InvariantCulture);
	}

	public static string BefehlName(int b) { return Aus(BefehlNamen, b); }
	public static string UnterbefehlName(int s) { return Aus(GeraeteUnterbefehle, s); }
	public static string VersionName(int v) { return Aus(Versionen, v); }
	public static string ElementtypName(int t) { return Aus(Elementtypen, t); }
	/// <summary>
	/// Masking with 3 keeps only the low two bits, so any input maps to one of the four texts.
	/// </summary>
	public static string ZustandText(int z) { return Zustandstexte[z & 3]; }

	/// <summary>Benennung einer DDI über die Teiltabelle; außerhalb davon der Hersteller-Bereich 57344..65534 oder eine Angabe als unbekannt.</summary>
	public static string DdiName(int ddi)
	{
		string tabellenName = IsobusTabellen.DdiTabelle(ddi);
		if (tabellenName != null)
			return tabellenName;
		// Reached only when the table has no name for the DDI.
		if (ddi >= 57344 && ddi <= 65534)
			return "herstellereigene DDI (Proprietary, Bereich 57344..65534)";
		return "unbekannte DDI (nicht in der Teiltabelle)";
	}

	/// <summary>
	/// Probes DDI 1 to tell whether a DDI table is available at all.
	/// </summary>
	public static bool TabelleVorhanden { get { return IsobusTabellen.DdiTabelle(1) != null; } }

	private static readonly string[] BefehlNamen =
	{
		"Technische Fähigkeiten",
		"Gerätebeschreibung",
		"Wert anfordern",
		"Wert",
		"Messintervall Zeit",
		"Messintervall Weg",
		"Messung Minimum-Schwelle",
		"Messung Maximum-Schwelle",
		"Messung Änderungsschwelle",
		"Peer-Control-Zuordnung",
		"Wert setzen mit Quittung",
		null, null,
		"Quittung (PDACK)",
		"TC-Status",
		"Client-Status",
	};

	private static readonly string[] GeraeteUnterbefehle =
	{
		"Strukturlabel anfragen", "Strukturlabel",
		"Lokalisierungslabel anfragen", "Lokalisierungslabel",
		"Pool-Übertragung anfragen", "Antwort Pool-Übertragung anfragen",
		"Pool-Übertragung", "Antwort Pool-Übertragung",
		"Pool aktivieren/deaktivieren", "Antwort aktivieren/deaktivieren",
		"Pool löschen", "Antwort Pool löschen",
		"Bezeichner ändern", "Antwort Bezeichner ändern",
	};

	private static readonly string[] Versionen =
	{
		"DIS", "FDIS.1", "1. Ausgabe", "2. Ausgabe (Entwurf)", "2. Ausgabe",
	};

	private static readonly string[] Elementtypen =
	{
		null, "Gerät", "Funktion", "Behälter (Bin)", "Teilbreite (Section)",
		"Einheit (Unit)", "Anschluss (Connector)", "Navigationsreferenz",
	};

	private static readonly string[] Zustandstexte = { "aus", "an", "Fehler", "n/v" };

	// Zwischenspeicher der Klassenprüfung: jede DDI wird genau einmal eingeordnet.
	private static readonly Dictionary<int, int> Klassen =
		new Dictionary<int, int>();

	private static bool Enthaelt(string n, string teil)
	{
		return n.IndexOf(teil, StringComparison.Ordinal) >= 0;
	}

	private static int Klasse(int ddi)
	{
		// All threads share the cache, so lookup and insert happen under one lock.
		lock (Klassen)
		{
				int klasse;
				if (Klassen.TryGetValue(ddi, out klasse))
					return klasse;
			// A DDI without a table name becomes the empty string and is cached with class 0.
			string e = IsobusTabellen.DdiTabelle(ddi) ?? "";
			klasse = 0;
			// The tests are independent, so one DDI can carry several class bits; for example, a
			// name starting with "Setpoint" that contains both "Application Rate" and "Total" gets
			// the Soll and Hofdaten bits.
			if (Enthaelt(e, "Work State") || Enthaelt(e, "Section Control State"))
				klasse |= KlasseTeilbreite;
			// Both the starts-with and the contains tests are ordinal, so they are case-sensitive.
			if (e.StartsWith("Setpoint", StringComparison.Ordinal)
				&& Enthaelt(e, "Application Rate"))
				klasse |= KlasseSoll;
			if (e.StartsWith("Actual", StringComparison.Ordinal)
				&& Enthaelt(e, "Application Rate"))
				klasse |= KlasseIst;
			if (Enthaelt(e, "Prescription") || Enthaelt(e, "Total")
				|| Enthaelt(e, "Yield") || Enthaelt(e, "Lifetime")
				|| Enthaelt(e, "Position") || Enthaelt(e, "Latitude")
				|| Enthaelt(e, "Longitude"))
				klasse |= KlasseHofdaten;
			Klassen[ddi] = klasse;
			return klasse;
		}
	}

	/// <summary>Teilbreitenzustand laut Tabellenname (Work State / Section Control State).</summary>
	public static bool IstTeilbreitenzustand(int ddi) { return (Klasse(ddi) & KlasseTeilbreite) != 0; }
	/// <summary>Sollmenge laut Tabellenname (Setpoint … Application Rate).</summary>
	public static bool IstSollmenge(int ddi) { return (Klasse(ddi) & KlasseSoll) != 0; }
	/// <summary>Istmenge laut Tabellenname (Actual … Application Rate).</summary>
	public static bool IstIstmenge(int ddi) { return (Klasse(ddi) & KlasseIst) != 0; }
	/// <summary>Mögliche Hofdaten laut Tabellenname (Vorgabe, Summen, Ertrag, Position).</summary>
	public static bool IstMoeglicheHofdaten(int ddi) { return (Klasse(ddi) & KlasseHofdaten) != 0; }

	/// <summary>Zerlegung eines Teilbreitenzustand-Wertes in seine Zustände (2 Bit je Element).</summary>
	public static int[] Zustaende(int wert, int anzahl)
	{
		uint u = (uint)wert;
		int[] r = new int[anzahl];
		for (int i = 0; i < anzahl; i++)
			r[i] = (int)((u >> (2 * i)) & 3);
		return r;
	}

	/// <summary>Verdichtete Blöcke: 161–176 (Ist) und 290–305. Gibt den Blockindex zurück, sonst -1.</summary>
	public static int VerdichtetBlock(int ddi, out bool ist)
	{
		// Only the 161–176 block sets ist; for 290–305 the index is returned with ist false, e.g.
		// 295 gives 5.
		ist = ddi >= 161 && ddi <= 176;
		if (ist)
			return ddi - 161;
		if (ddi >= 290 && ddi <= 305)
			return ddi - 290;
		return -1;
	}

	public static IsobusProzessdatum Zerlege(IsobusNachricht n)
	{
		byte[] d = n.Daten;
		if (d.Length < 8)
			return null;
		// The low nibble of byte 0 is the command; 0, 1, 14 and 15 are rejected here, and Status
		// reads 14 while Version reads 0.
		int befehl = d[0] & 15;
		if (befehl == 0 || befehl == 1 || befehl == 14 || befehl == 15)
			return null;
		// Element combines the high nibble of byte 0 with byte 1 into 12 bits: bytes 0x53 and 0x02
		// give command 3 and element 0x25 = 37. DDI is bytes 2–3 and the value is bytes 4–7, both
		// little-endian. Byte 7 reaches the sign bit, so the value can be negative.
		return new IsobusProzessdatum
		{
			Ms = n.Ms,
			Quelle = n.Quelle,
			Ziel = n.Ziel,
			Befehl = befehl,
			Element = (d[0] >> 4) | (d[1] << 4),
			Ddi = d[2] | (d[3] << 8),
			Wert = d[4] | (d[5] << 8) | (d[6] << 16) | (d[7] << 24),
		};
	}

	public static IsobusTcStatus Status(IsobusNachricht n)
	{
		byte[] d = n.Daten;
		// Only command 14 is taken as a status message; bytes 1–3 and 7 are not read.
		if (d.Length < 8 || (d[0] & 15) != 14)
			return null;
		return new IsobusTcStatus
		{
			Ms = n.Ms,
			Quelle = n.Quelle,
			Bits = d[4],
			BefehlQuelle = d[5],
			Befehl = d[6],
		};
	}

	public static IsobusTcVersion Version(IsobusNachricht n)
	{
		byte[] d = n.Daten;
		// Accepted only for command 0 with a high nibble of 1, i.e. a first byte of 0x10.
		if (d.Length < 8 || (d[0] & 15) != 0 || (d[0] >> 4) != 1)
			return null;
		return new IsobusTcVersion
		{
			Ms = n.Ms,
			Quelle = n.Quelle,
			Ziel = n.Ziel,
			Version = d[1],
			BootzeitS = d[2],
			Optionen = d[3] | (d[4] << 8),
			Booms = d[5],
			Teilbreiten = d[6],
			Kanaele = d[7],
		};
	}
}

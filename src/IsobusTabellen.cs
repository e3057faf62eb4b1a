/*
 * Loads semicolon-separated lookup tables from embedded assembly resources into static
 * dictionaries on the first lookup. A lock ensures the tables are read only once. Each lookup
 * turns its numbers into invariant-culture keys, and composite keys join the parts with "/". A
 * missing entry falls back to Unbekannt, except for the manufacturer text and DdiTabelle, which
 * returns null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

/// <summary>
/// Teiltabellen der Auswertebasis, bei Bedarf einmalig aus den
/// eingebetteten Ressourcen eingelesen.
/// </summary>
public static class IsobusTabellen
{
	private const string RessourcePraefix = "Isobus-";

	public const string Unbekannt = "unbekannt";

	/// <summary>
	/// The hersteller table doubles as the loaded marker: it stays null until Laden has filled
	/// every other table.
	/// </summary>
	private static Dictionary<string, string> hersteller, funktionen, industrie, klassen, klassenfunktionen;
	private static Dictionary<int, string> ddi;

	/// <summary>Liest eine eingebettete Ressource mit Zeilen »Schlüssel;Name«; eine fehlende oder nicht einlesbare Ressource ergibt eine leere Tabelle.</summary>
	public static Dictionary<string, string> LadeRessource(string name)
	{
		// Later lines with the same key overwrite earlier ones.
		Dictionary<string, string> t = new Dictionary<string, string>();
		try
		{
			using (Stream s = System.Reflection.Assembly.GetExecutingAssembly()
				.GetManifestResourceStream(RessourcePraefix + name))
			{
				if (s == null)
					return t;
				using (StreamReader r = new StreamReader(s, Encoding.UTF8))
				{
					string z;
					while ((z = r.ReadLine()) != null)
					{
						int i = z.IndexOf(';');
						// Splits at the first semicolon only, so the name may contain further
						// semicolons. A line with no semicolon or with an empty key (i of -1 or 0)
						// is skipped.
						if (i > 0)
							t[z.Substring(0, i)] = z.Substring(i + 1);
					}
				}
			}
		}
		catch (Exception)
		{
			// Any read error discards the entries read so far, so a partly read resource also ends
			// up as an empty table.
			t.Clear();
		}
		return t;
	}

	private static void Laden()
	{
		lock (Sperre)
		{
			// The check runs inside the lock, so concurrent first callers wait and the tables are
			// loaded only once.
			if (hersteller != null)
				return;
			funktionen = LadeRessource("funktionen.txt");
			industrie = LadeRessource("industrie.txt");
			klassen = LadeRessource("klassen.txt");
			klassenfunktionen = LadeRessource("klassenfunktionen.txt");
			Dictionary<int, string> d = new Dictionary<int, string>();
			foreach (KeyValuePair<string, string> p in LadeRessource("ddi.txt"))
			{
				int n;
				// DDI keys that do not parse as integers are dropped.
				if (int.TryParse(p.Key, NumberStyles.Integer,
					CultureInfo.InvariantCulture, out n))
					d[n] = p.Value;
			}
			ddi = d;
			hersteller = LadeRessource("hersteller.txt"); // zuletzt: markiert das vollständige Laden
		}
	}

	private static string Nummer(int n) { return n.ToString(CultureInfo.InvariantCulture); }

	private static string Suche(Dictionary<string, string> t, string schluessel)
	{
			string Nutzname;
			return t.TryGetValue(schluessel, out Nutzname) ? Nutzname : null;
	}

	public static string Hersteller(int nummer)
	{
		Laden();
		// Uses its own fallback text instead of Unbekannt.
		return Suche(hersteller, Nummer(nummer)) ?? "unbekannt (nicht in Tabelle)";
	}

	public static string Industriegruppe(int gruppe)
	{
		Laden();
		return Suche(industrie, Nummer(gruppe)) ?? Unbekannt;
	}

	public static string Geraeteklasse(int gruppe, int klasse)
	{
		Laden();
		return Suche(klassen, Nummer(gruppe) + "/" + Nummer(klasse)) ?? Unbekannt;
	}

	public static string Funktion(int funktion, int gruppe, int klasse)
	{
		Laden();
		// Function numbers below 128 are looked up by number alone in the general table.
		if (funktion < 128)
			return Suche(funktionen, Nummer(funktion)) ?? Unbekannt;
		string prefix = Nummer(gruppe) + "/";
		// Larger numbers are looked up as group/class/function, then with class 0 of the same
		// group. For example, function 130, group 2, class 5 tries "2/5/130", then "2/0/130", then
		// Unbekannt.
		return Suche(klassenfunktionen, prefix + Nummer(klasse) + "/" + Nummer(funktion))
			?? Suche(klassenfunktionen, prefix + "0/" + Nummer(funktion))
			?? Unbekannt;
	}

	/// <summary>Name einer DDI; null, wenn die Teiltabelle sie nicht enthält.</summary>
	public static string DdiTabelle(int nummer)
	{
		Laden();
		string Nutzname;
		// Returns null instead of Unbekannt so callers can tell that an entry is absent.
		return ddi.TryGetValue(nummer, out Nutzname) ? Nutzname : null;
	}

	/// <summary>Anzahl der eingelesenen Tabellenzeilen (ohne Industriegruppen).</summary>
	public static int AnzahlEintraege()
	{
		Laden();
		// Keys that appear in more than one table are counted once per table.
		return hersteller.Count + funktionen.Count + klassen.Count + klassenfunktionen.Count + ddi.Count;
	}

	private static readonly object Sperre = new object();
}

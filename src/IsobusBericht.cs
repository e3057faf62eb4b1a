/*
 * Builds a Markdown report as one string from an already evaluated IsobusSchnappschuss; nothing
 * here reads the recording or does any decoding itself. Erzeuge is the only public entry point. It
 * writes a title and then calls the section writers in a fixed order, each appending to the same
 * StringBuilder. The section writers turn snapshot lists into rows of string arrays and hand them
 * to Tabelle, which writes a pipe table or "_keine_" when there are no rows. The shared helpers
 * keep numbers culture-invariant and times relative to the snapshot's start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

// Textbericht (Markdown) über den ISOBUS-Mitschnitt. Enthält nur das, was die Aufnahme hergibt; Unbelegtes ist als
// „Annahme, zu prüfen“ markiert.
public static class IsobusBericht
{
  /// <summary>
  /// Used as the header of the last column in AenderungsTabelle, so every change table states that
  /// its decoded bit-pair states are unconfirmed.
  /// </summary>
  private const string ZustandsAnnahme = "Zustände je Bitpaar (Annahme, zu prüfen: 00 aus, 01 an, 10 Fehler, 11 n/v)";

  /// <summary>
  /// Every number goes through this culture so decimals always use '.' and the report reads the
  /// same on any system locale.
  /// </summary>
  private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

  // ===== Fehlermeldungen der Geräte (DM1 = aktive, DM2 = frühere Fehler) =======================================
  private static void Fehlermeldungen(StringBuilder sb, IsobusSchnappschuss s)
  {
    // Always writes the heading. With an empty Diagnose list it writes one sentence and returns,
    // so the explanation and footnote appear only when there is at least one device block.
    Zeile(sb, "## Fehlermeldungen der Geräte");
    Zeile(sb, "");
    if (s.Diagnose.Count == 0)
    {
      Zeile(sb, "Keine Fehlermeldungen (DM1/DM2) im Mitschnitt.");
      Zeile(sb, "");
      return;
    }
    Zeile(sb, "misaZa gibt hier wieder, was die Geräte in DM1 (aktive Fehler) und DM2 (frühere Fehler) von sich aus gemeldet haben. Es bewertet nicht, ob die Maschine in Ordnung ist, und fragt nichts an. Die SPN steht nur als Nummer da; was sie bedeutet, legt der Hersteller des Geräts fest.");
    Zeile(sb, "");
    // One subsection per entry, in the order the snapshot holds them; this method does no sorting.
    foreach (IsobusDiagnoseGeraet g in s.Diagnose) DiagnoseGeraet(sb, s, g);
    // DiagnoseVerworfen counts messages from devices beyond the snapshot's cap, so the reader
    // knows the list is not complete.
    if (s.DiagnoseVerworfen > 0)
    {
      Zeile(sb, "Hinweis: " + s.DiagnoseVerworfen + " Meldungen weiterer Geräte jenseits der Obergrenze sind nicht aufgeführt.");
      Zeile(sb, "");
    }
    Zeile(sb, "FMI 0 bis 19 und 31 nach AgIsoStack++, FMI 20 und 21 sowie die Lampenwerte 2 und 3 sind **Annahme, zu prüfen**; die Norm SAE J1939-73 ist nicht frei zugänglich und wurde nicht gelesen.");
    Zeile(sb, "");
  }

  /// <summary>
  /// Takes the first participant whose claimed address equals the source address. If none matches,
  /// the label says that no Address Claim was seen, so the section still works for senders that
  /// never claimed.
  /// </summary>
  private static string DiagnoseGeraetName(IsobusSchnappschuss s, int quelle)
  {
    foreach (IsobusTeilnehmer t in s.Teilnehmer)
      if (t.Adresse == quelle)
        return "SA " + Sa(quelle) + " – " + t.Name.HerstellerText + ", " + t.Name.FunktionText;
    return "SA " + Sa(quelle) + " (ohne Address Claim in der Aufnahme)";
  }

  private static void DiagnoseGeraet(StringBuilder sb, IsobusSchnappschuss s, IsobusDiagnoseGeraet g)
  {
    // Dm equal to 1 is labelled active faults; any other value is labelled DM2 previous faults.
    Zeile(sb, "### " + DiagnoseGeraetName(s, g.Quelle) + " – " + (g.Dm == 1 ? "DM1 aktive Fehler" : "DM2 frühere Fehler"));
    Zeile(sb, "");
    // Times go through T, so they are seconds since the recording began. For example, with StartMs
    // 1000 and ErsteMs 3500 the text reads 2.500 s.
    Zeile(sb, g.Meldungen + " Meldungen von " + T(s, g.ErsteMs) + " s bis " + T(s, g.LetzteMs) + " s, davon " + g.KeinFehler + " ohne Fehlercode („kein Fehler“).");
    // HatLampen false means both lamp bytes were 0xFF, as the fallback text says, so no lamp
    // states are decoded.
    Zeile(sb, g.HatLampen ? "Lampen laut letzter Meldung: " + IsobusDiagnose.LampenText(g.Lampen, g.Blinken) + "." : "Lampen: keine Angabe (beide Lampenbytes 0xFF).");
    if (g.ZuKurz > 0)
      Zeile(sb, "⚠ " + g.ZuKurz + " Meldungen zu kurz zum Auswerten (weniger als 6 Byte).");
    if (g.MitRest > 0)
      Zeile(sb, "⚠ " + g.MitRest + " Meldungen mit Bytes hinter den Fehlercodes, die nicht gedeutet werden.");
    Zeile(sb, "");
    List<string[]> zeilen = new List<string[]>();
    // Builds one row per fault code. If the SPN uses the old representation (Umwandlung), the raw
    // value is printed as 8-digit hex in place of a number. A counter equal to
    // IsobusDiagnose.ZaehlerNichtVerfuegbar is printed as "nicht verfügbar" instead of the raw
    // value.
    foreach (IsobusDiagnoseCode c in g.Codes)
      zeilen.Add(new[] {
        c.Umwandlung ? "SPN-Darstellung alt, nicht entschlüsselt (" + Hex(c.Roh, 8) + ")" : c.Spn.ToString(Inv),
        c.Fmi + " – " + IsobusDiagnose.FmiText(c.Fmi),
        c.Zaehler == IsobusDiagnose.ZaehlerNichtVerfuegbar ? "nicht verfügbar" : c.Zaehler.ToString(Inv),
        T(s, c.ErsteMs), T(s, c.LetzteMs), c.Anzahl.ToString(Inv) });
    // The check here stops Tabelle from printing "_keine_", so an empty code list gets its own
    // clearer sentence.
    if (zeilen.Count == 0)
    {
      Zeile(sb, "Keine Fehlercodes gemeldet.");
      Zeile(sb, "");
    }
    else
      Tabelle(sb, new[] { "SPN", "FMI", "Zähler (zuletzt)", "erste [s]", "letzte [s]", "Meldungen" }, zeilen);
    if (g.CodesVerworfen > 0)
    {
      Zeile(sb, "Hinweis: " + g.CodesVerworfen + " Meldungen weiterer Fehlercodes jenseits der Obergrenze sind nicht aufgeführt.");
      Zeile(sb, "");
    }
  }

  // ===== Virtual Terminal ======================================================================================
  private static void Terminal(StringBuilder sb, IsobusSchnappschuss s)
  {
    // The VT section has two parts. The status-based part (rate, versions, mask changes) appears
    // only if status messages exist. The three sub-sections called at the end run in every case.
    IsobusVtStand v = s.Vt;
    Zeile(sb, "## Virtual Terminal");
    Zeile(sb, "");
    if (v.StatusAnzahl > 0)
    {
      // Source addresses are sorted on a copy, so the snapshot's own list stays in its original
      // order.
      Zeile(sb, "VT-Status von SA " + SaListeSortiert(v.StatusQuellen) + ": " + v.StatusAnzahl + " Nachrichten, " + Rate(v.StatusAnzahl, v.StatusErsteMs, v.StatusLetzteMs) + "/s.");
      // Dictionary order is not defined, so the entries are sorted by address first to keep the
      // report the same from run to run.
      foreach (KeyValuePair<int, int> z in SortiertNachSa(v.VtVersion))
        Zeile(sb, "- VT SA " + Sa(z.Key) + " meldet VT-Version " + z.Value + " (Antwort auf Get Memory).");
      Zeile(sb, "");
      Zeile(sb, "Wechsel des aktiven Working Sets / der Datenmaske laut VT-Status:");
      Zeile(sb, "");
      List<string[]> m = new List<string[]>();
      // One row per recorded change of active Working Set or mask. The Working Set address is
      // shown as a source address.
      foreach (IsobusMaskenwechsel w in v.Maskenwechsel)
        m.Add(new[] { T(s, w.Ms), Sa(w.Arbeitsgruppe), w.Datenmaske.ToString(Inv), w.Softkeymaske.ToString(Inv) });
      Tabelle(sb, new[] { "Zeit [s]", "aktives WS (SA)", "Datenmaske", "Softkey-Maske" }, m);
    }
    else
    {
      Zeile(sb, "Keine VT-Statusnachricht in der Aufnahme: Entweder ist kein Virtual Terminal am Bus oder es lief nicht.");
      Zeile(sb, "");
    }
    VtWartungUndFunktionen(sb, s);
    PoolAbschnitt(sb, s);
    EreignisAbschnitt(sb, s);
  }

  /// <summary>
  /// Copies the list before sorting so the snapshot's list is left untouched, then formats it with
  /// SaListe as comma-separated two-digit hex addresses.
  /// </summary>
  private static string SaListeSortiert(List<int> l)
  {
    List<int> k = new List<int>(l);
    k.Sort();
    return SaListe(k);
  }

  /// <summary>
  /// Turns the dictionary into a list sorted by key in ascending order. Duplicate keys cannot occur
  /// because the input is a dictionary.
  /// </summary>
  private static List<KeyValuePair<int, int>> SortiertNachSa(Dictionary<int, int> d)
  {
    List<KeyValuePair<int, int>> k = new List<KeyValuePair<int, int>>(d);
    k.Sort(delegate(KeyValuePair<int, int> a, KeyValuePair<int, int> b) { return a.Key.CompareTo(b.Key); });
    return k;
  }

  private static void VtWartungUndFunktionen(StringBuilder sb, IsobusSchnappschuss s)
  {
    IsobusVtStand v = s.Vt;
    // Maintenance messages are listed per Working Set address. With none, one sentence says no
    // device registered with the VT.
    if (v.Wartung.Count > 0)
    {
      List<string[]> z = new List<string[]>();
      foreach (IsobusWartung w in v.Wartung)
        z.Add(new[] { Sa(w.Adresse), w.Anzahl.ToString(Inv), w.Version.ToString(Inv), T(s, w.ErsteMs), T(s, w.LetzteMs) });
      Zeile(sb, "Working Sets mit Wartungsnachricht (melden sich am VT an):");
      Zeile(sb, "");
      Tabelle(sb, new[] { "SA", "Anzahl", "gemeldete VT-Version", "erste [s]", "letzte [s]" }, z);
    }
    else
    {
      Zeile(sb, "Keine Working-Set-Wartungsnachricht: kein Gerät hat sich am VT angemeldet.");
      Zeile(sb, "");
    }
    // The function-code table is left out entirely when it would be empty, with no "_keine_"
    // placeholder.
    if (v.Funktionen.Count == 0)
      return;
    List<string[]> f = new List<string[]>();
    foreach (IsobusVtFunktion vf in v.Funktionen)
      f.Add(new[] { vf.Richtung, Hex(vf.Code, 2), IsobusDekoder.VtFunktionName(vf.Code), vf.Anzahl.ToString(Inv) });
    Zeile(sb, "VT-Nachrichten nach Funktionscode:");
    Zeile(sb, "");
    Tabelle(sb, new[] { "Richtung", "Code", "Funktion", "Anzahl" }, f);
  }

  private static void PoolAbschnitt(StringBuilder sb, IsobusSchnappschuss s)
  {
    IsobusVtStand v = s.Vt;
    Zeile(sb, "### Object Pool");
    Zeile(sb, "");
    // With no pool, the text points back to the function-code table printed just before by
    // VtWartungUndFunktionen. That reference only holds because of the call order in Terminal.
    if (v.Pools.Count == 0)
    {
      Zeile(sb, "In der Aufnahme wurde **kein Object Pool übertragen**. Mögliche Gründe: Aufnahme begann nach der Anmeldung, oder der Pool liegt als gespeicherte Version im VT (Load-Version-Befehle 0xD1/0xD5 siehe Tabelle oben).");
      Zeile(sb, "");
      return;
    }
    // Pools are numbered from 1. The same counter is reset and reused below, so "Pool n" in the
    // summary and in the per-type headings refer to the same pool.
    int n = 0;
    foreach (IsobusPoolInfo p in v.Pools)
    {
      n++;
      // Gekappt marks a pool cut off at the reader's size limit. A non-empty Fehler string is
      // appended after a warning sign.
      Zeile(sb, "**Pool " + n + "**: von SA " + Sa(p.Quelle) + " an VT SA " + Sa(p.Ziel) + ", " + p.Bytes + " Bytes, " + T(s, p.StartMs) + "–" + T(s, p.EndeMs) + " s, " + (p.Abgeschlossen ? "mit" : "ohne") + " „Ende Object Pool“. " + p.Objekte + " Objekte gelesen." + (p.Gekappt ? " Nur die ersten 4 MB wurden gelesen." : "") + (p.Fehler.Length > 0 ? " ⚠ " + p.Fehler : ""));
    }
    Zeile(sb, "");
    if (v.PoolAntworten.Count > 0)
    {
      // VT answers are printed as raw bytes. The first byte is described as error bits but is not
      // decoded here.
      Zeile(sb, "Antworten des VT auf „Ende Object Pool“ (Byte 1: Fehlerbits, 0 = ohne Fehler; Rohdaten):");
      foreach (IsobusPoolAntwort a in v.PoolAntworten)
        Zeile(sb, "- " + T(s, a.Ms) + " s VT " + Sa(a.Quelle) + " → " + Sa(a.Ziel) + ": `" + Roh(a.Daten) + "`");
      Zeile(sb, "");
    }
    n = 0;
    foreach (IsobusPoolInfo pool in v.Pools)
    {
      n++;
      Zeile(sb, "#### Pool " + n + ": Objekte nach Typ");
      Zeile(sb, "");
      List<string[]> z = new List<string[]>();
      foreach (KeyValuePair<string, int> kv in pool.Typen)
        z.Add(new[] { kv.Key, kv.Value.ToString(Inv) });
      Tabelle(sb, new[] { "Typ", "Anzahl" }, z);
      // A negative AktiveMaske means no Working Set object was read, so the mask and language line
      // is skipped. An empty language string is shown as a dash.
      if (pool.AktiveMaske >= 0)
      {
        Zeile(sb, "Working Set: aktive Maske " + pool.AktiveMaske + ", Sprachen " + (pool.Sprachen.Length > 0 ? pool.Sprachen : "–") + ".");
        Zeile(sb, "");
      }
    }
    // The footnote is printed after all pools and states that pool texts are left out on purpose.
    Zeile(sb, "Texte und Beschriftungen aus dem Pool werden nicht ausgegeben (sie können Namen von Schlägen oder Aufträgen enthalten). Die Layouts der Objekttypen 38 und 40 und die Rohdatenlänge von Bildern (Typ 20) sind **Annahme, zu prüfen**.");
    Zeile(sb, "");
  }

  /// <summary>
  /// Formats each byte as two lowercase hex digits separated by single spaces, for example {0x0A,
  /// 0xFF} gives "0a ff". An empty array gives an empty string.
  /// </summary>
  private static string Roh(byte[] d)
  {
    StringBuilder b = new StringBuilder();
    for (int i = 0; i < d.Length; i++)
    {
      if (i > 0)
        b.Append(' ');
      b.Append(IsobusKern.Hex(d[i], 2).ToLowerInvariant());
    }
    return b.ToString();
  }

  private static void EreignisAbschnitt(StringBuilder sb, IsobusSchnappschuss s)
  {
    IsobusVtStand v = s.Vt;
    Zeile(sb, "### Bedienereignisse und Anzeigeänderungen im Zeitverlauf");
    Zeile(sb, "");
    // The totals count every event, while Bedienung and Anzeige hold only the first part that was
    // kept. The section is empty only when both totals are zero.
    if (v.BedienungGesamt + v.AnzeigeGesamt == 0)
    {
      Zeile(sb, "_keine_");
      Zeile(sb, "");
      return;
    }
    // The kept list counts can be lower than the totals because the snapshot caps them; both
    // numbers are shown so the gap is visible.
    Zeile(sb, "Gesamt " + (v.BedienungGesamt + v.AnzeigeGesamt) + " Ereignisse (" + v.BedienungGesamt + " Bedienung vom VT, " + v.AnzeigeGesamt + " Anzeigebefehle vom Gerät). Hier stehen die ersten " + v.Bedienung.Count + " bzw. " + v.Anzeige.Count + "; Textinhalte sind nicht ausgegeben.");
    Zeile(sb, "");
    Zeile(sb, "Bedienung:");
    Zeile(sb, "");
    Tabelle(sb, new[] { "Zeit [s]", "Richtung", "von", "an", "Ereignis" }, EreignisZeilen(s, v.Bedienung));
    Zeile(sb, "Anzeigebefehle des Geräts:");
    Zeile(sb, "");
    Tabelle(sb, new[] { "Zeit [s]", "Richtung", "von", "an", "Befehl" }, EreignisZeilen(s, v.Anzeige));
  }

  /// <summary>
  /// Shared by both event tables. Each row holds time, direction, the two addresses and the
  /// description, which already comes without text contents.
  /// </summary>
  private static List<string[]> EreignisZeilen(IsobusSchnappschuss s, List<IsobusVtEreignis> liste)
  {
    List<string[]> z = new List<string[]>();
    foreach (IsobusVtEreignis e in liste)
      z.Add(new[] { T(s, e.Ms), e.Richtung, Sa(e.Quelle), Sa(e.Ziel), e.Beschreibung });
    return z;
  }

  // ===== Fahrzeugdaten ==========================================================================================
  private static void Fahrzeug(StringBuilder sb, IsobusSchnappschuss s)
  {
    Zeile(sb, "## Fahrzeugdaten");
    Zeile(sb, "");
    if (s.Fahrzeug.Count == 0)
    {
      Zeile(sb, "Keine Geschwindigkeits-, Zapfwellen- oder Hubwerksnachrichten gefunden.");
      Zeile(sb, "");
      return;
    }
    List<string[]> z = new List<string[]>();
    foreach (IsobusFahrzeug f in s.Fahrzeug)
    {
      string bereich = "–", weg = "", hinweis = "";
      // Speed PGNs get a range with two decimals in km/h, a distance from the first and last
      // distance values, and counts of invalid and reverse values. Other PGNs get only a
      // one-decimal range.
      if (f.Geschwindigkeit)
      {
        if (f.HatBereich)
          bereich = Zahl(f.Min, "F2") + ".." + Zahl(f.Max, "F2") + " km/h";
        // The distance is the difference of the counters multiplied by 0.001 and labelled in
        // metres. For example, WegErst 1000 and WegLetzt 6000 give 5.0 m.
        if (f.HatWeg)
          weg = Zahl((f.WegLetzt - f.WegErst) * 1e-3, "F1") + " m";
        hinweis = f.Ungueltig + " ungültig, " + f.Rueckwaerts + " rückwärts";
      }
      else if (f.HatBereich)
        bereich = Zahl(f.Min, "F1") + ".." + Zahl(f.Max, "F1") + (f.Pgn == 65091 || f.Pgn == 65092 ? " 1/min" : " %");
      // The rate uses the intervals between messages, not the message count. For example, 11
      // messages from 0 ms to 2000 ms give 10 / 2 s = 5.0/s. One message, or equal first and last
      // times, gives 0.0.
      z.Add(new[] { IsobusKern.Hex(f.Pgn, 5), IsobusKern.PgnName(f.Pgn), Sa(f.Quelle), f.Anzahl.ToString(Inv),
        Zahl(f.LetzteMs > f.ErsteMs ? (f.Anzahl - 1) / ((f.LetzteMs - f.ErsteMs) / 1000.0) : 0.0, "F1"),
        bereich, weg, hinweis });
    }
    Tabelle(sb, new[] { "PGN", "Name", "Quelle", "Anzahl", "Rate/s", "Bereich", "Weg (Differenz)", "Hinweis" }, z);
    Zeile(sb, "Skalierung (Geschwindigkeit 0,001 m/s je Bit, Zapfwelle 0,125 1/min je Bit, Hubwerk 0,4 % je Bit) ist **Annahme, zu prüfen** – die Norm ISO 11783-7 ist nicht frei zugänglich.");
    Zeile(sb, "");
  }

  // ===== Hinweis auf mögliche Hofdaten =========================================================================
  private static void Hofdaten(StringBuilder sb, IsobusSchnappschuss s)
  {
    Zeile(sb, "## Hinweis auf mögliche Hofdaten");
    Zeile(sb, "");
    // An empty result is worded on purpose as no proof, because only a chosen set of features is
    // checked.
    if (s.Hofdaten.Count == 0)
    {
      Zeile(sb, "Keines der geprüften Merkmale (Dateiübertragung, Positionsdaten, große mehrteilige Übertragungen, Prozessdaten mit Auftragsbezug) wurde gefunden. Das ist **kein Beweis**: die Merkmale sind eine Auswahl und **Annahme, zu prüfen**.");
      Zeile(sb, "");
      return;
    }
    Zeile(sb, "⚠ Die Aufnahme **kann Hofdaten enthalten** (Dateiübertragung, Positions- oder Auftragsdaten). Ihr Inhalt wird weder dekodiert noch gespeichert noch hier ausgegeben; es stehen nur Merkmal, PGN und Anzahl da. Vor Weitergabe oder Ablage der Aufnahme prüfen.");
    Zeile(sb, "");
    List<string[]> z = new List<string[]>();
    // Only the feature, PGN, message and frame counts and a flag are listed. Content is never
    // printed here.
    foreach (IsobusHofMerkmal h in s.Hofdaten)
      z.Add(new[] { h.Merkmal, h.Pgn, h.Nachrichten.ToString(Inv), h.Rahmen.ToString(Inv), h.Annahme ? "Annahme, zu prüfen" : "" });
    Tabelle(sb, new[] { "Merkmal", "PGN", "Nachrichten", "Rahmen", "Einordnung" }, z);
  }

  // ===== Was nicht belegt ist ===================================================================================
  private static void Vorbehalte(StringBuilder sb)
  {
    Zeile(sb, "## Vorbehalte");
    Zeile(sb, "");
    Zeile(sb, "- Die Norm ISO 11783 wurde nicht gelesen. Bytelagen und Codes stammen aus freien Quellen (AgIsoStack++, isobus.net-Treffer) und dem Python-Werkzeug `tools/auswertung`.");
    Zeile(sb, "- Was dort als „Annahme, zu prüfen“ steht, ist hier ebenso markiert. Unbekanntes bleibt „unbekannt“.");
    Zeile(sb, "- Die File-Server-PGNs 00AA00/00AB00 stammen aus der Erinnerung an ISO 11783-13 und sind nicht belegt. Die Positions-PGNs 1F801, 1F803, 1F805 nennt AgIsoStack++ (nicht erneut geprüft).");
    Zeile(sb, "");
  }

  // ===== Task Controller ========================================================================================
  private static void TaskController(StringBuilder sb, IsobusSchnappschuss s)
  {
    // The TC section always starts with the status part, even when no TC is active, so the "no TC"
    // sentence appears first. The version and command tables appear only when they have entries.
    // The DDOP and process-data sub-sections always follow.
    IsobusTcStand t = s.Tc;
    Zeile(sb, "## Task Controller");
    Zeile(sb, "");
    TcStatusAbschnitt(sb, s);
    if (t.Versionen.Count > 0)
    {
      List<string[]> z = new List<string[]>();
      // Each row is one version message from the TC or a device. Options are shown as 4-digit hex
      // and the version as a readable name.
      foreach (IsobusTcVersion v in t.Versionen)
        z.Add(new[] {
          T(s, v.Ms), Sa(v.Quelle), Sa(v.Ziel), IsobusProzess.VersionName(v.Version), Hex(v.Optionen, 4),
          v.Booms.ToString(Inv), v.Teilbreiten.ToString(Inv), v.Kanaele.ToString(Inv) });
      Zeile(sb, "Fähigkeiten (Version-Nachrichten; TC und Geräte melden je eine):");
      Zeile(sb, "");
      Tabelle(sb, new[] { "Zeit [s]", "von", "an", "ISO-Version", "Optionen", "Booms", "Teilbreiten", "Kanäle" }, z);
    }
    if (t.Befehle.Count > 0)
    {
      List<string[]> z = new List<string[]>();
      foreach (IsobusTcBefehl b in t.Befehle)
        z.Add(new[] { Sa(b.Quelle), Sa(b.Ziel), IsobusProzess.UnterbefehlName(b.Unterbefehl), b.Anzahl.ToString(Inv) });
      Zeile(sb, "Befehle der Gerätebeschreibung:");
      Zeile(sb, "");
      Tabelle(sb, new[] { "von", "an", "Befehl", "Anzahl" }, z);
    }
    DdopAbschnitt(sb, s);
    ProzessAbschnitt(sb, s);
  }

  private static void TcStatusAbschnitt(StringBuilder sb, IsobusSchnappschuss s)
  {
    IsobusTcStand t = s.Tc;
    // Returns early with a single sentence, so the status-change table is never printed as
    // "_keine_".
    if (t.StatusAnzahl == 0)
    {
      Zeile(sb, "Keine TC-Statusnachricht (Prozessdaten, Befehl 0xE): **Kein Task Controller aktiv in der Aufnahme** (oder er ist am Terminal nicht freigeschaltet).");
      Zeile(sb, "");
      return;
    }
    // The last status byte and each change are printed in hex, together with the source and code
    // of the command that came with it.
    Zeile(sb, "TC-Status von SA " + SaListeSortiert(t.StatusQuellen) + ": " + t.StatusAnzahl + " Nachrichten, " + Rate(t.StatusAnzahl, t.StatusErsteMs, t.StatusLetzteMs) + "/s. Letzter Statusbyte-Wert " + Hex(t.LetzteStatusBits, 2) + ".");
    Zeile(sb, "");
    Zeile(sb, "Änderungen des TC-Statusbytes:");
    Zeile(sb, "");
    List<string[]> z = new List<string[]>();
    foreach (IsobusTcStatus ts in t.Statuswechsel)
      z.Add(new[] { T(s, ts.Ms), Sa(ts.Quelle), Hex(ts.Bits, 2), Sa(ts.BefehlQuelle), Hex(ts.Befehl, 2) });
    Tabelle(sb, new[] { "Zeit [s]", "TC", "Status", "Befehl von SA", "Befehl" }, z);
  }

  private static void DdopAbschnitt(StringBuilder sb, IsobusSchnappschuss s)
  {
    Zeile(sb, "### Gerätebeschreibung (DDOP)");
    Zeile(sb, "");
    if (s.Tc.Ddops.Count == 0)
    {
      Zeile(sb, "In der Aufnahme wurde **keine Gerätebeschreibung übertragen** (nicht mitgeschnitten oder im TC gespeichert).");
      Zeile(sb, "");
      return;
    }
    int n = 0;
    // DDOPs are numbered from 1 in the order of the snapshot.
    foreach (IsobusDdopInfo d in s.Tc.Ddops)
    {
      n++;
      Zeile(sb, "**DDOP " + n + "**: von SA " + Sa(d.Quelle) + " an TC SA " + Sa(d.Ziel) + ", " + d.Bytes + " Bytes." + (d.Gekappt ? " Nur die ersten 4 MB wurden gelesen." : "") + (d.Fehler.Length > 0 ? " ⚠ " + d.Fehler : ""));
      Zeile(sb, "");
      // Device identifiers, software, serial number and structure label are printed as quoted text
      // straight from the DDOP.
      foreach (IsobusDdopGeraet g in d.Geraete)
        Zeile(sb, "Gerät „" + g.Bezeichner + "“, Software „" + g.Software + "“, Seriennummer „" + g.Seriennummer + "“, NAME " + g.Name + ", Strukturlabel `" + g.Strukturlabel + "`.");
      Zeile(sb, "");
      List<string[]> z = new List<string[]>();
      foreach (IsobusDdopElement e in d.Elemente)
        z.Add(new[] { e.Nummer.ToString(Inv), IsobusProzess.ElementtypName(e.Typ), e.Bezeichner, e.Eltern.ToString(Inv), e.Ddis });
      Tabelle(sb, new[] { "Elementnr.", "Typ", "Bezeichner", "Eltern-Objekt", "Prozessdaten / Eigenschaften (DDI)" }, z);
      // Elemente can hold fewer entries than ElementeGesamt because of the snapshot's cap; only
      // then is the truncation sentence added.
      if (d.ElementeGesamt > d.Elemente.Count)
        Zeile(sb, "Es sind " + d.ElementeGesamt + " Elemente; aufgeführt sind die ersten " + d.Elemente.Count + ".");
      Zeile(sb, "Elemente vom Typ Teilbreite: " + d.Teilbreiten + ", vom Typ Einheit (Unit): " + d.Einheiten + ".");
      Zeile(sb, "");
    }
    Zeile(sb, "Das erweiterte Strukturlabel (TC-Version 4) der Gerätebeschreibung ist **Annahme, zu prüfen**.");
    Zeile(sb, "");
  }

  /// <summary>
  /// Looks up the element's designator in the DDOP sent by the source address first, then in the
  /// one sent by the target. For each address the last matching DDOP in the list wins. It returns
  /// "Element n" if the designator is empty, and an empty string if no DDOP or no element matches,
  /// which callers then trim away.
  /// </summary>
  private static string ElementName(IsobusSchnappschuss s, int quelle, int ziel, int element)
  {
    foreach (int sa in new[] { quelle, ziel })
    {
      IsobusDdopInfo gefunden = null;
      foreach (IsobusDdopInfo d in s.Tc.Ddops)
        if (d.Quelle == sa)
          gefunden = d;
      if (gefunden == null)
        continue;
      foreach (IsobusDdopElement e in gefunden.Elemente)
        if (e.Nummer == element)
          return e.Bezeichner.Length > 0 ? e.Bezeichner : "Element " + element;
    }
    return "";
  }

  private static void ProzessAbschnitt(StringBuilder sb, IsobusSchnappschuss s)
  {
    IsobusTcStand t = s.Tc;
    Zeile(sb, "### Prozessdaten im Zeitverlauf");
    Zeile(sb, "");
    if (s.Prozessdaten.Count == 0)
    {
      Zeile(sb, "Keine Prozessdaten-Nachrichten mit Element/DDI in der Aufnahme.");
      Zeile(sb, "");
      return;
    }
    // Chooses singular or plural separately for telegrams and values. For example, 1 telegram with
    // 3 values gives "1 Prozessdaten-Telegramm (3 Werte)."
    Zeile(sb, t.Telegramme + (t.Telegramme == 1 ? " Prozessdaten-Telegramm (" : " Prozessdaten-Telegramme (") + (t.Werte == 1 ? "1 Wert)." : t.Werte + " Werte)."));
    Zeile(sb, "");
    List<string[]> z = new List<string[]>();
    foreach (IsobusProzessGruppe g in s.Prozessdaten)
      z.Add(GruppenZeile(s, g));
    Tabelle(sb, new[] { "Befehl", "Pfad", "Element", "DDI", "Anzahl", "versch. Werte", "min", "max", "erster", "letzter", "ab [s]", "bis [s]" }, z);
    // ProzessGruppenVerworfen counts telegrams whose group did not fit under the snapshot's group
    // cap; the wording switches between one and many.
    if (s.ProzessGruppenVerworfen > 0)
    {
      Zeile(sb, "Hinweis: " + (s.ProzessGruppenVerworfen == 1 ? "1 Telegramm gehört" : s.ProzessGruppenVerworfen + " Telegramme gehören") + " zu weiteren Gruppen jenseits der Obergrenze.");
      Zeile(sb, "");
    }
    // Change tables come after the overview table, one per group; groups without changes write
    // nothing.
    foreach (IsobusProzessGruppe g in s.Prozessdaten)
      AenderungsTabelle(sb, s, g);
    AktuellerStand(sb, s);
  }

  private static string[] GruppenZeile(IsobusSchnappschuss s, IsobusProzessGruppe g)
  {
    // The element label is trimmed so that an element without a known name becomes just its
    // number, for example "3 " becomes "3". The DDI is shown in decimal, 4-digit hex and by name.
    string name = IsobusProzess.DdiName(g.Ddi), element = (g.Element + " " + ElementName(s, g.Quelle, g.Ziel, g.Element)).Trim(),
      ddi = g.Ddi + " (" + Hex(g.Ddi, 4) + ") " + name, pfad = Sa(g.Quelle) + "→" + Sa(g.Ziel),
      ab = T(s, g.ErsteMs), bis = T(s, g.LetzteMs);
    // Groups flagged as withheld keep their count and time range, but all five value columns get
    // the same notice instead of numbers.
    if (g.WerteZurueckgehalten)
      return new[] { IsobusProzess.BefehlName(g.Befehl), pfad, element, ddi, g.Anzahl.ToString(Inv), "zurückgehalten (mögliche Hofdaten)", "zurückgehalten (mögliche Hofdaten)", "zurückgehalten (mögliche Hofdaten)", "zurückgehalten (mögliche Hofdaten)", "zurückgehalten (mögliche Hofdaten)", ab, bis };
    // A "+" after the distinct-value count marks that the count stopped at its limit.
    return new[] { IsobusProzess.BefehlName(g.Befehl), pfad, element, ddi, g.Anzahl.ToString(Inv),
      g.Verschiedene.ToString(Inv) + (g.VerschiedeneMehr ? "+" : ""), g.Min.ToString(Inv), g.Max.ToString(Inv),
      g.Erster.ToString(Inv), g.Letzter.ToString(Inv), ab, bis };
  }

  private static void AenderungsTabelle(StringBuilder sb, IsobusSchnappschuss s, IsobusProzessGruppe g)
  {
    if (g.Aenderungen.Count == 0)
      return;
    Zeile(sb, "**" + IsobusProzess.BefehlName(g.Befehl) + " " + Sa(g.Quelle) + "→" + Sa(g.Ziel) + ", Element " + (g.Element + " " + ElementName(s, g.Quelle, g.Ziel, g.Element)).Trim() + ", DDI " + g.Ddi + " " + IsobusProzess.DdiName(g.Ddi) + "** – Änderungen:");
    Zeile(sb, "");
    // Bits are decoded only if the DDI's name contains "Condensed" and IstTeilbreitenzustand
    // accepts the DDI. For any other DDI the last column stays empty.
    bool dekodieren = IsobusProzess.DdiName(g.Ddi).IndexOf("Condensed", StringComparison.Ordinal) >= 0 && IsobusProzess.IstTeilbreitenzustand(g.Ddi);
    List<string[]> z = new List<string[]>();
    foreach (IsobusWertAenderung a in g.Aenderungen)
    {
      string bits = "";
      if (dekodieren)
      {
        List<string> teile = new List<string>();
        // Zustaende is called with 16 on the value; each result is turned into text and the texts
        // are joined with spaces.
        foreach (int zust in IsobusProzess.Zustaende(a.Wert, 16))
          teile.Add(IsobusProzess.ZustandText(zust));
        bits = String.Join(" ", teile.ToArray());
      }
      // The uint cast prints negative values in two's complement, so -1 appears as 0xFFFFFFFF
      // instead of with a minus sign.
      z.Add(new[] { T(s, a.Ms), a.Wert.ToString(Inv), "0x" + ((uint)a.Wert).ToString("X8", Inv), bits });
    }
    Tabelle(sb, new[] { "Zeit [s]", "Wert", "hex", ZustandsAnnahme }, z);
  }

  private static void AktuellerStand(StringBuilder sb, IsobusSchnappschuss s)
  {
    // One row per element with the latest state of each section. A negative entry means no state
    // has arrived yet and prints as "?". Section numbers start at 1.
    if (s.Teilbreiten.Count > 0)
    {
      Zeile(sb, "Aktuelle Teilbreitenzustände (letzter Stand je Element; ?: noch nicht empfangen):");
      Zeile(sb, "");
      List<string[]> z = new List<string[]>();
      foreach (IsobusTeilbreiten b in s.Teilbreiten)
      {
        List<string> teile = new List<string>();
        for (int i = 0; i < b.Werte.Length; i++)
          teile.Add((i + 1) + ":" + (b.Werte[i] < 0 ? "?" : IsobusProzess.ZustandText(b.Werte[i])));
        z.Add(new[] { b.Ist ? "Ist" : "Soll", Sa(b.Quelle), b.Element.ToString(Inv), T(s, b.LetzteMs), String.Join(" ", teile.ToArray()) });
      }
      Tabelle(sb, new[] { "Art", "von", "Element", "Stand [s]", "Teilbreiten (Annahme, zu prüfen: niedrigstes Bitpaar = erste)" }, z);
    }
    // Each line is written only if the matching snapshot field is not null.
    MengenZeile(sb, s, "Letzte Sollmenge", s.LetzteSollmenge);
    MengenZeile(sb, s, "Letzte Istmenge", s.LetzteIstmenge);
  }

  /// <summary>
  /// Prints the raw value only. Units and scaling are not applied, as the line itself says.
  /// </summary>
  private static void MengenZeile(StringBuilder sb, IsobusSchnappschuss s, string titel, IsobusProzessdatum p)
  {
    if (p == null)
      return;
    Zeile(sb, titel + ": " + T(s, p.Ms) + " s, " + Sa(p.Quelle) + "→" + Sa(p.Ziel) + ", Element " + p.Element + ", DDI " + p.Ddi + " " + IsobusProzess.DdiName(p.Ddi) + ", Rohwert " + p.Wert.ToString(Inv) + " (Einheit und Umrechnung nicht ausgewertet).");
    Zeile(sb, "");
  }

  // ===== Ergebnis ===============================================================================================
  public static string Erzeuge(IsobusSchnappschuss s, string dateiname)
  {
    // The title and the general disclaimer are always written, even for an empty recording.
    StringBuilder sb = new StringBuilder();
    Zeile(sb, "# Auswertung " + dateiname);
    Zeile(sb, "");
    Zeile(sb, "Erzeugt mit misaZa. Nur Auswertung, es wurde nichts gesendet. Die Norm ISO 11783 wurde nicht gelesen; Unbelegtes ist als „Annahme, zu prüfen“ markiert, Unbekanntes steht als „unbekannt“ da.");
    Zeile(sb, "");
    // With zero 29-bit frames the report stops after the format hint, so no section writer ever
    // runs on an empty snapshot.
    if (s.Rahmen == 0)
    {
      Zeile(sb, "**Die Aufnahme enthält keine auswertbaren Rahmen mit 29-Bit-Kennung.** Prüfen: Format (.trc 1.1/2.0/2.1 oder candump -l), Bitrate 250 kbit/s, Kanal.");
      Zeile(sb, "");
      return sb.ToString();
    }
    // This call order fixes the section order of the report. Kernfrage comes first so the main
    // answer is at the top, and Vorbehalte comes last.
    Kernfrage(sb, s);
    Brauchbarkeit(sb, s);
    Teilnehmer(sb, s);
    Uebersicht(sb, s);
    Terminal(sb, s);
    TaskController(sb, s);
    Fahrzeug(sb, s);
    Fehlermeldungen(sb, s);
    Hofdaten(sb, s);
    Vorbehalte(sb);
    return sb.ToString();
  }

  // ===== kleine Helfer ==========================================================================================
  private static void Zeile(StringBuilder sb, string text)
  {
    // Always ends with '\n' rather than Environment.NewLine, so the output is the same on every
    // platform.
    sb.Append(text).Append('\n');
  }

  private static string Sa(int a)
  {
    // Source addresses are always two hex digits from IsobusKern.Hex, without a "0x" prefix.
    return IsobusKern.Hex(a, 2);
  }

  private static string Zahl(double wert, string format)
  {
    return wert.ToString(format, Inv);
  }

  // Zeit relativ zum Aufnahmebeginn.
  private static string T(IsobusSchnappschuss s, double ms)
  {
    return Zahl((ms - s.StartMs) / 1000.0, "F3");
  }

  private static string Hex(long wert, int stellen)
  {
    // Adds the "0x" prefix that Sa leaves out. The digit count is passed on to IsobusKern.Hex.
    return "0x" + IsobusKern.Hex(wert, stellen);
  }

  /// <summary>
  /// Needs at least two messages and a positive time span; otherwise it returns "0.00". The rate
  /// counts intervals, so 3 messages from 0 ms to 1000 ms give 2.00/s.
  /// </summary>
  private static string Rate(long anzahl, double ersteMs, double letzteMs)
  {
    return anzahl >= 2 && letzteMs > ersteMs ? Zahl((anzahl - 1) / ((letzteMs - ersteMs) / 1000.0), "F2") : "0.00";
  }

  /// <summary>
  /// Escapes pipes and replaces line breaks with spaces so a value cannot break the Markdown table
  /// row or split it into columns.
  /// </summary>
  private static string Zelle(string t)
  {
    return t.Replace("|", "\\|").Replace("\n", " ");
  }

  /// <summary>
  /// Empty row lists give "_keine_" followed by a blank line. Otherwise a header and a separator
  /// row are written, with the separator's width taken from the header. Each row is written with as
  /// many cells as it has; they are not checked against the header length.
  /// </summary>
  private static void Tabelle(StringBuilder sb, string[] kopf, List<string[]> zeilen)
  {
    if (zeilen.Count == 0)
    {
      Zeile(sb, "_keine_");
      Zeile(sb, "");
      return;
    }
    Zeile(sb, "| " + String.Join(" | ", kopf) + " |");
    string[] tr = new string[kopf.Length];
    for (int i = 0; i < tr.Length; i++)
      tr[i] = "---";
    Zeile(sb, "|" + String.Join("|", tr) + "|");
    foreach (string[] z in zeilen)
    {
      string[] zz = new string[z.Length];
      for (int i = 0; i < zz.Length; i++)
        zz[i] = Zelle(z[i]);
      Zeile(sb, "| " + String.Join(" | ", zz) + " |");
    }
    Zeile(sb, "");
  }

  private static string SaListe(List<int> l)
  {
    List<string> t = new List<string>();
    foreach (int a in l)
      t.Add(Sa(a));
    return String.Join(", ", t.ToArray());
  }

  private static string Zahl(long n, string einzahl, string mehrzahl)
  {
    // Only exactly 1 takes the singular; 0 and every other count take the plural.
    return n + " " + (n == 1 ? einzahl : mehrzahl);
  }

  /// <summary>
  /// Each hit becomes one list item with its telegram count and distinct-value count, each worded
  /// in singular or plural.
  /// </summary>
  private static void TrefferListe(StringBuilder sb, List<IsobusTreffer> liste)
  {
    foreach (IsobusTreffer t in liste)
      Zeile(sb, "- " + t.Nachricht + " „" + t.DdiName + "“, " + Zahl(t.Anzahl, "Telegramm", "Telegramme") + ", " + (t.Verschiedene == 1 ? "1 verschiedener Wert" : t.Verschiedene + " verschiedene Werte"));
  }

  /// <summary>
  /// A JA answer is followed by its hit list; a NEIN answer is only the sentence. A blank line
  /// follows in both cases.
  /// </summary>
  private static void Antwort(StringBuilder sb, bool ja, string name, string jaText, string neinText, List<IsobusTreffer> liste)
  {
    if (ja)
    {
      Zeile(sb, "**" + name + ": JA** – " + jaText);
      TrefferListe(sb, liste);
    }
    else
      Zeile(sb, "**" + name + ": NEIN** – " + neinText);
    Zeile(sb, "");
  }

  // ===== Kernfrage: Teilbreiten / Sollmenge auf dem Bus ==========================================================
  private static void Kernfrage(StringBuilder sb, IsobusSchnappschuss s)
  {
    IsobusKernfrage k = s.Kernfrage;
    Zeile(sb, "## Teilbreiten und Sollmenge auf dem Bus");
    Zeile(sb, "");
    // A missing DDI table makes every NEIN answer below unreliable, so the warning comes before
    // the answers.
    if (k.TabelleFehlt)
    {
      Zeile(sb, "⚠ Die DDI-Tabelle ist nicht geladen (Ressource fehlt): ein NEIN ist hier **nicht belastbar**.");
      Zeile(sb, "");
    }
    Antwort(sb, k.Teilbreitenzustaende, "Teilbreitenzustände", "in Prozessdaten (PGN 0CB00, Befehl Wert):", "keine Prozessdaten mit Arbeitszustand/Teilbreitenzustand (DDI-Namen mit „Work State“ oder „Section Control State“) gefunden.", k.TeilbreitenTreffer);
    Antwort(sb, k.Sollmenge, "Sollmenge", "in Prozessdaten:", "keine Prozessdaten mit „Setpoint … Application Rate“ gefunden.", k.SollTreffer);
    // The actual rate is listed only when found; no NEIN line is written for it.
    if (k.Istmenge)
    {
      Zeile(sb, "Istmenge (Actual … Application Rate) auf dem Bus:");
      TrefferListe(sb, k.IstTreffer);
      Zeile(sb, "");
    }
    List<string> hin = Hinweise(s);
    if (hin.Count == 0)
      return;
    Zeile(sb, "Einschränkungen und Hinweise:");
    Zeile(sb, "");
    // Entries that already start with two spaces are sub-items from Hinweise and are written as
    // they are. All others get a "- " bullet.
    foreach (string h in hin)
      Zeile(sb, h.StartsWith("  ", StringComparison.Ordinal) ? h : "- " + h);
    Zeile(sb, "");
  }

  private static List<string> Hinweise(IsobusSchnappschuss s)
  {
    List<string> h = new List<string>();
    IsobusKernfrage k = s.Kernfrage;
    // Exactly one of the first two hints can appear: either no TC status at all, or status present
    // but no process-data telegrams.
    if (s.Tc.StatusAnzahl == 0)
      h.Add("Es ist **kein Task Controller aktiv** (keine TC-Statusnachricht). Ein NEIN ist deshalb **kein Beweis**: Ohne aktiven Task Controller werden Teilbreitenzustände nach ISOBUS-Konzept nicht als Prozessdaten gesendet; das sagt nichts darüber, ob der Jobrechner sie intern oder herstellereigen weitergibt.");
    else if (s.Tc.Telegramme == 0)
      h.Add("Ein TC ist aktiv, aber ohne Prozessdaten-Telegramme: vermutlich war kein Gerät mit Gerätebeschreibung angemeldet oder kein Auftrag geladen.");
    if (s.Tc.Ddops.Count > 0 && !k.Teilbreitenzustaende)
      h.Add("Es liegt eine Gerätebeschreibung vor, aber ohne übertragene Werte: Werte fließen eventuell erst im Auftrag.");
    // Herstellereigene PGNs: Merkmal, keine Entschlüsselung.
    List<IsobusPgnZeile> prop = new List<IsobusPgnZeile>();
    foreach (IsobusPgnZeile p in s.Pgn)
      if (p.Proprietaer)
        prop.Add(p);
    if (prop.Count > 0)
    {
      h.Add("Herstellereigene PGNs sind vorhanden (siehe Tabelle unten). Ob darin Teilbreiten oder Mengen stecken, ist **nicht prüfbar**, solange das Format nicht bekannt ist; Zusammenhang mit Bedienhandlungen (Zeitstempel) kann es zeigen.");
      // Sorts by message count, highest first, and lists at most eight. Each is indented two
      // spaces so Kernfrage shows it under the preceding hint.
      prop.Sort(delegate(IsobusPgnZeile a, IsobusPgnZeile b) { return b.Anzahl.CompareTo(a.Anzahl); });
      for (int i = 0; i < prop.Count && i < 8; i++)
        h.Add("  - PGN " + IsobusKern.Hex(prop[i].Pgn, 5) + " von SA " + Sa(prop[i].Quelle) + ": " + prop[i].Anzahl + " Nachrichten");
    }
    // Herstellereigene DDIs (E000-FFFE) in Prozessdaten: Merkmal.
    SortedDictionary<int, bool> hddi = new SortedDictionary<int, bool>();
    // Collects distinct manufacturer DDIs from 0xE000 up to 0xFFFE. The sorted dictionary both
    // removes duplicates and keeps them in ascending order.
    foreach (IsobusProzessGruppe g in s.Prozessdaten)
      if (g.Ddi >= 0xE000 && g.Ddi < 0xFFFF)
        hddi[g.Ddi] = true;
    if (hddi.Count > 0)
    {
      List<string> teile = new List<string>();
      foreach (int d in hddi.Keys)
        teile.Add(Hex(d, 4));
      h.Add("Herstellereigene DDIs (Bereich E000–FFFE) in den Prozessdaten: " + String.Join(", ", teile.ToArray()) + ".");
    }
    if (s.Teilnehmer.Count == 0)
      h.Add("Kein Address Claim in der Aufnahme: sie begann vermutlich nach dem Hochfahren der Geräte.");
    return h;
  }

  // ===== Brauchbarkeit der Aufnahme ============================================================================
  private static void Brauchbarkeit(StringBuilder sb, IsobusSchnappschuss s)
  {
    Zeile(sb, "## Brauchbarkeit der Aufnahme");
    Zeile(sb, "");
    // Duration comes from StartMs and EndeMs. Only a positive duration gets a frame rate; for
    // example, 30000 frames over 60 s give 500/s.
    double dauer = (s.EndeMs - s.StartMs) / 1000.0;
    if (dauer > 0)
      Zeile(sb, "- Dauer " + Zahl(dauer, "F1") + " s, " + s.Rahmen + " Rahmen mit 29-Bit-Kennung (" + Zahl(s.Rahmen / dauer, "F0") + "/s).");
    else
      Zeile(sb, "- " + s.Rahmen + " Rahmen.");
    // The number of active source addresses is the claimed participants plus the addresses seen
    // without a claim.
    Zeile(sb, "- Teilnehmer mit Address Claim: " + s.Teilnehmer.Count + "; aktive Quelladressen: " + (s.Teilnehmer.Count + s.AdressenOhneClaim.Count) + ".");
    Zeile(sb, "- VT-Status vorhanden: " + JaNein(s.Vt.StatusAnzahl > 0) + "; TC-Status vorhanden: " + JaNein(s.Tc.StatusAnzahl > 0) + "; Object Pool übertragen: " + JaNein(s.Vt.Pools.Count > 0) + "; DDOP übertragen: " + JaNein(s.Tc.Ddops.Count > 0) + ".");
    if (s.Rahmen11Bit > 0)
      Zeile(sb, "- " + s.Rahmen11Bit + " Rahmen mit 11-Bit-Kennung (nicht ISOBUS) ignoriert.");
    Zeile(sb, "");
  }

  private static string JaNein(bool b)
  {
    return b ? "ja" : "nein";
  }

  private static void Teilnehmer(StringBuilder sb, IsobusSchnappschuss s)
  {
    Zeile(sb, "## Teilnehmer");
    Zeile(sb, "");
    List<string[]> z = new List<string[]>();
    // One row per participant. Each NAME field is shown as its code followed by its readable text;
    // the instances are joined with a slash.
    foreach (IsobusTeilnehmer t in s.Teilnehmer)
    {
      IsobusName n = t.Name;
      z.Add(new[] {
        Sa(t.Adresse),
        n.Hersteller + " – " + n.HerstellerText,
        n.Funktion + " – " + n.FunktionText,
        n.Geraeteklasse + " – " + n.KlasseText,
        n.Identitaet.ToString(Inv),
        n.Industriegruppe + " – " + n.IndustrieText,
        n.EcuInstanz + "/" + n.FunktionsInstanz,
        t.Nachrichten.ToString(Inv),
        n.Rolle });
    }
    Tabelle(sb, new[] { "SA", "Hersteller-Code", "Funktion", "Geräteklasse", "Identität", "Industriegruppe", "ECU-/Funktionsinstanz", "Nachrichten", "Rolle" }, z);
    if (s.AdressenOhneClaim.Count > 0)
    {
      Zeile(sb, "Quelladressen **ohne** Address Claim in der Aufnahme (Anmeldung vor Aufnahmebeginn oder nicht erfasst): " + SaListe(s.AdressenOhneClaim) + ".");
      Zeile(sb, "");
    }
    foreach (IsobusTeilnehmer t in s.Teilnehmer)
    {
      // A warning is printed only for addresses that reported at least two different NAMEs. Each
      // NAME is shown as 16 hex digits.
      if (t.NamenVerschieden < 2)
        continue;
      List<string> teile = new List<string>();
      foreach (ulong n in t.Namen)
        teile.Add(n.ToString("X16", Inv));
      Zeile(sb, "⚠ SA " + Sa(t.Adresse) + " meldet verschiedene NAMEs (Adresskonflikt oder Gerätewechsel): " + String.Join(", ", teile.ToArray()) + ".");
    }
    Zeile(sb, "Klartext aus freien Tabellen (Datei `daten/isobus-*.txt`, erzeugt aus dem Python-Werkzeug); fehlt ein Eintrag, steht „unbekannt“.");
    Zeile(sb, "");
  }

  private static string[] PgnZeileText(IsobusSchnappschuss s, IsobusPgnZeile p)
  {
    // Targets and lengths are sorted on copies. Target address 255 is printed as "alle", every
    // other target as a hex address.
    List<int> z = new List<int>(p.Ziele);
    z.Sort();
    List<string> ziele = new List<string>();
    foreach (int a in z)
      ziele.Add(a == 255 ? "alle" : Sa(a));
    List<long> lg = new List<long>(p.Laengen);
    lg.Sort();
    List<string> laengen = new List<string>();
    foreach (long l in lg)
      laengen.Add(l.ToString(Inv));
    // A rate of zero or less is shown as a dash.
    double rate = p.Rate;
    return new[] { IsobusKern.Hex(p.Pgn, 5), p.Name, Sa(p.Quelle), String.Join(",", ziele.ToArray()), p.Anzahl.ToString(Inv),
      rate > 0 ? Zahl(rate, "F2") : "–", T(s, p.ErsteMs), T(s, p.LetzteMs),
      String.Join("/", laengen.ToArray()) + (p.Mehrteilig.Length > 0 ? " (" + p.Mehrteilig + ")" : "") };
  }

  private static void Uebersicht(StringBuilder sb, IsobusSchnappschuss s)
  {
    Zeile(sb, "## Nachrichtenübersicht");
    Zeile(sb, "");
    Zeile(sb, s.Rahmen + " Rahmen mit 29-Bit-Kennung, " + s.Mehrteilige + " zusammengesetzte mehrteilige Nachrichten, " + s.Rahmen11Bit + " Rahmen mit 11-Bit-Kennung nicht ausgewertet.");
    Zeile(sb, "");
    List<string[]> genormt = new List<string[]>(), proprietaer = new List<string[]>();
    // Each PGN row goes to the manufacturer table or the standard table, based on its Proprietaer
    // flag.
    foreach (IsobusPgnZeile p in s.Pgn)
      (p.Proprietaer ? proprietaer : genormt).Add(PgnZeileText(s, p));
    string[] kopf = { "PGN", "Name", "Quelle", "Ziel", "Anzahl", "Rate/s", "erste [s]", "letzte [s]", "Länge" };
    Zeile(sb, "### Genormte PGNs");
    Zeile(sb, "");
    Tabelle(sb, kopf, genormt);
    Zeile(sb, "### Herstellereigene PGNs (Proprietary A/B), nicht dekodierbar ohne Herstellerangabe");
    Zeile(sb, "");
    Tabelle(sb, kopf, proprietaer);
    if (s.PgnZeilenVerworfen > 0)
    {
      Zeile(sb, "Hinweis: " + s.PgnZeilenVerworfen + " Nachrichten gehören zu weiteren PGN/Quelle-Paaren jenseits der Obergrenze und sind nicht aufgeführt.");
      Zeile(sb, "");
    }
    // The reassembly sub-section appears only if there are transport messages or open transfers.
    if (s.Transportmeldungen.Count + s.OffeneUebertragungen.Count == 0)
      return;
    Zeile(sb, "### Probleme beim Zusammensetzen");
    Zeile(sb, "");
    // One counter is shared by both lists, so at most 50 lines are written in total. Transport
    // messages come first, and open transfers only fill whatever room is left.
    int n = 0;
    foreach (string m in s.Transportmeldungen)
      if (n++ < 50)
        Zeile(sb, "- " + m);
    foreach (string m in s.OffeneUebertragungen)
      if (n++ < 50)
        Zeile(sb, "- " + m);
    Zeile(sb, "");
  }
}

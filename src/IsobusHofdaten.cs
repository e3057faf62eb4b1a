/*
 * Counts messages and frames per feature label and PGN for file-server traffic, position PGNs,
 * extended-transport messages for which IsobusTransport.InhaltNoetig returns false, and
 * task-controller process data. Beobachte and Prozessdaten both pass their counts to Zaehle.
 * Zaehle keeps one Eintrag per "feature|PGN" key in a dictionary capped at 16 keys. Merkmale
 * copies those entries out in ordinal key order.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Hofdaten/Fernwartung: zählt Nachrichten und Rahmen je Merkmal und PGN — Dateiübertragung,
/// Positionsdaten, große mehrteilige Übertragungen und Prozessdaten. Nur die Anzahl der
/// Nachrichten wird gezählt, nicht deren Inhalt.
/// </summary>
public sealed class IsobusHofdaten
{
    /// <summary>Höchstzahl der Merkmalszeilen.</summary>
    private const int MaxMerkmale = 16;
    /// <summary>
    /// Keyed by feature label, a pipe and the decimal PGN, e.g. "Positionsdaten (GNSS)|129025".
    /// </summary>
    private readonly Dictionary<string, Eintrag> eintraege = new Dictionary<string, Eintrag>();

    public IsobusHofdaten() { }

    /// <summary>Datei-Server-Anteil: PGNs Client → Server und Server → Client.</summary>
    private const uint PgnDateiClientZuServer = 43520; // 0xAA00
    private const uint PgnDateiServerZuClient = 43776; // 0xAB00
    /// <summary>Positionsdaten-Anteil.</summary>
    private const uint PgnPosition1 = 129025;
    private const uint PgnPosition2 = 129027;
    private const uint PgnPosition3 = 129029;
    public const string MerkmalDatei = "Dateiübertragung (File-Server-Protokoll)";
    public const string MerkmalPosition = "Positionsdaten (GNSS)";
    public const string MerkmalGrosseUebertragung = "Große mehrteilige Übertragung (ETP), Inhalt nicht ausgewertet";
    public const string MerkmalProzessdaten = "Prozessdaten mit Auftrags-, Summen- oder Positionsbezug (nach DDI-Name)";

    public void Beobachte(IsobusNachricht n)
    {
        // The branches are checked in this order and only one can apply, so a message matching
        // none of them, such as a DM1, is not counted at all.
        if (n.Pgn == PgnDateiClientZuServer || n.Pgn == PgnDateiServerZuClient)
        {
            Zaehle(MerkmalDatei, n.Pgn, n.Rahmen);
        }
        else if (n.Pgn == PgnPosition1 || n.Pgn == PgnPosition2 || n.Pgn == PgnPosition3)
        {
            Zaehle(MerkmalPosition, n.Pgn, n.Rahmen);
        }
        else if (n.Mehrteilig == "ETP" && !IsobusTransport.InhaltNoetig(n.Pgn))
        {
            Zaehle(MerkmalGrosseUebertragung, n.Pgn, n.Rahmen);
        }
    }

    /// <summary>Zählt ein Prozessdatum als eine Nachricht mit einem Rahmen.</summary>
    public void Prozessdaten(IsobusProzessdatum pd)
    {
        Zaehle(MerkmalProzessdaten, IsobusKern.PgnProzessdaten, 1);
    }

    private void Zaehle(string merkmal, uint pgn, int rahmen)
    {
        Eintrag e;
        string schluessel = merkmal + "|" + pgn;
        if (!eintraege.TryGetValue(schluessel, out e))
        {
            // Once 16 keys exist, a new feature/PGN pair is dropped without notice, while pairs
            // already present keep counting.
            if (eintraege.Count >= MaxMerkmale) return;
            // The PGN is stored as at least five uppercase hex digits, e.g. 43520 becomes "0AA00".
            e = new Eintrag { Merkmal = merkmal, Pgn = IsobusKern.Hex(pgn, 5) };
            eintraege[schluessel] = e;
        }
        e.Nachrichten++;
        // Frames are summed from the message's Rahmen, so a multi-frame message adds several
        // frames but only one message.
        e.Rahmen += rahmen;
    }

    private sealed class Eintrag
    {
        public string Merkmal;
        public string Pgn;
        public long Nachrichten;
        public long Rahmen;
    }

    /// <summary>Beobachtete Merkmale, nach Schlüssel sortiert: Bezeichnung, PGN, Nachrichten, Rahmen, Annahme-Flag.</summary>
    public List<IsobusHofMerkmal> Merkmale()
    {
        List<IsobusHofMerkmal> ausgabe = new List<IsobusHofMerkmal>();
        List<string> schluessel = new List<string>(eintraege.Keys);
        // Ordinal order groups entries by feature label; within one label the decimal PGN text
        // sorts character by character, so 129025 precedes 129027.
        schluessel.Sort(StringComparer.Ordinal);
        foreach (string s in schluessel)
        {
            Eintrag e = eintraege[s];
            // Every returned entry carries Annahme = true.
            ausgabe.Add(new IsobusHofMerkmal
            {
                Merkmal = e.Merkmal,
                Pgn = e.Pgn,
                Nachrichten = e.Nachrichten,
                Rahmen = e.Rahmen,
                Annahme = true
            });
        }
        return ausgabe;
    }
}

/*
 * Builds a Markdown report comparing two captures from per-identifier rows. VergleichsErgebnis
 * holds the frame and identifier totals of both captures, the frames left out by the identifier
 * cap, and the KennungVergleich rows. Markdown writes a header, an optional cap notice, a table of
 * differing rows and two closing counts. Tabelle walks Zeilen in list order and stops at the first
 * row without a positive Auffaelligkeit, so rows with differences must lead the list for all of
 * them to appear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// <summary>
/// Ergebnis eines Vergleichs zweier Mitschnitte; Markdown() erzeugt daraus den Bericht.
/// </summary>
public sealed class VergleichsErgebnis
{
    const string Ze = "\r\n";

    public long RahmenA;
    public long RahmenB;
    public int KennungenA;
    public int KennungenB;
    // Wurden wegen des Speicherdeckels nicht verglichen (von den seltensten Kennungen her).
    public long VerworfeneRahmenA;
    public long VerworfeneRahmenB;
    public List<KennungVergleich> Zeilen = new List<KennungVergleich>();

    /// <summary>Der Vergleich als Markdown mit dem Auslassungshinweis; zeigt nur die auffälligsten maxZeilen.</summary>
    public string Markdown(string nameA, string nameB, int maxZeilen)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("# Vergleich zweier Mitschnitte").Append(Ze).Append(Ze);
        sb.Append("- A: ").Append(nameA).Append(" (").Append(RahmenA);
        sb.Append(" Rahmen, ").Append(KennungenA).Append(" Kennungen)").Append(Ze);
        sb.Append("- B: ").Append(nameB).Append(" (").Append(RahmenB);
        sb.Append(" Rahmen, ").Append(KennungenB).Append(" Kennungen)").Append(Ze);
        // The cap notice is written only when at least one capture lost frames to the identifier
        // limit.
        if (VerworfeneRahmenA > 0 || VerworfeneRahmenB > 0)
        {
            // Obergrenze der verglichenen Kennungen je Mitschnitt.
            sb.Append("- Hinweis: Je Mitschnitt werden höchstens ")
              .Append(Vergleich.MaxKennungen)
              .Append(" Kennungen verglichen. Nicht verglichen: ")
              .Append(VerworfeneRahmenA).Append(" Rahmen in A, ")
              .Append(VerworfeneRahmenB).Append(" Rahmen in B.").Append(Ze);
        }
        sb.Append(Ze).Append("## Auffälligste Unterschiede").Append(Ze).Append(Ze);
        int mitUnterschied = 0;
        // A row counts as different only when its Auffaelligkeit is above zero; zero or negative
        // means no difference.
        foreach (KennungVergleich z in Zeilen) { if (z.Auffaelligkeit > 0) { mitUnterschied++; } }
        if (mitUnterschied == 0)
        {
            sb.Append("Keine Unterschiede gefunden.").Append(Ze);
        }
        else
        {
            Tabelle(sb, maxZeilen);
        }
        // Example: with 12 differing rows and maxZeilen 10, the table lists 10 rows and this adds
        // "… und 2 weitere".
        if (mitUnterschied > maxZeilen)
        {
            sb.Append(Ze).Append("… und ").Append(mitUnterschied - maxZeilen);
            sb.Append(" weitere Kennungen mit Unterschieden.").Append(Ze);
        }
        // Every row not counted as differing lands here, including those with a negative
        // Auffaelligkeit.
        sb.Append(Ze).Append(Zeilen.Count - mitUnterschied);
        sb.Append(" Kennungen ohne erkennbaren Unterschied.").Append(Ze);
        return sb.ToString();
    }

    private void Tabelle(StringBuilder sb, int maxZeilen)
    {
        sb.Append("| Kennung | PGN | Quelle | A (Anzahl, Zyklus) | B (Anzahl, Zyklus) | Was ist anders |").Append(Ze);
        sb.Append("|---|---|---|---|---|---|").Append(Ze);
        int i = 0;
        foreach (KennungVergleich z in Zeilen)
        {
            // Breaking rather than skipping relies on the list order, so a differing row placed
            // after a non-differing one is never listed.
            if (z.Auffaelligkeit <= 0 || i >= maxZeilen)
            {
                break;
            }
            i++;
            // Standard identifiers fit in 11 bits, so three hex digits suffice; PGN and source are
            // printed only for extended identifiers, and a dash is shown otherwise.
            sb.Append("| ").Append(z.Kennung.ToString(z.Erweitert ? "X8" : "X3", CultureInfo.InvariantCulture));
            sb.Append(" | ").Append(z.Erweitert ? z.Pgn.ToString("X5", CultureInfo.InvariantCulture) : "–");
            sb.Append(" | ").Append(z.Erweitert ? z.Quelle.ToString("X2", CultureInfo.InvariantCulture) : "–");
            sb.Append(" | ").Append(Seite(z.AnzahlA, z.ZyklusA));
            sb.Append(" | ").Append(Seite(z.AnzahlB, z.ZyklusB));
            sb.Append(" | ").Append(z.Grund.Length > 0 ? z.Grund : "–").Append(" |").Append(Ze);
        }
    }

    /// <summary>
    /// A count of zero gives a dash for the whole side, while a negative cycle keeps the count and
    /// dashes only the cycle; for example, 120 frames with a 99.6 ms cycle give "120, 100 ms".
    /// </summary>
    private static string Seite(long anzahl, double zyklus)
    {
        if (anzahl == 0)
        {
            return "–";
        }
        return anzahl.ToString(CultureInfo.InvariantCulture) + ", " +
            (zyklus < 0 ? "–" : Math.Round(zyklus).ToString(CultureInfo.InvariantCulture) + " ms");
    }
}

/// <summary>Eine Zeile des Vergleichs: die Kenngrößen einer Kennung in beiden Mitschnitten.</summary>
public sealed class KennungVergleich
{
    public uint Kennung;
    public bool Erweitert;
    public uint Pgn;
    public long AnzahlA;
    public long AnzahlB;
    public bool NurInA;
    public bool NurInB;
    public int GeaenderteBytesA;
    public int GeaenderteBytesB;
    public int Auffaelligkeit;
    public int Quelle = -1;
    /// <summary>
    /// The cycle stays at -1 until it is set, and Seite prints a dash for any negative cycle.
    /// </summary>
    public double ZyklusA = -1;
    public double ZyklusB = -1;
    public byte[] BitMaskeA = new byte[8];
    public byte[] BitMaskeB = new byte[8];
    public byte[][] WerteA = new byte[8][];
    public byte[][] WerteB = new byte[8][];
    public bool[] WerteAMehr = new bool[8];
    public bool[] WerteBMehr = new bool[8];
    public string Grund = "";
}

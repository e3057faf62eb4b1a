using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// <summary>
/// Livelog-Dekodierer: bildet aus einem Rahmen mit erweiterter Kennung eine
/// Zeile der Nachrichtenliste. Für wenige bekannte PGNs wird der Inhalt als
/// Klartext gezeigt (Adressanspruch, Geschwindigkeit, Zapfwellendrehzahl,
/// Hubwerksstellung), sonst „nicht angezeigt“.
/// </summary>
public static class LivelogDekodierer
{
    public const string NichtAngezeigt = "nicht angezeigt";
    private const int ZielAlle = 255;
    private const double GeschwindigkeitKmhJeBit = 0.0036;
    private const double ZapfwelleJeBit = 0.125;
    private const double HubwerkProzentJeBit = 0.4;
    private const int GueltigMaxWort = 0xFAFF;
    private const int GueltigMaxByte = 0xFA;

    /// <summary>Die Listenzeile zu einem Rahmen, oder null für andere Rekorde.</summary>
    public static LivelogZeile Zeile(Rekord r)
    {
        if (r == null || r.Art != RekordArt.Rahmen || !r.Erweitert) return null;
        int prioritaet, ziel, quelle;
        uint pgn;
        IsobusKern.Zerlege(r.Kennung, out prioritaet, out pgn, out ziel, out quelle);
        var inhaltsart = Erlaubt(pgn);
        string inhalt = Inhalt(inhaltsart, r);
        return new LivelogZeile(r.Ms, r.Kennung, pgn, quelle, ziel, r.Laenge,
                                PgnHex(pgn), IsobusKern.PgnName(pgn),
                                ziel == ZielAlle ? "alle" : IsobusKern.Hex(ziel, 2), inhalt);
    }

    private static string PgnHex(uint pgn)
    {
        // PGNs up to 0xFFFF get four hex digits, larger ones five.
        int stellen = pgn <= 0xffff ? 4 : 5;
        return IsobusKern.Hex(pgn, stellen);
    }

    private static string Inhalt(Inhaltsart art, Rekord r)
    {
        if (art == Inhaltsart.Keiner) return NichtAngezeigt;
        byte[] d = r.Daten;
        // The length is capped at the actual data length so a reported length longer than the
        // buffer cannot read past it.
        int n = d == null ? 0 : Math.Min(r.Laenge, d.Length);
        if (art == Inhaltsart.Adressanspruch)
        {
            // An address claim is only decoded with exactly eight bytes.
            if (n != 8) return "unvollständig (" + n + " Byte)";
            var f = new byte[8];
            Array.Copy(d, f, 8);
            var name = IsobusName.Aus(f);
            return "Hersteller " + name.HerstellerText + ", Funktion " + name.FunktionText;
        }
        // The other decoded PGNs need eight bytes; shorter frames show only their hex bytes.
        if (n < 8) return "unvollständig (" + n + " Byte): " + Hex(d, n);
        return Klartext(art, d) + " · " + Hex(d, n);
    }

    private static string Klartext(Inhaltsart art, byte[] d)
    {
        if (art == Inhaltsart.Geschwindigkeit)
        {
            // Little-endian 16-bit value; example: bytes 10 27 give 0x2710 = 10000, times 0.0036 =
            // 36,0 km/h.
            long wert = d[0] | (d[1] << 8);
            // Values above 0xFAFF are treated as invalid, not converted.
            return wert > GueltigMaxWort ? "Geschwindigkeit ungültig"
                                         : "Geschwindigkeit " + Dezimal(wert * GeschwindigkeitKmhJeBit) + " km/h";
        }
        if (art == Inhaltsart.Zapfwelle)
        {
            long wert = d[0] | (d[1] << 8);
            return wert > GueltigMaxWort ? "Drehzahl ungültig"
                                         : "Drehzahl " + Dezimal(wert * ZapfwelleJeBit) + " 1/min";
        }
        // Hitch position uses one byte at 0.4 % per bit, e.g. 0xFA = 250 gives 100,0 %; above 0xFA
        // it is invalid.
        return d[0] > GueltigMaxByte ? "Stellung ungültig"
                                     : "Stellung " + Dezimal(d[0] * HubwerkProzentJeBit) + " %";
    }

    private static string Dezimal(double wert)
    {
        // A decimal comma is forced regardless of the current culture.
        return wert.ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',');
    }

    private static string Hex(byte[] d, int n)
    {
        var s = new StringBuilder();
        for (int i = 0; i < n; i++)
        {
            if (i > 0) s.Append(' ');
            s.Append(d[i].ToString("X2", CultureInfo.InvariantCulture));
        }
        return s.ToString();
    }

    private enum Inhaltsart { Keiner, Adressanspruch, Geschwindigkeit, Zapfwelle, Hubwerk }

    /// <summary>Welche Inhaltsart für eine PGN als Klartext gezeigt wird.</summary>
    private static Inhaltsart Erlaubt(uint pgn)
    {
        switch (pgn)
        {
            case IsobusKern.PgnAdressanspruch: return Inhaltsart.Adressanspruch;
            case IsobusKern.PgnRadGeschwindigkeit: case IsobusKern.PgnBodenGeschwindigkeit: case IsobusKern.PgnMaschinenGeschwindigkeit: return Inhaltsart.Geschwindigkeit;
            case 65091: case 65092: return Inhaltsart.Zapfwelle;
            case 65093: case 65094: return Inhaltsart.Hubwerk;
        }

        return Inhaltsart.Keiner;
    }
}

/// <summary>
/// Hilfen für die Darstellung (Quelle wird angereichert, sobald ihr Name im Bus
/// bekannt ist) und den Filter.
/// </summary>
public static class LivelogAnsicht
{
    /// <summary>Adresse als Hex, mit dem Gerätenamen dahinter, wenn er bekannt ist.</summary>
    public static string QuelleText(int adresse, Dictionary<int, string> geraete)
    {
        string nr = IsobusKern.Hex(adresse, 2);
        string name;
        return geraete != null && geraete.TryGetValue(adresse, out name) && name.Length > 0 ? nr + " · " + name : nr;
    }

    /// <summary>Namen der Teilnehmer je Adresse: die Funktion, sonst der Hersteller, sonst leer.</summary>
    public static Dictionary<int, string> Geraetenamen(IsobusSchnappschuss s)
    {
        var namen = new Dictionary<int, string>();
        if (s == null) return namen;
        foreach (var geraet in s.Teilnehmer)
        {
            if (geraet.Name == null) continue;
            string funktion = geraet.Name.FunktionText, hersteller = geraet.Name.HerstellerText;
            // The function text is preferred; "unbekannt" and empty texts fall through, and with
            // neither the name stays empty.
            string name = (!string.IsNullOrEmpty(funktion) && funktion != "unbekannt") ? funktion
                        : (!string.IsNullOrEmpty(hersteller) && hersteller != "unbekannt") ? hersteller : "";
            namen[geraet.Adresse] = name;
        }
        return namen;
    }

    /// <summary>Anzeigetext einer Zeile.</summary>
    public static string[] Zellen(LivelogZeile z, Dictionary<int, string> geraete)
    {
        return new[] { (z.Ms / 1000.0).ToString("F3", CultureInfo.InvariantCulture),
                       z.PgnText, z.Name, QuelleText(z.Quelle, geraete),
                       z.ZielText, z.Laenge.ToString(CultureInfo.InvariantCulture), z.Inhalt };
    }

    /// <summary>Anzeigetext einer Summenzeile; ohne bestimmbare Rate steht ein Strich.</summary>
    public static string[] ZellenSumme(LivelogSumme s, Dictionary<int, string> geraete)
    {
        double rate = s.Rate;
        return new[] { s.PgnText, s.Name, QuelleText(s.Quelle, geraete),
                       Anzeige.Zahl(s.Anzahl),
                       rate < 0 ? "–" : rate.ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',') };
    }

    /// <summary>Hinweis, wenn der Filter ein Datenmuster enthält, das hier nicht geprüft werden kann; sonst null.</summary>
    public static string Pruefe(Rahmenfilter f)
    {
        return f != null && f.Muster != null
            ? "Datenmuster (daten=) gibt es hier nicht: Die Nutzdaten werden nicht gespeichert. "
            + "Filtern geht nach pgn, quelle, zeit und kennung."
            : null;
    }

    private static bool Passt(Rahmenfilter f, Rekord probe, double ms, uint kennung)
    {
        if (f == null || f.IstLeer) return true;
        // One probe record is reused for every row; only time and identifier are set, so filters
        // on other fields see the probe's fixed values.
        probe.Ms = ms; probe.Kennung = kennung;
        return f.Passt(probe);
    }

    private static Rekord Probe() { return new Rekord { Art = RekordArt.Rahmen, Erweitert = true, HatZeit = true }; }

    public static List<LivelogZeile> Filtere(LivelogZeile[] zeilen, Rahmenfilter f)
    {
        var ergebnis = new List<LivelogZeile>();
        var probe = Probe();
        foreach (var z in zeilen) if (Passt(f, probe, z.Ms, z.Kennung)) ergebnis.Add(z);
        return ergebnis;
    }

    /// <summary>Summen werden mit Kennung und Zeit ihrer letzten Nachricht gefiltert.</summary>
    public static List<LivelogSumme> FiltereSummen(LivelogSumme[] summen, Rahmenfilter f)
    {
        var ergebnis = new List<LivelogSumme>();
        var probe = Probe();
        foreach (var s in summen) if (Passt(f, probe, s.LetzteMs, s.Kennung)) ergebnis.Add(s);
        return ergebnis;
    }

    /// <summary>Tabulatorgetrennter Text mit Kopfzeile, eine Zeile je Eintrag.</summary>
    public static string KopierText(IList<string[]> zeilen, string[] kopf)
    {
        var s = new StringBuilder();
        s.Append(string.Join("\t", kopf));
        foreach (var z in zeilen) s.Append("\r\n").Append(string.Join("\t", z));
        return s.ToString();
    }

    public static readonly string[] KopfNachrichten =
        { "Zeit (s)", "PGN", "Name", "Quelle", "Ziel", "Länge", "Inhalt" };
    public static readonly string[] KopfSumme = { "PGN", "Name", "Quelle", "Anzahl", "Rate (1/s)" };
}

/// <summary>Zeile der Nachrichtenliste mit den bereits gebildeten Spaltentexten.</summary>
public sealed class LivelogZeile
{
    public readonly double Ms;
    public readonly uint Kennung, Pgn;
    public readonly int Quelle, Ziel, Laenge;
    public readonly string PgnText, Name, ZielText, Inhalt;
    public LivelogZeile(double ms, uint kennung, uint pgn, int quelle, int ziel,
                        int laenge, string pgnText, string name, string zielText, string inhalt)
    {
        Ms = ms; Kennung = kennung; Pgn = pgn; Quelle = quelle; Ziel = ziel;
        Laenge = laenge; PgnText = pgnText; Name = name; ZielText = zielText; Inhalt = inhalt;
    }
}

/// <summary>Summenzeile einer PGN und Quelle. Die Rate ergibt sich aus Anzahl und Zeitspanne zwischen erster und letzter Nachricht, -1 wenn sie nicht bestimmbar ist.</summary>
public sealed class LivelogSumme
{
    public uint Pgn;
    public int Quelle;
    public uint Kennung;
    public string PgnText, Name;
    public long Anzahl;
    public double ErsteMs, LetzteMs;
    /// <summary>
    /// Rate needs at least two messages and a positive time span; n messages span n-1 intervals,
    /// e.g. 11 messages over 2 s give 5,0 per second.
    /// </summary>
    public double Rate { get { double d = (LetzteMs - ErsteMs) / 1000.0; return Anzahl >= 2 && d > 0 ? (Anzahl - 1) / d : -1; } }
    public LivelogSumme Kopie() { return (LivelogSumme)MemberwiseClone(); }
}

/// <summary>Schnappschuss des Livelogs für die Anzeige.</summary>
public sealed class LivelogStand
{
    public long Gesamt, Verworfen, SummenVerworfen, SeitPause;
    public bool Pausiert;
    public LivelogZeile[] Zeilen = new LivelogZeile[0];
    public LivelogSumme[] Summen = new LivelogSumme[0];
}

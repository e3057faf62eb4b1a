using System;
using System.Collections.Generic;

/// <summary>
/// Time series of one recording, collected while the decoder runs: the frame rate of all frames
/// and one track per kind of value (speed, PTO, hitch), each split into equal bins over the
/// recording, plus the markers of the recording placed on the same time axis.
/// </summary>
public sealed class Zeitverlauf
{
    /// <summary>At most this many bins, so a long recording still gives a few pixels per bin.</summary>
    public const int MaxFaecher = 200;

    /// <summary>A bin is never narrower than this, so short recordings do not split into noise.</summary>
    public const double MinFachSekunden = 0.5;

    // Rahmen werden in feinen Grundfächern gezählt; deren Anzahl ist fest, ihre Breite
    // verdoppelt sich, sobald die Aufnahme länger wird. So bleibt der Speicher gleich,
    // egal wie viele Rahmen kommen.
    private const int Grundfaecher = 20000;

    private readonly int[] grund = new int[Grundfaecher];
    private double grundMs = 1;

    private long rahmen;
    private bool hatStart;
    private double startMs;
    private double endeMs;

    // Je Art die Spur der ersten Quelle im Mitschnitt.
    private readonly Dictionary<VerlaufArt, VerlaufSpur> jeArt = new Dictionary<VerlaufArt, VerlaufSpur>();
    private List<KeyValuePair<double, string>> markenRoh = new List<KeyValuePair<double, string>>();

    // Ergebnis von Rechne; gilt, solange nichts Neues dazukommt.
    private bool veraendert = true;
    private double achsenEnde;
    private int fachanzahl;
    private double fachSekunden;
    private int[] zaehl = new int[0];
    private readonly List<VerlaufSpur> spuren = new List<VerlaufSpur>();
    private readonly List<VerlaufMarke> marken = new List<VerlaufMarke>();
    private int markenAusserhalb;

    // ---- Sammeln ----

    /// <summary>Counts one frame at the given recording time in milliseconds.</summary>
    public void NimmRahmen(double ms)
    {
        Zeit(ms);
        rahmen++;
        // Milliseconds since the first frame; a time before it is counted at the start.
        long i = (long)Math.Floor(Math.Max(0, ms - startMs) / grundMs);
        while (i >= Grundfaecher)
        {
            // Je zwei Grundfächer werden eines, die Breite verdoppelt sich.
            for (int k = 0; k < Grundfaecher / 2; k++) grund[k] = grund[2 * k] + grund[2 * k + 1];
            Array.Clear(grund, Grundfaecher / 2, Grundfaecher / 2);
            grundMs *= 2;
            i = (long)Math.Floor(Math.Max(0, ms - startMs) / grundMs);
        }
        grund[i]++;
    }

    /// <summary>
    /// Takes one decoded value. Only the first PGN and source of each kind gets a track; later
    /// ones are only counted as further sources of that track.
    /// </summary>
    public void NimmWert(VerlaufArt art, uint pgn, int quelle, double ms, double wert)
    {
        Zeit(ms);
        VerlaufSpur spur;
        if (!jeArt.TryGetValue(art, out spur))
        {
            spur = new VerlaufSpur(art, pgn, quelle);
            jeArt[art] = spur;
        }
        if (spur.Pgn != pgn || spur.Quelle != quelle)
        {
            spur.ZaehleQuelle(pgn, quelle);
            return;
        }
        spur.Nimm(Math.Max(0, ms - startMs) / 1000.0, wert);
    }

    /// <summary>
    /// Takes the markers of the recording as pairs of recording time in milliseconds and text.
    /// Markers outside the recorded time are not drawn, only counted in MarkenAusserhalb.
    /// </summary>
    public void UebernimmMarkenMs(List<KeyValuePair<double, string>> neu)
    {
        markenRoh = new List<KeyValuePair<double, string>>(neu);
        veraendert = true;
    }

    private void Zeit(double ms)
    {
        // The first time seen is the start of the axis; the last one its end.
        if (!hatStart)
        {
            startMs = ms;
            endeMs = ms;
            hatStart = true;
        }
        endeMs = Math.Max(endeMs, ms);
        veraendert = true;
    }

    // ---- Abfragen ----

    /// <summary>True when no frame was counted at all.</summary>
    public bool IstLeer { get { return rahmen == 0; } }

    /// <summary>The value tracks in the order speed, PTO, hitch; a kind without values has none.</summary>
    public List<VerlaufSpur> Spuren { get { Rechne(); return spuren; } }

    public int Fachanzahl { get { Rechne(); return fachanzahl; } }

    /// <summary>Width of one bin; Fachanzahl bins fill the axis exactly.</summary>
    public double FachSekunden { get { Rechne(); return fachSekunden; } }

    /// <summary>
    /// Length of the axis in seconds from the first to the last frame. A recording of a single
    /// instant gets an axis of MinFachSekunden.
    /// </summary>
    public double AchsenEnde { get { Rechne(); return achsenEnde; } }

    /// <summary>Markers inside the axis, sorted by time.</summary>
    public List<VerlaufMarke> Marken { get { Rechne(); return marken; } }

    /// <summary>Number of markers before the first or after the last frame.</summary>
    public int MarkenAusserhalb { get { Rechne(); return markenAusserhalb; } }

    /// <summary>
    /// Frames per second in the given bin. False when the recording has too few frames for a
    /// rate: fewer than two, or all at the same time.
    /// </summary>
    public bool Rate(int fach, out double wert)
    {
        Rechne();
        wert = 0;
        if (!RateMoeglich) return false;
        wert = zaehl[fach] / fachSekunden;
        return true;
    }

    /// <summary>Smallest and largest frame rate over all bins; false as in Rate.</summary>
    public bool RateBereich(out double klein, out double gross)
    {
        Rechne();
        klein = 0;
        gross = 0;
        if (!RateMoeglich) return false;
        klein = double.MaxValue;
        gross = double.MinValue;
        for (int n = 0; n < fachanzahl; n++)
        {
            double r = zaehl[n] / fachSekunden;
            klein = Math.Min(klein, r);
            gross = Math.Max(gross, r);
        }
        return true;
    }

    private bool RateMoeglich { get { return rahmen >= 2 && endeMs > startMs; } }

    /// <summary>Bin of a time in seconds; a time on or after the axis end falls into the last bin.</summary>
    internal static int FachVon(double sekunden, double fachSek, int anzahl)
    {
        return Math.Max(0, Math.Min(anzahl - 1, (int)Math.Floor(sekunden / fachSek)));
    }

    // ---- Rechnen ----

    private void Rechne()
    {
        if (!veraendert) return;
        veraendert = false;

        double laenge = hatStart ? (endeMs - startMs) / 1000.0 : 0;
        achsenEnde = laenge > 0 ? laenge : MinFachSekunden;
        // So viele Fächer wie die Mindestbreite erlaubt, höchstens MaxFaecher; sie teilen die
        // Achse genau, z.B. 100 s gibt 200 Fächer zu 0,5 s, 1000 s gibt 200 zu 5 s.
        fachanzahl = Math.Max(1, Math.Min(MaxFaecher, (int)Math.Floor(achsenEnde / MinFachSekunden)));
        fachSekunden = achsenEnde / fachanzahl;

        // Ein Grundfach zählt zu dem Fach, in dem seine Mitte liegt.
        zaehl = new int[fachanzahl];
        for (int i = 0; i < Grundfaecher; i++)
        {
            if (grund[i] == 0) continue;
            zaehl[FachVon((i + 0.5) * grundMs / 1000.0, fachSekunden, fachanzahl)] += grund[i];
        }

        spuren.Clear();
        foreach (VerlaufArt art in new VerlaufArt[] { VerlaufArt.Geschwindigkeit, VerlaufArt.Zapfwelle, VerlaufArt.Hubwerk })
        {
            VerlaufSpur spur;
            if (!jeArt.TryGetValue(art, out spur)) continue;
            spur.Ordne(achsenEnde, fachanzahl);
            spuren.Add(spur);
        }

        marken.Clear();
        markenAusserhalb = 0;
        List<KeyValuePair<double, string>> innen = new List<KeyValuePair<double, string>>();
        foreach (KeyValuePair<double, string> m in markenRoh)
        {
            // Same computation as the axis end, so a marker at the last frame lies on the axis.
            double sek = (m.Key - startMs) / 1000.0;
            if (IstLeer || sek < 0 || sek > achsenEnde) markenAusserhalb++;
            else innen.Add(new KeyValuePair<double, string>(sek, m.Value));
        }
        // Stabil nach Zeit: gleiche Zeiten behalten die Reihenfolge der Datei.
        for (int i = 0; i < innen.Count; i++)
        {
            int k = i;
            while (k > 0 && marken[k - 1].Sekunden > innen[i].Key) k--;
            marken.Insert(k, new VerlaufMarke(innen[i].Key, innen[i].Value ?? ""));
        }
    }
}

/// <summary>
/// One value track of the time series: the values of the first PGN and source of one kind,
/// with mean, smallest and largest value per bin.
/// </summary>
public sealed class VerlaufSpur
{
    /// <summary>
    /// A run of empty bins is bridged while the value stayed away no longer than this many of
    /// its usual intervals; a longer absence is a gap.
    /// </summary>
    public const double BrueckenFaktor = 2;

    public readonly VerlaufArt Art;
    public readonly string Name;
    public readonly string Einheit;
    public readonly int Dezimalen;
    public readonly uint Pgn;
    public readonly int Quelle;

    // Rohwerte: Sekunden seit dem ersten Rahmen und Wert.
    private readonly List<double> zeiten = new List<double>();
    private readonly List<double> werte = new List<double>();
    private readonly HashSet<long> andere = new HashSet<long>();

    // Je Fach, gefüllt von Ordne.
    private int[] anzahl = new int[0];
    private double[] summe = new double[0];
    private double[] klein = new double[0];
    private double[] gross = new double[0];
    private double achse = Zeitverlauf.MinFachSekunden;
    private double abstand;

    internal VerlaufSpur(VerlaufArt art, uint pgn, int quelle)
    {
        Art = art;
        Pgn = pgn;
        Quelle = quelle;
        // Names and units as in the report: km/h with 2 decimals, 1/min and % with 1.
        switch (art)
        {
            case VerlaufArt.Geschwindigkeit: Name = "Geschwindigkeit"; Einheit = "km/h"; Dezimalen = 2; break;
            case VerlaufArt.Zapfwelle: Name = "Zapfwelle"; Einheit = "1/min"; Dezimalen = 1; break;
            default: Name = "Hubwerk"; Einheit = "%"; Dezimalen = 1; break;
        }
    }

    /// <summary>Number of other PGN/source pairs of the same kind that are not shown.</summary>
    public int WeitereQuellen { get { return andere.Count; } }

    internal void ZaehleQuelle(uint pgn, int quelle)
    {
        andere.Add(((long)pgn << 8) | (long)(quelle & 0xFF));
    }

    internal void Nimm(double sekunden, double wert)
    {
        zeiten.Add(sekunden);
        werte.Add(wert);
    }

    /// <summary>Sorts the values into fach bins over 0..achsenEnde seconds.</summary>
    internal void Ordne(double achsenEnde, int fach)
    {
        achse = achsenEnde;
        double breite = achsenEnde / fach;
        anzahl = new int[fach];
        summe = new double[fach];
        klein = new double[fach];
        gross = new double[fach];
        for (int i = 0; i < zeiten.Count; i++)
        {
            int n = Zeitverlauf.FachVon(zeiten[i], breite, fach);
            double w = werte[i];
            if (anzahl[n] == 0) { klein[n] = w; gross[n] = w; }
            else { klein[n] = Math.Min(klein[n], w); gross[n] = Math.Max(gross[n], w); }
            summe[n] += w;
            anzahl[n]++;
        }
        abstand = UeblicherAbstand();
    }

    /// <summary>Median of the intervals between successive values; 0 with fewer than two times.</summary>
    private double UeblicherAbstand()
    {
        List<double> t = new List<double>(zeiten);
        t.Sort();
        List<double> d = new List<double>();
        for (int i = 1; i < t.Count; i++) if (t[i] > t[i - 1]) d.Add(t[i] - t[i - 1]);
        if (d.Count == 0) return 0;
        d.Sort();
        return d.Count % 2 == 1 ? d[d.Count / 2] : (d[d.Count / 2 - 1] + d[d.Count / 2]) / 2;
    }

    public bool Hat(int fach) { return anzahl[fach] > 0; }
    public double Mittel(int fach) { return summe[fach] / anzahl[fach]; }
    public double Min(int fach) { return klein[fach]; }
    public double Max(int fach) { return gross[fach]; }

    /// <summary>Smallest and largest value in the first fach bins; false when they hold none.</summary>
    public bool Bereich(int fach, out double kleinster, out double groesster)
    {
        kleinster = 0;
        groesster = 0;
        bool hat = false;
        for (int n = 0; n < fach; n++)
        {
            if (!Hat(n)) continue;
            kleinster = hat ? Math.Min(kleinster, klein[n]) : klein[n];
            groesster = hat ? Math.Max(groesster, gross[n]) : gross[n];
            hat = true;
        }
        return hat;
    }

    /// <summary>
    /// Largest step between two filled bins that still counts as connected, when the axis is
    /// split into fach bins: 1 joins only neighbours. With bins narrower than the usual interval
    /// of the message, empty bins between two messages are normal and bridged, e.g. every 1 s
    /// in 0,5 s bins gives 4.
    /// </summary>
    public int Brueckenweite(int fach)
    {
        double breite = achse / fach;
        return Math.Max(1, (int)Math.Ceiling(BrueckenFaktor * abstand / breite - 1e-9));
    }

    /// <summary>True when the line is broken somewhere between the first and the last value.</summary>
    public bool HatLuecken(int fach)
    {
        int weite = Brueckenweite(fach);
        int letzter = -1;
        for (int n = 0; n < fach; n++)
        {
            if (!Hat(n)) continue;
            if (letzter >= 0 && n - letzter > weite) return true;
            letzter = n;
        }
        return false;
    }
}

/// <summary>One marker on the time axis: seconds since the first frame and its text.</summary>
public sealed class VerlaufMarke
{
    public readonly double Sekunden;
    public readonly string Text;

    public VerlaufMarke(double sekunden, string text)
    {
        Sekunden = sekunden;
        Text = text;
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

// Füttert die Anzeige aus einer Aufnahme, genau wie der CAN-Adapter: Rekords in Paketen an
// Messdaten.Verbuche, Zeit anhand der mitgeschriebenen Zeitstempel.
public sealed class Abspielquelle
{
    /// <summary>
    /// At most every 20 ms or every 200 records, one package goes to the model, as the live adapter
    /// does.
    /// </summary>
    private const int PaketMs = 20;       // alle 20 ms ins Messmodell
    private const int PaketMax = 200;     // spätestens bei 200 Rekords ein Paket
    private const int SchlafMs = 5;       // Warteschritt bis zum nächsten fälligen Rekord
    /// <summary>
    /// Scaled by tempo when compared with raw timestamps, so at speed 2 a gap over 4000 ms is cut
    /// down.
    /// </summary>
    private const double MaxLueckeMs = 2000d; // eine längere Lücke wird nicht abgewartet

    private readonly string pfad;
    private readonly Messdaten daten;
    private readonly double tempo;
    private Thread faden = null;
    private volatile bool stoppen = false;
    private volatile bool laeuft = false;
    private volatile bool zuEnde = false;
    private volatile string fehler = null;
    private long abgespielt = 0;

    public Abspielquelle(string pfad, Messdaten daten, double tempo)
    {
        this.pfad = pfad;
        this.daten = daten;
        // Zero or negative speeds fall back to normal speed.
        this.tempo = tempo > 0d ? tempo : 1d;
    }

    public Abspielquelle(string pfad, Messdaten daten) : this(pfad, daten, 1d) { }

    public string Pfad { get { return pfad; } }
    public bool Laeuft { get { return laeuft; } }
    public bool ZuEnde { get { return zuEnde; } }
    public string Fehler { get { return fehler; } }
    public long Abgespielt { get { return Interlocked.Read(ref abgespielt); } }

    public void Starte()
    {
        // Only one thread per instance; a second Starte does nothing, even after the end.
        if (faden != null) return;
        laeuft = true;
        faden = new Thread(Lauf);
        faden.IsBackground = true;
        faden.Name = "misaZa-Demo";
        faden.Start();
    }

    // Hält die Wiedergabe an und wartet bis zu zwei Sekunden auf den Faden.
    public void Stoppe()
    {
        stoppen = true;
        Thread f = faden;
        // Join is skipped on the playback thread itself, where it would wait on itself; after two
        // seconds Stoppe returns even if the thread is still running.
        if (f != null && !ReferenceEquals(f, Thread.CurrentThread)) f.Join(2000);
    }

    private void Lauf()
    {
        try
        {
            // Eine neue Sitzung ohne Mitschnittpfad; die Laufzeit zählt ab jetzt.
            daten.NeueAufnahme("");
            daten.MarkiereLaeuft(DateTime.Now);
            Spiele();
        }
        catch (IOException e)
        {
            fehler = "Der Demo-Mitschnitt lässt sich nicht lesen: " + e.Message;
        }
        catch (UnauthorizedAccessException e)
        {
            fehler = "Der Demo-Mitschnitt lässt sich nicht lesen: " + e.Message;
        }
        catch (Exception e)
        {
            fehler = "Die Wiedergabe ist unerwartet abgebrochen: " + e.GetType().Name + ": " + e.Message;
        }
        finally
        {
            // Set in every case, so the UI can see the end even after an error.
            zuEnde = true;
            laeuft = false;
        }
    }

    private void Spiele()
    {
        // The writer goes to TextWriter.Null: nothing is written, but Verbuche still gets a
        // counter and a last time like in a live recording.
        TrcSchreiber nichts = new TrcSchreiber(TextWriter.Null);
        LeseStatistik stat = new LeseStatistik();
        List<Rekord> paket = new List<Rekord>();
        Stopwatch uhr = Stopwatch.StartNew();
        double beginn = double.NaN;  // Zeitstempel des ersten Rekords
        double vorherige = 0;        // letzter Rohzeitstempel, erkennt Lücken
        long letztesPaket = 0;       // Wanduhr-Zeit des letzten Verbuchens
        foreach (Rekord r in TrcLeser.Lese(pfad, stat))
        {
            if (stoppen) return;
            // Eine lange Lücke wird auf eine kurze Pause verkürzt.
            if (double.IsNaN(beginn)) { beginn = r.Ms; }
            else if (r.Ms - vorherige > MaxLueckeMs * tempo) { beginn += (r.Ms - vorherige) - MaxLueckeMs * tempo; }
            vorherige = r.Ms;
            double faellig = (r.Ms - beginn) / tempo;
            // Before waiting, the current package is handed over so the display doesn't fall
            // behind during the pause.
            if (faellig > uhr.ElapsedMilliseconds)
            {
                Gib(paket, nichts);
                if (!Warte(uhr, faellig)) return;
                letztesPaket = uhr.ElapsedMilliseconds;
            }
            // Timestamps are made relative to the shifted start, so playback starts at 0 and long
            // gaps stay cut.
            r.Ms = r.Ms - beginn;
            nichts.Nummer++;
            nichts.LetzteMs = r.Ms;
            paket.Add(r);
            if (paket.Count >= PaketMax || uhr.ElapsedMilliseconds - letztesPaket >= PaketMs)
            {
                Gib(paket, nichts);
                letztesPaket = uhr.ElapsedMilliseconds;
            }
        }
        // The rest of the package; read errors or an empty file are reported only after the whole
        // file has been read.
        Gib(paket, nichts);
        if (stat.FormatFehler.Length > 0)
            fehler = "Der Demo-Mitschnitt ist nicht lesbar: " + stat.FormatFehler;
        else if (stat.Rahmen == 0)
            fehler = "Der Demo-Mitschnitt enthält keine Rahmen.";
    }

    // true, wenn der Fälligkeitszeitpunkt erreicht wurde; false, wenn Stoppen kam.
    private bool Warte(Stopwatch uhr, double faellig)
    {
        while (uhr.ElapsedMilliseconds < faellig)
        {
            if (stoppen) return false;
            Thread.Sleep(SchlafMs);
        }
        return true;
    }

    // Übergibt ein Paket an das Messmodell.
    private void Gib(List<Rekord> paket, TrcSchreiber trc)
    {
        if (paket.Count == 0) return;
        // The model gets its own copy because the list is reused at once.
        List<Rekord> kopie = new List<Rekord>(paket);
        paket.Clear();
        daten.Verbuche(kopie, trc);
        Interlocked.Add(ref abgespielt, kopie.Count);
    }
}

/*
 * Runs one recording on a background thread. It opens the adapter, writes a .trc and a .log, and
 * reads until Stoppe, a full disk or a failure. The result is then left in Ausgang and Bild.
 * Counters and file size are shared with the Messdaten model under its Sperre lock. Call order is
 * Starte, then Stoppe to set the flag, then Warte to join.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;

// Hintergrund-Thread: Verbinden, lesen, mitschreiben - mit Speicherprüfung.
public sealed class Aufnahme
{
    private const long FlushIntervallMs = 1000;
    private const long SpeicherIntervallMs = 5000;

    private readonly Messdaten z;
    private readonly string trcPfad;
    private Thread thread;
    private volatile bool abbruch = false;
    private volatile bool nimmtAuf = false;
    /// <summary>
    /// Stays true after the end, unlike nimmtAuf, so callers can tell whether recording ever began.
    /// </summary>
    private volatile bool warAufnahme = false;
    private StreamWriter trc = null;
    private StreamWriter protokoll = null;
    /// <summary>
    /// Set by the worker thread. It stays Gestoppt when the loop ends through Stoppe.
    /// </summary>
    public Ausgang Ausgang = Ausgang.Gestoppt;
    private TrcSchreiber schreiberAktiv = null;
    // Einordnung des Fehlers, mit dem der Thread abbrach.
    public Fehlerbild Bild;

    public Aufnahme(Messdaten z, string trcPfad)
    {
        this.z = z;
        this.trcPfad = trcPfad;
    }

    public string TrcPfad { get { return trcPfad; } }
    /// <summary>
    /// False before Starte.
    /// </summary>
    public bool Laeuft { get { return thread != null && thread.IsAlive; } }
    public bool NimmtAuf { get { return nimmtAuf; } }
    public bool WarAufnahme { get { return warAufnahme; } }

    public void Starte()
    {
        thread = new Thread(Lauf);
        thread.IsBackground = true;
        thread.Start();
    }

    public void Stoppe()
    {
        abbruch = true;
    }

    // true, falls der Thread innerhalb der Zeit beendet wurde.
    public bool Warte(int ms)
    {
        // Also true when the thread was never started.
        return thread == null || thread.Join(ms);
    }

    // Der Rechner bleibt wach, solange mitgehört wird.
    private void Lauf()
    {
        try
        {
            // SetThreadExecutionState applies to the calling thread, so waking and releasing both
            // happen on this thread.
            Energie.Wach(true);
            try
            {
                Verbinde();
                LeseSchleife();
            }
            catch (AdapterGetrenntException e)
            {
                // A lost adapter gets its own outcome, and its message is passed on without the
                // "FEHLER:" prefix.
                Ausgang = Ausgang.Getrennt;
                Bild = Fehlertexte.Klassifiziere(e);
                z.Melde(e.Message);
            }
            catch (Exception e)
            {
                Ausgang = Ausgang.Fehler;
                Bild = Fehlertexte.Klassifiziere(e);
                z.Melde("FEHLER: " + e.Message);
            }
            finally
            {
                // Also runs when Verbinde failed early, when trc may still be null.
                Abschluss();
            }
        }
        finally
        {
            Energie.Wach(false);
        }
    }

    private void Verbinde()
    {
        // Creates the day folder first, because both writers below fail without it.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(trcPfad)));
        // The log sits beside the .trc with a .log extension and overwrites an existing one.
        protokoll = new StreamWriter(Path.ChangeExtension(trcPfad, ".log"), false, Encoding.UTF8);
        // The setter takes the model's locks itself, so Melde doesn't write to a half-set stream.
        z.Protokoll = protokoll;

        byte[] firmwareInfo = DciAdapter.OeffneUndPruefe();
        string firmware, bootloader, seriennummer;
        DciAdapter.FirmwareDaten(firmwareInfo, out firmware, out bootloader, out seriennummer);
        z.SetzeFirmware(firmware, bootloader, seriennummer);
        DciAdapter.Konfiguriere();
        // The .trc is created only after the adapter is open and configured, so a failed connect
        // leaves no recording file.
        trc = new StreamWriter(trcPfad, false, Encoding.ASCII);
        TrcSchreiber schreiber = new TrcSchreiber(trc);
        DateTime jetzt = DateTime.Now;
        schreiber.Kopf(jetzt);
        DciAdapter.SchalteNurHoeren();
        // Uses the same timestamp as the file header, so the display and the file agree on the
        // start.
        z.MarkiereLaeuft(jetzt);
        // The writer is stored before the flags go up, so the read loop never sees null.
        schreiberAktiv = schreiber;
        warAufnahme = true;
        nimmtAuf = true;
        z.Melde("Mithören läuft (Nur Hören), bis „Aufnahme stoppen“, Fenster schließen oder Adapter abziehen.");
    }

    // Liest bis zum Stopp; schreibt regelmäßig weg und prüft den freien Platz.
    private void LeseSchleife()
    {
        byte[] puffer = new byte[4096];
        Stopwatch uhrFlush = Stopwatch.StartNew();
        Stopwatch uhrSpeicher = Stopwatch.StartNew();
        while (!abbruch)
        {
            int bytes = DciAdapter.Lies(puffer);
            if (bytes > 0)
            {
                // Each record is written to the file first and then counted in the model with the
                // same writer.
                List<Rekord> rekords = RekordZerleger.Zerlege(puffer, bytes);
                foreach (Rekord rec in rekords)
                    schreiberAktiv.Schreibe(rec);
                z.Verbuche(rekords, schreiberAktiv);
            }

            if (uhrFlush.ElapsedMilliseconds >= FlushIntervallMs)
            {
                uhrFlush.Reset();
                uhrFlush.Start();
                trc.Flush();
                // Under the model's lock, because the display reads DateiBytes from another
                // thread.
                lock (z.Sperre) { z.DateiBytes = trc.BaseStream.Length; }
            }
            if (uhrSpeicher.ElapsedMilliseconds >= SpeicherIntervallMs)
            {
                uhrSpeicher.Reset();
                uhrSpeicher.Start();
                // Returning here ends the loop normally, so Abschluss closes the files with
                // Ausgang already set to Speicher.
                if (PlatteVoll()) return; // sauber beenden, Datei bleibt gültig
            }
        }
    }

    // Unter 50 MB freiem Platz am Ziel wird die Aufnahme sauber beendet.
    private bool PlatteVoll()
    {
        long frei = Speicherpruefung.FreiBytes(trcPfad);
        // A negative value means the free space is unknown and does not stop the recording.
        if (frei < 0 || frei >= Speicherpruefung.MindestFreiLaufend) return false;
        Ausgang = Ausgang.Speicher;
        // Integer division shows whole megabytes: 30.7 MB shows 30.
        z.Melde("Datenträger fast voll (" + frei / (1024L * 1024) + " MB frei): Aufnahme wird sauber beendet.");
        return true;
    }

    private void Abschluss()
    {
        // A failing adapter shutdown is only reported, so the files below are still closed.
        try { DciAdapter.Beende(); }
        catch (Exception e) { z.Melde("Beenden des Adapters fehlgeschlagen: " + e.Message); }
        nimmtAuf = false;
        // Read under the lock so the summary line sees one consistent set of counters.
        lock (z.Sperre)
        {
            z.Melde("Ergebnis: " + z.Rahmen + " Rahmen, " + z.Fehlermeldungen + " Fehlermeldungen, Rx-Fehlerzähler max " + z.RxMax
                + ", Tx-Fehlerzähler max " + z.TxMax + ", Überläufe " + z.Ueberlaeufe + ", FD-Rahmen " + z.FdRahmen
                + ", RTR " + z.Rtr + ", unbekannte Rekords " + z.Unbekannt + ", defekte Rekords " + z.Defekt + ", Bus zuletzt " + z.BusZustand);
        }
        SchliesseTrc();
        // Cleared before the stream is closed, so later Melde calls no longer write into it. The
        // final trc messages above still reach the log.
        z.Protokoll = null;
        if (protokoll != null)
        {
            try { protokoll.Close(); }
            catch (IOException e) { z.Melde("Protokolldatei konnte nicht geschlossen werden: " + e.Message); }
        }
    }

    private void SchliesseTrc()
    {
        if (trc == null) return;
        try { trc.Close(); z.Melde("Mitschnitt: " + trcPfad); }
        catch (IOException e) { z.Melde("Mitschnitt konnte nicht sauber geschlossen werden: " + e.Message); }
        // The final size comes from disk; on IOException the last size taken during the loop
        // remains.
        try { long n = new FileInfo(trcPfad).Length; lock (z.Sperre) { z.DateiBytes = n; } }
        catch (IOException) { }
    }
}

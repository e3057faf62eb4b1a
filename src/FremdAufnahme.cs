/*
 * Records from an IBusquelle on a background thread. Starte launches Lauf, which opens the .log
 * file, then the source, then writes the .trc header, and reads batches until Stoppe sets abbruch
 * or free disk space drops below the running minimum. Each batch is written to the .trc and passed
 * to z.Verbuche; the file is flushed and its size published about once a second. Exceptions set
 * Bild and Ausgang, and Abschluss then closes the source, reports the totals and closes both
 * files, each step guarded on its own. The volatile flags let another thread poll the progress.
 */
using System;

/// <summary>
/// Nimmt von einer Busquelle auf: die Rahmen gehen ins .trc, die Meldungen ins .log.
/// </summary>
public sealed class FremdAufnahme
{
    private readonly Messdaten z;
    private readonly string trcPfad;
    private readonly IBusquelle quelle;
    private System.Threading.Thread thread;
    public Fehlerbild Bild;
    /// <summary>
    /// Set by Stoppe from another thread. It is checked after the source opens and once per loop
    /// pass, so a stop takes effect after the current Lies returns.
    /// </summary>
    private volatile bool abbruch = false;
    private volatile bool nimmtAuf = false;
    /// <summary>
    /// Stays true after the recording ends, unlike nimmtAuf, which Abschluss clears.
    /// </summary>
    private volatile bool warAufnahme = false;
    private readonly object startSperre = new object();
    private System.IO.StreamWriter trc = null;
    private System.IO.StreamWriter protokoll = null;
    private TrcSchreiber schreiber = null;
    private const long FlushIntervallMs = 1000;
    private const long SpeicherIntervallMs = 5000;

    /// <summary>
    /// Stays Gestoppt on a normal stop. Lauf sets Getrennt or Fehler, and PlatteVoll sets Speicher.
    /// </summary>
    public volatile Ausgang Ausgang = Ausgang.Gestoppt;

    public FremdAufnahme(Messdaten z, string trcPfad, IBusquelle quelle)
    {
        this.z = z;
        this.trcPfad = trcPfad;
        this.quelle = quelle;
    }
    public string TrcPfad { get { return trcPfad; } }
    public bool Laeuft { get { return thread != null && thread.IsAlive; } }
    public bool NimmtAuf { get { return nimmtAuf; } }
    public bool WarAufnahme { get { return warAufnahme; } }

    /// <summary>
    /// The lock and null check make start one-shot: a second call does nothing, even after the
    /// thread has ended.
    /// </summary>
    public void Starte()
    {
        lock (startSperre)
        {
            if (thread != null) return;
            thread = new System.Threading.Thread(Lauf) { IsBackground = true };
            thread.Start();
        }
    }

    public void Stoppe() { abbruch = true; }
    /// <summary>
    /// Returns true if the thread was never started or ended within ms milliseconds.
    /// </summary>
    public bool Warte(int ms) { return thread == null || thread.Join(ms); }

    /// <summary>
    /// The outer finally turns Energie.Wach off even if Abschluss throws. AdapterGetrenntException
    /// is caught before the general handler so it maps to Getrennt.
    /// </summary>
    private void Lauf()
    {
        try
        {
            Energie.Wach(true);
            try
            {
                if (Verbinde()) LeseSchleife();
            }
            catch (AdapterGetrenntException ex) { Bild = FremdFehlertexte.Klassifiziere(ex); Ausgang = Ausgang.Getrennt; z.Melde(ex.Message); }
            catch (Exception ex) { Bild = FremdFehlertexte.Klassifiziere(ex); Ausgang = Ausgang.Fehler; z.Melde("FEHLER: " + ex.Message); }
            finally { Abschluss(); }
        }
        finally { Energie.Wach(false); }
    }

    /// <summary>
    /// Returns false only when stopped after the source opened. In that case no .trc is created,
    /// and SchliesseTrc skips it.
    /// </summary>
    private bool Verbinde()
    {
        // GetFullPath ensures a bare file name still yields a directory to create.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(trcPfad)));
        // log zuerst: Fehlt hier der Platz, kommt die Nennung samt Firmware noch ins Protokoll statt still zu verschwinden.
        protokoll = new System.IO.StreamWriter(System.IO.Path.ChangeExtension(trcPfad, ".log"), false, System.Text.Encoding.UTF8);
        z.Protokoll = protokoll;
        z.Melde("Adapter: " + quelle.Bezeichnung);

        quelle.Oeffne();
        if (abbruch) { z.Melde("Aufnahme vor dem Start abgebrochen."); return false; }

        z.SetzeFirmware(quelle.Firmware, null, null);
        // The .trc is created anew (no append) with ASCII encoding, after the firmware is
        // recorded.
        trc = new System.IO.StreamWriter(trcPfad, false, System.Text.Encoding.ASCII);
        schreiber = new TrcSchreiber(trc);
        var jetzt = DateTime.Now;
        schreiber.Kopf(jetzt);
        z.MarkiereLaeuft(jetzt);
        // Both flags are set only after the header is written and the running time is marked.
        warAufnahme = true;
        nimmtAuf = true;
        z.Melde("Mithören läuft (Nur Hören), bis „Aufnahme stoppen“, Fenster schließen oder Adapter abziehen.");
        return true;
    }

    private void LeseSchleife()
    {
        var flushUhr = System.Diagnostics.Stopwatch.StartNew();
        var speicherUhr = System.Diagnostics.Stopwatch.StartNew();
        while (!abbruch)
        {
            // Each pass starts with a fresh list, so a batch is never booked twice.
            var liste = new System.Collections.Generic.List<Rekord>();
            // Auch bei einer Ausnahme wird der gesammelte Stapel erst gebucht.
            try { quelle.Lies(liste); }
            finally { Verbuche(liste); }
            // After each flush, the stream length is published as DateiBytes under z.Sperre.
            if (flushUhr.ElapsedMilliseconds >= FlushIntervallMs) { flushUhr.Reset(); flushUhr.Start(); trc.Flush(); lock (z.Sperre) z.DateiBytes = trc.BaseStream.Length; }
            // The disk check runs every 5 s. Returning ends the loop, and Lauf then runs
            // Abschluss.
            if (speicherUhr.ElapsedMilliseconds >= SpeicherIntervallMs) { speicherUhr.Reset(); speicherUhr.Start(); if (PlatteVoll()) return; }
        }
    }

    private void Verbuche(System.Collections.Generic.List<Rekord> liste)
    {
        if (liste.Count == 0) return;
        foreach (var r in liste) schreiber.Schreibe(r);
        z.Verbuche(liste, schreiber);
    }

    /// <summary>
    /// A negative free-space value does not stop the recording. Example message: 52,428,800 free
    /// bytes shows as 50 MB through integer division.
    /// </summary>
    private bool PlatteVoll()
    {
        long frei = Speicherpruefung.FreiBytes(trcPfad);
        if (frei < 0 || frei >= Speicherpruefung.MindestFreiLaufend) return false;
        Ausgang = Ausgang.Speicher;
        z.Melde("Datenträger fast voll (" + frei / (1024 * 1024) + " MB frei): Aufnahme wird sauber beendet.");
        return true;
    }

    /// <summary>
    /// Each step has its own try, so a failure while closing the source or reporting still lets
    /// both files close. nimmtAuf is cleared before the summary is reported.
    /// </summary>
    private void Abschluss()
    {
        try { quelle.Schliesse(); } catch (Exception ex) { z.Melde("Beenden des Adapters fehlgeschlagen: " + ex.Message); }
        string schliessFehler = null;
        try { schliessFehler = quelle.SchliessFehler; } catch (Exception ex) { schliessFehler = "Schließfehler nicht lesbar: " + ex.Message; }
        if (schliessFehler != null) z.Melde("Adapter nicht sauber beendet: " + schliessFehler);
        nimmtAuf = false;
        try
        {
            lock (z.Sperre) z.Melde("Ergebnis: " + z.Rahmen + " Rahmen, " + z.Fehlermeldungen + " Fehlermeldungen, Rx-Fehlerzähler max " + z.RxMax
                + ", Tx-Fehlerzähler max " + z.TxMax + ", Überläufe " + z.Ueberlaeufe + ", FD-Rahmen " + z.FdRahmen + ", RTR " + z.Rtr
                + ", unbekannte Rekords " + z.Unbekannt + ", defekte Rekords " + z.Defekt + ", Bus zuletzt " + z.BusZustand);
        }
        catch (Exception ex) { z.Melde("Ergebnis konnte nicht gemeldet werden: " + ex.Message); }
        SchliesseTrc();
        // The log writer is detached from z.Protokoll before it is closed.
        try { z.Protokoll = null; } catch (Exception ex) { z.Melde("Protokoll konnte nicht abgehängt werden: " + ex.Message); }
        if (protokoll != null)
        {
            try { protokoll.Close(); }
            catch (Exception ex) { z.Melde("Protokolldatei konnte nicht geschlossen werden: " + ex.Message); }
        }
    }

    /// <summary>
    /// After closing, the length is read from the file on disk, so DateiBytes ends at the final
    /// size.
    /// </summary>
    private void SchliesseTrc()
    {
        if (trc == null) return;
        try { trc.Close(); z.Melde("Mitschnitt: " + trcPfad); }
        catch (Exception ex) { z.Melde("Mitschnitt konnte nicht sauber geschlossen werden: " + ex.Message); }
        try {
            var datei = new System.IO.FileInfo(trcPfad);
            lock (z.Sperre) z.DateiBytes = datei.Length;
        }
        catch (Exception ex) { z.Melde("Größe des Mitschnitts nicht lesbar: " + ex.Message); }
    }
}

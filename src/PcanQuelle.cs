/*
 * Reads CAN frames from a PEAK adapter through IPcanBibliothek at 250 kbit/s. Oeffne enables
 * listen-only, opens the channel and then reads the setting back, closing the channel again if it
 * is not confirmed. Lies is then called repeatedly to append records, and Schliesse releases the
 * channel once. Driver errors, echoes and disconnects become exceptions. Overruns and bus-state
 * changes become records in the output list.
 */
using System;
using System.Collections.Generic;
using System.Threading;

/// Liest einen PEAK-Adapter über PCAN-Basic mit, nur hörend, bei 250 kbit/s.
///
/// Nur-Hören wird vor dem Öffnen gesetzt und danach zurückgelesen; ohne Bestätigung wird der
/// Kanal geschlossen. Meldet der Adapter ein Echo, hat er selbst gesendet, und das Lesen bricht ab.
public sealed class PcanQuelle : IBusquelle {
    /// <summary>
    /// Caps one Lies call at 512 driver reads, so a busy bus cannot keep the caller in the loop
    /// indefinitely.
    /// </summary>
    const int MaxProLesen = 512;
    const int PausenMs = 2;
    const ulong MikrosProMilli = 1000UL;
    /// <summary>
    /// One overflow step of the millisecond counter is 2^32 milliseconds.
    /// </summary>
    const ulong MilliUeberlaufSchritt = 0x100000000UL;
    const int MaxLaenge = 8;

    readonly IPcanBibliothek bib;
    readonly string name;
    readonly ushort kanal;
    /// <summary>
    /// Stays empty until Oeffne has confirmed listen-only.
    /// </summary>
    string firmware = "";
    bool offen = true;
    /// <summary>
    /// True only between a successful open and Beende, so the driver's uninitialize is called at
    /// most once per open.
    /// </summary>
    bool initialisiert = false;
    string schliessFehler = null;
    uint letzterBusStatus = 0;

    public PcanQuelle(IPcanBibliothek bib, string name, ushort kanal) {
        this.bib = bib;
        this.name = name;
        this.kanal = kanal;
    }

    public string Bezeichnung => name;
    public string Firmware => firmware;
    public string SchliessFehler => schliessFehler;

    public void Oeffne() {
        // Listen-only is set before the channel is opened, so the adapter is never active on the
        // bus in a sending mode.
        uint r = bib.SetzeNurHoeren(kanal);
        if (r != 0) throw new NurHoerenException("PEAK: Nur-Hören ließ sich nicht setzen (" + Status(r) + "). Der Kanal wurde nicht geöffnet.", "Nur-Hören nicht einstellbar", Meldetext.Zwei("Diesen Adapter nicht benutzen.", "Nur-Hören ließ sich nicht setzen. Nichts gesendet, Kanal nicht geöffnet."));
        r = bib.Oeffne250k(kanal);
        if (r != 0) throw new NurHoerenException("PEAK: Der Kanal ließ sich nicht mit 250 kbit/s öffnen (" + Status(r) + ").", "Adapter lässt sich nicht öffnen", Meldetext.Zwei("Adapter neu einstecken.", "Läuft ein anderes Programm (z. B. PCAN-View) am Adapter? Nichts gesendet."));
        initialisiert = true;
        try {
            PruefeNurHoeren();
        } catch (Exception) { Beende(); throw; }
        firmware = name + ", 250 kbit/s, Nur-Hören bestätigt";
    }

    void PruefeNurHoeren() {
        uint wert;
        uint r = bib.LeseNurHoeren(kanal, out wert);
        // Only a successful read that returns the value 1 counts as confirmation.
        if (r == 0 && wert == 1) return;
        throw new NurHoerenException("PEAK: Nur-Hören ist nach dem Öffnen nicht bestätigt (" + (r != 0 ? Status(r) : "Wert " + wert) + "). Der Kanal wird geschlossen.", "Nur-Hören nicht bestätigt", Meldetext.Zwei("Diesen Adapter nicht benutzen.", "Nur-Hören ist nicht bestätigt. Nichts gesendet, Kanal wird geschlossen."));
    }

    /// <summary>
    /// Returns how many records were appended, which can include overrun and status records as well
    /// as frames. Status 0x20 ends the batch without an error. Any other non-zero status stops the
    /// loop after its handling.
    /// </summary>
    public int Lies(List<Rekord> ziel) {
        int start = ziel.Count;
        int gelesen = 0;
        bool echo = false;
        Exception fehler = null;
        for (int i = 0; i < MaxProLesen && fehler == null; i++) {
            PcanNachricht n;
            PcanZeit z;
            uint r = bib.Lies(kanal, out n, out z);
            if (r == 0x20) break;
            if (r == 0) {
                gelesen++;
                echo |= Eins(n, z, ziel);
            } else {
                fehler = Fehlerstatus(r, ziel);
            }
        }
        // An echo is reported before any read error in the same batch.
        if (echo) throw new AdapterHatGesendetException("PEAK: Der Adapter hat ein Echo gemeldet (Rahmen mit Echo-Kennzeichen). Er hat damit selbst gesendet.");
        if (fehler != null) throw fehler;
        // Waits briefly only when no frame was read, so an idle bus does not spin the caller.
        if (gelesen == 0) Thread.Sleep(PausenMs);
        return ziel.Count - start;
    }

    // Gibt true zurück, wenn der Rahmen ein Echo ist, der Adapter also selbst gesendet hat
    static bool Eins(PcanNachricht n, PcanZeit z, List<Rekord> ziel) {
        Rekord rk = new Rekord();
        rk.HatZeit = true;
        rk.Zeit = Mikrosekunden(z);
        if ((n.Art & 0x20) != 0) return true;
        if ((n.Art & 0x80) != 0) {
            rk.Art = RekordArt.Ignoriert;
            ziel.Add(rk);
            return false;
        }
        if ((n.Art & 0x04) != 0) {
            rk.Art = RekordArt.Unbekannt;
            rk.Laenge = 0;
            rk.Daten = new byte[0];
            ziel.Add(rk);
            return false;
        }
        if (n.Laenge > MaxLaenge) {
            rk.Art = RekordArt.Defekt;
            rk.Laenge = 0;
            rk.Daten = new byte[0];
            ziel.Add(rk);
            return false;
        }
        rk.Erweitert = (n.Art & 0x02) != 0;
        // Masks the identifier to 29 bits for extended frames and to 11 bits otherwise.
        rk.Kennung = rk.Erweitert ? n.Kennung & 0x1FFFFFFFu : n.Kennung & 0x7FFu;
        rk.Laenge = n.Laenge;
        rk.Daten = new byte[rk.Laenge];
        // Copies at most as many bytes as the driver's array holds. Any remaining bytes up to
        // Laenge stay zero.
        if (n.Daten != null) Array.Copy(n.Daten, rk.Daten, Math.Min(rk.Laenge, n.Daten.Length));
        if ((n.Art & 0x40) != 0) rk.Art = RekordArt.Fehler;
        else if ((n.Art & 0x01) != 0) rk.Art = RekordArt.Rtr;
        else rk.Art = RekordArt.Rahmen;
        ziel.Add(rk);
        return false;
    }

    /// <summary>
    /// Example: Mikros=250, Millis=5 and no overflow give 5250 µs. Each overflow adds
    /// 4,294,967,296,000 µs.
    /// </summary>
    public static ulong Mikrosekunden(PcanZeit z) {
        return z.Mikros + MikrosProMilli * z.Millis + MikrosProMilli * MilliUeberlaufSchritt * z.MillisUeberlauf;
    }

    /// <summary>
    /// Returns the exception instead of throwing it, so Lies can still check the batch for echoes
    /// first. Null means the status was turned into a record or ignored.
    /// </summary>
    Exception Fehlerstatus(uint st, List<Rekord> ziel) {
        if (IstHandleFehler(st)) return new AdapterGetrenntException("Adapter getrennt (PEAK-Status " + Status(st) + ")");
        if (st == 0x40 || st == 0x02) {
            Rekord u = new Rekord();
            u.Art = RekordArt.Ueberlauf;
            ziel.Add(u);
            return null;
        }
        // Nur Busstatus-Bits (Warnung, Fehler passiv, Bus aus): als Statuszeile, nur bei Änderung
        if ((st & ~0x4001Cu) == 0) {
            if (st != letzterBusStatus) {
                letzterBusStatus = st;
                Rekord s = new Rekord();
                s.Art = RekordArt.Status;
                // Example: st=0x10 gives 0x80, st=0x40000 gives 0x20, and st=0x04 gives 0x40. If
                // 0x10 and 0x40000 are both set, 0x10 wins.
                s.StatusByte = (st & 0x10u) != 0 ? 0x80 : (st & 0x40000u) != 0 ? 0x20 : 0x40;
                ziel.Add(s);
            }
            return null;
        }
        return new Exception("Lesen fehlgeschlagen, PEAK-Status " + Status(st));
    }

    /// <summary>
    /// Tests only bits 0x1C00: 0x1400, 0x1800 and 0x1C00 count as a lost handle, while 0x0400 does
    /// not.
    /// </summary>
    static bool IstHandleFehler(uint st) {
        uint h = st & 0x1C00u;
        return h == 0x1400u || h == 0x1800u || h == 0x1C00u;
    }

    static string Status(uint st) {
        return "Status 0x" + st.ToString("X");
    }

    /// <summary>
    /// The offen flag makes repeated calls do nothing.
    /// </summary>
    public void Schliesse() {
        if (!offen) return;
        offen = false;
        Beende();
    }

    /// <summary>
    /// Records a failure to close in SchliessFehler instead of throwing, so closing always
    /// completes.
    /// </summary>
    void Beende() {
        if (!initialisiert) return;
        initialisiert = false;
        try {
            uint r = bib.Schliesse(kanal);
            if (r != 0) schliessFehler = "Der Kanal ließ sich nicht schließen (" + Status(r) + ").";
        } catch (Exception e) {
            schliessFehler = "Der Kanal ließ sich nicht schließen: " + e.Message;
        }
    }
}

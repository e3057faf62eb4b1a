/*
 * Reads CAN traffic from a Kvaser adapter strictly as a listener. KvaserQuelle drives an injected
 * IKvaserBibliothek: Oeffne opens the channel, sets the bitrate, switches to silent output, reads
 * the mode back and only then turns the bus on. Lies then drains queued messages into Rekord
 * entries, and Schliesse turns the bus off and frees the channel once. KvaserWindows implements
 * the library interface by forwarding each call to canlib32.dll.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Der Kvaser über CANlib, mit 250 kbit/s und nur hörend.
/// </summary>
public sealed class KvaserQuelle : IBusquelle
{
    /// <summary>
    /// Caps one Lies call at 512 messages so that it returns even while the bus keeps delivering.
    /// </summary>
    private const int MaxProLesen = 512;
    private const int MaxLaenge = 8;
    private const int MaxDlc = 15;
    /// <summary>
    /// Each unit of the library timestamp becomes 1000 in Rekord.Zeit, so a stamp of 7 is stored as
    /// 7000.
    /// </summary>
    private const ulong MikrosProEinheit = 1000UL;
    /// <summary>
    /// A received message carrying any of these bits is not recorded; Lies treats it as proof that
    /// the adapter transmitted.
    /// </summary>
    private const uint SendeFlags = 268435648u;
    private const int Ok = 0;
    /// <summary>
    /// Ends the read loop quietly, since an empty queue is not an error.
    /// </summary>
    private const int KeineNachricht = -2;
    private const uint AusgabeSilent = 1u;
    private const uint FlagRemote = 1u;
    private const uint FlagErweitert = 4u;
    private const uint FlagFehlerrahmen = 32u;
    private const int MaskeErweitert = 0x1FFFFFFF;
    private const int MaskeStandard = 0x7FF;

    private readonly IKvaserBibliothek bib;
    private readonly string name;
    private readonly int kanal;
    /// <summary>
    /// -1 means no open channel; Beende checks this before releasing anything.
    /// </summary>
    private int handle = -1;
    private bool busEin = false;
    /// <summary>
    /// Starts true and is cleared by the first Schliesse, so later calls do nothing.
    /// </summary>
    private bool offen = true;
    private string firmware = "";
    /// <summary>
    /// Stays null until Beende records a failure; several failures are joined with a space.
    /// </summary>
    private string schliessFehler = null;

    public KvaserQuelle(IKvaserBibliothek bib, string name, int kanal)
    {
        this.bib = bib;
        this.name = name;
        this.kanal = kanal;
    }

    public string Bezeichnung { get { return name; } }
    public string Firmware { get { return firmware; } }
    public string SchliessFehler { get { return schliessFehler; } }

    public void Oeffne()
    {
        // The library is initialised before the channel is opened, and a non-negative status from
        // OeffneKanal is the handle itself.
        bib.Initialisiere();
        int st = bib.OeffneKanal(kanal);
        if (st < 0)
            throw Verweigerung("Der Kanal ließ sich nicht öffnen (CANlib-Status " + st + ")",
                "Adapter lässt sich nicht öffnen",
                "Adapter neu einstecken. Läuft ein anderes Programm am Adapter?");
        handle = st;
        // If any setting fails, the channel is released before the exception propagates; the bus
        // is turned off only if it had been turned on.
        try { Einstellen(); }
        catch (Exception) { Beende(); throw; }
        // Set only after every check in Einstellen has passed.
        firmware = name + ", 250 kbit/s, Nur-Hören bestätigt";
    }

    private void Einstellen()
    {
        // The order matters: bitrate, then silent mode, then a read-back, and only then bus on. A
        // failure before BusEin leaves busEin false.
        int st = bib.Stelle250k(handle);
        if (st < 0)
            throw Verweigerung("250 kbit/s ließen sich nicht einstellen (CANlib-Status " + st + ")",
                "Bitrate 250 kbit/s nicht einstellbar",
                "Diesen Adapter nicht benutzen.");
        st = bib.StelleNurHoeren(handle);
        if (st < 0)
            throw Verweigerung("Nur-Hören (SILENT) ließ sich nicht einstellen (CANlib-Status " + st + ")",
                "Nur-Hören nicht einstellbar",
                "Diesen Adapter nicht benutzen.");
        uint modus;
        st = bib.LeseAusgabemodus(handle, out modus);
        // Only the exact silent value counts; any other mode read back, for example 0, rejects the
        // adapter.
        if (st < 0 || modus != AusgabeSilent)
            throw Verweigerung("Nur-Hören (SILENT) ist nicht bestätigt ("
                + (st < 0 ? "CANlib-Status " + st : "Ausgabemodus " + modus) + ")",
                "Nur-Hören nicht bestätigt",
                "Diesen Adapter nicht benutzen.");
        st = bib.BusEin(handle);
        if (st < 0)
            throw Verweigerung("Der Bus ließ sich nicht starten (CANlib-Status " + st + ")",
                "Bus lässt sich nicht starten",
                "Adapter neu einstecken.");
        busEin = true;
    }

    /// <summary>
    /// For grund "X", the message reads "Kvaser: X. Es wurde nichts gesendet." and carries the
    /// short text and instructions separately.
    /// </summary>
    private static NurHoerenException Verweigerung(string grund, string kurz, string anleitung)
    {
        return new NurHoerenException("Kvaser: " + grund + ". Es wurde nichts gesendet.", kurz,
            Meldetext.Zwei(anleitung, "Nichts gesendet."));
    }

    public int Lies(List<Rekord> ziel)
    {
        int vorher = ziel.Count;
        bool hatGesendet = false;
        Exception lesefehler = null;
        // Reused for every read; Eins copies at most 8 bytes out of it.
        byte[] puffer = new byte[64];
        for (int i = 0; i < MaxProLesen && lesefehler == null; i++)
        {
            int kennung;
            uint dlc, flags, zeit;
            // Only the first read waits; the later ones use 0 and just drain what is already
            // queued.
            int st = bib.Lies(handle, i == 0 ? BusquelleZeit.LeseWartezeitMs : 0, out kennung, puffer, out dlc, out flags, out zeit);
            if (st == KeineNachricht) break;
            // Setting lesefehler ends the loop through its condition.
            if (st != Ok) { lesefehler = Fehlerstatus(st); continue; }
            // The message is skipped, but reading goes on; the exception comes after the loop.
            if ((flags & SendeFlags) != 0) { hatGesendet = true; continue; }
            Eins(kennung, puffer, dlc, flags, zeit, ziel);
        }
        // Evidence of sending outranks a read error. Records already added to ziel stay there when
        // either exception is thrown.
        if (hatGesendet)
            throw new AdapterHatGesendetException("Kvaser: Der Adapter hat eine Sendequittung oder Sendeanforderung gemeldet. Er hat damit selbst gesendet.");
        if (lesefehler != null) throw lesefehler;
        // Returns only the number added by this call, not the size of ziel.
        return ziel.Count - vorher;
    }

    private static void Eins(int kennung, byte[] puffer, uint dlc, uint flags, uint zeit, List<Rekord> ziel)
    {
        var r = new Rekord();
        r.HatZeit = true;
        r.Zeit = zeit * MikrosProEinheit;
        // A DLC above 15 yields a Defekt record with no data and no identifier.
        if (dlc > MaxDlc)
        {
            r.Art = RekordArt.Defekt;
            r.Laenge = 0;
            r.Daten = new byte[0];
            ziel.Add(r);
            return;
        }
        r.Erweitert = (flags & FlagErweitert) != 0;
        // An extended identifier keeps 29 bits and a standard one keeps 11.
        r.Kennung = (uint)(r.Erweitert ? (kennung & MaskeErweitert) : (kennung & MaskeStandard));
        // DLC values from 9 to 15 are clamped, so DLC 12 gives Laenge 8.
        r.Laenge = Math.Min((int)dlc, MaxLaenge);
        r.Daten = new byte[r.Laenge];
        Array.Copy(puffer, r.Daten, r.Laenge);
        // An error frame takes precedence over remote, and remote over an ordinary frame.
        if ((flags & FlagFehlerrahmen) != 0) r.Art = RekordArt.Fehler;
        else if ((flags & FlagRemote) != 0) r.Art = RekordArt.Rtr;
        else r.Art = RekordArt.Rahmen;
        ziel.Add(r);
    }

    private static Exception Fehlerstatus(int st)
    {
        // These two statuses are reported as a lost adapter; every other status becomes a generic
        // read failure.
        if (st == -15 || st == -10)
            return new AdapterGetrenntException("Adapter getrennt (CANlib-Status " + st + ")");
        return new Exception("Lesen fehlgeschlagen, CANlib-Status " + st);
    }

    public void Schliesse()
    {
        if (!offen) return;
        offen = false;
        Beende();
    }

    private void Beende()
    {
        // Clearing handle first makes any repeated call return here.
        if (handle < 0) return;
        int h = handle;
        handle = -1;
        // Errors are recorded in schliessFehler rather than thrown, so the caller can still finish
        // closing.
        try { if (busEin) { busEin = false; int st = bib.BusAus(h); if (st < 0) schliessFehler = "Der Bus ließ sich nicht anhalten (CANlib-Status " + st + ")."; } }
        catch (Exception ex) { schliessFehler = "Der Bus ließ sich nicht anhalten: " + ex.Message; }
        finally
        {
            // Runs in finally, so the channel is released even if BusAus throws.
            try { int st = bib.Schliesse(h); if (st < 0) schliessFehler = (schliessFehler == null ? "" : schliessFehler + " ") + "Der Kanal ließ sich nicht freigeben (CANlib-Status " + st + ")."; }
            catch (Exception ex) { schliessFehler = (schliessFehler == null ? "" : schliessFehler + " ") + "Der Kanal ließ sich nicht freigeben: " + ex.Message; }
        }
    }
}

/// <summary>Die canlib32.dll, nur mit den Aufrufen, die der Aufnahmegang braucht:
/// init, zählen, Gerät, Fähigkeiten, öffnen, Bitrate, Nur-Hören, Ausgabemodus,
/// Bus ein, lesen, Bus aus, schließen.</summary>
public sealed class KvaserWindows : IKvaserBibliothek
{
    private const string Dll = "canlib32.dll";
    private const int TextPuffer = 256;
    private const int Ok = 0;
    private const int KanaldatenGeraetename = 26;
    private const int KanaldatenFaehigkeiten = 1;
    private const int OeffneOhneFlaggen = 0;
    private const int Bitrate250k = -3;
    private const uint AusgabeSilent = 1u;

    [DllImport(Dll, EntryPoint = "canInitializeLibrary")]
    private static extern void canInitializeLibrary();

    [DllImport(Dll, EntryPoint = "canGetNumberOfChannels")]
    private static extern int canGetNumberOfChannels(out int anzahl);

    /// <summary>
    /// Two overloads share one entry point: a byte buffer for text, and a 4-byte out value for
    /// numeric data.
    /// </summary>
    [DllImport(Dll, EntryPoint = "canGetChannelData")]
    private static extern int canGetChannelData(int kanal, int eintrag,
        byte[] puffer, UIntPtr groesse);

    [DllImport(Dll, EntryPoint = "canGetChannelData")]
    private static extern int canGetChannelData(int kanal, int eintrag,
        out uint puffer, UIntPtr groesse);

    [DllImport(Dll, EntryPoint = "canOpenChannel")]
    private static extern int canOpenChannel(int kanal, int flags);

    [DllImport(Dll, EntryPoint = "canSetBusParams")]
    private static extern int canSetBusParams(int handle, int frequenz, uint tseg1, uint tseg2,
        uint sjw, uint abtastungen, uint synchronisierung);

    [DllImport(Dll, EntryPoint = "canSetBusOutputControl")]
    private static extern int canSetBusOutputControl(int handle, uint modus);

    [DllImport(Dll, EntryPoint = "canGetBusOutputControl")]
    private static extern int canGetBusOutputControl(int handle, out uint modus);

    [DllImport(Dll, EntryPoint = "canBusOn")]
    private static extern int canBusOn(int handle);

    [DllImport(Dll, EntryPoint = "canBusOff")]
    private static extern int canBusOff(int handle);

    [DllImport(Dll, EntryPoint = "canClose")]
    private static extern int canClose(int handle);

    [DllImport(Dll, EntryPoint = "canReadWait")]
    private static extern int canReadWait(int handle, out int kennung, byte[] daten,
        out uint laenge, out uint flags, out uint zeit, uint wartezeitMs);

    public void Initialisiere() { canInitializeLibrary(); }

    public int Anzahl(out int anzahl) { return canGetNumberOfChannels(out anzahl); }

    public int LeseGeraetename(int kanal, out string text)
    {
        // The text ends at the first zero byte, or at 256 bytes, and is decoded as ASCII; a
        // non-zero status gives an empty string.
        byte[] puffer = new byte[TextPuffer];
        int st = canGetChannelData(kanal, KanaldatenGeraetename, puffer, (UIntPtr)TextPuffer);
        int ende = 0;
        while (ende < puffer.Length && puffer[ende] != 0) ende++;
        text = st == Ok ? Encoding.ASCII.GetString(puffer, 0, ende) : "";
        return st;
    }

    public int LeseFaehigkeiten(int kanal, out uint faehigkeiten)
    {
        return canGetChannelData(kanal, KanaldatenFaehigkeiten, out faehigkeiten, (UIntPtr)4);
    }

    public int OeffneKanal(int kanal) { return canOpenChannel(kanal, OeffneOhneFlaggen); }

    public int Stelle250k(int handle)
    {
        // The bitrate constant is passed alone, with every timing argument set to zero.
        return canSetBusParams(handle, Bitrate250k, 0, 0, 0, 0, 0);
    }

    public int StelleNurHoeren(int handle) { return canSetBusOutputControl(handle, AusgabeSilent); }

    public int LeseAusgabemodus(int handle, out uint modus) { return canGetBusOutputControl(handle, out modus); }

    public int BusEin(int handle) { return canBusOn(handle); }

    public int Lies(int handle, int wartezeitMs, out int kennung, byte[] daten,
        out uint laenge, out uint flags, out uint zeit)
    {
        // Lies passes either BusquelleZeit.LeseWartezeitMs or 0 here.
        return canReadWait(handle, out kennung, daten, out laenge, out flags, out zeit, (uint)wartezeitMs);
    }

    public int BusAus(int handle) { return canBusOff(handle); }

    public int Schliesse(int handle) { return canClose(handle); }
}

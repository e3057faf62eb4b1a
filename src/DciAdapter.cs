/*
 * Finds exactly one USB CAN adapter by enumerating present device interfaces with SetupAPI, opens
 * it through WinUSB, checks its 36-byte firmware record, sends command buffers that pass an
 * allowlist on the command endpoint, and reads raw data from the data endpoint. All adapter state
 * lives in the static fields usb, datei and konfiguriert, so only one adapter session can exist at
 * a time. OeffneUndPruefe must run before Konfiguriere, SchalteNurHoeren or Lies, and Beende (or
 * the finally blocks of Pruefe and HalteImReset) releases the handles again. The file also holds
 * the exception types the adapter code raises or displays, a warning band control shown during
 * playback of a recording, and a control that lays a darkened snapshot over a window.
 */
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// Carries a short label and an instruction text alongside the message, so a caller can show all
/// three separately.
/// </summary>
public sealed class NurHoerenException : Exception
{
    public readonly string Kurz;
    public readonly string Anleitung;
    public NurHoerenException(string text, string kurz, string anleitung) : base(text) { Kurz = kurz; Anleitung = anleitung; }
}
/// <summary>
/// Label and instruction are fixed here; only the message text varies with each throw.
/// </summary>
public sealed class AdapterHatGesendetException : Exception
{
    public readonly string Kurz;
    public readonly string Anleitung;
    public AdapterHatGesendetException(string text) : base(text)
    {
        Kurz = "Adapter hat gesendet";
        Anleitung = Meldetext.Zwei("Adapter sofort abziehen.", "Er hat gesendet und darf nicht weiter benutzt werden.");
    }
}
/// <summary>Der CAN-Adapter an WinUSB: finden, prüfen, konfigurieren, lesen und wieder freigeben.</summary>
public static class DciAdapter
{
    // ── Der Adapter ───────────────────────────────────────────────────────
    private const string PfadMuster = "vid_10e7&pid_a021";
    /// <summary>
    /// PruefeFirmwareInfo rejects any firmware that reports endpoint addresses other than these
    /// two.
    /// </summary>
    private const byte EpKommandoOut = 0x01;
    private const byte EpDatenIn = 0x82;   // 130
    /// <summary>
    /// Both time limits are applied as pipe policies in Konfiguriere; Lies relies on the read limit
    /// to return 0 instead of blocking indefinitely.
    /// </summary>
    private const uint LeseZeitlimitMs = 1000;
    private const uint KommandoZeitlimitMs = 1000;
    private const int LesePuffer = 4096;

    /// <summary>
    /// Lies compares GetLastWin32Error against this value and reports it as "no data yet" by
    /// returning 0.
    /// </summary>
    internal const int FehlerZeitlimit = 121;
    /// <summary>
    /// Pack = 1 keeps the struct at exactly 8 bytes (two bytes plus three ushorts), the size of a
    /// USB setup packet; it is passed by value to WinUsb_ControlTransfer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct WINUSB_SETUP_PACKET { public byte RequestType, Request; public ushort Value, Index, Length; }
    // ── Plattform ─────────────────────────────────────────────────────────

    private const uint DIGCF_PRESENT = 0x02;
    private const uint DIGCF_DEVICEINTERFACE = 0x10;
    internal const uint GENERIC_READ = 0x80000000;
    internal const uint GENERIC_WRITE = 0x40000000;
    internal const uint FILE_SHARE_READ = 0x01;
    internal const uint FILE_SHARE_WRITE = 0x02;
    internal const uint OPEN_EXISTING = 3;
    internal const uint FILE_ATTRIBUTE_NORMAL = 0x80;
    internal const uint FILE_FLAG_OVERLAPPED = 0x40000000;
    internal const uint PIPE_TRANSFER_TIMEOUT = 0x03;

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevs(ref Guid klasse, IntPtr enumerator, IntPtr fenster, uint flags);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInterfaces(IntPtr liste, IntPtr geraet, ref Guid klasse, uint index, ref SP_DEVICE_INTERFACE_DATA daten);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr liste, ref SP_DEVICE_INTERFACE_DATA daten, IntPtr detail, uint groesse, out uint noetig, IntPtr geraet);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr liste);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern SafeFileHandle CreateFile(string name, uint zugriff, uint teilen, IntPtr sicherheit, uint erzeugen, uint flags, IntPtr vorlage);
    [DllImport("winusb.dll", SetLastError = true)]
    internal static extern bool WinUsb_Initialize(SafeFileHandle geraet, out IntPtr usb);
    [DllImport("winusb.dll", SetLastError = true)]
    internal static extern bool WinUsb_Free(IntPtr usb);
    [DllImport("winusb.dll", SetLastError = true)]
    internal static extern bool WinUsb_ControlTransfer(IntPtr usb, WINUSB_SETUP_PACKET paket, byte[] puffer, uint laenge, out uint uebertragen, IntPtr ueberlappt);
    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_WritePipe(IntPtr usb, byte endpunkt, byte[] puffer, uint laenge, out uint uebertragen, IntPtr ueberlappt);
    [DllImport("winusb.dll", SetLastError = true)]
    internal static extern bool WinUsb_ReadPipe(IntPtr usb, byte endpunkt, byte[] puffer, uint laenge, out uint uebertragen, IntPtr ueberlappt);
    [DllImport("winusb.dll", SetLastError = true)]
    internal static extern bool WinUsb_SetPipePolicy(IntPtr usb, byte endpunkt, uint richtlinie, uint laenge, ref uint wert);

    /// <summary>
    /// usb is IntPtr.Zero whenever no WinUSB handle is held, and Schliesse and Beende use that to
    /// decide what to release; konfiguriert is set once the driver-loaded message has been sent, so
    /// Beende knows it must reset the adapter.
    /// </summary>
    private static IntPtr usb = IntPtr.Zero;
    private static SafeFileHandle datei = null;
    private static bool konfiguriert = false;

    /// <summary>Empfängt die Meldungen des Adapters zur Anzeige.</summary>
    public static Action<string> Meldung = null;
    /// <summary>
    /// Copies the delegate to a local first, so a concurrent assignment of null between the check
    /// and the call cannot cause a NullReferenceException.
    /// </summary>
    private static void Melde(string text) { Action<string> m = Meldung; if (m != null) { m(text); } }
    /// <summary>
    /// Formats n bytes starting at offset ab as uppercase two-digit hex separated by spaces, e.g.
    /// {0x01, 0xAB} gives "01 AB"; a range past the array end throws IndexOutOfRangeException.
    /// </summary>
    private static string Hex(byte[] b, int ab, int n)
    {
        StringBuilder s = new StringBuilder();
        for (int i = 0; i < n; i++) { if (i > 0) { s.Append(' '); } s.Append(b[ab + i].ToString("X2")); }
        return s.ToString();
    }
    /// <summary>Wo der eine Adapter steckt. Gibt es ihn nicht, oder steckt er doch mehrfach, sagen wir das und gehen nicht ran.</summary>
    private static string FindePfad()
    {
        Guid klasse = new Guid("a5dcbf10-6530-11d2-901f-00c04fb951ed");
        IntPtr liste = SetupDiGetClassDevs(ref klasse, IntPtr.Zero, IntPtr.Zero, DIGCF_DEVICEINTERFACE | DIGCF_PRESENT);
        // SetupDiGetClassDevs signals failure with INVALID_HANDLE_VALUE (-1), not with a null
        // pointer.
        if (liste == new IntPtr(-1)) { throw new Exception("SetupDiGetClassDevs fehlgeschlagen, Fehler " + Marshal.GetLastWin32Error()); }
        string pfad = null;
        int zahl = 0;
        try
        {
            // Runs until SetupDiEnumDeviceInterfaces returns false, which is how the end of the
            // list is reached.
            for (uint i = 0; ; i++)
            {
                SP_DEVICE_INTERFACE_DATA daten = new SP_DEVICE_INTERFACE_DATA();
                daten.cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DATA));
                if (!SetupDiEnumDeviceInterfaces(liste, IntPtr.Zero, ref klasse, i, ref daten)) { break; }
                uint noetig;
                // This first call passes no buffer and only asks for the required size; it is
                // expected to fail, so its result is ignored.
                SetupDiGetDeviceInterfaceDetail(liste, ref daten, IntPtr.Zero, 0, out noetig, IntPtr.Zero);
                if (noetig == 0) { continue; }
                IntPtr ziel = Marshal.AllocHGlobal((int)noetig);
                try
                {
                    // 8 auf 64-Bit, 6 auf 32-Bit.
                    Marshal.WriteInt32(ziel, IntPtr.Size == 8 ? 8 : 6);
                    if (!SetupDiGetDeviceInterfaceDetail(liste, ref daten, ziel, noetig, out noetig, IntPtr.Zero)) { continue; }
                    // The device path begins right after the 4-byte cbSize field of the detail
                    // structure.
                    string gefunden = Marshal.PtrToStringUni(new IntPtr(ziel.ToInt64() + 4));
                    // The comparison is case-insensitive and every match is counted; pfad keeps
                    // the last match, which only matters because zahl must be exactly 1 below.
                    if (gefunden != null && gefunden.ToLowerInvariant().Contains(PfadMuster)) { pfad = gefunden; zahl++; }
                }
                finally { Marshal.FreeHGlobal(ziel); }
            }
        }
        finally { SetupDiDestroyDeviceInfoList(liste); }
        if (zahl == 0) { throw new Exception("Kein Gerät mit " + PfadMuster + " gefunden. Adapter eingesteckt, WinUSB zugeordnet?"); }
        if (zahl > 1) { throw new Exception("Mehr als ein passendes Gerät gefunden (" + zahl + "). Bitte nur einen Adapter einstecken."); }
        return pfad;
    }
    private static void Oeffne()
    {
        string pfad = FindePfad();
        Melde("Gerät: " + pfad);
        // The handle is opened with FILE_FLAG_OVERLAPPED because WinUsb_Initialize requires an
        // overlapped handle; the transfers here still run synchronously because each passes
        // IntPtr.Zero as overlapped.
        datei = CreateFile(pfad, GENERIC_WRITE | GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL | FILE_FLAG_OVERLAPPED, IntPtr.Zero);
        if (datei.IsInvalid) { throw new Exception("CreateFile fehlgeschlagen, Fehler " + Marshal.GetLastWin32Error() + " (läuft ein anderes Programm am Adapter?)"); }
        if (!WinUsb_Initialize(datei, out usb))
        {
            // Zeroing usb keeps Schliesse from passing a handle that was never initialized to
            // WinUsb_Free.
            usb = IntPtr.Zero;
            throw new Exception("WinUsb_Initialize fehlgeschlagen, Fehler " + Marshal.GetLastWin32Error());
        }
    }
    /// <summary>
    /// Frees the WinUSB handle before closing the file handle it was built on; clearing both fields
    /// lets Schliesse be called repeatedly.
    /// </summary>
    private static void Schliesse()
    {
        if (usb != IntPtr.Zero) { WinUsb_Free(usb); usb = IntPtr.Zero; }
        if (datei != null) { datei.Close(); datei = null; }
    }
    // ── Erkundung ─────────────────────────────────────────────────────────

    /// <summary>Liest die sechsunddreißig Byte Firmware-Information des Adapters.</summary>
    private static byte[] LiesFirmwareInfo()
    {
        // Reads exactly 36 bytes through a control transfer; a shorter answer is treated as an
        // error rather than parsed.
        WINUSB_SETUP_PACKET paket = new WINUSB_SETUP_PACKET();
        paket.RequestType = 0xC3; paket.Request = 0; paket.Value = 1; paket.Index = 0; paket.Length = 36;
        byte[] puffer = new byte[36];
        uint gelesen;
        if (!WinUsb_ControlTransfer(usb, paket, puffer, 36, out gelesen, IntPtr.Zero)) { throw new Exception("Firmware-Abfrage fehlgeschlagen, Fehler " + Marshal.GetLastWin32Error()); }
        if (gelesen != 36) { throw new Exception("Firmware-Abfrage lieferte " + gelesen + " statt 36 Byte"); }
        Melde("Firmware-Info: " + Hex(puffer, 0, 36));
        return puffer;
    }
    private static void PruefeFirmwareInfo(byte[] b)
    {
        // Fields are little-endian: for example b[0] = 0x24 and b[1] = 0x00 give laenge = 36, and
        // b[2] = 0x02 and b[3] = 0x00 give typ = 2.
        int laenge = b[0] | b[1] << 8;
        int typ = b[2] | b[3] << 8;
        if (laenge != 36) { throw new Exception("Unerwartete Strukturgröße " + laenge); }
        if (typ != 2) { throw new Exception("Unerwarteter Firmware-Typ " + typ + " (erwartet 2)"); }
        // Byte 9 is the major firmware version; anything below 2 is refused before a single
        // command is sent.
        if (b[9] < 2) { throw new Exception("Firmware-Hauptversion " + b[9] + " kleiner 2, Ablauf dafür nicht geprüft"); }
        if (b[28] != EpKommandoOut) { throw new Exception("Kommando-Endpunkt ist 0x" + b[28].ToString("X2") + ", erwartet 0x01"); }
        if (b[32] != EpDatenIn) { throw new Exception("Daten-Endpunkt ist 0x" + b[32].ToString("X2") + ", erwartet 0x82"); }
        // Serial number is read from bytes 20-23 with BitConverter, so it follows the host byte
        // order; FirmwareDaten formats the same fields.
        Melde("Firmware " + b[9] + "." + b[10] + "." + b[11] + ", Bootloader " + b[5] + "." + b[6] + "." + b[7] + ", Seriennummer " + BitConverter.ToUInt32(b, 20));
    }
    /// <summary>Meldet dem Adapter, ob der Treiber geladen ist.</summary>
    private static void MeldeTreiber(bool geladen)
    {
        // Sends a 16-byte control payload in which only byte 1 carries information: 1 when the
        // driver is loaded and 0 when it is unloaded.
        WINUSB_SETUP_PACKET paket = new WINUSB_SETUP_PACKET();
        paket.RequestType = 0x43; paket.Request = 2; paket.Value = 5; paket.Index = 0; paket.Length = 16;
        byte[] puffer = new byte[16];
        puffer[1] = (byte)(geladen ? 1 : 0);
        uint gesendet;
        if (!WinUsb_ControlTransfer(usb, paket, puffer, 16, out gesendet, IntPtr.Zero)) { throw new Exception("Treiber-Meldung fehlgeschlagen, Fehler " + Marshal.GetLastWin32Error()); }
    }
    /// <summary>Läßt nur Kommandos für Kanal 0 mit erlaubtem Opcode durch; eine Endemarke darf nur am Pufferende stehen.</summary>
    private static void PruefeKommandos(byte[] puffer)
    {
        // A buffer holds whole 8-byte commands, at least one and at most 64 of them (512 bytes).
        if (puffer.Length == 0 || puffer.Length % 8 != 0 || puffer.Length > 512) { throw new Exception("Kommandopuffer mit unzulässiger Länge " + puffer.Length); }
        for (int ab = 0; ab < puffer.Length; ab += 8)
        {
            bool endemarke = true;
            // An end marker is a command slot whose eight bytes are all 0xFF; it is skipped by the
            // opcode check but may only occupy the last slot.
            for (int i = 0; i < 8; i++) { if (puffer[ab + i] != 0xFF) { endemarke = false; } }
            if (endemarke)
            {
                if (ab + 8 != puffer.Length) { throw new Exception("Endemarke nicht am Pufferende"); }
            }
            else
            {
                // The first two bytes form a little-endian word: the low 10 bits are the opcode
                // and the top 4 bits the channel. For example KTiming250k starts 0x04 0x00, giving
                // word 4, opcode 0x004 and channel 0; bits 10 and 11 are not checked.
                int wort = puffer[ab] | puffer[ab + 1] << 8;
                int opcode = wort & 0x3FF;
                int kanal = wort >> 12;
                if (kanal != 0) { throw new Exception("Kommando für Kanal " + kanal + " abgewiesen"); }
                if (Array.IndexOf(ErlaubteOpcodes, opcode) < 0) { throw new Exception("Opcode 0x" + opcode.ToString("X3") + " steht nicht auf der Positivliste, abgewiesen"); }
            }
        }
    }
    /// <summary>
    /// Concatenates the commands and appends an 8-byte 0xFF end marker only while the total stays
    /// within 512 bytes. A single 8-byte command therefore becomes a 16-byte buffer, while the
    /// 512-byte filter table is sent without a marker. PruefeKommandos runs before the write, so a
    /// rejected buffer never reaches the adapter.
    /// </summary>
    private static void SendeKommandos(string name, params byte[][] kommandos)
    {
        int laenge = 0;
        foreach (byte[] k in kommandos) { laenge += k.Length; }
        bool mitEndemarke = laenge <= 504;
        byte[] puffer = new byte[laenge + (mitEndemarke ? 8 : 0)];
        int ab = 0;
        foreach (byte[] k in kommandos) { Buffer.BlockCopy(k, 0, puffer, ab, k.Length); ab += k.Length; }
        if (mitEndemarke) { for (int i = 0; i < 8; i++) { puffer[ab + i] = 0xFF; } }
        PruefeKommandos(puffer);
        uint gesendet;
        if (!WinUsb_WritePipe(usb, EpKommandoOut, puffer, (uint)puffer.Length, out gesendet, IntPtr.Zero)) { throw new Exception("Kommando „" + name + "“ fehlgeschlagen, Fehler " + Marshal.GetLastWin32Error()); }
        // A short write is reported as an error, because the adapter would otherwise receive a
        // truncated command sequence.
        if (gesendet != puffer.Length) { throw new Exception("Kommando „" + name + "“ nur teilweise übertragen (" + gesendet + " von " + puffer.Length + ")"); }
        Melde("Kommando: " + name);
    }
    /// <summary>
    /// Builds 64 commands of opcode 0x008 in one 512-byte buffer; entry i carries i in byte 2 and
    /// 0xFF in bytes 4 to 7.
    /// </summary>
    private static byte[] FilterAllesDurch()
    {
        byte[] b = new byte[512];
        for (int i = 0; i < 64; i++)
        {
            b[i * 8] = 0x08; b[i * 8 + 1] = 0x00; b[i * 8 + 2] = (byte)i; b[i * 8 + 3] = 0x00;
            b[i * 8 + 4] = 0xFF; b[i * 8 + 5] = 0xFF; b[i * 8 + 6] = 0xFF; b[i * 8 + 7] = 0xFF;
        }
        return b;
    }
    // ── Kommandos ─────────────────────────────────────────────────────────

    private static readonly int[] ErlaubteOpcodes = { 0x001, 0x003, 0x004, 0x008, 0x00a, 0x00b, 0x00c, 0x080, 0x086 };

    private static readonly byte[] KTakt80MHz = { 0x80, 0, 0, 0, 0, 0, 0, 0 };
    private static readonly byte[] KLedStandard = { 0x86, 0, 0, 0, 0, 0, 0, 0 };
    private static readonly byte[] KReset = { 0x01, 0, 0, 0, 0, 0, 0, 0 };
    private static readonly byte[] KTiming250k = { 0x04, 0x00, 0x60, 0x00, 0x01, 0x0c, 0x13, 0x00 };
    private static readonly byte[] KMeldungenAn = { 0x0b, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x80 };
    private static readonly byte[] KMeldungenAus = { 0x0c, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x80 };
    private static readonly byte[] KFehlerzaehler = { 0x0a, 0x00, 0x00, 0xc0, 0x00, 0x00, 0x00, 0x00 };
    private static readonly byte[] KIsoOption = { 0x0b, 0x00, 0x04, 0x00, 0x00, 0x00, 0x00, 0x00 };
    private static readonly byte[] KNurHoeren = { 0x03, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

    // ── Öffentliche Abläufe ───────────────────────────────────────────────
    public static string HexText(byte[] b, int ab, int n)
    {
        return Hex(b, ab, n);
    }
    /// <summary>
    /// Only enumerates devices and never opens one; a missing native DLL on a platform without
    /// SetupAPI/WinUSB is reported as "no device found" instead of an error.
    /// </summary>
    public static bool GeraetVorhanden(out string text)
    {
        try
        {
            FindePfad();
            text = "gefunden";
            return true;
        }
        catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
        {
            // Without setupapi/WinUSB (not Windows) no DCI adapter can be present.
            text = "Kein Gerät mit " + PfadMuster + " gefunden.";
            return false;
        }
        catch (Exception e)
        {
            text = e.Message;
            return false;
        }
    }
    /// <summary>
    /// Expects the 36-byte record returned by Pruefe, HalteImReset or OeffneUndPruefe; the serial
    /// number uses invariant culture so its digits do not depend on the user's locale.
    /// </summary>
    public static void FirmwareDaten(byte[] b, out string firmware, out string bootloader, out string seriennummer)
    {
        firmware = b[9] + "." + b[10] + "." + b[11];
        bootloader = b[5] + "." + b[6] + "." + b[7];
        seriennummer = BitConverter.ToUInt32(b, 20).ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Leaves the adapter open when it succeeds; the caller must later call Beende so the handles
    /// are released.
    /// </summary>
    public static byte[] OeffneUndPruefe()
    {
        Oeffne();
        byte[] info = LiesFirmwareInfo();
        PruefeFirmwareInfo(info);
        return info;
    }
    /// <summary>Öffnet, prüft die Firmware und schließt wieder, ohne etwas an den Adapter zu schreiben.</summary>
    public static byte[] Pruefe()
    {
        try
        {
            byte[] info = OeffneUndPruefe();
            Melde("Nur gelesen, nichts an den Adapter geschrieben.");
            return info;
        }
        finally { Schliesse(); }
    }
    /// <summary>
    /// Sends the driver-loaded message and a reset command, then closes again; clearing
    /// konfiguriert in the finally block means no Beende-style cleanup commands follow, so the
    /// adapter is left in the reset state.
    /// </summary>
    public static byte[] HalteImReset()
    {
        try
        {
            byte[] info = OeffneUndPruefe();
            MeldeTreiber(true);
            konfiguriert = true;
            SendeKommandos("Reset (vom Bus getrennt)", KReset);
            return info;
        }
        finally { konfiguriert = false; Schliesse(); }
    }
    /// <summary>
    /// Requires the handles opened by OeffneUndPruefe. konfiguriert is set before the first
    /// command, so if any later command throws, Beende still sends the reset and the
    /// driver-unloaded message. The commands go out one buffer each, in the order shown.
    /// </summary>
    public static void Konfiguriere()
    {
        uint zeit = KommandoZeitlimitMs;
        WinUsb_SetPipePolicy(usb, EpKommandoOut, PIPE_TRANSFER_TIMEOUT, 4, ref zeit);
        zeit = LeseZeitlimitMs;
        if (!WinUsb_SetPipePolicy(usb, EpDatenIn, PIPE_TRANSFER_TIMEOUT, 4, ref zeit)) { throw new Exception("Lese-Zeitlimit ließ sich nicht setzen, Fehler " + Marshal.GetLastWin32Error()); }
        MeldeTreiber(true);
        konfiguriert = true;
        SendeKommandos("Takt 80 MHz", KTakt80MHz);
        SendeKommandos("LED Standard", KLedStandard);
        SendeKommandos("Reset (vom Bus getrennt)", KReset);
        SendeKommandos("Bittiming 250 kbit/s", KTiming250k);
        SendeKommandos("Filter: alle Kennungen durchlassen", FilterAllesDurch());
        SendeKommandos("Fehlermeldungen an", KMeldungenAn);
    }
    /// <summary>
    /// Sends the three commands as one 32-byte buffer (three commands plus end marker), so they
    /// arrive in a single write.
    /// </summary>
    public static void SchalteNurHoeren()
    {
        SendeKommandos("Nur-Hören-Modus", KFehlerzaehler, KIsoOption, KNurHoeren);
    }

    // ── Der Lesekanal ─────────────────────────────────────────────────────
    public static int Lies(byte[] puffer)
    {
        uint gelesen;
        if (WinUsb_ReadPipe(usb, EpDatenIn, puffer, (uint)puffer.Length, out gelesen, IntPtr.Zero)) { return (int)gelesen; }
        int fehler = Marshal.GetLastWin32Error();
        if (fehler == FehlerZeitlimit) { return 0; }
        if (fehler == 22 || fehler == 31 || fehler == 433 || fehler == 995 || fehler == 1167 || fehler == 1617)
        {
            throw new AdapterGetrenntException("Adapter getrennt (Lesefehler " + fehler + ")");
        }
        throw new Exception("Lesen fehlgeschlagen, Fehler " + fehler);
    }

    // ── Aufräumen ─────────────────────────────────────────────────────────
    public static void Beende()
    {
        // Each shutdown command has its own try so one failure does not skip the others; the
        // handles are closed in every case, even when nothing was configured.
        try
        {
            if (usb != IntPtr.Zero && konfiguriert)
            {
                try { SendeKommandos("Reset (vom Bus getrennt)", KReset); } catch (Exception e) { Melde("Reset beim Beenden fehlgeschlagen: " + e.Message); }
                try { SendeKommandos("Fehlermeldungen aus", KMeldungenAus); } catch (Exception e) { Melde("Abschalten der Meldungen fehlgeschlagen: " + e.Message); }
                try { MeldeTreiber(false); } catch (Exception e) { Melde("Treiber-Abmeldung fehlgeschlagen: " + e.Message); }
            }
        }
        finally { konfiguriert = false; Schliesse(); }
    }
    /// <summary>
    /// Layout mirrors the SetupAPI structure; FindePfad sets cbSize before each enumeration call.
    /// </summary>
    private struct SP_DEVICE_INTERFACE_DATA { public uint cbSize; public Guid Klasse; public uint Flags; public IntPtr Reserviert; }
}

/// <summary>
/// Thrown by Lies when the read error indicates that the device has gone away.
/// </summary>
public sealed class AdapterGetrenntException : Exception
{
    public AdapterGetrenntException(string text) : base(text) { }
}

/// <summary>Das Warnband oben im Fenster, solange ein Mitschnitt wiedergegeben wird.</summary>
public sealed class DemoBand : Control
{
    /// <summary>
    /// Also serves as the accessible name, so screen readers announce the same text that is drawn.
    /// </summary>
    public const string BandText = "Wiedergabe eines Mitschnitts: kein Adapter, keine Aufnahme";
    private readonly Font schrift = Farben.Fett(11f);
    private string zusatz = "";
    public DemoBand()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = false;
        Dock = DockStyle.Top;
        AccessibleRole = AccessibleRole.StaticText;
        AccessibleName = BandText;
        // Height is one line of the bold font plus 7 scaled pixels above and below.
        Height = Zeichnen.Zeilenabstand(schrift) + 2 * Skala.Px(7);
    }
    public string Zusatz
    {
        get { return zusatz; }
        // Null is stored as an empty string; an unchanged value causes no repaint, and the
        // accessible description always mirrors the current value.
        set
        {
            value = value ?? "";
            if (value == zusatz) { return; }
            zusatz = value;
            AccessibleDescription = value;
            Invalidate();
        }
    }
    /// <summary>
    /// Lays out left to right: side margin, 20-pixel warning icon, 10-pixel gap, fixed text, then a
    /// 16-pixel gap and the extra text shortened to the space left before the right margin. With Px
    /// returning its argument, if the fixed text ends at x = 500 in an 800-pixel band, 800 - 516 -
    /// 16 = 268 pixels remain for the extra text.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Farben.Warnung);
        int symbolGroesse = Skala.Px(20);
        int textOben = Zeichnen.TextOben(schrift, Height);
        int symbolOben = Zeichnen.SymbolOben(schrift, textOben, symbolGroesse);
        int x = SeitenRand();
        Symbole.Zeichne(g, Symbol.Warnung, new Rectangle(x, symbolOben, symbolGroesse, symbolGroesse), Farben.AkzentText);
        x += symbolGroesse + Skala.Px(10);
        TextRenderer.DrawText(g, BandText, schrift, new Point(x, textOben), Farben.AkzentText, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        x += Zeichnen.Breite(BandText, schrift);
        if (zusatz.Length == 0) { return; }
        x += Skala.Px(16);
        int platz = Width - x - SeitenRand();
        // The extra text is drawn only when more than 40 scaled pixels remain; otherwise it is
        // dropped entirely rather than squeezed.
        if (platz > Skala.Px(40))
        {
            TextRenderer.DrawText(g, Zeichnen.Kuerze(zusatz, schrift, platz), schrift, new Point(x, textOben), Farben.AkzentText, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }
    }
    private static int SeitenRand() { return Skala.Px(16); }
}

/// <summary>Legt ein abgedunkeltes Abbild über das Fenster, solange ein Dialog davor steht.</summary>
internal sealed class Schleier : Control
{
    /// <summary>
    /// Alpha of the dark fill on the 0-255 scale; 165 covers roughly two thirds of the snapshot.
    /// </summary>
    private const int Deckung = 165;
    /// <summary>
    /// The overlay owns this bitmap and disposes it together with itself.
    /// </summary>
    private readonly Bitmap bild;
    private Schleier(Bitmap bild)
    {
        this.bild = bild;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = false;
        AccessibleRole = AccessibleRole.None;
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.DrawImageUnscaled(bild, 0, 0);
    }
    protected override void Dispose(bool aufraeumen)
    {
        if (aufraeumen) { bild.Dispose(); }
        base.Dispose(aufraeumen);
    }
    /// <summary>
    /// Returns null when the owner is not a visible, non-minimized Form with a usable client area,
    /// or when taking the snapshot fails; callers must accept null and pass a non-null result to
    /// Entferne once the dialog closes.
    /// </summary>
    public static Schleier Lege(IWin32Window besitzer)
    {
        Form fenster = besitzer as Form;
        if (fenster == null || !fenster.Visible || fenster.WindowState == FormWindowState.Minimized || fenster.ClientSize.Width < 1 || fenster.ClientSize.Height < 1) { return null; }
        try
        {
            Bitmap abbild = Abbild(fenster);
            using (Graphics g = Graphics.FromImage(abbild))
            using (SolidBrush pinsel = new SolidBrush(Color.FromArgb(Deckung, Farben.Dunkler)))
            {
                g.FillRectangle(pinsel, 0, 0, abbild.Width, abbild.Height);
            }
            Schleier schleier = new Schleier(abbild);
            schleier.SetBounds(0, 0, fenster.ClientSize.Width, fenster.ClientSize.Height);
            fenster.Controls.Add(schleier);
            schleier.BringToFront();
            // Update paints the overlay at once, so it is visible before the caller goes on to
            // show the dialog.
            schleier.Update();
            return schleier;
        }
        catch (ArgumentException) { return null; }
        catch (ExternalException) { return null; }
        catch (InvalidOperationException) { return null; }
    }
    /// <summary>
    /// On platforms other than Windows NT it copies the screen pixels under the client area. On
    /// Windows NT it clears to the window color and draws each visible child control with
    /// DrawToBitmap at its location, so content that lies outside the child controls is not
    /// captured.
    /// </summary>
    private static Bitmap Abbild(Form f)
    {
        Bitmap abbild = new Bitmap(f.ClientSize.Width, f.ClientSize.Height);
        using (Graphics g = Graphics.FromImage(abbild))
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                g.CopyFromScreen(f.PointToScreen(Point.Empty), Point.Empty, abbild.Size);
                return abbild;
            }
            g.Clear(Farben.Fenster);
            foreach (Control c in f.Controls)
            {
                if (!c.Visible || c.Width < 1 || c.Height < 1) { continue; }
                using (Bitmap teil = new Bitmap(c.Width, c.Height))
                {
                    c.DrawToBitmap(teil, new Rectangle(0, 0, c.Width, c.Height));
                    g.DrawImageUnscaled(teil, c.Location);
                }
            }
        }
        return abbild;
    }
    /// <summary>
    /// Disposing also releases the snapshot bitmap through the Dispose override.
    /// </summary>
    public void Entferne(Form f)
    {
        f.Controls.Remove(this);
        Dispose();
    }
}

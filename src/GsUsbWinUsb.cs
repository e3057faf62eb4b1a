using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;
// Die WinUSB-Aufrufe, Konstanten und WINUSB_SETUP_PACKET teilt sich dieser Weg mit dem DCI-Adapter.
using static DciAdapter;

/// <summary>
/// Der Weg zu einem gs_usb-Adapter über WinUSB: Steueranfragen an dessen Schnittstelle und Lesen
/// vom Bulk-Endpunkt für empfangene Rahmen. Gesendet werden nur die Steueranfragen, die
/// GsUsbQuelle stellt; der Bulk-Ausgang zum Bus wird nie benutzt.
/// </summary>
public sealed class GsUsbWinUsb : IGsUsbTransport
{
    // ── Plattform ─────────────────────────────────────────────────────────
    private const int UsbdPipeTypeBulk = 2;

    // bmRequestType: Herstelleranfrage an die Schnittstelle, Geräte→Host bzw. Host→Gerät.
    private const byte AnfrageLesen = 0xC1;
    private const byte AnfrageSchreiben = 0x41;
    /// <summary>
    /// Endpoint 1 IN is where gs_usb devices deliver received frames; used when the interface
    /// reports no bulk IN pipe of its own.
    /// </summary>
    private const byte EpDatenInStandard = 0x81;

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct USB_INTERFACE_DESCRIPTOR
    {
        public byte bLength, bDescriptorType, bInterfaceNumber, bAlternateSetting, bNumEndpoints;
        public byte bInterfaceClass, bInterfaceSubClass, bInterfaceProtocol, iInterface;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct WINUSB_PIPE_INFORMATION { public int PipeType; public byte PipeId; public ushort MaximumPacketSize; public byte Interval; }

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_QueryInterfaceSettings(IntPtr usb, byte alternative, out USB_INTERFACE_DESCRIPTOR beschreibung);
    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_QueryPipe(IntPtr usb, byte alternative, byte index, out WINUSB_PIPE_INFORMATION pipe);

    private readonly string pfad;
    private SafeFileHandle datei = null;
    private IntPtr usb = IntPtr.Zero;
    private byte schnittstelle = 0;
    private byte epDatenIn = EpDatenInStandard;
    /// <summary>
    /// Read timeout currently set on the bulk IN pipe; 0 means none set yet.
    /// </summary>
    private uint leseZeitMs = 0;

    /// <summary>
    /// Only remembers the interface path from SetupAPI. The device is opened with the first
    /// request, so creating the source never touches the adapter and errors surface in Oeffne.
    /// </summary>
    public GsUsbWinUsb(string pfad)
    {
        this.pfad = pfad;
    }

    private void Oeffne()
    {
        if (usb != IntPtr.Zero) return;
        datei = CreateFile(pfad, GENERIC_WRITE | GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL | FILE_FLAG_OVERLAPPED, IntPtr.Zero);
        if (datei.IsInvalid)
        {
            int fehler = Marshal.GetLastWin32Error();
            datei.Close();
            datei = null;
            throw new Exception("gs_usb: CreateFile fehlgeschlagen, Fehler " + fehler + " (läuft ein anderes Programm am Adapter?)");
        }
        IntPtr neu;
        if (!WinUsb_Initialize(datei, out neu))
        {
            int fehler = Marshal.GetLastWin32Error();
            datei.Close();
            datei = null;
            throw new Exception("gs_usb: WinUsb_Initialize fehlgeschlagen, Fehler " + fehler);
        }
        usb = neu;
        // Control requests are addressed to the interface, so its number goes into wIndex; the
        // bulk IN pipe is taken from the interface's own endpoint list.
        USB_INTERFACE_DESCRIPTOR b;
        if (WinUsb_QueryInterfaceSettings(usb, 0, out b))
        {
            schnittstelle = b.bInterfaceNumber;
            for (byte i = 0; i < b.bNumEndpoints; i++)
            {
                WINUSB_PIPE_INFORMATION p;
                if (!WinUsb_QueryPipe(usb, 0, i, out p)) continue;
                if (p.PipeType == UsbdPipeTypeBulk && (p.PipeId & 0x80) != 0) { epDatenIn = p.PipeId; break; }
            }
        }
    }

    public byte[] LeseAnfrage(GsUsbAnfrage anfrage, int laenge)
    {
        Oeffne();
        WINUSB_SETUP_PACKET paket = Paket(AnfrageLesen, anfrage, laenge);
        byte[] puffer = new byte[laenge];
        uint gelesen;
        if (!WinUsb_ControlTransfer(usb, paket, puffer, (uint)laenge, out gelesen, IntPtr.Zero))
            throw new Exception("gs_usb: Anfrage " + anfrage + " fehlgeschlagen, Fehler " + Marshal.GetLastWin32Error());
        // A short answer comes back shortened; the caller checks the length.
        if (gelesen < laenge) Array.Resize(ref puffer, (int)gelesen);
        return puffer;
    }

    public void SendeAnfrage(GsUsbAnfrage anfrage, byte[] daten)
    {
        Oeffne();
        WINUSB_SETUP_PACKET paket = Paket(AnfrageSchreiben, anfrage, daten.Length);
        uint gesendet;
        if (!WinUsb_ControlTransfer(usb, paket, daten, (uint)daten.Length, out gesendet, IntPtr.Zero))
            throw new Exception("gs_usb: Anfrage " + anfrage + " fehlgeschlagen, Fehler " + Marshal.GetLastWin32Error());
        if (gesendet != daten.Length)
            throw new Exception("gs_usb: Anfrage " + anfrage + " nur teilweise übertragen (" + gesendet + " von " + daten.Length + ")");
    }

    private WINUSB_SETUP_PACKET Paket(byte richtung, GsUsbAnfrage anfrage, int laenge)
    {
        WINUSB_SETUP_PACKET paket = new WINUSB_SETUP_PACKET();
        paket.RequestType = richtung;
        paket.Request = (byte)anfrage;
        // HOST_FORMAT and DEVICE_CONFIG concern the whole device and carry 1 in wValue, as the
        // Linux driver sends them; the channel requests carry the channel number, here always 0.
        paket.Value = (ushort)(anfrage == GsUsbAnfrage.HostFormat || anfrage == GsUsbAnfrage.DeviceConfig ? 1 : 0);
        paket.Index = schnittstelle;
        paket.Length = (ushort)laenge;
        return paket;
    }

    public int BulkLesen(byte[] puffer, int zeitMs)
    {
        Oeffne();
        uint zeit = (uint)Math.Max(1, zeitMs);
        if (zeit != leseZeitMs)
        {
            // Without a timeout ReadPipe would block until a frame arrives; with it, an idle bus
            // gives error 121 and the read returns 0.
            if (!WinUsb_SetPipePolicy(usb, epDatenIn, PIPE_TRANSFER_TIMEOUT, 4, ref zeit))
                throw new Exception("gs_usb: Lese-Zeitlimit ließ sich nicht setzen, Fehler " + Marshal.GetLastWin32Error());
            leseZeitMs = zeit;
        }
        uint gelesen;
        if (WinUsb_ReadPipe(usb, epDatenIn, puffer, (uint)puffer.Length, out gelesen, IntPtr.Zero)) return (int)gelesen;
        int fehler = Marshal.GetLastWin32Error();
        if (fehler == FehlerZeitlimit) return 0;
        // The same error codes as for the DCI adapter mean the device has gone away.
        if (fehler == 22 || fehler == 31 || fehler == 433 || fehler == 995 || fehler == 1167 || fehler == 1617)
            throw new AdapterGetrenntException("Adapter getrennt (gs_usb-Lesefehler " + fehler + ")");
        throw new Exception("gs_usb: Lesen fehlgeschlagen, Fehler " + fehler);
    }

    public void Schliesse()
    {
        // The WinUSB handle is freed before the file handle it was created from is closed.
        if (usb != IntPtr.Zero) { WinUsb_Free(usb); usb = IntPtr.Zero; }
        if (datei != null) { datei.Close(); datei = null; }
        leseZeitMs = 0;
    }
}

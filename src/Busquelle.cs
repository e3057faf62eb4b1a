/*
 * Defines the contracts shared by the CAN bus sources and the gs_usb transport. A bus source
 * opens, reads records into a caller-supplied Rekord list and closes, reporting a close problem
 * through the SchliessFehler string rather than an exception or return value.
 */
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO.Ports;
using System.Net.Security;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;


// ============================================================
// Busquellen und gs_usb
// ============================================================

public static class BusquelleZeit
{
    /// <summary>
    /// Given in milliseconds, so 100 means a tenth of a second.
    /// </summary>
    public const int LeseWartezeitMs = 100;
}

public interface IBusquelle
{
    string Bezeichnung { get; }
    string Firmware { get; }
    void Oeffne();
    int Lies(List<Rekord> ziel);
    void Schliesse();
    string SchliessFehler { get; }
}

public enum AdapterArt
{
    Keiner,
    Dci,
    Fremd,
}

public enum FremdArt
{
    GsUsb,
    CanableSlcanFirmware,
    Peak,
    Kvaser,
}

public enum RekordArt
{
    Rahmen,
    FdRahmen,
    Rtr,
    Fehler,
    Status,
    Ueberlauf,
    Ignoriert,
    Unbekannt,
    Defekt,
}

public enum Ausgang
{
    Gestoppt,
    Getrennt,
    Speicher,
    Fehler,
}

// Transportschicht
public interface IGsUsbTransport
{
    byte[] LeseAnfrage(GsUsbAnfrage anfrage, int laenge);
    void SendeAnfrage(GsUsbAnfrage anfrage, byte[] daten);
    int BulkLesen(byte[] puffer, int zeitMs);
    void Schliesse();
}

/// <summary>
/// Request codes are single bytes; the value 3 is not assigned, so the codes are not a contiguous
/// range.
/// </summary>
public enum GsUsbAnfrage : byte
{
    HostFormat = 0,
    Bittiming = 1,
    Mode = 2,
    BtConst = 4,
    DeviceConfig = 5,
}

/// <summary>
/// Ten uint fields, so 40 bytes when read as 32-bit words in declaration order.
/// </summary>
public struct GsUsbBtConst
{
    public uint Feature;
    public uint FclkCan;
    public uint Tseg1Min, Tseg1Max, Tseg2Min, Tseg2Max;
    public uint SjwMax;
    public uint BrpMin, BrpMax, BrpInc;
}

/// <summary>
/// Five uint fields, 20 bytes as 32-bit words, in the order declared.
/// </summary>
public struct GsUsbTiming
{
    public uint PropSeg, PhaseSeg1, PhaseSeg2, Sjw, Brp;
}

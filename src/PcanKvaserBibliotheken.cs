/*
 * Declares the PCAN and Kvaser library calls as interfaces, together with the numeric constants
 * those calls exchange. Every method reports its outcome as a numeric status: uint for PCAN and
 * int for Kvaser. Data comes back through out parameters. PCAN calls take a ushort channel number,
 * whereas Kvaser calls after OeffneKanal take an int handle.
 */
using System.Runtime.InteropServices;

// ============================================================
// PCAN- und Kvaser-Bibliotheken
// ============================================================

public interface IPcanBibliothek
{
    uint SetzeNurHoeren(ushort kanal);
    uint LeseNurHoeren(ushort kanal, out uint wert);
    uint LeseKanalZustand(ushort kanal, out uint zustand);
    uint Oeffne250k(ushort kanal);
    uint Lies(ushort kanal, out PcanNachricht nachricht, out PcanZeit zeit);
    uint Schliesse(ushort kanal);
}

public static class PcanKonstanten
{
    /// <summary>
    /// Channels 81 through 88 inclusive, eight in total.
    /// </summary>
    public const ushort ErsterKanal = 81;
    public const ushort LetzterKanal = 88;
    public const ushort Baud250k = 284;
    public const byte ParamNurHoeren = 8;
    public const byte ParamKanalZustand = 13;
    public const uint ParamAn = 1u;
    public const uint KanalFrei = 1u;
    public const uint KanalBelegt = 2u;
    /// <summary>
    /// Apart from Ok, these status values are distinct single bits, so several can be set in one
    /// returned value and tested with a bitwise AND.
    /// </summary>
    public const uint Ok = 0u;
    public const uint Ueberlauf = 2u;
    public const uint BusLeicht = 4u;
    public const uint BusSchwer = 8u;
    public const uint BusAus = 16u;
    public const uint WarteschlangeLeer = 32u;
    public const uint WarteschlangeUeberlauf = 64u;
    public const uint BusPassiv = 262144u;
    public const uint FehlerHandle = 7168u;
    /// <summary>
    /// Message type bits are distinct powers of two, so they can be combined in one byte.
    /// </summary>
    public const byte ArtErweitert = 2;
    public const byte ArtRtr = 1;
    public const byte ArtFd = 4;
    public const byte ArtEcho = 32;
    public const byte ArtFehlerrahmen = 64;
    public const byte ArtStatus = 128;
    /// <summary>
    /// Equals BusLeicht | BusSchwer | BusAus | BusPassiv: 4 + 8 + 16 + 262144 = 262172.
    /// </summary>
    public const uint BusAnyMaske = 262172u;
}

public interface IKvaserBibliothek
{
    void Initialisiere();
    int Anzahl(out int anzahl);
    int LeseGeraetename(int kanal, out string text);
    int LeseFaehigkeiten(int kanal, out uint faehigkeiten);
    int OeffneKanal(int kanal);
    int Stelle250k(int handle);
    int StelleNurHoeren(int handle);
    int LeseAusgabemodus(int handle, out uint modus);
    int BusEin(int handle);
    int Lies(int handle, int wartezeitMs, out int kennung, byte[] daten, out uint laenge, out uint flags, out uint zeit);
    int BusAus(int handle);
    int Schliesse(int handle);
}

public static class KvaserKonstanten
{
    /// <summary>
    /// Ok is zero, and the other return codes here are negative.
    /// </summary>
    public const int Ok = 0;
    public const int KeineNachricht = -2;
    public const int FehlerHardware = -15;
    public const int FehlerHandle = -10;
    public const int Bitrate250k = -3;
    public const uint TreiberNormal = 4u;
    public const uint TreiberStumm = 1u;
    public const int DatenFaehigkeiten = 1;
    public const int DatenGeraetename = 26;
    public const uint FaehigVirtuell = 65536u;
    public const uint FaehigSimuliert = 131072u;
    /// <summary>
    /// Each flag is a distinct bit, so it can be tested against the uint flags output of Lies.
    /// </summary>
    public const uint FlagRtr = 1u;
    public const uint FlagErweitert = 4u;
    public const uint FlagFehlerrahmen = 32u;
    public const uint FlagSendeQuittung = 64u;
    public const uint FlagSendeAnforderung = 128u;
    public const uint FlagLokaleQuittung = 268435456u;
    /// <summary>
    /// Length for the daten buffer passed to Lies; 64 bytes covers the longest CAN FD payload.
    /// </summary>
    public const int PufferGroesse = 64;
}

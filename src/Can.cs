using System.Runtime.InteropServices;

/// Lesezugriff auf den PCAN-Basic-Treiber von PEAK.
///
/// misaZa sendet nichts: Nur-Hören wird gesetzt und nach dem Öffnen zurückgelesen.
public sealed class PcanWindows : IPcanBibliothek {
    /// <summary>
    /// Every entry point uses the default P/Invoke settings. Return 0 counts as success everywhere
    /// in this program.
    /// </summary>
    const string Dll = "PCANBasic.dll";

    [DllImport(Dll)] static extern uint CAN_Initialize(ushort kanal, ushort baudrate, byte hardwareTyp, uint ioPort, ushort interrupt);
    [DllImport(Dll)] static extern uint CAN_Uninitialize(ushort kanal);
    [DllImport(Dll)] static extern uint CAN_Read(ushort kanal, out PcanNachricht nachricht, out PcanZeit zeit);
    [DllImport(Dll)] static extern uint CAN_GetValue(ushort kanal, byte parameter, out uint puffer, uint laenge);
    [DllImport(Dll)] static extern uint CAN_SetValue(ushort kanal, byte parameter, ref uint puffer, uint laenge);

    public PcanWindows() {
    }

    public uint SetzeNurHoeren(ushort kanal) {
        uint an = PcanKonstanten.ParamAn;
        // Must be called before CAN_Initialize. PcanQuelle reads the value back after opening.
        return CAN_SetValue(kanal, PcanKonstanten.ParamNurHoeren, ref an, 4);
    }

    public uint LeseNurHoeren(ushort kanal, out uint wert) {
        return CAN_GetValue(kanal, PcanKonstanten.ParamNurHoeren, out wert, 4);
    }

    public uint LeseKanalZustand(ushort kanal, out uint zustand) {
        return CAN_GetValue(kanal, PcanKonstanten.ParamKanalZustand, out zustand, 4);
    }

    // BTR0BTR1 0x011C (250 kbit/s), Hardwaretyp, IO-Port und Interrupt 0
    public uint Oeffne250k(ushort kanal) {
        // Zero for hardware type, port and interrupt is the plug-and-play form of CAN_Initialize.
        return CAN_Initialize(kanal, PcanKonstanten.Baud250k, 0, 0, 0);
    }

    public uint Lies(ushort kanal, out PcanNachricht nachricht, out PcanZeit zeit) {
        return CAN_Read(kanal, out nachricht, out zeit);
    }

    public uint Schliesse(ushort kanal) {
        return CAN_Uninitialize(kanal);
    }
}

/// Ein CAN-Rahmen, wie ihn der Treiber liefert.
[StructLayout(LayoutKind.Sequential)]
public struct PcanNachricht {
    /// <summary>
    /// Field order and sizes must match the driver's structure exactly, because CAN_Read fills it
    /// directly.
    /// </summary>
    public uint Kennung;
    public byte Art;
    public byte Laenge;
    /// <summary>
    /// Always 8 bytes; Laenge says how many of them are valid.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public byte[] Daten;
}

/// Der Zeitstempel des Treibers; `MillisUeberlauf` zählt die Überläufe der Millisekunden mit.
[StructLayout(LayoutKind.Sequential)]
public struct PcanZeit {
    /// <summary>
    /// The order must match the driver; Mikros is the sub-millisecond part.
    /// </summary>
    public uint Millis;
    public ushort MillisUeberlauf;
    public ushort Mikros;
}

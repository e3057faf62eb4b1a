/*
 * Lists devices of a device class through SetupAPI P/Invoke calls. Both public methods open a
 * device information set for the class's present devices and walk it by index until the API
 * reports no more items. After a successful open they always destroy the set in a finally block.
 * Schnittstellenpfade reads each interface path with a two-call size query, and Geraete reads two
 * registry properties per device into a fixed buffer. Any enumeration error other than the end of
 * the list is thrown as an Exception.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Findet über SetupAPI die Schnittstellenpfade und die Geräte einer Geräteklasse.
/// </summary>
public static class SetupApi
{
    private static readonly IntPtr Ungueltig = new IntPtr(-1);
    private const uint NurVorhanden = 2;
    private const uint MitSchnittstelle = 16;
    private const uint EigenschaftHardwareId = 1;
    private const uint EigenschaftFreundlich = 12;
    private const int KeineWeiterenEintraege = 259;

    /// <summary>
    /// Both structs mirror native layouts, since C# structs are sequential by default. cbSize must
    /// be set to the marshaled size before each call, and that size differs between 32- and 64-bit
    /// processes because of the pointer field.
    /// </summary>
    private struct SP_DEVICE_INTERFACE_DATA
    {
        public uint cbSize;
        public Guid Klasse;
        public uint Flags;
        public IntPtr Reserviert;
    }

    private struct SP_DEVINFO_DATA
    {
        public uint cbSize;
        public Guid Klasse;
        public uint GeraeteInstanz;
        public IntPtr Reserviert;
    }

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevs(ref Guid klasse, IntPtr enumerator, IntPtr fenster, uint flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInterfaces(IntPtr liste, IntPtr geraet, ref Guid klasse, uint index, ref SP_DEVICE_INTERFACE_DATA daten);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr liste, ref SP_DEVICE_INTERFACE_DATA daten, IntPtr detail, uint groesse, out uint noetig, IntPtr geraet);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(IntPtr liste, uint index, ref SP_DEVINFO_DATA daten);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr liste, ref SP_DEVINFO_DATA daten, uint eigenschaft, out uint art, byte[] puffer, uint groesse, out uint noetig);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr liste);

    /// <summary>
    /// Alle Wege der vorhandenen Schnittstellen einer Geräteklasse, in Kleinbuchstaben.
    /// Ein Fehler beim Aufzählen, der nicht das Ende der Aufzählung (ERROR_NO_MORE_ITEMS) ist, wird als
    /// Ausnahme gemeldet.
    /// </summary>
    public static List<string> Schnittstellenpfade(Guid klasse)
    {
        List<string> pfade = new List<string>();
        // The combined flags restrict the set to present devices that expose an interface of the
        // class; Geraete passes only the first flag.
        IntPtr liste = SetupDiGetClassDevs(ref klasse, IntPtr.Zero, IntPtr.Zero, NurVorhanden | MitSchnittstelle);
        // A failed open returns -1, which is compared with Ungueltig. The Win32 error is read
        // right away, before another call can change it.
        if (liste == Ungueltig) throw new Exception("SetupDiGetClassDevs fehlgeschlagen, Fehler " + Marshal.GetLastWin32Error());
        try
        {
            uint index = 0;
            for (;;)
            {
                SP_DEVICE_INTERFACE_DATA daten = new SP_DEVICE_INTERFACE_DATA();
                daten.cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DATA));
                if (!SetupDiEnumDeviceInterfaces(liste, IntPtr.Zero, ref klasse, index, ref daten))
                {
                    PruefeEnde("SetupDiEnumDeviceInterfaces", Marshal.GetLastWin32Error());
                    break;
                }

                string pfad = Pfad(liste, ref daten);
                // Paths are lowercased with invariant rules. A path that cannot be read is
                // skipped, but the index still advances.
                if (pfad != null) pfade.Add(pfad.ToLowerInvariant());
                index++;
            }
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(liste);
        }

        return pfade;
    }

    private static void PruefeEnde(string funktion, int fehler)
    {
        // Code 259 (no more items) is the normal end of the list. Any other code throws, and the
        // finally block still frees the set.
        if (fehler != KeineWeiterenEintraege) throw new Exception(funktion + " fehlgeschlagen, Fehler " + fehler);
    }

    /// <summary>Der Weg einer vorhandenen Schnittstelle; null, wenn die Detailgröße nicht nennbar ist.</summary>
    private static string Pfad(IntPtr liste, ref SP_DEVICE_INTERFACE_DATA d)
    {
        uint noetig;
        // The first call passes no buffer and only fills noetig with the required byte size. If
        // that size is 0, the interface is skipped.
        SetupDiGetDeviceInterfaceDetail(liste, ref d, IntPtr.Zero, 0, out noetig, IntPtr.Zero);
        if (noetig == 0) return null;
        IntPtr puffer = Marshal.AllocHGlobal((int)noetig);
        try
        {
            // cbSize der Detailstruktur: 8 unter 64 Bit, 6 unter 32 Bit.
            Marshal.WriteInt32(puffer, IntPtr.Size == 8 ? 8 : 6);
            if (!SetupDiGetDeviceInterfaceDetail(liste, ref d, puffer, noetig, out noetig, IntPtr.Zero)) return null;
            // The path starts right after the four-byte cbSize field, hence the offset of 4, and
            // is read as NUL-terminated UTF-16.
            return Marshal.PtrToStringUni(new IntPtr(puffer.ToInt64() + 4));
        }
        finally
        {
            Marshal.FreeHGlobal(puffer);
        }
    }

    /// <summary>Hardware-Kennung und freundlicher Name je vorhandenem Gerät; Geräte, denen eines davon fehlt, werden übersprungen.</summary>
    public static List<string[]> Geraete(Guid klasse)
    {
        List<string[]> geraete = new List<string[]>();
        IntPtr liste = SetupDiGetClassDevs(ref klasse, IntPtr.Zero, IntPtr.Zero, NurVorhanden);
        if (liste == Ungueltig) throw new Exception("SetupDiGetClassDevs fehlgeschlagen, Fehler " + Marshal.GetLastWin32Error());
        try
        {
            uint index = 0;
            for (;;)
            {
                SP_DEVINFO_DATA info = new SP_DEVINFO_DATA();
                info.cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
                if (!SetupDiEnumDeviceInfo(liste, index, ref info))
                {
                    PruefeEnde("SetupDiEnumDeviceInfo", Marshal.GetLastWin32Error());
                    break;
                }

                // Both properties must be readable; a device lacking either one is skipped, but
                // the index still advances.
                string kennung = Eigenschaft(liste, ref info, EigenschaftHardwareId);
                string name = Eigenschaft(liste, ref info, EigenschaftFreundlich);
                if (kennung != null && name != null) geraete.Add(new[] { kennung, name });
                index++;
            }
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(liste);
        }

        return geraete;
    }

    private static string Eigenschaft(IntPtr liste, ref SP_DEVINFO_DATA info, uint eigenschaft)
    {
        byte[] puffer = new byte[1024];
        uint art, noetig;
        // A property larger than the 1024-byte buffer makes the call fail and yields null.
        if (!SetupDiGetDeviceRegistryProperty(liste, ref info, eigenschaft, out art, puffer, (uint)puffer.Length, out noetig)) return null;
        // noetig counts bytes, which are decoded as UTF-16. Only trailing NULs are removed, so a
        // value made of several strings keeps the NULs between them.
        return Encoding.Unicode.GetString(puffer, 0, (int)noetig).TrimEnd('\0');
    }
}

/*
 * Keeps a Start menu shortcut pointing at the running executable, using the shell's COM link
 * interfaces. LnkPfad fixes the location in the user's Programs folder. Ziel loads an existing
 * .lnk through IPersistFile and reads its target through IShellLinkW, and ZeigtAufDieseExe
 * compares that target with Application.ExecutablePath. Anlegen writes target, working folder,
 * description and icon, saves the file, then deletes the shortcut under the old name. Both
 * interfaces are declared by hand, so their method order decides which native slot each call
 * reaches.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

// Die Verknüpfung im Startmenü, eine .lnk-Datei. Sie zeigt auf die EXE des Programms; wird die EXE
// verschoben, zeigt die Verknüpfung ins Leere. ZeigtAufDieseExe prüft das, Anlegen schreibt sie neu
// und entfernt eine Verknüpfung unter dem alten Namen.
public static partial class Startmenue
{
    private const string Dateiname = "misaZa.lnk";
    /// <summary>
    /// EntferneAlte deletes a file of this name from the same folder once the current shortcut has
    /// been saved.
    /// </summary>
    private const string AlterDateiname = "AlroTro CAN-Mithörer.lnk";

    public static string LnkPfad()
    {
        // The folder is looked up on every call, so Ziel, Anlegen and EntferneAlte all work on the
        // same path.
        return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Dateiname);
    }

    // Wohin die Verknüpfung zeigt, oder null, wenn es keine gibt oder sie sich nicht lesen lässt.
    public static string Ziel()
    {
        string lnk = LnkPfad();
        // A missing shortcut returns before any COM object is created, and the caller sees the
        // same null as for an unreadable one.
        if (!System.IO.File.Exists(lnk))
        {
            return null;
        }
        try
        {
            IShellLinkW verknuepfung = (IShellLinkW)new ShellLink();
            ((IPersistFile)verknuepfung).Load(lnk, 0);
            // The capacity is passed as the size argument, so GetPath writes no more than the
            // buffer holds; flag 0 and no find-data pointer ask for the path alone.
            StringBuilder ziel = new StringBuilder(520);
            verknuepfung.GetPath(ziel, ziel.Capacity, IntPtr.Zero, 0);
            return ziel.ToString();
        }
        catch (COMException)
        {
            return null;
        }
        catch (InvalidCastException)
        {
            return null;
        }
    }

    // Ob die Verknüpfung auf genau diese EXE zeigt.
    public static bool ZeigtAufDieseExe()
    {
        string fehler;
        return ZeigtAufDieseExe(out fehler);
    }

    // Wie ZeigtAufDieseExe, berichtet aber, warum nicht geprüft werden konnte.
    public static bool ZeigtAufDieseExe(out string fehler)
    {
        // fehler stays null whenever the check itself ran, including a missing or unreadable
        // shortcut, because Ziel turns those into null instead of throwing. Only exceptions raised
        // here, for instance by GetFullPath, fill it.
        fehler = null;
        try
        {
            string ziel = Ziel();
            // Both paths go through GetFullPath and are compared without regard to case. For
            // example, "C:\Apps\..\Apps\X.EXE" matches "c:\apps\x.exe".
            return ziel != null
                && string.Equals(System.IO.Path.GetFullPath(ziel),
                                 System.IO.Path.GetFullPath(Application.ExecutablePath),
                                 StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            fehler = "Die Startmenü-Verknüpfung ließ sich nicht prüfen: " + ex.Message;
            return false;
        }
    }

    // Legt die Verknüpfung an (oder repariert sie) und gibt ihren Pfad zurück.
    public static string Anlegen()
    {
        string exe = System.IO.Path.GetFullPath(Application.ExecutablePath);
        string lnk = LnkPfad();
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(lnk));

        IShellLinkW verknuepfung = (IShellLinkW)new ShellLink();
        verknuepfung.SetPath(exe);
        verknuepfung.SetWorkingDirectory(System.IO.Path.GetDirectoryName(exe));
        verknuepfung.SetDescription("misaZa (nur mithören, sendet nichts)");
        verknuepfung.SetIconLocation(exe, 0);
        ((IPersistFile)verknuepfung).Save(lnk, true);
        // This runs only after Save returned, so the old shortcut goes away only when the new one
        // exists.
        EntferneAlte();
        return lnk;
    }

    private static void EntferneAlte()
    {
        string alt = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(LnkPfad()), AlterDateiname);
        // Delete failures are swallowed, so Anlegen still returns the new path and the old file
        // simply stays.
        try
        {
            if (System.IO.File.Exists(alt))
            {
                System.IO.File.Delete(alt);
            }
        }
        catch (System.IO.IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    // Die Oberflächen IPersistFile und IShellLinkW, wie im Windows SDK (objidlbase.h, shobjidl_core.h);
    // die Methoden stehen in der Reihenfolge der Vtable.
    [ComImport, Guid("0000010B-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPersistFile
    {
        void GetClassID(out Guid klasse);
        [PreserveSig]
        int IsDirty();
        void Load([MarshalAs(UnmanagedType.LPWStr)] string datei, uint modus);
        void Save([MarshalAs(UnmanagedType.LPWStr)] string datei,
                  [MarshalAs(UnmanagedType.Bool)] bool merken);
        void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string datei);
        void GetCurFile([MarshalAs(UnmanagedType.LPWStr)] out string datei);
    }

    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder datei, int groesse,
                     IntPtr daten, uint flags);
        void GetIDList(out IntPtr pidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int groesse);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder ordner, int groesse);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string ordner);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder argumente, int groesse);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string argumente);
        void GetHotkey(out short taste);
        void SetHotkey(short taste);
        void GetShowCmd(out int anzeige);
        void SetShowCmd(int anzeige);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pfad, int groesse,
                             out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pfad, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pfad, uint reserviert);
        void Resolve(IntPtr fenster, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pfad);
    }
}

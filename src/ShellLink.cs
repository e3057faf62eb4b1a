using System.Runtime.InteropServices;

public static partial class Startmenue
{
    // Das Verknüpfungsobjekt der Shell (CLSID_ShellLink). Mit new entsteht das COM-Objekt; es trägt
    // IShellLinkW und IPersistFile, auf die Startmenue es umwandelt.
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }
}

/*
 * Declares the value types the Windows Forms interface exchanges. Pages, icons, button styles,
 * severity levels, operating states and export formats are enums. Two small structs carry an error
 * picture and a save-path decision. Two interfaces let a control paint a background into a given
 * rectangle or react to a wheel delta.
 */
using System.Drawing;

// ============================================================
// Oberfläche
// ============================================================

public enum Seite
{
    Start,
    Aufnahme,
    Mitschnitte,
    Protokoll,
    Info,
    Einstellungen,
    LiveProtokoll,
}

public enum Symbol
{
    Keins,
    Start,
    Aufnahme,
    Mitschnitte,
    Protokoll,
    Info,
    Adapter,
    Bus,
    Ordner,
    Datei,
    Pfeil,
    Aktualisieren,
    Haken,
    Warnung,
    Fehler,
    Hinweis,
    Frage,
    Schliessen,
    Stopp,
    Markierung,
    Startmenue,
    Kopieren,
    Uhr,
    Regler,
}

public enum KnopfStil
{
    Haupt,
    Geist,
    Text,
    Stopp,
    Link,
}

public enum Stufe
{
    Ok,
    Info,
    Warnung,
    Fehler,
}

public enum BedienZustand
{
    KeinAdapter,
    Bereit,
    Verbinde,
    Aufnahme,
    Beende,
    Fehler,
}

public struct Fehlerbild
{
    public BedienZustand Ziel;
    public string Kurz;
    public string Anleitung;
    public string Ursache;
}

/// <summary>
/// As a struct, its default value has null strings and both flags false, so a zero-initialised
/// value carries no path.
/// </summary>
public struct SpeicherEntscheid
{
    public string Pfad;
    public bool Ausweich;
    public string Grund;
    public bool Eigen;
}

public enum ExportFormat
{
    Csv,
    Candump,
    Trc,
}

public interface IHintergrund
{
    void MalHintergrund(Graphics g, Rectangle bereich);
}

public interface IRollbar
{
    void Rad(int delta);
}

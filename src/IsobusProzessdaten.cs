using System;

/// <summary>
/// Ein Prozessdatum des Task Controller (ISO 11783-10): Befehl, Elementnummer, DDI und Wert.
/// </summary>
public sealed class IsobusProzessdatum
{
    public double Ms;
    public int Quelle;
    public int Ziel;
    public int Befehl;
    public int Element;
    /// <summary>Device Descriptor Index.</summary>
    public int Ddi;
    public int Wert;
}

/// <summary>
/// Task-Controller-Status (ISO 11783-10): Statusbits, Befehlsquelle und Befehl.
/// </summary>
public sealed class IsobusTcStatus
{
    public double Ms;
    public int Quelle;
    public int Bits;
    public int BefehlQuelle;
    public int Befehl;
}

/// <summary>Versionsangaben eines Task Controller (ISO 11783-10).</summary>
public sealed class IsobusTcVersion
{
    public double Ms;
    public int Quelle;
    public int Ziel;
    public int Version;
    /// <summary>
    /// Boot time is in seconds, as the name shows.
    /// </summary>
    public int BootzeitS;
    public int Optionen;
    public int Booms;
    public int Teilbreiten;
    public int Kanaele;
}

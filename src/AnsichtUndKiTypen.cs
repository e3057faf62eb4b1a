// ============================================================
// Reiter, Zeitverlauf und KI
// ============================================================

internal enum AnsichtReiter
{
    Bericht,
    Verlauf,
    Ki,
}

public enum VerlaufArt
{
    Geschwindigkeit,
    Zapfwelle,
    Hubwerk,
}

/// <summary>
/// Any method that takes an int index and returns a string array can be passed where a ZeilenQuelle
/// is expected.
/// </summary>
public delegate string[] ZeilenQuelle(int index);

/// <summary>
/// Keine is the first member, so it is the value 0 a new KiArt variable starts with.
/// </summary>
public enum KiArt
{
    Keine,
    Anmeldung,
    Schluessel,
}

public enum KiKontext
{
    Anmeldung,
    Auffrischen,
    Schnittstelle,
}

public enum KiNetzArt
{
    Verbindung,
    Zeit,
    Tls,
    Abbruch,
}

public enum KiSseZustand
{
    Laeuft,
    Fertig,
    Fehler,
    Unvollstaendig,
}

public enum KiZustand
{
    NichtAngemeldet,
    Abo,
    Schluessel,
}

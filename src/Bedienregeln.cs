public struct Freigaben
{
    public bool Start;      // Mithören starten
    public bool Stopp;      // Aufnahme beenden
    public bool Markierung;
    public bool Pruefen;    // Adapter suchen und prüfen
    public bool Ordner;     // Mitschnittordner öffnen / wählen
    public bool Startmenue;
    public bool Warten;     // Vorgang läuft: nichts freigeben

    // Der Start-/Stopp-Knopf ist frei, wenn eines von beiden geht.
    public bool StartStoppKnopf { get { return Start || Stopp; } }
}

// Welche Aktionen in welchem Zustand gehen.
public static class Bedienregeln
{
    public static Freigaben Fuer(BedienZustand zustand, bool startmenuePassend)
    {
        Freigaben f = new Freigaben();
        // The folder is free in every state.
        f.Ordner = true;
        switch (zustand)
        {
            case BedienZustand.KeinAdapter:
            case BedienZustand.Fehler:
                f.Pruefen = true;
                f.Startmenue = startmenuePassend;
                break;
            case BedienZustand.Bereit:
                f.Start = true;
                f.Pruefen = true;
                f.Startmenue = startmenuePassend;
                break;
            case BedienZustand.Aufnahme:
                f.Stopp = true;
                f.Markierung = true;
                break;
            case BedienZustand.Verbinde:
            case BedienZustand.Beende:
                f.Warten = true;
                break;
        }
        return f;
    }

    // In diesen Zuständen wird nach Adaptern gesucht.
    public static bool SuchtAdapter(BedienZustand zustand)
    {
        return zustand == BedienZustand.KeinAdapter || zustand == BedienZustand.Bereit
                || zustand == BedienZustand.Fehler;
    }

    // Aktive CAN-Verbindung (Verbinde, Aufnahme, Beenden): keine Suche über den Adapter.
    public static bool HaeltAdapter(BedienZustand zustand)
    {
        return zustand == BedienZustand.Verbinde || zustand == BedienZustand.Aufnahme
                || zustand == BedienZustand.Beende;
    }

    // Nach einer Suche: ohne Adapter KeinAdapter, aus KeinAdapter wird mit Adapter Bereit,
    // sonst bleibt der Zustand.
    public static BedienZustand NachSuche(BedienZustand aktuell, bool adapterDa)
    {
        // During a connection a search result doesn't change the state.
        if (!SuchtAdapter(aktuell)) return aktuell;
        if (!adapterDa) return BedienZustand.KeinAdapter;
        // Fehler stays Fehler even with an adapter.
        return aktuell == BedienZustand.KeinAdapter ? BedienZustand.Bereit : aktuell;
    }

    public static readonly BedienZustand[] Alle = new BedienZustand[]
    {
        BedienZustand.KeinAdapter, BedienZustand.Bereit, BedienZustand.Verbinde,
        BedienZustand.Aufnahme, BedienZustand.Beende, BedienZustand.Fehler
    };
}

/// <summary>
/// Befund pairs a severity with a message. Bewerte runs a fixed sequence of checks and returns the
/// first that applies, so the order sets the priority. Example: bus state "Warnung", 2 overruns and
/// rxMax 3 give the overrun warning, because that check comes first. Bus states are compared as
/// exact strings, and an Ok finding carries empty text.
/// </summary>
public struct Befund
{
    public Stufe Stufe;
    public string Text;
    public Befund(Stufe stufe, string text) { Stufe = stufe; Text = text; }
}

// Befund zum Fehlerzähler und zur Ausbeute als reine Entscheidungsfunktion.
public static class Busbewertung
{
    /// <summary>
    /// Below five seconds without frames, silence is not reported.
    /// </summary>
    public const double KeineRahmenSchwelleS = 5.0;

    public static Befund Bewerte(double sekundenOhneRahmen, string busZustand,
                                 int rxMax, int txMax, long fehlermeldungen, long ueberlaeufe, long rahmen)
    {
        if (busZustand == "BUS-OFF")
            return new Befund(Stufe.Fehler, "Der Adapter meldet Bus-off (zu viele Übertragungsfehler). Adapter abziehen, Kabel und Bitrate prüfen.");
        if (txMax > 0) // im Nur-Hören-Modus darf nichts gesendet werden
            return new Befund(Stufe.Fehler, "Sende-Fehlerzähler " + txMax + ": Im Nur-Hören-Modus darf das nicht vorkommen. Sofort Adapter abziehen.");
        if (busZustand == "fehlerpassiv")
            return new Befund(Stufe.Warnung, "Bus ist fehlerpassiv: viele Übertragungsfehler. Kabel und Stecker prüfen.");
        if (ueberlaeufe > 0)
            return new Befund(Stufe.Warnung, "Überlauf im Adapter (" + ueberlaeufe + "×): Es sind Rahmen verloren gegangen. Rechner stark ausgelastet?");
        if (busZustand == "Warnung")
            return new Befund(Stufe.Warnung, "Der Adapter meldet eine Fehlerwarnung am Bus. Kabel und Stecker prüfen.");
        // With no frames at all, a rising counter points to bitrate or wiring rather than
        // occasional errors.
        if (rxMax > 0 && rahmen == 0)
            return new Befund(Stufe.Warnung, "Fehlerzähler steigt (Rx " + rxMax + "), aber es kommen keine Rahmen an: Bitrate oder Verdrahtung falsch?");
        // A counter above zero with no error messages passes this check and only the silence test
        // remains.
        if (rxMax > 0 && fehlermeldungen > 0)
            return new Befund(Stufe.Warnung, "Fehlerzähler am Adapter: Rx " + rxMax + " (" + fehlermeldungen + " Fehlermeldungen).");
        if (sekundenOhneRahmen >= KeineRahmenSchwelleS)
            return new Befund(Stufe.Warnung, "Keine Rahmen seit " + (int)sekundenOhneRahmen + " s. Zündung und Terminal an? Kabel eingesteckt?");
        return new Befund(Stufe.Ok, "");
    }
}

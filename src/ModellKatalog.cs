/// <summary>Ein vom Dienst gemeldetes Modell; die Kennung geht in die Anfrage,
/// der Name nur in die Auswahl.</summary>
public sealed class KiModell
{
    /// <summary>
    /// Id is sent in requests; Name is only shown in the selection list.
    /// </summary>
    public string Id;
    public string Name;
}

/// <summary>Antwort einer Anfrage: KiNetz braucht nur Status und Text.</summary>
internal sealed class KiAntwort
{
    public int Status;
    public string Text;
}

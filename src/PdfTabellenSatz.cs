using System.Collections.Generic;

/// <summary>
/// Gesetzte Tabelle: Kopfzeilen, Zeilen und die Hoehe jeder Reihe in Zeilen.
/// </summary>
public sealed class PdfTabellenSatz
{
    public int KopfZeilen;
    public List<string> Zeilen = new List<string>();
    public List<int> Reihen = new List<int>();
    public int Breite;
    //Liste ohne Tabellenkopf und Linie.
    public bool Liste;
}

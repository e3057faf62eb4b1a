// Rekord.cs -- ein Eintrag der Aufzeichnung.

/// <summary>Ein Datensatz der Aufzeichnung; Rahmen tragen Kennung und bis zu acht Datenbyte.</summary>
public sealed class Rekord {
	public RekordArt Art;
	public bool HatZeit;
	public ulong Zeit;
	/// <summary>
	/// When false, the identifier is 11-bit; Rahmenfilter skips such frames for pgn and quelle.
	/// </summary>
	public bool Erweitert;           // 29-Bit-Kennung
	public uint Kennung;
	public int Laenge;
	public byte[] Daten;
	public int Tx;
	public int Rx;
	public int StatusByte;
	/// <summary>
	/// Time in milliseconds; Rahmenfilter compares its time bounds against this value.
	/// </summary>
	public double Ms;                // Zeitpunkt in Millisekunden
}

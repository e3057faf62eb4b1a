using System;

/// <summary>
/// Zugang zur Rückfrage: Art der Anmeldung und die zugehörigen Angaben.
/// </summary>
public sealed class KiZugang
{
	public KiArt Art = KiArt.Keine;

	// Anmeldung: Client-Kennung und Tokens
	public string ClientId = "";
	public string AccessToken = "";
	public string RefreshToken = "";
	public DateTime LaeuftAbUtc = DateTime.MinValue;

	// Anmeldungsart API-Schlüssel
	public string Modell = "";
	public string ApiSchluessel = "";

	public KiZugang Kopie()
	{
		// Shallow copy. The strings are shared, but they are immutable, so changing a field on the
		// copy leaves the original unchanged.
		return (KiZugang)MemberwiseClone();
	}

	public KiZustand Zustand()
	{
		// The kind and its matching secret must both be present. A non-empty key under a different
		// kind does not count.
		if (Art == KiArt.Schluessel && ApiSchluessel.Length > 0)
			return KiZustand.Schluessel;
		if (Art == KiArt.Anmeldung && RefreshToken.Length > 0)
			return KiZustand.Abo;
		return KiZustand.NichtAngemeldet;
	}

	/// <summary>Textdarstellung ohne Geheimnisse: nur die Art der Anmeldung.</summary>
	public override string ToString()
	{
		// Tokens and keys are left out, so logging this object shows only the kind.
		return "KiZugang(" + Art + ")";
	}
}

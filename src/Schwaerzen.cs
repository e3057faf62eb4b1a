/*
 * Produces redacted copies of recorded frames, chosen by PGN. Transport data, file server and
 * position messages are overwritten, and part of the address-claim data is cleared; everything
 * else passes through unchanged. A SchwaerzZaehler counts all frames and each redacted category.
 * Changes always go into a clone made with a copied data array, so the incoming record is not
 * modified.
 */
using System.Collections.Generic;

/// <summary>
/// Schwärzt weggeschickte Mitschnitte nach festen Regeln.
///
/// Geschwärzt werden Transportdaten, Dateiserver- und Positionsnachrichten sowie die Seriennummer im
/// Adressanspruch. Herstellereigene Nachrichten, Terminal- und Prozessdaten bleiben unangetastet.
/// </summary>
public static class Schwaerzen
{
    public const string Zusatz = "-geschwaerzt";

    public const string Ehrlichkeit = "Geschwärzt nach festen Regeln. Herstellereigene Nachrichten, Terminal- und Prozessdaten sind nicht geschwärzt und können weiter Betriebsdaten enthalten. Vor der Weitergabe selbst prüfen.";

    private const byte Voll = 0xff;
    private const uint PgnEtpDt = 50944;
    private const uint PgnTpDt = 60160;
    private const uint PgnDateiAnServer = 43520;
    private const uint PgnDateiAnClient = 43776;
    private const uint PgnVehiclePosition = 65267;
    private const uint PgnNmeaPosition = 129025;
    private const uint PgnNmeaGnss = 129029;
    private const uint PgnAdressanspruch = 60928;

    public static Rekord Schwaerze(Rekord r, SchwaerzZaehler z)
    {
        // Only frames are counted in Gesamt; null and other record kinds pass through uncounted. z
        // is dereferenced for every frame, so it must be non-null whenever a frame arrives.
        if (r == null || r.Art != RekordArt.Rahmen) return r;
        z.Gesamt++;
        // Standard-identifier frames and frames without data are counted but never redacted.
        if (!r.Erweitert || r.Daten == null) return r;
        uint pgn;
        int quelle;
        J1939.Zerlege(r.Kennung, out pgn, out quelle);
        if (pgn == PgnTpDt || pgn == PgnEtpDt)
        {
            z.Transport++;
            // The first data byte is kept and every byte from index 1 onward becomes 0xFF. For
            // file server and position PGNs the fill starts at index 0.
            return Kopie(r, 1, Voll);
        }

        if (pgn == PgnDateiAnServer || pgn == PgnDateiAnClient)
        {
            z.Dateiserver++;
            return Kopie(r, 0, Voll);
        }

        if (pgn == PgnVehiclePosition || pgn == PgnNmeaPosition || pgn == PgnNmeaGnss)
        {
            z.Position++;
            return Kopie(r, 0, Voll);
        }

        if (pgn == PgnAdressanspruch)
        {
            z.Seriennummer++;
            return Seriennummer(r);
        }

        return r;
    }

    public static IEnumerable<Rekord> Schwaerze(IEnumerable<Rekord> rahmen, SchwaerzZaehler z)
    {
        // Lazy: records are redacted and counted only while the result is enumerated, so the
        // counters are complete only after a full pass.
        foreach (Rekord r in rahmen) yield return Schwaerze(r, z);
    }

    private static Rekord Kopie(Rekord r, int ab, byte wert)
    {
        Rekord a = Klon(r);
        for (int i = ab; i < a.Daten.Length; i++) a.Daten[i] = wert;
        return a;
    }

    private static Rekord Seriennummer(Rekord r)
    {
        Rekord a = Klon(r);
        if (a.Daten.Length > 0) a.Daten[0] = 0;
        if (a.Daten.Length > 1) a.Daten[1] = 0;
        // Bytes 0 and 1 become zero and byte 2 keeps only its top three bits, so 0x5A turns into
        // 0x40. Bytes from index 3 on stay as they are.
        if (a.Daten.Length > 2) a.Daten[2] = (byte)(a.Daten[2] & 0xe0);
        return a;
    }

    private static Rekord Klon(Rekord r)
    {
        return new Rekord
        {
            Art = r.Art,
            HatZeit = r.HatZeit,
            Zeit = r.Zeit,
            Erweitert = r.Erweitert,
            Kennung = r.Kennung,
            Laenge = r.Laenge,
            Tx = r.Tx,
            Rx = r.Rx,
            StatusByte = r.StatusByte,
            Ms = r.Ms,
            Daten = (byte[])r.Daten.Clone(),
        };
    }
}

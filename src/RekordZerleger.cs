/*
 * Splits a byte buffer from the adapter into typed records, reads CAN frames from them and maps
 * status bits to text. Each record starts with a 12-byte header: a 16-bit little-endian size, then
 * a 16-bit type. Zerlege loops over these headers and passes each record to EinRekord, which
 * passes frames on to RahmenLesen. Beside the parser are J1939 identifier splitting, a background
 * reset job, removal of leftover temporary outputs, and a counter for redacted values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

/* Rekorde aus dem Puffer des Adapters zerlegen */
public static class RekordZerleger
{
    /// <summary>
    /// Walks the records from offset 0 and advances by each record's own size. A trailing remainder
    /// shorter than 12 bytes is ignored. A size of zero ends the walk without an entry. A size too
    /// small or too large adds one Defekt entry and stops, so nothing after a broken header is
    /// read. Example: n = 40 with a first size of 28 leaves a 12-byte header at 28; if that header
    /// says 16, the record overruns n and ends the list as Defekt.
    /// </summary>
    public static List<Rekord> Zerlege(byte[] puffer, int n)
    {
        List<Rekord> liste = new List<Rekord>();
        int pos = 0;
        while (n - pos >= 12)
        {
            int groesse = puffer[pos] | puffer[pos + 1] << 8;
            int typ = puffer[pos + 2] | puffer[pos + 3] << 8;
            if (groesse == 0)
                break; /* Lücke im Puffer */
            // Without this check, pos += groesse could step into the header itself or past n, and
            // later reads would run outside the data.
            if (groesse < 12 || groesse > n - pos)
            {
                Rekord defekt = new Rekord();
                defekt.Art = RekordArt.Defekt;
                liste.Add(defekt);
                break;
            }
            liste.Add(EinRekord(puffer, pos, groesse, typ));
            pos += groesse;
        }
        return liste;
    }

    /// <summary>
    /// Each type is decoded only if the record is large enough for the fixed offsets read from it:
    /// 28 bytes for frames, 16 for types 2 and 3. A shorter record of those types falls through to
    /// Unbekannt rather than being read out of range.
    /// </summary>
    private static Rekord EinRekord(byte[] puffer, int pos, int groesse, int typ)
    {
        Rekord r = new Rekord();
        if (typ == 1 && groesse >= 28)
            RahmenLesen(r, puffer, pos, groesse);
        else if (typ == 2 && groesse >= 16)
        {
            r.Art = RekordArt.Fehler;
            r.Tx = puffer[pos + 14];
            r.Rx = puffer[pos + 15];
        }
        else if (typ == 3 && groesse >= 16)
        {
            r.Art = RekordArt.Status;
            r.StatusByte = puffer[pos + 12];
        }
        else if (typ == 257)
            r.Art = RekordArt.Ueberlauf;
        else if (typ == 256)
            r.Art = RekordArt.Ignoriert;
        else
            r.Art = RekordArt.Unbekannt;
        return r;
    }

    /// <summary>
    /// Reads the 64-bit time from two 32-bit halves, the DLC from the upper nibble of byte 20,
    /// flags from bytes 22 and 23, the identifier from 24, and the payload from 28. The FD flag is
    /// tested before RTR, so a record with both set is reported as FdRahmen.
    /// </summary>
    private static void RahmenLesen(Rekord r, byte[] puffer, int pos, int groesse)
    {
        r.HatZeit = true;
        /* Zeit als 64 Bit: niederwertiger Teil bei pos + 4, höherwertiger bei pos + 8 */
        r.Zeit = (ulong)BitConverter.ToUInt32(puffer, pos + 4) | (ulong)BitConverter.ToUInt32(puffer, pos + 8) << 32;
        int dlc = puffer[pos + 20] >> 4;
        int flags = puffer[pos + 22] | puffer[pos + 23] << 8;
        uint id = BitConverter.ToUInt32(puffer, pos + 24);
        if ((flags & 16) != 0)
        {
            r.Art = RekordArt.FdRahmen; /* CAN FD wird hier nicht zerlegt */
            return;
        }
        if ((flags & 1) != 0)
        {
            r.Art = RekordArt.Rtr;
            return;
        }
        // DLC values above 8 are clamped. For example, byte 20 = 0xA3 gives dlc 10, so laenge is
        // 8.
        int laenge = dlc > 8 ? 8 : dlc; /* Länge je DLC-Wert: 0..8 */
        // The payload must lie inside this record. Otherwise the copy would read into the next
        // record or past the buffer.
        if (groesse - 28 < laenge)
        {
            r.Art = RekordArt.Defekt;
            return;
        }
        r.Art = RekordArt.Rahmen;
        r.Erweitert = (flags & 2) != 0;
        r.Kennung = r.Erweitert ? id & 0x1FFFFFFF : id & 0x7FF; /* 29/11 Bit */
        r.Laenge = laenge;
        r.Daten = new byte[laenge];
        Buffer.BlockCopy(puffer, pos + 28, r.Daten, 0, laenge);
    }

    /// <summary>
    /// The order of the tests sets the priority. 0xA0 gives "BUS-OFF", and 0x60 gives
    /// "fehlerpassiv" rather than "Warnung".
    /// </summary>
    public static string BusText(int s)
    {
        /* BUS-OFF, fehlerpassiv, Warnung, aktiv */
        if ((s & 0x80) != 0) return "BUS-OFF";
        if ((s & 0x20) != 0) return "fehlerpassiv";
        if ((s & 0x40) != 0) return "Warnung";
        return "aktiv";
    }
}

/* CAN-29-Bit-Kennung -> PGN und Quelladresse */
public static class J1939
{
    /// <summary>
    /// The PS byte is bits 16 to 23, the PGN is the 18 bits from bit 8 upward, and the source is
    /// the low byte. Example: 0x18FEF100 has PS 0xFE, so the PGN stays 0xFEF1 and the source is 0.
    /// Example: 0x0CEF1234 has PS 0xEF, so the PGN is cut to 0xEF00 and the source is 0x34.
    /// </summary>
    public static void Zerlege(uint kennung, out uint pgn, out int quelle)
    {
        int ps = (int)(kennung >> 16) & 0xFF;
        pgn = (kennung >> 8) & 0x3FFFF;
        if (ps < 0xF0)
            pgn &= 0x3FF00; /* PDU1: PS ist Adresse, gehört nicht zur PGN */
        quelle = (int)kennung & 0xFF;
    }
}

/* Versetzt den Adapter im Hintergrund in den Reset und liest dabei seine Firmwaredaten. */
public sealed class ResetAuftrag
{
    private readonly Messdaten messdaten;
    private Thread thread;
    /// <summary>
    /// Written on the worker thread when Lauf fails. It is only meaningful once Warte has returned
    /// true or Laeuft is false.
    /// </summary>
    public Exception Fehler = null;

    public ResetAuftrag(Messdaten messdaten)
    {
        this.messdaten = messdaten;
    }

    public bool Laeuft { get { return thread != null && thread.IsAlive; } }

    /// <summary>
    /// Each call starts a new thread and replaces the reference, so Laeuft and Warte then track
    /// only the newest run. As a background thread, it does not keep the process alive.
    /// </summary>
    public void Starte()
    {
        thread = new Thread(Lauf);
        thread.IsBackground = true;
        thread.Start();
    }

    public bool Warte(int ms)
    {
        // Returns true if the job was never started or has ended within ms milliseconds.
        return thread == null || thread.Join(ms);
    }

    private void Lauf()
    {
        // Every exception is stored and reported through Melde, so nothing escapes the thread.
        // Firmware data is set only if the reset and the parsing both succeed.
        try
        {
            byte[] antwort = DciAdapter.HalteImReset();
            string firmware, bootloader, seriennummer;
            DciAdapter.FirmwareDaten(antwort, out firmware, out bootloader, out seriennummer);
            messdaten.SetzeFirmware(firmware, bootloader, seriennummer);
            messdaten.Melde("Adapter im Reset (vom Bus getrennt): Firmware " + firmware + ", Bootloader " + bootloader + ", Seriennummer " + seriennummer);
        }
        catch (Exception e)
        {
            Fehler = e;
            messdaten.Melde("FEHLER beim Versetzen in den Reset: " + e.Message);
        }
    }
}

/* Entfernt liegengebliebene Zwischendateien und -ordner (Name + ".tmp-" + 8 Hexziffern) im Ausgabeordner. */
public static class Reste
{
    private const string Marke = ".tmp-";
    private const int KennungLaenge = 8;
    private static readonly string[] DateiEndungen = new string[] { ".csv", ".log", ".trc", ".md", ".asc", ".candump", ".pdf" };

    /// <summary>
    /// Cleans the folder itself and each direct subfolder, one level deep. Errors become messages
    /// in the returned list instead of exceptions. A missing or empty path gives an empty list.
    /// entfernt may be null when the caller does not need the deleted paths.
    /// </summary>
    public static List<string> Entferne(string ordner, List<string> entfernt)
    {
        List<string> probleme = new List<string>();
        try
        {
            if (string.IsNullOrEmpty(ordner) || !Directory.Exists(ordner))
                return probleme;
            RaeumeOrdner(ordner, entfernt, probleme);
            foreach (string unter in Directory.GetDirectories(ordner))
            {
                // A subfolder that is itself a leftover was already handled by
                // RaeumeOrdner(ordner) above, so it is not searched.
                if (IstOrdnerRest(Path.GetFileName(unter)))
                    continue;
                try
                {
                    RaeumeOrdner(unter, entfernt, probleme);
                }
                catch (Exception e)
                {
                    probleme.Add("Der Ordner " + unter + " ließ sich nicht nach Resten durchsuchen: " + e.Message);
                }
            }
        }
        catch (Exception e)
        {
            probleme.Add("Der Ausgabeordner ließ sich nicht nach Resten durchsuchen: " + e.Message);
        }
        return probleme;
    }

    /// <summary>
    /// Deletes matching files first, then matching folders with all their contents. Each deletion
    /// has its own try, so one locked entry does not stop the rest.
    /// </summary>
    private static void RaeumeOrdner(string ordner, List<string> entfernt, List<string> probleme)
    {
        foreach (string datei in Directory.GetFiles(ordner))
        {
            if (!IstDateiRest(Path.GetFileName(datei)))
                continue;
            try
            {
                File.Delete(datei);
                if (entfernt != null)
                    entfernt.Add(datei);
            }
            catch (Exception e)
            {
                probleme.Add("Rest " + datei + " ließ sich nicht löschen: " + e.Message);
            }
        }
        foreach (string unter in Directory.GetDirectories(ordner))
        {
            if (!IstOrdnerRest(Path.GetFileName(unter)))
                continue;
            try
            {
                Directory.Delete(unter, true);
                if (entfernt != null)
                    entfernt.Add(unter);
            }
            catch (Exception e)
            {
                probleme.Add("Rest " + unter + " ließ sich nicht löschen: " + e.Message);
            }
        }
    }

    /// <summary>
    /// The part before the marker must end in a known extension and have at least one character
    /// before it. For example, "Messung.csv.tmp-0a1b2c3d" matches, but ".csv.tmp-0a1b2c3d" does
    /// not, because ".csv" is no longer than the extension.
    /// </summary>
    public static bool IstDateiRest(string name)
    {
        string vorne = VorDerMarke(name);
        if (vorne == null)
            return false;
        foreach (string endung in DateiEndungen)
            if (vorne.Length > endung.Length && vorne.EndsWith(endung, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    public static bool IstOrdnerRest(string name)
    {
        string vorne = VorDerMarke(name);
        // Requires "_Weitergabe" after at least one character, so a name that starts with it does
        // not match.
        return vorne != null && vorne.IndexOf("_Weitergabe", StringComparison.Ordinal) > 0;
    }

    /// <summary>
    /// Accepts only names that end in ".tmp-" plus exactly 8 lowercase hex digits and have at least
    /// one character before the marker. Uppercase digits return null. The length check also keeps
    /// CompareOrdinal off a negative index on short names. Example: "a.tmp-12345678" has length 14
    /// and kennung 6; the marker matches at 1 and "a" is returned.
    /// </summary>
    private static string VorDerMarke(string name)
    {
        int kennung = name.Length - KennungLaenge;
        if (kennung < Marke.Length + 1 || string.CompareOrdinal(name, kennung - Marke.Length, Marke, 0, Marke.Length) != 0)
            return null;
        for (int i = kennung; i < name.Length; i++)
        {
            char z = name[i];
            if ((z < '0' || z > '9') && (z < 'a' || z > 'f'))
                return null;
        }
        return name.Substring(0, kennung - Marke.Length);
    }
}

public sealed class SchwaerzZaehler
{
    public long Gesamt, Transport, Dateiserver, Position, Seriennummer, Verworfen;
    /// <summary>
    /// Only the four redaction categories are summed. Gesamt and Verworfen are not part of it.
    /// </summary>
    public long Geschwaerzt { get { return Transport + Dateiserver + Position + Seriennummer; } }
}

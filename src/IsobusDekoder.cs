/*
 * Turns a stream of CAN records into running statistics about an ISOBUS network and hands out
 * sorted copies of them on request. Verarbeite filters the records, counts 11-bit frames and
 * passes extended frames through the transport layer. Nachricht then counts each finished message
 * per source and PGN and routes it by PGN to address claims, Virtual Terminal traffic,
 * task-controller process data, speed, PGNs 65091–65094 or diagnosis. Each area collects into
 * dictionaries keyed by packed integers, and each is capped by a Max constant; overflow is either
 * counted or silently dropped. Schnappschuss copies this state into an IsobusSchnappschuss without
 * resetting it, so it can be called at any point while decoding continues. The class keeps mutable
 * state and has no locking.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

public sealed class IsobusDekoder
{
    /// <summary>
    /// Cap on distinct fault codes kept per diagnosis device in CodeZaehlen; further new codes only
    /// raise CodesVerworfen.
    /// </summary>
    public const int MaxDiagnoseCodes = 64;
    /// <summary>
    /// Cap on diagnosis device entries, where each entry is one source paired with one DM kind.
    /// </summary>
    private const int MaxDiagnoseGeraete = 64;
    /// <summary>
    /// Diagnosis messages dropped because a new device entry would exceed MaxDiagnoseGeraete.
    /// </summary>
    private long diagnoseVerworfen;
    private const int MaxFahrzeug = 64;
    /// <summary>
    /// Validity thresholds: a raw 16-bit word above 64255, a byte above 250 or a 32-bit distance
    /// above GueltigMaxWeg is not taken as a measurement.
    /// </summary>
    private const int GueltigMaxWort = 64255;
    private const int GueltigMaxByte = 250;
    private const uint GueltigMaxWeg = 4211081215u;
    private const int MaxProzessGruppen = 2000;
    /// <summary>
    /// Cap on the recorded value changes per process-data group.
    /// </summary>
    private const int MaxAenderungen = 25;
    private const int MaxStatuswechsel = 30;
    private const int MaxVersionen = 20;
    /// <summary>
    /// Caps both the running DDOP buffers and the DDOP entries in a snapshot.
    /// </summary>
    private const int MaxDdops = 8;
    private const int MaxTeilbreiten = 256;
    private const int MaxTreffer = 200;
    /// <summary>
    /// Number of section states carried by one compressed block; block n covers indices n*16 to
    /// n*16+15.
    /// </summary>
    private const int TeilbreitenJeBlock = 16;
    /// <summary>
    /// Finished DDOP transfers, including those beyond MaxDdops that were not stored.
    /// </summary>
    private long ddopsGesamt;
    private long gruppenVerworfen;
    /// <summary>
    /// Most recent set-value datum, excluding data that count as Hofdaten; handed out unchanged in
    /// the snapshot.
    /// </summary>
    private IsobusProzessdatum letzteSoll;
    private IsobusProzessdatum letzteIst;
    private const int MaxMaskenwechsel = 60;
    private const int MaxPools = 8;
    private const int MaxPoolAntworten = 20;
    private const int MaxEreignisse = 150;
    private const int MaxQuellen = 16;
    /// <summary>
    /// VT function codes, taken from the first data byte, that get their own handling.
    /// </summary>
    private const int FktStatus = 254;
    private const int FktWartung = 255;
    private const int FktPoolDaten = 17;
    private const int FktPoolEnde = 18;
    private const int FktVersion = 192;
    /// <summary>
    /// Finished object pools, including those beyond MaxPools that were not stored.
    /// </summary>
    private long poolsGesamt;
    /// <summary>
    /// Cap on the distinct values remembered per process-data group and per hit counter.
    /// </summary>
    public const int MaxVerschiedene = 256;
    private const int MaxPgnZeilen = 4096;
    private const int MaxNamen = 8;
    private const int MaxLaengen = 32;
    /// <summary>
    /// Counts extended frames only; 11-bit frames go to rahmen11.
    /// </summary>
    private long rahmen;
    private long rahmen11;
    /// <summary>
    /// Messages whose Mehrteilig marker is non-empty.
    /// </summary>
    private long mehrteilige;
    private long pgnVerworfen;
    /// <summary>
    /// Time span of the extended frames; hatZeit is set by the first extended frame so startMs is
    /// only written once.
    /// </summary>
    private double startMs;
    private double endeMs;
    private bool hatZeit;
    /// <summary>
    /// Optional sink for time series; every use checks it for null.
    /// </summary>
    public Zeitverlauf VerlaufSammler;

    /// <summary>
    /// Key is (source &amp; 0xFF) * 4 + DM kind, e.g. source 0x26 with DM1 gives 38 * 4 + 1 = 153;
    /// a DM kind below 4 keeps the keys apart.
    /// </summary>
    private readonly Dictionary<int, IsobusDiagnoseGeraet> diagnose = new Dictionary<int, IsobusDiagnoseGeraet>();
    /// <summary>
    /// Key holds a speed flag in bit 40, the PGN from bit 8 and the source in the low byte; see
    /// FahrzeugZeile.
    /// </summary>
    private readonly Dictionary<long, IsobusFahrzeug> fahrzeug = new Dictionary<long, IsobusFahrzeug>();
    private readonly IsobusTcStand tc = new IsobusTcStand();
    /// <summary>
    /// Device-command counters keyed by source &lt;&lt; 16 | target &lt;&lt; 8 | subcommand.
    /// </summary>
    private readonly Dictionary<int, IsobusTcBefehl> tcBefehle = new Dictionary<int, IsobusTcBefehl>();
    /// <summary>
    /// DDOP uploads in progress, keyed by source * 256 + target.
    /// </summary>
    private readonly Dictionary<int, PoolPuffer> laufendeDdops = new Dictionary<int, PoolPuffer>();
    private readonly List<IsobusDdopInfo> fertigeDdops = new List<IsobusDdopInfo>();
    /// <summary>
    /// Process-data groups keyed by Schluessel over command, source, target, element and DDI.
    /// </summary>
    private readonly Dictionary<long, IsobusProzessGruppe> gruppen = new Dictionary<long, IsobusProzessGruppe>();
    private readonly Dictionary<long, IsobusTeilbreiten> teilbreiten = new Dictionary<long, IsobusTeilbreiten>();
    /// <summary>
    /// Hit counters for the core DDI kinds, keyed without the command so read and set commands
    /// share one counter.
    /// </summary>
    private readonly Dictionary<long, TrefferZaehler> treffer = new Dictionary<long, TrefferZaehler>();
    /// <summary>
    /// Bits of the last recorded TC status; starts at -1 so the first status with different Bits
    /// counts as a change.
    /// </summary>
    private long letzterStatusWechsel = -1L;
    /// <summary>
    /// Object pools in progress, keyed by source address alone.
    /// </summary>
    private readonly Dictionary<int, PoolPuffer> laufendePools = new Dictionary<int, PoolPuffer>();
    private readonly List<IsobusPoolInfo> fertigePools = new List<IsobusPoolInfo>();
    private readonly IsobusVtStand vt = new IsobusVtStand();
    private readonly Dictionary<int, IsobusWartung> wartung = new Dictionary<int, IsobusWartung>();
    private readonly Dictionary<int, IsobusVtFunktion> vtFunktionen = new Dictionary<int, IsobusVtFunktion>();
    /// <summary>
    /// Last seen working set, data mask and softkey mask; -1 can never match a byte or U16 value,
    /// so the first VT status always counts as a mask change.
    /// </summary>
    private int letzteMaskeWs = -1;
    private int letzteMaskeDm = -1;
    private int letzteMaskeSk = -1;
    private readonly IsobusTransport transport = new IsobusTransport();
    private readonly IsobusHofdaten hof = new IsobusHofdaten();
    private readonly Dictionary<int, IsobusTeilnehmer> claims = new Dictionary<int, IsobusTeilnehmer>();
    /// <summary>
    /// Messages per source address, whether or not the address ever sent an address claim.
    /// </summary>
    private readonly Dictionary<int, long> aktiv = new Dictionary<int, long>();
    /// <summary>
    /// Per-PGN, per-source rows keyed by PGN &lt;&lt; 8 | source.
    /// </summary>
    private readonly Dictionary<long, IsobusPgnZeile> pgnZeilen = new Dictionary<long, IsobusPgnZeile>();

    /// <summary>
    /// Name table for VT function codes, built once when the type is first used.
    /// </summary>
    private static readonly Dictionary<int, string> VtFunktionen = BaueVtFunktionen();
    /// <summary>
    /// Stands in for a null data array so the transport layer always gets an array.
    /// </summary>
    private static readonly byte[] Leer = new byte[0];

    public IsobusDekoder()
    {
    }

    /// <summary>
    /// Number of extended frames processed; 11-bit frames are not included.
    /// </summary>
    public long Rahmen
    {
        get { return rahmen; }
    }

    // ---------------- Diagnose ----------------

    private void DiagnoseNachricht(IsobusNachricht n)
    {
        // DM1 gets kind 1; any other PGN that IsobusDiagnose.IstDiagnose accepts gets kind 2.
        int dm = n.Pgn == IsobusDiagnose.PgnDm1 ? 1 : 2;
        int schluessel = (n.Quelle & 0xFF) * 4 + dm;
        IsobusDiagnoseGeraet geraet;
        if (!diagnose.TryGetValue(schluessel, out geraet))
        {
            // When the table is full, a message from a new source/DM pair is dropped and counted;
            // devices already known keep being updated.
            if (diagnose.Count >= MaxDiagnoseGeraete)
            {
                diagnoseVerworfen++;
                return;
            }
            geraet = new IsobusDiagnoseGeraet();
            geraet.Quelle = n.Quelle;
            geraet.Dm = dm;
            geraet.ErsteMs = n.Ms;
            diagnose[schluessel] = geraet;
        }
        // Counted before decoding, so messages that turn out too short still appear in Meldungen.
        geraet.Meldungen++;
        geraet.LetzteMs = n.Ms;
        IsobusDiagnoseMeldung meldung = IsobusDiagnose.Dekodiere(n.Daten);
        if (meldung.ZuKurz)
        {
            geraet.ZuKurz++;
            return;
        }
        if (meldung.Rest) geraet.MitRest++;
        if (meldung.KeinFehler) geraet.KeinFehler++;
        // Lamp state is overwritten only by messages that carry it, so the last message with lamps
        // wins.
        if (meldung.HatLampen)
        {
            geraet.HatLampen = true;
            geraet.Lampen = meldung.Lampen;
            geraet.Blinken = meldung.Blinken;
        }
        foreach (IsobusFehlercode code in meldung.Codes)
        {
            CodeZaehlen(geraet, code, n.Ms);
        }
    }

    /// <summary>
    /// Finds the code by linear search on Roh, which is cheap with at most 64 entries. Anzahl
    /// counts how often the code was seen, while Zaehler takes the count value from the latest
    /// message and ErsteMs stays at the first sighting.
    /// </summary>
    private static void CodeZaehlen(IsobusDiagnoseGeraet geraet, IsobusFehlercode code, double ms)
    {
        IsobusDiagnoseCode eintrag = null;
        foreach (IsobusDiagnoseCode vorhanden in geraet.Codes)
        {
            if (vorhanden.Roh == code.Roh)
            {
                eintrag = vorhanden;
                break;
            }
        }
        if (eintrag == null)
        {
            if (geraet.Codes.Count >= MaxDiagnoseCodes)
            {
                geraet.CodesVerworfen++;
                return;
            }
            eintrag = new IsobusDiagnoseCode();
            eintrag.Roh = code.Roh;
            eintrag.Spn = code.Spn;
            eintrag.Fmi = code.Fmi;
            eintrag.Umwandlung = code.Umwandlung;
            eintrag.ErsteMs = ms;
            geraet.Codes.Add(eintrag);
        }
        eintrag.Anzahl++;
        eintrag.Zaehler = code.Zaehler;
        eintrag.LetzteMs = ms;
    }

    private void DiagnoseSchnappschuss(IsobusSchnappschuss s)
    {
        // Sorting the keys orders the devices by source and then DM kind, because the key is
        // source * 4 + kind.
        List<int> schluessel = new List<int>(diagnose.Keys);
        schluessel.Sort();
        foreach (int k in schluessel)
        {
            IsobusDiagnoseGeraet quelle = diagnose[k];
            // Deep copies, so later messages do not change a snapshot already handed out.
            IsobusDiagnoseGeraet kopie = new IsobusDiagnoseGeraet();
            kopie.Quelle = quelle.Quelle;
            kopie.Dm = quelle.Dm;
            kopie.Meldungen = quelle.Meldungen;
            kopie.KeinFehler = quelle.KeinFehler;
            kopie.ZuKurz = quelle.ZuKurz;
            kopie.MitRest = quelle.MitRest;
            kopie.ErsteMs = quelle.ErsteMs;
            kopie.LetzteMs = quelle.LetzteMs;
            kopie.HatLampen = quelle.HatLampen;
            kopie.Lampen = quelle.Lampen;
            kopie.Blinken = quelle.Blinken;
            kopie.CodesVerworfen = quelle.CodesVerworfen;
            foreach (IsobusDiagnoseCode code in quelle.Codes)
            {
                IsobusDiagnoseCode c = new IsobusDiagnoseCode();
                c.Spn = code.Spn;
                c.Fmi = code.Fmi;
                c.Zaehler = code.Zaehler;
                c.Umwandlung = code.Umwandlung;
                c.Anzahl = code.Anzahl;
                c.ErsteMs = code.ErsteMs;
                c.LetzteMs = code.LetzteMs;
                c.Roh = code.Roh;
                kopie.Codes.Add(c);
            }
            s.Diagnose.Add(kopie);
        }
        s.DiagnoseVerworfen = diagnoseVerworfen;
    }

    // ---------------- Fahrzeug ----------------

    private IsobusFahrzeug FahrzeugZeile(IsobusNachricht n, bool geschwindigkeit)
    {
        // Example: a speed message with PGN 0x100 from source 0x10 gives (1 << 40) | 0x10000 |
        // 0x10. Speed and non-speed rows for the same PGN and source stay apart through bit 40.
        long schluessel = ((geschwindigkeit ? 1L : 0L) << 40) | ((long)n.Pgn << 8) | (long)(n.Quelle & 0xFF);
        IsobusFahrzeug zeile;
        if (fahrzeug.TryGetValue(schluessel, out zeile)) return zeile;
        // Returns null once MaxFahrzeug rows exist; callers then drop the message without counting
        // it.
        if (fahrzeug.Count >= MaxFahrzeug) return null;
        zeile = new IsobusFahrzeug();
        zeile.Geschwindigkeit = geschwindigkeit;
        zeile.Pgn = n.Pgn;
        zeile.Quelle = n.Quelle;
        zeile.ErsteMs = n.Ms;
        fahrzeug[schluessel] = zeile;
        return zeile;
    }

    /// <summary>
    /// The first value sets both Min and Max; after that each value only widens the range.
    /// </summary>
    private static void Bereich(IsobusFahrzeug f, double wert)
    {
        if (!f.HatBereich)
        {
            f.Min = wert;
            f.Max = wert;
            f.HatBereich = true;
            return;
        }
        f.Min = Math.Min(f.Min, wert);
        f.Max = Math.Max(f.Max, wert);
    }

    private void Geschwindigkeit(IsobusNachricht n)
    {
        byte[] daten = n.Daten;
        // Messages shorter than 8 bytes are ignored and not counted.
        if (daten.Length < 8) return;
        IsobusFahrzeug zeile = FahrzeugZeile(n, true);
        if (zeile == null) return;
        zeile.Anzahl++;
        zeile.LetzteMs = n.Ms;
        // Little-endian word from bytes 0–1. Example: raw 5000 gives 5000 * 0.001 * 3.6 = 18.0 for
        // the range and the time series; raw above 64255 only raises Ungueltig.
        int roh = U16(daten, 0);
        if (roh <= GueltigMaxWort)
        {
            Bereich(zeile, roh * 0.001 * 3.6);
            Sammle(VerlaufArt.Geschwindigkeit, n, roh * 0.001 * 3.6);
        }
        else
        {
            zeile.Ungueltig++;
        }
        // 32-bit distance from bytes 2–5. WegErst keeps the first valid reading and WegLetzt the
        // latest; invalid readings are skipped without being counted.
        uint weg = (uint)U32(daten, 2);
        if (weg <= GueltigMaxWeg)
        {
            if (!zeile.HatWeg)
            {
                zeile.WegErst = weg;
                zeile.HatWeg = true;
            }
            zeile.WegLetzt = weg;
        }
        // A message whose lowest two bits of byte 7 are both zero is counted in Rueckwaerts.
        if ((daten[7] & 3) == 0) zeile.Rueckwaerts++;
    }

    private void ZapfwelleHubwerk(IsobusNachricht n)
    {
        byte[] daten = n.Daten;
        if (daten.Length < 8) return;
        IsobusFahrzeug zeile = FahrzeugZeile(n, false);
        if (zeile == null) return;
        zeile.Anzahl++;
        zeile.LetzteMs = n.Ms;
        // PGNs 65091 and 65092 take a 16-bit word scaled by 0.125, e.g. 8000 gives 1000. The other
        // PGNs routed here (65093 and 65094) take byte 0 scaled by 0.4, e.g. 250 gives 100.
        // Invalid raw values are skipped without raising Ungueltig.
        if (n.Pgn == 65091u || n.Pgn == 65092u)
        {
            if (U16(daten, 0) <= GueltigMaxWort)
            {
                Bereich(zeile, U16(daten, 0) * 0.125);
                Sammle(VerlaufArt.Zapfwelle, n, U16(daten, 0) * 0.125);
            }
        }
        else if (daten[0] <= GueltigMaxByte)
        {
            Bereich(zeile, daten[0] * 0.4);
            Sammle(VerlaufArt.Hubwerk, n, daten[0] * 0.4);
        }
    }

    private void Sammle(VerlaufArt art, IsobusNachricht n, double wert)
    {
        if (VerlaufSammler != null) VerlaufSammler.NimmWert(art, n.Pgn, n.Quelle, n.Ms, wert);
    }

    private void FahrzeugSchnappschuss(IsobusSchnappschuss s)
    {
        List<long> schluessel = new List<long>(fahrzeug.Keys);
        // Rows with the speed flag in bit 40 sort first; within each kind the key order gives PGN,
        // then source.
        schluessel.Sort((x, y) =>
        {
            long gx = x >> 40;
            long gy = y >> 40;
            return gx != gy ? gy.CompareTo(gx) : x.CompareTo(y);
        });
        foreach (long k in schluessel)
        {
            IsobusFahrzeug quelle = fahrzeug[k];
            IsobusFahrzeug kopie = new IsobusFahrzeug();
            kopie.Geschwindigkeit = quelle.Geschwindigkeit;
            kopie.Pgn = quelle.Pgn;
            kopie.Quelle = quelle.Quelle;
            kopie.Anzahl = quelle.Anzahl;
            kopie.Ungueltig = quelle.Ungueltig;
            kopie.Rueckwaerts = quelle.Rueckwaerts;
            kopie.ErsteMs = quelle.ErsteMs;
            kopie.LetzteMs = quelle.LetzteMs;
            kopie.HatBereich = quelle.HatBereich;
            kopie.Min = quelle.Min;
            kopie.Max = quelle.Max;
            kopie.HatWeg = quelle.HatWeg;
            kopie.WegErst = quelle.WegErst;
            kopie.WegLetzt = quelle.WegLetzt;
            s.Fahrzeug.Add(kopie);
        }
    }

    // ---------------- Task Controller ----------------

    private void TcNachricht(IsobusNachricht n)
    {
        // Order matters: a status message is handled alone; a version is recorded but the data are
        // still examined; a low nibble of 1 in byte 0 marks a device command with the high nibble
        // as subcommand (0x61 gives subcommand 6); only the rest is parsed as a process datum.
        byte[] daten = n.Daten;
        if (daten.Length == 0) return;
        IsobusTcStatus status = IsobusProzess.Status(n);
        if (status != null)
        {
            TcStatus(status);
            return;
        }
        IsobusTcVersion version = IsobusProzess.Version(n);
        if (version != null && tc.Versionen.Count < MaxVersionen) tc.Versionen.Add(version);
        if ((daten[0] & 15) == 1)
        {
            TcGeraet(n, daten, daten[0] >> 4);
            return;
        }
        IsobusProzessdatum pd = IsobusProzess.Zerlege(n);
        if (pd != null) Prozessdatum(pd);
    }

    private void TcStatus(IsobusTcStatus st)
    {
        // Every status is counted, but Statuswechsel only gets entries whose Bits differ from the
        // previous status. That comparison is shared across all sources, so alternating sources
        // with different bits each count as a change.
        if (tc.StatusAnzahl == 0L) tc.StatusErsteMs = st.Ms;
        tc.StatusAnzahl++;
        tc.StatusLetzteMs = st.Ms;
        tc.LetzteStatusBits = st.Bits;
        if (!tc.StatusQuellen.Contains(st.Quelle) && tc.StatusQuellen.Count < MaxQuellen) tc.StatusQuellen.Add(st.Quelle);
        if (st.Bits == letzterStatusWechsel) return;
        letzterStatusWechsel = st.Bits;
        if (tc.Statuswechsel.Count < MaxStatuswechsel) tc.Statuswechsel.Add(st);
    }

    private void TcGeraet(IsobusNachricht n, byte[] d, int sub)
    {
        // Example: source 0x80, target 0xF7, subcommand 6 gives 0x80F706.
        int schluessel = n.Quelle << 16 | n.Ziel << 8 | sub;
        IsobusTcBefehl befehl;
        if (!tcBefehle.TryGetValue(schluessel, out befehl))
        {
            befehl = new IsobusTcBefehl();
            befehl.Quelle = n.Quelle;
            befehl.Ziel = n.Ziel;
            befehl.Unterbefehl = sub;
            tcBefehle[schluessel] = befehl;
        }
        befehl.Anzahl++;
        // Only subcommand 6 carries DDOP bytes; all other subcommands are just counted.
        if (sub != 6) return;
        int poolSchluessel = n.Quelle * 256 + n.Ziel;
        PoolPuffer puffer;
        // Bytes 1–3 reading "DVC" mark the start of a new upload. A running buffer that already
        // holds data is then closed first, so back-to-back uploads from the same pair are kept
        // apart.
        bool neuerAnfang = d.Length >= 4 && d[1] == 'D' && d[2] == 'V' && d[3] == 'C';
        bool laeuft = laufendeDdops.TryGetValue(poolSchluessel, out puffer);
        if (laeuft && neuerAnfang && puffer.Bytes > 0L)
        {
            DdopAbschliessen(puffer);
            laeuft = false;
        }
        if (!laeuft)
        {
            // With MaxDdops uploads in progress, a new source/target pair discards all running
            // buffers without counting them.
            if (laufendeDdops.Count >= MaxDdops) laufendeDdops.Clear();
            puffer = new PoolPuffer();
            puffer.Quelle = n.Quelle;
            puffer.Ziel = n.Ziel;
            puffer.StartMs = n.Ms;
            laufendeDdops[poolSchluessel] = puffer;
        }
        // Byte 0 is the command byte, so only bytes from index 1 on are buffered.
        puffer.Anhaengen(d, 1, d.Length - 1);
        puffer.EndeMs = n.Ms;
    }

    private void DdopAbschliessen(PoolPuffer p)
    {
        // Every finished upload is counted, but only the first MaxDdops are parsed and kept.
        ddopsGesamt++;
        if (fertigeDdops.Count < MaxDdops) fertigeDdops.Add(DdopLesen(p));
    }

    private static IsobusDdopInfo DdopLesen(PoolPuffer p)
    {
        IsobusDdopInfo info = new IsobusDdopInfo();
        info.Quelle = p.Quelle;
        info.Ziel = p.Ziel;
        info.StartMs = p.StartMs;
        info.EndeMs = p.EndeMs;
        info.Bytes = p.Bytes;
        info.Gekappt = p.Gekappt;
        IsobusDdop.Lese(p.Daten, p.Laenge, info);
        return info;
    }

    private static bool IstWertBefehl(int befehl)
    {
        return befehl == IsobusProzess.WertBefehl || befehl == IsobusProzess.WertSetzenBefehl;
    }

    /// <summary>
    /// Every datum is counted and grouped. Data that IstMoeglicheHofdaten accepts go to hof and are
    /// kept out of the section, set and actual tracking. Only value commands feed that tracking. A
    /// DDI can match more than one kind; Treffen then keeps the kind of the first match because its
    /// key ignores the kind.
    /// </summary>
    private void Prozessdatum(IsobusProzessdatum pd)
    {
        tc.Telegramme++;
        bool wert = IstWertBefehl(pd.Befehl);
        if (wert) tc.Werte++;
        bool hofbezug = IsobusProzess.IstMoeglicheHofdaten(pd.Ddi);
        if (hofbezug) hof.Prozessdaten(pd);
        Gruppe(pd, wert, hofbezug);
        if (!wert || hofbezug) return;
        if (IsobusProzess.IstTeilbreitenzustand(pd.Ddi))
        {
            TeilbreitenAktualisieren(pd);
            Treffen(pd, 1);
        }
        if (IsobusProzess.IstSollmenge(pd.Ddi))
        {
            letzteSoll = pd;
            Treffen(pd, 2);
        }
        if (IsobusProzess.IstIstmenge(pd.Ddi))
        {
            letzteIst = pd;
            Treffen(pd, 4);
        }
    }

    /// <summary>
    /// Bit layout: command from bit 44, source byte at 36, target byte at 28, element masked to 12
    /// bits at 16, DDI in the low 16 bits. Example: command 3, source 0x80, target 0xF7, element 1,
    /// DDI 2 gives (3 &lt;&lt; 44) | (0x80 &lt;&lt; 36) | (0xF7 &lt;&lt; 28) | (1 &lt;&lt; 16) | 2.
    /// Elements that differ only above bit 11 share a key.
    /// </summary>
    private static long Schluessel(int befehl, int q, int z, int el, int ddi)
    {
        return ((long)(uint)befehl << 44)
            | ((long)(uint)(q & 0xFF) << 36)
            | ((long)(uint)(z & 0xFF) << 28)
            | ((long)(uint)(el & 4095) << 16)
            | (long)(uint)(ddi & 65535);
    }

    /// <summary>
    /// Since the DDI is part of the key, hofbezug is the same for every datum of a group. Such
    /// groups only count occurrences and times, and WerteZurueckgehalten marks them.
    /// </summary>
    private void Gruppe(IsobusProzessdatum pd, bool wert, bool hofbezug)
    {
        long schluessel = Schluessel(pd.Befehl, pd.Quelle, pd.Ziel, pd.Element, pd.Ddi);
        IsobusProzessGruppe gruppe;
        if (!gruppen.TryGetValue(schluessel, out gruppe))
        {
            if (gruppen.Count >= MaxProzessGruppen)
            {
                gruppenVerworfen++;
                return;
            }
            gruppe = new IsobusProzessGruppe();
            gruppe.Befehl = pd.Befehl;
            gruppe.Quelle = pd.Quelle;
            gruppe.Ziel = pd.Ziel;
            gruppe.Element = pd.Element;
            gruppe.Ddi = pd.Ddi;
            gruppe.ErsteMs = pd.Ms;
            gruppe.WerteZurueckgehalten = hofbezug;
            gruppen[schluessel] = gruppe;
        }
        gruppe.Anzahl++;
        gruppe.LetzteMs = pd.Ms;
        if (hofbezug) return;
        // Anzahl has just been raised, so 1 means this is the group's first datum; the first datum
        // always counts as a change.
        bool erster = gruppe.Anzahl == 1L;
        bool geaendert = erster || !(pd.Wert == gruppe.Letzter);
        if (erster)
        {
            gruppe.Min = pd.Wert;
            gruppe.Max = pd.Wert;
            gruppe.Erster = pd.Wert;
        }
        gruppe.Min = Math.Min(gruppe.Min, pd.Wert);
        gruppe.Max = Math.Max(gruppe.Max, pd.Wert);
        gruppe.Letzter = pd.Wert;
        // Every value is added until Werte holds MaxVerschiedene entries. After that a value not
        // already present only sets VerschiedeneMehr.
        if (gruppe.Werte.Count < MaxVerschiedene)
        {
            gruppe.Werte.Add(pd.Wert);
        }
        else if (!gruppe.Werte.Contains(pd.Wert))
        {
            gruppe.VerschiedeneMehr = true;
        }
        bool kernwert = IsobusProzess.IstTeilbreitenzustand(pd.Ddi) || IsobusProzess.IstSollmenge(pd.Ddi) || IsobusProzess.IstIstmenge(pd.Ddi);
        // Changes are logged only for value commands on section-state, set or actual DDIs, and at
        // most MaxAenderungen per group.
        if (wert && geaendert && kernwert && gruppe.Aenderungen.Count < MaxAenderungen)
        {
            IsobusWertAenderung aenderung = new IsobusWertAenderung();
            aenderung.Ms = pd.Ms;
            aenderung.Wert = pd.Wert;
            gruppe.Aenderungen.Add(aenderung);
        }
    }

    private void TeilbreitenAktualisieren(IsobusProzessdatum pd)
    {
        bool ist;
        // VerdichtetBlock gives a block index of 0 or more for compressed DDIs and sets ist. For
        // any other DDI, ist is true unless the DDI is 289.
        int block = IsobusProzess.VerdichtetBlock(pd.Ddi, out ist);
        bool verdichtet = block >= 0;
        if (!verdichtet) ist = !(pd.Ddi == 289);
        // Key holds the ist flag in bit 40, the source from bit 24 and the element in the low
        // bits, so set and actual states of one element are kept apart.
        long schluessel = ((ist ? 1L : 0L) << 40) | ((long)(uint)pd.Quelle << 24) | (long)(uint)pd.Element;
        IsobusTeilbreiten tb;
        if (!teilbreiten.TryGetValue(schluessel, out tb))
        {
            // A new source/element pair is ignored once MaxTeilbreiten entries exist.
            if (teilbreiten.Count >= MaxTeilbreiten) return;
            tb = new IsobusTeilbreiten();
            tb.Quelle = pd.Quelle;
            tb.Element = pd.Element;
            tb.Ist = ist;
            tb.Verdichtet = verdichtet;
            teilbreiten[schluessel] = tb;
        }
        tb.LetzteMs = pd.Ms;
        if (!verdichtet)
        {
            // An uncompressed datum replaces the whole state array with a single state decoded
            // from its value.
            tb.Werte = IsobusProzess.Zustaende(pd.Wert, 1);
            return;
        }
        // An entry first created from uncompressed data becomes compressed once a block arrives.
        tb.Verdichtet = true;
        // Example: block 2 needs (2 + 1) * 16 = 48 slots. When the array is shorter it grows to
        // 48, new slots are filled with -1, and the 16 decoded states go to indices 32–47.
        int benoetigt = (block + 1) * TeilbreitenJeBlock;
        if (tb.Werte.Length < benoetigt)
        {
            int[] neu = new int[benoetigt];
            for (int i = 0; i < neu.Length; i++)
            {
                neu[i] = i < tb.Werte.Length ? tb.Werte[i] : -1;
            }
            tb.Werte = neu;
        }
        int[] zustaende = IsobusProzess.Zustaende(pd.Wert, TeilbreitenJeBlock);
        Array.Copy(zustaende, 0, tb.Werte, block * TeilbreitenJeBlock, TeilbreitenJeBlock);
    }

    private void Treffen(IsobusProzessdatum pd, int art)
    {
        // Command 0 in the key merges read and set commands of the same source, target, element
        // and DDI. Art and Befehl come from the first datum that creates the counter.
        long schluessel = Schluessel(0, pd.Quelle, pd.Ziel, pd.Element, pd.Ddi);
        TrefferZaehler zaehler;
        if (!treffer.TryGetValue(schluessel, out zaehler))
        {
            // Counters beyond MaxTreffer are not created; their data are not counted.
            if (treffer.Count >= MaxTreffer) return;
            zaehler = new TrefferZaehler();
            zaehler.Art = art;
            zaehler.Quelle = pd.Quelle;
            zaehler.Ziel = pd.Ziel;
            zaehler.Element = pd.Element;
            zaehler.Ddi = pd.Ddi;
            zaehler.Befehl = pd.Befehl;
            treffer[schluessel] = zaehler;
        }
        zaehler.Anzahl++;
        if (zaehler.Werte.Count < MaxVerschiedene) zaehler.Werte.Add(pd.Wert);
    }

    private void TcSchnappschuss(IsobusSchnappschuss s)
    {
        // Lists are copied, but the command counters, DDOP infos and status entries are the same
        // objects as the internal ones, so counts in Befehle keep changing after the snapshot.
        IsobusTcStand stand = new IsobusTcStand();
        stand.StatusAnzahl = tc.StatusAnzahl;
        stand.StatusQuellen = new List<int>(tc.StatusQuellen);
        stand.StatusErsteMs = tc.StatusErsteMs;
        stand.StatusLetzteMs = tc.StatusLetzteMs;
        stand.LetzteStatusBits = tc.LetzteStatusBits;
        stand.Statuswechsel = new List<IsobusTcStatus>(tc.Statuswechsel);
        stand.Versionen = new List<IsobusTcVersion>(tc.Versionen);
        stand.Telegramme = tc.Telegramme;
        stand.Werte = tc.Werte;
        List<int> befehle = new List<int>(tcBefehle.Keys);
        befehle.Sort();
        foreach (int k in befehle)
        {
            stand.Befehle.Add(tcBefehle[k]);
        }
        stand.Ddops.AddRange(fertigeDdops);
        List<int> laufend = new List<int>(laufendeDdops.Keys);
        laufend.Sort();
        // Running uploads that already hold bytes are parsed on the fly to fill the DDOP list up
        // to MaxDdops, in key order.
        foreach (int k in laufend)
        {
            if (stand.Ddops.Count < MaxDdops && laufendeDdops[k].Bytes > 0L)
            {
                stand.Ddops.Add(DdopLesen(laufendeDdops[k]));
            }
        }
        // Every running buffer counts toward the total, including empty ones.
        stand.DdopsGesamt = ddopsGesamt + laufendeDdops.Count;
        s.Tc = stand;
        s.LetzteSollmenge = letzteSoll;
        s.LetzteIstmenge = letzteIst;
        GruppenKopieren(s);
        TeilbreitenKopieren(s);
        KernfrageBilden(s);
    }

    /// <summary>
    /// Copies every group, with Verschiedene being the number of remembered values, and sorts by
    /// element, DDI, command, source and target.
    /// </summary>
    private void GruppenKopieren(IsobusSchnappschuss s)
    {
        List<IsobusProzessGruppe> liste = new List<IsobusProzessGruppe>();
        foreach (IsobusProzessGruppe quelle in gruppen.Values)
        {
            IsobusProzessGruppe kopie = new IsobusProzessGruppe();
            kopie.Befehl = quelle.Befehl;
            kopie.Quelle = quelle.Quelle;
            kopie.Ziel = quelle.Ziel;
            kopie.Element = quelle.Element;
            kopie.Ddi = quelle.Ddi;
            kopie.Anzahl = quelle.Anzahl;
            kopie.Min = quelle.Min;
            kopie.Max = quelle.Max;
            kopie.Erster = quelle.Erster;
            kopie.Letzter = quelle.Letzter;
            kopie.ErsteMs = quelle.ErsteMs;
            kopie.LetzteMs = quelle.LetzteMs;
            kopie.Verschiedene = quelle.Werte.Count;
            kopie.VerschiedeneMehr = quelle.VerschiedeneMehr;
            kopie.WerteZurueckgehalten = quelle.WerteZurueckgehalten;
            kopie.Aenderungen = new List<IsobusWertAenderung>(quelle.Aenderungen);
            liste.Add(kopie);
        }
        liste.Sort((x, y) =>
        {
            int r = x.Element.CompareTo(y.Element);
            if (r == 0) r = x.Ddi.CompareTo(y.Ddi);
            if (r == 0) r = x.Befehl.CompareTo(y.Befehl);
            if (r == 0) r = x.Quelle.CompareTo(y.Quelle);
            return r != 0 ? r : x.Ziel.CompareTo(y.Ziel);
        });
        s.Prozessdaten = liste;
        s.ProzessGruppenVerworfen = gruppenVerworfen;
    }

    private void TeilbreitenKopieren(IsobusSchnappschuss s)
    {
        foreach (IsobusTeilbreiten quelle in teilbreiten.Values)
        {
            IsobusTeilbreiten kopie = new IsobusTeilbreiten();
            kopie.Quelle = quelle.Quelle;
            kopie.Element = quelle.Element;
            kopie.Ist = quelle.Ist;
            kopie.Verdichtet = quelle.Verdichtet;
            kopie.LetzteMs = quelle.LetzteMs;
            kopie.Werte = (int[])quelle.Werte.Clone();
            s.Teilbreiten.Add(kopie);
        }
        // Actual-state entries come before set-state entries, then ascending element and source.
        s.Teilbreiten.Sort((x, y) =>
        {
            int r = y.Ist.CompareTo(x.Ist);
            if (r == 0) r = x.Element.CompareTo(y.Element);
            return r != 0 ? r : x.Quelle.CompareTo(y.Quelle);
        });
    }

    /// <summary>
    /// Hit counters are sorted by source, target, element and DDI and split by kind: 1 goes to
    /// section states, 2 to set values and any other kind to actual values. Each flag is true when
    /// its list is not empty. The message text contains only numbers and names, not values.
    /// </summary>
    private void KernfrageBilden(IsobusSchnappschuss s)
    {
        IsobusKernfrage kern = s.Kernfrage;
        kern.TabelleFehlt = !IsobusProzess.TabelleVorhanden;
        List<TrefferZaehler> liste = new List<TrefferZaehler>(treffer.Values);
        liste.Sort((x, y) =>
        {
            int r = x.Quelle.CompareTo(y.Quelle);
            if (r == 0) r = x.Ziel.CompareTo(y.Ziel);
            if (r == 0) r = x.Element.CompareTo(y.Element);
            return r != 0 ? r : x.Ddi.CompareTo(y.Ddi);
        });
        foreach (TrefferZaehler zaehler in liste)
        {
            IsobusTreffer t = new IsobusTreffer();
            t.Quelle = zaehler.Quelle;
            t.Ziel = zaehler.Ziel;
            t.Element = zaehler.Element;
            t.Ddi = zaehler.Ddi;
            t.Befehl = zaehler.Befehl;
            t.DdiName = IsobusProzess.DdiName(zaehler.Ddi);
            t.Anzahl = zaehler.Anzahl;
            t.Verschiedene = zaehler.Werte.Count;
            t.Nachricht = string.Concat(new object[]
            {
                "PGN ", IsobusKern.Hex(IsobusKern.PgnProzessdaten, 5), " (Prozessdaten), Befehl ", IsobusProzess.BefehlName(zaehler.Befehl),
                ", ", IsobusKern.Hex(zaehler.Quelle, 2), " -> ", IsobusKern.Hex(zaehler.Ziel, 2),
                ", Element ", zaehler.Element, ", DDI ", zaehler.Ddi
            });
            if (zaehler.Art == 1)
            {
                kern.TeilbreitenTreffer.Add(t);
            }
            else if (zaehler.Art == 2)
            {
                kern.SollTreffer.Add(t);
            }
            else
            {
                kern.IstTreffer.Add(t);
            }
        }
        kern.Teilbreitenzustaende = kern.TeilbreitenTreffer.Count > 0;
        kern.Sollmenge = kern.SollTreffer.Count > 0;
        kern.Istmenge = kern.IstTreffer.Count > 0;
    }

    // ---------------- Virtual Terminal ----------------

    private static Dictionary<int, string> BaueVtFunktionen()
    {
        string[] eintraege = new string[]
        {
            "0=Softkey-Betätigung", "1=Tasten-Betätigung", "2=Zeigerereignis", "3=VT wählt Eingabeobjekt", "4=VT-ESC",
            "5=VT ändert Zahlenwert", "6=VT ändert aktive Maske", "7=VT ändert Softkey-Maske", "8=VT ändert Textwert",
            "9=Benutzerlayout ein/aus", "10=Audiosignal beendet", "17=Object-Pool-Übertragung", "18=Ende Object Pool",
            "32=Aux-Zuordnung Typ 1", "33=Aux-Eingang Typ 1 Status", "34=Bevorzugte Zuordnung", "35=Aux-Eingang Typ 2 Wartung",
            "36=Aux-Zuordnung Typ 2", "37=Aux-Status freigeben", "38=Aux-Eingang Typ 2 Status", "39=Aux-Fähigkeiten anfragen",
            "144=Aktives Working Set wählen", "146=ESC-Befehl", "160=Objekt ein-/ausblenden", "161=Objekt aktivieren/deaktivieren",
            "162=Eingabeobjekt wählen", "163=Audiosignal", "164=Lautstärke", "165=Kindposition ändern", "166=Größe ändern",
            "167=Hintergrundfarbe ändern", "168=Zahlenwert ändern", "169=Endpunkt ändern", "170=Schriftattribute ändern",
            "171=Linienattribute ändern", "172=Füllattribute ändern", "173=Aktive Maske ändern", "174=Softkey-Maske ändern",
            "175=Attribut ändern", "176=Priorität ändern", "177=Listeneintrag ändern", "178=Object Pool löschen",
            "179=Textwert ändern", "180=Kindposition ändern (absolut)", "181=Objektbezeichnung ändern", "182=Polygonpunkt ändern",
            "183=Polygonskalierung ändern", "184=Grafikkontext-Befehl", "185=Attributwert lesen", "186=Farbtabelle wählen",
            "187=VT identifizieren", "188=Erweitertes Makro ausführen", "189=Maske sperren/entsperren", "190=Makro ausführen",
            "192=Speicher abfragen", "193=Unterstützte Wide-Chars", "194=Zahl der Softkeys", "195=Schriftdaten",
            "196=Fenstermasken-Daten", "197=Unterstützte Objekte", "199=Hardware abfragen", "208=Version speichern",
            "209=Version laden", "210=Version löschen", "211=Versionen lesen (erweitert)", "212=Version speichern (erweitert)",
            "213=Version laden (erweitert)", "214=Version löschen (erweitert)", "223=Versionen lesen", "224=Antwort Versionen",
            "253=Nicht unterstützte VT-Funktion", "254=VT-Status", "255=Working-Set-Wartung"
        };
        Dictionary<int, string> namen = new Dictionary<int, string>();
        foreach (string eintrag in eintraege)
        {
            int trenner = eintrag.IndexOf('=');
            namen[int.Parse(eintrag.Substring(0, trenner), CultureInfo.InvariantCulture)] = eintrag.Substring(trenner + 1);
        }
        return namen;
    }

    /// <summary>
    /// Unknown codes give "?", which VtBeschreibung checks for.
    /// </summary>
    public static string VtFunktionName(int code)
    {
        string name;
        return VtFunktionen.TryGetValue(code, out name) ? name : "?";
    }

    private static bool IstBedienung(int f)
    {
        return f == 0 || f == 1 || f == 2 || f == 3 || f == 4 || f == 5 || f == 8;
    }

    private static bool IstAnzeige(int f)
    {
        return f == 160 || f == 168 || f == 173 || f == 179;
    }

    /// <summary>
    /// Little-endian with no bounds check: bytes 0x34, 0x12 give 0x1234 = 4660. Callers check the
    /// length or catch the index exception.
    /// </summary>
    private static int U16(byte[] d, int i)
    {
        return d[i] | d[i + 1] << 8;
    }

    /// <summary>
    /// Two little-endian words: bytes 01 00 02 00 give 1 + (2 &lt;&lt; 16) = 131073.
    /// </summary>
    private static long U32(byte[] d, int i)
    {
        return (long)U16(d, i) | ((long)U16(d, i + 2) << 16);
    }

    /// <summary>
    /// The PGN decides the direction. Every message is counted per direction and function before it
    /// is dispatched; the empty check guarantees that byte 0 exists.
    /// </summary>
    private void VtNachricht(IsobusNachricht n)
    {
        byte[] daten = n.Daten;
        if (daten.Length == 0) return;
        int funktion = daten[0];
        bool vomGeraet = n.Pgn == IsobusKern.PgnEcuZuVt;
        VtFunktionZaehlen(vomGeraet ? "ECU->VT" : "VT->ECU", funktion);
        if (vomGeraet)
        {
            VtVomGeraet(n, daten, funktion);
        }
        else
        {
            VtVomTerminal(n, daten, funktion);
        }
    }

    private void VtFunktionZaehlen(string richtung, int f)
    {
        // VT-to-ECU codes are offset by 256. Since a function code is a byte (0–255), the two
        // directions never collide, and sorting the keys lists ECU-to-VT first.
        int schluessel = (richtung[0] == 'E' ? 0 : 256) + f;
        IsobusVtFunktion funktion;
        if (!vtFunktionen.TryGetValue(schluessel, out funktion))
        {
            funktion = new IsobusVtFunktion();
            funktion.Richtung = richtung;
            funktion.Code = f;
            vtFunktionen[schluessel] = funktion;
        }
        funktion.Anzahl++;
    }

    /// <summary>
    /// A status with at least 8 bytes is handled alone. Otherwise the version byte is stored per
    /// source, the first 8 bytes of pool-end answers are kept up to MaxPoolAntworten, and operator
    /// actions are logged as events.
    /// </summary>
    private void VtVomTerminal(IsobusNachricht n, byte[] d, int f)
    {
        if (f == FktStatus && d.Length >= 8)
        {
            VtStatus(n, d);
            return;
        }
        if (f == FktVersion && d.Length >= 3) vt.VtVersion[n.Quelle] = d[1];
        if (f == FktPoolEnde && vt.PoolAntworten.Count < MaxPoolAntworten)
        {
            IsobusPoolAntwort antwort = new IsobusPoolAntwort();
            antwort.Ms = n.Ms;
            antwort.Quelle = n.Quelle;
            antwort.Ziel = n.Ziel;
            antwort.Daten = new byte[Math.Min(8, d.Length)];
            Array.Copy(d, antwort.Daten, antwort.Daten.Length);
            vt.PoolAntworten.Add(antwort);
        }
        if (IstBedienung(f)) VtEreignis(vt.Bedienung, n, d, f, "VT->ECU", true);
    }

    /// <summary>
    /// Byte 1 is the working set, bytes 2–3 the data mask and bytes 4–5 the softkey mask. A change
    /// is logged only when one of the three differs from the previous status of any source.
    /// </summary>
    private void VtStatus(IsobusNachricht n, byte[] d)
    {
        if (vt.StatusAnzahl == 0L) vt.StatusErsteMs = n.Ms;
        vt.StatusAnzahl++;
        vt.StatusLetzteMs = n.Ms;
        if (!vt.StatusQuellen.Contains(n.Quelle) && vt.StatusQuellen.Count < MaxQuellen) vt.StatusQuellen.Add(n.Quelle);
        int arbeitsgruppe = d[1];
        int datenmaske = U16(d, 2);
        int softkeymaske = U16(d, 4);
        if (arbeitsgruppe == letzteMaskeWs && datenmaske == letzteMaskeDm && softkeymaske == letzteMaskeSk) return;
        // The last values are updated even when the change list is full, so later duplicates are
        // still recognised.
        letzteMaskeWs = arbeitsgruppe;
        letzteMaskeDm = datenmaske;
        letzteMaskeSk = softkeymaske;
        if (vt.Maskenwechsel.Count >= MaxMaskenwechsel) return;
        IsobusMaskenwechsel wechsel = new IsobusMaskenwechsel();
        wechsel.Ms = n.Ms;
        wechsel.Arbeitsgruppe = arbeitsgruppe;
        wechsel.Datenmaske = datenmaske;
        wechsel.Softkeymaske = softkeymaske;
        vt.Maskenwechsel.Add(wechsel);
    }

    /// <summary>
    /// A maintenance message with at least 3 bytes is handled alone. Pool data are appended, a pool
    /// end finishes the buffer, and display commands are logged as events.
    /// </summary>
    private void VtVomGeraet(IsobusNachricht n, byte[] d, int f)
    {
        if (f == FktWartung && d.Length >= 3)
        {
            VtWartung(n, d);
            return;
        }
        if (f == FktPoolDaten)
        {
            PoolDaten(n, d);
        }
        else if (f == FktPoolEnde)
        {
            PoolEnde(n);
        }
        if (IstAnzeige(f)) VtEreignis(vt.Anzeige, n, d, f, "ECU->VT", false);
    }

    private void VtWartung(IsobusNachricht n, byte[] d)
    {
        IsobusWartung eintrag;
        if (!wartung.TryGetValue(n.Quelle, out eintrag))
        {
            eintrag = new IsobusWartung();
            eintrag.Adresse = n.Quelle;
            eintrag.ErsteMs = n.Ms;
            wartung[n.Quelle] = eintrag;
        }
        eintrag.Anzahl++;
        // Keeps the version byte from the latest maintenance message of this source.
        eintrag.Version = d[2];
        eintrag.LetzteMs = n.Ms;
    }

    private void PoolDaten(IsobusNachricht n, byte[] d)
    {
        PoolPuffer puffer;
        // Only one pool per source can be in progress; Ziel and StartMs come from its first data
        // message.
        if (!laufendePools.TryGetValue(n.Quelle, out puffer))
        {
            // Data from a new source are dropped while MaxPools pools are in progress.
            if (laufendePools.Count >= MaxPools) return;
            puffer = new PoolPuffer();
            puffer.Quelle = n.Quelle;
            puffer.Ziel = n.Ziel;
            puffer.StartMs = n.Ms;
            laufendePools[n.Quelle] = puffer;
        }
        // Skips the function byte; a one-byte message appends nothing but still updates EndeMs.
        puffer.Anhaengen(d, 1, d.Length - 1);
        puffer.EndeMs = n.Ms;
    }

    private void PoolEnde(IsobusNachricht n)
    {
        PoolPuffer puffer;
        // A pool end with no running pool from that source is ignored.
        if (!laufendePools.TryGetValue(n.Quelle, out puffer)) return;
        laufendePools.Remove(n.Quelle);
        puffer.EndeMs = n.Ms;
        poolsGesamt++;
        // Every finished pool is counted, but only the first MaxPools are parsed and kept.
        if (fertigePools.Count < MaxPools) fertigePools.Add(PoolLesen(puffer, true));
    }

    /// <summary>
    /// abgeschlossen separates finished pools from pools read while still in progress.
    /// </summary>
    private static IsobusPoolInfo PoolLesen(PoolPuffer p, bool abgeschlossen)
    {
        IsobusPoolInfo info = new IsobusPoolInfo();
        info.Quelle = p.Quelle;
        info.Ziel = p.Ziel;
        info.StartMs = p.StartMs;
        info.EndeMs = p.EndeMs;
        info.Bytes = p.Bytes;
        info.Abgeschlossen = abgeschlossen;
        info.Gekappt = p.Gekappt;
        IsobusPool.Lese(p.Daten, p.Laenge, info);
        return info;
    }

    private static string VtBeschreibung(byte[] d, int f)
    {
        // Unknown codes are shown as their hex value.
        string name = VtFunktionName(f);
        if (name == "?") name = "Funktion 0x" + IsobusKern.Hex(f, 2);
        // Each layout is checked against a minimum length. The catch is a fallback for any read
        // still outside the array, which then falls back to raw bytes.
        try
        {
            if ((f == 0 || f == 1) && d.Length >= 7)
            {
                // Functions 0 and 1: object at bytes 2–3, key number at byte 6, key action from
                // byte 1.
                return string.Concat(new object[] { name, ": Objekt ", U16(d, 2), ", Tastennummer ", d[6], ", ", Tastenart(d[1]) });
            }
            if (f == 3 && d.Length >= 4)
            {
                return string.Concat(new object[] { name, ": Objekt ", U16(d, 1), ", ", d[3] == 1 ? "gewählt" : "abgewählt" });
            }
            if ((f == 5 || f == 168) && d.Length >= 8)
            {
                // Functions 5 and 168: object at bytes 1–2, 32-bit value from bytes 4–7.
                return string.Concat(new object[] { name, ": Objekt ", U16(d, 1), " = ", U32(d, 4).ToString(CultureInfo.InvariantCulture) });
            }
            if (f == 8 && d.Length >= 4)
            {
                // Text changes report only the length (byte 3 here, bytes 3–4 for 179) and never
                // the characters.
                return string.Concat(new object[] { name, ": Objekt ", U16(d, 1), ", Text (", d[3], " Zeichen, Inhalt nicht ausgegeben)" });
            }
            if (f == 179 && d.Length >= 5)
            {
                return string.Concat(new object[] { name, ": Objekt ", U16(d, 1), ", Text (", U16(d, 3), " Zeichen, Inhalt nicht ausgegeben)" });
            }
            if (f == 173 && d.Length >= 5)
            {
                return string.Concat(new object[] { name, ": Working Set ", U16(d, 1), " -> Objekt ", U16(d, 3) });
            }
            if (f == 160 && d.Length >= 4)
            {
                return string.Concat(new object[] { name, ": Objekt ", U16(d, 1), d[3] != 0 ? " einblenden" : " ausblenden" });
            }
        }
        catch (IndexOutOfRangeException)
        {
        }
        // Functions without a layout, or too short for one, show up to 8 raw bytes.
        return name + ": " + Rohbytes(d, 8);
    }

    private static string Tastenart(int code)
    {
        string[] arten = new string[] { "losgelassen", "gedrückt", "gehalten", "abgebrochen" };
        // Codes 0–3 map to an action name; any other code is shown as its decimal number.
        return code >= 0 && code < arten.Length ? arten[code] : code.ToString(CultureInfo.InvariantCulture);
    }

    private static string Rohbytes(byte[] d, int max)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < d.Length && i < max; i++)
        {
            if (i > 0) sb.Append(' ');
            // Example: bytes 0xAB, 0x01 become "ab 01".
            sb.Append(IsobusKern.Hex(d[i], 2).ToLowerInvariant());
        }
        return sb.ToString();
    }

    private void VtEreignis(List<IsobusVtEreignis> liste, IsobusNachricht n, byte[] d, int f, string richtung, bool bedienung)
    {
        // The totals count every event, while the list keeps only the first MaxEreignisse. The
        // description is built only for stored events.
        if (bedienung)
        {
            vt.BedienungGesamt++;
        }
        else
        {
            vt.AnzeigeGesamt++;
        }
        if (liste.Count >= MaxEreignisse) return;
        IsobusVtEreignis ereignis = new IsobusVtEreignis();
        ereignis.Ms = n.Ms;
        ereignis.Richtung = richtung;
        ereignis.Quelle = n.Quelle;
        ereignis.Ziel = n.Ziel;
        ereignis.Code = f;
        ereignis.Beschreibung = VtBeschreibung(d, f);
        liste.Add(ereignis);
    }

    private void VtSchnappschuss(IsobusSchnappschuss s)
    {
        // Maintenance and function counters are the same objects as the internal ones. Finished
        // pools come first, then running pools marked as not finished, up to MaxPools in total.
        IsobusVtStand stand = new IsobusVtStand();
        stand.StatusAnzahl = vt.StatusAnzahl;
        stand.StatusQuellen = new List<int>(vt.StatusQuellen);
        stand.StatusErsteMs = vt.StatusErsteMs;
        stand.StatusLetzteMs = vt.StatusLetzteMs;
        stand.VtVersion = new Dictionary<int, int>(vt.VtVersion);
        stand.Maskenwechsel = new List<IsobusMaskenwechsel>(vt.Maskenwechsel);
        stand.PoolAntworten = new List<IsobusPoolAntwort>(vt.PoolAntworten);
        stand.BedienungGesamt = vt.BedienungGesamt;
        stand.AnzeigeGesamt = vt.AnzeigeGesamt;
        stand.Bedienung = new List<IsobusVtEreignis>(vt.Bedienung);
        stand.Anzeige = new List<IsobusVtEreignis>(vt.Anzeige);
        List<int> adressen = new List<int>(wartung.Keys);
        adressen.Sort();
        foreach (int k in adressen)
        {
            stand.Wartung.Add(wartung[k]);
        }
        List<int> funktionen = new List<int>(vtFunktionen.Keys);
        funktionen.Sort();
        foreach (int k in funktionen)
        {
            stand.Funktionen.Add(vtFunktionen[k]);
        }
        stand.Pools.AddRange(fertigePools);
        List<int> laufend = new List<int>(laufendePools.Keys);
        laufend.Sort();
        foreach (int k in laufend)
        {
            if (stand.Pools.Count < MaxPools) stand.Pools.Add(PoolLesen(laufendePools[k], false));
        }
        // The total includes every pool still in progress.
        stand.PoolsGesamt = poolsGesamt + laufendePools.Count;
        s.Vt = stand;
    }

    // ---------------- Allgemein ----------------

    public void Verarbeite(Rekord r)
    {
        // Null and non-frame records are ignored. The time-series sink sees every frame time,
        // 11-bit frames included, but 11-bit frames are otherwise only counted and never reach the
        // transport layer or the time span.
        if (r == null || (r.Art != RekordArt.Rahmen && r.Art != RekordArt.FdRahmen)) return;
        if (VerlaufSammler != null) VerlaufSammler.NimmRahmen(r.Ms);
        if (!r.Erweitert)
        {
            rahmen11++;
            return;
        }
        rahmen++;
        if (!hatZeit)
        {
            startMs = r.Ms;
            hatZeit = true;
        }
        endeMs = r.Ms;
        // Only a non-null result from the transport layer is processed further.
        IsobusNachricht nachricht = transport.Verarbeite(r.Ms, r.Kennung, r.Daten ?? Leer);
        if (nachricht != null) Nachricht(nachricht);
    }

    /// <summary>
    /// Every message first raises its source's count, its PGN row and the hof observation. Routing
    /// then picks the first matching branch. An address claim needs exactly 8 data bytes; otherwise
    /// the following branches are tried.
    /// </summary>
    private void Nachricht(IsobusNachricht n)
    {
        long anzahl;
        aktiv.TryGetValue(n.Quelle, out anzahl);
        aktiv[n.Quelle] = anzahl + 1L;
        if (n.Mehrteilig.Length > 0) mehrteilige++;
        PgnZaehlen(n);
        hof.Beobachte(n);
        if (n.Pgn == IsobusKern.PgnAdressanspruch && n.Daten.Length == 8)
        {
            Adressanspruch(n);
        }
        else if (n.Pgn == IsobusKern.PgnVtZuEcu || n.Pgn == IsobusKern.PgnEcuZuVt)
        {
            VtNachricht(n);
        }
        else if (n.Pgn == IsobusKern.PgnProzessdaten)
        {
            TcNachricht(n);
        }
        else if (n.Pgn == IsobusKern.PgnRadGeschwindigkeit || n.Pgn == IsobusKern.PgnBodenGeschwindigkeit || n.Pgn == IsobusKern.PgnMaschinenGeschwindigkeit)
        {
            Geschwindigkeit(n);
        }
        else if (n.Pgn >= 65091u && n.Pgn <= 65094u)
        {
            ZapfwelleHubwerk(n);
        }
        else if (IsobusDiagnose.IstDiagnose(n.Pgn))
        {
            DiagnoseNachricht(n);
        }
    }

    private void PgnZaehlen(IsobusNachricht n)
    {
        // Example: PGN 0x100 from source 0x10 gives 0x10010; sorting these keys orders rows by PGN
        // and then source.
        long schluessel = ((long)n.Pgn << 8) | (long)(n.Quelle & 0xFF);
        IsobusPgnZeile zeile;
        if (!pgnZeilen.TryGetValue(schluessel, out zeile))
        {
            // Once MaxPgnZeilen rows exist, messages with a new PGN/source pair are dropped and
            // counted.
            if (pgnZeilen.Count >= MaxPgnZeilen)
            {
                pgnVerworfen++;
                return;
            }
            zeile = new IsobusPgnZeile();
            zeile.Pgn = n.Pgn;
            zeile.Quelle = n.Quelle;
            zeile.ErsteMs = n.Ms;
            pgnZeilen[schluessel] = zeile;
        }
        zeile.Anzahl++;
        zeile.LetzteMs = n.Ms;
        zeile.Ziele.Add(n.Ziel);
        // Message lengths are added only until MaxLaengen entries are held; Mehrteilig keeps the
        // latest non-empty marker.
        if (zeile.Laengen.Count < MaxLaengen) zeile.Laengen.Add(n.Laenge);
        if (n.Mehrteilig.Length > 0) zeile.Mehrteilig = n.Mehrteilig;
    }

    private void Adressanspruch(IsobusNachricht n)
    {
        IsobusTeilnehmer teilnehmer;
        if (!claims.TryGetValue(n.Quelle, out teilnehmer))
        {
            teilnehmer = new IsobusTeilnehmer();
            teilnehmer.Adresse = n.Quelle;
            claims[n.Quelle] = teilnehmer;
        }
        // Name always holds the latest claim, while Namen collects up to MaxNamen distinct raw
        // names, so more than one entry means this address was claimed under different names.
        teilnehmer.Name = IsobusName.Aus(n.Daten);
        if (!teilnehmer.Namen.Contains(teilnehmer.Name.Roh) && teilnehmer.Namen.Count < MaxNamen)
        {
            teilnehmer.Namen.Add(teilnehmer.Name.Roh);
        }
    }

    public IsobusSchnappschuss Schnappschuss()
    {
        // Builds the snapshot from current state without resetting it; the snapshot call order
        // does not change any result.
        IsobusSchnappschuss s = new IsobusSchnappschuss();
        s.Rahmen = rahmen;
        s.Rahmen11Bit = rahmen11;
        s.Mehrteilige = mehrteilige;
        s.StartMs = startMs;
        s.EndeMs = endeMs;
        TeilnehmerKopieren(s);
        PgnKopieren(s);
        s.Transportmeldungen = transport.Meldungen;
        s.TransportmeldungenGesamt = transport.MeldungenGesamt;
        s.OffeneUebertragungen = transport.OffeneSitzungen();
        VtSchnappschuss(s);
        TcSchnappschuss(s);
        FahrzeugSchnappschuss(s);
        DiagnoseSchnappschuss(s);
        s.Hofdaten = hof.Merkmale();
        return s;
    }

    private void TeilnehmerKopieren(IsobusSchnappschuss s)
    {
        List<int> adressen = new List<int>(claims.Keys);
        adressen.Sort();
        foreach (int adresse in adressen)
        {
            IsobusTeilnehmer quelle = claims[adresse];
            IsobusTeilnehmer kopie = new IsobusTeilnehmer();
            kopie.Adresse = adresse;
            kopie.Name = quelle.Name;
            kopie.Namen = new List<ulong>(quelle.Namen);
            kopie.NamenVerschieden = quelle.Namen.Count;
            // Leaves Nachrichten at 0 when the address never sent anything after its claim was
            // recorded.
            aktiv.TryGetValue(adresse, out kopie.Nachrichten);
            s.Teilnehmer.Add(kopie);
        }
        // Addresses that sent messages but never claimed an address, sorted ascending.
        foreach (int adresse in aktiv.Keys)
        {
            if (!claims.ContainsKey(adresse)) s.AdressenOhneClaim.Add(adresse);
        }
        s.AdressenOhneClaim.Sort();
    }

    private void PgnKopieren(IsobusSchnappschuss s)
    {
        List<long> schluessel = new List<long>(pgnZeilen.Keys);
        schluessel.Sort();
        foreach (long k in schluessel)
        {
            IsobusPgnZeile quelle = pgnZeilen[k];
            IsobusPgnZeile kopie = new IsobusPgnZeile();
            kopie.Pgn = quelle.Pgn;
            kopie.Quelle = quelle.Quelle;
            kopie.Anzahl = quelle.Anzahl;
            kopie.ErsteMs = quelle.ErsteMs;
            kopie.LetzteMs = quelle.LetzteMs;
            // Ziele and Laengen are copied, so later messages do not change the snapshot row.
            kopie.Ziele = new IsobusMenge<int>(quelle.Ziele);
            kopie.Laengen = new IsobusMenge<long>(quelle.Laengen);
            kopie.Mehrteilig = quelle.Mehrteilig;
            kopie.Proprietaer = IsobusKern.IstProprietaer(quelle.Pgn);
            kopie.Name = IsobusKern.PgnName(quelle.Pgn);
            s.Pgn.Add(kopie);
        }
        s.PgnZeilenVerworfen = pgnVerworfen;
    }

    /// <summary>
    /// Per-key hit counter for KernfrageBilden; Art is 1 for section state, 2 for set value and 4
    /// for actual value.
    /// </summary>
    private sealed class TrefferZaehler
    {
        public int Art;
        public int Quelle;
        public int Ziel;
        public int Element;
        public int Ddi;
        public int Befehl;
        public long Anzahl;
        public IsobusMenge<int> Werte = new IsobusMenge<int>();
    }

    /// <summary>
    /// Growing byte buffer for DDOP and object-pool transfers. Bytes counts every byte offered,
    /// while Laenge counts only the bytes stored.
    /// </summary>
    private sealed class PoolPuffer
    {
        public int Quelle;
        public int Ziel;
        public double StartMs;
        public double EndeMs;
        public int Laenge;
        public long Bytes;
        public bool Gekappt;
        public byte[] Daten = new byte[1024];

        public void Anhaengen(byte[] d, int ab, int anzahl)
        {
            Bytes += anzahl;
            // A chunk that would take the stored length past 4194304 (4 * 1024 * 1024) is not
            // stored; it only sets Gekappt, and Bytes still includes it.
            if (Laenge + anzahl > 4194304)
            {
                Gekappt = true;
                return;
            }
            if (Laenge + anzahl > Daten.Length)
            {
                // Capacity at least doubles, e.g. 1024 becomes 2048, or grows straight to the
                // needed length when that is larger.
                Array.Resize(ref Daten, Math.Max(Daten.Length * 2, Laenge + anzahl));
            }
            Array.Copy(d, ab, Daten, Laenge, anzahl);
            Laenge += anzahl;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

/// <summary>
/// Aufnahme über einen PEAK-Adapter: FremdAufnahme mit PcanQuelle über einer Attrappe der
/// PCAN-Basic-Bibliothek, dazu die Adaptersuche mit der Ersatzbibliothek (stubs/pcan).
/// </summary>
public class AdapterTests : IDisposable
{
    /// <summary>
    /// Channel handed to PcanQuelle; the search test expects the same channel, 81 (0x51), as the
    /// device path.
    /// </summary>
    private const ushort Kanal = 81;
    /// <summary>
    /// Display name handed to PcanQuelle; it must reappear in the firmware text, the protocol's
    /// adapter line and the search result.
    /// </summary>
    private const string Name = "PEAK PCAN-USB, Kanal 1";
    private readonly string ordner;
    private readonly string trc;

    public AdapterTests()
    {
        // A GUID in format N gives each test instance its own folder, so runs do not share a .trc
        // file; the folder itself is not created here.
        ordner = Path.Combine(Path.GetTempPath(), "misaZa-adapter-" + Guid.NewGuid().ToString("N"));
        // Protokoll derives the .log path from this file name.
        trc = Path.Combine(ordner, "aufnahme.trc");
    }

    public void Dispose()
    {
        // Recursive delete; a folder that was never created raises DirectoryNotFoundException,
        // which is an IOException, so cleanup cannot fail a test.
        try { Directory.Delete(ordner, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Steht für PCANBasic: liefert die vorgegebenen Antworten von CAN_Read der Reihe nach.</summary>
    private sealed class PcanAttrappe : IPcanBibliothek
    {
        /// <summary>
        /// Value read back by LeseNurHoeren; 1 lets the recording start, and a test sets 0 to make
        /// the listen-only check fail.
        /// </summary>
        public uint NurHoerenWert = 1;
        /// <summary>
        /// Counts Schliesse calls; the tests expect exactly one whether the run ended normally,
        /// failed or lost the adapter.
        /// </summary>
        public int Geschlossen;
        /// <summary>
        /// Scripted answers (status code, message, timestamp), filled before Starte and consumed by
        /// Lies under a lock.
        /// </summary>
        private readonly Queue<Tuple<uint, PcanNachricht, PcanZeit>> antworten = new Queue<Tuple<uint, PcanNachricht, PcanZeit>>();
        /// <summary>
        /// Set by the first read that finds the queue empty; NimmAuf takes it as the sign that
        /// every scripted answer was delivered.
        /// </summary>
        public readonly ManualResetEventSlim Leer = new ManualResetEventSlim(false);

        /// <summary>
        /// Queues a received frame with status 0; the data are copied into an 8-byte buffer while
        /// Laenge keeps the real count, so more than 8 bytes would make Array.Copy throw.
        /// </summary>
        public void Rahmen(uint kennung, byte art, uint millis, ushort mikros, params byte[] daten)
        {
            byte[] acht = new byte[8];
            Array.Copy(daten, acht, daten.Length);
            antworten.Enqueue(Tuple.Create(0u,
                new PcanNachricht { Kennung = kennung, Art = art, Laenge = (byte)daten.Length, Daten = acht },
                new PcanZeit { Millis = millis, Mikros = mikros }));
        }

        /// <summary>
        /// Queues a bare status code with an empty message and time.
        /// </summary>
        public void Status(uint status)
        {
            antworten.Enqueue(Tuple.Create(status, new PcanNachricht(), new PcanZeit()));
        }

        /// <summary>
        /// Setting listen-only, reading the channel state and opening all return 0; only the
        /// listen-only value read back can be changed.
        /// </summary>
        public uint SetzeNurHoeren(ushort kanal) { return 0; }
        public uint LeseNurHoeren(ushort kanal, out uint wert) { wert = NurHoerenWert; return 0; }
        public uint LeseKanalZustand(ushort kanal, out uint zustand) { zustand = 1; return 0; }
        public uint Oeffne250k(ushort kanal) { return 0; }

        /// <summary>
        /// Hands out one scripted answer per call; once the queue is empty it sets Leer and returns
        /// 0x20 with empty message and time on every later call.
        /// </summary>
        public uint Lies(ushort kanal, out PcanNachricht nachricht, out PcanZeit zeit)
        {
            lock (antworten)
            {
                if (antworten.Count == 0)
                {
                    Leer.Set();
                    nachricht = new PcanNachricht();
                    zeit = new PcanZeit();
                    return 0x20;
                }
                var a = antworten.Dequeue();
                nachricht = a.Item2;
                zeit = a.Item3;
                return a.Item1;
            }
        }

        public uint Schliesse(ushort kanal) { Geschlossen++; return 0; }
    }

    /// <summary>Nimmt auf, bis die Attrappe leer ist oder die Aufnahme von selbst endet, und stoppt dann.</summary>
    private FremdAufnahme NimmAuf(PcanAttrappe bib, Messdaten z)
    {
        // Protokoll turns the .trc path into the path of the .log.
        var aufnahme = new FremdAufnahme(z, trc, new PcanQuelle(bib, Name, Kanal));
        aufnahme.Starte();
        var uhr = System.Diagnostics.Stopwatch.StartNew();
        while (!bib.Leer.IsSet && aufnahme.Laeuft && uhr.ElapsedMilliseconds < 5000) Thread.Sleep(5);
        // Stoppe is called even when the recording already ended by itself, for example after a
        // listen-only failure; Warte must then confirm the end within 5 s.
        aufnahme.Stoppe();
        Assert.True(aufnahme.Warte(5000));
        return aufnahme;
    }

    private string Protokoll()
    {
        // Path.ChangeExtension turns aufnahme.trc into aufnahme.log in the same folder.
        return File.ReadAllText(Path.ChangeExtension(trc, ".log"));
    }

    [Fact]
    public void Aufnahme_SchreibtRahmenInsTrcUndMeldetImProtokoll()
    {
        var bib = new PcanAttrappe();
        // Adressanspruch des Traktor-ECU, dann Radgeschwindigkeit 100,5 ms später.
        bib.Rahmen(0x18EEFFF0, 0x02, 1000, 0, 0xE9, 0x03, 0x60, 0x06, 0x00, 0x86, 0x00, 0xA0);
        // Times are relative to the first frame: 1100 ms plus 500 µs minus 1000 ms gives 100.500
        // in the .trc, and 1200 ms gives 200.000.
        bib.Rahmen(0x0CFE48F0, 0x02, 1100, 500, 0xAE, 0x08, 0x00, 0x00, 0x00, 0x00, 0xFF, 0xFD);
        // A standard identifier with two bytes, written as 0123 with length 2.
        bib.Rahmen(0x123, 0x00, 1200, 0, 0xAA, 0xBB);
        var z = new Messdaten();

        var aufnahme = NimmAuf(bib, z);

        Assert.Equal(Ausgang.Gestoppt, aufnahme.Ausgang);
        Assert.True(aufnahme.WarAufnahme);
        string[] zeilen = File.ReadAllLines(trc);
        // The first line is the version header; the other lines starting with ';' are filtered out
        // before the frame lines are compared.
        Assert.Equal(";$FILEVERSION=1.1", zeilen[0]);
        Assert.Equal(new[]
        {
            "     1)          0.000  Rx     18EEFFF0  8  E9 03 60 06 00 86 00 A0",
            "     2)        100.500  Rx     0CFE48F0  8  AE 08 00 00 00 00 FF FD",
            "     3)        200.000  Rx         0123  2  AA BB",
        }, zeilen.Where(l => !l.StartsWith(";")).ToArray());
        Assert.Equal(3, z.Rahmen);
        // The firmware text joins the adapter name, the bit rate and the confirmed listen-only
        // mode.
        Assert.Equal(Name + ", 250 kbit/s, Nur-Hören bestätigt", z.Firmware);
        Assert.Equal(1, bib.Geschlossen);
        string log = Protokoll();
        Assert.Contains("Adapter: " + Name, log);
        Assert.Contains("Ergebnis: 3 Rahmen, 0 Fehlermeldungen", log);
        Assert.Contains("Mitschnitt: " + trc, log);
    }

    [Fact]
    public void NurHoerenNichtBestaetigt_SchliesstKanalUndStopptMitFehler()
    {
        // Listen-only reads back 0, so the channel must be closed again before any frame is read.
        var bib = new PcanAttrappe { NurHoerenWert = 0 };
        bib.Rahmen(0x18EEFFF0, 0x02, 1000, 0, 1, 2, 3, 4, 5, 6, 7, 8);
        var z = new Messdaten();

        var aufnahme = NimmAuf(bib, z);

        Assert.Equal(Ausgang.Fehler, aufnahme.Ausgang);
        Assert.Equal("Nur-Hören nicht bestätigt", aufnahme.Bild.Kurz);
        Assert.Equal(BedienZustand.Fehler, aufnahme.Bild.Ziel);
        Assert.False(aufnahme.WarAufnahme);
        Assert.Equal(1, bib.Geschlossen);
        // Kein Rahmen gelesen, kein .trc angelegt; der Grund steht im Protokoll.
        Assert.False(bib.Leer.IsSet);
        Assert.False(File.Exists(trc));
        Assert.Contains("FEHLER: PEAK: Nur-Hören ist nach dem Öffnen nicht bestätigt (Wert 0). Der Kanal wird geschlossen.", Protokoll());
    }

    [Fact]
    public void Busfehlerzustand_WirdGemeldetUndBleibtImErgebnis()
    {
        var bib = new PcanAttrappe();
        bib.Rahmen(0x0CFE48F0, 0x02, 1000, 0, 0xAE, 0x08, 0, 0, 0, 0, 0xFF, 0xFD);
        // PCAN_ERROR_BUSPASSIVE zweimal: nur die Änderung wird zur Statuszeile.
        bib.Status(0x40000);
        // The repeated identical status must not add a second protocol line; Assert.Single below
        // counts them.
        bib.Status(0x40000);
        var z = new Messdaten();

        NimmAuf(bib, z);

        Assert.Equal("fehlerpassiv", z.BusZustand);
        string log = Protokoll();
        Assert.Single(log.Split('\n'), l => l.Contains("Buszustand des Adapters: fehlerpassiv"));
        Assert.Contains("Bus zuletzt fehlerpassiv", log);
        // Status answers are not counted as frames.
        Assert.Equal(1, z.Rahmen);
    }

    [Fact]
    public void Handlefehler_EndetAlsGetrennterAdapter()
    {
        var bib = new PcanAttrappe();
        bib.Rahmen(0x0CFE48F0, 0x02, 1000, 0, 0xAE, 0x08, 0, 0, 0, 0, 0xFF, 0xFD);
        // PCAN_ERROR_ILLHW: der Adapter ist weg.
        bib.Status(0x1400);
        var z = new Messdaten();

        var aufnahme = NimmAuf(bib, z);

        // This status ends the run as Getrennt rather than Fehler, and the channel is still closed
        // once.
        Assert.Equal(Ausgang.Getrennt, aufnahme.Ausgang);
        Assert.Equal("Adapter getrennt", aufnahme.Bild.Kurz);
        // Der vor dem Fehler gelesene Rahmen bleibt im Mitschnitt.
        Assert.Single(File.ReadAllLines(trc), l => !l.StartsWith(";"));
        Assert.Equal(1, bib.Geschlossen);
    }

    /// <summary>
    /// Die Suche wie in Fenster.SucheAdapter: ohne Windows fehlen setupapi und WinUSB, das ist kein
    /// Suchfehler; die Ersatzbibliothek (LD_LIBRARY_PATH=stubs/pcan) bietet Kanal 0x51 frei an.
    /// </summary>
    [Fact]
    public void Suche_FindetPeakKanalOhneSuchfehler()
    {
        string dciText;
        // Without the DCI device this returns false with a reason text, which must classify as no
        // adapter rather than as a search error.
        Assert.False(DciAdapter.GeraetVorhanden(out dciText));
        Assert.Equal(BedienZustand.KeinAdapter, Fehlertexte.Klassifiziere(new Exception(dciText)).Ziel);
        // Runs before Suche, whose result, hints and last search error all feed
        // Adapterwahl.Waehle.
        Fremdadapter.BibliothekenNeuSuchen();

        Adapterwahl w = Adapterwahl.Waehle(false, dciText, Fremdadapter.Suche(),
            Fremdadapter.LetzteHinweise, Fremdadapter.LetzterSuchfehler);

        Assert.Null(Fremdadapter.LetzterSuchfehler);
        Assert.Equal(AdapterArt.Fremd, w.Art);
        Assert.Equal(Name, w.Geraet.Anzeigename);
        // The device path is the channel number in decimal: 0x51 is 81.
        Assert.Equal("81", w.Geraet.Pfad);
        Assert.Equal(Stufe.Info, w.InfoStufe);
    }
}

/// <summary>Die Regeln des Suchfelds, auf denen Live-Protokoll und Export stehen.</summary>
public class RahmenfilterTests
{
    /// <summary>
    /// Parses a filter text and fails the test with the parser's own error text if the text is
    /// rejected.
    /// </summary>
    private static Rahmenfilter Filter(string eingabe)
    {
        Rahmenfilter f;
        string fehler;
        Assert.True(Rahmenfilter.Lies(eingabe, out f, out fehler), fehler);
        return f;
    }

    private static Rekord Rahmen(uint kennung, double ms, params byte[] daten)
    {
        // Identifiers above 0x7FF do not fit 11 bits, so they are marked as extended.
        return new Rekord { Art = RekordArt.Rahmen, Erweitert = kennung > 0x7FF, Kennung = kennung, Ms = ms, Laenge = daten.Length, Daten = daten };
    }

    [Fact]
    public void GueltigerFilter_JederBegriff()
    {
        // Keys and hex digits ignore case, values split at commas, semicolons or spaces, times
        // take a decimal comma, and ?? is a wildcard byte; the repeated cb00 appears only once in
        // Pgns.
        Rahmenfilter f = Filter("PGN=CB00,fe48 cb00 quelle=80;F7 zeit=1,5-3 kennung=0x18EF8021/1FFFFF00 daten=A1 ?? 00");

        Assert.Equal(new uint[] { 0xCB00, 0xFE48 }, f.Pgns);
        Assert.Equal(new[] { 0x80, 0xF7 }, f.Quellen);
        Assert.Equal(1500, f.VonMs);
        Assert.Equal(3000, f.BisMs);
        Assert.Equal(0x18EF8021u, f.KennungWert);
        Assert.Equal(0x1FFFFF00u, f.KennungMaske);
        Assert.Equal(new[] { 0xA1, -1, 0x00 }, f.Muster);
        Assert.Equal("PGN CB00 FE48, Quelle 80 F7, Zeit 1.5 bis 3 s, Kennung 18EF8021 mit Maske 1FFFFF00, Daten enthalten A1 ?? 00",
            f.Beschreibung());
    }

    [Fact]
    public void LeererFilter_TrifftJedenRahmen()
    {
        // Whitespace alone parses as an empty filter, which passes every frame record but no
        // status record.
        Rahmenfilter f = Filter("  ");

        Assert.True(f.IstLeer);
        Assert.Equal("alle Rahmen", f.Beschreibung());
        Assert.True(f.Passt(Rahmen(0x123, 5)));
        Assert.False(f.Passt(new Rekord { Art = RekordArt.Status }));
    }

    [Theory]
    [InlineData("CB00", "„CB00“ steht ohne Filterbegriff davor. Schreiben Sie zum Beispiel pgn=CB00 oder daten=CB00.")]
    [InlineData("Farbe=rot", "Unbekannter Filterbegriff „Farbe“. Erlaubt sind: pgn, quelle, zeit, kennung, daten.")]
    [InlineData("pgn=CB00 PGN=FE48", "„pgn“ ist doppelt angegeben. Alle Werte gehören hinter ein einziges „pgn=“.")]
    [InlineData("pgn= quelle=80", "„pgn“ braucht einen Wert, zum Beispiel pgn=CB00.")]
    [InlineData("pgn=,;", "„pgn“ braucht einen Wert, zum Beispiel pgn=CB00.")]
    [InlineData("pgn=XYZ", "„XYZ“ ist keine gültige Hexzahl für eine PGN. Erlaubt sind die Ziffern 0–9 und die Buchstaben A–F.")]
    [InlineData("quelle=100", "„100“ ist zu groß für eine Quelladresse; erlaubt ist höchstens FF.")]
    [InlineData("kennung=1/2/3", "Die Kennung darf nur einen Schrägstrich für die Maske enthalten, zum Beispiel kennung=18EF8021/1FFFFF00.")]
    [InlineData("zeit=10", "Die Zeit braucht Anfang und Ende in Sekunden, zum Beispiel zeit=10-25 (oder zeit=10- ab 10 s, zeit=-25 bis 25 s).")]
    [InlineData("zeit=-", "Die Zeit braucht mindestens einen Wert, zum Beispiel zeit=10-25.")]
    [InlineData("zeit=a-3", "„a“ ist keine Zeit in Sekunden. Beispiel: zeit=10-25 oder zeit=1,5-3.")]
    [InlineData("zeit=25-10", "Die Zeit endet (10 s) vor ihrem Anfang (25 s). Schreiben Sie den kleineren Wert zuerst.")]
    [InlineData("daten=A1 0", "Die Daten bestehen aus Bytes mit je zwei Hexziffern, zum Beispiel daten=A1 00 (gefunden: „A1 0“, das sind 3 Zeichen).")]
    [InlineData("daten=00 11 22 33 44 55 66 77 88", "Ein CAN-Rahmen hat höchstens 8 Datenbyte, das Suchmuster hat 9.")]
    public void FalscherFilter_NenntGrundUndGibtKeinenFilter(string eingabe, string grund)
    {
        // For each rejected input Lies returns false, leaves the filter null and gives exactly the
        // expected message.
        Rahmenfilter f;
        string fehler;

        Assert.False(Rahmenfilter.Lies(eingabe, out f, out fehler));
        Assert.Null(f);
        Assert.Equal(grund, fehler);
    }

    [Fact]
    public void Zeitraum_GrenzenZaehlenMit()
    {
        // 1,5-3 is read as 1500 to 3000 ms, and both bounds count: 1499.9 fails, 1500 and 3000
        // pass, 3000.1 fails.
        Rahmenfilter f = Filter("zeit=1,5-3");

        Assert.False(f.Passt(Rahmen(0x123, 1499.9)));
        Assert.True(f.Passt(Rahmen(0x123, 1500)));
        Assert.True(f.Passt(Rahmen(0x123, 3000)));
        Assert.False(f.Passt(Rahmen(0x123, 3000.1)));
    }

    [Fact]
    public void Zeitraum_OffenesEnde()
    {
        // With no end value the range is open: 9999 ms is still below 10 s, while 1e9 ms passes.
        Rahmenfilter f = Filter("zeit=10-");

        Assert.Equal("Zeit 10 bis Ende s", f.Beschreibung());
        Assert.False(f.Passt(Rahmen(0x123, 9999)));
        Assert.True(f.Passt(Rahmen(0x123, 1e9)));
    }

    [Fact]
    public void Daten_MusterMitJokerAnJederStelleInnerhalbDerLaenge()
    {
        // The pattern may start at any offset: 12 00 34 matches at offset 0 and 12 34 00 at offset
        // 1, while 00 12 has no 00 after a byte.
        Rahmenfilter f = Filter("daten=?? 00");

        Assert.True(f.Passt(Rahmen(0x123, 0, 0x12, 0x00, 0x34)));
        Assert.True(f.Passt(Rahmen(0x123, 0, 0x12, 0x34, 0x00)));
        Assert.False(f.Passt(Rahmen(0x123, 0, 0x00, 0x12)));
        // Nur die ersten Laenge Bytes zählen.
        Rekord kurz = Rahmen(0x123, 0, 0x12, 0x34, 0x00);
        // Only 12 34 remain, so the 00 still stored in the array is ignored.
        kurz.Laenge = 2;
        Assert.False(f.Passt(kurz));
    }

    [Fact]
    public void PgnUndQuelle_AusErweiterterKennung_StandardkennungPasstNie()
    {
        // PGN and source are taken from the J1939 fields of an extended identifier.
        Rahmenfilter f = Filter("pgn=CB00 quelle=F7");

        // PDU1: die Zieladresse 80 gehört nicht zur PGN.
        Assert.True(f.Passt(Rahmen(0x0CCB80F7, 0)));
        // Same PGN, but the source is 80 instead of F7.
        Assert.False(f.Passt(Rahmen(0x0CCBF780, 0)));
        Assert.False(f.Passt(Rahmen(0x0CFE48F7, 0)));
        // A standard identifier has no PGN or source, so it fails even though its low byte is F7.
        Assert.False(f.Passt(new Rekord { Art = RekordArt.Rahmen, Erweitert = false, Kennung = 0x7F7, Laenge = 0, Daten = new byte[0] }));
    }

    [Fact]
    public void Kennung_ZaehltNurUnterDerMaske()
    {
        // 18EF80FF masked with 1FFFFF00 gives 18EF8000, like the filter value, so it matches;
        // 18EF81FF gives 18EF8100 and does not.
        Rahmenfilter f = Filter("kennung=18EF8021/1FFFFF00");

        Assert.True(f.Passt(Rahmen(0x18EF80FF, 0)));
        Assert.False(f.Passt(Rahmen(0x18EF81FF, 0)));
        // Without a mask all bits must agree, so 18EF8022 misses 18EF8021.
        Assert.False(Filter("kennung=18EF8021").Passt(Rahmen(0x18EF8022, 0)));
    }

    /// <summary>Das Live-Protokoll filtert seine Zeilen mit demselben Filter; ein Datenmuster lehnt es ab.</summary>
    [Fact]
    public void Livelog_FiltertNachPgnUndQuelle_LehntDatenmusterAb()
    {
        // Four frames: FE48 from F0 twice, CB00 from F7 and CB00 from 80.
        var log = new Livelog();
        log.Aufnahme(Rahmen(0x0CFE48F0, 100, 0xAE, 0x08, 0, 0, 0, 0, 0xFF, 0xFD));
        log.Aufnahme(Rahmen(0x0CCB80F7, 200, 0x1A, 0, 1, 0, 0x40, 0x0D, 3, 0));
        log.Aufnahme(Rahmen(0x0CCBF780, 300, 0x13, 0, 2, 0, 0x40, 0x0D, 3, 0));
        log.Aufnahme(Rahmen(0x0CFE48F0, 400, 0xAE, 0x08, 0, 0, 0, 0, 0xFF, 0xFD));
        LivelogStand stand = log.Lies();

        List<LivelogZeile> zeilen = LivelogAnsicht.Filtere(stand.Zeilen, Filter("pgn=CB00 quelle=F7"));
        // zeit=-0,3 means up to 0.3 s, which is 300 ms.
        List<LivelogSumme> summen = LivelogAnsicht.FiltereSummen(stand.Summen, Filter("pgn=FE48 zeit=-0,3"));

        Assert.Equal(new[] { 200.0 }, zeilen.Select(z => z.Ms).ToArray());
        // Die Summe wird nach ihrer letzten Nachricht (400 ms) gefiltert.
        Assert.Empty(summen);
        // Pruefe returns null for a filter the live view can apply and a message for one it
        // cannot.
        Assert.Null(LivelogAnsicht.Pruefe(Filter("pgn=CB00")));
        Assert.Equal("Datenmuster (daten=) gibt es hier nicht: Die Nutzdaten werden nicht gespeichert. "
            + "Filtern geht nach pgn, quelle, zeit und kennung.", LivelogAnsicht.Pruefe(Filter("daten=A1")));
    }
}

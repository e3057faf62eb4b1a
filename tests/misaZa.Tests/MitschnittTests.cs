/*
 * Builds small trace files with the program's own TrcSchreiber inside a throwaway storage folder,
 * then runs each job of the recordings page against them: listing, analysis, PDF report, time
 * course, filtered export and comparison. Every test gets a fresh folder from the constructor,
 * which holds one day subfolder, and Dispose deletes it afterwards. Schreibe and Markiere produce
 * the inputs, and their fixed timings and ids are what the expected counts, names and table rows
 * depend on. The last tests read and reassemble frames directly to check the trc reader, ETP
 * reassembly and candump FD parsing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

/// <summary>
/// Die Arbeiten der Seite Mitschnitte (Liste, Auswerten, PDF, Zeitverlauf, Export, Vergleich) auf
/// kleinen Mitschnitten, die der Test mit dem TrcSchreiber des Programms in einen Speicherordner
/// im Temp-Verzeichnis schreibt.
/// </summary>
public class MitschnittTests : IDisposable
{
    private readonly string ablage;
    private readonly string tag;

    public MitschnittTests()
    {
        // A new GUID per instance keeps test runs from seeing each other's files, since xUnit
        // builds a new instance for every test.
        ablage = Path.Combine(Path.GetTempPath(), "misaZa-mitschnitt-" + Guid.NewGuid().ToString("N"));
        // Recordings go into a day subfolder of the storage root, because Mitschnitte.Lies is
        // handed the root and must find them one level down.
        tag = Path.Combine(ablage, "2026-05-04");
        Directory.CreateDirectory(tag);
    }

    public void Dispose()
    {
        // Cleanup failures are swallowed so that a file still held open cannot turn a passing test
        // into a failing one.
        try { Directory.Delete(ablage, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static Rekord Rahmen(double ms, uint kennung, params byte[] daten)
    {
        // Zeit is stored in microseconds, so 12.5 ms becomes 12500. Any id above 0x7FF does not
        // fit the 11-bit standard format, so it is flagged as extended.
        return new Rekord { Art = RekordArt.Rahmen, HatZeit = true, Zeit = (ulong)(ms * 1000), Erweitert = kennung > 0x7FF,
            Kennung = kennung, Daten = daten, Laenge = daten.Length };
    }

    /// <summary>NAME eines Adressanspruchs: Identität, Funktion, Geräteklasse, Industriegruppe 2.</summary>
    private static byte[] Name(uint identitaet, int funktion, int klasse)
    {
        // The identity fills the low bits, function starts at bit 40, device class at bit 49, the
        // industry group value 2 at bit 60, and bit 63 is set. GetBytes writes the value in
        // machine byte order.
        ulong n = identitaet | (ulong)funktion << 40 | (ulong)klasse << 49 | 2UL << 60 | 1UL << 63;
        return BitConverter.GetBytes(n);
    }

    /// <summary>
    /// Schreibt 3 s Mitschnitt: Adressansprüche, Radgeschwindigkeit, Zapfwelle, Hubwerk alle 100 ms,
    /// mit Spritze auch Prozessdaten jede Sekunde.
    /// </summary>
    private string Schreibe(string name, bool mitSpritze, int kmh)
    {
        string pfad = Path.Combine(tag, name + ".trc");
        using (StreamWriter w = new StreamWriter(pfad))
        {
            TrcSchreiber s = new TrcSchreiber(w);
            s.Kopf(new DateTime(2026, 5, 4, 9, 15, 2));
            s.Schreibe(Rahmen(0, 0x18EEFFF0, Name(1234, 0, 1)));
            s.Schreibe(Rahmen(3, 0x18EEFFF7, Name(77, 130, 0)));
            if (mitSpritze) s.Schreibe(Rahmen(6, 0x18EEFF80, Name(4321, 129, 6)));
            // Thirty rounds at 100 ms steps cover 100 to 3000 ms, with the three messages of a
            // round 2 ms apart.
            for (int i = 1; i <= 30; i++)
            {
                double ms = i * 100;
                // Speed is converted to raw units of km/h divided by 3.6, times 1000, plus the
                // round number. For 8 km/h, 2222 plus i, split into low and high byte.
                int roh = (int)(kmh / 3.6 * 1000) + i;
                s.Schreibe(Rahmen(ms, 0x0CFE48F0, (byte)roh, (byte)(roh >> 8), (byte)i, 0, 0, 0, 0xFF, 0xFD));
                s.Schreibe(Rahmen(ms + 2, 0x0CFE43F0, 0x40, 0x10, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF));
                s.Schreibe(Rahmen(ms + 4, 0x0CFE45F0, (byte)(50 + i), 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF));
                // Rounds 10, 20 and 30 carry the process data frame, so a recording with the
                // sprayer has three of them, at 1006, 2006 and 3006 ms.
                if (mitSpritze && i % 10 == 0)
                    s.Schreibe(Rahmen(ms + 6, 0x0CCBF780, 0x13, 0x00, 0x01, 0x00, (byte)i, 0x07, 0x00, 0x00));
            }
        }
        return pfad;
    }

    private void Markiere(string trcPfad)
    {
        // ChangeExtension turns name.trc into name.marker.csv, the sibling file that the listing
        // counts as part of the same recording. The one marker sits at 1.5 s and is written with a
        // byte order mark.
        File.WriteAllText(Path.ChangeExtension(trcPfad, ".marker.csv"),
            "Uhrzeit;Sekunden_seit_Start;Rahmennummer;Trc_Zeit_ms;Text\r\n09:15:03;1.500;40;1500.000;Vorgewende\r\n",
            new UTF8Encoding(true));
    }

    [Fact]
    public void ListeFindetBeideMitschnitteImTagesordner()
    {
        string a = Schreibe("2026-05-04_09-15-02", true, 8);
        Schreibe("2026-05-04_11-40-30", false, 12);
        Markiere(a);
        string fehler;
        List<MitschnittZeile> liste = Mitschnitte.Lies(ablage, out fehler);
        Assert.Null(fehler);
        // Only the two .trc recordings count; the marker file joins the first one instead of
        // appearing as a third entry.
        Assert.Equal(2, liste.Count);
        // Neueste oben; die Markierungen gehören zum Bündel des ersten Mitschnitts.
        Assert.Equal("2026-05-04_11-40-30", liste[0].Name);
        Assert.Equal("trc, Markierungen", liste[1].Dateien);
        Assert.Equal(a, Mitschnitte.TrcPfad(ablage, liste[1]));
    }

    [Fact]
    public void AuswertungNenntGeraeteUndMarkierungenUndWirdPdf()
    {
        string trc = Schreibe("2026-05-04_09-15-02", true, 8);
        Markiere(trc);
        AuswertungErgebnis erg = MitschnittArbeit.Auswerte(trc);
        Assert.True(erg.Erfolg, erg.Fehler);
        Assert.Contains("Task Controller", erg.Bericht);
        Assert.Contains("Section On/Off Control", erg.Bericht);
        Assert.Contains("Tractor", erg.Bericht);
        Assert.Contains("- 09:15:03 · Vorgewende", erg.Bericht);

        string berichtPfad;
        Assert.Null(MitschnittArbeit.SchreibeBericht(trc, ".bericht.md", erg.Bericht, "", out berichtPfad));
        string pdf;
        PdfErgebnis pe;
        Assert.Null(BerichtPdf.Speichere(berichtPfad, MitschnittArbeit.Zeilen(erg.Bericht), "1.3.0", DateTime.Now, out pdf, out pe));
        Assert.Equal(Path.ChangeExtension(trc, ".bericht.pdf"), pdf);
        // ISO-8859-1 maps every byte to exactly one character, so the binary PDF can be searched
        // as text without any decoding errors.
        string inhalt = Encoding.GetEncoding("iso-8859-1").GetString(File.ReadAllBytes(pdf));
        Assert.StartsWith("%PDF-", inhalt);
        Assert.Equal("%%EOF", inhalt.TrimEnd().Substring(inhalt.TrimEnd().Length - 5));
        // The page tree's /Count must match the page count reported by the writer.
        Assert.Contains("/Count " + pe.Seiten, inhalt);
        Assert.True(pe.Seiten >= 1);
    }

    [Fact]
    public void PdfRuecktNurFolgezeilenEinerAufzaehlungEin()
    {
        string lang = string.Join(" ", System.Linq.Enumerable.Repeat("Wort", 30));
        PdfErgebnis pe = PdfSchreiber.Erzeuge(new[] { "# Kopf " + lang, "Absatz " + lang, "- Punkt " + lang }, "t", "t.pdf", "1.3.0", DateTime.Now);
        string inhalt = Encoding.GetEncoding("iso-8859-1").GetString(pe.Bytes);
        var einzuege = new List<int>();
        // Only wrapped continuation lines begin with "Wort", since each first line starts with its
        // own leading word. Each match is therefore one continuation line, and group 1 counts the
        // spaces indenting it.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(inhalt, @"\(( *)Wort.*?\) Tj"))
        {
            einzuege.Add(m.Groups[1].Length);
        }
        // Überschrift (3 Zeilen) und Absatz (2 Zeilen) brechen bündig um; nur die Aufzählung
        // rückt ihre Folgezeile unter ihren Text.
        Assert.Equal(new[] { 0, 0, 0, 2 }, einzuege.ToArray());
    }

    [Fact]
    public void ZeitverlaufHatSpurenUndMarke()
    {
        string trc = Schreibe("2026-05-04_09-15-02", true, 8);
        Markiere(trc);
        Zeitverlauf v = MitschnittArbeit.Auswerte(trc).Verlauf;
        Assert.False(v.IstLeer);
        List<VerlaufArt> arten = new List<VerlaufArt>();
        foreach (VerlaufSpur s in v.Spuren) arten.Add(s.Art);
        Assert.Equal(new[] { VerlaufArt.Geschwindigkeit, VerlaufArt.Zapfwelle, VerlaufArt.Hubwerk }, arten.ToArray());
        // Die Marke liegt 1,5 s nach dem ersten Rahmen; die Achse reicht bis zum letzten.
        Assert.Single(v.Marken);
        // The first frame is at 0 ms, so the marker's 1500 ms lands at 1.5 s. The last frames near
        // 3004 ms push the axis end past 3.
        Assert.Equal(1.5, v.Marken[0].Sekunden, 3);
        Assert.Equal("Vorgewende", v.Marken[0].Text);
        Assert.True(v.AchsenEnde >= 3.0);
    }

    [Fact]
    public void ExportMitFilterAlsCsvUndCandump()
    {
        string trc = Schreibe("2026-05-04_09-15-02", true, 8);
        Rahmenfilter filter;
        string fehler;
        Assert.True(Rahmenfilter.Lies("pgn=FE48 zeit=-1", out filter, out fehler), fehler);

        ExportErgebnis csv = MitschnittArbeit.Exportiere(trc, ExportFormat.Csv, filter);
        Assert.True(csv.Erfolg, csv.Fehler);
        // Rahmen bei 100 bis 1000 ms: zehn Stück.
        Assert.Equal(10, csv.Rahmen);
        string[] zeilen = File.ReadAllLines(csv.Pfad);
        // A leading byte order mark, if it is still there, is trimmed before the header is
        // compared.
        Assert.Equal(Export.CsvKopf, zeilen[0].TrimStart('\uFEFF'));
        // The header plus ten data rows make eleven lines.
        Assert.Equal(11, zeilen.Length);
        Assert.Contains("0x0CFE48F0", zeilen[1]);

        ExportErgebnis dump = MitschnittArbeit.Exportiere(trc, ExportFormat.Candump, filter);
        Assert.True(dump.Erfolg, dump.Fehler);
        Assert.Equal(Path.ChangeExtension(trc, ".candump"), dump.Pfad);
        string[] dz = File.ReadAllLines(dump.Pfad);
        Assert.Equal(10, dz.Length);
        Assert.All(dz, z => Assert.Contains(" can0 0CFE48F0#", z));
    }

    [Fact]
    public void UngueltigerFilterNenntDenFehler()
    {
        Rahmenfilter filter;
        string fehler;
        // An invalid filter returns false with a null filter and an explanatory message, rather
        // than throwing.
        Assert.False(Rahmenfilter.Lies("pgn=XYZ", out filter, out fehler));
        Assert.Null(filter);
        Assert.Contains("„XYZ“ ist keine gültige Hexzahl", fehler);
    }

    [Fact]
    public void ExportOhnePassendenRahmenLaesstKeineDatei()
    {
        // Without the sprayer no frame carries PGN CB00, so the filter matches nothing.
        string trc = Schreibe("2026-05-04_09-15-02", false, 8);
        Rahmenfilter filter;
        string fehler;
        Assert.True(Rahmenfilter.Lies("pgn=CB00", out filter, out fehler), fehler);
        ExportErgebnis erg = MitschnittArbeit.Exportiere(trc, ExportFormat.Csv, filter);
        Assert.False(erg.Erfolg);
        Assert.StartsWith("Kein Rahmen passt zum Filter", erg.Fehler);
        // A failed export must not leave an empty or partial CSV behind.
        Assert.False(File.Exists(Path.ChangeExtension(trc, ".csv")));
    }

    [Fact]
    public void VergleichZeigtGeraetNurInA()
    {
        string a = Schreibe("2026-05-04_09-15-02", true, 8);
        string b = Schreibe("2026-05-04_11-40-30", false, 12);
        string md;
        Assert.Null(MitschnittArbeit.Vergleiche(a, b, out md));
        Assert.Contains("A: 2026-05-04_09-15-02.trc", md);
        Assert.Contains("B: 2026-05-04_11-40-30.trc", md);
        Assert.Contains("Erzeugt mit misaZa", md);
        // Spritze (SA 80) meldet sich nur in A an und sendet nur dort Prozessdaten.
        Assert.Contains("| 18EEFF80 | 0EE00 | 80 |", md);
        Assert.Contains("| 0CCBF780 | 0CB00 | 80 |", md);
        Assert.Contains("nur in A", md);
    }

    [Fact]
    public void TrcSchreibenUndLesenGibtDieRahmenZurueck()
    {
        // Covers an extended id with eight bytes, a standard id with a fractional millisecond
        // time, and a frame with no data bytes.
        Rekord[] rein = {
            Rahmen(0, 0x18EEFFF0, 1, 2, 3, 4, 5, 6, 7, 8),
            Rahmen(12.5, 0x123, 0xAA, 0xBB),
            Rahmen(20.125, 0x0CFE48F0),
        };
        StringWriter text = new StringWriter();
        TrcSchreiber s = new TrcSchreiber(text);
        s.Kopf(new DateTime(2026, 5, 4, 9, 15, 2));
        foreach (Rekord r in rein) Assert.True(s.Schreibe(r));

        LeseStatistik st = new LeseStatistik();
        List<Rekord> raus = new List<Rekord>(TrcLeser.Lese(new StringReader(text.ToString()), ".trc", st));
        Assert.Equal("trc 1.1", st.Format);
        Assert.Equal(0, st.Fehlerzeilen);
        Assert.Equal(rein.Length, raus.Count);
        for (int i = 0; i < rein.Length; i++)
        {
            Assert.Equal(rein[i].Kennung, raus[i].Kennung);
            Assert.Equal(rein[i].Erweitert, raus[i].Erweitert);
            Assert.Equal(rein[i].Daten, raus[i].Daten);
            // Times need only match to three decimal places after the text round trip.
            Assert.Equal(rein[i].Ms, raus[i].Ms, 3);
        }
    }

    [Fact]
    public void EtpMitWiederholtemPaketWirdErstMitDemLetztenPaketFertig()
    {
        // ETP von 0x81 an 0xF7, 20 Bytes PGN CB00 in drei Paketen; Paket 2 kommt zweimal.
        IsobusTransport t = new IsobusTransport();
        Assert.Null(t.Verarbeite(0, 0x1CC8F781, new byte[] { 20, 20, 0, 0, 0, 0x00, 0xCB, 0x00 }));
        Assert.Null(t.Verarbeite(1, 0x1CC8F781, new byte[] { 22, 3, 0, 0, 0, 0x00, 0xCB, 0x00 }));
        Assert.Null(t.Verarbeite(2, 0x1CC7F781, new byte[] { 1, 1, 2, 3, 4, 5, 6, 7 }));
        Assert.Null(t.Verarbeite(3, 0x1CC7F781, new byte[] { 2, 8, 9, 10, 11, 12, 13, 14 }));
        // The repeated packet 2 must neither finish the message nor move the later bytes.
        Assert.Null(t.Verarbeite(4, 0x1CC7F781, new byte[] { 2, 8, 9, 10, 11, 12, 13, 14 }));
        // Twenty bytes need 7 + 7 + 6 payload bytes, so the last packet's trailing 0xFF is padding
        // and is cut off at the announced length.
        IsobusNachricht n = t.Verarbeite(5, 0x1CC7F781, new byte[] { 3, 15, 16, 17, 18, 19, 20, 0xFF });
        Assert.Equal("ETP", n.Mehrteilig);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20 }, n.Daten);
    }

    [Fact]
    public void CandumpFdRahmenBehaeltAlleDatenbytes()
    {
        LeseStatistik st = new LeseStatistik();
        List<Rekord> r = new List<Rekord>(TrcLeser.Lese(new StringReader(
            "(1700000000.025810) can0 18FEF100##1000102030405060708090A0B\n"), ".candump", st));
        Assert.Single(r);
        Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 }, r[0].Daten);
    }
}

/*
 * Tests importing foreign CAN recordings. Einlesen.Uebernimm copies a PCAN trc, candump or Vector
 * ASC file byte for byte into a day folder under a temp storage folder, named from the fixed time
 * Jetzt. The copy must then be readable by TrcLeser and listed by Mitschnitte. Each test instance
 * creates its own source folder and Dispose removes the whole tree. Smaller classes in the same
 * file cover the marker text check, the per-key throttle Drossel and the two-line message helpers
 * of Meldetext.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// Einlesen fremder Mitschnitte in einen Speicherordner im Temp-Verzeichnis. Der Speicherordner
/// wird Einlesen.Uebernimm direkt übergeben; Einstellungen und Speicherort spielen keine Rolle.
/// </summary>
public class EinlesenTests : IDisposable
{
    private readonly string wurzel;
    private readonly string quellen;
    private readonly string ablage;
    /// <summary>
    /// Fixed time for every import, so the folder and file names can be predicted.
    /// </summary>
    private static readonly DateTime Jetzt = new DateTime(2026, 8, 1, 14, 32, 5);

    /// <summary>
    /// The three samples hold the same two frames, an extended 18FEF100 with eight bytes and a
    /// standard 123 with AA BB, 9.19 ms apart.
    /// </summary>
    private const string Trc =
        ";$FILEVERSION=1.1\r\n" +
        ";$STARTTIME=46235.6055\r\n" +
        ";\r\n" +
        ";   Message Number\r\n" +
        ";---+--   ----+----  --+--  ----+---  +  -+ -- -- -- -- -- -- --\r\n" +
        "     1)         25.810  Rx     18FEF100  8  01 02 03 04 05 06 07 08\r\n" +
        "     2)         35.000  Rx         0123  2  AA BB\r\n";

    private const string Candump =
        "(1700000000.025810) can0 18FEF100#0102030405060708\n" +
        "(1700000000.035000) can0 123#AABB\n";

    private const string Asc =
        "date Sat Aug 1 14:32:05.000 2026\r\n" +
        "base hex  timestamps absolute\r\n" +
        "internal events logged\r\n" +
        "Begin Triggerblock Sat Aug 1 14:32:05.000 2026\r\n" +
        "   0.025810 1  18FEF100x       Rx   d 8 01 02 03 04 05 06 07 08\r\n" +
        "   0.035000 1  123             Rx   d 2 AA BB\r\n" +
        "End TriggerBlock\r\n";

    public EinlesenTests()
    {
        wurzel = Path.Combine(Path.GetTempPath(), "misaZa-einlesen-" + Guid.NewGuid().ToString("N"));
        quellen = Path.Combine(wurzel, "quellen");
        ablage = Path.Combine(wurzel, "mitschnitte");
        // Only the source folder is created here; the storage folder exists after a successful
        // Uebernimm.
        Directory.CreateDirectory(quellen);
    }

    public void Dispose()
    {
        try { Directory.Delete(wurzel, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private string Quelle(string name, string inhalt)
    {
        string pfad = Path.Combine(quellen, name);
        // ASCII keeps the bytes exactly as in the constants, so the copy can be compared byte for
        // byte.
        File.WriteAllText(pfad, inhalt, Encoding.ASCII);
        return pfad;
    }

    // Die Kopie zum Ergebnis: Tagesordner und Name, die Endung ist die einzige Datei dieses Namens.
    private string Kopie(EinleseErgebnis e)
    {
        // Matches any extension, because the copy keeps one that depends on the format; exactly
        // one hit is required.
        string[] treffer = Directory.GetFiles(Path.Combine(ablage, e.Ordner), e.Name + ".*");
        Assert.Single(treffer);
        return treffer[0];
    }

    private static List<Rekord> Lies(string pfad, out LeseStatistik stat)
    {
        stat = new LeseStatistik();
        // TrcLeser reads every imported format here, not only .trc.
        return new List<Rekord>(TrcLeser.Lese(pfad, stat));
    }

    private void PruefeRahmen(string pfad)
    {
        LeseStatistik stat;
        List<Rekord> r = Lies(pfad, out stat);
        Assert.Equal("", stat.FormatFehler);
        Assert.Equal(2, r.Count);
        Assert.True(r[0].Erweitert);
        Assert.Equal(0x18FEF100u, r[0].Kennung);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, r[0].Daten);
        Assert.False(r[1].Erweitert);
        Assert.Equal(0x123u, r[1].Kennung);
        Assert.Equal(new byte[] { 0xAA, 0xBB }, r[1].Daten);
        // 35.000 minus 25.810 in the trc, .035000 minus .025810 s in candump and 0.035000 minus
        // 0.025810 s in ASC all give 9.19 ms, compared to three decimals.
        Assert.Equal(r[0].Ms + 9.19, r[1].Ms, 3);
    }

    /// <summary>
    /// A candump file named with .log gets the .candump extension, like bus.candump.
    /// </summary>
    [Theory]
    [InlineData("fremd.trc", Trc, ".trc", "trc 1.1", "PCAN-TRC 1.1")]
    [InlineData("candump-2026-08-01.log", Candump, ".candump", "candump", "candump")]
    [InlineData("bus.candump", Candump, ".candump", "candump", "candump")]
    [InlineData("vector.asc", Asc, ".asc", "asc", "Vector-ASC")]
    public void JedeArtWirdAlsKopieEingelesen(string name, string inhalt, string endung, string format, string anzeige)
    {
        string quelle = Quelle(name, inhalt);
        byte[] vorher = File.ReadAllBytes(quelle);

        EinleseErgebnis e = Einlesen.Uebernimm(quelle, ablage, Jetzt);

        Assert.True(e.Erfolg, e.Fehler);
        Assert.Null(e.Fehler);
        Assert.Equal("2026-08-01", e.Ordner);
        Assert.Equal("2026-08-01_14-32-05", e.Name);
        Assert.Equal(format, e.Format);
        Assert.Equal(anzeige, Einlesen.FormatName(e.Format));

        string kopie = Kopie(e);
        Assert.Equal(Path.Combine(Path.Combine(ablage, "2026-08-01"), "2026-08-01_14-32-05" + endung), kopie);
        // Byte für Byte das Original, das Original bleibt unverändert liegen.
        Assert.Equal(vorher, File.ReadAllBytes(kopie));
        Assert.Equal(vorher, File.ReadAllBytes(quelle));
        PruefeRahmen(kopie);

        // Die Mitschnittliste führt die Kopie als lesbare Quelle.
        string fehler;
        // ASC and candump copies also count as HatTrc, and TrcPfad points to the copy itself.
        List<MitschnittZeile> liste = Mitschnitte.Lies(ablage, out fehler);
        Assert.Null(fehler);
        MitschnittZeile zeile = liste.Find(z => z.Name == e.Name && z.Ordner == e.Ordner);
        Assert.NotNull(zeile);
        Assert.True(zeile.HatTrc);
        Assert.Equal(kopie, Mitschnitte.TrcPfad(ablage, zeile));
        // Keine Zwischendatei bleibt liegen.
        Assert.Single(Directory.GetFiles(Path.Combine(ablage, e.Ordner)));
    }

    [Fact]
    public void ZweitesEinlesenZurSelbenSekundeBekommtEigenenNamen()
    {
        string trc = Quelle("a.trc", Trc);
        string asc = Quelle("b.asc", Asc);
        EinleseErgebnis eins = Einlesen.Uebernimm(trc, ablage, Jetzt);
        EinleseErgebnis zwei = Einlesen.Uebernimm(asc, ablage, Jetzt);
        Assert.True(eins.Erfolg);
        Assert.True(zwei.Erfolg);
        Assert.Equal("2026-08-01_14-32-05", eins.Name);
        // A second import in the same second gets the suffix -2 instead of taking the first name.
        Assert.Equal("2026-08-01_14-32-05-2", zwei.Name);
        PruefeRahmen(Kopie(eins));
        PruefeRahmen(Kopie(zwei));
    }

    [Theory]
    // Das eigene Protokoll einer Aufnahme (.log) ist kein Mitschnitt.
    [InlineData("notiz.trc", "Das ist nur ein Text.\r\n")]
    [InlineData("nurkopf.trc", ";$FILEVERSION=1.1\r\n;\r\n")]
    [InlineData("alt.trc", ";$FILEVERSION=3.0\r\n     1)  1.0  DT  0123  Rx  -  2  AA BB\r\n")]
    public void KeinMitschnittGibtFehler(string name, string inhalt)
    {
        string quelle = Quelle(name, inhalt);
        EinleseErgebnis e = Einlesen.Uebernimm(quelle, ablage, Jetzt);
        Assert.False(e.Erfolg);
        Assert.False(string.IsNullOrEmpty(e.Fehler));
        // The error text names the rejected source file.
        Assert.Contains(name, e.Fehler);
        // Nichts wurde abgelegt.
        Assert.False(Directory.Exists(Path.Combine(ablage, "2026-08-01"))
            && Directory.GetFiles(Path.Combine(ablage, "2026-08-01")).Length > 0);
    }

    [Fact]
    public void FehlendeDateiGibtFehler()
    {
        // A missing source gives a failed result with a message rather than an exception.
        EinleseErgebnis e = Einlesen.Uebernimm(Path.Combine(quellen, "gibtesnicht.trc"), ablage, Jetzt);
        Assert.False(e.Erfolg);
        Assert.False(string.IsNullOrEmpty(e.Fehler));
    }
}

public class EingabenTests
{
    [Theory]
    [InlineData("")]
    [InlineData("Teilbreite aus; links")]
    public void ErlaubteMarkierungen(string text)
    {
        // null means accepted; an empty text and a semicolon are allowed.
        Assert.Null(Eingaben.PruefeMarkierung(text));
    }

    [Theory]
    [InlineData("Zeile eins\nZeile zwei")]
    [InlineData("Zeile\u2028Trenner")]
    public void SteuerzeichenWerdenAbgelehnt(string text)
    {
        // Line breaks, including U+2028, are rejected, and the error text has two non-empty lines.
        string fehler = Eingaben.PruefeMarkierung(text);
        Assert.NotNull(fehler);
        string erste, zweite;
        Meldetext.Teile(fehler, out erste, out zweite);
        Assert.NotEqual("", erste);
        Assert.NotEqual("", zweite);
    }
}

public class DrosselTests
{
    [Fact]
    public void GleicherSchluesselHoechstensEinmalJeAbstand()
    {
        // Interval of 60000 ms, kept separately for each key.
        Drossel d = new Drossel(60000);
        Assert.True(d.Darf("IOException:weg"));
        Assert.False(d.Darf("IOException:weg"));
        Assert.False(d.Darf("IOException:weg"));
        // Ein anderer Fehler hat seinen eigenen Abstand.
        Assert.True(d.Darf("NullReferenceException:x"));
        Assert.False(d.Darf("NullReferenceException:x"));
    }

    [Fact]
    public void NachDemAbstandWiederErlaubt()
    {
        // With a 150 ms interval, after 300 ms of sleep the key is allowed once more and then
        // blocked again.
        Drossel d = new Drossel(150);
        Assert.True(d.Darf("a"));
        Assert.False(d.Darf("a"));
        Thread.Sleep(300);
        Assert.True(d.Darf("a"));
        Assert.False(d.Darf("a"));
    }
}

public class MeldetextTests
{
    [Fact]
    public void ZweiUndTeile()
    {
        // Zwei joins the lines with one newline and Teile splits them back, giving an empty second
        // line when there is no newline; an empty second line makes Zwei return the first alone,
        // and Flach puts a space where the newline was.
        string m = Meldetext.Zwei("Adapter einstecken.", "misaZa erkennt ihn von selbst.");
        Assert.Equal("Adapter einstecken.\nmisaZa erkennt ihn von selbst.", m);
        string erste, zweite;
        Meldetext.Teile(m, out erste, out zweite);
        Assert.Equal("Adapter einstecken.", erste);
        Assert.Equal("misaZa erkennt ihn von selbst.", zweite);
        Meldetext.Teile("Nur eine Zeile.", out erste, out zweite);
        Assert.Equal("Nur eine Zeile.", erste);
        Assert.Equal("", zweite);
        Assert.Equal("Nur oben.", Meldetext.Zwei("Nur oben.", ""));
        Assert.Equal("Adapter einstecken. misaZa erkennt ihn von selbst.", Meldetext.Flach(m));
    }

    [Fact]
    public void AusSaetzen()
    {
        // AusSaetzen breaks only after the first sentence, here after "7 s.", and leaves a single
        // sentence on one line.
        Assert.Equal("Keine Rahmen seit 7 s.\nZündung und Terminal an? Kabel eingesteckt?",
            Meldetext.AusSaetzen("Keine Rahmen seit 7 s. Zündung und Terminal an? Kabel eingesteckt?"));
        Assert.Equal("Fehlerzähler am Adapter: Rx 5 (3 Fehlermeldungen).",
            Meldetext.AusSaetzen("Fehlerzähler am Adapter: Rx 5 (3 Fehlermeldungen)."));
    }
}

/*
 * Drives the code behind the window's recordings, log, info and settings pages against a sample
 * trace file written into a temporary folder of its own. The constructor creates that folder with
 * one day subfolder, each test writes the trace there through LegeMitschnittAn, and Dispose
 * removes the whole tree. Packe runs the same order the window uses: analyse, write the report,
 * then build the package. Rahmen reads a trace back into one payload per identifier, so redacted
 * bytes can be compared. Two tests run a real Application.Run loop on a Fenster and search its
 * control tree through Alle and Finde.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Was die Seiten Mitschnitte, Protokoll, Info und Einstellungen auslösen, durch den Code, den das
/// Fenster dafür ruft; Dateien in einem eigenen Ordner im Temp-Verzeichnis.
/// </summary>
[Collection("Oberflaeche")]
public class FensterJobTests : IDisposable
{
    /// <summary>
    /// Root folder for this test instance. A fresh GUID makes it unique, so runs do not share
    /// files, and every path in the tests is built below it.
    /// </summary>
    private readonly string wurzel;

    // Adressanspruch (Seriennummer), Radgeschwindigkeit, Prozessdaten, GNSS 129029, TP.DT.
    private const string Trc =
        ";$FILEVERSION=1.1\r\n" +
        ";$STARTTIME=46369.3854166667\r\n" +
        ";---+--   ----+----  --+--  ----+---  +  -+ -- -- -- -- -- -- --\r\n" +
        "     1)          0.000  Rx     18EEFF81  8  7A 5B 61 15 00 88 08 A0\r\n" +
        "     2)         15.000  Rx     0CFE4880  8  AE 08 DE 00 00 00 FF 05\r\n" +
        "     3)         40.000  Rx     0CCBF781  8  13 00 02 00 98 3A 00 00\r\n" +
        "     4)         65.000  Rx     0DF8051C  8  00 2B 00 00 00 E8 03 00\r\n" +
        "     5)        205.000  Rx     1CEBF781  8  01 41 42 43 44 45 46 47\r\n";

    public FensterJobTests()
    {
        // Guid format "N" gives 32 hex digits without hyphens.
        wurzel = Path.Combine(Path.GetTempPath(), "misaZa-fensterjob-" + Guid.NewGuid().ToString("N"));
        // The day subfolder is created here because LegeMitschnittAn writes into it without
        // creating it, and the package and leftover tests expect their files in it.
        Directory.CreateDirectory(Path.Combine(wurzel, "2026-12-13"));
    }

    public void Dispose()
    {
        // Only IOException is swallowed, so a folder that is still in use is left behind instead
        // of failing the test; other exceptions still propagate.
        try { Directory.Delete(wurzel, true); } catch (IOException) { }
    }

    private string LegeMitschnittAn()
    {
        // The same fixed name is used every time, so calling this twice in one test overwrites the
        // file.
        string trc = Path.Combine(wurzel, "2026-12-13", "2026-12-13_09-15-00.trc");
        File.WriteAllText(trc, Trc);
        return trc;
    }

    // Wie StarteMitVorpruefung: erst prüfen und den Bericht schreiben, dann das Paket.
    private static PaketErgebnis Packe(string trc, bool schwaerzen)
    {
        // The analysis must succeed before anything else runs; if it fails, its Fehler text
        // becomes the assert message.
        AuswertungErgebnis a = MitschnittArbeit.Auswerte(trc);
        Assert.True(a.Erfolg, a.Fehler);
        // The report is written next to the trace with the .bericht.md suffix and its path is
        // stored in a.BerichtPfad. ErstellePaket then gets the same result object, and the first
        // test expects the report inside the package folder.
        a.BerichtFehler = MitschnittArbeit.SchreibeBericht(trc, ".bericht.md", a.Bericht, "", out a.BerichtPfad);
        // Version and timestamp are fixed values, so the package content does not depend on the
        // clock.
        return MitschnittArbeit.ErstellePaket(trc, a, "1.3.0", new DateTime(2026, 12, 14, 10, 0, 0), schwaerzen);
    }

    private static Dictionary<uint, byte[]> Rahmen(string trc)
    {
        // A later frame with the same identifier overwrites an earlier one, so the last payload
        // per identifier wins; in the sample each identifier occurs once.
        Dictionary<uint, byte[]> d = new Dictionary<uint, byte[]>();
        // Only records of kind Rahmen are kept; any other record kind the reader yields is
        // skipped.
        foreach (Rekord r in TrcLeser.Lese(trc, new LeseStatistik()))
            if (r.Art == RekordArt.Rahmen) d[r.Kennung] = r.Daten;
        return d;
    }

    [Fact]
    public void PaketUnveraendertHatKopieBerichtUndPruefsummen()
    {
        string trc = LegeMitschnittAn();
        PaketErgebnis p = Packe(trc, false);

        Assert.True(p.Erfolg, p.Fehler);
        // The package folder sits next to the trace and is named after the trace's stem plus
        // _Weitergabe.
        Assert.Equal(Path.Combine(wurzel, "2026-12-13", "2026-12-13_09-15-00_Weitergabe"), p.Ordner);
        string[] namen = Array.ConvertAll(Directory.GetFiles(p.Ordner), Path.GetFileName);
        // Names are sorted ordinally because Directory.GetFiles guarantees no order.
        Array.Sort(namen, StringComparer.Ordinal);
        Assert.Equal(new[] { "2026-12-13_09-15-00.bericht.md", "2026-12-13_09-15-00.trc", "LIESMICH.txt" }, namen);
        byte[] kopie = File.ReadAllBytes(Path.Combine(p.Ordner, "2026-12-13_09-15-00.trc"));
        // Without redaction the copy must match the source byte for byte.
        Assert.Equal(File.ReadAllBytes(trc), kopie);
        string liesmich = File.ReadAllText(Path.Combine(p.Ordner, Paket.LiesmichName));
        // The hash is recomputed from the copy in the package, and the readme must contain it in
        // the hex form that Paket.Hex produces.
        using (var sha = System.Security.Cryptography.SHA256.Create())
            Assert.Contains("SHA-256: " + Paket.Hex(sha.ComputeHash(kopie)), liesmich);
        Assert.Contains("Die Rohdaten stehen vollständig in der .trc-Datei.", liesmich);
    }

    [Fact]
    public void PaketGeschwaerztUeberschreibtPositionSeriennummerUndTransport()
    {
        string trc = LegeMitschnittAn();
        PaketErgebnis p = Packe(trc, true);

        Assert.True(p.Erfolg, p.Fehler);
        // With redaction the unchanged trace must not be in the folder; only the copy with the
        // -geschwaerzt suffix is there.
        Assert.False(File.Exists(Path.Combine(p.Ordner, "2026-12-13_09-15-00.trc")));
        Dictionary<uint, byte[]> d = Rahmen(Path.Combine(p.Ordner, "2026-12-13_09-15-00-geschwaerzt.trc"));
        // GNSS-Position ganz 0xFF, TP.DT ab Byte 1, Identity Number (21 Bit) auf null.
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }, d[0x0DF8051C]);
        Assert.Equal(new byte[] { 0x01, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }, d[0x1CEBF781]);
        Assert.Equal(new byte[] { 0x00, 0x00, 0x60, 0x15, 0x00, 0x88, 0x08, 0xA0 }, d[0x18EEFF81]);
        // Radgeschwindigkeit und Prozessdaten bleiben.
        Assert.Equal(new byte[] { 0x13, 0x00, 0x02, 0x00, 0x98, 0x3A, 0x00, 0x00 }, d[0x0CCBF781]);
        Assert.Equal(new byte[] { 0xAE, 0x08, 0xDE, 0x00, 0x00, 0x00, 0xFF, 0x05 }, d[0x0CFE4880]);
        // The count of redacted frames is three: the position, transport and address claim frames
        // checked above.
        Assert.Equal(3, p.Schwaerzung.Geschwaerzt);
        Assert.Contains("Position: 1", File.ReadAllText(Path.Combine(p.Ordner, Paket.LiesmichName)));
    }

    [Fact]
    public void ResteSindVorDerStartlisteAufgeraeumt()
    {
        string tag = Path.Combine(wurzel, "2026-12-13");
        LegeMitschnittAn();
        // Leftovers have the name pattern ".tmp-" plus eight lowercase hex characters. One sits at
        // the root and one in the day folder, and a leftover package folder is added below; all
        // three must be gone once the window has started.
        string[] reste = {
            Path.Combine(wurzel, "alt.trc.tmp-0a1b2c3d"),
            Path.Combine(tag, "2026-12-13_09-15-00.bericht.pdf.tmp-deadbeef"),
        };
        foreach (string r in reste) File.WriteAllText(r, "x");
        string restOrdner = Path.Combine(tag, "2026-12-13_09-15-00_Weitergabe.tmp-12ab34cd");
        Directory.CreateDirectory(restOrdner);
        // Großbuchstaben schreibt Guid "N" nie: das ist kein Rest.
        string bleibt = Path.Combine(wurzel, "eigen.trc.tmp-ABCDEF12");
        File.WriteAllText(bleibt, "x");

        List<string> namen = null;
        // Erzwinge points the storage location at the temporary root; the finally block resets it
        // with null so the override does not leak into other tests.
        Speicherort.Erzwinge(new SpeicherEntscheid { Pfad = wurzel, Grund = "" });
        try
        {
            // Die Startseite füllt ihre Liste beim Bau des Fensters; sie darf keinen Rest zeigen.
            Fenster f = new Fenster();
            // The list is read in Shown, once the window is built and the message loop runs. The
            // close is queued with BeginInvoke so that it happens after the handler returns.
            f.Shown += (s, e) =>
            {
                // eintraege is a private field read through reflection; renaming it breaks this
                // test at run time, not at compile time.
                var eintraege = (List<MitschnittZeile>)typeof(LetzteListe)
                    .GetField("eintraege", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Finde<LetzteListe>(f));
                namen = eintraege.ConvertAll(z => z.Name);
                f.BeginInvoke(new Action(f.Close));
            };
            // Application.Run blocks until the window closes, so namen is already set when the
            // asserts below run.
            Application.Run(f);
        }
        finally { Speicherort.Erzwinge(null); }

        foreach (string r in reste) Assert.False(File.Exists(r), r);
        Assert.False(Directory.Exists(restOrdner));
        Assert.True(File.Exists(bleibt));
        // On a List<string>, DoesNotContain compares whole entries. The leftover must not appear
        // as an entry, and the real trace is listed by its stem without extension.
        Assert.DoesNotContain("alt.trc", namen);
        Assert.Contains("2026-12-13_09-15-00", namen);
    }

    [Fact]
    public void EinstellungenSpeichernLadenUndVorgaben()
    {
        // The settings file is placed under the temporary root, so the real user settings are not
        // touched.
        string pfad = Path.Combine(wurzel, "AlroTro", "misaZa", Einstellungen.DateiName);
        EinstellungenWerte w = new EinstellungenWerte { Ordner = wurzel, WarnMb = 300 };
        w.Vorschlaege = new List<string> { "Spritze ein", "Vorgewende" };
        // A null return from Speichere, and a null hinweis from Lade, are the success signals
        // checked here.
        Assert.Null(Einstellungen.Speichere(pfad, w));
        string hinweis;
        EinstellungenWerte gelesen = Einstellungen.Lade(pfad, out hinweis);
        Assert.Null(hinweis);
        Assert.Equal(wurzel, gelesen.Ordner);
        Assert.Equal(300, gelesen.WarnMb);
        Assert.Equal(w.Vorschlaege, gelesen.Vorschlaege);
        // Saving must not leave a file with the .neu suffix next to the settings file.
        Assert.False(File.Exists(pfad + ".neu"));

        // „Vorgaben einsetzen“ und Speichern: leerer Ordner, 200 MB, die drei Vorgaben.
        Assert.Null(Einstellungen.Speichere(pfad, new EinstellungenWerte { Ordner = "" }));
        gelesen = Einstellungen.Lade(pfad, out hinweis);
        Assert.Equal("", gelesen.Ordner);
        // WarnMb and Vorschlaege were not set, so they come back as VorgabeWarnMb and the
        // VorgabeVorschlaege list; the lists are compared element by element.
        Assert.Equal(Einstellungen.VorgabeWarnMb, gelesen.WarnMb);
        Assert.Equal(Einstellungen.VorgabeVorschlaege(), gelesen.Vorschlaege);
    }

    [Fact]
    public void OrdnerUnterEinerDateiWirdAbgelehnt()
    {
        // Als root hilft kein Schreibschutz; unter einer Datei lässt sich kein Ordner anlegen.
        string datei = Path.Combine(wurzel, "datei.txt");
        File.WriteAllText(datei, "x");
        string ordner = Path.Combine(datei, "mitschnitte");
        // The part in parentheses is the system's error text and varies, so only the start and end
        // of the message are compared.
        string text = Einstellungen.PruefeOrdner(ordner);
        Assert.StartsWith("In den Ordner „" + ordner + "“ lässt sich nicht schreiben (", text);
        Assert.EndsWith("). Bitte einen anderen Ordner wählen.", text);
    }

    [Fact]
    public void SelbsttestBerichtNenntJedePruefung()
    {
        // The adapter error text is passed in and comes back as a WARNUNG line, not an error.
        List<PruefErgebnis> e = Selbsttest.Laufe(wurzel, "1.3.0", 100, false, "Adapter nicht gefunden");
        string bericht = Selbsttest.Bericht(e, "14.12.2026 10:21");

        // One warning is enough for the overall verdict "mit Warnungen"; every line ends in CRLF.
        Assert.StartsWith("# misaZa: Selbsttest\r\n\r\n- Zeit: 14.12.2026 10:21\r\n- Gesamt: mit Warnungen\r\n", bericht);
        Assert.Contains("- [OK] Speicherordner: Der Ordner " + wurzel + " ist vorhanden und beschreibbar.\r\n", bericht);
        Assert.Contains("- [OK] Programmversion: misaZa 1.3.0\r\n", bericht);
        Assert.Contains("- [WARNUNG] Adapter: Kein Adapter gefunden (Adapter nicht gefunden).", bericht);
        // Die Schreibprobe hinterlässt nichts.
        Assert.Single(Directory.GetFileSystemEntries(wurzel));
    }

    [Fact]
    public void LizenztexteEnthaltenAlleFuenfTexte()
    {
        // The result is a list of lines; the heading must come first, and the program's own
        // license heading must come later (index greater than zero).
        List<string> z = Lizenztexte.Zusammenstellen();
        Assert.True(z.IndexOf("GNU General Public License, Version 3 (misaZa)") > 0);
        Assert.Contains(z, s => s.Trim() == "GNU GENERAL PUBLIC LICENSE");
        Assert.Contains(z, s => s.StartsWith("This Font Software is licensed under the SIL Open Font License"));
        Assert.Contains("Copyright (c) 2022-2024 The Open-Agriculture Developers", z);
        Assert.Contains(z, s => s.Trim() == "Apache License");
        Assert.Equal("Lizenzen der Bestandteile von misaZa", z[0]);
        // No entry may report a text as not included, so every bundled license text must have been
        // found.
        Assert.DoesNotContain(z, s => s.Contains("ist in diesem Programm nicht enthalten"));
    }

    [Fact]
    public void ProtokollAllesKopierenLegtDieZeilenAb()
    {
        TextAnsicht t = new TextAnsicht();
        var gemeldet = new List<TextAnsicht.KopierErgebnis>();
        // Kopiert reports each outcome, so the collected events must match both return values in
        // order.
        t.Kopiert += gemeldet.Add;
        t.SetzeLeer("Noch keine Einträge.");
        // After SetzeLeer the placeholder text is not copied, and the result is Leer.
        Assert.Equal(TextAnsicht.KopierErgebnis.Leer, t.KopiereAlles());
        t.Setze(new List<string> { "10:18:47.687  Schrift: Ersatzschrift", "10:20:37.151  nicht eingelesen" });
        Assert.Equal(TextAnsicht.KopierErgebnis.Kopiert, t.KopiereAlles());
        // The lines are joined with CRLF, with no line break after the last one.
        Assert.Equal("10:18:47.687  Schrift: Ersatzschrift\r\n10:20:37.151  nicht eingelesen", Clipboard.GetText());
        Assert.Equal(new[] { TextAnsicht.KopierErgebnis.Leer, TextAnsicht.KopierErgebnis.Kopiert }, gemeldet.ToArray());
    }

    [Fact]
    public void StartmenueOhneWindowsShellMeldetAufDerEinstellungsseite()
    {
        string meldung = null;
        Exception fehler = null;
        Fenster f = new Fenster();
        // This is the Windows Forms timer, so Tick runs on the UI thread, 300 ms after Start in
        // Shown.
        Timer t = new Timer { Interval = 300 };
        t.Tick += (s, e) =>
        {
            t.Stop();
            try
            {
                foreach (NavEintrag n in Alle<NavEintrag>(f)) if (n.Ziel == Seite.Einstellungen) n.OnClickErzwingen();
                KnopfFlach knopf = null;
                // The button must also be visible, so only the one on the active settings page
                // counts. If none matches, knopf stays null and PerformClick throws; the exception
                // is caught into fehler.
                foreach (KnopfFlach k in Alle<KnopfFlach>(f)) if (k.Text == "Ins Startmenü legen" && k.Visible) knopf = k;
                knopf.PerformClick();
                foreach (HinweisZeile h in Alle<HinweisZeile>(f)) if (h.Visible && h.Meldung.Contains("Verknüpfung")) meldung = h.Meldung;
            }
            catch (Exception x) { fehler = x; }
            // Closing inside the tick ends Application.Run; any failure is kept in fehler and
            // asserted only after the loop has ended.
            f.Close();
        };
        f.Shown += (s, e) => t.Start();
        Application.Run(f);
        Assert.Null(fehler);
        // Meldetext.Zwei builds the two-part message; StartsWith leaves room for any text that
        // follows it.
        Assert.StartsWith(Meldetext.Zwei("Verknüpfung nicht angelegt.", "Programm in einen Ordner mit Schreibrecht legen. "), meldung);
    }

    /// <summary>
    /// Alle searches depth-first and checks a control before its children, so this returns the
    /// first match in that order, or null.
    /// </summary>
    private static T Finde<T>(Control c) where T : Control
    {
        List<T> a = Alle<T>(c);
        return a.Count > 0 ? a[0] : null;
    }

    private static List<T> Alle<T>(Control c) where T : Control
    {
        List<T> a = new List<T>();
        if (c is T) a.Add((T)c);
        // Recursion through Controls finds nested controls at any depth.
        foreach (Control k in c.Controls) a.AddRange(Alle<T>(k));
        return a;
    }
}

/*
 * Finds CAN adapters that are not the program's own and turns each into a FremdGeraet that opens
 * either as a working IBusquelle or as a GesperrteQuelle that only reports why it cannot be used.
 * Fremdadapter.Suche drives a scan: setupapi lists for gs_usb and COM-port devices, then the PEAK
 * and Kvaser vendor libraries, keeping the last error, the library hints and a skip counter in
 * static fields. For gs_usb, GsUsbQuelle opens the device in listen-only mode with timing from
 * GsUsbBittiming, and GsUsbRahmenLeser turns bulk buffers into Rekord entries, throwing if the
 * device reports a transmit echo. FremdFehlertexte maps these failures to Fehlerbild values.
 * Geraeteliste separately builds sorted display rows from an ISOBUS snapshot.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Collections.Generic;

//Adapter von PEAK und Kvaser über die Treiberbibliotheken der Hersteller
//finden und als Quelle öffnen.
public static class FremdBibliotheken
{
    /// <summary>
    /// Public because these texts reach LetzteHinweise. They are the only texts ever added to the
    /// hint list, so Suche reads a count of exactly two as "both libraries missing".
    /// </summary>
    public const string HinweisPeakFehlt = "PEAK-Treiberpaket nicht installiert (PCANBasic.dll nicht gefunden)";
    public const string HinweisKvaserFehlt = "Kvaser-Treiberpaket nicht installiert (canlib32.dll nicht gefunden)";
    /// <summary>
    /// The Grund texts become the reason of a single unusable placeholder entry from Unbrauchbar,
    /// shown instead of a channel list.
    /// </summary>
    private const string GrundPeakBitbreite = "Bitbreite passt nicht: PCANBasic.dll ist nicht für diese misaZa-Version (32/64 Bit) gebaut.";
    private const string GrundKvaserBitbreite = "Bitbreite passt nicht: canlib32.dll ist nicht für diese misaZa-Version (32/64 Bit) gebaut.";
    private const string GrundPeakFunktion = "Die PEAK-Bibliothek ist zu alt oder unvollständig (eine benötigte Funktion fehlt).";
    private const string GrundKvaserFunktion = "Die Kvaser-Bibliothek ist zu alt oder unvollständig (eine benötigte Funktion fehlt).";
    private const string GrundBelegt = "Der Kanal ist belegt (läuft ein anderes Programm am Adapter?).";

    //Die acht PCAN-USB-Kanäle abfragen. Freie Kanäle sind nutzbar, belegte
    //werden mit Grund angezeigt. Als Pfad dient die Kanalnummer.
    public static List<FremdGeraet> SuchePeak(IPcanBibliothek bib, List<string> hinweise)
    {
        List<FremdGeraet> geraete = new List<FremdGeraet>();
        try
        {
            for (ushort kanal = PcanKonstanten.ErsterKanal; kanal <= PcanKonstanten.LetzterKanal; kanal++)
            {
                uint zustand;
                uint rc = bib.LeseKanalZustand(kanal, out zustand);
                // A channel whose status query does not return Ok is left out entirely, with no
                // entry and no hint.
                if (rc != PcanKonstanten.Ok) continue;
                // Only the free and occupied states produce an entry; any other status value hides
                // the channel.
                if (zustand != PcanKonstanten.KanalFrei && zustand != PcanKonstanten.KanalBelegt) continue;
                bool frei = zustand == PcanKonstanten.KanalFrei;
                // The display number is 1-based: the channel ErsterKanal + 2 is shown as "Kanal
                // 3". The raw channel number goes into Pfad, where ErzeugeQuelle parses it back.
                int index = kanal - PcanKonstanten.ErsterKanal + 1;
                geraete.Add(new FremdGeraet(FremdArt.Peak, "PEAK PCAN-USB, Kanal " + index, "",
                    kanal.ToString(), frei, frei ? "" : GrundBelegt));
            }
        }
        catch (DllNotFoundException)
        {
            // A missing library yields a hint and no entries. Channels collected before the
            // exception are discarded.
            hinweise.Add(HinweisPeakFehlt);
            return new List<FremdGeraet>();
        }
        catch (BadImageFormatException)
        {
            // A bitness mismatch gives one unusable entry rather than a hint, so the adapter still
            // appears with its reason.
            return Unbrauchbar(FremdArt.Peak, "PEAK PCAN-USB", GrundPeakBitbreite);
        }
        catch (EntryPointNotFoundException)
        {
            return Unbrauchbar(FremdArt.Peak, "PEAK PCAN-USB", GrundPeakFunktion);
        }
        return geraete;
    }

    //Kvaser: Kanäle mit den Fähigkeitsbits 0x00030000 (virtuelle bzw.
    //simulierte Kanäle) werden ausgelassen.
    public static List<FremdGeraet> SucheKvaser(IKvaserBibliothek bib, List<string> hinweise)
    {
        List<FremdGeraet> geraete = new List<FremdGeraet>();
        try
        {
            // Initialisiere must run before Anzahl and the per-channel queries.
            bib.Initialisiere();
            int anzahl;
            // If the channel count cannot be read, the result is an empty list with no hint.
            if (bib.Anzahl(out anzahl) != KvaserKonstanten.Ok) return geraete;
            for (int kanal = 0; kanal < anzahl; kanal++)
            {
                uint faehigkeiten;
                if (bib.LeseFaehigkeiten(kanal, out faehigkeiten) != KvaserKonstanten.Ok) continue;
                if ((faehigkeiten & (KvaserKonstanten.FaehigVirtuell | KvaserKonstanten.FaehigSimuliert)) != 0) continue;
                string name;
                // An empty or unreadable device name falls back to a generic label, so every
                // listed channel still has a display name.
                if (bib.LeseGeraetename(kanal, out name) != KvaserKonstanten.Ok || name.Length == 0) name = "Kvaser-Adapter";
                // Every Kvaser channel that passes the filter is listed as usable; unlike PEAK,
                // occupancy is not checked here.
                geraete.Add(new FremdGeraet(FremdArt.Kvaser, name + " (Kanal " + kanal + ")", "", kanal.ToString(), true, ""));
            }
        }
        catch (DllNotFoundException)
        {
            hinweise.Add(HinweisKvaserFehlt);
            return new List<FremdGeraet>();
        }
        catch (BadImageFormatException)
        {
            return Unbrauchbar(FremdArt.Kvaser, "Kvaser-Adapter", GrundKvaserBitbreite);
        }
        catch (EntryPointNotFoundException)
        {
            return Unbrauchbar(FremdArt.Kvaser, "Kvaser-Adapter", GrundKvaserFunktion);
        }
        return geraete;
    }

    private static List<FremdGeraet> Unbrauchbar(FremdArt art, string name, string grund)
    {
        // The empty Pfad makes int.TryParse fail in ErzeugeQuelle, so this placeholder can only
        // become a GesperrteQuelle.
        return new List<FremdGeraet> { new FremdGeraet(art, name, "", "", false, grund) };
    }

    //Geöffnet wird nur ein nutzbares Gerät mit Kanalnummer im Pfad; sonst
    //kommt eine gesperrte Quelle, die nichts liest.
    public static IBusquelle ErzeugeQuelle(FremdGeraet g)
    {
        int nummer;
        // A PEAK or Kvaser device opens only if it is usable and Pfad parses as an integer. For
        // example, Pfad "3" with Nutzbar true gives a live source on channel 3, while an empty
        // Pfad gives a locked one.
        if (!g.Nutzbar || !int.TryParse(g.Pfad, out nummer)) return new GesperrteQuelle(g.Anzeigename, g.Grund);
        if (g.Art == FremdArt.Peak) return new PcanQuelle(new PcanWindows(), g.Anzeigename, (ushort)nummer);
        // Every Art other than Peak ends up here. FremdGeraet.ErzeugeQuelle only forwards Peak and
        // Kvaser.
        return new KvaserQuelle(new KvaserWindows(), g.Anzeigename, nummer);
    }
}

//Fehlerbilder für Fremdadapter; alles andere geht an die allgemeine
//Einordnung.
public static class FremdFehlertexte
{
    public static Fehlerbild Klassifiziere(Exception e)
    {
        // The two adapter exceptions carry their own short text and instructions and are checked
        // first. Library loading failures follow, and anything else goes to the general
        // Fehlertexte.Klassifiziere.
        var nurHoeren = e as NurHoerenException;
        if (nurHoeren != null) return Bild(nurHoeren.Kurz, nurHoeren.Anleitung);
        var antwort = e as AdapterHatGesendetException;
        if (antwort != null) return Bild(antwort.Kurz, antwort.Anleitung);
        if (e is DllNotFoundException)
            return Bild("Treiber fehlt", Meldetext.Zwei("Treiberpaket des Herstellers installieren.",
                "Die Bibliothek des Adapters (PCANBasic.dll bzw. canlib32.dll) wurde nicht gefunden."));
        if (e is BadImageFormatException)
            return Bild("Treiber passt nicht", Meldetext.Zwei("Treiberpaket mit passender Bitbreite installieren.",
                "Die Bibliothek des Adapters ist nicht für diese misaZa-Version (32/64 Bit) gebaut."));
        if (e is EntryPointNotFoundException)
            return Bild("Treiber zu alt", Meldetext.Zwei("Treiberpaket des Herstellers aktualisieren.",
                "In der Bibliothek des Adapters fehlt eine benötigte Funktion."));
        return Fehlertexte.Klassifiziere(e);
    }

    private static Fehlerbild Bild(string kurz, string anleitung)
    {
        // Every picture built here has the target state BedienZustand.Fehler.
        return new Fehlerbild { Ziel = BedienZustand.Fehler, Kurz = kurz, Anleitung = anleitung };
    }
}

/// <summary>
/// Immutable description of one found adapter. Pfad means something different per Art: a WinUSB
/// interface path for gs_usb, a COM name for port devices, a channel number for library devices, or
/// empty for placeholders. VidPid is empty for library-found devices.
/// </summary>
public sealed class FremdGeraet
{
    public readonly FremdArt Art;
    public readonly string Anzeigename;
    public readonly string VidPid;
    public readonly string Pfad;
    public readonly bool Nutzbar;
    public readonly string Grund;

    public FremdGeraet(FremdArt art, string anzeigename, string vidPid, string pfad, bool nutzbar, string grund)
    {
        Art = art;
        Anzeigename = anzeigename;
        VidPid = vidPid;
        Pfad = pfad;
        Nutzbar = nutzbar;
        // A null reason becomes an empty string. The gs_usb table entries have no Grund, so this
        // case occurs.
        Grund = grund ?? "";
    }

    public IBusquelle ErzeugeQuelle()
    {
        // A gs_usb device opens through WinUSB only when usable. An unusable gs_usb device, and
        // any other Art such as the slcan entry, falls through to a locked source.
        if (Nutzbar && Art == FremdArt.GsUsb) return new GsUsbQuelle(new GsUsbWinUsb(Pfad), Anzeigename);
        if (Art == FremdArt.Peak || Art == FremdArt.Kvaser) return FremdBibliotheken.ErzeugeQuelle(this);
        return new GesperrteQuelle(Anzeigename, Grund);
    }
}

//Quelle für ein erkanntes, aber nicht nutzbares Gerät: Oeffne scheitert mit
//dem Grund als NurHoerenException, gelesen wird nichts.
public sealed class GesperrteQuelle : IBusquelle
{
    private readonly string name;
    private readonly string grund;

    public GesperrteQuelle(string name, string grund)
    {
        this.name = name;
        this.grund = grund;
    }

    public string Bezeichnung { get { return name; } }
    /// <summary>
    /// There is no firmware to report, so the display name is returned here as well.
    /// </summary>
    public string Firmware { get { return name; } }
    public string SchliessFehler { get { return null; } }

    /// <summary>
    /// Opening always throws, so callers that stop on a failed Oeffne never read. Lies returns 0
    /// anyway.
    /// </summary>
    public void Oeffne()
    {
        throw new NurHoerenException(name + ": " + grund, "Adapter nicht nutzbar",
            Meldetext.Zwei("Diesen Adapter nicht benutzen.", grund));
    }

    public int Lies(List<Rekord> ziel)
    {
        return 0;
    }

    public void Schliesse()
    {
    }
}

//Fremdadapter über setupapi erkennen: gs_usb-Geräte über ihre WinUSB-
//Schnittstellenklasse, die übrigen über die COM-Ports; dazu die Kanäle aus
//den Bibliotheken von PEAK und Kvaser.
public static class Fremdadapter
{
    /// <summary>
    /// Device class passed to SetupApi.Geraete for every non-gs_usb entry in Typen.
    /// </summary>
    private static readonly Guid KlassePorts = new Guid("4d36e978-e325-11ce-bfc1-08002be10318");

    /// <summary>
    /// One row of the recognition table. Vid and Pid are lowercase hex, matched against lowercased
    /// device strings. Klasse is only used for gs_usb rows.
    /// </summary>
    private sealed class Typ
    {
        public FremdArt Art;
        public string Name;
        public string Vid;
        public string Pid;
        public Guid Klasse;
        public bool Nutzbar;
        public string Grund;
    }

    //Bekannte Adapter mit ihrer USB-Kennung; gs_usb-Geräte mit der GUID ihrer
    //WinUSB-Schnittstellenklasse.
    private static readonly Typ[] Typen = new Typ[]
    {
        new Typ { Art = FremdArt.GsUsb, Name = "candleLight / budgetcan (gs_usb)", Vid = "1d50", Pid = "606f",
            Klasse = new Guid("c15b4308-04d3-11e6-b3ea-6057189e6443"), Nutzbar = true },
        new Typ { Art = FremdArt.GsUsb, Name = "CANnectivity (gs_usb)", Vid = "1209", Pid = "ca01",
            Klasse = new Guid("b24d8379-235f-4853-95e7-7772516fa2d5"), Nutzbar = true },
        new Typ { Art = FremdArt.CanableSlcanFirmware, Name = "CANable (slcan-Firmware)", Vid = "ad50", Pid = "60c4",
            Nutzbar = false, Grund = "Die slcan-Firmware kann nicht sicher nur mithören; mit candleLight-Firmware wird derselbe Adapter unterstützt." },
    };

    /// <summary>
    /// Static scan state shared across calls to Suche. It holds whether the last library probe
    /// found both libraries missing, and how many scans have skipped the probe since then.
    /// </summary>
    private static bool beideBibliothekenFehlten = false;

    private static int ausgelassen = 0;

    //Fehlten zuletzt beide Bibliotheken, wird nur bei jedem so vielten
    //Suchlauf erneut nachgesehen.
    private const int BibliothekWiederholung = 10;

    //Beim nächsten Suchlauf die Bibliotheken wieder abfragen.
    public static void BibliothekenNeuSuchen()
    {
        // Resetting both values makes the next BibliothekenPruefen return true.
        beideBibliothekenFehlten = false;
        ausgelassen = 0;
    }

    //Liefert true, wenn in diesem Suchlauf die Bibliotheken abgefragt werden.
    public static bool BibliothekenPruefen(bool zuletztBeideFehlten, ref int zaehler)
    {
        // Once both libraries were missing, the probe runs every tenth scan. Counters 0 through 8
        // each return false and increment, giving nine skipped scans; at counter 9, 9 + 1 >= 10
        // returns true and resets to 0. If the last probe did not find both missing, every scan
        // probes.
        if (!zuletztBeideFehlten || zaehler + 1 >= BibliothekWiederholung)
        {
            zaehler = 0;
            return true;
        }
        zaehler = zaehler + 1;
        return false;
    }

    //Fehler des letzten Suchlaufs und Hinweise zu fehlenden Treiberbibliotheken.
    private static volatile string letzterSuchfehler = null;
    /// <summary>
    /// The volatile fields are replaced as a whole at the end of each scan, so readers on other
    /// threads see the latest reference.
    /// </summary>
    public static string LetzterSuchfehler { get { return letzterSuchfehler; } }

    /// <summary>
    /// Starts as an empty array so the Length check in Suche works before any library probe.
    /// </summary>
    private static volatile string[] letzteHinweise = new string[0];
    public static string[] LetzteHinweise { get { return letzteHinweise; } }

    //Jeder Adaptertyp wird einzeln abgefragt, damit ein Fehler nicht die
    //Erkennung der übrigen verhindert; die Fehler werden gesammelt.
    public static List<FremdGeraet> Suche()
    {
        List<FremdGeraet> geraete = new List<FremdGeraet>();
        List<string> fehler = new List<string>();
        foreach (Typ typ in Typen)
        {
            try
            {
                // gs_usb rows query their own interface class. Every other row queries the ports
                // class again, once per row.
                if (typ.Art == FremdArt.GsUsb) geraete.AddRange(ErkenneGsUsb(typ, SetupApi.Schnittstellenpfade(typ.Klasse)));
                else geraete.AddRange(ErkennePorts(typ, SetupApi.Geraete(KlassePorts)));
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // Without setupapi (not Windows) there is nothing of this type to find.
            }
            catch (Exception ex)
            {
                // Any other failure is recorded with the row name and exception type, and the loop
                // continues with the next row.
                fehler.Add(typ.Name + ": " + ex.GetType().Name + ": " + ex.Message);
            }
        }
        if (BibliothekenPruefen(beideBibliothekenFehlten, ref ausgelassen))
        {
            SucheBibliotheken(new PcanWindows(), new KvaserWindows(), geraete, fehler);
            // This reads the hints just written by SucheBibliotheken. Only two DllNotFound hints
            // count as both missing; with one library missing, the probe still runs on every scan.
            beideBibliothekenFehlten = letzteHinweise.Length == 2;
        }
        string meldung = fehler.Count == 0 ? null : string.Join("; ", fehler.ToArray());
        // The error text is overwritten on every scan, and is null when nothing failed, including
        // the library probe.
        letzterSuchfehler = meldung;
        return geraete;
    }

    /// <summary>
    /// Each library is probed in its own try, so a failure in the PEAK part does not stop the
    /// Kvaser probe. Hints go into a fresh list shared by both.
    /// </summary>
    public static void SucheBibliotheken(IPcanBibliothek peak, IKvaserBibliothek kvaser, List<FremdGeraet> aus, List<string> fehler)
    {
        List<string> hinweise = new List<string>();
        try
        {
            aus.AddRange(FremdBibliotheken.SuchePeak(peak, hinweise));
        }
        catch (Exception ex)
        {
            fehler.Add("PEAK: " + ex.GetType().Name + ": " + ex.Message);
        }
        try
        {
            aus.AddRange(FremdBibliotheken.SucheKvaser(kvaser, hinweise));
        }
        catch (Exception ex)
        {
            fehler.Add("Kvaser: " + ex.GetType().Name + ": " + ex.Message);
        }
        // The hints are replaced even when empty, which clears hints from an earlier probe.
        letzteHinweise = hinweise.ToArray();
    }

    private static List<FremdGeraet> ErkenneGsUsb(Typ t, List<string> pfade)
    {
        // Builds the match string, for example "vid_1d50&pid_606f" for the first table row. Paths
        // are lowercased before the substring test.
        string teil = "vid_" + t.Vid + "&pid_" + t.Pid;
        List<FremdGeraet> geraete = new List<FremdGeraet>();
        foreach (string pfad in pfade)
        {
            if (pfad.ToLowerInvariant().Contains(teil))
                geraete.Add(Neu(t, pfad));
        }
        return geraete;
    }

    private static List<FremdGeraet> ErkennePorts(Typ t, List<string[]> geraete)
    {
        string teil = "vid_" + t.Vid + "&pid_" + t.Pid;
        List<FremdGeraet> erkannt = new List<FremdGeraet>();
        foreach (string[] zeile in geraete)
        {
            // zeile[1] is the display name that must end in a COM name, and zeile[0] is the string
            // matched against the VID and PID. Devices without a COM name are skipped. The COM
            // name becomes Pfad.
            string com = ComName(zeile[1]);
            if (com == null) continue;
            if (zeile[0].ToLowerInvariant().Contains(teil))
                erkannt.Add(Neu(t, com));
        }
        return erkannt;
    }

    private static FremdGeraet Neu(Typ t, string pfad)
    {
        return new FremdGeraet(t.Art, t.Name, t.Vid + ":" + t.Pid, pfad, t.Nutzbar, t.Grund);
    }

    private static string ComName(string anzeige)
    {
        // Takes the last "(COM" and the last ")". For example, "USB Serial Device (COM12)" yields
        // "COM12". "(COM)" fails because ")" must be at least five characters after "(", and
        // "(COMx)" fails the digit check that starts after "COM".
        int anfang = anzeige.LastIndexOf("(COM", StringComparison.Ordinal);
        int ende = anzeige.LastIndexOf(')');
        if (anfang < 0 || ende < anfang + 5) return null;
        string name = anzeige.Substring(anfang + 1, ende - anfang - 1);
        for (int i = 3; i < name.Length; i++)
            if (name[i] < '0' || name[i] > '9') return null;
        return name;
    }

    /// <summary>
    /// Same matching as Suche, but on lists supplied by the caller. It collects no errors and does
    /// not probe the libraries.
    /// </summary>
    public static List<FremdGeraet> ErkenneAusListen(List<string> gsUsbPfade, List<string[]> portGeraete)
    {
        List<FremdGeraet> ergebnis = new List<FremdGeraet>();
        foreach (Typ t in Typen)
            ergebnis.AddRange(t.Art == FremdArt.GsUsb ? ErkenneGsUsb(t, gsUsbPfade) : ErkennePorts(t, portGeraete));
        return ergebnis;
    }
}

//Eine Zeile der Geräteliste.
public sealed class GeraeteZeile
{
    public int Adresse;
    /// <summary>
    /// A count of 0 is shown as an empty cell by Geraeteliste.Zeile.
    /// </summary>
    public long Nachrichten;
    public bool HatClaim;
    public string Hersteller = "";
    public string Funktion = "";
    public string Kennung = "";
}

//Geräteliste aus dem ISOBUS-Schnappschuss: angemeldete Teilnehmer und
//Adressen ohne Anmeldung, nach Adresse sortiert.
public static class Geraeteliste
{
    public const string NichtGesendet = "nicht gesendet";
    public const string Erklaerung = "Nur, was Geräte von sich aus senden. misaZa fragt nichts an.";

    /// <summary>
    /// KennPgn and KennName are parallel arrays. Kennung indexes KennName with the index of
    /// KennPgn, so both must keep the same length and order.
    /// </summary>
    private static readonly uint[] KennPgn = new uint[] { 65259, 64965, 65242, 64653 };
    private static readonly string[] KennName = new string[] { "Komponente", "ECU-Kennung", "Software", "Produkt" };

    public static List<GeraeteZeile> Baue(IsobusSchnappschuss s)
    {
        var ergebnis = new List<GeraeteZeile>();
        // A null snapshot gives an empty list, not an exception.
        if (s == null) return ergebnis;
        foreach (IsobusTeilnehmer t in s.Teilnehmer)
        {
            GeraeteZeile z = new GeraeteZeile();
            z.Adresse = t.Adresse;
            // Only claimed participants set HatClaim; rows from AdressenOhneClaim keep the default
            // false.
            z.HatClaim = true;
            z.Nachrichten = t.Nachrichten;
            z.Hersteller = t.Name == null ? "" : t.Name.HerstellerText;
            z.Funktion = FunktionText(t);
            z.Kennung = Kennung(s, t.Adresse);
            ergebnis.Add(z);
        }
        foreach (int adresse in s.AdressenOhneClaim)
        {
            GeraeteZeile z = new GeraeteZeile();
            z.Adresse = adresse;
            z.Hersteller = "–";
            z.Funktion = "keine Anmeldung am Bus gesehen";
            z.Kennung = Kennung(s, adresse);
            ergebnis.Add(z);
        }
        // Rows are sorted by address. List.Sort is not stable, so two rows with the same address,
        // one claimed and one without a claim, have no fixed order.
        ergebnis.Sort((a, b) => a.Adresse.CompareTo(b.Adresse));
        return ergebnis;
    }

    private static string FunktionText(IsobusTeilnehmer t)
    {
        if (t.Name == null) return "";
        string funktion = t.Name.FunktionText;
        if (t.Name.Rolle.Length > 0) funktion += " (" + t.Name.Rolle + ")";
        // The note is added when more than one distinct NAME was seen under this address.
        if (t.NamenVerschieden > 1) funktion += " (mehrere Geräte unter dieser Adresse?)";
        return funktion;
    }

    //Nur "gesendet" oder "nicht gesendet"; der Inhalt der Kennungs-Telegramme
    //wird nicht ausgewertet.
    public static string Kennung(IsobusSchnappschuss s, int adresse)
    {
        List<string> funde = new List<string>();
        // The outer loop runs over KennPgn, so found names appear in table order, not message
        // order. The break lists each name at most once, and rows with Anzahl 0 do not count.
        // Example: an address with Software rows and Komponente rows gives "gesendet (Komponente,
        // Software), Inhalt nicht ausgewertet".
        for (int i = 0; i < KennPgn.Length; i++)
            foreach (IsobusPgnZeile z in s.Pgn)
                if (z.Quelle == adresse && z.Pgn == KennPgn[i] && z.Anzahl > 0)
                {
                    funde.Add(KennName[i]);
                    break;
                }
        if (funde.Count == 0) return NichtGesendet;
        return "gesendet (" + string.Join(", ", funde.ToArray()) + "), Inhalt nicht ausgewertet";
    }

    public static string[] Zeile(GeraeteZeile z)
    {
        // The address is shown as two hex digits, so 38 becomes "26". The message count uses group
        // separators from the current culture.
        return new string[]
        {
            z.Adresse.ToString("X2", CultureInfo.InvariantCulture),
            z.Hersteller,
            z.Funktion,
            z.Nachrichten > 0 ? z.Nachrichten.ToString("N0", CultureInfo.CurrentCulture) : "",
            z.Kennung,
        };
    }
}

//Bittiming für 250 kbit/s aus den Grenzen, die das gs_usb-Gerät in BT_CONST
//meldet; der Abtastpunkt soll möglichst nahe an 87,5 % liegen.
public static class GsUsbBittiming
{
    public const uint Bitrate = 250000;
    private const double Ziel = 0.875;    //angestrebter Abtastpunkt 87,5 %
    private const double Toleranz = 0.03; //größte erlaubte Abweichung des Abtastpunkts
    /// <summary>
    /// Tolerance for comparing two deviations as equal.
    /// </summary>
    private const double Gleich = 1e-9;

    public static bool Berechne(GsUsbBtConst c, out GsUsbTiming t)
    {
        t = new GsUsbTiming();
        // These zero checks keep the divisions and modulo operations below from dividing by zero.
        // They also reject ranges where the minimum is above the maximum.
        if (c.FclkCan == 0 || c.BrpMax == 0 || c.SjwMax == 0 || c.BrpInc == 0) return false;
        if (c.Tseg1Min == 0 || c.Tseg2Min == 0 || c.Tseg1Min > c.Tseg1Max || c.Tseg2Min > c.Tseg2Max) return false;
        // kleinste is the shortest possible bit in time quanta: one sync quantum plus the minimum
        // segments. brpHoechst is the largest prescaler that still leaves that many quanta per
        // bit. Example: 48 MHz clock with both minimums 1 gives kleinste 3 and 48000000 / (250000
        // * 3) = 64.
        ulong kleinste = 1UL + c.Tseg1Min + c.Tseg2Min;
        ulong brpHoechst = Math.Min((ulong)c.BrpMax, c.FclkCan / (Bitrate * kleinste));
        double besteGuete = double.MaxValue;
        ulong besteBitzeit = 0;
        bool gefunden = false;
        GsUsbTiming bestes = new GsUsbTiming();
        for (ulong brp = c.BrpMin; brp <= brpHoechst; brp += c.BrpInc)
        {
            // Only nonzero multiples of BrpInc are tried. A BrpMin that is not a multiple makes
            // every step skip.
            if (brp == 0 || brp % c.BrpInc != 0) continue;
            ulong bitzeitkanal = brp * Bitrate;
            // Only prescalers that divide the clock into a whole number of quanta per bit are
            // used. Example: 48 MHz and brp 12 give 3000000, so bitzeit is 16. Because brp <=
            // brpHoechst, bitzeit is at least kleinste, which is at least 3, so bitzeit - 2 cannot
            // underflow.
            if (c.FclkCan % bitzeitkanal != 0) continue;
            ulong bitzeit = c.FclkCan / bitzeitkanal;
            ulong tseg2Hoechst = Math.Min((ulong)c.Tseg2Max, bitzeit - 2);
            for (ulong tseg2 = c.Tseg2Min; tseg2 <= tseg2Hoechst; tseg2++)
            {
                // Whatever remains after sync and tseg2 goes to tseg1.
                ulong tseg1 = bitzeit - 1 - tseg2;
                if (tseg1 < c.Tseg1Min || tseg1 > c.Tseg1Max) continue;
                // The sample point is (1 + tseg1) / bitzeit. With bitzeit 16 and tseg2 2, tseg1 is
                // 13 and 14 / 16 = 0.875, a deviation of 0.
                double abweichung = Math.Abs((1.0 + tseg1) / bitzeit - Ziel);
                // A clearly smaller deviation wins. On a tie, the candidate with more quanta per
                // bit wins; since brp rises, such candidates come first and later ties do not
                // replace them.
                bool besser = abweichung < besteGuete - Gleich
                    || (Math.Abs(abweichung - besteGuete) <= Gleich && bitzeit > besteBitzeit);
                if (!besser) continue;
                besteGuete = abweichung;
                besteBitzeit = bitzeit;
                gefunden = true;
                bestes.Brp = (uint)brp;
                // tseg1 is split with the smaller half in PropSeg: 13 becomes PropSeg 6 and
                // PhaseSeg1 7.
                bestes.PropSeg = (uint)(tseg1 / 2);
                bestes.PhaseSeg1 = (uint)(tseg1 - tseg1 / 2);
                bestes.PhaseSeg2 = (uint)tseg2;
                bestes.Sjw = 1;
            }
        }
        // The best candidate is rejected if its sample point is more than 3 points off 87.5 %, or
        // if the fixed SJW of 1 exceeds SjwMax or PhaseSeg2.
        if (!gefunden || besteGuete > Toleranz || bestes.Sjw > c.SjwMax || bestes.Sjw > bestes.PhaseSeg2) return false;
        t = bestes;
        return true;
    }
}

//gs_usb-Adapter, der nur mithört: das Gerät wird im Modus LISTEN_ONLY
//gestartet und liefert die empfangenen Rahmen über den bulk-Endpunkt.
public sealed class GsUsbQuelle : IBusquelle
{
    /// <summary>
    /// Sent little-endian with the HostFormat request as the very first step of Oeffne.
    /// </summary>
    private const uint ByteReihenfolge = 0x0000beef;
    private const uint ModusReset = 0;
    private const uint ModusStart = 1;
    private const uint MerkmalNurHoeren = 1;
    /// <summary>
    /// Feature bits are read from BT_CONST; the Modus values are the flags sent with the start
    /// request. Each pair has the same bit value.
    /// </summary>
    private const uint MerkmalHardwareZeit = 1 << 4;
    private const uint ModusNurHoeren = 1;
    private const uint ModusHardwareZeit = 1 << 4;
    /// <summary>
    /// BT_CONST is ten 32-bit little-endian fields; DEVICE_CONFIG is read as one byte at offset 3
    /// plus two 32-bit fields at offsets 4 and 8.
    /// </summary>
    private const int BtConstLaenge = 40;
    private const int DeviceConfigLaenge = 12;
    private const int PufferGroesse = 512;

    private readonly IGsUsbTransport transport;
    private readonly string name;
    /// <summary>
    /// Created only in Oeffne just before the start request, so Lies requires a completed Oeffne.
    /// </summary>
    private GsUsbRahmenLeser leser;
    private readonly Stopwatch uhr = new Stopwatch();
    private string firmware = "";
    /// <summary>
    /// gestartet decides whether Schliesse sends a reset. offen makes Schliesse act only once.
    /// </summary>
    private bool gestartet = false;
    private bool offen = true;
    private string schliessFehler = null;

    public GsUsbQuelle(IGsUsbTransport transport, string name)
    {
        this.transport = transport;
        this.name = name;
    }

    public string Bezeichnung { get { return name; } }
    public string Firmware { get { return firmware; } }
    public string SchliessFehler { get { return schliessFehler; } }

    public void Oeffne()
    {
        // Order matters: the host format and a reset come first, so the device is stopped while
        // its constants are read and the timing is set. The start request is the last step, and
        // any exception before it leaves gestartet false.
        transport.SendeAnfrage(GsUsbAnfrage.HostFormat, Bytes(ByteReihenfolge));
        transport.SendeAnfrage(GsUsbAnfrage.Mode, Bytes(ModusReset, 0));
        GsUsbBtConst c = LeseBtConst();
        // Without listen-only support the method throws before any timing is set or the bus is
        // started.
        if ((c.Feature & MerkmalNurHoeren) == 0)
            throw new NurHoerenException(
                "gs_usb: Das Gerät meldet kein Nur-Hören (LISTEN_ONLY). Es wurde nichts gestartet.",
                "Adapter kann nicht nur mithören",
                Meldetext.Zwei("Diesen Adapter nicht benutzen.",
                    "Er lässt sich nicht auf Nur-Hören stellen. Nichts gesendet, Bus nicht gestartet."));
        // Firmware text is read before the timing check; an unreadable config only changes the
        // text and does not fail the opening.
        firmware = LeseGeraet();
        GsUsbTiming t;
        if (!GsUsbBittiming.Berechne(c, out t))
            throw new NurHoerenException(
                "gs_usb: Für 250 kbit/s findet sich bei " + c.FclkCan + " Hz Takt kein passendes Bittiming. Es wurde nichts gestartet.",
                "Bitrate 250 kbit/s nicht einstellbar",
                Meldetext.Zwei("Diesen Adapter nicht benutzen.",
                    "Sein Takt passt nicht zu 250 kbit/s. Nichts gesendet, Bus nicht gestartet."));
        // The timing fields are sent as five 4-byte little-endian values in this order.
        transport.SendeAnfrage(GsUsbAnfrage.Bittiming, Bytes(t.PropSeg, t.PhaseSeg1, t.PhaseSeg2, t.Sjw, t.Brp));
        bool hardwareZeit = (c.Feature & MerkmalHardwareZeit) != 0;
        // Listen-only is always set; hardware timestamps are added only if the device reports
        // them. With both features the mode is 1 | 16 = 17.
        uint modus = ModusNurHoeren | (hardwareZeit ? ModusHardwareZeit : 0);
        // The reader gets the same timestamp flag as the start request, so its frame size matches
        // what the device sends.
        leser = new GsUsbRahmenLeser(hardwareZeit);
        transport.SendeAnfrage(GsUsbAnfrage.Mode, Bytes(ModusStart, modus));
        gestartet = true;
        // The stopwatch starts after the start request, so fallback timestamps are microseconds
        // since the bus started.
        uhr.Start();
    }

    public int Lies(List<Rekord> ziel)
    {
        byte[] puffer = new byte[PufferGroesse];
        int gelesen = transport.BulkLesen(puffer, BusquelleZeit.LeseWartezeitMs);
        if (gelesen <= 0) return 0;
        int vorher = ziel.Count;
        // Converts stopwatch ticks to microseconds. At a frequency of 10000000, 25000000 ticks
        // give 2500000 µs.
        ulong eingang = (ulong)(uhr.ElapsedTicks * 1000000.0 / Stopwatch.Frequency);
        // Zerlege can throw AdapterHatGesendetException after it has already added this buffer's
        // received records to ziel.
        leser.Zerlege(puffer, gelesen, eingang, ziel);
        // The count includes Defekt, Unbekannt and Ueberlauf records, not just frames.
        return ziel.Count - vorher;
    }

    public void Schliesse()
    {
        if (!offen) return;
        offen = false;
        try
        {
            // A reset is sent only if the start request went out. The transport is closed in
            // finally even when the reset throws, and both errors are joined into SchliessFehler
            // instead of being thrown.
            if (gestartet) transport.SendeAnfrage(GsUsbAnfrage.Mode, Bytes(ModusReset, 0));
        }
        catch (Exception ex)
        {
            schliessFehler = "Der Bus konnte nicht mit MODE RESET angehalten werden: " + ex.Message;
        }
        finally
        {
            try
            {
                transport.Schliesse();
            }
            catch (Exception ex)
            {
                schliessFehler = (schliessFehler == null ? "" : schliessFehler + " ")
                    + "Der Adapter konnte nicht freigegeben werden: " + ex.Message;
            }
        }
    }

    private GsUsbBtConst LeseBtConst()
    {
        byte[] b = transport.LeseAnfrage(GsUsbAnfrage.BtConst, BtConstLaenge);
        // A short or missing answer ends the opening before the listen-only check.
        if (b == null || b.Length < BtConstLaenge)
            throw new NurHoerenException(
                "gs_usb: BT_CONST unvollständig (" + (b == null ? 0 : b.Length) + " von " + BtConstLaenge + " Byte).",
                "Adapter antwortet unvollständig",
                Meldetext.Zwei("Adapter neu einstecken.",
                    "Hilft es nicht: diesen Adapter nicht benutzen. Bus nicht gestartet."));
        return new GsUsbBtConst
        {
            Feature = Lies32(b, 0), FclkCan = Lies32(b, 4),
            Tseg1Min = Lies32(b, 8), Tseg1Max = Lies32(b, 12),
            Tseg2Min = Lies32(b, 16), Tseg2Max = Lies32(b, 20),
            SjwMax = Lies32(b, 24), BrpMin = Lies32(b, 28), BrpMax = Lies32(b, 32), BrpInc = Lies32(b, 36),
        };
    }

    private string LeseGeraet()
    {
        byte[] b = transport.LeseAnfrage(GsUsbAnfrage.DeviceConfig, DeviceConfigLaenge);
        if (b == null || b.Length < DeviceConfigLaenge) return name + " (Geräteangaben nicht lesbar)";
        // The byte at offset 3 is shown plus one, so 0 is shown as "Kanäle 1".
        return name + ", Kanäle " + (b[3] + 1)
            + ", Software " + Lies32(b, 4) + ", Hardware " + Lies32(b, 8);
    }

    private static uint Lies32(byte[] b, int i)
    {
        // Little-endian: bytes 01 00 00 00 read as 1.
        return b[i] | ((uint)b[i + 1] << 8) | ((uint)b[i + 2] << 16) | ((uint)b[i + 3] << 24);
    }

    private static byte[] Bytes(params uint[] werte)
    {
        // The inverse of Lies32: each value becomes 4 little-endian bytes, so Bytes(ModusStart,
        // modus) gives 8 bytes.
        byte[] ergebnis = new byte[werte.Length * 4];
        for (int i = 0; i < werte.Length; i++)
        {
            ergebnis[i * 4] = (byte)werte[i];
            ergebnis[i * 4 + 1] = (byte)(werte[i] >> 8);
            ergebnis[i * 4 + 2] = (byte)(werte[i] >> 16);
            ergebnis[i * 4 + 3] = (byte)(werte[i] >> 24);
        }
        return ergebnis;
    }
}

//Zerlegt die vom Adapter gelieferten Rahmen: Kopf, Daten und bei Bedarf die
//Hardware-Zeit. Ein Rahmen, dessen echo_id nicht die des Empfangs ist, ist
//eine Sendequittung.
public sealed class GsUsbRahmenLeser
{
    /// <summary>
    /// Echo id of received frames. Any other value is read as an acknowledgement of a frame the
    /// adapter sent itself.
    /// </summary>
    public const uint EchoEmpfang = 0xffffffff;
    private const uint FlagErweitert = 0x80000000;
    private const uint FlagRtr = 0x40000000;
    private const uint FlagFehler = 0x20000000;
    private const uint MaskeKennung = 0x1fffffff;
    private const byte FlagUeberlauf = 1;
    private const byte FlagFd = 2;
    /// <summary>
    /// Frame layout used below: echo id at 0, identifier and flags at 4, DLC at 8, flags byte at
    /// 10, data from 12, and the optional 4-byte timestamp after the data.
    /// </summary>
    private const int Kopf = 12;
    private const int DatenKlassisch = 8;
    private const int DatenFd = 64;
    private const int ZeitBytes = 4;
    private const int MaxDlc = 15;
    /// <summary>
    /// Byte positions of the transmit and receive error counters in the data of an error frame.
    /// </summary>
    private const int TxZaehlerIndex = 6;
    private const int RxZaehlerIndex = 7;
    private readonly bool hatHardwareZeit;
    /// <summary>
    /// These fields carry the extended timestamp across Zerlege calls, so a reader belongs to a
    /// single opening.
    /// </summary>
    private long zeit64 = 0;
    private uint letzte = 0;
    private bool hatLetzte = false;

    public GsUsbRahmenLeser(bool hatHardwareZeit)
    {
        this.hatHardwareZeit = hatHardwareZeit;
    }

    public void Zerlege(byte[] p, int n, ulong ersatzZeitUs, List<Rekord> ziel)
    {
        int pos = 0;
        uint antwort = EchoEmpfang;
        bool hatAntwort = false;
        while (pos < n)
        {
            int bleibt = n - pos;
            // Frames lie back to back, and each size depends on the FD flag and the timestamp
            // setting. A classic frame with timestamp takes 12 + 8 + 4 = 24 bytes; an FD frame
            // with timestamp takes 12 + 64 + 4 = 80.
            int daten = bleibt < Kopf ? 0 : ((p[pos + 10] & FlagFd) != 0 ? DatenFd : DatenKlassisch);
            int groesse = bleibt < Kopf ? 0 : Kopf + daten + (hatHardwareZeit ? ZeitBytes : 0);
            // A truncated remainder gives one Defekt record, and the rest of the buffer is
            // dropped.
            if (bleibt < Kopf || bleibt < groesse)
            {
                ziel.Add(new Rekord { Art = RekordArt.Defekt });
                break;
            }
            uint echoId = Lies32(p, pos);
            if (echoId == EchoEmpfang) Eins(p, pos, groesse, ersatzZeitUs, ziel);
            else
            {
                // Only the first foreign echo id is kept for the message. Later frames are still
                // parsed, and the exception comes only after the whole buffer has been handled.
                if (!hatAntwort) antwort = echoId;
                hatAntwort = true;
            }
            pos += groesse;
        }
        if (hatAntwort)
            throw new AdapterHatGesendetException(
                "gs_usb: Der Adapter hat eine Sendequittung gemeldet (echo_id "
                + antwort + "). Er hat damit selbst gesendet.");
    }

    private void Eins(byte[] p, int pos, int groesse, ulong ersatzZeitUs, List<Rekord> ziel)
    {
        uint kennung = Lies32(p, pos + 4);
        int dlc = p[pos + 8];
        byte flags = p[pos + 10];
        if ((flags & FlagFd) != 0)
        {
            // FD frames are not decoded; they produce an Unbekannt record with no data and no
            // time.
            ziel.Add(new Rekord { Art = RekordArt.Unbekannt, Laenge = 0, Daten = new byte[0] });
            return;
        }
        var r = new Rekord();
        r.HatZeit = true;
        r.Zeit = hatHardwareZeit ? Weite(Lies32(p, pos + groesse - ZeitBytes)) : ersatzZeitUs;
        r.Erweitert = (kennung & FlagErweitert) != 0;
        r.Kennung = kennung & MaskeKennung;
        // A DLC above 15 gives a Defekt record, still carrying time and identifier.
        if (dlc > MaxDlc)
        {
            r.Art = RekordArt.Defekt;
            r.Laenge = 0;
            r.Daten = new byte[0];
            ziel.Add(r);
            return;
        }
        // DLC 9 to 15 is capped at 8 data bytes for classic frames.
        r.Laenge = Math.Min(dlc, DatenKlassisch);
        r.Daten = new byte[r.Laenge];
        Array.Copy(p, pos + Kopf, r.Daten, 0, r.Laenge);
        // The error flag takes precedence over RTR. The counters are read only when the data
        // reaches them: with Laenge 8 both are read, with Laenge 6 both stay 0.
        if ((kennung & FlagFehler) != 0)
        {
            r.Art = RekordArt.Fehler;
            r.Tx = r.Laenge > TxZaehlerIndex ? r.Daten[TxZaehlerIndex] : 0;
            r.Rx = r.Laenge > RxZaehlerIndex ? r.Daten[RxZaehlerIndex] : 0;
        }
        else if ((kennung & FlagRtr) != 0) r.Art = RekordArt.Rtr;
        else r.Art = RekordArt.Rahmen;
        ziel.Add(r);
        // An overflow flag adds a separate Ueberlauf record after the frame, with the same time.
        if ((flags & FlagUeberlauf) != 0)
            ziel.Add(new Rekord { Art = RekordArt.Ueberlauf, HatZeit = true, Zeit = r.Zeit });
    }

    private ulong Weite(uint zeit)
    {
        if (!hatLetzte)
        {
            zeit64 = zeit;
            hatLetzte = true;
        }
        else
        {
            // The difference is read as a signed 32-bit value, so a counter wrap still counts
            // forward. For example, letzte 0xFFFFFFF0 and zeit 0x10 give +32. A backward step
            // subtracts, and the total is held at 0 or above. The first value is taken as it is.
            long t = (int)(zeit - letzte);
            zeit64 = Math.Max(0, zeit64 + t);
        }
        letzte = zeit;
        return (ulong)zeit64;
    }

    private static uint Lies32(byte[] p, int i)
    {
        // Little-endian, the same as GsUsbQuelle.Lies32.
        return p[i] | ((uint)p[i + 1] << 8) | ((uint)p[i + 2] << 16) | ((uint)p[i + 3] << 24);
    }
}

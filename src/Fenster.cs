/*
 * Builds and runs the main window: a side navigation, seven page controls stacked in one host
 * panel, a footer status line and, for playback, a demo band. The constructor fixes the start
 * order: it routes adapter messages into the shared Messdaten, clears leftovers, builds every
 * page, sets the initial state, starts any demo and only then starts the 250 ms timer. ZeigeSeite
 * switches pages by showing exactly one control, laying it out, refreshing its content and moving
 * focus. Messages go either to a page's own hint line, with a per-page expiry kept in three
 * parallel arrays, or to the footer. OnFormClosed releases filters, timer, playback and images.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

public sealed partial class Fenster : Form
{
    /// <summary>
    /// DwmSetWindowAttribute returns an HRESULT, so 0 means success and any other value means the
    /// attribute was refused.
    /// </summary>
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr fenster, int attribut, ref int wert, int groesse);
    /// <summary>
    /// Dark title bar attribute numbers: OnHandleCreated tries 20 first and tries 19 only when the
    /// call with 20 returns non-zero.
    /// </summary>
    const int DwmDunkleTitelleiste = 20;
    const int DwmDunkleTitelleisteAlt = 19;

    /// <summary>
    /// Assigned at the end of the constructor, so it does not point at this window while the window
    /// is still being built.
    /// </summary>
    public static Fenster Aktuell;
    /// <summary>
    /// Sizes in this block are passed through Skala.Px where they are used; HinweisSekunden is the
    /// default lifetime for Melde and MeldeUnten.
    /// </summary>
    const int SeitenRandPx = 48;
    const int HinweisSekunden = 12;
    const int MinBreitePx = 980;
    const int MinHoehePx = 600;
    const int FussRandPx = 5;

    Seitenleiste nav;
    /// <summary>
    /// Indexed by (int)Seite; ZeigeSeite touches every slot, so all seven must be filled by
    /// BaueFenster before a page is shown.
    /// </summary>
    readonly Control[] seiten = new Control[7];
    Panel seitenHost;
    Panel fuss;
    Seite aktuelleSeite = Seite.Start;
    HinweisZeile statusleiste;

    /// <summary>
    /// Parallel per-page message store indexed by (int)Seite: a null text means no message, and
    /// eigenBis holds the time after which EigeneMeldung drops it.
    /// </summary>
    string[] eigenText = new string[7];
    Stufe[] eigenStufe = new Stufe[7];
    DateTime[] eigenBis = new DateTime[7];

    /// <summary>
    /// Set by MeldeUnten to now plus the requested seconds.
    /// </summary>
    DateTime statusBis = DateTime.MinValue;

    Bitmap fotoFeld;
    Bitmap logo;

    /// <summary>
    /// Demo fields stay null and false unless Programm.DemoPfad is set; demoEndeGemeldet makes
    /// PruefeDemoQuelle report the end once only.
    /// </summary>
    Abspielquelle demo = null;
    DemoBand demoBand = null;
    bool demoAktiv = false;
    bool demoEndeGemeldet = false;
    TimeSpan demoEndeDauer = TimeSpan.Zero;

    RadFilter radFilter;
    Bedienart bedienart;

    /// <summary>
    /// Initial state before any adapter is known; the constructor sets it again via SetzeZustand,
    /// and StarteDemo may replace it.
    /// </summary>
    BedienZustand zustand = BedienZustand.KeinAdapter;
    string statusKurz = "Adapter wird gesucht …";
    string hinweisText = "";
    Stufe hinweisStufe = Stufe.Info;

    bool protokollFehlerGezeigt = false;
    KnopfFlach fokusGeliehenVon = null;
    KnopfFlach fokusGeliehenAn = null;

    const int TickMs = 250;
    /// <summary>
    /// Shared Messdaten: adapter messages, warnings from Melde and MeldeUnten, and the demo source
    /// all work with this one instance.
    /// </summary>
    readonly Messdaten z = new Messdaten();
    readonly Drossel tickFehler = new Drossel(FehlerAbstandMs);
    readonly Drossel oberflaechenFehler = new Drossel(FehlerAbstandMs);

    Mitschnitt aufnahme = null;
    ResetAuftrag auftrag = null;
    const int SucheTakte = 12;
    const int ShutdownWarteMs = 20000;
    const int FehlerAbstandMs = 60000;
    Thread sucher = null;
    /// <summary>
    /// volatile, so reads and writes from different threads are not cached or reordered.
    /// </summary>
    volatile Adapterwahl suchWahl = null;
    volatile bool bibliothekenNeu = false;
    FremdGeraet fremdGeraet = null;
    bool pruefenAngefordert = false;
    string fremdInfo = "";
    Stufe fremdInfoStufe = Stufe.Info;
    int tickZaehler = 0;
    bool schliessenNach = false;
    bool schliessenErlaubt = false;
    readonly Stopwatch schliessenUhr = new Stopwatch();

    string merkHinweis = null;
    Stufe merkStufe = Stufe.Info;

    List<GeraeteZeile> geraete = new List<GeraeteZeile>();
    bool fristGemeldet = false;

    bool zeigeLive = true;
    /// <summary>
    /// -1 is the "nothing seen yet" value; the same start value is used for gesehenVersion,
    /// gesehenZeilen, llGesehen and llGeraeteStand.
    /// </summary>
    long gesehenLive = -1;
    KnopfFlach btnLive;
    KnopfFlach btnKennungen;
    Panel liveFlaeche;
    HinweisZeile liveWarnung;
    HinweisZeile liveZuendung;
    bool liveWarnungOffen = false;
    Absatz liveGeraeteTitel;
    Absatz liveGeraeteHinweis;
    StatusReihe statusLive;
    Teilbreitenreihe teilbreiten;
    WertZeile liveSoll;
    WertZeile liveIst;
    ListeFlach listeGeraete;
    const int LiveTitelPx = 120;
    const int MindestGeraeteZeilen = 3;
    const int HoechstGeraeteZeilen = 6;
    /// <summary>
    /// Starts at the minimum of MindestGeraeteZeilen.
    /// </summary>
    int geraeteSichtbarZeilen = MindestGeraeteZeilen;
    const int FussTitelPx = 64;
    const int KennungenMindestPx = 240;

    List<Eintrag> ansicht = new List<Eintrag>();
    long gesehenVersion = -1;

    RollFlaeche seiteAufnahme;
    Seitenkopf kopfAufnahme;
    KnopfFlach btnStartStopp;
    KnopfFlach btnMarke;
    StatusReihe statusAufnahme;
    HinweisZeile hintAufnahme;
    HinweisZeile hintMarke;
    EingabeFeld txtMarke;
    Vorschlagsleiste leisteMarke;
    ListeFlach listeEmpfang;
    WertZeile dateiZeile;
    WertZeile groesseZeile;

    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

    const int EinstTitelPx = 120;
    const int ZifferPx = 28;
    RollFlaeche seiteEinst;
    Seitenkopf kopfEinst;
    Absatz einstText;
    Absatz einstOrdnerTitel;
    Absatz einstOrdnerName;
    Absatz einstOrdnerStand;
    Absatz einstSpeicherTitel;
    Absatz einstWarnName;
    Absatz einstWarnEinheit;
    Absatz einstWarnHilfe;
    Absatz einstStartTitel;
    Absatz einstVorschlagTitel;
    Absatz einstVorschlagHilfe;
    EingabeFeld txtOrdner;
    EingabeFeld txtWarn;
    KnopfFlach btnOrdnerWahl;
    KnopfFlach btnEinstSpeichern;
    KnopfFlach btnEinstVorgaben;
    KnopfFlach btnStartEinst;
    WertZeile einstStartZeile;
    HinweisZeile hintEinst;
    /// <summary>
    /// One caption and one input field per suggestion slot, sized by Einstellungen.MaxVorschlaege.
    /// </summary>
    Absatz[] einstZiffer = new Absatz[Einstellungen.MaxVorschlaege];
    EingabeFeld[] txtVorschlag = new EingabeFeld[Einstellungen.MaxVorschlaege];
    bool einstOffen;
    const int OrdnerNebenPx = 640;
    const int AbschnittAbstandPx = 28;
    const int FeldAbstandPx = 4;

    StreamWriter markerDatei = null;
    int markerNummer = 0;
    readonly List<string[]> markierungen = new List<string[]>();

    const int MeldungsplatzMinPx = 520;
    const int LizenzHoehePx = 320;
    const int AbsatzAbstandPx = 10;

    public const string HinweisBlock =
        "misaZa hört nur mit und sendet nichts auf den Bus. Bei anderen Adaptern als dem dSPACE "
        + "DCI-CAN2 stellt misaZa Nur-Hören ein und prüft die Bestätigung des Adapters; am Gerät "
        + "nachgemessen ist das nicht. Es ersetzt keine Prüfung der Maschine und sagt nichts über "
        + "Zulassung, Gerätekontrolle oder Abdriftminderung aus. Die Auswertung stützt sich auf frei "
        + "verfügbare Beschreibungen des ISOBUS; herstellereigene Nachrichten kann sie nicht deuten. "
        + "Mitschnitte können Auftragsdaten enthalten. Prüfen Sie vor dem Weitergeben, was Sie "
        + "weitergeben.";
    const string LizenzZeile =
        "Freie Software unter der GNU General Public License, Version 3 oder später. Ohne Gewährleistung.";
    const string LizenzenAnzeigen = "Lizenzen anzeigen";
    const string LizenzenAusblenden = "Lizenzen ausblenden";
    Absatz infoLizenzTitel;
    Absatz infoLizenzZeile;
    Absatz infoHinweisBlock;
    Absatz infoHinweisBlock2;
    Absatz infoHinweisBlock3;
    KnopfFlach btnLizenzen;
    TextAnsicht lizenzText;
    bool lizenzGeladen = false;
    int infoTitelPx = InfoTitelMinPx;
    const int InfoTitelMinPx = 120;
    const int InfoTitelLuftPx = 16;
    const int SelbsttestHoehePx = 260;

    RollFlaeche seiteInfo;
    Seitenkopf kopfInfo;
    Absatz infoText;
    WertZeile infoVersion;
    WertZeile infoCopyright;
    WertZeile infoAutor;
    WertZeile infoExe;
    WertZeile infoSpeicher;
    WertZeile infoSchrift;
    WertZeile infoBitrate;
    KnopfFlach btnStartmenue;
    KnopfFlach btnOrdnerInfo;
    KnopfFlach btnSelbsttest;
    HinweisZeile hintInfo;
    WertZeile infoSpeicherPfad;
    TextAnsicht selbsttestText;
    bool startmenueNoetig = true;

    /// <summary>
    /// Texts for the live log list when it is empty: no recording running, recording but nothing
    /// received yet, or the filter matches nothing.
    /// </summary>
    const string LlLeerKeineAufnahme =
        "Keine Aufnahme aktiv. Mit F5 starten (oder eine Demo öffnen), dann erscheinen hier die "
        + "Nachrichten des Busses.";
    const string LlLeerWartet = "Noch keine Nachrichten. Sobald der Bus sendet, erscheinen sie hier.";
    const string LlLeerFilter = "Kein Treffer für diesen Filter.";
    const string LlDatenHinweis =
        "Inhalte zeigt misaZa nur für Adressanspruch, Geschwindigkeit, Zapfwelle und Hubwerk. "
        + "Bei allen anderen Nachrichten steht „nicht angezeigt“; ihre Daten werden nicht einmal "
        + "gespeichert.";

    Panel seiteLivelog;
    Seitenkopf kopfLivelog;
    KnopfFlach btnLlPause;
    KnopfFlach btnLlKopieren;
    KnopfFlach btnLlNachrichten;
    KnopfFlach btnLlSumme;
    Absatz lblLlFilter;
    Absatz datenLivelog;
    ZustandsZeile infoLivelog;
    EingabeFeld txtLlFilter;
    HinweisZeile hintLivelog;
    ListeFlach listeLlNachrichten;
    ListeFlach listeLlSumme;
    Rahmenfilter llFilter = null;
    List<LivelogZeile> llZeilen = new List<LivelogZeile>();
    List<LivelogSumme> llSummen = new List<LivelogSumme>();
    Dictionary<int, string> llGeraete = new Dictionary<int, string>();
    bool llSumme = false;
    Livelog llQuelle = null;
    long llGesehen = -1;
    long llGeraeteStand = -1;
    bool llNeuBauen = true;

    string vergleichA = null;
    string vergleichAName = "";
    string auftragName = "";
    KnopfFlach btnVergleichAbbruch;
    bool auftragLaeuft = false;

    bool ansichtOffen = false;
    bool ansichtIstBericht = false;
    TextAnsicht ansichtText;
    KnopfFlach btnZurueck;
    KnopfFlach btnAnsichtKopieren;
    KnopfFlach btnAnsichtKi;
    WertZeile ansichtPfad;
    string ansichtDatei;

    bool exportOffen = false;
    Absatz exportBeschriftung;
    EingabeFeld exportFilter;
    HinweisZeile exportHinweis;
    KnopfFlach btnFormatCsv;
    KnopfFlach btnFormatCandump;
    KnopfFlach btnExportStart;
    KnopfFlach btnExportAbbruch;
    ExportFormat exportFormat = ExportFormat.Csv;

    const int PaketAbbrechen = 0;
    const int PaketUnveraendert = 1;
    const int PaketGeschwaerzt = 2;

    const int KiTaktMs = 100;
    KiAuswertung kiDienst;
    KiStatus kiStatus = new KiStatus();
    bool kiBeschaeftigt = false;
    bool kiAnmeldeLaeuft = false;
    bool kiLaeuft = false;
    bool kiSchluesselOffen = false;
    bool kiHatAntwort = false;
    bool kiDanachAuswerten = false;
    CancellationTokenSource kiAbbruch;
    int kiGeneration = 0;
    long kiLetzterTakt = 0;
    KiSicht kiSicht = KiSicht.Bereit;
    string kiNotizText = "";
    List<KiModell> kiModelle = new List<KiModell>();
    readonly StringBuilder kiPuffer = new StringBuilder();
    /// <summary>
    /// Started when the field is initialized, so it runs from window construction on.
    /// </summary>
    readonly Stopwatch kiUhr = Stopwatch.StartNew();

    Absatz kiIntro;
    Absatz kiWarte;
    Absatz kiSchluesselHinweis;
    Absatz kiNutzung;
    Absatz kiModellName;
    Absatz kiFrageName;
    Absatz kiAntwortKopf;
    Absatz kiNotiz;
    KnopfFlach btnKiAnmelden;
    KnopfFlach btnKiAnmeldeAbbruch;
    KnopfFlach btnKiSchluesselWahl;
    KnopfFlach btnKiSchluesselSpeichern;
    KnopfFlach btnKiNutzung;
    KnopfFlach btnKiAbmelden;
    KnopfFlach btnKiModell;
    KnopfFlach btnKiAuswerten;
    KnopfFlach btnKiAbbruch;
    KnopfFlach btnKiKopieren;
    KnopfFlach btnKiModellOk;
    KnopfFlach btnKiModellAbbruch;
    EingabeFeld kiFrage;
    EingabeFeld kiSchluesselFeld;
    TextAnsicht kiAntwort;
    ListeFlach kiModellListe;
    RollFlaeche kiRoll;

    AnsichtReiter reiter = AnsichtReiter.Bericht;
    KnopfFlach btnReiterBericht;
    KnopfFlach btnReiterVerlauf;
    KnopfFlach btnReiterKi;
    RollFlaeche verlaufRoll;
    ZeitverlaufFlaeche verlaufFlaeche;
    Zeitverlauf verlaufDaten;
    KnopfFlach btnAnsichtPdf;

    Panel seiteMitschnitte;
    Seitenkopf kopfMitschnitte;
    KnopfFlach btnAktualisieren;
    KnopfFlach btnOrdnerM;
    KnopfFlach btnAuswerten;
    KnopfFlach btnExport;
    KnopfFlach btnVergleich;
    KnopfFlach btnPaket;
    KnopfFlach btnEinlesen;
    HinweisZeile hintMitschnitte;
    ListeFlach listeMitschnitte;
    WertZeile ordnerZeile;
    List<MitschnittZeile> mitschnitteAnsicht = new List<MitschnittZeile>();
    long gesehenZeilen = -1;

    Panel seiteProtokoll;
    Seitenkopf kopfProtokoll;
    KnopfFlach btnKopieren;
    HinweisZeile hintProtokoll;
    TextAnsicht txtProtokoll;
    const int HinweisBreitePx = 600;
    const int BlockBreitePx = 680;
    HeroFlaeche startFlaeche;
    Seitenkopf kopfStart;
    KnopfFlach btnStartKnopf;
    KnopfFlach btnPruefen;
    KnopfFlach btnOrdnerStart;
    KnopfFlach btnAlle;
    HinweisZeile hintStart;
    StatusReihe statusStart;
    LetzteListe letzte;
    RollBalken startBalken;

    public Fenster()
    {
        // Set first, so anything DciAdapter reports from here on lands in z.
        DciAdapter.Meldung = new Action<string>(z.Melde);
        string exeAuslassung;
        // startmenueNoetig is true when ZeigtAufDieseExe returns false; a non-null exeAuslassung
        // is reported further down.
        startmenueNoetig = !Startmenue.ZeigtAufDieseExe(out exeAuslassung);
        // Leftovers go before the window is built, so the start page's list never shows them.
        RaeumeResteAuf();
        BaueFenster();
        // A font note from Schriften, if any, is only logged, not shown.
        if (Schriften.Hinweis != null)
        {
            z.Melde("Schrift: " + Schriften.Hinweis);
        }
        // Reported only after BaueFenster, so HinweisFuer finds the Info page's hint line; the
        // warning stays 60 seconds and, being a warning, is also passed to z by Melde.
        if (exeAuslassung != null)
        {
            Fehlerprotokoll.Schreibe(null, exeAuslassung, null);
            Melde(Seite.Info, Stufe.Warnung, exeAuslassung, 60);
        }
        // StarteDemo runs afterwards and overrides this state with its own demo state when a demo
        // path is set.
        SetzeZustand(BedienZustand.KeinAdapter, statusKurz, "", Stufe.Info);
        StarteDemo();
        ZeigeEinstellungsHinweis();
        Aktuell = this;
        // The Forms timer raises Tick on the UI thread every 250 ms; starting it last means every
        // field above is set before the first Tick.
        timer.Interval = TickMs;
        timer.Tick += Tick;
        timer.Start();
    }

    void BaueFenster()
    {
        // Automatic scaling is off; sizes come from Skala.Px instead.
        AutoScaleMode = AutoScaleMode.None;
        Text = "misaZa";
        Font = Farben.Normal(10f);
        BackColor = Farben.Fenster;
        ForeColor = Farben.Text;
        Rectangle arbeitsflaeche = Screen.PrimaryScreen.WorkingArea;
        // Both minimum and start size are capped at the primary screen's working area: if
        // Skala.Px(980) yields 1470 on a 1366 px wide working area, the minimum width becomes
        // 1366.
        MinimumSize = new Size(
            Math.Min(Skala.Px(MinBreitePx), arbeitsflaeche.Width),
            Math.Min(Skala.Px(MinHoehePx), arbeitsflaeche.Height));
        Size = new Size(
            Math.Min(Skala.Px(1200), arbeitsflaeche.Width),
            Math.Min(Skala.Px(780), arbeitsflaeche.Height));
        StartPosition = FormStartPosition.CenterScreen;
        // KeyPreview lets the form see key presses before the focused control does.
        KeyPreview = true;

        // Images load before the side bar because Seitenleiste receives the logo, which may be
        // null when it is missing or unreadable.
        LadeSymbol();
        fotoFeld = LadeBild("Ziel-Feld.jpg");
        logo = LadeBild("Kopf.png");

        nav = new Seitenleiste(logo);
        nav.SeiteGewaehlt += s => ZeigeSeite(s);

        seitenHost = new Panel();
        seitenHost.Dock = DockStyle.Fill;
        seitenHost.BackColor = Farben.Fenster;

        // Each page lands in the slot of its enum value; the loop below adds them to the host in
        // array order.
        seiten[(int)Seite.Start] = BaueSeiteStart();
        seiten[(int)Seite.Aufnahme] = BaueSeiteAufnahme();
        seiten[(int)Seite.Mitschnitte] = BaueSeiteMitschnitte();
        seiten[(int)Seite.Protokoll] = BaueSeiteProtokoll();
        seiten[(int)Seite.Info] = BaueSeiteInfo();
        seiten[(int)Seite.Einstellungen] = BaueSeiteEinstellungen();
        seiten[(int)Seite.LiveProtokoll] = BaueSeiteLivelog();
        foreach (Control c in seiten)
        {
            seitenHost.Controls.Add(c);
        }
        // Tab order of the pages follows their array order.
        Tabfolge(seiten);

        BaueFuss();

        // WinForms docks children from the end of the Controls collection backwards, so the Fill
        // host added first is laid out last and takes the space that nav, fuss and the demo band
        // leave.
        Controls.Add(seitenHost);
        Controls.Add(fuss);
        Controls.Add(nav);

        Control demoLeiste = BaueDemoBand();
        if (demoLeiste != null)
        {
            Controls.Add(demoLeiste);
        }

        // The null demo band is skipped, so the indexes stay consecutive.
        Tabfolge(seitenHost, nav, fuss, demoLeiste);

        // Both filters are application-wide and are removed again in OnFormClosed.
        radFilter = new RadFilter(this);
        Application.AddMessageFilter(radFilter);
        bedienart = new Bedienart(this);
        Application.AddMessageFilter(bedienart);

        // Called last: ZeigeSeite needs nav, every page and the footer to exist.
        ZeigeSeite(Seite.Start);
    }

    void BaueFuss()
    {
        fuss = new Panel();
        fuss.Dock = DockStyle.Bottom;
        fuss.BackColor = Farben.Dunkler;

        statusleiste = new HinweisZeile(1);
        statusleiste.FesterName("Statusleiste");
        fuss.Controls.Add(statusleiste);

        // Footer height is the status line plus a scaled margin above and below it.
        fuss.Height = statusleiste.Height + 2 * Skala.Px(FussRandPx);

        fuss.Resize += (a, b) => LegeFussAus();
        // Draws a one-pixel top edge in Farben.Linie; the pen is disposed after each paint.
        fuss.Paint += (o, e) =>
        {
            using (Pen stift = new Pen(Farben.Linie))
            {
                e.Graphics.DrawLine(stift, 0, 0, fuss.Width, 0);
            }
        };

        LegeFussAus();
    }

    void LegeFussAus()
    {
        // Guards against a layout request while no status line exists.
        if (statusleiste == null)
        {
            return;
        }
        int rand = Skala.Px(SeitenRandPx);
        // The status line is inset by the page margin on both sides, e.g. a 1200 px footer with a
        // 48 px margin gives 1104 px, never less than 10.
        statusleiste.SetBounds(
            rand,
            Skala.Px(FussRandPx),
            Math.Max(10, fuss.Width - 2 * rand),
            statusleiste.Height);
    }

    void ZeigeSeite(Seite neu)
    {
        // Layout is suspended while visibilities change so it runs once on ResumeLayout.
        SuspendLayout();
        for (int i = 0; i < seiten.Length; i++)
        {
            // Only the slot matching neu stays visible; every other page is hidden.
            seiten[i].Visible = (i == (int)neu);
        }
        aktuelleSeite = neu;
        ResumeLayout(true);

        // The side bar also learns whether a recording is running.
        nav.Setze(neu, zustand == BedienZustand.Aufnahme);

        // These four pages scroll back to the top when opened; the other pages keep their
        // position.
        if (neu == Seite.Start && startFlaeche != null && startFlaeche.Balken != null)
        {
            startFlaeche.Balken.Wert = 0;
        }
        if (neu == Seite.Info && seiteInfo != null)
        {
            seiteInfo.Balken.Wert = 0;
        }
        if (neu == Seite.Aufnahme && seiteAufnahme != null)
        {
            seiteAufnahme.Balken.Wert = 0;
        }
        if (neu == Seite.Einstellungen && seiteEinst != null)
        {
            seiteEinst.Balken.Wert = 0;
        }

        // Layout comes before the refresh so the page has its current size.
        LegeSeiteAus(neu);

        if (neu == Seite.Mitschnitte)
        {
            AktualisiereMitschnitte(false);
        }
        if (neu == Seite.Protokoll)
        {
            // Resetting to the start value -1 makes the refresh treat the page as if shown for the
            // first time.
            gesehenZeilen = -1;
            AktualisiereProtokoll(z.Lies());
        }
        if (neu == Seite.LiveProtokoll)
        {
            llGesehen = -1;
            AktualisiereLivelog();
        }
        if (neu == Seite.Start)
        {
            AktualisiereLetzte();
        }
        if (neu == Seite.Info)
        {
            AktualisiereInfo();
        }
        if (neu == Seite.Einstellungen)
        {
            ZeigeEinstellungen();
        }

        // Focus comes last because IstBedienbar needs the page to be visible.
        SetzeSeitenfokus(neu);
    }

    void LegeSeiteAus(Seite s)
    {
        switch (s)
        {
            case Seite.Start: LegeStartAus(); break;
            case Seite.Aufnahme: LegeAufnahmeAus(); break;
            case Seite.Mitschnitte: LegeMitschnitteAus(); break;
            case Seite.Protokoll: LegeProtokollAus(); break;
            case Seite.Einstellungen: LegeEinstellungenAus(); break;
            case Seite.LiveProtokoll: LegeLivelogAus(); break;
            // Info and any other value fall through to the Info layout.
            default: LegeInfoAus(); break;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // A missing dwmapi.dll or missing entry point is swallowed, and the default title bar
        // stays; the result of the second attempt is not checked.
        try
        {
            int dunkel = 1;
            int ok = DwmSetWindowAttribute(Handle, DwmDunkleTitelleiste, ref dunkel, sizeof(int));
            if (ok != 0)
            {
                DwmSetWindowAttribute(Handle, DwmDunkleTitelleisteAlt, ref dunkel, sizeof(int));
            }
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
        }
    }

    /// <summary>
    /// Maps a page to its hint line; returns null for pages not built yet.
    /// </summary>
    HinweisZeile HinweisFuer(Seite s)
    {
        switch (s)
        {
            case Seite.Start: return hintStart;
            case Seite.Aufnahme: return hintAufnahme;
            case Seite.Mitschnitte: return hintMitschnitte;
            case Seite.Protokoll: return hintProtokoll;
            case Seite.Einstellungen: return hintEinst;
            case Seite.LiveProtokoll: return hintLivelog;
            default: return hintInfo;
        }
    }

    void Melde(Seite ort, Stufe stufe, string text, int sekunden)
    {
        int i = (int)ort;
        eigenText[i] = text;
        eigenStufe[i] = stufe;
        // A positive count expires after that many seconds (Melde at 10:00:00 with 12 ends at
        // 10:00:12); zero or less stores MaxValue, so the message stays until replaced.
        eigenBis[i] = sekunden > 0 ? DateTime.Now.AddSeconds(sekunden) : DateTime.MaxValue;
        HinweisZeile leiste = HinweisFuer(ort);
        if (leiste != null)
        {
            leiste.Setze(stufe, text);
        }
        // Depends on enum order: Warnung and every higher level are also written to z in flattened
        // form.
        if ((int)stufe >= (int)Stufe.Warnung)
        {
            z.Melde(Meldetext.Flach(text));
        }
    }

    void Melde(Seite ort, Stufe stufe, string text)
    {
        Melde(ort, stufe, text, HinweisSekunden);
    }

    /// <summary>
    /// Returns true while the page's message is unexpired; an expired text is cleared here on read,
    /// and the out values are filled even when false is returned.
    /// </summary>
    bool EigeneMeldung(Seite s, out Stufe stufe, out string text)
    {
        int i = (int)s;
        stufe = eigenStufe[i];
        text = eigenText[i];
        if (text == null)
        {
            return false;
        }
        if (DateTime.Now < eigenBis[i])
        {
            return true;
        }
        eigenText[i] = null;
        return false;
    }

    void MeldeUnten(Stufe stufe, string text)
    {
        MeldeUnten(stufe, text, HinweisSekunden);
    }

    /// <summary>
    /// Unlike Melde, zero seconds has no special meaning here: it sets the expiry to now.
    /// </summary>
    void MeldeUnten(Stufe stufe, string text, int sekunden)
    {
        statusBis = DateTime.Now.AddSeconds(sekunden);
        statusleiste.Setze(stufe, text);
        if ((int)stufe >= (int)Stufe.Warnung)
        {
            z.Melde(Meldetext.Flach(text));
        }
    }

    void LadeSymbol()
    {
        // Without the resource the form keeps its default icon.
        Stream strom = Programm.Ressource("Symbol.ico");
        if (strom == null)
        {
            return;
        }
        try
        {
            // The stream is disposed once the 32×32 icon has been read; unreadable data is only
            // logged.
            using (strom)
            {
                Icon = new Icon(strom, new Size(32, 32));
            }
        }
        catch (ArgumentException ex)
        {
            Fehlerprotokoll.Schreibe(null, "Fensterbild nicht lesbar, Standardbild bleibt", ex);
        }
        catch (IOException ex)
        {
            Fehlerprotokoll.Schreibe(null, "Fensterbild nicht lesbar, Standardbild bleibt", ex);
        }
    }

    /// <summary>
    /// Returns null when the resource is missing or unreadable, so callers must cope with null, as
    /// OnFormClosed does.
    /// </summary>
    Bitmap LadeBild(string name)
    {
        Stream strom = Programm.Ressource(name);
        if (strom == null)
        {
            z.Melde("Bild fehlt in der EXE: " + name);
            return null;
        }
        try
        {
            using (strom)
            using (Image bild = Image.FromStream(strom))
            {
                // Image.FromStream needs its stream kept open, so the image is copied into a new
                // Bitmap that stays usable after both are disposed.
                return new Bitmap(bild);
            }
        }
        catch (ArgumentException ex)
        {
            z.Melde("Bild nicht lesbar (" + name + "): " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Builds a flat button with no margin, sized by GetPreferredSize after text, style, symbol and
    /// shortcut are set.
    /// </summary>
    static KnopfFlach NeuerKnopf(string text, KnopfStil stil, Symbol zeichen, string kuerzel, EventHandler klick)
    {
        KnopfFlach k = new KnopfFlach();
        k.Text = text;
        k.Stil = stil;
        k.Zeichen = zeichen;
        k.Kuerzel = kuerzel;
        k.Margin = new Padding(0);
        k.Size = k.GetPreferredSize(Size.Empty);
        k.Click += klick;
        return k;
    }

    static int SeitenRand()
    {
        return Skala.Px(SeitenRandPx);
    }

    /// <summary>
    /// Usable page width: total minus both side margins, the scroll bar and 8 scaled pixels, never
    /// below 100; if Skala.Px returns its input and the bar is 12 px, 1000 gives 1000 − 96 − 12 − 8
    /// = 884.
    /// </summary>
    static int SeitenBreite(int gesamt)
    {
        return Math.Max(100, gesamt - 2 * SeitenRand() - RollBalken.BalkenBreite - Skala.Px(8));
    }

    /// <summary>
    /// Lists reach back over the scroll bar column plus 4 scaled pixels.
    /// </summary>
    static int ListenBreite(int seitenBreite)
    {
        return seitenBreite + RollBalken.BalkenBreite + Skala.Px(4);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Filters are removed and the timer stopped first, so no key message or Tick reaches the
        // window while its resources are released below.
        Application.RemoveMessageFilter(radFilter);
        Application.RemoveMessageFilter(bedienart);
        timer.Stop();
        VerwerfeKi();
        SchliesseMarkierungsdatei();
        BeendeDemoUndLive();
        if (fotoFeld != null)
        {
            fotoFeld.Dispose();
        }
        if (logo != null)
        {
            logo.Dispose();
        }
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Returns null without a demo path; Controls.Add and Tabfolge both skip null.
    /// </summary>
    Control BaueDemoBand()
    {
        if (Programm.DemoPfad == null)
        {
            return null;
        }
        demoBand = new DemoBand();
        demoBand.Zusatz = Path.GetFileName(Programm.DemoPfad);
        return demoBand;
    }

    /// <summary>
    /// A fresh Livedaten is installed before playback starts, and the state is set as a warning
    /// with demo file name and status text.
    /// </summary>
    void StarteDemo()
    {
        if (Programm.DemoPfad == null)
        {
            return;
        }
        demoAktiv = true;
        Text = "misaZa: Wiedergabe (kein Adapter)";
        NeueLive();
        demo = new Abspielquelle(Programm.DemoPfad, z);
        demo.Starte();
        SetzeZustand(
            BedienZustand.KeinAdapter,
            "Demo – kein Adapter",
            Meldetext.Zwei(
                "Demo: " + Path.GetFileName(Programm.DemoPfad) + " wird abgespielt.",
                "Kein Adapter geöffnet, nichts wird aufgenommen."),
            Stufe.Warnung);
    }

    /// <summary>
    /// Runs once after the demo source reports its end; the run time is read from z and clamped at
    /// zero.
    /// </summary>
    void PruefeDemoQuelle()
    {
        if (demo == null || demoEndeGemeldet || !demo.ZuEnde)
        {
            return;
        }
        demoEndeGemeldet = true;
        demoEndeDauer = TimeSpan.FromSeconds(Math.Max(0.0, z.Lies().LaufSekunden));

        if (demo.Fehler != null)
        {
            // A playback error is shown with zero seconds, so it stays until replaced.
            Melde(Seite.Aufnahme, Stufe.Fehler, demo.Fehler, 0);
            return;
        }
        Melde(
            Seite.Aufnahme,
            Stufe.Info,
            Meldetext.Zwei("Demo: Der Mitschnitt ist zu Ende.", "Die Werte bleiben stehen. Zum Wiederholen misaZa neu starten."),
            0);
    }

    void NeueLive()
    {
        // The new Livedaten is installed before the old one is ended, so z.Live is not left null
        // during the swap.
        Livedaten alt = z.Live;
        z.Live = new Livedaten();
        if (alt != null)
        {
            alt.Beende();
        }
    }

    void BeendeDemoUndLive()
    {
        if (demo != null)
        {
            demo.Stoppe();
        }
        Livedaten live = z.Live;
        // z.Live is cleared before Beende is called on the previous value.
        z.Live = null;
        if (live != null)
        {
            live.Beende();
        }
    }

    void SetzeSeitenfokus(Seite s)
    {
        Control ziel = ErstesElement(s);
        // Outside keyboard use the settings page focuses its scroll area instead of its first
        // field.
        if (s == Seite.Einstellungen && !Bedienart.Tastatur && seiteEinst != null)
        {
            ziel = seiteEinst;
        }
        if (ziel == null)
        {
            return;
        }
        // Select and Focus both run, then Zeichnen.ZeigeFokusrahmen is called for the window.
        ziel.Select();
        ziel.Focus();
        Zeichnen.ZeigeFokusrahmen(this);
    }

    internal Control ErstesElement(Seite s)
    {
        // On Mitschnitte the list itself wins whenever it is usable.
        if (s == Seite.Mitschnitte && IstBedienbar(listeMitschnitte))
        {
            return listeMitschnitte;
        }
        Control feld = seiten[(int)s];
        Control ersteMitPfeil = null;
        // Walks the page's tab order and stops once GetNextControl leaves the page.
        for (Control c = feld.GetNextControl(null, true); c != null && feld.Contains(c); c = feld.GetNextControl(c, true))
        {
            if (!IstBedienbar(c))
            {
                continue;
            }
            if (ersteMitPfeil == null)
            {
                ersteMitPfeil = c;
            }
            // On Aufnahme, controls for which BrauchtTaste(c, Keys.Down) is true are passed over,
            // falling back to the first usable one; returns null when nothing is usable.
            if (s == Seite.Aufnahme && BrauchtTaste(c, Keys.Down))
            {
                continue;
            }
            return c;
        }
        return ersteMitPfeil;
    }

    static void Tabfolge(params Control[] folge)
    {
        // Numbers non-null controls from 0 in the given order: (host, nav, fuss, null) gets 0, 1,
        // 2.
        int i = 0;
        foreach (Control c in folge)
        {
            if (c == null)
            {
                continue;
            }
            c.TabIndex = i++;
        }
    }

    static void Tabfolge(Control.ControlCollection folge)
    {
        // Copies the collection to an array so the params overload can number it.
        Control[] a = new Control[folge.Count];
        folge.CopyTo(a, 0);
        Tabfolge(a);
    }

    internal static bool IstBedienbar(Control c)
    {
        // Control.Visible is false while any parent is hidden, so controls on hidden pages never
        // count.
        return c != null && c.Visible && c.Enabled && c.TabStop;
    }

    /// <summary>
    /// Follows ActiveControl down through nested containers to the innermost focused control;
    /// returns null when the form has no active control.
    /// </summary>
    Control FokusElement()
    {
        Control c = this;
        while (c is ContainerControl)
        {
            ContainerControl eltern = (ContainerControl)c;
            if (eltern.ActiveControl == null)
            {
                break;
            }
            c = eltern.ActiveControl;
        }
        return c == this ? null : c;
    }

    bool FokusInSeitenleiste()
    {
        Control c = FokusElement();
        return c != null && nav != null && nav.Contains(c);
    }

    static bool IstPfeil(Keys taste)
    {
        return taste == Keys.Up || taste == Keys.Down;
    }

    /// <summary>
    /// Keys that move a scroll position: page up and down, Home, End and the two arrows from
    /// IstPfeil.
    /// </summary>
    static bool IstRolltaste(Keys taste)
    {
        return taste == Keys.PageUp
            || taste == Keys.PageDown
            || taste == Keys.Home
            || taste == Keys.End
            || IstPfeil(taste);
    }
}

/*
 * Provides the shared UI fonts and a custom vertical scroll area. Schriften loads the embedded
 * Poppins fonts once, falls back to Segoe UI on any failure, and caches Font objects by kind and
 * scaled size. Rollrechnung holds the pure scrollbar math, which RollBalken uses for drawing,
 * dragging, keys and wheel input with optional animated scrolling. RollFlaeche moves its content
 * panel by the bar's value. After every scroll it repositions a fixed header and footer, edge
 * lines, and a cover panel that hides a partly visible line below the cut that Schnitt computes
 * from the line edges of the content.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Windows.Forms;

public static class Schriften
{
    /* Poppins kommt als Ressource in die EXE. Über die Schriftsammlung reicht Windows sie an GDI+
       weiter - ohne Installation, ohne Registry, ohne Admin. Fehlt die Ressource oder will Windows sie
       nicht, fällt die Oberfläche auf "Segoe UI" zurück und sagt das ausdrücklich. */
    private const string DateiNormal = "Poppins-Regular.ttf";
    private const string DateiFett = "Poppins-SemiBold.ttf";
    private const string ErsatzNormal = "Segoe UI";
    private const string ErsatzFett = "Segoe UI Semibold";
    private const string FestName = "Consolas";

    private static PrivateFontCollection sammlung = null;
    private static FontFamily familieNormal = null;
    private static FontFamily familieFett = null;
    private static bool versucht = false;
    private static string hinweis = null;
    /// <summary>
    /// Keeps the unmanaged copies of the font data reachable, because the memory-font registrations
    /// read from these blocks.
    /// </summary>
    private static readonly List<IntPtr> speicher = new List<IntPtr>();
    /// <summary>
    /// The key is the font kind plus the scaled point size. Each size therefore creates one shared
    /// Font.
    /// </summary>
    private static readonly Dictionary<string, Font> vorrat = new Dictionary<string, Font>();

    /* Faktor, um den die Oberflächenschriften größer gezeichnet werden. 1,0 schaltet ihn aus. */
    public static float TestSkala = 1f;

    /// <summary>
    /// Null while Poppins is in use. Otherwise it names the cause and the fallback.
    /// </summary>
    public static string Hinweis { get { Lade(); return hinweis; } }
    public static bool PoppinsAktiv { get { Lade(); return familieNormal != null && familieFett != null; } }

    /// <summary>
    /// Loops because Read may return fewer bytes than requested. If the stream ends early, the rest
    /// of the array stays zero.
    /// </summary>
    private static byte[] LiesRessource(string name)
    {
        Stream s = Programm.Ressource(name);
        if (s == null) throw new FileNotFoundException("Schrift fehlt in der EXE: " + name);
        using (s)
        {
            byte[] daten = new byte[s.Length];
            int n = 0;
            while (n < daten.Length)
            {
                int r = s.Read(daten, n, daten.Length - n);
                if (r <= 0) break;
                n += r;
            }
            return daten;
        }
    }

    /// <summary>
    /// Registers the same bytes with the GDI+ collection and with GDI. It returns false only when
    /// GDI rejects them. A missing gdi32 or entry point counts as success, so only the GDI+
    /// registration remains.
    /// </summary>
    private static bool Registriere(byte[] daten)
    {
        IntPtr stelle = Marshal.AllocCoTaskMem(daten.Length);
        Marshal.Copy(daten, 0, stelle, daten.Length);
        speicher.Add(stelle);
        sammlung.AddMemoryFont(stelle, daten.Length);
        try
        {
            uint anzahl = 0;
            return AddFontMemResourceEx(stelle, (uint)daten.Length, IntPtr.Zero, ref anzahl) != IntPtr.Zero;
        }
        catch (DllNotFoundException) { return true; }
        catch (EntryPointNotFoundException) { return true; }
    }

    private static void Lade()
    {
        // versucht is set before any work, so a failed load is not retried on every font request
        // until Aufraeumen resets it.
        if (versucht) return;
        versucht = true;
        try
        {
            sammlung = new PrivateFontCollection();
            bool ok = Registriere(LiesRessource(DateiNormal));
            // The call comes before "&& ok", so the bold file is still registered when the regular
            // one failed.
            ok = Registriere(LiesRessource(DateiFett)) && ok;
            if (!ok) throw new ExternalException("Windows hat die Schrift nicht angenommen (AddFontMemResourceEx lieferte 0)");
            // A family whose name contains "SemiBold" becomes the bold family, and any other
            // Poppins family becomes the regular one.
            foreach (FontFamily f in sammlung.Families)
            {
                if (f.Name.IndexOf("SemiBold", StringComparison.OrdinalIgnoreCase) >= 0)
                    familieFett = f;
                else if (f.Name.StartsWith("Poppins", StringComparison.OrdinalIgnoreCase))
                    familieNormal = f;
            }
            if (familieNormal == null || familieFett == null)
                hinweis = "Poppins nicht in der Schriftsammlung gefunden";
        }
        catch (FileNotFoundException e) { hinweis = e.Message; }
        catch (ExternalException e) { hinweis = "Poppins nicht ladbar: " + e.Message; }
        catch (ArgumentException e) { hinweis = "Poppins nicht ladbar: " + e.Message; }
        catch (NotSupportedException e) { hinweis = "Poppins nicht ladbar: " + e.Message; }
        catch (NotImplementedException e) { hinweis = "Poppins nicht ladbar: " + e.Message; }

        // Any failure clears both families, so regular and bold text never mix Poppins with the
        // fallback font.
        if (hinweis != null)
        {
            familieNormal = null;
            familieFett = null;
            hinweis += ". Ersatzschrift: " + ErsatzNormal;
        }
    }

    [DllImport("gdi32.dll")]
    private static extern IntPtr AddFontMemResourceEx(IntPtr schrift, uint groesse, IntPtr reserviert, ref uint anzahl);

    /* Schriften sind Ressourcen von GDI: sie werden zwischengespeichert und beim Beenden entsorgt. */
    private static Font Hole(string art, float punktNominal)
    {
        Lade();
        // The invariant culture keeps the key independent of the decimal separator. For example,
        // "fett" at 10.5 points with TestSkala 1 becomes "fett10.5".
        float punkt = punktNominal * TestSkala;
        string schluessel = art + punkt.ToString(CultureInfo.InvariantCulture);
        Font f;
        if (vorrat.TryGetValue(schluessel, out f)) return f;
        // "fest" is always Consolas. Bold text uses the SemiBold family with Regular style, not a
        // synthesized bold.
        if (art == "fest")
            f = new Font(FestName, punkt, FontStyle.Regular, GraphicsUnit.Point);
        else if (art == "fett")
            f = familieFett != null
                ? new Font(familieFett, punkt, FontStyle.Regular, GraphicsUnit.Point)
                : new Font(ErsatzFett, punkt, FontStyle.Regular, GraphicsUnit.Point);
        else
            f = familieNormal != null
                ? new Font(familieNormal, punkt, FontStyle.Regular, GraphicsUnit.Point)
                : new Font(ErsatzNormal, punkt, FontStyle.Regular, GraphicsUnit.Point);
        // The cached instance is handed to every caller, so callers must not dispose it.
        // Aufraeumen does that.
        vorrat[schluessel] = f;
        return f;
    }

    public static Font Normal(float punkt) { return Hole("normal", punkt); }
    public static Font Fett(float punkt) { return Hole("fett", punkt); }
    public static Font Fest(float punkt) { return Hole("fest", punkt); }

    /// <summary>
    /// Also resets versucht and hinweis, so a later font request loads the fonts again.
    /// </summary>
    public static void Aufraeumen() /* Beenden: Schriften und Schriftsammlung freigeben */
    {
        foreach (Font f in vorrat.Values) f.Dispose();
        vorrat.Clear();
        if (sammlung != null) { sammlung.Dispose(); sammlung = null; }
        familieNormal = null;
        familieFett = null;
        versucht = false;
        hinweis = null;
    }
}

/* Rollbalken-Geometrie ohne Bildschirm prüfbar; das Zeichnen, die Maus und die Styles liegen in RollBalken. */
public static class Rollrechnung
{
    public const double GleitAnteil = 0.35;

    /// <summary>
    /// Limits wert to the range 0 to gesamt − sichtbar. Example: wert 500, gesamt 1000, sichtbar
    /// 600 gives 400. A negative wert gives 0, and so does any wert when sichtbar ≥ gesamt.
    /// </summary>
    public static long Begrenze(long wert, long gesamt, long sichtbar)
    {
        long spielraum = Math.Max(0, gesamt - sichtbar);
        return Math.Max(0, Math.Min(wert, spielraum));
    }

    /* Griff-Geometrie einer Spur. */
    public static void Griff(int spur, long gesamt, long sichtbar, long wert, int mindest, out int pos, out int laenge)
    {
        // The thumb length is proportional to the visible share, but at least mindest (capped at
        // spur). Example: spur 200, gesamt 1000, sichtbar 250, mindest 28 gives laenge max(28, 50)
        // = 50. With wert 375, spielraum is 750 and platz is 150, so pos = 150·375/750 = 75. The
        // early return keeps spielraum above zero for the division.
        if (gesamt <= sichtbar || gesamt <= 0)
        {
            pos = 0; laenge = spur; /* nichts zu rollen: der Griff füllt die Spur */
            return;
        }
        laenge = (int)Math.Max((long)Math.Min(mindest, spur), Math.Min((long)spur, spur * sichtbar / gesamt));
        long spielraum = gesamt - sichtbar;
        long platz = spur - laenge;
        pos = (int)(platz * Begrenze(wert, gesamt, sichtbar) / spielraum);
    }

    /* Mausposition -> Wert (Ziehen am Griff) */
    public static long WertAus(int pos, int spur, long gesamt, long sichtbar, int laenge)
    {
        // The inverse of Griff. Example: pos 75, spur 200, laenge 50 gives platz 150, so the
        // result is 75·750/150 = 375. A thumb that fills the track gives 0.
        int platz = spur - laenge;
        if (platz <= 0) return 0;
        return Begrenze((long)Math.Round((double)pos * (gesamt - sichtbar) / platz), gesamt, sichtbar);
    }

    /* Die nächste Rollstufe auf dem Weg zum Ziel (Weich-Rollen): der Abstand nimmt um je GleitAnteil ab,
       mindestens aber um einen Pixel in Richtung Ziel - die Schritte werden kürzer und enden exakt. */
    public static int Naechster(int wert, int ziel)
    {
        // Example from 0 to 10: Math.Round(3.5) = 4, then 6, 7, 8, 9 and 10, because the 1-pixel
        // minimum takes over once 35 % of the distance rounds to 0.
        int abstand = ziel - wert;
        if (abstand == 0) return wert;
        int schritt = (int)Math.Round(abstand * GleitAnteil);
        if (schritt == 0) schritt = abstand > 0 ? 1 : -1;
        return wert + schritt;
    }
}
public sealed class RollBalken : Control
{
    /// <summary>
    /// Created on the first animated scroll and disposed with the control.
    /// </summary>
    private Timer gleiter;
    private const int GleitTaktMs = 15;

    private int gesamt = 0, sichtbar = 0, wert = 0;
    public int Schritt = 24; /* ein Schritt in Pixeln */
    private bool ueber = false, zieht = false;
    private int zugVersatz = 0;
    /// <summary>
    /// The target of the running animation. It equals wert when idle.
    /// </summary>
    private int ziel = 0;

    public RollBalken()
    {
        // Together the two calls leave the bar unselectable while keeping owner-drawn,
        // double-buffered painting.
        SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, false);
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = false; /* die Flächen nehmen Tabulator und Pfeiltasten - der Balken bekommt sie per Maus/Rad */
        Width = BalkenBreite;
        AccessibleRole = AccessibleRole.ScrollBar;
        AccessibleName = "Rollbalken";
    }

    public static int BalkenBreite { get { return Skala.Px(14); } }

    public int Gesamt { get { return gesamt; } }
    public int Sichtbar { get { return sichtbar; } }
    public bool Noetig { get { return gesamt > sichtbar; } }

    public int Wert
    {
        get { return wert; }
        // Setting from outside stops a running animation. The animation itself uses SetzeWert so
        // it does not stop itself.
        set { SetzeWert(value); HalteAn(); }
    }

    /* Wert setzen OHNE einen laufenden Schnitt zu stoppen - für den Schnitt selbst. */
    private void SetzeWert(int neuerWert)
    {
        // Gescrollt fires only when the clamped value actually changes.
        int neu = (int)Rollrechnung.Begrenze(neuerWert, gesamt, sichtbar);
        if (neu == wert) return;
        wert = neu;
        Invalidate();
        if (Gescrollt != null) Gescrollt(this, EventArgs.Empty);
    }

    /* Neues Ziel: mit Animation schrittweise (Intervall 15 ms), ohne Animation SOFORT. */
    private void RolleZu(int neuesZiel)
    {
        // The target is clamped first, so the animation never aims outside the scroll range.
        ziel = (int)Rollrechnung.Begrenze(neuesZiel, gesamt, sichtbar);
        if (!Weich)
        {
            SetzeWert(ziel);
            return;
        }
        if (gleiter == null)
        {
            gleiter = new Timer();
            gleiter.Interval = GleitTaktMs;
            gleiter.Tick += delegate { Gleite(); };
        }
        // The first step runs at once, so the scroll starts without a timer delay. The timer runs
        // only if more steps remain.
        Gleite();
        if (wert != ziel) gleiter.Start();
    }

    private void Gleite()
    {
        int vorher = wert;
        SetzeWert(Rollrechnung.Naechster(wert, ziel));
        // No progress happens when Setze has narrowed the range below the target during the
        // animation. Stopping then prevents an endless timer.
        if (wert == ziel || wert == vorher) /* angekommen - oder der Wert sitzt am Rand des Rollraums */
        {
            if (gleiter != null) { gleiter.Stop(); ziel = wert; }
        }
    }

    private void HalteAn()
    {
        if (gleiter != null) gleiter.Stop();
        ziel = wert;
    }

    private static bool Weich
    {
        // Animates only on Windows NT, with menu animation enabled, and outside remote sessions.
        get { return Environment.OSVersion.Platform == PlatformID.Win32NT
            && SystemInformation.IsMenuAnimationEnabled
            && !SystemInformation.TerminalServerSession; }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && gleiter != null) { gleiter.Dispose(); gleiter = null; }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Clamps wert to the new range but leaves the target and the timer alone. In RollFlaeche,
    /// Platziere calls this and also handles Gescrollt. A nested Platziere then sees an already
    /// clamped value and does not fire again.
    /// </summary>
    public void Setze(int gesamtNeu, int sichtbarNeu)
    {
        gesamt = Math.Max(0, gesamtNeu);
        sichtbar = Math.Max(0, sichtbarNeu);
        int alt = wert;
        wert = (int)Rollrechnung.Begrenze(wert, gesamt, sichtbar);
        Invalidate();
        if (alt != wert && Gescrollt != null) Gescrollt(this, EventArgs.Empty);
    }

    public event EventHandler Gescrollt;

    /* Länge der Spur in Pixeln, oben und unten um denselben Rand gekürzt */
    private int Spurlaenge { get { return Math.Max(1, Height - 2 * Skala.Px(2)); } }

    /// <summary>
    /// Uses a minimum thumb of 28 scaled pixels. The shift by the top margin turns track
    /// coordinates into control coordinates.
    /// </summary>
    private void GriffMasse(out int pos, out int laenge)
    {
        Rollrechnung.Griff(Spurlaenge, gesamt, sichtbar, wert, Skala.Px(28), out pos, out laenge);
        pos += Skala.Px(2);
    }

    public bool Taste(Keys taste)
    {
        /* die Schritte kommen aus derselben Skala wie die Zeichnung: 125 % sind 30, nicht 24 */
        int schritt = Skala.Px(Schritt);
        // While animating, the step adds to the pending target, so repeated keys accumulate
        // instead of restarting from the current position.
        int basis = gleiter != null && gleiter.Enabled ? ziel : wert;
        switch (taste)
        {
            case Keys.Up: RolleZu(basis - schritt); return true;
            case Keys.Down: RolleZu(basis + schritt); return true;
            // A page keeps one step of overlap. For example, sichtbar 400 and step 24 move by 376,
            // but never by less than one step.
            case Keys.PageUp: RolleZu(basis - Math.Max(schritt, sichtbar - schritt)); return true;
            case Keys.PageDown: RolleZu(basis + Math.Max(schritt, sichtbar - schritt)); return true;
            case Keys.Home: RolleZu(0); return true;
            // gesamt is clamped to the last possible position.
            case Keys.End: RolleZu(gesamt); return true;
        }
        return false;
    }

    public void Rad(int delta)
    {
        int basis = gleiter != null && gleiter.Enabled ? ziel : wert; /* kumuliert während des Schnitts */
        // One notch of 120 moves three steps, and positive deltas scroll up. For example, with a
        // scaled step of 24, one notch of +120 lowers the target by 72.
        RolleZu(basis - (int)Math.Round((delta / 120.0) * 3 * Skala.Px(Schritt)));
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        Rad(e.Delta);
        base.OnMouseWheel(e);
    }

    protected override void OnMouseEnter(EventArgs e) { ueber = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { ueber = false; Invalidate(); base.OnMouseLeave(e); }

    /// <summary>
    /// Pressing on the thumb starts a drag and remembers where the thumb was grabbed. Pressing in
    /// the track above or below moves one visible height that way, with at least 1 pixel.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (!Noetig || e.Button != MouseButtons.Left) return;
        HalteAn(); /* Zugriff am Schnitt beendet ihn sofort */
        int pos, laenge;
        GriffMasse(out pos, out laenge);
        if (e.Y >= pos && e.Y < pos + laenge)
        {
            zieht = true;
            zugVersatz = e.Y - pos;
            Invalidate();
        }
        else
            Wert = e.Y < pos ? wert - Math.Max(1, sichtbar) : wert + Math.Max(1, sichtbar);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!zieht) return;
        int pos, laenge;
        GriffMasse(out pos, out laenge);
        int spur = Spurlaenge;
        // Subtracting the grab offset and the top margin gives the thumb's top in track
        // coordinates, which is what WertAus expects.
        Wert = (int)Rollrechnung.WertAus(e.Y - zugVersatz - Skala.Px(2), spur, gesamt, sichtbar, laenge);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        zieht = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Zeichnen.Hintergrund(this, g);
        if (!Noetig) return; /* kein Rollraum - kein Balken */
        int breite = Skala.Px(6);
        int links = (Width - breite) / 2;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The track and the thumb are 6 scaled pixels wide, centered, and rounded by half their
        // width.
        using (GraphicsPath spur = Zeichnen.Rundung(new Rectangle(links, Skala.Px(2), breite, Spurlaenge), breite / 2))
        using (SolidBrush pinsel = new SolidBrush(Farben.Spur))
            g.FillPath(pinsel, spur);
        int pos, laenge;
        GriffMasse(out pos, out laenge);
        using (GraphicsPath kap = Zeichnen.Rundung(new Rectangle(links, pos, breite, laenge), breite / 2))
        using (SolidBrush pinsel = new SolidBrush(ueber || zieht ? Farben.Akzent : Farben.Griff))
            g.FillPath(pinsel, kap);
    }
}

/* Ein Pixel hohe Kante am oberen oder unteren Rand der Rollfläche. */
internal sealed class RollKante : Control
{
    public RollKante()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = false;
        // Stays hidden until RollFlaeche.Platziere shows it, depending on the scroll position.
        Height = 1;
        Visible = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Zeichnen.Hintergrund(this, e.Graphics);
        Zeichnen.Linie(e.Graphics, 0, 0, Width - 1, 0);
    }
}
public sealed class RollFlaeche : Control, IRollbar
{
    private readonly RollKante kanteOben = new RollKante();
    private readonly RollKante kanteUnten = new RollKante();
    private readonly Panel inhalt = new Panel();
    private readonly RollBalken balken = new RollBalken();
    private readonly Panel kopf = new Panel(); /* bleibt stehen, wenn der Inhalt rollt */
    private readonly Panel fuss = new Panel(); /* bleibt unten stehen, wenn der Inhalt rollt */
    /// <summary>
    /// Covers the gap between the cut and the bottom of the view, so a partly visible line is
    /// hidden.
    /// </summary>
    private readonly Panel abdeckung = new Panel(); /* deckt angeschnittene Zeilen unter dem Schnitt ab */
    private int inhaltHoehe = 0;
    private int kopfHoehe = 0;
    private int fussHoehe = 0;
    /* Höchster Raum, der unter dem Schnitt an einer Zeilenkante frei bleiben darf. -1: Vorgabe MaxLuftPx. */
    private int maxLuft = -1;
    private const int NaheAmAnfangPx = 60;
    private const int MaxLuftPx = 90;

    public RollFlaeche()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Farben.Fenster;
        TabStop = false;
        inhalt.BackColor = Farben.Fenster;
        balken.Gescrollt += delegate { Platziere(); };
        kopf.TabIndex = 0;
        inhalt.TabIndex = 1;
        balken.TabIndex = 2;
        fuss.TabIndex = 3;
        kopf.BackColor = Farben.Fenster;
        fuss.BackColor = Farben.Fenster;
        kopf.Visible = false;
        fuss.Visible = false;
        abdeckung.BackColor = Farben.Fenster;
        abdeckung.TabStop = false;
        abdeckung.Visible = false;
        // The order of adding plus the BringToFront calls in Platziere keep the header, footer,
        // cover and edges above the scrolled content.
        Controls.Add(inhalt);
        Controls.Add(balken);
        Controls.Add(abdeckung);
        Controls.Add(kopf);
        Controls.Add(fuss);
        Controls.Add(kanteOben);
        Controls.Add(kanteUnten);
    }

    public Panel Kopf { get { return kopf; } }
    public Panel Fuss { get { return fuss; } }

    /// <summary>
    /// Negative heights become 0, and a zero height hides that panel.
    /// </summary>
    public void SetzeFeste(int oben, int unten) /* Höhe der nicht rollenden Ränder oben und unten */
    {
        kopfHoehe = Math.Max(0, oben);
        fussHoehe = Math.Max(0, unten);
        kopf.Visible = kopfHoehe > 0;
        fuss.Visible = fussHoehe > 0;
        Platziere();
    }

    private int SichtHoehe { get { return Math.Max(0, Height - kopfHoehe - fussHoehe); } }

    public Panel Inhalt { get { return inhalt; } }
    public RollBalken Balken { get { return balken; } }

    /// <summary>
    /// The cut in control coordinates: the first content pixel that is hidden or covered.
    /// </summary>
    public int SichtgrenzeUnten { get { return kopfHoehe + Schnitt(balken.Wert) - balken.Wert; } }

    /// <summary>
    /// The same width that Platziere gives the content, the header and the footer.
    /// </summary>
    public int BreiteInnen { get { return Math.Max(0, Width - RollBalken.BalkenBreite - Skala.Px(8)); } }

    public void SetzeInhaltHoehe(int h)
    {
        inhaltHoehe = h;
        Platziere();
    }

    public void ZeigeSteuerelement(Control c)
    {
        // Adds the Top values of the parents up to the content panel to get the control's position
        // in content coordinates.
        int oben = c.Top, hoehe = c.Height;
        for (Control h = c.Parent; h != null && h != inhalt; h = h.Parent)
            oben += h.Top;
        /* ein kurzer Überhang über und unter dem Steuerelement bleibt sichtbar */
        int rand = Skala.Px(16);
        int anfang = oben - rand;
        int ende = oben + hoehe + rand;
        // Above the view: scrolls up, or fully to the top if the start is within 60 scaled pixels
        // of it. Below the view or below the cut: aligns the end with the bottom without scrolling
        // past the start. Example: view height 300, oben 500, hoehe 40, margin 16 gives anfang 484
        // and ende 556; from Wert 100 the result is min(256, 484) = 256.
        if (anfang < balken.Wert)
            balken.Wert = anfang <= Skala.Px(NaheAmAnfangPx) ? 0 : anfang;
        else if (ende > balken.Wert + SichtHoehe || oben + hoehe > Schnitt(balken.Wert))
            balken.Wert = Math.Min(ende - SichtHoehe, Math.Max(0, anfang));
    }

    /* Vorhalt in Pixeln - liegt eine Zeilenkante innerhalb dieser Luft über dem unteren Rand, endet der Schnitt dort. */
    public int MaxLuft
    {
        get { return maxLuft >= 0 ? maxLuft : Skala.Px(MaxLuftPx); }
        set { maxLuft = value; }
    }

    /// <summary>
    /// If the content ends within the view, there is nothing to cut. Otherwise it finds the lowest
    /// visible line edge; an Absatz supplies its line ends, and any other control counts only its
    /// bottom. That edge is used only if the gap below it is at most MaxLuft. Example: view 0 to
    /// 300 with edges at 250 and 280 gives 280, because the gap of 20 is within the default.
    /// </summary>
    private int Schnitt(int wert)
    {
        int unten = wert + SichtHoehe;
        if (unten >= inhaltHoehe)
            return unten;
        int schnitt = -1;
        foreach (Control c in inhalt.Controls)
        {
            if (!c.Visible)
                continue;
            Absatz a = c as Absatz;
            int[] kanten = a != null ? a.Zeilenenden() : new int[]{c.Height};
            foreach (int ende in kanten)
            {
                int kante = c.Top + ende;
                if (kante > wert && kante <= unten && kante > schnitt)
                    schnitt = kante;
            }
        }
        return schnitt >= 0 && unten - schnitt <= MaxLuft ? schnitt : unten;
    }

    /* Rollt den Bereich so, dass Pixel y oben am Fenster steht. */
    public void ZeigeAb(int y)
    {
        balken.Wert = Math.Max(0, y);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        if (inhalt == null || balken == null) return;
        Platziere();
    }

    /// <summary>
    /// The bar's bounds and range are set before anything reads balken.Wert, so the content offset,
    /// the cut and the cover all use the clamped value. The cover runs from the cut to the bottom
    /// of the view.
    /// </summary>
    private void Platziere()
    {
        if (inhalt == null || balken == null) return;
        int b = RollBalken.BalkenBreite;
        int sicht = SichtHoehe;
        int breite = Math.Max(0, Width - b - Skala.Px(8));
        balken.SetBounds(Width - b - Skala.Px(4), kopfHoehe, b, sicht);
        balken.Setze(inhaltHoehe, sicht);
        inhalt.SetBounds(0, kopfHoehe - balken.Wert, breite, Math.Max(inhaltHoehe, sicht));
        kopf.SetBounds(0, 0, breite, kopfHoehe);
        fuss.SetBounds(0, Height - fussHoehe, breite, fussHoehe);
        int unten = Schnitt(balken.Wert);
        int luft = Math.Max(0, balken.Wert + sicht - unten);
        abdeckung.SetBounds(0, kopfHoehe + unten - balken.Wert, breite, luft);
        abdeckung.Visible = luft > 0;
        abdeckung.BringToFront();
        kopf.BringToFront();
        fuss.BringToFront();
        kanteOben.SetBounds(0, kopfHoehe, breite, 1);
        kanteOben.Visible = balken.Wert > 0; /* eingerollt: die erste Zeile ist angeschnitten und trägt eine Kante */
        kanteUnten.SetBounds(0, Height - fussHoehe - 1, breite, 1);
        // The bottom edge shows only when content remains below and no footer already ends the
        // area.
        kanteUnten.Visible = balken.Noetig && balken.Wert < inhaltHoehe - sicht && fussHoehe == 0;
        kanteOben.BringToFront();
        kanteUnten.BringToFront();
    }

    public void Rad(int delta)
    {
        balken.Rad(delta);
    }

    /// <summary>
    /// Reports the scroll keys as input keys so they reach OnKeyDown instead of being used for
    /// focus navigation.
    /// </summary>
    protected override bool IsInputKey(Keys k)
    {
        switch (k & Keys.KeyCode)
        {
            case Keys.PageUp: case Keys.PageDown: case Keys.End: case Keys.Home:
            case Keys.Up: case Keys.Down:
                return true;
        }
        return base.IsInputKey(k);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (balken.Taste(e.KeyCode)) e.Handled = true;
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // The wheel is passed to the bar without calling the base class.
        balken.Rad(e.Delta);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Farben.Fenster);
    }
}

/*
 * Builds the recording list from a storage folder. Lies collects file entries from the root and
 * then from date-named subfolders, newest day first, up to a file cap. Gruppiere then folds files
 * that share a base name and subfolder into one row, records which known endings exist, picks a
 * readable source format and sorts the rows newest first. TrcPfad turns a row back into a source
 * path without touching the disk. NavEintrag is a separate, self-drawn navigation button that
 * shows active, hover, focus and recording states and answers both mouse and keyboard.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

/// <summary>Eine Dateiangabe: Name, Größe, Schreibzeitpunkt, Unterordner unter der Ablage.</summary>
public struct DateiAngabe {
    /// <summary>
    /// Name still carries its extension; Ordner is the subfolder below the storage root, and it is
    /// empty for files in the root itself.
    /// </summary>
    public string Name;
    public long Bytes;
    public DateTime Geaendert;
    public string Ordner;
    /// <summary>
    /// This form files the entry under the root by passing an empty subfolder.
    /// </summary>
    public DateiAngabe(string name, long bytes, DateTime geaendert) : this(name, bytes, geaendert, "") { }
    public DateiAngabe(string name, long bytes, DateTime geaendert, string ordner)
    { Name = name; Bytes = bytes; Geaendert = geaendert; Ordner = ordner ?? ""; }
}

/// <summary>Eine Zeile der Mitschnittliste: ein Bündel gleichnamiger Dateien.</summary>
public sealed class MitschnittZeile {
    public string Name;
    public DateTime Zeit;
    public long Bytes;
    public string Dateien;
    /// <summary>
    /// HatTrc is set for any readable source (.trc, .asc or .candump), not only .trc; Quellendung
    /// then holds the ending that was found.
    /// </summary>
    public bool HatTrc;
    public string Ordner = "";
    public string Quellendung = ".trc";
}

/// <summary>
/// Aufgeführt wird vom Namen her: Zeit und Dateiname stehen schon vor dem Öffnen fest,
/// und der Fahrer muss den Mitschnitt beim Namen erkennen.
/// </summary>
public static class Mitschnitte {
    private const string NamenZeitAlt = "yyyy-MM-dd_HHmmss";

    /// <summary>Ein Mitschnitt ist ein Bündel gleichnamiger Dateien; Zeile pro Bündel, neueste oben.</summary>
    public const int MaxZeilen = 500;
    /// <summary>
    /// This is the cap on collected entries across the root and all day folders; once it is
    /// reached, older day folders are not read at all.
    /// </summary>
    private const int MaxDateien = 4000;

    // Bekannte Endungen eines Bündels und ihre Bezeichnung in der Liste; Quellarten sind
    // die Indizes der lesbaren Mitschnittformate.
    private static readonly string[] Endungen = {
        ".marker.csv", ".fehler.log", ".trc", ".log", ".md", ".bericht.md", ".vergleich.md",
        ".asc", ".candump", ".bericht.pdf", ".vergleich.pdf"
    };
    /// <summary>
    /// Runs in parallel to Endungen, so the same index gives the label shown in the list.
    /// </summary>
    private static readonly string[] Bezeichnungen = {
        "Markierungen", "Fehlerprotokoll", "trc", "log", "Notiz", "Bericht", "Vergleich",
        "asc", "candump", "Bericht-PDF", "Vergleich-PDF"
    };
    /// <summary>
    /// Indices 2, 7 and 8 are .trc, .asc and .candump, and their order is the preference order used
    /// in Gruppiere.
    /// </summary>
    private static readonly int[] Quellarten = { 2, 7, 8 };
    /// <summary>
    /// Source formats come first and markers and the error log come last, e.g. "trc, Notiz,
    /// Bericht, Markierungen".
    /// </summary>
    private static readonly int[] Anzeigereihenfolge = { 2, 7, 8, 3, 4, 5, 6, 9, 10, 0, 1 };

    /// <summary>Index der längsten passenden Endung, -1 wenn keine passt.</summary>
    private static int EndungVon(string name) {
        int gefunden = -1;
        for (int i = 0; i < Endungen.Length; i++) {
            // Every matching ending is checked and the longest one wins, so "x.bericht.md" yields
            // .bericht.md and not .md. A name no longer than the ending, such as ".md", counts as
            // having no known ending, which keeps the base name from being empty.
            if (!name.EndsWith(Endungen[i], StringComparison.OrdinalIgnoreCase) || name.Length <= Endungen[i].Length) continue;
            if (gefunden < 0 || Endungen[i].Length > Endungen[gefunden].Length) gefunden = i;
        }
        return gefunden;
    }

    /// <summary>Gruppiert nach dem vollen Dateinamen; die längste passende Endung gewinnt, damit .fehler.log nicht zu .log wird.</summary>
    public static List<MitschnittZeile> Gruppiere(IEnumerable<DateiAngabe> dateien) {
        // All three maps are keyed by "Ordner|name" and ignore case, so "A.trc" and "a.log" in one
        // folder end up in one row.
        Dictionary<string, MitschnittZeile> nachOrdner = new Dictionary<string, MitschnittZeile>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, bool[]> vorhanden = new Dictionary<string, bool[]>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> sonstige = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (DateiAngabe d in dateien) {
            // Only a file named exactly fehler.log is skipped; "name.fehler.log" still joins its
            // bundle.
            if (string.Equals(d.Name, "fehler.log", StringComparison.OrdinalIgnoreCase)) continue;
            // Dateien mit der Vorsilbe ".schreib" sind Zwischenstände beim Schreiben, keine Mitschnitte.
            if (d.Name.StartsWith(".schreib", StringComparison.Ordinal)) continue;
            int endung = EndungVon(d.Name);
            // For an unknown ending only the last extension is stripped, e.g. "x.foo" becomes base
            // "x", and "foo" is listed under the other files.
            string name = endung < 0 ? Path.GetFileNameWithoutExtension(d.Name) : d.Name.Substring(0, d.Name.Length - Endungen[endung].Length);
            // The subfolder is part of the key, so the same name in two day folders gives two
            // separate rows.
            string schluessel = d.Ordner + "|" + name;
            MitschnittZeile zeile;
            if (!nachOrdner.TryGetValue(schluessel, out zeile)) {
                zeile = new MitschnittZeile();
                zeile.Name = name;
                zeile.Zeit = d.Geaendert;
                zeile.Ordner = d.Ordner;
                nachOrdner[schluessel] = zeile;
                vorhanden[schluessel] = new bool[Endungen.Length];
                sonstige[schluessel] = "";
            }
            zeile.Bytes += d.Bytes;
            // Trägt der Name die Uhrzeit selbst, gilt sie; sonst der jüngste Schreibzeitpunkt.
            if (d.Geaendert > zeile.Zeit && ParseNamenszeit(name) == null) zeile.Zeit = d.Geaendert;
            if (endung >= 0) vorhanden[schluessel][endung] = true;
            else sonstige[schluessel] += (sonstige[schluessel].Length > 0 ? ", " : "") + Path.GetExtension(d.Name).TrimStart('.');
        }

        List<MitschnittZeile> liste = new List<MitschnittZeile>();
        foreach (KeyValuePair<string, MitschnittZeile> p in nachOrdner) {
            MitschnittZeile z = p.Value;
            DateTime? zeit = ParseNamenszeit(z.Name);
            // The name time is parsed without a kind, while file times are local write times; both
            // are compared as plain values when sorting.
            if (zeit != null) z.Zeit = zeit.Value;
            z.Dateien = Beschreibe(vorhanden[p.Key], sonstige[p.Key]);
            // The first hit in Quellarten order wins, so when both .trc and .asc exist, the row
            // points at the .trc.
            foreach (int art in Quellarten) if (vorhanden[p.Key][art]) { z.HatTrc = true; z.Quellendung = Endungen[art]; break; }
            liste.Add(z);
        }
        // Sorts in descending order by Zeit; rows with equal times have no fixed order.
        liste.Sort((a, b) => b.Zeit.CompareTo(a.Zeit));
        return liste;
    }

    /// <summary>Beide Namensschemata, beide ohne Endung; null wenn keins passt.</summary>
    private static DateTime? ParseNamenszeit(string name) {
        // The newer scheme is tried first. Only the leading part as long as the format is parsed,
        // so a name that starts with a full timestamp followed by a suffix still matches.
        string[] formate = { "yyyy-MM-dd_HH-mm-ss", NamenZeitAlt };
        foreach (string format in formate) {
            // A name that is too short skips this format instead of failing in Substring.
            if (name.Length < format.Length) continue;
            DateTime zeit;
            if (DateTime.TryParseExact(name.Substring(0, format.Length), format,
                                       CultureInfo.InvariantCulture, DateTimeStyles.None, out zeit)) return zeit;
        }
        return null;
    }

    /// <summary>
    /// Example: flags for .trc and .bericht.md plus the other files "txt" give "trc, Bericht, txt".
    /// </summary>
    private static string Beschreibe(bool[] vorhanden, string sonstige) {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        foreach (int i in Anzeigereihenfolge) if (vorhanden[i]) {
            if (sb.Length > 0) sb.Append(", ");
            sb.Append(Bezeichnungen[i]);
        }
        if (sonstige.Length > 0) {
            if (sb.Length > 0) sb.Append(", ");
            sb.Append(sonstige);
        }
        return sb.ToString();
    }

    /// <summary>Der Pfad zum TRC eines Eintrags, null wenn keiner da ist (nie auf der Platte geraten).</summary>
    public static string TrcPfad(string ausgabeOrdner, MitschnittZeile m) {
        // The path is built only from the row's fields. Whether the file still exists is left to
        // the caller, e.g. the check before an analysis.
        if (m == null || !m.HatTrc) return null;
        return Path.Combine(Path.Combine(ausgabeOrdner, m.Ordner), m.Name + m.Quellendung);
    }

    /// <summary>
    /// Only folders whose whole name parses as yyyy-MM-dd count as day folders; all other
    /// subfolders are ignored.
    /// </summary>
    private static bool IstTagesordner(string name) {
        DateTime tag;
        return DateTime.TryParseExact(name, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out tag);
    }

    private static void Sammle(string ordner, string unter, List<DateiAngabe> dateien) {
        DirectoryInfo dir = new DirectoryInfo(ordner);
        // Errors from enumerating are not caught here; they reach Lies. The cap can also stop this
        // in the middle of a folder.
        foreach (FileInfo f in dir.EnumerateFiles()) {
            if (dateien.Count >= MaxDateien) return;
            dateien.Add(new DateiAngabe(f.Name, f.Length, f.LastWriteTime, unter));
        }
    }

    /// <summary>Liest die Tagesordner, neueste zuerst. Die Wurzel zuerst, sie ist das Bestandsbild.</summary>
    public static List<MitschnittZeile> Lies(string ordner, out string fehler) {
        // A missing root gives an empty list with no error. An error on the root aborts with an
        // empty list, while errors in day folders are skipped and only the first one is kept in
        // fehler.
        fehler = null;
        List<DateiAngabe> dateien = new List<DateiAngabe>();
        try {
            DirectoryInfo wurzel = new DirectoryInfo(ordner);
            if (!wurzel.Exists) return new List<MitschnittZeile>();
            Sammle(ordner, "", dateien);
            List<string> tage = new List<string>();
            foreach (DirectoryInfo d in wurzel.EnumerateDirectories()) if (IstTagesordner(d.Name)) tage.Add(d.Name);
            // yyyy-MM-dd sorts the same way by text as by date, so an ordinal sort followed by
            // Reverse puts the newest day first.
            tage.Sort(StringComparer.Ordinal);
            tage.Reverse();
            foreach (string tag in tage) {
                if (dateien.Count >= MaxDateien) break;
                try { Sammle(Path.Combine(ordner, tag), tag, dateien); }
                catch (IOException e) { fehler = fehler ?? tag + ": " + e.Message; }
                catch (UnauthorizedAccessException e) { fehler = fehler ?? tag + ": " + e.Message; }
            }
        } catch (IOException e) { fehler = e.Message; return new List<MitschnittZeile>(); }
        catch (UnauthorizedAccessException e) { fehler = e.Message; return new List<MitschnittZeile>(); }
        List<MitschnittZeile> liste = Gruppiere(dateien);
        // The rows are cut only after sorting, so the 500 newest rows remain.
        if (liste.Count > MaxZeilen) liste = liste.GetRange(0, MaxZeilen);
        return liste;
    }
}

/// <summary>Die Auswahlknöpfe links: mit Symbol und Text, per Maus und Tastatur bedienbar.</summary>
public sealed class NavEintrag : Control {
    public readonly Seite Ziel;
    private readonly Font normal = Farben.Normal(11);
    private readonly Font fett = Farben.Fett(11);
    /// <summary>
    /// aktiv marks the selected page, laeuft means a recording is running, and ueber means the
    /// mouse is over the button.
    /// </summary>
    private bool aktiv = false;
    private bool laeuft = false;
    private bool ueber = false;
    private readonly Symbol symbol;

    public NavEintrag(Seite ziel, string text, Symbol symbol) {
        Ziel = ziel; this.symbol = symbol; Text = text;
        // Selectable lets the button take focus via Tab; double buffering and AllPaintingInWmPaint
        // keep the repaint on hover from flickering.
        SetStyle(ControlStyles.UserPaint | ControlStyles.StandardClick | ControlStyles.Selectable |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Cursor = Cursors.Hand;
        TabStop = true;
        AccessibleRole = AccessibleRole.PushButton;
        AccessibleName = text;
        AccessibleDefaultActionDescription = "Seite öffnen";
        Height = Skala.Px(44);
    }

    public bool Aktiv { get { return aktiv; } }

    public void Setze(bool istAktiv, bool nimmtAuf) {
        // If neither state has changed, nothing is repainted and the accessible name stays the
        // same.
        if (istAktiv == aktiv && nimmtAuf == laeuft) return;
        aktiv = istAktiv;
        laeuft = nimmtAuf;
        // The suffix tells screen readers that a recording is running, matching the red dot drawn
        // in OnPaint.
        AccessibleName = Text + (nimmtAuf ? " (läuft)" : "");
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e) { ueber = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { ueber = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override bool IsInputKey(Keys k) {
        // Return and Space are declared input keys so that they reach OnKeyDown instead of being
        // handled as dialog keys.
        return k == Keys.Return || k == Keys.Space || base.IsInputKey(k);
    }
    protected override void OnKeyDown(KeyEventArgs e) {
        if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) {
            e.Handled = true;
            // A key press raises the same Click as the mouse, so a page switch has only one
            // handler.
            OnClick(EventArgs.Empty);
        }
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.Clear(Farben.Dunkler);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
        // The active fill takes precedence over the hover colour; the hover colour is a light
        // white tint over the background.
        if (aktiv || ueber) {
            using (var p = Zeichnen.Rundung(r, Skala.Px(4)))
            using (var brush = new SolidBrush(aktiv ? Farben.Mittel : Farben.Ueber(Color.White, 0.08, Farben.Dunkler)))
                g.FillPath(brush, p);
        }
        // The focus ring appears only when the control has focus, Windows shows focus cues and
        // Bedienart.Tastatur is set.
        if (Focused && ShowFocusCues && Bedienart.Tastatur) {
            Rectangle fokus = new Rectangle(1, 1, Width - 3, Height - 3);
            using (var p = Zeichnen.Rundung(fokus, Skala.Px(4)))
            using (var stift = new Pen(Farben.AkzentHell, 2f))
                g.DrawPath(stift, p);
        }
        int kante = Skala.Px(22);
        Symbole.Zeichne(g, symbol, new Rectangle(Skala.Px(14), (Height - kante) / 2, kante, kante), aktiv ? Farben.Akzent : Farben.Fliesstext);
        Font schrift = aktiv ? fett : normal;
        int textLinks = Skala.Px(52);
        Zeichnen.TextMitte(g, Text, schrift, textLinks, Height, aktiv ? Farben.Text : Farben.Fliesstext);
        // The running dot sits near the right edge and is centred vertically.
        if (laeuft) {
            int punkt = Skala.Px(8);
            using (var brush = new SolidBrush(Farben.Fehler))
                g.FillEllipse(brush, Width - Skala.Px(24), (Height - punkt) / 2, punkt, punkt);
        }
    }

    /// <summary>
    /// Raises Click from outside the control, without any mouse or key input.
    /// </summary>
    internal void OnClickErzwingen() { OnClick(EventArgs.Empty); }
}

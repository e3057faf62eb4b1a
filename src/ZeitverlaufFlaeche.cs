/*
 * Turns a Zeitverlauf into a scrollable set of painted rows. Setze stores the data and derives one
 * SpurInfo per row: a frame-rate row first, then one row per VerlaufSpur. It also writes an
 * accessible text summary. Lege then computes a Plan for the given size, covering the gutter, plot
 * height, time ticks and wrapped footer lines. It replaces all earlier child controls with one
 * Teil per row and per footer line in roll.Inhalt, plus a marker strip in roll.Kopf and a
 * time-axis strip in roll.Fuss. Each Teil paints through a delegate that captures the plan and row
 * it was built with, so repaints reuse the layout of the last Lege call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

    /// Rollfläche für den Zeitverlauf: je Spur ein Rahmen mit Kopf, Linien-
    /// grafik und einer Zeile Quelle/Annahme, darunter Zeitachse, Markierungen
    /// und Hinweise.
    public sealed class ZeitverlaufFlaeche
    {
        /// <summary>
        /// Used as both the accessible description and the only footer paragraph whenever HatDaten
        /// is false.
        /// </summary>
        public const string LeerText =
            "Kein Zeitverlauf: Der Mitschnitt enthält keine auswertbaren Rahmen.";

        /// <summary>
        /// Added to the footer only when at least one track exists. BaueFuss finds it again by
        /// string equality to draw it in warning colour, so no other paragraph may have the same
        /// text.
        /// </summary>
        public const string AnnahmeText =
            "Skalierung von Geschwindigkeit, Zapfwelle und Hubwerk ist Annahme, zu prüfen (ISO 11783-7 nicht eingesehen).";

        /// <summary>
        /// Markers beyond this count get no legend line of their own; they are summarised in one
        /// count sentence.
        /// </summary>
        private const int MaxLegende = 8;
        /// <summary>
        /// These pixel sizes are given unscaled; each use passes them through Skala.Px.
        /// </summary>
        private const int MindestPlotPx = 64;
        private const int TeilstrichPx = 4;
        private const int TextAbstandPx = 6;
        private const int TitelAbstandPx = 16;

        /// <summary>
        /// Added at most once to the footer, however many rows have gaps.
        /// </summary>
        public const string LueckenText =
            "Lücke: In dieser Zeit kam dieser Wert nicht auf dem Bus; die Linie ist dort unterbrochen.";

        /// <summary>
        /// Host area: this class adds and removes controls in its Inhalt, Kopf and Fuss panels and
        /// sets its accessible description, fixed strip heights and content height.
        /// </summary>
        private readonly RollFlaeche roll;
        private readonly Font kopfSchrift = Farben.Fett(10.5f);
        private readonly Font kleinSchrift = Farben.Normal(10f);

        /// <summary>
        /// Null until the first Setze; HatDaten treats null and empty data alike.
        /// </summary>
        private Zeitverlauf daten;
        private string markenHinweis = "";
        /// <summary>
        /// Layout from the last Lege call, null before it. Paint delegates capture their own local
        /// reference to the plan they were built with.
        /// </summary>
        private Plan plan;
        /// <summary>
        /// When data exists, index 0 is the frame-rate row (Spur null) and the rest follow
        /// daten.Spuren in order; rebuilt by every Setze.
        /// </summary>
        private List<SpurInfo> infos = new List<SpurInfo>();
        /// <summary>
        /// Content parts in top-to-bottom order: row blocks first, then footer lines. Raeume
        /// disposes them before each rebuild.
        /// </summary>
        private readonly List<Control> inhaltTeile = new List<Control>();
        private Control markenLeiste;
        private Control achsenLeiste;
        /// <summary>
        /// Forces the next Lege to rebuild even when the size is unchanged; set by Setze and
        /// cleared by Lege.
        /// </summary>
        private bool veraltet = true;

        public ZeitverlaufFlaeche(RollFlaeche roll)
        {
            this.roll = roll;
        }

        public bool HatDaten
        {
            get { return daten != null && !daten.IstLeer; }
        }

        public int RechteKante
        {
            get
            {
                int rechts = 0;
                // Returns 0 when no parts exist yet.
                foreach (Control teil in inhaltTeile) rechts = Math.Max(rechts, teil.Right);
                if (markenLeiste != null) rechts = Math.Max(rechts, markenLeiste.Right);
                if (achsenLeiste != null) rechts = Math.Max(rechts, achsenLeiste.Right);
                return rechts;
            }
        }

        public void Setze(Zeitverlauf neu, string hinweisMarken)
        {
            // Only the row data and accessible text are rebuilt here; the visible parts change on
            // the next Lege, which veraltet forces. A null hint is stored as empty.
            daten = neu;
            markenHinweis = hinweisMarken ?? "";
            infos = BaueInfos();
            veraltet = true;
            Beschreibe();
        }

        private static string Z(double v, int nach)
        {
            // Fixed decimals in invariant culture, then the point becomes a comma, so 3.14159 with
            // 2 decimals gives "3,14" on any system culture.
            return v.ToString("F" + nach, System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
        }

        private static string Sek(double s)
        {
            // Values under 10 with a fractional part keep one decimal; all others are rounded to
            // whole seconds. For example 2.5 gives "2,5", 2.0 gives "2" and 12.7 gives "13".
            return s < 10 && Math.Abs(s - Math.Round(s)) > 1e-9 ? Z(s, 1) : Z(Math.Round(s), 0);
        }

        // ---- Auswertung ----

        private List<SpurInfo> BaueInfos()
        {
            // Empty without data; otherwise the rate row comes first even when there are no
            // tracks.
            List<SpurInfo> liste = new List<SpurInfo>();
            if (!HatDaten) return liste;

            SpurInfo rate = new SpurInfo();
            rate.Name = "Rahmen je Sekunde";
            rate.Einheit = "1/s";
            rate.Dezimalen = 1;
            rate.Quelle = "alle Rahmen im Mitschnitt · Skala ab 0";
            // The rate scale gets true as its third argument and an upper bound of at least 1.
            // Without a range, a 0 to 1 scale keeps Lo and Hi defined for drawing.
            rate.Hat = daten.RateBereich(out rate.Klein, out rate.Gross);
            rate.Skala = rate.Hat ? VerlaufSkala.Fuer(rate.Klein, Math.Max(rate.Gross, 1), true) : VerlaufSkala.Fuer(0, 1, true);
            liste.Add(rate);

            foreach (VerlaufSpur spur in daten.Spuren)
            {
                SpurInfo info = new SpurInfo();
                info.Spur = spur;
                info.Name = spur.Name;
                info.Einheit = spur.Einheit;
                info.Dezimalen = spur.Dezimalen;
                // Every bus-value row is flagged as an assumption, which adds the warning part to
                // its source line and its accessible text.
                info.Annahme = true;
                // PGN shown as five hex digits, the source as two.
                info.Quelle = "PGN " + IsobusKern.Hex(spur.Pgn, 5) + " · Quelle " + IsobusKern.Hex(spur.Quelle, 2);
                info.Hat = spur.Bereich(daten.Fachanzahl, out info.Klein, out info.Gross);
                info.Luecken = spur.HatLuecken(daten.Fachanzahl);
                // Rows without values still get a 0 to 1 scale, so Lo and Hi never read from a
                // null Skala.
                info.Skala = info.Hat ? VerlaufSkala.Fuer(info.Klein, info.Gross, false) : VerlaufSkala.Fuer(0, 1, false);
                liste.Add(info);
            }
            return liste;
        }

        private void Beschreibe()
        {
            // Per row the text holds the name and then "ohne Werte", a constant value or a range,
            // plus gap and assumption notes. The rows are joined with semicolons after the
            // duration, and the marker count goes last.
            string text = LeerText;
            if (HatDaten)
            {
                List<string> teile = new List<string>();
                foreach (SpurInfo i in infos)
                {
                    string wert;
                    if (!i.Hat) wert = " ohne Werte";
                    else if (i.Konstant) wert = " konstant " + i.Zahl(i.Klein) + " " + i.Einheit;
                    else wert = " " + i.Zahl(i.Klein) + " bis " + i.Zahl(i.Gross) + " " + i.Einheit;
                    if (i.Luecken) wert += ", mit Lücken";
                    teile.Add(i.Name + wert + (i.Annahme ? " (Annahme, zu prüfen; " + i.Quelle + ")" : ""));
                }
                text = "Zeitverlauf über " + Sek(daten.AchsenEnde) + " s: " + string.Join("; ", teile.ToArray())
                    + (daten.Marken.Count > 0 ? "; " + daten.Marken.Count + " Markierungen" : "") + ".";
            }
            roll.AccessibleDescription = text;
        }

        // ---- Plan ----

        private int Zeile(Font f) { return Zeichnen.Zeilenabstand(f); }
        private int Hoch(Font f) { return Zeichnen.ZeilenHoehe(f); }
        /// <summary>
        /// Pads the measured width by 5 percent plus two scaled pixels so estimates err wide; a
        /// width of 200 becomes 210 plus Px(2).
        /// </summary>
        private int Breit(string text, Font f) { return Zeichnen.Breite(text, f) * 21 / 20 + Skala.Px(2); }

        /// Mindesthöhe eines Plots
        private int MinPlot { get { return Skala.Px(MindestPlotPx); } }

        private int MaxPlot { get { return Skala.Px(88); } }

        /// <summary>
        /// The format is chosen from the whole axis length, so every label on one axis uses the
        /// same minute or hour form.
        /// </summary>
        private string AchsenText(double sekunden)
        {
            return VerlaufRechnung.ZeitText(sekunden, daten.AchsenEnde >= VerlaufRechnung.MinutenAb, daten.AchsenEnde >= 3600);
        }

        private string SkalaText(SpurInfo i, double v)
        {
            return i.Skala.Text(v) + " " + i.Einheit;
        }

        private int GutterBreite(Plan p)
        {
            // The gutter must hold the time-unit label, the title gap and half the label for 0 s.
            // It must also hold the widest top or bottom scale label of any row with values, plus
            // a Px(12) margin.
            int breit = Breit(VerlaufRechnung.ZeitEinheit(daten.AchsenEnde), kleinSchrift)
                + Skala.Px(TitelAbstandPx) + Breit(AchsenText(0), kleinSchrift) / 2;
            foreach (SpurInfo i in infos)
            {
                if (!i.Hat) continue;
                breit = Math.Max(breit, Math.Max(Breit(SkalaText(i, i.Hi), kleinSchrift), Breit(SkalaText(i, i.Lo), kleinSchrift)));
            }
            return breit + Skala.Px(12);
        }

        private int Ueber()
        {
            // Fixed height per row above and below the plot: top margin Px(6), header line, source
            // line, Px(3) before the plot and Px(5) after it. This matches the plot offset used in
            // ZeichneSpur.
            return Skala.Px(6) + Hoch(kopfSchrift) + Hoch(kleinSchrift) + Skala.Px(3) + Skala.Px(5);
        }

        private Plan Berechne(int breite, int hoehe)
        {
            Plan p = new Plan();
            p.Breite = breite;
            p.Hoehe = hoehe;
            // Without data only the footer is laid out; all other plan fields stay zero.
            if (!HatDaten)
            {
                BaueFuss(p, breite);
                p.Gesamt = FussHoehe(p);
                return p;
            }

            // The gutter is capped at a third of the width, with that cap never below Px(40). For
            // example, width 600 with 250 needed gives 200.
            p.Links = Math.Min(GutterBreite(p), Math.Max(Skala.Px(40), breite / 3));
            p.Kante = breite - 1;
            // Leaves room for half the end-time label at the right, but keeps the plot at least
            // Px(40) wide.
            p.Rechts = Math.Max(p.Links + Skala.Px(40), p.Kante - Breit(AchsenText(daten.AchsenEnde), kleinSchrift) / 2);
            // Zero without markers, which also keeps Lege from creating a marker strip.
            p.MarkenH = daten.Marken.Count > 0 ? Zeile(kleinSchrift) + Skala.Px(4) : 0;
            p.KopfH = Hoch(kopfSchrift) + Hoch(kleinSchrift);
            p.AchsenH = Skala.Px(6) + Zeile(kleinSchrift) + Skala.Px(4);
            p.Minuten = daten.AchsenEnde >= VerlaufRechnung.MinutenAb;
            p.Stunden = daten.AchsenEnde >= 3600;
            // Minimum tick spacing is the end-time label width plus Px(16), and at least Px(64).
            p.ZeitAbstand = Math.Max(Skala.Px(64), Breit(VerlaufRechnung.ZeitText(daten.AchsenEnde, p.Minuten, p.Stunden), kleinSchrift) + Skala.Px(16));
            p.Teilung = VerlaufRechnung.Teilung(daten.AchsenEnde, p.Rechts - p.Links, p.ZeitAbstand);

            BaueFuss(p, breite);
            int spuren = infos.Count;
            int über = Ueber();
            int fuss = FussHoehe(p);
            // Height left for rows and footer once the fixed marker and axis strips are
            // subtracted.
            int rest = hoehe - p.MarkenH - p.AchsenH;
            // Plot height if all rows and the footer fit. For example, rest 700, footer 100, 3
            // rows and overhead 60 give 600 / 3 - 60 = 140, which is then capped by MaxPlot.
            int passend = spuren > 0 ? (rest - fuss) / spuren - über : 0;
            if (passend >= MinPlot) p.PlotH = Math.Min(MaxPlot, passend);
            else
            {
                // Zu wenig Platz: Plots werden kleiner, gescrollt wird danach
                int zeilen = Math.Max(1, rest / (über + MinPlot));
                // The footer is ignored here, and the height never falls below Px(24). For
                // example, rest 300, overhead 60 and MinPlot 64 give 300 / 124 = 2 rows and 150 -
                // 60 = 90 px each.
                p.PlotH = Math.Max(Skala.Px(24), rest / zeilen - über);
            }
            p.Block = über + p.PlotH;
            // Estimated total; Lege sets the content height from the parts it actually creates.
            p.Gesamt = spuren * p.Block + fuss;
            return p;
        }

        private int FussHoehe(Plan p)
        {
            int h = 0;
            // Each footer line takes one line height. The first line of a paragraph adds Px(10) if
            // it is the very first footer line and non-empty, otherwise Px(4).
            foreach (FussZeile z in p.Fuss) h += Zeile(kleinSchrift) + (z.Anfang ? Skala.Px(z.Text.Length > 0 && h == 0 ? 10 : 4) : 0);
            return h;
        }

        private void BaueFuss(Plan p, int breite)
        {
            // Paragraph order: assumption warning, missing kinds, extra sources, line legend, gap
            // note, then marker hint and legend.
            List<string> absaetze = new List<string>();
            if (!HatDaten)
            {
                absaetze.Add(LeerText);
            }
            else
            {
                List<VerlaufArt> fehlt = new List<VerlaufArt>();
                // A kind counts as present if any track has it.
                foreach (VerlaufArt art in new VerlaufArt[] { VerlaufArt.Geschwindigkeit, VerlaufArt.Zapfwelle, VerlaufArt.Hubwerk })
                {
                    bool gibt = false;
                    foreach (VerlaufSpur spur in daten.Spuren) if (spur.Art == art) gibt = true;
                    if (!gibt) fehlt.Add(art);
                }
                if (daten.Spuren.Count > 0) absaetze.Add(AnnahmeText);
                // When all three kinds are missing, one combined sentence replaces the list.
                if (fehlt.Count == 3) absaetze.Add("Der Mitschnitt enthält keine Geschwindigkeits-, Zapfwellen- oder Hubwerksnachrichten.");
                else if (fehlt.Count > 0)
                {
                    List<string> namen = new List<string>();
                    foreach (VerlaufArt art in fehlt) namen.Add(art == VerlaufArt.Geschwindigkeit ? "Geschwindigkeit" : art == VerlaufArt.Zapfwelle ? "Zapfwelle" : "Hubwerk");
                    absaetze.Add("Nicht im Mitschnitt: " + string.Join(", ", namen.ToArray()) + ".");
                }
                foreach (VerlaufSpur spur in daten.Spuren)
                {
                    // Only the first source per track is plotted; this reports how many others
                    // were seen, in singular or plural.
                    if (spur.WeitereQuellen > 0) absaetze.Add("Von " + spur.Name + " gibt es " + spur.WeitereQuellen + " weitere " + (spur.WeitereQuellen == 1 ? "Quelle" : "Quellen") + "; gezeigt wird die erste im Mitschnitt.");
                }
                // Describes what ZeichnePlot draws: the line joins bin means, and the thin stroke
                // spans each bin's minimum to maximum.
                absaetze.Add("Linie: Mittel je Fach (" + Sek(daten.FachSekunden) + " s); dünner Strich: kleinster bis größter Wert im Fach.");
                foreach (SpurInfo i in infos) if (i.Luecken) { absaetze.Add(LueckenText); break; }
                MarkenAbsaetze(absaetze);
            }

            // Wrap width is the full width less Px(8), but at least Px(80).
            int umbruch = Math.Max(Skala.Px(80), breite - Skala.Px(8));
            foreach (string absatz in absaetze)
            {
                // Colour is chosen by text identity; only the assumption paragraph is drawn in
                // warning colour.
                Color farbe = absatz == AnnahmeText ? Farben.Warnung : Farben.Gedaempft;
                bool anfang = true;
                // Each wrapped line becomes its own FussZeile; only the first of a paragraph
                // carries Anfang, which adds the paragraph gap.
                foreach (string zeile in Zeichnen.Umbrechen(absatz, kleinSchrift, umbruch))
                {
                    FussZeile z = new FussZeile();
                    z.Text = zeile;
                    z.Farbe = farbe;
                    z.Anfang = anfang;
                    anfang = false;
                    p.Fuss.Add(z);
                }
            }
        }

        /// Hinweis der Datei, eine Zeile je Markierung und die nicht eingezeichneten
        private void MarkenAbsaetze(List<string> absaetze)
        {
            if (markenHinweis.Length > 0) absaetze.Add(markenHinweis);
            int anzahl = daten.Marken.Count;
            // The "no markers" sentence appears only when there are neither drawn markers nor
            // markers outside the recording.
            if (anzahl == 0 && daten.MarkenAusserhalb == 0)
            {
                absaetze.Add("Keine Markierungen gespeichert.");
                return;
            }
            for (int i = 0; i < anzahl && i < MaxLegende; i++)
            {
                VerlaufMarke m = daten.Marken[i];
                // Numbered from 1 in list order; a marker with empty text shows as, for example,
                // "2 · 4,5 s · ohne Text".
                absaetze.Add((i + 1) + " · " + Sek(m.Sekunden) + " s · " + (m.Text.Length > 0 ? m.Text : "ohne Text"));
            }
            // With 11 markers, eight legend lines are followed by "… und 3 weitere Markierungen."
            if (anzahl > MaxLegende) absaetze.Add("… und " + (anzahl - MaxLegende) + " weitere Markierungen.");
            if (daten.MarkenAusserhalb > 0) absaetze.Add(daten.MarkenAusserhalb + (daten.MarkenAusserhalb == 1 ? " Markierung liegt" : " Markierungen liegen") + " außerhalb des Mitschnitts und " + (daten.MarkenAusserhalb == 1 ? "ist" : "sind") + " nicht eingezeichnet.");
        }

        // ---- Aufbau ----

        public void Lege(int breite, int hoehe)
        {
            // Skips the rebuild only when the data is unchanged and the size matches the last
            // plan. Otherwise every part is recreated.
            if (!veraltet && plan != null && plan.Breite == breite && plan.Hoehe == hoehe) return;
            plan = Berechne(breite, hoehe);
            veraltet = false;
            roll.MaxLuft = Math.Max(plan.Block, Skala.Px(90));
            // Layout stays suspended while old parts go and new ones come, and resumes once after
            // the content height is set.
            roll.Inhalt.SuspendLayout();
            Raeume();
            // Marker and axis strips keep fixed heights outside the scrolling content.
            roll.SetzeFeste(plan.MarkenH, plan.AchsenH);

            int y = 0;
            for (int n = 0; n < infos.Count; n++)
            {
                SpurInfo info = infos[n];
                // Per-iteration copies give each paint delegate its own row, index and plan. Every
                // row but the first draws a separator.
                int nr = n;
                Plan pl = plan;
                Teil teil = NeuerTeil(y, pl.Block, breite, delegate(Graphics g, Size gr) { ZeichneSpur(g, pl, info, nr > 0); });
                teil.AccessibleName = info.Name;
                y += pl.Block;
            }
            foreach (FussZeile zeile in plan.Fuss)
            {
                FussZeile z = zeile;
                // True only for the first footer part, because y then still equals the end of the
                // last row block. Only that part draws the separator, and only when rows exist.
                bool oberste = y == infos.Count * plan.Block;
                // Same gaps as FussHoehe: Px(10) above the first footer line and Px(4) above later
                // paragraph starts.
                int luft = z.Anfang ? Skala.Px(oberste ? 10 : 4) : 0;
                int h = Zeile(kleinSchrift) + luft;
                Teil teil = NeuerTeil(y, h, breite, delegate(Graphics g, Size gr)
                {
                    if (oberste && infos.Count > 0) Zeichnen.Linie(g, 0, Skala.Px(4), gr.Width - 1, Skala.Px(4));
                    TextRenderer.DrawText(g, z.Text, kleinSchrift, new Point(0, luft), z.Farbe,
                        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                });
                teil.AccessibleName = z.Text;
                y += h;
            }
            // Content height is the real sum of the created parts, not plan.Gesamt.
            roll.SetzeInhaltHoehe(y);
            roll.Inhalt.ResumeLayout(true);

            if (HatDaten)
            {
                Plan pl = plan;
                // Strips are created only with data, and the marker strip only when markers exist.
                if (pl.MarkenH > 0) markenLeiste = NeuerStreifen(roll.Kopf, pl.MarkenH, breite, delegate(Graphics g, Size gr) { ZeichneMarkenText(g, pl); });
                achsenLeiste = NeuerStreifen(roll.Fuss, pl.AchsenH, breite, delegate(Graphics g, Size gr) { ZeichneAchse(g, pl); });
            }
        }

        private Teil NeuerTeil(int y, int hoehe, int breite, Action<Graphics, Size> male)
        {
            // The part focuses roll on mouse down. Being listed in inhaltTeile lets RechteKante,
            // GanzeSpurenSichtbar and Raeume see it.
            Teil t = new Teil(roll);
            t.Male = male;
            t.SetBounds(0, y, breite, hoehe);
            roll.Inhalt.Controls.Add(t);
            inhaltTeile.Add(t);
            return t;
        }

        private Control NeuerStreifen(Panel eltern, int hoehe, int breite, Action<Graphics, Size> male)
        {
            // Strips are not added to inhaltTeile; they are held only in markenLeiste and
            // achsenLeiste.
            Teil t = new Teil(roll);
            t.Male = male;
            t.SetBounds(0, 0, breite, hoehe);
            eltern.Controls.Add(t);
            return t;
        }

        private void Raeume()
        {
            // Each part is removed from its host before disposal. The strip fields are nulled so
            // RechteKante and the next Raeume skip them.
            foreach (Control c in inhaltTeile) { roll.Inhalt.Controls.Remove(c); c.Dispose(); }
            inhaltTeile.Clear();
            if (markenLeiste != null) { roll.Kopf.Controls.Remove(markenLeiste); markenLeiste.Dispose(); markenLeiste = null; }
            if (achsenLeiste != null) { roll.Fuss.Controls.Remove(achsenLeiste); achsenLeiste.Dispose(); achsenLeiste = null; }
        }

        // ---- Abfragen für die Prüfung ----

        public bool TextenPassen()
        {
            // Without data there is nothing that could overflow.
            if (!HatDaten) return true;
            // Uses the current plan, or computes one from the host's inner width and height
            // without storing it.
            Plan pl = plan ?? Berechne(roll.BreiteInnen, roll.Height);
            // Fails if the gutter is narrower than the time-unit label, the title gap and half the
            // 0 s label.
            if (pl.Links < Zeichnen.Breite(VerlaufRechnung.ZeitEinheit(daten.AchsenEnde), kleinSchrift) + Skala.Px(TitelAbstandPx) + Breit(AchsenText(0), kleinSchrift) / 2) return false;
            int rand = pl.Kante;
            foreach (SpurInfo i in infos)
            {
                // The header needs name, title gap and short range text within Kante, which is the
                // width less one.
                int name = Zeichnen.Breite(i.Name, kopfSchrift) + Skala.Px(TitelAbstandPx);
                int wert = Zeichnen.Breite(KurzBereich(i), kopfSchrift);
                if (name + wert > rand) return false;
                // Checks the source line at level 3, the shortest form.
                if (Zeichnen.Breite(QuellZeile(i, 3), kleinSchrift) > rand) return false;
                int skalaBreit = Math.Max(Zeichnen.Breite(SkalaText(i, i.Hi), kleinSchrift), Zeichnen.Breite(SkalaText(i, i.Lo), kleinSchrift));
                // Scale labels end Px(10) left of the plot (Px(4) tick plus Px(6) gap), so they
                // need that much room in the gutter.
                if (i.Hat && skalaBreit + Skala.Px(10) > pl.Links) return false;
            }
            return true;
        }

        public int GanzeSpurenSichtbar(out bool angeschnitten)
        {
            angeschnitten = false;
            // Counts content parts lying wholly between the scroll value roll.Balken.Wert and the
            // visible bottom in content coordinates. Footer lines count as parts too, and
            // angeschnitten flags one crossing the bottom edge.
            if (plan == null || infos.Count == 0) return 0;
            int unten = roll.SichtgrenzeUnten - plan.MarkenH + roll.Balken.Wert;
            int ganz = 0;
            foreach (Control c in inhaltTeile)
            {
                if (c.Top < unten && c.Bottom > unten) angeschnitten = true;
                if (c.Bottom <= unten && c.Top >= roll.Balken.Wert) ganz++;
            }
            return ganz;
        }

        private string KurzBereich(SpurInfo i)
        {
            // Example with one decimal, gaps and range 0 to 12.5: "min 0,0 · max 12,5 km/h · mit
            // Lücken".
            if (!i.Hat) return "keine Werte";
            string dahinter = i.Luecken ? " · mit Lücken" : "";
            if (i.Konstant) return "konstant " + i.Zahl(i.Klein) + " " + i.Einheit + dahinter;
            return "min " + i.Zahl(i.Klein) + " · max " + i.Zahl(i.Gross) + " " + i.Einheit + dahinter;
        }

        public string KopfBereich(string spurName)
        {
            // The first row with a matching name wins; returns an empty string if none matches.
            foreach (SpurInfo i in infos) if (i.Name == spurName) return KurzBereich(i);
            return "";
        }

        public int PlotHoehe { get { return plan == null ? 0 : plan.PlotH; } }

        public int SpurAnzahl { get { return infos.Count; } }

        /// Stimmt der Plan, liegen alle Achsenbeschriftungen im Plot
        public bool AchsenTexteInnen()
        {
            // Negative positions mean the label was dropped. This is allowed for inner ticks but
            // not for the first or last tick.
            if (plan == null || !HatDaten) return true;
            List<int> xs, breiten;
            int[] lagen = AchsenLagen(plan, out xs, out breiten);
            int frei = int.MinValue;
            for (int n = 0; n < lagen.Length; n++)
            {
                if (lagen[n] < 0)
                {
                    if (n == 0 || n == lagen.Length - 1) return false;
                    continue;
                }
                // A placed label must end within Kante + 1 and start no earlier than the end of
                // the previous placed label.
                if (lagen[n] < 0 || lagen[n] + breiten[n] > plan.Kante + 1 || lagen[n] < frei) return false;
                frei = lagen[n] + breiten[n];
            }
            return true;
        }

        /// Quelle und Annahme einer Spur, in erkennbaren Kürzungsstufen
        private string QuellZeile(SpurInfo i, int stufe)
        {
            // Rows not flagged as an assumption always show their plain source.
            if (!i.Annahme) return i.Quelle;
            // Level 0 is the full line, level 1 drops "zu prüfen", level 2 drops the source and
            // level 3 keeps only "Annahme". Higher levels clamp to 3.
            string[] stufen = { i.Quelle + " · Annahme, zu prüfen", i.Quelle + " · Annahme", "Annahme, zu prüfen", "Annahme" };
            return stufen[Math.Min(stufe, stufen.Length - 1)];
        }

        private int X(Plan p, double sekunden)
        {
            // Linear map onto Links to Rechts, then clamped. For example, Links 100, Rechts 500
            // and axis end 200 s map 50 s to 200.
            int x = p.Links + (int)Math.Round(sekunden / daten.AchsenEnde * (p.Rechts - p.Links));
            return Math.Min(p.Rechts, Math.Max(p.Links, x));
        }

        private void ZeichneSpur(Graphics g, Plan p, SpurInfo i, bool trennlinie)
        {
            // Separator line at the top of every row except the first.
            if (trennlinie) Zeichnen.Linie(g, 0, Skala.Px(1), p.Kante, Skala.Px(1));
            int o = Skala.Px(6);

            // Kopf: Name links, Bereich rechts, etwa 10,5 pt
            string bereich = KurzBereich(i);
            // When the header does not fit, a non-constant range drops the "min" and "max" words
            // and becomes "a bis b".
            if (Zeichnen.Breite(i.Name, kopfSchrift) + Skala.Px(TitelAbstandPx) + Zeichnen.Breite(bereich, kopfSchrift) > p.Kante && i.Hat && !i.Konstant)
                bereich = i.Zahl(i.Klein) + " bis " + i.Zahl(i.Gross) + " " + i.Einheit + (i.Luecken ? " · mit Lücken" : "");
            int kopfY = Zeichnen.Mitte2(new Rectangle(0, o, 1, Hoch(kopfSchrift)));
            Zeichnen.TextMitte(g, i.Name, kopfSchrift, 0, kopfY, Farben.Text);
            Zeichnen.TextMitte(g, bereich, kopfSchrift, p.Kante - Zeichnen.Breite(bereich, kopfSchrift), kopfY,
                i.Hat ? Farben.Fliesstext : Farben.Gedaempft);

            // Quelle und Annahme, bei Bedarf gekürzt
            int stufe = 0;
            while (stufe < 3 && Zeichnen.Breite(QuellZeile(i, stufe), kleinSchrift) > p.Kante) stufe++;
            // The first level that fits within Kante, or level 3 even if that still does not fit.
            string zeile = QuellZeile(i, stufe);
            int zeilenY = Zeichnen.Mitte2(new Rectangle(0, o + Hoch(kopfSchrift), 1, Hoch(kleinSchrift)));
            // Where the assumption part starts. At 0 the whole line is a warning; above 0 the part
            // before it is drawn muted.
            int an = zeile.IndexOf("Annahme", StringComparison.Ordinal);
            if (an > 0)
            {
                string vorne = zeile.Substring(0, an);
                Zeichnen.TextMitte(g, vorne, kleinSchrift, 0, zeilenY, Farben.Gedaempft);
                // The warning part starts after vorne. Measuring with a "|" appended and then
                // subtracting the bar's width keeps vorne's trailing space inside the measured
                // text.
                Zeichnen.TextMitte(g, zeile.Substring(an), kleinSchrift,
                    Zeichnen.Breite(vorne + "|", kleinSchrift) - Zeichnen.Breite("|", kleinSchrift), zeilenY, Farben.Warnung);
            }
            else Zeichnen.TextMitte(g, zeile, kleinSchrift, 0, zeilenY, an == 0 ? Farben.Warnung : Farben.Gedaempft);

            // Grafik, darunter die gegebene Plothöhe
            Rectangle plot = new Rectangle(p.Links, o + p.KopfH + Skala.Px(3), p.Rechts - p.Links, p.PlotH);
            // The plot sits Px(3) below the header and source lines and spans Links to Rechts.
            ZeichnePlot(g, p, i, plot);
        }

        private void ZeichnePlot(Graphics g, Plan p, SpurInfo i, Rectangle plot)
        {
            // Rows with values are inset top and bottom so Lo and Hi map inside the plot. The
            // baseline is drawn at the inset bottom.
            int rand = i.Hat ? SkalenRand() : 0;
            int unten = plot.Bottom - rand;
            Zeichnen.Linie(g, plot.Left, unten, plot.Right, unten);
            using (Pen gestrichelt = new Pen(Farben.RahmenGeist, 1f))
            {
                gestrichelt.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                // Each marker time gets a dashed vertical line through the plot.
                foreach (VerlaufMarke m in daten.Marken)
                {
                    int x = X(p, m.Sekunden);
                    g.DrawLine(gestrichelt, x, plot.Top, x, unten);
                }
            }

            if (!i.Hat)
            {
                // Spur null marks the rate row, which gets its own empty message.
                string text = i.Spur == null ? "Zu wenige Rahmen für eine Rate." : "Keine Werte.";
                Zeichnen.TextMitte(g, text, kleinSchrift, plot.Left + Skala.Px(4), Zeichnen.Mitte2(plot), Farben.Gedaempft);
                return;
            }

            float oben = plot.Top + rand;
            float hoehe = plot.Height - 2 * rand;
            ZeichneSkalenwerte(g, i, plot, oben, hoehe);

            // Linie: nur die wirklich verbundenen Fächer; eine Brücke überbrückt
            // höchstens die eingetragene Weite von Lücken
            int fach = daten.Fachanzahl;
            // Width of one bin in pixels: bin seconds as a share of the axis length, times the
            // plot width.
            float breit = plot.Width * (float)(daten.FachSekunden / daten.AchsenEnde);
            // Anti-aliasing applies only to the curves; the earlier graphics state is restored
            // afterwards.
            System.Drawing.Drawing2D.GraphicsState alt = g.Save();
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            List<PointF> lauf = new List<PointF>();
            using (Pen klein = new Pen(Farben.RahmenGeist, 1f))
            using (Pen mittel = new Pen(Farben.Akzent, Math.Max(1.5f, Skala.Px(2) * 0.8f)))
            {
                mittel.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                // Largest bin distance still joined by one line. For the rate row it is 1, so any
                // bin without a value breaks the line.
                int brueckeMax = i.Spur == null ? 1 : i.Spur.Brueckenweite(fach);
                int letzter = -1;
                for (int n = 0; n <= fach; n++)
                {
                    double mitte; double min; double max;
                    // The extra pass with n equal to fach only flushes the last run.
                    if (n >= fach) { ZeichneLauf(g, mittel, lauf); break; }
                    if (!Wert(i, n, out mitte, out min, out max)) continue;
                    // A distance above the bridge width ends the run. With width 2, bins 3 and 5
                    // stay joined, but 3 and 6 split.
                    if (letzter >= 0 && n - letzter > brueckeMax)
                    {
                        ZeichneLauf(g, mittel, lauf);
                        lauf.Clear();
                    }
                    letzter = n;

                    // Points sit at bin centres.
                    float x = plot.Left + (n + 0.5f) * breit;
                    lauf.Add(new PointF(x, Y(i, mitte, oben, hoehe)));
                    // Only tracks draw min-to-max strokes; for the rate row min equals max.
                    if (min < max && i.Spur != null) g.DrawLine(klein, x, Y(i, min, oben, hoehe), x, Y(i, max, oben, hoehe));
                }
            }
            g.Restore(alt);
        }

        /// <summary>
        /// Half a small line height plus one pixel.
        /// </summary>
        private int SkalenRand() { return Hoch(kleinSchrift) / 2 + 1; }

        private void ZeichneSkalenwerte(Graphics g, SpurInfo i, Rectangle plot, float oben, float hoehe)
        {
            string oberer = SkalaText(i, i.Hi), unterer = SkalaText(i, i.Lo);
            int y1 = (int)Math.Round(Y(i, i.Hi, oben, hoehe));
            int y2 = (int)Math.Round(Y(i, i.Lo, oben, hoehe));
            // Tick marks run from Px(4) left of the plot to its edge, and labels end Px(6) further
            // left.
            int rechts = plot.Left - Skala.Px(4), links = rechts - Skala.Px(6);
            Zeichnen.TextMitte(g, oberer, kleinSchrift, links - Zeichnen.Breite(oberer, kleinSchrift), 2 * y1, Farben.Fliesstext);
            Zeichnen.TextMitte(g, unterer, kleinSchrift, links - Zeichnen.Breite(unterer, kleinSchrift), 2 * y2, Farben.Fliesstext);
            using (Pen marke = new Pen(Farben.Gedaempft, 1f))
            {
                g.DrawLine(marke, rechts, y1, plot.Left, y1);
                g.DrawLine(marke, rechts, y2, plot.Left, y2);
            }
        }

        private static float Y(SpurInfo i, double v, float oben, float hoehe)
        {
            // Fraction of Lo to Hi, clamped to 0..1, with Lo at the bottom. For example, Lo 0, Hi
            // 40, v 10, oben 10 and hoehe 80 give 10 + 80 - 20 = 70.
            double anteil = (v - i.Lo) / (i.Hi - i.Lo);
            return oben + hoehe - (float)(Math.Max(0, Math.Min(1, anteil)) * hoehe);
        }

        private bool Wert(SpurInfo i, int fach, out double mittel, out double min, out double max)
        {
            mittel = 0; min = 0; max = 0;
            if (i.Spur == null)
            {
                // The rate row takes one value per bin from daten.Rate, with min and max set to
                // that value.
                if (!daten.Rate(fach, out mittel)) return false;
                min = mittel; max = mittel;
                return true;
            }
            // Bins without values return false, and the plot loop skips them.
            if (!i.Spur.Hat(fach)) return false;
            mittel = i.Spur.Mittel(fach);
            min = i.Spur.Min(fach);
            max = i.Spur.Max(fach);
            return true;
        }

        /// Einzelnes Fach zeichnet keine Linie, sondern einen Punkt
        private static void ZeichneLauf(Graphics g, Pen linie, List<PointF> lauf)
        {
            // An empty run draws nothing; a single point becomes a filled circle with radius equal
            // to the pen width, at least 1.5.
            if (lauf.Count == 0) return;
            if (lauf.Count == 1)
            {
                float r = Math.Max(1.5f, linie.Width);
                using (SolidBrush pinsel = new SolidBrush(linie.Color)) g.FillEllipse(pinsel, lauf[0].X - r, lauf[0].Y - r, 2 * r, 2 * r);
                return;
            }
            g.DrawLines(linie, lauf.ToArray());
        }

        private void ZeichneMarkenText(Graphics g, Plan p)
        {
            List<int> xs = new List<int>();
            List<string> namen = new List<string>();
            foreach (VerlaufMarke m in daten.Marken) { xs.Add(X(p, m.Sekunden)); namen.Add(m.Text); }
            int zeile = Zeile(kleinSchrift);
            using (Pen gestrichelt = new Pen(Farben.RahmenGeist, 1f))
            {
                gestrichelt.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                // Dashed lines start one line height down, below the label row.
                foreach (int x in xs) g.DrawLine(gestrichelt, x, zeile, x, p.MarkenH);
            }
            // VerlaufRechnung.Marken places the texts between 0 and Kante with a Px(4) gap, using
            // padded widths and Zeichnen.Auslassung. Each result says which side of its marker the
            // text goes on.
            List<MarkenText> setz = VerlaufRechnung.Marken(xs, namen, 0, p.Kante, Skala.Px(4),
                delegate(string s) { return Breit(s, kleinSchrift); },
                Zeichnen.Auslassung);
            foreach (MarkenText m in setz)
            {
                // Left-side texts end Px(4) before the marker, and right-side texts start Px(4)
                // after it.
                int ziel = m.Links ? m.X - Skala.Px(4) - Zeichnen.Breite(m.Text, kleinSchrift) : m.X + Skala.Px(4);
                TextRenderer.DrawText(g, m.Text, kleinSchrift, new Point(ziel, 0), Farben.Fliesstext,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            }
        }

        /// Lagen der Zeitbeschriftungen zu p.Teilung; eine negative Lage
        /// bleibt unbeschriftet
        private int[] AchsenLagen(Plan p, out List<int> xs, out List<int> breiten)
        {
            xs = new List<int>();
            breiten = new List<int>();
            foreach (double sek in p.Teilung)
            {
                xs.Add(X(p, sek));
                breiten.Add(Breit(VerlaufRechnung.ZeitText(sek, p.Minuten, p.Stunden), kleinSchrift));
            }
            // Labels are placed within 0 to Kante + 1 with at least Px(8) between them; a negative
            // entry means no label.
            return VerlaufRechnung.AchsenLagen(xs, breiten, 0, p.Kante + 1, Skala.Px(8));
        }

        private void ZeichneAchse(Graphics g, Plan p)
        {
            Zeichnen.Linie(g, p.Links, 0, p.Rechts, 0);
            int o = Skala.Px(6);
            int y = Zeichnen.Mitte2(new Rectangle(0, o, 1, Hoch(kleinSchrift)));
            string einheit = VerlaufRechnung.ZeitEinheit(daten.AchsenEnde);
            List<int> xs, breiten;
            int[] lagen = AchsenLagen(p, out xs, out breiten);
            // The unit label sits a title gap left of the first placed label, or left of the plot
            // edge when that label was dropped.
            int links = lagen.Length > 0 && lagen[0] >= 0 ? lagen[0] : p.Links;
            Zeichnen.TextMitte(g, einheit, kleinSchrift, links - Skala.Px(TitelAbstandPx) - Zeichnen.Breite(einheit, kleinSchrift), y, Farben.Fliesstext);
            using (Pen marke = new Pen(Farben.Gedaempft, 1f))
            {
                for (int n = 0; n < xs.Count; n++)
                {
                    // Every tick gets a Px(4) mark even when its label was dropped.
                    g.DrawLine(marke, xs[n], 0, xs[n], Skala.Px(4));
                    if (lagen[n] >= 0) Zeichnen.TextMitte(g, VerlaufRechnung.ZeitText(p.Teilung[n], p.Minuten, p.Stunden),
                        kleinSchrift, lagen[n], y, Farben.Fliesstext);
                }
            }
        }

        // ---- interne Hilfsklassen ----

        private sealed class SpurInfo
        {
            public string Name = "";
            public string Einheit = "";
            public string Quelle = "";
            public int Dezimalen;
            public bool Hat;
            public bool Annahme;
            public bool Luecken;
            public double Klein;
            public double Gross;
            public VerlaufSkala Skala;
            public VerlaufSpur Spur;

            /// <summary>
            /// Formats with this row's number of decimals.
            /// </summary>
            public string Zahl(double v) { return Z(v, Dezimalen); }
            public double Lo { get { return Skala.Lo; } }
            public double Hi { get { return Skala.Hi; } }
            /// <summary>
            /// Constant when the spread is within 1e-9 times the larger of 1 and the absolute
            /// maximum; with a maximum of 1000 that allows 1e-6. Rows without values are never
            /// constant.
            /// </summary>
            public bool Konstant { get { return Hat && Gross - Klein <= 1e-9 * Math.Max(1, Math.Abs(Gross)); } }
        }

        private sealed class Plan
        {
            public int Breite;
            public int Hoehe;
            public int Links;
            public int Rechts;
            /// <summary>
            /// Width less one; the right limit for header text, separators and axis labels.
            /// </summary>
            public int Kante;
            public int KopfH;
            public int PlotH;
            /// <summary>
            /// Row height: the fixed overhead from Ueber plus PlotH.
            /// </summary>
            public int Block;
            public int MarkenH;
            public int AchsenH;
            public int Gesamt;
            public int ZeitAbstand;
            public bool Minuten;
            public bool Stunden;
            public List<double> Teilung = new List<double>();
            public List<FussZeile> Fuss = new List<FussZeile>();
        }

        private struct FussZeile
        {
            public string Text;
            public Color Farbe;
            /// <summary>
            /// Set on a paragraph's first wrapped line; it adds the gap above it.
            /// </summary>
            public bool Anfang;
        }

        /// Zeichenteil; gibt beim Anklicken den Fokus an die Rollfläche
        private sealed class Teil : Control
        {
            /// <summary>
            /// Paint callback; while it is null only the background is painted.
            /// </summary>
            public Action<Graphics, Size> Male;

            public Teil(Control fokus)
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                // Neither selectable nor a tab stop; a mouse click moves focus to the given
                // control instead.
                SetStyle(ControlStyles.Selectable, false);
                TabStop = false;
                BackColor = Farben.Fenster;
                AccessibleRole = AccessibleRole.StaticText;
                MouseDown += delegate(object s, MouseEventArgs a) { fokus.Focus(); };
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                // Clears to the window colour before the delegate draws.
                e.Graphics.Clear(Farben.Fenster);
                if (Male != null) Male(e.Graphics, ClientSize);
            }
        }
    }

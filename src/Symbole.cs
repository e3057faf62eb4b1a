/*
 * Draws single-colour line icons from compact path strings laid out in a 24-unit box. Daten
 * supplies the string for each Symbol. Baue splits it with Zerlege and turns its commands into
 * GraphicsPath segments, reading numbers through Zahl, points through Ziel and arcs through Bogen.
 * Pfad caches each built path in the static Pfade dictionary. Zeichne clones a cached path, scales
 * and centres it into the target field and strokes it, and Aufraeumen disposes the cache, after
 * which Pfad rebuilds paths on demand.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

// Die Bildchen der Oberfläche: einfarbige Linienzeichen in einem Kasten von 24 Einheiten,
// beschrieben als Pfaddaten und beim ersten Gebrauch zu einem GraphicsPath aufgebaut.
public static class Symbole
{
    /// <summary>
    /// The paths stay in 24-unit coordinates and are not transformed in place; Zeichne works on a
    /// clone for this reason.
    /// </summary>
    private static readonly Dictionary<Symbol, GraphicsPath> Pfade = new Dictionary<Symbol, GraphicsPath>();

    // Der Linienzug eines Bildchens als Pfaddaten (Einheitskasten 24).
    public static string Daten(Symbol s)
    {
        switch (s)
        {
            case Symbol.Start: return "M4 11.5 12 5l8 6.5V20h-5.5v-5h-5v5H4z";
            case Symbol.Aufnahme: return "O12 12 8.5 O12 12 3";
            case Symbol.Mitschnitte: return "M5 7h14M5 12h14M5 17h9";
            case Symbol.Protokoll: return "M7 3.5h7l4 4V20.5H7zM14 3.5v4h4M10 12.5h5M10 16h5";
            case Symbol.Info: return "O12 12 8.5 M12 11v5.5M12 7.8v.2";
            case Symbol.Hinweis: return "O12 12 8.5 M12 11v5.5M12 7.8v.2";
            case Symbol.Adapter: return "M12 4v13M9.5 6.5 12 4l2.5 2.5M7.5 10v2.5l4.5 2.5M16.5 8.5v3L12 14O12 19 2";
            case Symbol.Bus: return "M3 12h4l2.2-6 4 12 2.2-6H21";
            case Symbol.Ordner: return "M3.5 7h6l2 2.2h9V19h-17z";
            case Symbol.Datei: return "M7 3.5h7l4 4V20.5H7zM14 3.5v4h4";
            case Symbol.Pfeil: return "M5 12h14M13 6l6 6-6 6";
            case Symbol.Aktualisieren: return "M20 12a8 8 0 1 1-2.6-5.9M20 4.5V9h-4.5";
            case Symbol.Haken: return "m5 12.5 4.2 4.2L19 7";
            case Symbol.Warnung: return "M12 4 21 19.5H3zM12 10v4.5M12 17v.2";
            case Symbol.Fehler: return "O12 12 8.5 M9 9l6 6M15 9l-6 6";
            case Symbol.Frage: return "O12 12 8.5 M9.7 9.5a2.4 2.4 0 1 1 3.4 2.2c-.7.4-1.1.9-1.1 1.8M12 16.8v.2";
            case Symbol.Schliessen: return "M6 6l12 12M18 6 6 18";
            case Symbol.Stopp: return "M8 8h8v8H8z";
            case Symbol.Markierung: return "M6 20V4M6 5h11l-2.5 3.5L17 12H6";
            case Symbol.Startmenue: return "M5 5h6v6H5zM13 5h6v6h-6zM5 13h6v6H5zM13 13h6v6h-6z";
            case Symbol.Kopieren: return "M9 9h10v11H9zM5 15V4h10";
            case Symbol.Uhr: return "O12 12 8.5 M12 7v5l3 2";
            case Symbol.Regler: return "M4 7h16M4 12h16M4 17h16M9 4.5v5M15 9.5v5M8 14.5v5";
            // Any other symbol yields an empty string, which Baue turns into an empty path.
            default: return "";
        }
    }

    // Zeichnet ein Bildchen in das Feld, auf die Mitte des 24er-Kastens ausgerichtet, mit runden Strichenden.
    public static void Zeichne(Graphics g, Symbol s, Rectangle feld, Color farbe)
    {
        if (s == Symbol.Keins)
        {
            return;
        }
        // Only the width sets the scale, so the drawing is square with the field's width, anchored
        // at its top-left corner.
        float einheit = feld.Width / 24f;
        SmoothingMode alt = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        RectangleF umriss = Pfad(s).GetBounds();
        // These shifts move the centre of the path's bounds to (12,12). For "M5 7h14M5 12h14M5
        // 17h9" the bounds span x 5..19 and y 7..17, so both shifts are 0, while a shape spanning
        // x 4..18 moves right by 1.
        float verschieben = 12 - (umriss.X + umriss.Width / 2);
        float hochschieben = 12 - (umriss.Y + umriss.Height / 2);

        using (GraphicsPath p = (GraphicsPath)Pfad(s).Clone())
        using (Matrix m = new Matrix(einheit, 0, 0, einheit, feld.X + verschieben * einheit,
                                     feld.Y + hochschieben * einheit))
        using (Pen pen = new Pen(farbe, Strich * einheit))
        {
            p.Transform(m);
            pen.StartCap = LineCap.Round;
            pen.EndCap = LineCap.Round;
            pen.LineJoin = LineJoin.Round;
            g.DrawPath(pen, p);
        }
        g.SmoothingMode = alt;
    }

    // Das Bildchen als Weg, einmal aufgebaut und dann wiederverwendet.
    public static GraphicsPath Pfad(Symbol s)
    {
        GraphicsPath p;
        // The path is built on first use, and every later call returns the same object, so callers
        // must not dispose or modify it.
        if (!Pfade.TryGetValue(s, out p))
        {
            p = Baue(Daten(s));
            Pfade[s] = p;
        }
        return p;
    }

    // Gibt die zwischengespeicherten Wege frei.
    public static void Aufraeumen()
    {
        foreach (GraphicsPath p in Pfade.Values)
        {
            p.Dispose();
        }
        // Clearing after disposal makes Pfad build a new path instead of returning a disposed one.
        Pfade.Clear();
    }

    // Strichstärke in Einheiten des 24er-Kastens.
    private const float Strich = 1.6f;

    // ----- Das Path-Datenformat zerlegen und aufbauen --------------------

    // Zerlegt die Pfaddaten in Befehlsbuchstaben und Zahlen.
    public static List<string> Zerlege(string d)
    {
        List<string> teile = new List<string>();
        int i = 0;
        // Each letter becomes a one-character command token and each number a token, while any
        // other character, such as a space or comma, only separates tokens.
        while (i < d.Length)
        {
            char b = d[i];
            if (char.IsLetter(b))
            {
                teile.Add(b.ToString());
                i++;
            }
            else if (b == '-' || b == '.' || char.IsDigit(b))
            {
                int anfang = i;
                bool dezimal = false;
                if (b == '-')
                {
                    i++;
                }
                // A number ends at a second dot or at a minus sign, which allows the compact
                // notation. For example, "-.7.4-1.1.9" splits into "-.7", ".4", "-1.1" and ".9".
                while (i < d.Length && (char.IsDigit(d[i]) || (d[i] == '.' && !dezimal)))
                {
                    if (d[i] == '.')
                    {
                        dezimal = true;
                    }
                    i++;
                }
                teile.Add(d.Substring(anfang, i - anfang));
            }
            else
            {
                i++;
            }
        }
        return teile;
    }

    private static float Zahl(List<string> t, ref int i)
    {
        if (i >= t.Count)
        {
            throw new FormatException("Pfaddaten enden mitten im Befehl");
        }
        // The invariant culture reads '.' as the decimal point whatever the system locale is. A
        // token of just "-" or "." makes float.Parse throw a FormatException.
        return float.Parse(t[i++], CultureInfo.InvariantCulture);
    }

    // Baut aus den Pfaddaten den GraphicsPath mit den Befehlen M m L l H h V v C c A a Z z wie in SVG,
    // dazu O x y r für einen Kreis.
    public static GraphicsPath Baue(string d)
    {
        GraphicsPath p = new GraphicsPath();
        List<string> t = Zerlege(d);
        int i = 0;
        char befehl = ' ';
        PointF jetzt = PointF.Empty;   // der aktuelle Punkt
        PointF anfang = PointF.Empty;  // wo die gerade begonnene Figur anfing (Z springt dorthin)
        while (i < t.Count)
        {
            // A number where a letter could stand repeats the previous command with new arguments.
            // Data that begins with a number leaves befehl at ' ', which ends in the
            // FormatException below.
            if (char.IsLetter(t[i][0]))
            {
                befehl = t[i][0];
                i++;
                if (befehl == 'z' || befehl == 'Z')
                {
                    p.CloseFigure();
                    // After Z the current point is the figure's start, so a following relative
                    // command is measured from there.
                    jetzt = anfang;
                    continue;
                }
            }
            bool rel = char.IsLower(befehl);
            switch (char.ToUpperInvariant(befehl))
            {
                case 'M': // beginnt eine neue Figur
                    jetzt = Ziel(t, ref i, jetzt, rel);
                    anfang = jetzt;
                    p.StartFigure();
                    // In "M4 11.5 12 5", for example, the path moves to (4,11.5) and then draws a
                    // line to (12,5).
                    befehl = rel ? 'l' : 'L'; // weitere Koordinatenpaare nach M sind Linien
                    break;
                case 'L':
                    PointF nach = Ziel(t, ref i, jetzt, rel);
                    p.AddLine(jetzt, nach);
                    jetzt = nach;
                    break;
                case 'H':
                    float x = Zahl(t, ref i);
                    PointF nachH = new PointF(rel ? jetzt.X + x : x, jetzt.Y);
                    p.AddLine(jetzt, nachH);
                    jetzt = nachH;
                    break;
                case 'V':
                    float y = Zahl(t, ref i);
                    PointF nachV = new PointF(jetzt.X, rel ? jetzt.Y + y : y);
                    p.AddLine(jetzt, nachV);
                    jetzt = nachV;
                    break;
                case 'C':
                    PointF k1 = Ziel(t, ref i, jetzt, rel);
                    PointF k2 = Ziel(t, ref i, jetzt, rel);
                    PointF nach2 = Ziel(t, ref i, jetzt, rel);
                    p.AddBezier(jetzt, k1, k2, nach2);
                    jetzt = nach2;
                    break;
                case 'A':
                    jetzt = Bogen(p, t, ref i, jetzt, rel);
                    break;
                case 'O':
                    // Kreis um (ox, oy) mit Radius r als eigene Figur
                    float ox = Zahl(t, ref i);
                    float oy = Zahl(t, ref i);
                    float r = Zahl(t, ref i);
                    // Starting a figure on both sides keeps the circle separate from the lines
                    // before and after it, and the current point stays unchanged. "O12 12 8.5"
                    // adds an ellipse in the box (3.5, 3.5, 17, 17).
                    p.StartFigure();
                    p.AddEllipse(ox - r, oy - r, 2 * r, 2 * r);
                    p.StartFigure();
                    break;
                default:
                    throw new FormatException("Unbekannter Pfadbefehl " + befehl);
            }
        }
        return p;
    }

    private static PointF Ziel(List<string> t, ref int i, PointF jetzt, bool rel)
    {
        float x = Zahl(t, ref i);
        float y = Zahl(t, ref i);
        return rel ? new PointF(jetzt.X + x, jetzt.Y + y) : new PointF(x, y);
    }

    // Ein Kreisbogen wie der SVG-Befehl A: aus Endpunkt, Radius und den beiden Schaltern wird der Mittelpunkt
    // bestimmt und der Bogen mit AddArc angehängt.
    private static PointF Bogen(GraphicsPath p, List<string> t, ref int i, PointF von, bool rel)
    {
        float rx = Zahl(t, ref i);
        Zahl(t, ref i); // ry und Drehung werden überlesen: nur Kreisbögen
        Zahl(t, ref i);
        bool grossBogen = Zahl(t, ref i) != 0;
        bool imUhrzeigersinn = Zahl(t, ref i) != 0;
        PointF nach = Ziel(t, ref i, von, rel);

        double x1 = (von.X - nach.X) / 2.0;
        double y1 = (von.Y - nach.Y) / 2.0;
        double abstand = x1 * x1 + y1 * y1;
        if (abstand < 1e-9)
        {
            return nach; // derselbe Punkt: kein Bogen
        }
        // A radius shorter than half the chord cannot reach the end point, so it grows to exactly
        // half the chord, which puts the centre on the chord's midpoint.
        rx = (float)Math.Max(rx, Math.Sqrt(abstand)); // Radius zu klein: so weit vergrößern, dass der Bogen passt
        // There are two possible centres, and the flags pick one: equal large-arc and clockwise
        // flags take the negative root, different flags the positive one.
        double vorzeichen = grossBogen == imUhrzeigersinn ? -1 : 1;
        double rs = Math.Sqrt(Math.Max(0, (rx * rx - abstand) / abstand)) * vorzeichen;
        double cx = rs * y1;
        double cy = -rs * x1;
        double mx = cx + (von.X + nach.X) / 2.0;
        double my = cy + (von.Y + nach.Y) / 2.0;
        double winkel1 = Math.Atan2((y1 - cy) / rx, (x1 - cx) / rx);
        double winkel2 = Math.Atan2((-y1 - cy) / rx, (-x1 - cx) / rx);
        double schritt = winkel2 - winkel1;
        // The step is adjusted so its sign matches the clockwise flag. Going from (0,0) to (2,0)
        // with radius 1 puts the centre at (1,0), the start angle at 180° and the end at 0°, and
        // the raw step of -180° becomes +180° when the flag is set.
        if (imUhrzeigersinn && schritt < 0) schritt += 2 * Math.PI;
        if (!imUhrzeigersinn && schritt > 0) schritt -= 2 * Math.PI;

        // AddArc takes a bounding square and degrees, so the centre and radius become a square of
        // side 2·rx and both angles are converted from radians.
        p.AddArc((float)(mx - rx), (float)(my - rx), 2 * rx, 2 * rx,
                 (float)(winkel1 * 180 / Math.PI), (float)(schritt * 180 / Math.PI));
        return nach;
    }
}

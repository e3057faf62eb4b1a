/*
 * Holds the window's colour palette and maps each message level to a colour and a symbol. Most
 * colours are fixed hex values. Translucent white values are painted over whatever lies beneath.
 * The text shades are made opaque ahead of time by blending white over the window colour with
 * Ueber. Font requests are passed straight on to Schriften.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// FARBEN UND SCHRIFTEN. Dunkles Fenster `#023823`, der grüne `#98C800` ist nur Markierung (Schrift auf ihm
// dunkel `#011C11`), Schrift weiß. Warnung gelb, Fehler rot.

/// <summary>Die Farbmarken: Fenster, Flächen, Linien, Schrift und Stufen.</summary>
public static class Farben
{
    public static readonly Color Fenster = ColorTranslator.FromHtml("#023823");
    public static readonly Color Dunkler = ColorTranslator.FromHtml("#011C11");
    public static readonly Color Mittel  = ColorTranslator.FromHtml("#084B2E");
    public static readonly Color Hell    = ColorTranslator.FromHtml("#0F6039");
    public static readonly Color Akzent      = ColorTranslator.FromHtml("#98C800");
    public static readonly Color AkzentHell  = ColorTranslator.FromHtml("#B3E300");
    public static readonly Color AkzentText  = ColorTranslator.FromHtml("#011C11");
    public static readonly Color Text    = Color.White;
    /// <summary>
    /// Static readonly fields start up in the order they are written, so Fenster must come before
    /// every field that calls Ueber with it. Worked example: white at 0.82 over Fenster (2, 56, 35)
    /// gives (209, 219, 215).
    /// </summary>
    public static readonly Color Fliesstext = Ueber(Color.White, 0.82, Fenster);
    public static readonly Color Gedaempft  = Ueber(Color.White, 0.68, Fenster);
    /// <summary>
    /// These alpha values are not blended ahead of time, so they look different on every surface
    /// they are painted on.
    /// </summary>
    public static readonly Color Linie   = Color.FromArgb(46, 255, 255, 255);
    public static readonly Color RahmenGeist = Color.FromArgb(128, 255, 255, 255);
    public static readonly Color RahmenGeistAktiv = Color.FromArgb(158, 255, 255, 255);
    public static readonly Color Hover   = Color.FromArgb(20, 255, 255, 255);
    public static readonly Color Spur    = Color.FromArgb(15, 255, 255, 255);
    public static readonly Color Griff   = Color.FromArgb(71, 255, 255, 255);
    public static readonly Color Fehler  = ColorTranslator.FromHtml("#F97066");
    public static readonly Color FehlerText = ColorTranslator.FromHtml("#FF8A80"); // Fehlertext auf dunklem Grund
    public static readonly Color Ok      = ColorTranslator.FromHtml("#6FCF97");
    public static readonly Color Warnung = ColorTranslator.FromHtml("#F5B544");
    /// <summary>
    /// Info copies Gedaempft, so it has to come after Gedaempft.
    /// </summary>
    public static readonly Color Info    = Gedaempft;
    public static readonly Color GesperrtFlaeche = Color.FromArgb(20, 255, 255, 255);
    public static readonly Color GesperrtRahmen  = Color.FromArgb(31, 255, 255, 255);
    public static readonly Color GesperrtText    = Ueber(Color.White, 0.62, Fenster);

    /// <summary>Farbe mit Alpha über einen Grund; liefert die undurchsichtige Farbe, die tatsächlich gemalt wird.</summary>
    public static Color Ueber(Color vorn, double alpha, Color grund)
    {
        // Each channel is blended in a straight line: alpha 0 gives the ground and alpha 1 gives
        // vorn. An alpha outside 0 to 1 can push a channel past 0 to 255, and Color.FromArgb then
        // throws.
        return Color.FromArgb(
            (int)Math.Round(grund.R + (vorn.R - grund.R) * alpha),
            (int)Math.Round(grund.G + (vorn.G - grund.G) * alpha),
            (int)Math.Round(grund.B + (vorn.B - grund.B) * alpha));
    }

    /// <summary>Stufenfarbe zur Bedeutung.</summary>
    public static Color Stufenfarbe(Stufe s)
    {
        // Errors use the lighter FehlerText, not Fehler. Any level not listed here falls through
        // to Ok.
        if (s == Stufe.Fehler) return FehlerText;
        if (s == Stufe.Warnung) return Warnung;
        if (s == Stufe.Info) return Info;
        return Ok;
    }

    /// <summary>Stufenzeichen zur Bedeutung.</summary>
    public static Symbol Stufensymbol(Stufe s)
    {
        // Levels not listed here fall through to the tick symbol, in step with Stufenfarbe.
        if (s == Stufe.Fehler) return Symbol.Fehler;
        if (s == Stufe.Warnung) return Symbol.Warnung;
        if (s == Stufe.Info) return Symbol.Hinweis;
        return Symbol.Haken;
    }

    public static Font Normal(float punkt) { return Schriften.Normal(punkt); }
    public static Font Fett(float punkt)   { return Schriften.Fett(punkt); }
    public static Font Fest(float punkt)   { return Schriften.Fest(punkt); }
}

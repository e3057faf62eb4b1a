/*
 * Decides which adapter the start button uses and what to tell the user about the rest. Waehle
 * prefers the DCI adapter whenever it is present. Otherwise it takes the first usable foreign
 * device in list order and builds a blocked-device text from the first unusable one. InfoFuer
 * ranks a search error above that text, and that text above missing-driver hints. Instances are
 * immutable and are created only through Waehle.
 */
using System.Collections.Generic;

// Welcher Adapter bekommt den Knopf „Start“, und was steht zu den anderen.
public sealed class Adapterwahl
{
    public readonly AdapterArt Art;
    // Nur bei Art == Fremd: der nutzbare Fremdadapter (sonst null).
    public readonly FremdGeraet Geraet;
    /// <summary>
    /// Normalised to an empty string in the constructor, so it is never null.
    /// </summary>
    public readonly string DciText;
    // Warum ein gefundener Adapter nicht nutzbar ist (sonst leer).
    public readonly string NichtNutzbar;
    // Hinweis zur Suche, zu einem gesperrten Adapter oder zu fehlenden Treibern.
    public readonly string InfoText;
    /// <summary>
    /// Fehler only when the search reported an error; otherwise Info.
    /// </summary>
    public readonly Stufe InfoStufe;

    private Adapterwahl(AdapterArt art, FremdGeraet geraet, string dciText,
                        string nichtNutzbar, string info, Stufe stufe)
    {
        Art = art;
        Geraet = geraet;
        DciText = dciText ?? "";
        NichtNutzbar = nichtNutzbar;
        InfoText = info;
        InfoStufe = stufe;
    }

    // DCI hat Vorrang, sonst der erste nutzbare Fremdadapter.
    public static Adapterwahl Waehle(bool dciDa, string dciText,
                                     IList<FremdGeraet> fremd, string[] hinweise,
                                     string suchfehler)
    {
        // With DCI present, the foreign list, hints and search error are ignored and both texts
        // stay empty.
        if (dciDa)
            return new Adapterwahl(AdapterArt.Dci, null, dciText, "", "", Stufe.Info);

        FremdGeraet nutzbar = null;
        FremdGeraet gesperrt = null;
        // A single pass keeps the first usable and the first unusable device; later ones have no
        // effect.
        foreach (FremdGeraet g in fremd)
        {
            if (g.Nutzbar && nutzbar == null) nutzbar = g;
            if (!g.Nutzbar && gesperrt == null) gesperrt = g;
        }
        // Cuts the reason at its first semicolon: "Treiber fehlt; Code 5" becomes "Treiber
        // fehlt.".
        string sperre = gesperrt == null ? "" : Meldetext.Zwei(
            gesperrt.Anzeigename + " nicht nutzbar.", ErsterTeil(gesperrt.Grund, ";"));
        bool suchGestoert = !string.IsNullOrEmpty(suchfehler);
        return new Adapterwahl(nutzbar != null ? AdapterArt.Fremd : AdapterArt.Keiner,
            nutzbar, dciText, sperre, InfoFuer(sperre, hinweise, suchfehler), suchGestoert ? Stufe.Fehler : Stufe.Info);
    }

    private static string ErsterTeil(string text, string trenner)
    {
        int i = text.IndexOf(trenner, System.StringComparison.Ordinal);
        // A period is appended only when the separator was found; otherwise the text is returned
        // unchanged.
        return i < 0 ? text : text.Substring(0, i) + ".";
    }

    // Der Text hinter dem Trenner, etwa die Begründung nach „: “.
    private static string Nach(string text, string trenner)
    {
        int i = text.IndexOf(trenner, System.StringComparison.Ordinal);
        return i < 0 ? text : text.Substring(i + trenner.Length);
    }

    private static string InfoFuer(string sperre, string[] hinweise, string suchfehler)
    {
        if (!string.IsNullOrEmpty(suchfehler))
            return Meldetext.Zwei("Suche nach weiteren Adaptern gestört.", Nach(suchfehler, ": "));
        if (sperre.Length > 0)
            return sperre;
        // Reached only when there is neither a search error nor a blocked device. Hints are
        // matched by case-sensitive prefix, and every match adds an entry. With two entries the
        // text reads "Für A- und B-Adapter fehlt …".
        List<string> da = new List<string>();
        foreach (string h in hinweise)
        {
            if (h.StartsWith("PEAK", System.StringComparison.Ordinal)) da.Add("PEAK");
            else if (h.StartsWith("Kvaser", System.StringComparison.Ordinal)) da.Add("Kvaser");
        }
        if (da.Count == 0)
            return "";
        return "Für " + string.Join("- und ", da.ToArray()) + "-Adapter fehlt der Treiber des Herstellers.";
    }

    public static string Name(FremdGeraet g) { return g.Anzeigename + " · am Gerät ungetestet"; }

    public static string BereitHinweis(FremdGeraet g)
    {
        return Meldetext.Zwei(g.Anzeigename + " gefunden.", "Am Gerät ungetestet. Geöffnet wird er erst beim Start.");
    }
}

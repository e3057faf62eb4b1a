using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// <summary>
/// Kern der ChatGPT-Anbindung ohne Fenster, Dateisystem und Netz.
/// </summary>
public sealed class KiFehler
{
    public const int MaxFremdtext = 200;

    public readonly string Text;
    public readonly int Status;
    /// <summary>Sitzung neu anmelden; bei Abo-Anmeldung erst Datei neu einlesen.</summary>
    public readonly bool NeuAnmelden;
    /// <summary>Nutzerabbruch; kein Fehler, nichts anzeigen.</summary>
    public readonly bool Abgebrochen;

    private const string Marke = "[entfernt]";

    private KiFehler(string text, int status, bool neuAnmelden, bool abgebrochen)
    {
        Text = text;
        Status = status;
        NeuAnmelden = neuAnmelden;
        Abgebrochen = abgebrochen;
    }

    public override string ToString() { return Text; }

    /// <summary>Gleiche Meldung mit entfernten Geheimnissen (Bericht, Schlüssel); in der
    /// Schlüssel-Maske statt des Anmelde-Ablaufs anzuzeigen.</summary>
    public KiFehler Geschwaerzt(params string[] geheim)
    {
        return new KiFehler(Schwaerze(Text, geheim), Status, NeuAnmelden, Abgebrochen);
    }

    // ------------------------------------------------------------------ Fabrik

    public static KiFehler Einfach(string text) { return new KiFehler(text, 0, false, false); }

    public static KiFehler Abbruch(string text) { return new KiFehler(text, 0, false, true); }

    public static KiFehler AnmeldungNoetig(string text)
    {
        return new KiFehler(text, 0, true, false);
    }

    /// <summary>Der HTTP-Lauf ist ohne Antwort des Dienstes gescheitert.</summary>
    public static KiFehler Netz(KiNetzArt art)
    {
        switch (art)
        {
            case KiNetzArt.Abbruch: return Abbruch("Abgebrochen.");
            case KiNetzArt.Zeit:
                return Einfach("Zeitüberschreitung: Der Dienst hat nicht rechtzeitig geantwortet. Bitte versuchen Sie es erneut.");
            case KiNetzArt.Tls:
                return Einfach("Die gesicherte Verbindung ließ sich nicht aufbauen. Bitte prüfen Sie Datum und Uhrzeit des Rechners sowie Virenschutz und Proxy.");
            default:
                return Einfach("Keine Verbindung zum Dienst. Bitte prüfen Sie Ihre Internetverbindung.");
        }
    }

    /// <summary>Abgewiesene Anfrage samt Antwortkörper; Code und Meldung werden daraus gelesen.</summary>
    public static KiFehler Http(int status, string koerper, KiKontext kontext, bool eigenerSchluessel)
    {
        string code, meldung;
        LiesKoerper(koerper, out code, out meldung);
        return Aus(status, code, meldung, kontext, eigenerSchluessel);
    }

    /// <summary>Abgewiesene Anfrage. Der Code wird klein verglichen; die Meldung des
    /// Dienstes erscheint nur als kurzer Zusatz, nie als einziger Text.</summary>
    public static KiFehler Aus(int status, string code, string meldung, KiKontext kontext,
                               bool eigenerSchluessel)
    {
        // The code is lowered once here so every later comparison against the lowercase code
        // constants and the refresh-rejection list is exact and ordinal; a null code becomes
        // empty, which matches none of them.
        string c = (code ?? "").ToLowerInvariant();
        KiFehler nachCode = NachCode(status, c, kontext);
        // A recognised service code wins over the HTTP status, so a subscription code sent with
        // 429 or 401 still gets its specific text.
        if (nachCode != null) return nachCode;
        return NachStatus(status, c, meldung, kontext, eigenerSchluessel);
    }

    private static KiFehler NachCode(int s, string c, KiKontext kontext)
    {
        if (c.StartsWith("chatpass_v2_", StringComparison.Ordinal))
            return Mit(s, "Ihr ChatGPT-Konto ist für diese Nutzung nicht freigegeben (" + Kurz(c, 60) + ").");
        switch (c)
        {
            case "subscription_sharing_usage_limit_exceeded":
                return Mit(s, "Das Kontingent Ihres ChatGPT-Abos ist erschöpft. Den Stand sehen Sie auf chatgpt.com unter Einstellungen, Nutzung.");
            case "subscription_sharing_usage_unavailable":
            case "subscription_sharing_user_unavailable":
                return Mit(s, "Die Nutzungsdaten Ihres ChatGPT-Abos sind gerade nicht abrufbar. Bitte versuchen Sie es später erneut.");
            case "subscription_sharing_user_not_eligible":
                return Mit(s, "Ihr ChatGPT-Tarif ist für diese Nutzung nicht berechtigt. Laut OpenAI sind nur Plus und Pro genannt. Alternativ können Sie einen eigenen API-Schlüssel eintragen.");
            case "subscription_sharing_unsupported_capability":
                return Mit(s, "Diese Funktion wird mit der Abo-Anmeldung nicht unterstützt.");
            case "subscription_sharing_route_not_supported":
                return Mit(s, "Dieser Zugriff wird mit der Abo-Anmeldung nicht unterstützt.");
            case "subscription_sharing_invalid_user":
                return new KiFehler("Ihr ChatGPT-Konto wurde nicht akzeptiert. Bitte melden Sie sich neu an.",
                                    s, true, false);
        }

        // Außerhalb der Anmeldung führt eine abgelehnte Erneuerung zur Neuanmeldung
        if (kontext != KiKontext.Anmeldung && Array.IndexOf(ErneuerungAbgelehnt, c) >= 0)
            return Abgelaufen(s);
        return null;
    }

    private static KiFehler Abgelaufen(int status)
    {
        return new KiFehler("Die Anmeldung ist abgelaufen. Bitte melden Sie sich neu an.",
                            status, true, false);
    }

    private static KiFehler Mit(int status, string text)
    {
        return new KiFehler(text, status, false, false);
    }

    private static KiFehler NachStatus(int s, string code, string meldung, KiKontext kontext,
                                       bool schluessel)
    {
        // With an own key, 401 means the key is wrong and re-login would not help; without one and
        // outside login it means the session is gone.
        if (s == 401 && (schluessel || kontext != KiKontext.Anmeldung))
            return schluessel
                ? Mit(s, "Der API-Schlüssel wurde abgelehnt. Bitte prüfen Sie ihn.")
                : Abgelaufen(s);

        // Auffrischung mit 400/403 ist in Codex abgelaufen; Erstanmeldung nicht
        if (kontext == KiKontext.Auffrischen && (s == 400 || s == 403)) return Abgelaufen(s);

        // Das Codex-Ziel antwortet bei jeder Ablehnung, auch wegen falscher Bestätigungsdaten bei
        // der Anmeldung selbst. Deshalb kein "neu anmelden", das zu denselben Daten führt.
        if (kontext == KiKontext.Anmeldung && s >= 400 && s <= 403)
            return Mit(s, "Die Anmeldung wurde abgelehnt (Status " + s
                               + (code.Length > 0 ? ", Code " + Kurz(code, 60) : "")
                               + "). Bitte versuchen Sie es erneut.");

        if (s == 408 || s == 504)
            return Mit(s, "Zeitüberschreitung: Der Dienst hat nicht rechtzeitig geantwortet. Bitte versuchen Sie es erneut.");
        if (s == 413) return Mit(s, "Der Bericht ist für den Dienst zu groß.");

        if (s == 429)
            return Mit(s, schluessel
                ? "Zu viele Anfragen oder das Guthaben Ihres API-Kontos ist aufgebraucht. Bitte versuchen Sie es später erneut."
                : "Zu viele Anfragen. Bitte versuchen Sie es später erneut.");

        if (s >= 500 && s <= 599)
            return Mit(s, "Der Dienst ist gerade gestört (Status " + s + "). Bitte versuchen Sie es später erneut.");

        // Statuses not handled above, including 0 and 4xx outside login, end here with the service
        // text appended as a short suffix only.
        return Mit(s, Unbekannt(s, code, meldung));
    }

    private static string Unbekannt(int status, string code, string meldung)
    {
        StringBuilder b = new StringBuilder(status > 0
            ? "Unerwartete Antwort des Dienstes (Status " + status
            : "Der Dienst meldete einen Fehler (");
        // With status 0 the opening already ends in "(", so the code follows directly; e.g. status
        // 0, code "x" gives "…Fehler (Code x)".
        if (code.Length > 0) b.Append(status > 0 ? ", Code " : "Code ").Append(Kurz(code, 60));
        b.Append(')');

        // Der fremde Text ist nicht vertrauenswürdig: auf eine Zeile, feste Länge, ohne Steuerzeichen
        string fremd = Kurz(meldung, MaxFremdtext);
        if (fremd.Length > 0) b.Append(": ").Append(fremd);
        return b.ToString();
    }

    /// <summary>Einzeiler, höchstens max Zeichen; Steuerzeichen werden zu Leerzeichen,
    /// unsichtbare Zeichen entfallen.</summary>
    public static string Kurz(string text, int max)
    {
        if (text == null) return "";
        StringBuilder innen = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            int laenge = Zeichenlaenge(text, i);

            // Jedes ASCII-Steuerzeichen wird zu einem Leerzeichen
            if (laenge == 1 && (c < ' ' || c == 127)) { innen.Append(' '); continue; }
            if (!IstUnsichtbar(text, i, laenge)) innen.Append(text, i, laenge);
            // Advances past the low half of a pair so the next iteration never starts on an
            // orphaned low surrogate.
            i += laenge - 1;
        }
        string s = innen.ToString().Trim();
        // The ellipsis takes the last slot, so the result is at most max characters; max must be
        // at least 1, since Substring(0, -1) would throw.
        return s.Length <= max ? s : s.Substring(0, max - 1) + "…";
    }

    /// <summary>Für mehrzeilige Rückmeldungen (Zwischenergebnisse): entfernt unsichtbare
    /// Zeichen und Steuerzeichen, lässt aber Zeilenumbrüche und Tabulatoren stehen. Getrimmt
    /// wird hier nicht: eine Zeile ' - ' ist ein Unterpunkt und muss so ankommen wie geliefert.</summary>
    public static string Bereinige(string text)
    {
        if (text == null) return "";
        StringBuilder innen = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            int laenge = Zeichenlaenge(text, i);
            bool zeilenumbruch = laenge == 1 && (c == '\r' || c == '\n' || c == '\t');
            // Line breaks and tabs are Control category and would otherwise be removed by
            // IstUnsichtbar.
            if (zeilenumbruch || !IstUnsichtbar(text, i, laenge)) innen.Append(text, i, laenge);
            i += laenge - 1;
        }
        return innen.ToString();
    }

    /// <summary>Einheit der Schleifen oben: ein Zeichen, oder bei einem Ersatzpaar beide
    /// Hälften zusammen (U+E0041 darf auch nicht ohne seine zweite Hälfte verschwinden).</summary>
    private static int Zeichenlaenge(string t, int i)
    {
        return char.IsHighSurrogate(t[i]) && i + 1 < t.Length && char.IsLowSurrogate(t[i + 1])
            ? 2 : 1;
    }

    /// <summary>Zeichen ohne Schrift: Steuer- und Formatzeichen, Zeilen- und Absatztrenner,
    /// einzelne Ersatzhälften sowie die Tag-Zeichen E0000-E007F, die Text verstecken
    /// können, ohne etwas anzuzeigen.</summary>
    private static bool IstUnsichtbar(string t, int i, int laenge)
    {
        if (laenge == 2)
        {
            int kp = char.ConvertToUtf32(t[i], t[i + 1]);
            // Tag characters are category Format only in some Unicode tables, so they are checked
            // by code point rather than left to the category test.
            if (kp >= 0xE0000 && kp <= 0xE007F) return true;
        }
        System.Globalization.UnicodeCategory k = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(t, i);
        return k == System.Globalization.UnicodeCategory.Control
            || k == System.Globalization.UnicodeCategory.Format
            || k == System.Globalization.UnicodeCategory.LineSeparator
            || k == System.Globalization.UnicodeCategory.ParagraphSeparator
            || laenge == 1 && k == System.Globalization.UnicodeCategory.Surrogate;
    }

    /// <summary>Nimmt jedes Geheimnis samt seinen üblichen Kodierungen aus Meldungen,
    /// Diagnosen und Berichten. Zuerst werden die bekannten Fassungen ersetzt, dann wird der
    /// ersetzte Text noch einmal entschlüsselt. Das fängt den Fall ab, dass ein fremder Text
    /// eine andere URL- oder Unicode-Kodierung des Geheimnisses bringt.</summary>
    public static string Schwaerze(string text, params string[] geheim)
    {
        if (text == null) return null;
        foreach (string g in geheim)
        {
            // Secrets shorter than six characters are skipped, so that replacing them would not
            // blank out ordinary words.
            if (string.IsNullOrEmpty(g) || g.Length < 6) continue;
            foreach (string form in Formen(g))
                if (form.Length >= 6) text = text.Replace(form, Marke);
        }
        // Statt des Textes wird im Zweifel der volle Inhalt geopfert
        foreach (string g in geheim)
        {
            // The check runs on the decoded form of the already-masked text, so an encoding not in
            // Formen is still caught and the whole text is given up.
            if (!string.IsNullOrEmpty(g) && g.Length >= 6
                && Entschluessele(text).IndexOf(g, StringComparison.Ordinal) >= 0)
                return "[Text entfernt: er enthielt Zugangsdaten]";
        }
        return text;
    }

    /// <summary>Alle Formen, in denen ein Geheimnis in einem Bericht stehen kann.</summary>
    private static string[] Formen(string g)
    {
        string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(g));
        string prozent = Uri.EscapeDataString(g);
        string prozentAlle = ProzentAlle(g);
        string unicode = UnicodeAlle(g);

        List<string> form = new List<string>
        {
            g,
            b64, b64.TrimEnd('='), b64.TrimEnd('=').Replace('+', '-').Replace('/', '_'),
            prozent, KleinHex(prozent), prozentAlle, KleinHex(prozentAlle),
            g.Replace("/", "\\/"),
            unicode, unicode.ToUpperInvariant().Replace("\\U", "\\u")
        };

        // Base64 mit Versatzbyte ergibt an den Rändern andere Zeichen als eine einzelne Zeile
        for (int versatz = 0; versatz <= 2; versatz++)
        {
            string innen = Base64Innen(g, versatz);
            form.Add(innen);
            form.Add(innen.Replace('+', '-').Replace('/', '_'));
        }
        return form.ToArray();
    }

    /// <summary>Base64 des Geheimnisses inmitten eines längeren Textes: der Versatz
    /// verschiebt die Zeichen; die Randzeichen, die vom Nachbartext abhängen, werden
    /// abgeschnitten.</summary>
    private static string Base64Innen(string g, int versatz)
    {
        byte[] roh = Encoding.UTF8.GetBytes(g);
        byte[] voll = new byte[versatz + roh.Length];
        Array.Copy(roh, 0, voll, versatz, roh.Length);
        string txt = Convert.ToBase64String(voll).TrimEnd('=');
        // Each leading offset byte spoils the character that straddles it: offset 1 affects
        // characters 0–1, offset 2 affects 0–2, so versatz+1 characters are cut.
        int anfang = versatz == 0 ? 0 : versatz + 1;
        // When the byte count is not a multiple of 3 the last character also depends on what
        // follows and is cut; e.g. 7 bytes give 10 characters, and the tenth is unstable.
        int ende = voll.Length % 3 == 0 ? 0 : 1;
        return txt.Substring(anfang, Math.Max(0, txt.Length - anfang - ende));
    }

    /// <summary>UTF-8-Bytefolgen, nicht Unicode-Punkte.</summary>
    private static string ProzentAlle(string g)
    {
        StringBuilder b = new StringBuilder();
        foreach (byte b8 in Encoding.UTF8.GetBytes(g)) b.Append('%').Append(b8.ToString("X2"));
        return b.ToString();
    }

    private static string UnicodeAlle(string g)
    {
        StringBuilder b = new StringBuilder();
        foreach (char c in g) b.Append("\\u").Append(((int)c).ToString("x4"));
        return b.ToString();
    }

    /// <summary>Liest eine Maskierung «\uXXXX» an Stelle i.</summary>
    private static bool Unicode4(string t, int i, out char z)
    {
        z = '\0';
        if (t[i] != '\\' || i + 5 >= t.Length || t[i + 1] != 'u') return false;
        int zahl;
        if (!int.TryParse(t.Substring(i + 2, 4), NumberStyles.AllowHexSpecifier, null, out zahl))
            return false;
        // Any four hex digits are accepted, including lone surrogate values, since this decoding
        // is only used for matching.
        z = (char)zahl;
        return true;
    }

    /// <summary>Löst «\/», Unicode-Maskierungen und Prozentkodierung einmal auf.</summary>
    private static string Entschluessele(string text)
    {
        string akt = text.Replace("\\/", "/");
        StringBuilder roh = new StringBuilder();
        for (int i = 0; i < akt.Length; i++)
        {
            char z;
            if (Unicode4(akt, i, out z)) { roh.Append(z); i += 5; continue; }
            roh.Append(akt[i]);
        }

        // Ein % ohne zwei Hexstellen (etwa «100%») darf die Meldung nicht verderben
        try { return Uri.UnescapeDataString(roh.ToString()); }
        catch (UriFormatException) { return roh.ToString(); }
    }

    /// <summary>Uri.EscapeDataString() schreibt Groß-Hex; Server dekodieren auch Klein-Hex (%5c).</summary>
    private static string KleinHex(string url)
    {
        StringBuilder b = new StringBuilder(url);
        // Only the two characters after each % are lowered, so literal text elsewhere keeps its
        // case.
        for (int i = 0; i + 2 < b.Length; i++)
        {
            if (b[i] != '%') continue;
            b[i + 1] = char.ToLowerInvariant(b[i + 1]);
            b[i + 2] = char.ToLowerInvariant(b[i + 2]);
            i += 2;
        }
        return b.ToString();
    }

    public static void LiesKoerper(string koerper, out string code, out string meldung)
    {
        code = meldung = null;
        object wurzel;
        try { wurzel = KiJson.Lies(koerper); }
        catch (FormatException) { meldung = koerper; return; }

        object fehler = KiJson.Feld(wurzel, "error");
        object detail = KiJson.Feld(wurzel, "detail");

        // error.code bevorzugen; error.type nur, wenn sonst kein Code steht
        code = KiJson.Text(KiJson.Feld(fehler, "code"))
            ?? KiJson.Text(fehler)
            ?? KiJson.Text(KiJson.Feld(detail, "code"))
            ?? KiJson.Text(KiJson.Feld(wurzel, "code"));
        meldung = KiJson.Text(KiJson.Feld(fehler, "message"))
            ?? KiJson.Text(KiJson.Feld(wurzel, "error_description"))
            ?? KiJson.Text(detail)
            ?? KiJson.Text(KiJson.Feld(detail, "message"))
            ?? KiJson.Text(KiJson.Feld(wurzel, "message"));
        // The type is used only after every code source fails, so a generic type never hides a
        // more specific code.
        if (code == null) code = KiJson.Text(KiJson.Feld(fehler, "type"));
    }

    /// <summary>OAuth-Codes, bei denen nur die Anmeldung selbst hilft.</summary>
    private static readonly string[] ErneuerungAbgelehnt = new[]
    {
        "invalid_grant", "invalid_refresh_token", "token_expired", "refresh_token_expired",
        "refresh_token_invalidated", "refresh_token_reused"
    };
}

/// <summary>Fehler als Ausnahme, mit der KiAuswertung die bestehende Fehlermeldung zeigt.</summary>
public sealed class KiAusnahme : Exception
{
    public readonly KiFehler Fehler;
    /// <summary>
    /// Text is also passed to the base message so generic handlers that only read Message still
    /// show the German text.
    /// </summary>
    public KiAusnahme(KiFehler fehler) : base(fehler.Text) { Fehler = fehler; }
}

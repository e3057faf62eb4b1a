/*
 * Unit tests for the parts of the AI sign-in and streaming that run without a network. They cover
 * PKCE values and the sign-in address, form encoding, parsing of the local callback request, the
 * server-sent event splitter and its state machine, the line reader's length cap, and the lock
 * shared between threads. Lies replays a stream string through reader, splitter and evaluator, and
 * stops at the first final state. Abfrage splits a query string into a dictionary, so each
 * parameter can be checked on its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>Tests der Protokollbausteine der KI-Anbindung: PKCE, Anmeldeadresse, Rückruf, Ereignisstrom, Sperre.</summary>
public class KiProtokollTests
{
    // ---- PKCE und Anmeldeadresse ------------------------------------------------

    [Fact]
    public void Challenge_EntsprichtRfc7636AnhangB()
    {
        // RFC 7636, Appendix B.
        Assert.Equal("E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM",
            KiPkce.Challenge("dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk"));
    }

    [Fact]
    public void Zufall_IstBase64UrlMit43ZeichenUndJedesMalAnders()
    {
        string a = KiPkce.Zufall();
        string b = KiPkce.Zufall();
        // 43 characters is what base64url without padding yields for 32 bytes.
        Assert.Equal(43, a.Length);
        // Two different values are only a rough check of randomness.
        Assert.NotEqual(a, b);
        // Only letters, digits, minus and underscore may appear, so there is no padding and no +
        // or /.
        foreach (char c in a)
            Assert.True(char.IsLetterOrDigit(c) || c == '-' || c == '_', "Zeichen " + c);
    }

    [Fact]
    public void Anmeldeadresse_TraegtAlleParameter()
    {
        // Argument order: base, client id, redirect address, state, nonce, challenge, host id,
        // resource, name hint.
        string adresse = KiPkce.Anmeldeadresse("https://auth.openai.com", "dynamic_agent_client",
            "http://127.0.0.1:1455/auth/callback", "der-state", "der-nonce", "die-challenge",
            "urn:uuid:0f8fad5b-d9cb-469f-a165-70867728950e", "https://api.openai.com/v1", "misaZa");

        Assert.StartsWith("https://auth.openai.com/api/accounts/authorize?", adresse);
        Dictionary<string, string> p = Abfrage(adresse);
        Assert.Equal("code", p["response_type"]);
        Assert.Equal("dynamic_agent_client", p["client_id"]);
        Assert.Equal("http://127.0.0.1:1455/auth/callback", p["redirect_uri"]);
        Assert.Equal("der-state", p["state"]);
        Assert.Equal("der-nonce", p["nonce"]);
        Assert.Equal("die-challenge", p["code_challenge"]);
        // The method must be S256, the hashed form of the challenge.
        Assert.Equal("S256", p["code_challenge_method"]);
        Assert.Equal("https://api.openai.com/v1", p["resource"]);
        Assert.Equal("urn:uuid:0f8fad5b-d9cb-469f-a165-70867728950e", p["ext_agent_host_id"]);
        Assert.Equal("misaZa", p["agent_name_hint"]);
        // The scopes share one space-separated parameter; these three are required, and others may
        // be present.
        string[] scope = p["scope"].Split(' ');
        Assert.Contains("openid", scope);
        Assert.Contains("offline_access", scope);
        Assert.Contains("chatgpt.tokens.use.direct", scope);
    }

    [Fact]
    public void Anmeldeadresse_OhneNamenKeinNamensparameter()
    {
        // A null name drops agent_name_hint entirely instead of sending it empty.
        string adresse = KiPkce.Anmeldeadresse("https://auth.openai.com", "oaiapp_123",
            "http://127.0.0.1:1455/auth/callback", "s", "n", "c", "urn:uuid:x", "https://api.openai.com/v1", null);
        Dictionary<string, string> p = Abfrage(adresse);
        Assert.Equal("oaiapp_123", p["client_id"]);
        Assert.False(p.ContainsKey("agent_name_hint"));
    }

    [Fact]
    public void Formular_KodiertNamenUndWerte()
    {
        // Names and values are percent-encoded with %20 for a space. The &, = and + in a value are
        // encoded too, so they cannot split the pairs.
        Assert.Equal("grant_type=authorization_code&redirect_uri=http%3A%2F%2F127.0.0.1%3A1455%2Fauth%2Fcallback&x=a%26b%3Dc%2Bd%20e",
            KiPkce.Formular("grant_type", "authorization_code",
                "redirect_uri", "http://127.0.0.1:1455/auth/callback", "x", "a&b=c+d e"));
    }

    [Fact]
    public void VonBase64Url_LiestOhneAuffuellung()
    {
        Assert.Equal("{\"nonce\":\"n\"}", Encoding.UTF8.GetString(KiPkce.VonBase64Url("eyJub25jZSI6Im4ifQ")));
        // In base64url, '-' and '_' stand for 62 and 63, and missing padding is accepted.
        Assert.Equal(new byte[] { 0xFB, 0xFF }, KiPkce.VonBase64Url("-_8"));
        // A single character cannot hold a whole byte, so decoding throws FormatException.
        Assert.Throws<FormatException>(() => KiPkce.VonBase64Url("a"));
    }

    // ---- Rückruf -------------------------------------------------------------------

    [Fact]
    public void Rueckruf_Gut()
    {
        string verb, pfad, abfrage;
        // The request line is split into verb, path and query; the query keeps its
        // percent-encoding until LiesRueckruf decodes it.
        Assert.True(KiPkce.ZerlegeAnfrage(
            "GET /auth/callback?code=der%2Bcode&state=abc123&client_id=oaiapp_1&scope=openid+chatgpt.tokens.use.direct HTTP/1.1",
            out verb, out pfad, out abfrage));
        Assert.Equal("GET", verb);
        Assert.Equal("/auth/callback", pfad);

        KiRueckrufWerte w = KiPkce.LiesRueckruf(abfrage);
        Assert.Null(w.Problem);
        Assert.Null(w.Fehler);
        // %2B decodes to a literal plus, while the plus signs in scope become spaces.
        Assert.Equal("der+code", w.Code);
        Assert.Equal("oaiapp_1", w.ClientId);
        Assert.Equal("openid chatgpt.tokens.use.direct", w.Scope);
        // State is compared through GleichesState, not ==.
        Assert.True(KiPkce.GleichesState(w.State, "abc123"));
    }

    [Fact]
    public void Rueckruf_FalscherState()
    {
        string verb, pfad, abfrage;
        Assert.True(KiPkce.ZerlegeAnfrage("GET /auth/callback?code=c&state=abc124 HTTP/1.1",
            out verb, out pfad, out abfrage));
        KiRueckrufWerte w = KiPkce.LiesRueckruf(abfrage);
        Assert.False(KiPkce.GleichesState(w.State, "abc123"));
        Assert.False(KiPkce.GleichesState(null, "abc123"));
        // A different last character, null, and a shorter prefix must all fail.
        Assert.False(KiPkce.GleichesState("abc12", "abc123"));
    }

    [Fact]
    public void Rueckruf_Fehler()
    {
        // An error callback without a code is not a Problem: Fehler carries the error value, and
        // the state can still be checked.
        KiRueckrufWerte w = KiPkce.LiesRueckruf("error=access_denied&error_description=abgelehnt&state=abc123");
        Assert.Null(w.Problem);
        Assert.Null(w.Code);
        Assert.Equal("access_denied", w.Fehler);
        Assert.True(KiPkce.GleichesState(w.State, "abc123"));
    }

    [Fact]
    public void Rueckruf_OhneCodeOderDoppelterStateIstProblem()
    {
        // A missing code without an error, and a repeated state, both produce a Problem text
        // instead of picking one value.
        Assert.NotNull(KiPkce.LiesRueckruf("state=abc123").Problem);
        Assert.NotNull(KiPkce.LiesRueckruf("code=c&state=abc123&state=anders").Problem);
    }

    [Fact]
    public void ZerlegeAnfrage_LehntUnvollstaendigeZeileAb()
    {
        string verb, pfad, abfrage;
        Assert.False(KiPkce.ZerlegeAnfrage(null, out verb, out pfad, out abfrage));
        // A line needs verb, target and protocol; two parts are refused.
        Assert.False(KiPkce.ZerlegeAnfrage("GET /auth/callback", out verb, out pfad, out abfrage));
        Assert.True(KiPkce.ZerlegeAnfrage("POST /auth/callback HTTP/1.1", out verb, out pfad, out abfrage));
        Assert.Equal("POST", verb);
        // POST still parses, so judging the verb is left to the caller, and a target without '?'
        // gives an empty query, not null.
        Assert.Equal("", abfrage);
    }

    // ---- Ereignisstrom ---------------------------------------------------------------

    [Fact]
    public void Strom_Vollstaendig()
    {
        // The stream mixes CRLF, LF and CR line ends, starts with a comment line (leading colon)
        // and has one more event after completion.
        string strom =
            ": keep-alive\r\n" +
            "event: response.created\r\n" +
            "data: {\"type\":\"response.created\",\"response\":{}}\r\n" +
            "\r\n" +
            "event: response.output_text.delta\n" +
            "data: {\"type\":\"response.output_text.delta\",\"delta\":\"Hal\"}\n" +
            "\n" +
            "event: response.output_text.delta\r" +
            "data: {\"type\":\"response.output_text.delta\",\"delta\":\"lo \\u00e4\"}\r" +
            "\r" +
            "event: response.completed\n" +
            "data: {\"type\":\"response.completed\",\"response\":{\"status\":\"completed\"}}\n" +
            "\n" +
            "data: {\"type\":\"response.output_text.delta\",\"delta\":\"danach\"}\n" +
            "\n";
        string text;
        KiSseAuswerter a = Lies(strom, out text);
        // Fertig is reached at response.completed, where the loop stops, so the later "danach"
        // delta is never read.
        Assert.Equal(KiSseZustand.Fertig, a.Zustand);
        Assert.Equal("Hallo ä", text);
    }

    [Fact]
    public void Strom_Fehler()
    {
        string strom =
            "data: {\"type\":\"response.output_text.delta\",\"delta\":\"x\"}\n\n" +
            "event: error\n" +
            "data: {\"type\":\"error\",\"code\":\"rate_limit_exceeded\",\"message\":\"Zu viele Anfragen\"}\n\n";
        string text;
        KiSseAuswerter a = Lies(strom, out text);
        Assert.Equal(KiSseZustand.Fehler, a.Zustand);
        Assert.Equal("rate_limit_exceeded", a.FehlerCode);
        Assert.Equal("Zu viele Anfragen", a.FehlerText);
        // Text that arrived before the error is kept.
        Assert.Equal("x", text);
    }

    [Fact]
    public void Strom_FehlgeschlageneAntwort()
    {
        string strom = "event: response.failed\n" +
            "data: {\"type\":\"response.failed\",\"response\":{\"error\":{\"code\":\"server_error\",\"message\":\"kaputt\"}}}\n\n";
        string text;
        KiSseAuswerter a = Lies(strom, out text);
        Assert.Equal(KiSseZustand.Fehler, a.Zustand);
        // For response.failed, code and message come from the nested response.error object.
        Assert.Equal("server_error", a.FehlerCode);
        Assert.Equal("kaputt", a.FehlerText);
    }

    [Fact]
    public void Strom_Abgeschnitten()
    {
        // The last event has no closing blank line and no completion arrived, and a [DONE] does
        // not count as completion: the state stays Laeuft, which KiNetz reports as cut off.
        string strom =
            "data: {\"type\":\"response.output_text.delta\",\"delta\":\"Anfang\"}\n\n" +
            "data: [DONE]\n\n" +
            "data: {\"type\":\"response.completed\"";
        string text;
        KiSseAuswerter a = Lies(strom, out text);
        Assert.Equal(KiSseZustand.Laeuft, a.Zustand);
        Assert.Equal("Anfang", text);
    }

    [Fact]
    public void Strom_LautDienstUnvollstaendig()
    {
        string text;
        KiSseAuswerter a = Lies("event: response.incomplete\ndata: {\"type\":\"response.incomplete\"}\n\n", out text);
        // response.incomplete is a final state of its own, distinct from a stream that was cut
        // off.
        Assert.Equal(KiSseZustand.Unvollstaendig, a.Zustand);
    }

    [Fact]
    public void Zerleger_VerbindetDatenzeilen()
    {
        KiSseZerleger z = new KiSseZerleger();
        // Lines are buffered until an empty line ends the event; the space after the colon is
        // optional.
        Assert.Null(z.Zeile("event: eins"));
        Assert.Null(z.Zeile("data: a"));
        Assert.Null(z.Zeile("data:b"));
        KiSseEreignis e = z.Zeile("");
        Assert.Equal("eins", e.Name);
        // Several data lines are joined with a single \n.
        Assert.Equal("a\nb", e.Daten);
        // Without a data line no event is produced.
        Assert.Null(z.Zeile("event: zwei"));
        Assert.Null(z.Zeile(""));
    }

    [Fact]
    public void Zeilenleser_BegrenztDieZeilenlaenge()
    {
        // A limit of 3 accepts lines of exactly three characters; CRLF is stripped, and end of
        // input gives null.
        KiZeilenleser kurz = new KiZeilenleser(new StringReader("abc\r\ndef"), 3);
        Assert.Equal("abc", kurz.Lies());
        Assert.Equal("def", kurz.Lies());
        Assert.Null(kurz.Lies());
        KiZeilenleser lang = new KiZeilenleser(new StringReader("abcd\n"), 3);
        // One character over the limit throws InvalidDataException instead of truncating the line.
        Assert.Throws<InvalidDataException>(() => lang.Lies());
    }

    // ---- Sperre -------------------------------------------------------------------

    [Fact]
    public void Sperre_SchliesstAndereFaedenAusUndBrichtAb()
    {
        using (KiSperre.Betrete(CancellationToken.None))
        {
            // The same thread may enter again (nested using blocks in KiAuswertung).
            using (KiSperre.Betrete(CancellationToken.None)) { }
            bool probiertFrei = true;
            KiAusnahme abbruch = null;
            // The other thread must find the lock taken: Probiere returns null instead of waiting,
            // and Betrete with a 100 ms token throws KiAusnahme marked Abgebrochen.
            Thread t = new Thread(delegate ()
            {
                KiSperre probiert = KiSperre.Probiere();
                probiertFrei = probiert != null;
                if (probiert != null) probiert.Dispose();
                using (CancellationTokenSource frist = new CancellationTokenSource(100))
                {
                    try { KiSperre.Betrete(frist.Token).Dispose(); }
                    catch (KiAusnahme e) { abbruch = e; }
                }
            });
            t.Start();
            // Join comes before the asserts, so the values the thread wrote are visible here.
            t.Join();
            Assert.False(probiertFrei);
            Assert.NotNull(abbruch);
            Assert.True(abbruch.Fehler.Abgebrochen);
        }
        // After both releases the lock is free again, so the nested enter was counted and released
        // in balance.
        using (KiSperre frei = KiSperre.Probiere())
            Assert.NotNull(frei);
    }

    // ---- Hilfen ---------------------------------------------------------------------

    private static KiSseAuswerter Lies(string strom, out string text)
    {
        // The same loop as KiNetz.LiesStrom: it stops at the first final state.
        KiZeilenleser zeilen = new KiZeilenleser(new StringReader(strom), 256 * 1024);
        KiSseZerleger zerleger = new KiSseZerleger();
        KiSseAuswerter verlauf = new KiSseAuswerter();
        StringBuilder b = new StringBuilder();
        string zeile;
        // The loop ends at the first state other than Laeuft, or at the end of input.
        while (verlauf.Zustand == KiSseZustand.Laeuft && (zeile = zeilen.Lies()) != null)
        {
            KiSseEreignis e = zerleger.Zeile(zeile);
            // Most lines do not complete an event; those give null and add no text.
            string stueck = e == null ? null : verlauf.Verarbeite(e);
            if (stueck != null) b.Append(stueck);
        }
        text = b.ToString();
        return verlauf;
    }

    private static Dictionary<string, string> Abfrage(string adresse)
    {
        Dictionary<string, string> p = new Dictionary<string, string>();
        // Everything after the first '?' is the query; without a '?', IndexOf returns -1 and the
        // whole string is taken.
        string abfrage = adresse.Substring(adresse.IndexOf('?') + 1);
        foreach (string teil in abfrage.Split('&'))
        {
            int gleich = teil.IndexOf('=');
            // '+' is turned into a space before unescaping, because UnescapeDataString leaves it
            // alone. Add throws on a repeated name, so a duplicated parameter fails the test.
            p.Add(Uri.UnescapeDataString(teil.Substring(0, gleich)),
                Uri.UnescapeDataString(teil.Substring(gleich + 1).Replace('+', ' ')));
        }
        return p;
    }
}

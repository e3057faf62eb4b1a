// KiDienst – Stand-in des Anmelde- und Schnittstellendienstes der KI-Auswertung, auf 127.0.0.1.
//
// The real sign-in and API service cannot be reached from here. This stand-in serves exactly the
// addresses KiNetz.cs calls, so the AI review can be run and tested without it:
//   GET  /api/accounts/authorize     sign-in page: signs in a fixed test account at once and
//                                    redirects to the loopback redirect_uri with code, state,
//                                    scope and client_id (a new client id for
//                                    "dynamic_agent_client")
//   POST /api/accounts/oauth/token   authorization_code (PKCE S256 checked) and refresh_token
//                                    (rotating refresh tokens); issues id_token (JWT carrying the
//                                    nonce), access_token, refresh_token, expires_in, scope
//   POST /api/accounts/oauth/revoke  revokes a refresh token and its access tokens
//   GET  /v1/models                  the model list: "models" (slug, display_name, visibility)
//                                    for a ChatGPT sign-in, "data" (id) for an own API key
//   POST /v1/responses               the streamed answer (SSE); its text is computed from the
//                                    request: lines, characters and headings of the sent report
// The ChatGPT sign-in stands for a paid plan. By default the test account has NO eligible plan:
// the granted scope lacks "chatgpt.tokens.use.direct", so misaZa shows its own refusal. Only an
// in-process caller (a test) can grant the plan with PlanErlaubt = true; there is no switch for it
// on the command line. An own API key is accepted when it looks like one (begins with "sk-",
// 20 to 300 printable ASCII characters); any other bearer gets the 401 error of the service.
// An unknown model gives the service's 400 error "model_not_found"; AblaufSekunden sets the
// lifetime of new access tokens, so a short one makes misaZa refresh.
//
// By hand: mono KiDienst.exe [port [pauseMs]]   (prints the address for MISAZA_KI_BASIS; Ctrl+C ends it;
// pauseMs sets PauseMs, e.g. 500 to slow the stream enough to abort it by hand)

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>Stand-in of the sign-in and API service on 127.0.0.1, for running and testing misaZa without the real one.</summary>
public sealed class KiDienst : IDisposable
{
    /// <summary>The scope entry that releases the ChatGPT plan (KiNetz.AboErlaubt).</summary>
    public const string AboBerechtigung = "chatgpt.tokens.use.direct";
    private const string ErstKennung = "dynamic_agent_client";
    private const string Grundberechtigungen = "openid profile email offline_access";
    private const int CodeSekunden = 600;

    /// <summary>Only set in-process by a test: the signed-in account has an eligible plan. Default false.</summary>
    public bool PlanErlaubt { get; set; }
    /// <summary>expires_in of newly issued access tokens; the stand-in rejects them after that time.</summary>
    public int AblaufSekunden { get; set; } = 3600;
    /// <summary>Pause between two text pieces of a streamed answer.</summary>
    public int PauseMs { get; set; } = 20;
    /// <summary>One line per request (method, path, status), if set.</summary>
    public TextWriter Protokoll { get; set; }
    /// <summary>The base address, e.g. http://127.0.0.1:5123 (no trailing slash).</summary>
    public string Basis { get; private set; }

    /// <summary>The models of the stand-in: id, display name, shown in the list of the ChatGPT sign-in.</summary>
    private static readonly string[][] Katalog =
    {
        new[] { "gpt-5", "GPT-5", "list" },
        new[] { "gpt-5-mini", "GPT-5 mini", "list" },
        new[] { "gpt-4.1", "GPT-4.1", "hide" },
    };

    private HttpListener listener;
    private Thread schleife;
    private volatile bool laeuft;
    private readonly object sperre = new object();
    private readonly byte[] signaturSchluessel = Zufallsbytes(32);
    private readonly HashSet<string> kennungen = new HashSet<string>(StringComparer.Ordinal);
    private readonly Dictionary<string, AnmeldeCode> codes = new Dictionary<string, AnmeldeCode>(StringComparer.Ordinal);
    // Jeder Auffrischwert, auch ein schon ersetzter, zeigt auf seine Freigabe.
    private readonly Dictionary<string, Freigabe> auffrischwerte = new Dictionary<string, Freigabe>(StringComparer.Ordinal);
    private readonly Dictionary<string, Zugriff> zugriffe = new Dictionary<string, Zugriff>(StringComparer.Ordinal);

    private sealed class AnmeldeCode
    {
        public string ClientId, Redirect, Challenge, Nonce, Scope;
        public bool Plan;
        public DateTime Ablauf;
    }

    private sealed class Freigabe
    {
        public string ClientId, Scope, AktuellerWert;
        public bool Plan, Widerrufen;
    }

    private sealed class Zugriff
    {
        public Freigabe Freigabe;
        public DateTime Ablauf;
    }

    public static int Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 0;
        using (KiDienst dienst = new KiDienst())
        using (ManualResetEvent ende = new ManualResetEvent(false))
        {
            dienst.Protokoll = Console.Out;
            if (args.Length > 1) dienst.PauseMs = int.Parse(args[1]);
            dienst.Start(port);
            Console.WriteLine("KiDienst (Stand-in) läuft: MISAZA_KI_BASIS=" + dienst.Basis);
            Console.WriteLine("Beenden mit Strg+C.");
            Console.CancelKeyPress += delegate (object s, ConsoleCancelEventArgs e) { e.Cancel = true; ende.Set(); };
            ende.WaitOne();
        }
        return 0;
    }

    /// <summary>Starts listening on 127.0.0.1; port 0 picks a free port.</summary>
    public void Start(int port)
    {
        for (int versuch = 0; ; versuch++)
        {
            int p = port != 0 ? port : FreierPort();
            HttpListener l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + p + "/");
            try
            {
                l.Start();
            }
            catch (HttpListenerException)
            {
                // Ein frei gemeldeter Port kann inzwischen belegt sein: dann einen anderen nehmen.
                l.Close();
                if (port != 0 || versuch >= 5) throw;
                continue;
            }
            listener = l;
            Basis = "http://127.0.0.1:" + p;
            break;
        }
        laeuft = true;
        schleife = new Thread(Schleife) { IsBackground = true, Name = "KiDienst" };
        schleife.Start();
    }

    public void Stop()
    {
        laeuft = false;
        if (listener != null)
        {
            listener.Close();
            listener = null;
        }
        if (schleife != null)
        {
            schleife.Join(2000);
            schleife = null;
        }
    }

    public void Dispose() { Stop(); }

    private static int FreierPort()
    {
        TcpListener t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        int p = ((IPEndPoint)t.LocalEndpoint).Port;
        t.Stop();
        return p;
    }

    private void Schleife()
    {
        HttpListener l = listener;
        while (laeuft)
        {
            HttpListenerContext k;
            try
            {
                k = l.GetContext();
            }
            catch (Exception)
            {
                // Stop schließt den Listener; GetContext endet dann mit einer Ausnahme.
                if (!laeuft) return;
                continue;
            }
            // Each request on its own worker, so a running stream does not hold up the others.
            ThreadPool.QueueUserWorkItem(delegate { Bediene(k); });
        }
    }

    private void Bediene(HttpListenerContext k)
    {
        string m = k.Request.HttpMethod;
        string pfad = k.Request.Url.AbsolutePath;
        try
        {
            if (m == "GET" && pfad == "/api/accounts/authorize") Autorisiere(k);
            else if (m == "POST" && pfad == "/api/accounts/oauth/token") Token(k);
            else if (m == "POST" && pfad == "/api/accounts/oauth/revoke") Widerruf(k);
            else if (m == "GET" && pfad == "/v1/models") Modelle(k);
            else if (m == "POST" && pfad == "/v1/responses") Antworten(k);
            else Json(k, 404, ApiFehler("Unknown request URL: " + m + " " + pfad + ".", "invalid_request_error", null, "unknown_url"));
        }
        catch (Exception e)
        {
            // Der Aufrufer hat die Verbindung geschlossen (etwa ein Abbruch mitten im Strom).
            if (!(e is HttpListenerException || e is IOException || e is ObjectDisposedException)) Schreibe("Fehler: " + e);
        }
        finally
        {
            Schreibe(m + " " + pfad + " -> " + k.Response.StatusCode);
            try { k.Response.Close(); } catch (Exception) { }
        }
    }

    private void Schreibe(string zeile)
    {
        TextWriter t = Protokoll;
        if (t != null) lock (t) t.WriteLine(zeile);
    }

    // ---- Anmeldung ---------------------------------------------------------------------------

    private void Autorisiere(HttpListenerContext k)
    {
        System.Collections.Specialized.NameValueCollection q = k.Request.QueryString;
        string redirect = q["redirect_uri"];
        string clientId = q["client_id"];
        Uri ziel;
        // Without a valid loopback redirect address there is nowhere to send the result: plain page.
        if (string.IsNullOrEmpty(clientId) || redirect == null || !Uri.TryCreate(redirect, UriKind.Absolute, out ziel)
            || ziel.Scheme != "http" || (ziel.Host != "127.0.0.1" && ziel.Host != "localhost")
            || ziel.AbsolutePath != "/auth/callback" || ziel.Query.Length > 0)
        {
            Seite(k, 400, "Ungültige Anmeldeanfrage (client_id oder redirect_uri).");
            return;
        }
        string state = q["state"];
        string fehler = null;
        if (q["response_type"] != "code") fehler = "unsupported_response_type";
        else if (string.IsNullOrEmpty(q["code_challenge"]) || q["code_challenge_method"] != "S256") fehler = "invalid_request";
        if (fehler != null)
        {
            Umleiten(k, redirect + "?" + Formular("error", fehler, "state", state));
            return;
        }
        AnmeldeCode c = new AnmeldeCode();
        string code = Zufallstext(24);
        lock (sperre)
        {
            // Die Erstkennung bekommt eine eigene, neue Kennung; eine schon bekannte bleibt.
            if (clientId == ErstKennung) clientId = "app_" + Zufallstext(12);
            kennungen.Add(clientId);
            c.ClientId = clientId;
            c.Redirect = redirect;
            c.Challenge = q["code_challenge"];
            c.Nonce = q["nonce"];
            c.Plan = PlanErlaubt;
            c.Scope = GewaehrteBerechtigungen(q["scope"], c.Plan);
            c.Ablauf = DateTime.UtcNow.AddSeconds(CodeSekunden);
            codes[code] = c;
        }
        Umleiten(k, redirect + "?" + Formular("code", code, "scope", c.Scope, "state", state, "client_id", clientId));
    }

    /// <summary>The requested scope (or the basic one), without the plan entry unless the plan is granted.</summary>
    private static string GewaehrteBerechtigungen(string angefragt, bool plan)
    {
        List<string> liste = new List<string>();
        foreach (string s in (string.IsNullOrEmpty(angefragt) ? Grundberechtigungen : angefragt).Split(' '))
            if (s.Length > 0 && (plan || s != AboBerechtigung) && !liste.Contains(s)) liste.Add(s);
        return string.Join(" ", liste.ToArray());
    }

    private void Token(HttpListenerContext k)
    {
        Dictionary<string, string> f;
        if (!Formularkoerper(k, out f)) return;
        string art = Wert(f, "grant_type");
        if (art == "authorization_code") TauscheCode(k, f);
        else if (art == "refresh_token") Auffrischen(k, f);
        else OAuthFehler(k, 400, "unsupported_grant_type", "grant_type must be authorization_code or refresh_token.");
    }

    private void TauscheCode(HttpListenerContext k, Dictionary<string, string> f)
    {
        AnmeldeCode c;
        string code = Wert(f, "code") ?? "";
        lock (sperre)
        {
            // A code is good for one exchange only.
            if (codes.TryGetValue(code, out c)) codes.Remove(code);
        }
        if (c == null || c.Ablauf < DateTime.UtcNow)
        {
            OAuthFehler(k, 400, "invalid_grant", "The authorization code is invalid or has expired.");
            return;
        }
        if (Wert(f, "client_id") != c.ClientId || Wert(f, "redirect_uri") != c.Redirect)
        {
            OAuthFehler(k, 400, "invalid_grant", "client_id or redirect_uri does not match the authorization request.");
            return;
        }
        if (Wert(f, "code_verifier") == null || S256(Wert(f, "code_verifier")) != c.Challenge)
        {
            OAuthFehler(k, 400, "invalid_grant", "PKCE verification failed.");
            return;
        }
        Freigabe g = new Freigabe { ClientId = c.ClientId, Scope = c.Scope, Plan = c.Plan };
        Dictionary<string, object> j;
        lock (sperre) j = NeueTokens(g);
        j["id_token"] = IdToken(c.ClientId, c.Nonce);
        Json(k, 200, j);
    }

    private void Auffrischen(HttpListenerContext k, Dictionary<string, string> f)
    {
        string wert = Wert(f, "refresh_token") ?? "";
        Dictionary<string, object> j = null;
        string code = null, text = null;
        lock (sperre)
        {
            Freigabe g;
            if (!auffrischwerte.TryGetValue(wert, out g) || g.ClientId != Wert(f, "client_id"))
            {
                code = "invalid_grant"; text = "The refresh token is invalid.";
            }
            else if (g.Widerrufen)
            {
                code = "refresh_token_invalidated"; text = "The refresh token has been revoked.";
            }
            else if (g.AktuellerWert != wert)
            {
                // Ein schon ersetzter Wert kommt zurück: die ganze Freigabe wird verworfen.
                g.Widerrufen = true;
                code = "refresh_token_reused"; text = "The refresh token has already been used.";
            }
            else
            {
                j = NeueTokens(g);
            }
        }
        if (j == null) OAuthFehler(k, 400, code, text);
        else Json(k, 200, j);
    }

    /// <summary>New access and refresh token for the grant; the previous refresh token is replaced. Caller holds the lock.</summary>
    private Dictionary<string, object> NeueTokens(Freigabe g)
    {
        string access = "at_" + Zufallstext(32);
        string refresh = "rt_" + Zufallstext(32);
        int sekunden = AblaufSekunden;
        g.AktuellerWert = refresh;
        auffrischwerte[refresh] = g;
        zugriffe[access] = new Zugriff { Freigabe = g, Ablauf = DateTime.UtcNow.AddSeconds(sekunden) };
        return new Dictionary<string, object>
        {
            { "access_token", access },
            { "refresh_token", refresh },
            { "token_type", "Bearer" },
            { "expires_in", sekunden },
            { "scope", g.Scope },
        };
    }

    /// <summary>An unchecked-by-misaZa but well-formed JWT (HS256 with a key of this instance) carrying the nonce of the sign-in.</summary>
    private string IdToken(string clientId, string nonce)
    {
        long jetzt = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        Dictionary<string, object> inhalt = new Dictionary<string, object>
        {
            { "iss", Basis },
            { "aud", clientId },
            { "sub", "user-standin-0001" },
            { "email", "test@misaza.invalid" },
            { "iat", jetzt },
            { "exp", jetzt + 3600 },
        };
        if (nonce != null) inhalt["nonce"] = nonce;
        JavaScriptSerializer js = new JavaScriptSerializer();
        string kopf = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
        string rumpf = Base64Url(Encoding.UTF8.GetBytes(js.Serialize(inhalt)));
        using (HMACSHA256 h = new HMACSHA256(signaturSchluessel))
            return kopf + "." + rumpf + "." + Base64Url(h.ComputeHash(Encoding.ASCII.GetBytes(kopf + "." + rumpf)));
    }

    private void Widerruf(HttpListenerContext k)
    {
        Dictionary<string, string> f;
        if (!Formularkoerper(k, out f)) return;
        lock (sperre)
        {
            Freigabe g;
            if (auffrischwerte.TryGetValue(Wert(f, "token") ?? "", out g) && g.ClientId != Wert(f, "client_id"))
            {
                OAuthFehler(k, 400, "invalid_client", "The token was not issued to this client.");
                return;
            }
            // An unknown token is answered with 200 as well (RFC 7009).
            if (g != null) g.Widerrufen = true;
        }
        Json(k, 200, new Dictionary<string, object>());
    }

    // ---- Schnittstelle -----------------------------------------------------------------------

    /// <summary>Checks the bearer: own API key, or a live access token of a sign-in with plan. Writes the error reply and returns false otherwise.</summary>
    private bool Berechtigt(HttpListenerContext k, out bool abo)
    {
        abo = false;
        string kopf = k.Request.Headers["Authorization"] ?? "";
        string wert = kopf.StartsWith("Bearer ", StringComparison.Ordinal) ? kopf.Substring(7).Trim() : "";
        if (wert.Length == 0)
        {
            Json(k, 401, ApiFehler("You didn't provide an API key. You need to provide your API key in an Authorization header using Bearer auth.", "invalid_request_error", null, null));
            return false;
        }
        Zugriff z;
        lock (sperre) zugriffe.TryGetValue(wert, out z);
        if (z != null)
        {
            if (z.Freigabe.Widerrufen)
            {
                Json(k, 401, ApiFehler("The access token has been revoked.", "invalid_request_error", null, "invalid_token"));
                return false;
            }
            if (z.Ablauf <= DateTime.UtcNow)
            {
                Json(k, 401, ApiFehler("The access token has expired.", "invalid_request_error", null, "token_expired"));
                return false;
            }
            if (!z.Freigabe.Plan)
            {
                Json(k, 403, ApiFehler("Your ChatGPT plan is not eligible for this use.", "invalid_request_error", null, "subscription_sharing_user_not_eligible"));
                return false;
            }
            abo = true;
            return true;
        }
        if (IstSchluessel(wert)) return true;
        Json(k, 401, ApiFehler("Incorrect API key provided.", "invalid_request_error", null, "invalid_api_key"));
        return false;
    }

    /// <summary>A key of the shape misaZa accepts (20 to 300 printable ASCII characters) that begins with "sk-".</summary>
    private static bool IstSchluessel(string s)
    {
        if (!s.StartsWith("sk-", StringComparison.Ordinal) || s.Length < 20 || s.Length > 300) return false;
        foreach (char c in s) if (c <= ' ' || c >= 127) return false;
        return true;
    }

    private void Modelle(HttpListenerContext k)
    {
        bool abo;
        if (!Berechtigt(k, out abo)) return;
        List<object> liste = new List<object>();
        foreach (string[] m in Katalog)
        {
            // Die Abo-Anmeldung bekommt die anzeigbare Liste, ein eigener Schlüssel die einfache.
            liste.Add(abo
                ? new Dictionary<string, object> { { "slug", m[0] }, { "display_name", m[1] }, { "visibility", m[2] } }
                : new Dictionary<string, object> { { "id", m[0] }, { "object", "model" }, { "created", 1700000000 }, { "owned_by", "system" } });
        }
        Json(k, 200, abo
            ? new Dictionary<string, object> { { "models", liste } }
            : new Dictionary<string, object> { { "object", "list" }, { "data", liste } });
    }

    private void Antworten(HttpListenerContext k)
    {
        bool abo;
        if (!Berechtigt(k, out abo)) return;
        Dictionary<string, object> j;
        try
        {
            j = new JavaScriptSerializer().DeserializeObject(Koerper(k)) as Dictionary<string, object>;
        }
        catch (ArgumentException)
        {
            j = null;
        }
        if (j == null)
        {
            Json(k, 400, ApiFehler("We could not parse the JSON body of your request.", "invalid_request_error", null, null));
            return;
        }
        string modell = Feld(j, "model") as string;
        if (string.IsNullOrEmpty(modell))
        {
            Json(k, 400, ApiFehler("Missing required parameter: 'model'.", "invalid_request_error", "model", "missing_required_parameter"));
            return;
        }
        if (!Bekannt(modell))
        {
            Json(k, 400, ApiFehler("The requested model '" + modell + "' does not exist.", "invalid_request_error", "model", "model_not_found"));
            return;
        }
        if (!true.Equals(Feld(j, "stream")))
        {
            Json(k, 400, ApiFehler("This stand-in serves streamed answers only (stream: true).", "invalid_request_error", "stream", "unsupported_value"));
            return;
        }
        string eingabe = Eingabetext(Feld(j, "input"));
        string anweisung = Feld(j, "instructions") as string;
        Strom(k, modell, Auswertung(modell, anweisung, eingabe), eingabe.Length + (anweisung ?? "").Length);
    }

    private static bool Bekannt(string modell)
    {
        foreach (string[] m in Katalog) if (m[0] == modell) return true;
        return false;
    }

    /// <summary>The text of the user input: a plain string or the content (string or text parts) of the messages.</summary>
    private static string Eingabetext(object input)
    {
        if (input is string) return (string)input;
        StringBuilder b = new StringBuilder();
        object[] nachrichten = input as object[];
        if (nachrichten == null) return "";
        foreach (object n in nachrichten)
        {
            object inhalt = Feld(n, "content");
            if (inhalt is string) b.Append((string)inhalt);
            else if (inhalt is object[])
                foreach (object teil in (object[])inhalt) b.Append(Feld(teil, "text") as string ?? "");
        }
        return b.ToString();
    }

    /// <summary>
    /// The answer, computed from the request. The report is the text after a line "Bericht:" and an
    /// empty line (as misaZa sends it), else the whole input; a first line "Frage: …" is the question.
    /// Lines: split at LF (CRLF counts once), a final line break adds no line. Characters: the
    /// length of the report as received.
    /// </summary>
    private static string Auswertung(string modell, string anweisung, string eingabe)
    {
        string bericht = eingabe;
        string frage = null;
        int marke = eingabe.IndexOf("Bericht:\r\n\r\n", StringComparison.Ordinal);
        if (marke == 0 || marke > 0 && eingabe[marke - 1] == '\n') bericht = eingabe.Substring(marke + "Bericht:\r\n\r\n".Length);
        if (eingabe.StartsWith("Frage: ", StringComparison.Ordinal))
        {
            int ende = eingabe.IndexOf('\n');
            frage = (ende < 0 ? eingabe : eingabe.Substring(0, ende)).Substring(7).TrimEnd('\r');
        }
        string[] zeilen = bericht.Replace("\r\n", "\n").Split('\n');
        int anzahl = zeilen.Length - (bericht.EndsWith("\n", StringComparison.Ordinal) ? 1 : 0);
        if (bericht.Length == 0) anzahl = 0;
        string erste = null;
        int ueberschriften = 0;
        foreach (string z in zeilen)
        {
            if (!z.StartsWith("#", StringComparison.Ordinal)) continue;
            ueberschriften++;
            if (erste == null) erste = z.TrimEnd('\r');
        }
        StringBuilder b = new StringBuilder();
        b.Append("Auswertung durch den Stand-in-Dienst (Modell ").Append(modell).Append(").\n\n");
        b.Append("Der Bericht hat ").Append(anzahl).Append(" Zeilen und ").Append(bericht.Length).Append(" Zeichen.\n");
        b.Append("Erste Überschrift: ").Append(erste ?? "(keine)").Append('\n');
        b.Append("Überschriften insgesamt: ").Append(ueberschriften).Append('\n');
        if (frage != null) b.Append("Ihre Frage: ").Append(frage).Append('\n');
        b.Append("Anweisung erhalten: ").Append((anweisung ?? "").Length).Append(" Zeichen.\n");
        return b.ToString();
    }

    /// <summary>Sends the answer as a Responses stream: created, text deltas word by word, done events, completed with usage.</summary>
    private void Strom(HttpListenerContext k, string modell, string text, int eingabeZeichen)
    {
        HttpListenerResponse a = k.Response;
        a.StatusCode = 200;
        a.ContentType = "text/event-stream; charset=utf-8";
        a.SendChunked = true;
        a.Headers["Cache-Control"] = "no-cache";
        Stream s = a.OutputStream;
        string antwortId = "resp_" + Zufallstext(16);
        string eintragId = "msg_" + Zufallstext(16);
        int folge = 0;
        Dictionary<string, object> antwort = new Dictionary<string, object>
        {
            { "id", antwortId }, { "object", "response" }, { "status", "in_progress" }, { "model", modell }, { "output", new object[0] },
        };
        Ereignis(s, ref folge, "response.created", "response", antwort);
        Ereignis(s, ref folge, "response.in_progress", "response", antwort);
        Ereignis(s, ref folge, "response.output_item.added", "output_index", 0, "item",
            new Dictionary<string, object> { { "id", eintragId }, { "type", "message" }, { "status", "in_progress" }, { "role", "assistant" }, { "content", new object[0] } });
        Ereignis(s, ref folge, "response.content_part.added", "item_id", eintragId, "output_index", 0, "content_index", 0, "part", Teil(""));
        foreach (string stueck in Stuecke(text))
        {
            Ereignis(s, ref folge, "response.output_text.delta", "item_id", eintragId, "output_index", 0, "content_index", 0, "delta", stueck);
            if (PauseMs > 0) Thread.Sleep(PauseMs);
        }
        Ereignis(s, ref folge, "response.output_text.done", "item_id", eintragId, "output_index", 0, "content_index", 0, "text", text);
        Ereignis(s, ref folge, "response.content_part.done", "item_id", eintragId, "output_index", 0, "content_index", 0, "part", Teil(text));
        Dictionary<string, object> eintrag = new Dictionary<string, object>
        {
            { "id", eintragId }, { "type", "message" }, { "status", "completed" }, { "role", "assistant" }, { "content", new object[] { Teil(text) } },
        };
        Ereignis(s, ref folge, "response.output_item.done", "output_index", 0, "item", eintrag);
        // Grobe Zählung wie beim Dienst: etwa vier Zeichen je Token.
        int ein = (eingabeZeichen + 3) / 4, aus = (text.Length + 3) / 4;
        antwort["status"] = "completed";
        antwort["output"] = new object[] { eintrag };
        antwort["usage"] = new Dictionary<string, object> { { "input_tokens", ein }, { "output_tokens", aus }, { "total_tokens", ein + aus } };
        Ereignis(s, ref folge, "response.completed", "response", antwort);
    }

    private static Dictionary<string, object> Teil(string text)
    {
        return new Dictionary<string, object> { { "type", "output_text" }, { "text", text }, { "annotations", new object[0] } };
    }

    /// <summary>Words with their following blank or line break, so the pieces joined give the text again.</summary>
    private static IEnumerable<string> Stuecke(string text)
    {
        int anfang = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if ((text[i] == ' ' || text[i] == '\n') && (i + 1 == text.Length || text[i + 1] != ' ' && text[i + 1] != '\n'))
            {
                yield return text.Substring(anfang, i + 1 - anfang);
                anfang = i + 1;
            }
        }
        if (anfang < text.Length) yield return text.Substring(anfang);
    }

    private static void Ereignis(Stream s, ref int folge, string typ, params object[] namenUndWerte)
    {
        Dictionary<string, object> d = new Dictionary<string, object> { { "type", typ }, { "sequence_number", folge++ } };
        for (int i = 0; i < namenUndWerte.Length; i += 2) d[(string)namenUndWerte[i]] = namenUndWerte[i + 1];
        byte[] b = new UTF8Encoding(false).GetBytes("event: " + typ + "\ndata: " + new JavaScriptSerializer().Serialize(d) + "\n\n");
        s.Write(b, 0, b.Length);
        s.Flush();
    }

    // ---- Hilfen ------------------------------------------------------------------------------

    private static Dictionary<string, object> ApiFehler(string meldung, string typ, string param, string code)
    {
        return new Dictionary<string, object>
        {
            { "error", new Dictionary<string, object> { { "message", meldung }, { "type", typ }, { "param", param }, { "code", code } } },
        };
    }

    private void OAuthFehler(HttpListenerContext k, int status, string code, string beschreibung)
    {
        Json(k, status, new Dictionary<string, object> { { "error", code }, { "error_description", beschreibung } });
    }

    private static void Json(HttpListenerContext k, int status, Dictionary<string, object> inhalt)
    {
        Sende(k, status, "application/json", new JavaScriptSerializer().Serialize(inhalt));
    }

    private static void Seite(HttpListenerContext k, int status, string text)
    {
        Sende(k, status, "text/html; charset=utf-8",
            "<!DOCTYPE html><html lang=\"de\"><head><meta charset=\"utf-8\"><title>KiDienst</title></head><body><p>"
            + WebUtility.HtmlEncode(text) + "</p></body></html>");
    }

    private static void Umleiten(HttpListenerContext k, string ziel)
    {
        k.Response.RedirectLocation = ziel;
        Sende(k, 302, "text/html; charset=utf-8", "<!DOCTYPE html><html><body><p>Weiter zu misaZa …</p></body></html>");
    }

    private static void Sende(HttpListenerContext k, int status, string art, string text)
    {
        byte[] b = new UTF8Encoding(false).GetBytes(text);
        k.Response.StatusCode = status;
        k.Response.ContentType = art;
        k.Response.ContentLength64 = b.Length;
        k.Response.OutputStream.Write(b, 0, b.Length);
    }

    private static string Koerper(HttpListenerContext k)
    {
        using (StreamReader r = new StreamReader(k.Request.InputStream, Encoding.UTF8))
            return r.ReadToEnd();
    }

    /// <summary>Reads an application/x-www-form-urlencoded body; a repeated or other body gets the OAuth error invalid_request.</summary>
    private bool Formularkoerper(HttpListenerContext k, out Dictionary<string, string> f)
    {
        f = new Dictionary<string, string>(StringComparer.Ordinal);
        string art = k.Request.ContentType ?? "";
        if (!art.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
        {
            OAuthFehler(k, 400, "invalid_request", "Content-Type must be application/x-www-form-urlencoded.");
            return false;
        }
        foreach (string paar in Koerper(k).Split('&'))
        {
            if (paar.Length == 0) continue;
            int g = paar.IndexOf('=');
            string name = Uri.UnescapeDataString((g < 0 ? paar : paar.Substring(0, g)).Replace('+', ' '));
            string wert = g < 0 ? "" : Uri.UnescapeDataString(paar.Substring(g + 1).Replace('+', ' '));
            if (f.ContainsKey(name))
            {
                OAuthFehler(k, 400, "invalid_request", "Parameter given twice: " + name + ".");
                return false;
            }
            f[name] = wert;
        }
        return true;
    }

    private static string Wert(Dictionary<string, string> f, string name)
    {
        string w;
        return f.TryGetValue(name, out w) ? w : null;
    }

    private static object Feld(object objekt, string name)
    {
        Dictionary<string, object> d = objekt as Dictionary<string, object>;
        object w;
        return d != null && d.TryGetValue(name, out w) ? w : null;
    }

    private static string Formular(params string[] namenUndWerte)
    {
        StringBuilder b = new StringBuilder();
        for (int i = 0; i < namenUndWerte.Length; i += 2)
        {
            if (namenUndWerte[i + 1] == null) continue;
            if (b.Length > 0) b.Append('&');
            b.Append(Uri.EscapeDataString(namenUndWerte[i])).Append('=').Append(Uri.EscapeDataString(namenUndWerte[i + 1]));
        }
        return b.ToString();
    }

    private static string S256(string verifier)
    {
        using (SHA256 sha = SHA256.Create()) return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
    }

    private static byte[] Zufallsbytes(int n)
    {
        byte[] b = new byte[n];
        using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b);
        return b;
    }

    private static string Zufallstext(int bytes)
    {
        return Base64Url(Zufallsbytes(bytes));
    }

    private static string Base64Url(byte[] b)
    {
        return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}

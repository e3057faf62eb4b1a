/*
 * Sends every HTTP call the program makes to the remote AI service's sign-in and API hosts, and
 * handles the browser sign-in with PKCE, token refresh, token revocation, model listing and
 * streamed replies. Each request is built by Baue, which checks the address against the two
 * configurable base addresses and the header secret, then runs through Ausfuehren, which turns
 * cancellation and network failures into KiAusnahme errors. The static base addresses, TestBrowser
 * and Testmodus are shared process-wide state that TestBasen switches to loopback addresses and
 * TestEnde restores. Streamed replies pass line by line through KiSseZerleger and KiSseAuswerter
 * under length and total-time limits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Authentication;
using System.Text;
using System.Threading;

/// <summary>Alle Wege zu den OpenAI-Adressen laufen hier lang.</summary>
internal static class KiNetz {
    /// <summary>Basis der ChatGPT-Anmeldung; nur der eingebaute Test biegt sie um.</summary>
    internal static string AnmeldeBasis = "https://auth.openai.com";
    /// <summary>Dito für die öffentliche Schnittstelle.</summary>
    internal static string SchnittstellenBasis = "https://api.openai.com";
    /// <summary>Erst der eingebaute Test setzt hier einen Browser, der statt des echten den eigenen Gegenpart auf dem Rechner bedient.</summary>
    internal static Action<string> TestBrowser = null;
    /// <summary>Erst der eingebaute Test schaltet hier auf Adressen auf dem eigenen Rechner, dann auch über http://.</summary>
    internal static bool Testmodus = false;
    /// <summary>
    /// Sent as the `resource` parameter in the sign-in address, the code exchange and the refresh,
    /// so all three refer to the same API.
    /// </summary>
    internal const string Ressource = "https://api.openai.com/v1";
    /// <summary>
    /// Used as the connection timeout (`Timeout`) for the model list, the streamed reply and the
    /// token requests; revocation uses WiderrufMs instead.
    /// </summary>
    private const int VerbindungMs = 30000;
    /// <summary>
    /// Applied as `ReadWriteTimeout` to every request, so a single stalled read or write fails
    /// after two minutes even while a stream is still within StromMs.
    /// </summary>
    private const int LesenMs = 120000;
    /// <summary>Die Frist für das Lesen eines ganzen Antwortkörpers.</summary>
    internal static int KoerperMs = 60000;
    /// <summary>Die Höchstdauer einer laufenden Antwort (Streaming).</summary>
    internal static int StromMs = 600000;
    /// <summary>
    /// Upper limit for the characters of a whole event stream, each line counted with one extra
    /// character for its line break: 2 × 1024 × 1024 = 2,097,152.
    /// </summary>
    private const int MaxAntwortZeichen = 2 * 1024 * 1024;
    /// <summary>
    /// Longest single event line KiZeilenleser accepts before LiesZeile aborts the reply.
    /// </summary>
    private const int MaxZeilenZeichen = 256 * 1024;
    /// <summary>
    /// Non-streamed bodies, including error bodies, are cut off at this many characters instead of
    /// failing.
    /// </summary>
    private const int MaxTextZeichen = 256 * 1024;
    private const string StromZuLang = "Die Antwort dauerte zu lange und wurde abgebrochen.";
    /// <summary>Die Wartezeit auf den Rückruf der Anmeldung im Browser.</summary>
    private const int WartezeitAnmeldungMs = 300000;
    /// <summary>Die Frist eines einzelnen Widerrufsversuchs.</summary>
    private const int WiderrufMs = 10000;
    /// <summary>Der Vorlauf vor dem Ablauf, ab dem ein Zugang als bald abgelaufen gilt.</summary>
    private const int Vorlaufsekunden = 60;
    /// <summary>Die Grundfrist der Auffrischung.</summary>
    internal const int AuffrischenStandardMs = 30000;
    /// <summary>
    /// Read anew on each Auffrischen call, so a changed value affects the next refresh only.
    /// </summary>
    internal static int AuffrischenMs = AuffrischenStandardMs;
    /// <summary>Die Gesamtfrist des Widerrufs über alle Versuche.</summary>
    internal static int WiderrufGesamtMs = 15000;
    /// <summary>
    /// Thirty days expressed in seconds (2,592,000); AusTokens caps `expires_in` to this.
    /// </summary>
    private const double MaxGueltigkeitSekunden = 30 * 24 * 60 * 60;

    // Der öffentliche Dienst verlangt TLS 1.2.
    static KiNetz() {
        // This setting is process-wide and applies to every request made through
        // `ServicePointManager`, not only to this class.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        // Stand-in des Dienstes auf diesem Rechner (stubs/ki), etwa MISAZA_KI_BASIS=http://127.0.0.1:5123.
        string basis = Environment.GetEnvironmentVariable("MISAZA_KI_BASIS");
        if (!string.IsNullOrEmpty(basis)) {
            TestBasen(basis.TrimEnd('/'), basis.TrimEnd('/'), null);
        }
    }

    /// <summary>Für den eingebauten Netztest: zeigt die Hilfsklasse auf den eigenen Gegenpart auf dem Rechner, und nur auf diesen.</summary>
    internal static void TestBasen(string anmeldeBasis, string schnittstellenBasis, Action<string> browser) {
        if (
            !anmeldeBasis.StartsWith("http://127.0.0.1:", StringComparison.Ordinal) ||
            !schnittstellenBasis.StartsWith("http://127.0.0.1:", StringComparison.Ordinal)
        ) {
            throw new ArgumentException("Testbasen nur auf diesem Rechner");
        }
        AnmeldeBasis = anmeldeBasis;
        SchnittstellenBasis = schnittstellenBasis;
        TestBrowser = browser;
        // Testmodus lifts the https-only rule in PruefeAdresse; the address must still start with
        // one of the bases.
        Testmodus = true;
    }

    /// <summary>Die Rückstellung zu den Ureinstellungen.</summary>
    internal static void TestEnde() {
        // Because these fields are static, a test that called TestBasen must call this to return
        // other callers to the real hosts over https.
        AnmeldeBasis = "https://auth.openai.com";
        SchnittstellenBasis = "https://api.openai.com";
        TestBrowser = null;
        Testmodus = false;
    }

    /// <summary>
    /// Every request passes through here via Baue. The base is compared with a trailing slash, so a
    /// host that merely begins with the base text, such as the base followed by ".example", does
    /// not match.
    /// </summary>
    private static void PruefeAdresse(string a) {
        bool erlaubt = a.StartsWith(AnmeldeBasis + "/", StringComparison.Ordinal) ||
            a.StartsWith(SchnittstellenBasis + "/", StringComparison.Ordinal);
        // `&&` binds tighter than `||`: the address is rejected if it matches neither base, or if
        // it is outside test mode and its scheme is not https.
        if (!erlaubt || !Testmodus && new Uri(a).Scheme != Uri.UriSchemeHttps) {
            throw Intern("Adresse nicht erlaubt");
        }
    }

    private static KiAusnahme Intern(string was) {
        return new KiAusnahme(KiFehler.Einfach("Interner Fehler: " + was + "."));
    }

    /// <summary>Ehe ein Zugangswert in einen Kopf wandert, wird sein Alphabet geprüft: keine Steuerzeichen, kein Leerraum, nur ASCII.</summary>
    private static void PruefeGeheimnis(string wert) {
        // An empty or null value is rejected before any header is built, so no request is ever
        // sent with an empty "Bearer " header.
        if (string.IsNullOrEmpty(wert)) {
            throw Intern("kein Zugangswert");
        }
        foreach (char c in wert) {
            // `c <= ' '` covers the control characters 0–31 and the space; `c >= 127` covers DEL
            // and every non-ASCII character, so nothing can break the header line.
            if (c <= ' ' || c >= 127) {
                throw Intern("Zugangswert enthält ungültige Zeichen");
            }
        }
    }

    /// <summary>
    /// Each call creates a fresh request; the address check runs before anything is created and the
    /// secret check before the header is set.
    /// </summary>
    private static HttpWebRequest Baue(
        string methode, string adresse, string bearer, string accept, int timeoutMs
    ) {
        PruefeAdresse(adresse);
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(adresse);
        r.Method = methode;
        r.Accept = accept;
        r.UserAgent = "misaZa";
        // With redirects off, a 3xx answer reaches the caller as its status code and Erfolg treats
        // it as a failure, so the bearer header is never sent on to another location.
        r.AllowAutoRedirect = false;
        r.KeepAlive = false;
        r.Timeout = timeoutMs;
        r.ReadWriteTimeout = LesenMs;
        // The body is sent straight away instead of waiting for an interim "100 Continue" answer.
        r.ServicePoint.Expect100Continue = false;
        // Token requests pass null here (see PostFormular), since their credentials travel in the
        // form body.
        if (bearer != null) {
            PruefeGeheimnis(bearer);
            r.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearer;
        }
        return r;
    }

    /// <summary>Abbruch, Fristabbruch und Netzstörung enden alle als Netzfehler mit ihrer jeweiligen Art.</summary>
    private static void Ausfuehren(HttpWebRequest r, string inhaltsart, string koerper, CancellationToken abbruch, Action<HttpWebResponse> lies) {
        try {
            // Cancelling the token aborts the request, which makes a blocked send or read throw;
            // disposing the registration afterwards stops a later cancellation from touching this
            // request.
            using (CancellationTokenRegistration meldung = abbruch.Register(r.Abort)) {
                if (koerper != null) {
                    Sende(r, inhaltsart, koerper);
                }
                using (HttpWebResponse antwort = Antwort(r)) {
                    try {
                        lies(antwort);
                    } catch (KiAusnahme) {
                        // Die Verbindung wird aufgegeben, statt den ungelesenen Rest der Antwort beim Schließen abzuwarten.
                        r.Abort();
                        throw;
                    }
                }
            }
        } catch (WebException e) {
            // A KiAusnahme thrown by `lies` is not caught by these handlers and keeps its own
            // error.
            throw new KiAusnahme(KiFehler.Netz(ArtVon(e, abbruch)));
        } catch (IOException e) {
            throw new KiAusnahme(KiFehler.Netz(ArtVon(e, abbruch)));
        } catch (ObjectDisposedException e) {
            throw new KiAusnahme(KiFehler.Netz(ArtVon(e, abbruch)));
        }
    }

    /// <summary>
    /// The body is UTF-8 without a byte-order mark, and ContentLength is the byte count: "ä" counts
    /// as 2 bytes, not 1.
    /// </summary>
    private static void Sende(HttpWebRequest r, string inhaltsart, string koerper) {
        byte[] daten = new UTF8Encoding(false).GetBytes(koerper);
        r.ContentType = inhaltsart;
        r.ContentLength = daten.Length;
        using (Stream s = r.GetRequestStream()) {
            s.Write(daten, 0, daten.Length);
        }
    }

    /// <summary>Ein Fehlstatus ist hier Ergebnis, kein Fehler; der Aufrufer wertet den Fehlerkörper aus.</summary>
    private static HttpWebResponse Antwort(HttpWebRequest r) {
        try {
            return (HttpWebResponse)r.GetResponse();
        } catch (WebException e) {
            HttpWebResponse fehler = e.Response as HttpWebResponse;
            // Only a protocol error that carries a response (an HTTP error status) is handed back;
            // timeouts, name resolution or TLS failures are rethrown for Ausfuehren to classify.
            if (e.Status == WebExceptionStatus.ProtocolError && fehler != null) {
                return fehler;
            }
            throw;
        }
    }

    /// <summary>
    /// Cancellation is checked first, so any failure after the token fired counts as Abbruch, even
    /// if it surfaced as a timeout. Otherwise the exception and its inner exceptions are searched
    /// in order for a timeout or a TLS failure; the first match at any level decides, and anything
    /// else is Verbindung.
    /// </summary>
    private static KiNetzArt ArtVon(Exception e, CancellationToken abbruch) {
        if (abbruch.IsCancellationRequested) {
            return KiNetzArt.Abbruch;
        }
        for (Exception x = e; x != null; x = x.InnerException) {
            WebException web = x as WebException;
            System.Net.Sockets.SocketException sock = x as System.Net.Sockets.SocketException;
            if (web != null && web.Status == WebExceptionStatus.Timeout) {
                return KiNetzArt.Zeit;
            }
            if (sock != null && sock.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut) {
                return KiNetzArt.Zeit;
            }
            if (web != null && (web.Status == WebExceptionStatus.TrustFailure || web.Status == WebExceptionStatus.SecureChannelFailure)) {
                return KiNetzArt.Tls;
            }
        }
        return KiNetzArt.Verbindung;
    }

    /// <summary>Liest den Antwortkörper als UTF-8, höchstens bis zur gegebenen Zeichenzahl und innerhalb der Körperfrist.</summary>
    private static string LiesText(HttpWebResponse a, int maxZeichen) {
        Stopwatch watch = Stopwatch.StartNew();
        System.Text.Decoder decoder = Encoding.UTF8.GetDecoder();
        byte[] bytes = new byte[4096];
        char[] zeichen = new char[bytes.Length];
        StringBuilder text = new StringBuilder();
        using (Stream s = a.GetResponseStream()) {
            int n;
            while (text.Length < maxZeichen && (n = s.Read(bytes, 0, bytes.Length)) > 0) {
                int dekodiert = decoder.GetChars(bytes, 0, n, zeichen, 0);
                text.Append(zeichen, 0, Math.Min(dekodiert, maxZeichen - text.Length));
                if (watch.ElapsedMilliseconds > KiNetz.KoerperMs) {
                    throw new KiAusnahme(KiFehler.Netz(KiNetzArt.Zeit));
                }
            }
        }
        return text.ToString();
    }

    /// <summary>
    /// The lambda fills the result while the response is still open; Ausfuehren disposes the
    /// response afterwards.
    /// </summary>
    private static KiAntwort Anfrage(HttpWebRequest r, string inhaltsart, string koerper, CancellationToken abbruch) {
        KiAntwort ergebnis = new KiAntwort();
        Ausfuehren(r, inhaltsart, koerper, abbruch, a => {
            ergebnis.Status = (int)a.StatusCode;
            ergebnis.Text = LiesText(a, MaxTextZeichen);
        });
        return ergebnis;
    }

    private static bool Erfolg(KiAntwort a) {
        // Only 200–299 count as success; 1xx, 3xx, 4xx and 5xx all go down the failure path.
        return a.Status >= 200 && a.Status <= 299;
    }

    private static KiAusnahme Ablehnung(
        KiAntwort a, KiKontext kontext, bool eigenerSchluessel, params string[] geheim
    ) {
        // The secrets are blanked in the body before the error is built and again on the finished
        // error, so they cannot show up in either the text or the fields derived from it.
        return new KiAusnahme(KiFehler.Http(a.Status, KiFehler.Schwaerze(a.Text, geheim), kontext, eigenerSchluessel).Geschwaerzt(geheim));
    }

    /// <summary>
    /// A non-2xx status becomes an API error with the bearer value blanked; a 2xx body is parsed by
    /// ModelleAus.
    /// </summary>
    public static List<KiModell> Modelle(string bearer, bool eigenerSchluessel, CancellationToken abbruch) {
        HttpWebRequest r = Baue("GET", SchnittstellenBasis + "/v1/models", bearer, "application/json", VerbindungMs);
        KiAntwort a = Anfrage(r, null, null, abbruch);
        if (!Erfolg(a)) {
            throw Ablehnung(a, KiKontext.Schnittstelle, eigenerSchluessel, bearer);
        }
        return ModelleAus(a.Text);
    }

    /// <summary>Liest die anzeigbare Liste unter `models`, sonst die Kennungen unter `data`; Einträge ohne Kennung werden ausgelassen.</summary>
    internal static List<KiModell> ModelleAus(string text) {
        object j;
        try {
            j = KiJson.Lies(text);
        } catch (FormatException) {
            throw new KiAusnahme(KiFehler.Einfach("Die Modellliste des Dienstes war nicht lesbar."));
        }
        List<KiModell> ergebnis = new List<KiModell>();
        // Entweder die anzeigbare Liste oder die einfache Modellliste.
        List<object> listen = KiJson.Eintraege(KiJson.Feld(j, "models"));
        // Both fields are read up front, but `data` is used only when `models` gave no list.
        List<object> data = KiJson.Eintraege(KiJson.Feld(j, "data"));
        if (listen != null) {
            foreach (object e in listen) {
                // Nur die anzeigbaren Einträge.
                if (KiJson.Text(KiJson.Feld(e, "visibility")) == "list") {
                    Merke(ergebnis, KiJson.Text(KiJson.Feld(e, "slug")), KiJson.Text(KiJson.Feld(e, "display_name")));
                }
            }
        } else if (data != null) {
            foreach (object e in data) {
                Merke(ergebnis, KiJson.Text(KiJson.Feld(e, "id")), null);
            }
        }
        return ergebnis;
    }

    /// <summary>
    /// Id and name are cleaned first; an entry whose id ends up empty is dropped, and an empty name
    /// falls back to the id, e.g. {"id":"m1"} gives Id "m1" and Name "m1".
    /// </summary>
    private static void Merke(List<KiModell> liste, string id, string name) {
        id = KiFehler.Bereinige(id);
        name = KiFehler.Bereinige(name);
        if (string.IsNullOrEmpty(id)) {
            return;
        }
        KiModell m = new KiModell();
        m.Id = id;
        m.Name = string.IsNullOrEmpty(name) ? id : name;
        liste.Add(m);
    }

    // ---- Gespräch über die Antwortenschnittstelle ------------------------------------

    /// <summary>Der Antrag an die Antwortenschnittstelle, mit Streaming und ohne Speicherung beim Dienst.</summary>
    internal static string Koerper(string modell, string anweisung, string nutzer) {
        string nachricht = KiJson.ObjektAus(
            "role", KiJson.Zeichenkette("user"),
            "content", KiJson.Zeichenkette(nutzer));
        return KiJson.ObjektAus(
            "model", KiJson.Zeichenkette(modell),
            "instructions", KiJson.Zeichenkette(anweisung),
            "input", KiJson.ListeAus(nachricht),
            "store", "false",
            "stream", "true");
    }

    /// <summary>Streamt die Antwort und meldet jeden Zuwachs weiter; die Gesamtdauer ist durch StromMs begrenzt.</summary>
    public static KiSseZustand Auswerten(
        string bearer, bool eigenerSchluessel, string modell, string anweisung, string nutzer,
        Action<string> zuwachs, CancellationToken abbruch
    ) {
        HttpWebRequest r = Baue("POST", SchnittstellenBasis + "/v1/responses", bearer,
            "text/event-stream", VerbindungMs);
        // Stays Laeuft unless LiesStrom returns; every other outcome leaves this method as an
        // exception.
        KiSseZustand ergebnis = KiSseZustand.Laeuft;
        // The deadline source fires after StromMs; the linked token fires on either the caller's
        // cancellation or the deadline, and Ausfuehren aborts the request on it.
        using (CancellationTokenSource fristWaechter = new CancellationTokenSource(StromMs))
        using (CancellationTokenSource kombiniert = CancellationTokenSource.CreateLinkedTokenSource(abbruch, fristWaechter.Token)) {
        try {
        Ausfuehren(r, "application/json", Koerper(modell, anweisung, nutzer), kombiniert.Token, antwort => {
            int status = (int)antwort.StatusCode;
            // For an error status the error body is read here so its message can be reported;
            // throwing from the lambda makes Ausfuehren abort the connection.
            if (status < 200 || status > 299) {
                throw Ablehnung(
                    new KiAntwort { Status = status, Text = LiesText(antwort, MaxTextZeichen) },
                    KiKontext.Schnittstelle, eigenerSchluessel, bearer);
            }
            ergebnis = LiesStrom(antwort, eigenerSchluessel, zuwachs, bearer);
        });
        } catch (KiAusnahme e) {
            // Nur der Ablauf der Gesamtfrist wird als zu lange Antwort gemeldet; ein Abbruch durch den Aufrufer bleibt ein Abbruch.
            if (e.Fehler.Abgebrochen && fristWaechter.IsCancellationRequested && !abbruch.IsCancellationRequested) {
                throw new KiAusnahme(KiFehler.Einfach(StromZuLang));
            }
            throw;
        }
        }
        return ergebnis;
    }

    /// <summary>Liest die Ereigniszeilen, begrenzt in Zeilen- und Gesamtlänge.</summary>
    private static KiSseZustand LiesStrom(
        HttpWebResponse antwort, bool eigenerSchluessel, Action<string> zuwachs, string bearer
    ) {
        // The loop runs while the evaluator is still Laeuft, so it stops at the first terminal
        // event without reading the rest of the stream.
        KiSseZerleger zerleger = new KiSseZerleger();
        KiSseAuswerter verlauf = new KiSseAuswerter();
        int gesamt = 0;
        string rest = "";
        using (StreamReader reader = new StreamReader(antwort.GetResponseStream(), System.Text.Encoding.UTF8)) {
            KiZeilenleser zeilen = new KiZeilenleser(reader, MaxZeilenZeichen);
            string zeile;
            while (verlauf.Zustand == KiSseZustand.Laeuft && (zeile = LiesZeile(zeilen)) != null) {
                // Each line adds its length plus one for the removed line break, e.g. a
                // 100-character line adds 101 towards the 2,097,152 limit.
                gesamt += zeile.Length + 1;
                if (gesamt > MaxAntwortZeichen) {
                    throw new KiAusnahme(KiFehler.Einfach("Die Antwort ist zu lang und wurde abgebrochen."));
                }
                KiSseEreignis e = zerleger.Zeile(zeile);
                // The parser returns null for lines that do not finish an event; the evaluator
                // returns null for events that carry no text.
                string stueck = e == null ? null : verlauf.Verarbeite(e);
                if (stueck != null && zuwachs != null) {
                    // Kein halbes Zeichen weiterreichen: ein hohes Surrogat am Ende wartet auf den nächsten Zuwachs.
                    stueck = rest + stueck;
                    // Example: "ab" followed by a lone high surrogate is sent as "ab", and the
                    // surrogate is put in front of the next piece so the pair arrives whole.
                    rest = HalteSurrogat(ref stueck);
                    zuwachs(KiFehler.Bereinige(stueck));
                }
            }
        }
        return Ergebnis(verlauf, eigenerSchluessel, bearer);
    }

    /// <summary>Trennt ein hohes Surrogat am Ende ab und gibt es zurück.</summary>
    private static string HalteSurrogat(ref string text) {
        if (text.Length == 0 || !char.IsHighSurrogate(text[text.Length - 1])) {
            return "";
        }
        string rest = text.Substring(text.Length - 1);
        text = text.Substring(0, text.Length - 1);
        return rest;
    }

    /// <summary>Eine zu lange Zeile bricht die Antwort ab.</summary>
    private static string LiesZeile(KiZeilenleser z) {
        try {
            return z.Lies();
        } catch (InvalidDataException) {
            throw new KiAusnahme(KiFehler.Einfach("Die Antwort enthielt eine unerwartet lange Zeile und wurde abgebrochen."));
        }
    }

    /// <summary>
    /// A Fehler state becomes an API error with status 0 and code and text blanked of the bearer
    /// value; Laeuft here means the stream closed before any terminal event; every other state is
    /// returned to the caller.
    /// </summary>
    private static KiSseZustand Ergebnis(
        KiSseAuswerter verlauf, bool eigenerSchluessel, string bearer
    ) {
        if (verlauf.Zustand == KiSseZustand.Fehler) {
            string text = KiFehler.Schwaerze(verlauf.FehlerText, bearer);
            string code = KiFehler.Schwaerze(verlauf.FehlerCode, bearer);
            throw new KiAusnahme(
                KiFehler.Aus(0, code, text, KiKontext.Schnittstelle, eigenerSchluessel).Geschwaerzt(bearer));
        }
        if (verlauf.Zustand == KiSseZustand.Laeuft) {
            throw new KiAusnahme(KiFehler.Einfach("Die Verbindung wurde beendet, bevor die Antwort vollständig war."));
        }
        return verlauf.Zustand;
    }

    // ---- Anmeldung im Browser -----------------------------------------------------

    /// <summary>Die Anmeldung im Browser mit PKCE und Rückruf auf dem eigenen Rechner, danach der Tausch gegen die Zugangswerte.</summary>
    internal static KiZugang Anmelden(
        string gespeicherteId, string hostId, Action<string> idMerken, CancellationToken abbruch
    ) {
        string verifier = KiPkce.Zufall();
        string state = KiPkce.Zufall();
        string nonce = KiPkce.Zufall();
        // Without a stored id, the fixed starting id is used and the registration name "misaZa" is
        // sent with it. With a stored id, no name is sent.
        string clientId = string.IsNullOrEmpty(gespeicherteId) ? "dynamic_agent_client" : gespeicherteId;
        KiRueckrufWerte werte;
        string adresse;
        using (KiNetzRueckruf rueckruf = new KiNetzRueckruf(state)) {
            // Either the preferred port 1455 or, if that is taken, a port chosen by the system;
            // the redirect address must match it exactly in both the sign-in address and the code
            // exchange.
            int port = rueckruf.Starte();
            adresse = "http://127.0.0.1:" + port + "/auth/callback";
            string namensHinweis = string.IsNullOrEmpty(gespeicherteId) ? "misaZa" : null;
            OeffneBrowser(KiPkce.Anmeldeadresse(
                AnmeldeBasis, clientId, adresse, state, nonce,
                KiPkce.Challenge(verifier), hostId, Ressource, namensHinweis));
            // Cancellation only sets the listener's stop flag; Warte notices it on its next pass
            // and throws Abbruch.
            using (CancellationTokenRegistration meldung = abbruch.Register(rueckruf.Stop)) {
                werte = rueckruf.Warte(WartezeitAnmeldungMs);
            }
        }
        PruefeRueckruf(werte);
        string id = ErgebnisId(werte.ClientId, gespeicherteId);
        // The id is handed to the caller before the exchange, so it is kept even when the exchange
        // then fails.
        idMerken(id);
        return Tausche(id, werte, verifier, adresse, nonce, abbruch);
    }

    /// <summary>
    /// Only an authorize address on the current sign-in base may be opened. In tests the address
    /// goes to TestBrowser instead; otherwise, unless Programm.OeffneAusserhalbWindows reports that
    /// it opened the address, Process.Start hands it to the system shell.
    /// </summary>
    private static void OeffneBrowser(string anmeldeAdresse) {
        if (!anmeldeAdresse.StartsWith(AnmeldeBasis + "/api/accounts/authorize?", StringComparison.Ordinal)) {
            throw Intern("Anmeldeadresse nicht erlaubt");
        }
        if (TestBrowser != null) {
            TestBrowser(anmeldeAdresse);
            return;
        }
        try {
            if (!Programm.OeffneAusserhalbWindows(anmeldeAdresse)) Process.Start(anmeldeAdresse);
        } catch (System.ComponentModel.Win32Exception) {
            throw new KiAusnahme(KiFehler.Einfach(
                "Der Browser ließ sich nicht öffnen. Bitte prüfen Sie, ob ein Standardbrowser eingerichtet ist."));
        }
    }

    /// <summary>
    /// "access_denied" is reported as a cancellation by the user; any other error value is shown
    /// shortened to 40 characters.
    /// </summary>
    private static void PruefeRueckruf(KiRueckrufWerte w) {
        if (w.Fehler == null) {
            return;
        }
        if (w.Fehler == "access_denied") {
            throw new KiAusnahme(KiFehler.Abbruch("Die Anmeldung wurde im Browser abgebrochen."));
        }
        throw new KiAusnahme(KiFehler.Einfach(
            "Die Anmeldung wurde abgelehnt (" + KiFehler.Kurz(w.Fehler, 40) + ")."));
    }
    /// <summary>Wählt die Kennung für den Tausch: die aus dem Rückruf, sofern sie nicht die Erstkennung ist und zur gespeicherten passt, sonst die gespeicherte.</summary>
    internal static string ErgebnisId(string ausRueckruf, string gespeichert) {
        bool neu = !string.IsNullOrEmpty(ausRueckruf);
        bool vorhanden = !string.IsNullOrEmpty(gespeichert);
        bool gueltig = neu
            ? ausRueckruf != "dynamic_agent_client" && (!vorhanden || ausRueckruf == gespeichert)
            : vorhanden;
        if (!gueltig) {
            throw new KiAusnahme(KiFehler.Einfach(
                "Die Anmeldung lieferte keine gültige Kennung für misaZa. Bitte versuchen Sie es erneut."));
        }
        return neu ? ausRueckruf : gespeichert;
    }

    /// <summary>
    /// The authorization code and the verifier are blanked from any error. The tokens are built
    /// before the checks so a rejected sign-in can still be revoked with its refresh value.
    /// </summary>
    private static KiZugang Tausche(
        string id, KiRueckrufWerte w, string verifier, string redirect, string nonce, CancellationToken abbruch
    ) {
        string form = KiPkce.Formular(
            "grant_type", "authorization_code", "client_id", id, "code", w.Code,
            "code_verifier", verifier, "redirect_uri", redirect, "resource", Ressource);
        KiAntwort a = PostFormular(AnmeldeBasis + "/api/accounts/oauth/token", form, VerbindungMs, abbruch);
        if (!Erfolg(a)) {
            throw Ablehnung(a, KiKontext.Anmeldung, false, w.Code, verifier);
        }
        object j = LiesTokens(a.Text);
        KiZugang z = AusTokens(j, null);
        z.ClientId = id;
        string nichtEchtGrund = PruefeTausch(j, nonce);
        if (nichtEchtGrund == null) {
            return z;
        }
        // Eine verworfene Anmeldung wird beim Dienst sofort widerrufen, mit einem einzigen Versuch.
        WiderrufenBegrenzt(z, CancellationToken.None, 1);
        throw new KiAusnahme(KiFehler.Einfach(nichtEchtGrund));
    }

    /// <summary>Prüft, ob die Anmeldung das Abo freigibt und der `nonce` im `id_token` zur Anfrage passt; gibt sonst den Grund zurück.</summary>
    private static string PruefeTausch(object j, string nonce) {
        if (!AboErlaubt(KiJson.Text(KiJson.Feld(j, "scope")))) {
            return "Abo-Nutzung nicht freigegeben: Die Anmeldung erlaubt misaZa nicht, Ihr ChatGPT-Abo zu verwenden.";
        }
        if (!NonceStimmt(KiJson.Text(KiJson.Feld(j, "id_token")), nonce)) {
            return "Die Antwort der Anmeldung passt nicht zur Anfrage und wurde verworfen. Bitte versuchen Sie es erneut.";
        }
        return null;
    }

    internal static bool AboErlaubt(string scope) {
        // The scope is split on single spaces and must contain the exact entry: "openid
        // chatgpt.tokens.use.direct" is true, while null or "chatgpt.tokens.use" is false.
        return scope != null && Array.IndexOf(scope.Split(' '), "chatgpt.tokens.use.direct") >= 0;
    }

    /// <summary>Vergleicht den `nonce` aus dem Nutzteil des `id_token` mit dem erwarteten.</summary>
    internal static bool NonceStimmt(string idToken, string nonce) {
        string[] teile = (idToken ?? "").Split('.');
        if (teile.Length != 3) {
            return false;
        }
        try {
            object inhalt = KiJson.Lies(Encoding.UTF8.GetString(KiPkce.VonBase64Url(teile[1])));
            return KiPkce.GleichesState(KiJson.Text(KiJson.Feld(inhalt, "nonce")), nonce);
        } catch (FormatException) {
            return false;
        }
    }

    // ---- Auffrischen und Widerrufen -----------------------------------------------

    /// <summary>Frischt den Zugang auf; der Ablauf der Auffrischfrist wird als Zeitüberschreitung gemeldet.</summary>
    internal static KiZugang Auffrischen(KiZugang z) {
        using (CancellationTokenSource frist = new CancellationTokenSource(AuffrischenMs)) {
            try {
                return ErneuereTokens(z, frist.Token);
            } catch (KiAusnahme e) {
                if (e.Fehler.Abgebrochen && frist.IsCancellationRequested) {
                    throw new KiAusnahme(KiFehler.Netz(KiNetzArt.Zeit));
                }
                throw;
            }
        }
    }

    /// <summary>
    /// The refresh token and client id of the old access are sent; the new access takes over Art,
    /// ClientId and Modell, and AusTokens keeps the old refresh token if the answer has none.
    /// </summary>
    private static KiZugang ErneuereTokens(KiZugang z, CancellationToken abbruch) {
        string form = KiPkce.Formular(
            "grant_type", "refresh_token", "client_id", z.ClientId,
            "refresh_token", z.RefreshToken, "resource", Ressource);
        KiAntwort a = PostFormular(AnmeldeBasis + "/api/accounts/oauth/token", form, VerbindungMs, abbruch);
        if (!Erfolg(a)) {
            throw Ablehnung(a, KiKontext.Auffrischen, false, z.RefreshToken, z.AccessToken);
        }
        KiZugang neu = AusTokens(LiesTokens(a.Text), z);
        neu.Art = z.Art;
        neu.ClientId = z.ClientId;
        neu.Modell = z.Modell;
        return neu;
    }

    /// <summary>Widerruft den Auffrischwert; wiederholt nur bei Serverfehlern oder Netzstörungen, nicht nach einem Abbruch.</summary>
    internal static bool Widerrufen(KiZugang z, CancellationToken abbruch, int versuche) {
        if (string.IsNullOrEmpty(z.RefreshToken) || string.IsNullOrEmpty(z.ClientId)) {
            return false;
        }
        string form = KiPkce.Formular(
            "token", z.RefreshToken, "token_type_hint", "refresh_token", "client_id", z.ClientId);
        for (int versuch = 0; versuch < versuche; versuch++) {
            try {
                KiAntwort a = PostFormular(AnmeldeBasis + "/api/accounts/oauth/revoke", form, WiderrufMs, abbruch);
                if (Erfolg(a)) {
                    return true;
                }
                if (a.Status < 500) {
                    return false;
                }
            } catch (KiAusnahme e) {
                if (e.Fehler.Abgebrochen) {
                    return false;
                }
            }
        }
        return false;
    }

    /// <summary>Der Widerruf unter der Gesamtfrist WiderrufGesamtMs.</summary>
    internal static bool WiderrufenBegrenzt(KiZugang z, CancellationToken abbruch, int versuche) {
        using (CancellationTokenSource frist = new CancellationTokenSource(WiderrufGesamtMs))
        using (CancellationTokenSource kombiniert = CancellationTokenSource.CreateLinkedTokenSource(abbruch, frist.Token)) {
            return Widerrufen(z, kombiniert.Token, versuche);
        }
    }

    /// <summary>
    /// Token requests carry no bearer header; the form goes out as
    /// `application/x-www-form-urlencoded` and the answer is expected as JSON.
    /// </summary>
    private static KiAntwort PostFormular(string adresse, string form, int timeoutMs, CancellationToken abbruch) {
        HttpWebRequest r = Baue("POST", adresse, null, "application/json", timeoutMs);
        return Anfrage(r, "application/x-www-form-urlencoded", form, abbruch);
    }

    private static object LiesTokens(string text) {
        try {
            return KiJson.Lies(text);
        } catch (FormatException) {
            throw new KiAusnahme(KiFehler.Einfach("Die Antwort der Anmeldung war nicht lesbar."));
        }
    }

    /// <summary>Baut den Zugang aus der Antwort; fehlt ein neuer Auffrischwert, bleibt der alte. Die Gültigkeit ist auf 30 Tage begrenzt.</summary>
    internal static KiZugang AusTokens(object j, KiZugang alt) {
        string access = KiJson.Text(KiJson.Feld(j, "access_token"));
        string refresh = KiJson.Text(KiJson.Feld(j, "refresh_token")) ?? (alt == null ? null : alt.RefreshToken);
        if (string.IsNullOrEmpty(access) || string.IsNullOrEmpty(refresh)) {
            throw new KiAusnahme(KiFehler.Einfach("Die Antwort der Anmeldung war unvollständig."));
        }
        double sekunden;
        if (!KiJson.Zahl(KiJson.Feld(j, "expires_in"), out sekunden)) {
            sekunden = 0;
        }
        KiZugang z = new KiZugang();
        z.Art = KiArt.Anmeldung;
        z.AccessToken = access;
        z.RefreshToken = refresh;
        z.LaeuftAbUtc = DateTime.UtcNow.AddSeconds(Math.Max(0, Math.Min(sekunden, MaxGueltigkeitSekunden)));
        return z;
    }

    /// <summary>
    /// True when less than 60 seconds remain, including an access that has already expired.
    /// </summary>
    internal static bool LaeuftBald(KiZugang z) {
        return z.LaeuftAbUtc - DateTime.UtcNow < TimeSpan.FromSeconds(Vorlaufsekunden);
    }
}

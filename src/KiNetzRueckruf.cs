/*
 * Serves the one-time loopback HTTP callback at the end of the browser sign-in. Warte polls the
 * listener on the caller's thread and hands each accepted connection to a thread-pool worker, at
 * most four at a time; each worker reads the request head under size and time limits, answers with
 * a small fixed HTML page, and records the first GET to the callback path whose state matches. The
 * recorded values and the stop flag are shared between the worker threads and the waiting thread
 * under one lock, and Stop, called for example from a cancellation callback, ends the wait on its
 * next pass.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

/// <summary>Der rechnerinterne Rückruf der Anmeldung im Browser, bevorzugt auf 127.0.0.1:1455; jede Anfrage wird vorher geprüft.</summary>
internal sealed class KiNetzRueckruf : IDisposable {
    public const int Vorzugsport = 1455;
    /// <summary>
    /// Request lines longer than this many bytes are answered with 414.
    /// </summary>
    private const int MaxAnfragezeile = 8192;
    /// <summary>
    /// Size of the buffer for the whole request head; reading stops once it is full.
    /// </summary>
    private const int MaxKopf = 16 * 1024;
    /// <summary>
    /// Used both as the socket send and receive timeout and as the total time allowed for reading
    /// one request head.
    /// </summary>
    private const int LesezeitMs = 5000;
    /// <summary>Höchstzahl gleichzeitig bedienter Verbindungen; weitere werden sofort geschlossen.</summary>
    private const int MaxGleichzeitig = 4;

    /// <summary>
    /// The text put between head and foot is always one of the fixed strings in this class, never
    /// data taken from the request.
    /// </summary>
    private const string SeiteKopf =
        "<!DOCTYPE html><html lang=\"de\"><head><meta charset=\"utf-8\">" +
        "<title>misaZa</title></head><body><p>";
    private const string SeiteFuss = "</p></body></html>";
    private const string TextErfolg =
        "Anmeldung abgeschlossen. Sie können dieses Fenster schließen und zu misaZa zurückkehren.";
    private const string TextAbbruch =
        "Die Anmeldung wurde nicht abgeschlossen. Sie können dieses Fenster schließen und zu misaZa zurückkehren.";

    /// <summary>
    /// Compared with the callback's `state` through KiPkce.GleichesState; a callback with any other
    /// value gets 400 and is not recorded.
    /// </summary>
    private readonly string erwartetesState;

    private TcpListener server;
    private readonly object sperre = new object();
    /// <summary>
    /// Written by worker threads and read by Warte, always under `sperre`; it is set at most once.
    /// </summary>
    private KiRueckrufWerte treffer = null;
    private bool gestoppt = false;
    /// <summary>
    /// Number of connections being served, changed only with Interlocked so Vergib and the workers'
    /// `finally` blocks stay in step.
    /// </summary>
    private int bedient = 0;

    public KiNetzRueckruf(string state) {
        erwartetesState = state;
    }

    /// <summary>Bindet den Vorzugsport, bei belegtem Port einen freien; gibt den gebundenen Port zurück.</summary>
    public int Starte() {
        try {
            server = Binde(Vorzugsport);
        } catch (SocketException) {
            server = Binde(0);
        }
        return ((IPEndPoint)server.LocalEndpoint).Port;
    }

    private static TcpListener Binde(int port) {
        TcpListener l = new TcpListener(IPAddress.Loopback, port);
        // Exclusive use prevents another socket from binding the same port alongside this
        // listener.
        l.ExclusiveAddressUse = true;
        l.Start();
        return l;
    }

    /// <summary>
    /// Only sets the flag, so it may be called from any thread; the listener itself is closed in
    /// Dispose.
    /// </summary>
    public void Stop() {
        lock (sperre) {
            gestoppt = true;
        }
    }

    public void Dispose() {
        Stop();
        // Ein gestarteter `TcpListener` hält sonst den Port weiter belegt.
        if (server != null) {
            server.Stop();
            server = null;
        }
    }

    /// <summary>Wartet auf den ersten gültigen Rückruf, bis zum Abbruch oder zum Ablauf der Frist.</summary>
    public KiRueckrufWerte Warte(int maxMs) {
        Stopwatch watch = Stopwatch.StartNew();
        while (true) {
            lock (sperre) {
                if (treffer != null) {
                    return treffer;
                }
                if (gestoppt) {
                    throw new KiAusnahme(KiFehler.Netz(KiNetzArt.Abbruch));
                }
            }
            if (watch.ElapsedMilliseconds > maxMs) {
                throw new KiAusnahme(KiFehler.Einfach("Die Anmeldung wurde nicht innerhalb von 5 Minuten abgeschlossen."));
            }
            NimmAn();
        }
    }

    /// <summary>
    /// `Pending` does not block, so the loop keeps checking the flag and the deadline; a socket
    /// error while accepting is ignored and the loop goes on after the short sleep.
    /// </summary>
    private void NimmAn() {
        try {
            if (server.Pending()) {
                Vergib(server.AcceptTcpClient());
                return;
            }
        } catch (SocketException) {
        }
        Thread.Sleep(30);
    }

    private void Vergib(TcpClient c) {
        // The counter is raised before the check, and lowered again if the limit is exceeded: with
        // four connections in service, a fifth is closed without an answer.
        if (Interlocked.Increment(ref bedient) > MaxGleichzeitig) {
            Interlocked.Decrement(ref bedient);
            c.Close();
            return;
        }
        ThreadPool.QueueUserWorkItem(Bediene, c);
    }

    /// <summary>
    /// Runs on a pool thread. The listed exceptions are swallowed so a broken or slow connection
    /// cannot end the wait, and the `finally` block lowers the counter that Vergib raised.
    /// </summary>
    private void Bediene(object o) {
        try {
            using (TcpClient c = (TcpClient)o) {
                c.ReceiveTimeout = LesezeitMs;
                c.SendTimeout = LesezeitMs;
                NetworkStream s = c.GetStream();
                bool zuLang;
                string zeile = LiesAnfragezeile(s, out zuLang);
                string text;
                // A too-long head gets 414 without being parsed; otherwise Beurteile decides the
                // status and page text.
                int status = zuLang ? Fest(414, "Anfrage zu lang.", out text) : Beurteile(zeile, out text);
                Antworte(s, status, text);
            }
        } catch (IOException) {
        } catch (SocketException) {
        } catch (ObjectDisposedException) {
        } catch (InvalidOperationException) {
        } finally {
            Interlocked.Decrement(ref bedient);
        }
    }

    /// <summary>Liest den Kopf bis zur Leerzeile, höchstens MaxKopf Bytes und LesezeitMs lang, und gibt die Anfragezeile zurück.</summary>
    private static string LiesAnfragezeile(Stream s, out bool zuLang) {
        byte[] puffer = new byte[MaxKopf];
        int menge = 0;
        Stopwatch watch = Stopwatch.StartNew();
        while (menge < puffer.Length && watch.ElapsedMilliseconds < LesezeitMs
               && Suche(puffer, menge, "\r\n\r\n") < 0) {
            int n = s.Read(puffer, menge, puffer.Length - menge);
            if (n <= 0) {
                break;
            }
            menge += n;
        }
        int zeilenende = Suche(puffer, menge, "\r\n");
        zuLang = zeilenende > MaxAnfragezeile || (zeilenende < 0 && menge > MaxAnfragezeile);
        return zeilenende < 0 || zuLang ? null : Encoding.ASCII.GetString(puffer, 0, zeilenende);
    }

    /// <summary>
    /// Compares the bytes with the pattern's characters one by one, which works for the ASCII
    /// patterns used here; returns the first position or -1, e.g. -1 when fewer bytes than the
    /// pattern length are present.
    /// </summary>
    private static int Suche(byte[] puffer, int laenge, string muster) {
        for (int p = 0; p + muster.Length <= laenge; p++) {
            int i = 0;
            while (i < muster.Length && puffer[p + i] == muster[i]) {
                i++;
            }
            if (i == muster.Length) {
                return p;
            }
        }
        return -1;
    }

    private static int Fest(int status, string seitenText, out string text) {
        text = seitenText;
        return status;
    }

    /// <summary>Nur ein GET auf den Rückrufpfad mit passendem `state` wird angenommen; der erste gültige Rückruf gilt.</summary>
    private int Beurteile(string zeile, out string text) {
        string verb, pfad, abfrage;
        if (!KiPkce.ZerlegeAnfrage(zeile, out verb, out pfad, out abfrage)
            || verb != "GET" || pfad != "/auth/callback") {
            return Fest(404, "Nicht gefunden.", out text);
        }
        KiRueckrufWerte w = KiPkce.LiesRueckruf(abfrage);
        if (w.Problem != null || !KiPkce.GleichesState(w.State, erwartetesState)) {
            return Fest(400, "Ungültige Anfrage.", out text);
        }
        lock (sperre) {
            // Ein späterer Rückruf ersetzt den ersten nicht.
            if (treffer == null) {
                treffer = w;
            }
        }
        return Fest(200, w.Fehler == null ? TextErfolg : TextAbbruch,
            out text);
    }

    private static void Antworte(Stream s, int status, string text) {
        // Content-Length is the byte count of the UTF-8 body, not its character count, since the
        // page texts contain umlauts.
        byte[] leib = Encoding.UTF8.GetBytes(SeiteKopf + text + SeiteFuss);
        // The page asks for no caching and no referrer, forbids all scripts and external
        // resources, and closes the connection after one answer.
        string kopf =
            "HTTP/1.1 " + status + " " + (status == 200 ? "OK" : "Fehler") + "\r\n" +
            "Content-Type: text/html; charset=utf-8\r\n" +
            "Content-Length: " + leib.Length + "\r\n" +
            "Cache-Control: no-store\r\n" +
            "Referrer-Policy: no-referrer\r\n" +
            "Content-Security-Policy: default-src 'none'\r\n" +
            "Connection: close\r\n" +
            "\r\n";
        byte[] k = Encoding.ASCII.GetBytes(kopf);
        s.Write(k, 0, k.Length);
        s.Write(leib, 0, leib.Length);
    }
}

/// <summary>Die zerlegten Werte eines Rückrufs der Anmeldung.</summary>
public sealed class KiRueckrufWerte {
    public string Code;
    public string State;
    public string ClientId;
    public string Scope;
    /// <summary>
    /// Error value of the callback; PruefeRueckruf treats "access_denied" as a cancellation and any
    /// other value as a refusal.
    /// </summary>
    public string Fehler;
    /// <summary>
    /// When set, the callback query could not be used and Beurteile answers 400 without recording
    /// anything.
    /// </summary>
    public string Problem;
}

using System;
using System.IO;
using System.Text;

/// <summary>Liest die Zeilen einer gestreamten Antwort; CR, LF und CRLF beenden eine Zeile.</summary>
public sealed class KiZeilenleser {
    private readonly TextReader leser;
    private readonly int maxZeichen;
    private readonly StringBuilder zeile = new StringBuilder();
    /// <summary>Nach einem CR wird ein unmittelbar folgendes LF übersprungen, ohne auf das nächste Zeichen zu warten.</summary>
    private bool nachCr = false;

    public KiZeilenleser(TextReader leser, int maxZeichen) {
        this.leser = leser;
        this.maxZeichen = maxZeichen;
    }

    /// <summary>Die nächste Zeile ohne Zeilenende, am Ende des Stroms null; eine Zeile über maxZeichen löst InvalidDataException aus.</summary>
    public string Lies() {
        zeile.Length = 0;
        while (true) {
            int c = leser.Read();
            if (c < 0) {
                // A last line without a line end is still returned; after it comes null.
                return zeile.Length > 0 ? Nimm() : null;
            }
            bool lfNachCr = nachCr && c == '\n';
            nachCr = c == '\r';
            if (lfNachCr) {
                continue;
            }
            if (c == '\r' || c == '\n') {
                return Nimm();
            }
            if (zeile.Length >= maxZeichen) {
                throw new InvalidDataException("Zeile länger als " + maxZeichen + " Zeichen");
            }
            zeile.Append((char)c);
        }
    }

    private string Nimm() {
        string text = zeile.ToString();
        zeile.Length = 0;
        return text;
    }
}

/// <summary>Ein Ereignis des Stroms: Name aus «event:», Daten aus den «data:»-Zeilen.</summary>
public sealed class KiSseEreignis {
    /// <summary>Ohne «event:» heißt das Ereignis nach der Norm «message».</summary>
    public string Name = "message";
    /// <summary>Die Datenzeilen, mit LF verbunden.</summary>
    public string Daten = "";
}

/// <summary>Setzt die Zeilen zu Ereignissen zusammen (Server-Sent Events); eine Leerzeile beendet ein Ereignis.</summary>
public sealed class KiSseZerleger {
    private string name = null;
    private readonly StringBuilder daten = new StringBuilder();
    private bool hatDaten = false;

    /// <summary>Nimmt eine Zeile auf; gibt das fertige Ereignis zurück, sobald eine Leerzeile es abschließt, sonst null.</summary>
    public KiSseEreignis Zeile(string zeile) {
        if (zeile.Length == 0) {
            return Abschliessen();
        }
        // A line starting with a colon is a comment, e.g. a keep-alive ": ping".
        if (zeile[0] == ':') {
            return null;
        }
        int doppelpunkt = zeile.IndexOf(':');
        string feld = doppelpunkt < 0 ? zeile : zeile.Substring(0, doppelpunkt);
        string wert = doppelpunkt < 0 ? "" : zeile.Substring(doppelpunkt + 1);
        // Only one space after the colon belongs to the syntax; further spaces are part of the value.
        if (wert.Length > 0 && wert[0] == ' ') {
            wert = wert.Substring(1);
        }
        if (feld == "event") {
            name = wert;
        } else if (feld == "data") {
            if (hatDaten) {
                daten.Append('\n');
            }
            daten.Append(wert);
            hatDaten = true;
        }
        // "id", "retry" and unknown fields are ignored.
        return null;
    }

    private KiSseEreignis Abschliessen() {
        // An event without a data line is dropped, as the standard says; its name is reset too.
        KiSseEreignis e = null;
        if (hatDaten) {
            e = new KiSseEreignis();
            if (!string.IsNullOrEmpty(name)) {
                e.Name = name;
            }
            e.Daten = daten.ToString();
        }
        name = null;
        daten.Length = 0;
        hatDaten = false;
        return e;
    }
}

/// <summary>Wertet die Ereignisse der Antwortenschnittstelle aus: Textzuwachs, Abschluss, Unvollständigkeit und Fehler.</summary>
public sealed class KiSseAuswerter {
    /// <summary>Läuft, bis `response.completed`, `response.incomplete`, `response.failed` oder `error` eintrifft.</summary>
    public KiSseZustand Zustand { get; private set; } = KiSseZustand.Laeuft;
    /// <summary>Die Meldung des Dienstes beim Zustand Fehler, sofern er eine schickte.</summary>
    public string FehlerText { get; private set; }
    /// <summary>Der Code des Dienstes beim Zustand Fehler, sofern er einen schickte.</summary>
    public string FehlerCode { get; private set; }

    /// <summary>Verarbeitet ein Ereignis; gibt den Textzuwachs zurück, sonst null. Nach dem Ende wird nichts mehr verarbeitet.</summary>
    public string Verarbeite(KiSseEreignis e) {
        if (Zustand != KiSseZustand.Laeuft) {
            return null;
        }
        // "[DONE]" ends the stream of older interfaces but says nothing about the answer; only
        // response.completed counts as complete, so it is skipped like any other non-JSON data.
        if (e.Daten == "[DONE]") {
            return null;
        }
        object d;
        try {
            d = KiJson.Lies(e.Daten);
        } catch (FormatException) {
            return null;
        }
        // The type inside the data decides; the event name is the fallback when it is missing.
        string art = KiJson.Text(KiJson.Feld(d, "type")) ?? e.Name;
        switch (art) {
            case "response.output_text.delta":
                return KiJson.Text(KiJson.Feld(d, "delta"));
            case "response.completed":
                Zustand = KiSseZustand.Fertig;
                break;
            case "response.incomplete":
                // The service ended the answer early on purpose, e.g. at the output limit.
                Zustand = KiSseZustand.Unvollstaendig;
                break;
            case "response.failed":
                Fehler(KiJson.Pfad(d, "response", "error"));
                break;
            case "error":
                // The error fields come either at the top level or inside an "error" object.
                object innen = KiJson.Feld(d, "error");
                Fehler(KiJson.Feld(innen, "message") != null || KiJson.Feld(innen, "code") != null ? innen : d);
                break;
        }
        return null;
    }

    private void Fehler(object fehler) {
        FehlerCode = KiJson.Text(KiJson.Feld(fehler, "code"));
        FehlerText = KiJson.Text(KiJson.Feld(fehler, "message"));
        Zustand = KiSseZustand.Fehler;
    }
}

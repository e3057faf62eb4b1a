/*
 * Stores and uses the access for an AI evaluation of a report. KiAblage keeps the access as
 * key=value text, encrypted with the Windows Data Protection API for the current user, and keeps a
 * random host identifier next to it. KiAuswertung wraps sign-in, key storage, model choice,
 * sign-out, model listing and evaluation, and its public calls report failures as KiErgebnis or
 * KiStatus text. When a refreshed subscription token cannot be written, the new access is held in
 * static fields shared by all instances. It is written later only if the file still holds the
 * refresh token it replaced. Where several locks are held, they are taken in the order
 * AuffrischSperre, KiSperre, Sperre.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

// misaZa-KI - KI-gestützte Auswertung eines Berichts.
//
// Datenschutz:
// * Der gespeicherte Zugang ist mit der Windows-Datenschutz-API an den aktuellen
//   Windows-Benutzer gebunden.
// * Der Zugang lässt sich wieder löschen (Abmelden).

public static class KiAblage
{
    public const string DateiName = "ki-anmeldung.dat";
    public const string HostDateiName = "ki-host.txt";
    /// <summary>
    /// First line of the stored text; Lies rejects any content whose first line differs, so a file
    /// in another layout loads like an unreadable one.
    /// </summary>
    private const string Kopfzeile = "misaZa-KI 1";
    /// <summary>
    /// The literal Z and the invariant culture make the expiry round-trip as UTC text, independent
    /// of regional settings.
    /// </summary>
    private const string DatumFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    /// <summary>
    /// The access files live in the directory of the settings file returned by Einstellungen.Pfad.
    /// </summary>
    public static string Standardordner()
    {
        return Path.GetDirectoryName(Einstellungen.Pfad());
    }

    /// <summary>
    /// A missing file gives an empty KiZugang with hinweis null, so a first start is not reported.
    /// A file that cannot be read, decrypted or parsed also gives an empty KiZugang, but with a
    /// hint asking for a new sign-in.
    /// </summary>
    public static KiZugang Lade(string ordner, out string hinweis)
    {
        hinweis = null;
        string datei = Path.Combine(ordner, DateiName);
        if (!File.Exists(datei))
        {
            return new KiZugang();
        }
        try
        {
            // Unprotect succeeds only for the same Windows user and with the same Zusatz bytes
            // that Speichere passed to Protect.
            byte[] klar = ProtectedData.Unprotect(File.ReadAllBytes(datei), Zusatz, DataProtectionScope.CurrentUser);
            // Lies returns null for a wrong header line, which falls through to the hint below
            // just like a decryption error.
            KiZugang zugang = Lies(Encoding.UTF8.GetString(klar));
            if (zugang != null)
            {
                return zugang;
            }
        }
        catch (CryptographicException)
        {
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (NotSupportedException)
        {
        }
        hinweis = "Die gespeicherte KI-Anmeldung ließ sich nicht lesen (anderer Windows-Benutzer oder beschädigte Datei). Bitte neu anmelden.";
        return new KiZugang();
    }

    /// <summary>
    /// Returns null on success, or a German message naming the cause for the caught exception
    /// types. Serialisiere runs first, so a value with a line break ends as ArgumentException and
    /// the message about invalid data before any file is touched.
    /// </summary>
    public static string Speichere(string ordner, KiZugang z)
    {
        string datei = Path.Combine(ordner, DateiName);
        try
        {
            byte[] klar = Encoding.UTF8.GetBytes(Serialisiere(z));
            byte[] geschuetzt = ProtectedData.Protect(klar, Zusatz, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(ordner);
            SchreibeAtomar(datei, geschuetzt);
            return null;
        }
        catch (CryptographicException)
        {
            return Nicht("Verschlüsselung nicht möglich");
        }
        catch (IOException)
        {
            return Nicht("Datei nicht beschreibbar");
        }
        catch (UnauthorizedAccessException)
        {
            return Nicht("kein Zugriff auf den Ordner");
        }
        catch (NotSupportedException)
        {
            return Nicht("Verschlüsselung nicht unterstützt");
        }
        catch (ArgumentException)
        {
            return Nicht("ungültige Angaben");
        }
    }

    /// <summary>
    /// Returns null on success. File.Delete does not fail on a missing file in an existing folder,
    /// so signing out without a stored access also returns null.
    /// </summary>
    public static string Loesche(string ordner)
    {
        try
        {
            File.Delete(Path.Combine(ordner, DateiName));
            return null;
        }
        catch (IOException)
        {
            return "Die gespeicherte KI-Anmeldung ließ sich nicht löschen.";
        }
        catch (UnauthorizedAccessException)
        {
            return "Die gespeicherte KI-Anmeldung ließ sich nicht löschen (kein Zugriff).";
        }
    }

    private static string Nicht(string grund)
    {
        return "Die KI-Anmeldung ließ sich nicht speichern (" + grund + ").";
    }

    // Erst in eine Nachbardatei schreiben, dann auf den Namen legen: wer die Datei
    // zu diesem Zeitpunkt liest, sieht die alte oder die neue Fassung, nie eine
    // halbe.
    private static void SchreibeAtomar(string pfad, byte[] daten)
    {
        // The temporary file sits next to the target, so the rename stays within the same
        // directory.
        string neu = pfad + ".neu";
        bool fertig = false;
        try
        {
            File.WriteAllBytes(neu, daten);
            // File.Replace needs an existing target and File.Move fails on one, hence the two
            // branches.
            if (File.Exists(pfad))
            {
                // The null backup name means no copy of the old content is kept.
                File.Replace(neu, pfad, null);
            }
            else
            {
                File.Move(neu, pfad);
            }
            fertig = true;
        }
        finally
        {
            // On any failure the leftover ".neu" file is removed; the exception still propagates
            // to the caller.
            if (!fertig)
            {
                Aufraeumen(neu);
            }
        }
    }

    /// <summary>
    /// Errors are swallowed so a failing delete cannot replace the exception that SchreibeAtomar is
    /// already propagating.
    /// </summary>
    private static void Aufraeumen(string datei)
    {
        try
        {
            File.Delete(datei);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Writes the header, then one name=value line per field, joined with LF and ending in LF. A CR
    /// or LF inside a value would start a line that Lies reads as another field, so such values are
    /// refused with ArgumentException.
    /// </summary>
    private static string Serialisiere(KiZugang z)
    {
        string[] werte = { z.ClientId, z.AccessToken, z.RefreshToken, z.Modell, z.ApiSchluessel };
        foreach (string wert in werte)
        {
            if (wert.IndexOf('\n') >= 0 || wert.IndexOf('\r') >= 0)
            {
                throw new ArgumentException("Zeilenumbruch im Wert");
            }
        }
        // Art is written as schluessel, anmeldung or keine. An expiry equal to DateTime.MinValue
        // is written as an empty value, which Setze fails to parse and therefore leaves
        // LaeuftAbUtc unchanged on reading.
        List<string> zeilen = new List<string>
        {
            Kopfzeile,
            "art=" + (z.Art == KiArt.Schluessel ? "schluessel" : z.Art == KiArt.Anmeldung ? "anmeldung" : "keine"),
            "client_id=" + z.ClientId,
            "access_token=" + z.AccessToken,
            "refresh_token=" + z.RefreshToken,
            "laeuft_ab=" + (z.LaeuftAbUtc == DateTime.MinValue
                ? "" : z.LaeuftAbUtc.ToString(DatumFormat, CultureInfo.InvariantCulture)),
            "modell=" + z.Modell,
            "api_schluessel=" + z.ApiSchluessel
        };
        return string.Join("\n", zeilen.ToArray()) + "\n";
    }

    /// <summary>
    /// Lines without '=', or starting with it, are skipped. This includes the empty element after
    /// the final LF. The value is everything after the first '=', so "modell=a=b" sets Modell to
    /// "a=b". Unknown names are ignored, a repeated name overwrites the earlier one, and absent
    /// names keep the defaults of a new KiZugang.
    /// </summary>
    private static KiZugang Lies(string text)
    {
        string[] zeilen = text.Split('\n');
        if (zeilen.Length == 0 || zeilen[0] != Kopfzeile)
        {
            return null;
        }
        KiZugang z = new KiZugang();
        for (int i = 1; i < zeilen.Length; i++)
        {
            int gleich = zeilen[i].IndexOf('=');
            if (gleich > 0)
            {
                Setze(z, zeilen[i].Substring(0, gleich), zeilen[i].Substring(gleich + 1));
            }
        }
        return z;
    }

    private static void Setze(KiZugang z, string name, string wert)
    {
        switch (name)
        {
            case "art":
                // Any unknown art value maps to KiArt.Keine.
                z.Art = wert == "schluessel" ? KiArt.Schluessel
                    : wert == "anmeldung" ? KiArt.Anmeldung : KiArt.Keine;
                break;
            case "client_id":
                z.ClientId = wert;
                break;
            case "access_token":
                z.AccessToken = wert;
                break;
            case "refresh_token":
                z.RefreshToken = wert;
                break;
            case "modell":
                z.Modell = wert;
                break;
            case "api_schluessel":
                z.ApiSchluessel = wert;
                break;
            case "laeuft_ab":
                DateTime ablauf;
                // AssumeUniversal with AdjustToUniversal yields a UTC value; an empty or malformed
                // value leaves LaeuftAbUtc as it was.
                if (DateTime.TryParseExact(wert, DatumFormat, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out ablauf))
                {
                    z.LaeuftAbUtc = ablauf;
                }
                break;
        }
    }

    // Eindeutige Kennung dieses Programms für die Anmeldung. Einmal zufällig
    // gewürfelt und gespeichert, danach immer dieselbe.
    public static string HostId(string ordner)
    {
        // The file is read and checked on every call. A missing file, or content that IstHostId
        // rejects, is replaced by a fresh id, so the id changes only when the file is lost or
        // altered.
        string datei = Path.Combine(ordner, HostDateiName);
        try
        {
            if (File.Exists(datei))
            {
                // Trim removes the CRLF written below.
                string vorhanden = File.ReadAllText(datei, Encoding.UTF8).Trim();
                if (IstHostId(vorhanden))
                {
                    return vorhanden;
                }
            }
            string id = "urn:uuid:" + Guid.NewGuid().ToString("D");
            Directory.CreateDirectory(ordner);
            SchreibeAtomar(datei, new UTF8Encoding(false).GetBytes(id + "\r\n"));
            return id;
        }
        catch (IOException)
        {
            // File errors become KiAusnahme, so callers inside Sicher report them as result text.
            throw new KiAusnahme(KiFehler.Einfach(
                "Die Kennung dieses Programms ließ sich nicht speichern."));
        }
        catch (UnauthorizedAccessException)
        {
            throw new KiAusnahme(KiFehler.Einfach(
                "Die Kennung dieses Programms ließ sich nicht speichern (kein Zugriff)."));
        }
    }

    /// <summary>
    /// Accepts only "urn:uuid:" followed by exactly 36 characters in hyphenated D format, with
    /// version digit 4, which is the version Guid.NewGuid produces. In the D form the hyphens sit
    /// at 8, 13, 18 and 23, so index 14 is the first digit of the third group.
    /// </summary>
    public static bool IstHostId(string text)
    {
        if (text == null || !text.StartsWith("urn:uuid:", StringComparison.Ordinal))
        {
            return false;
        }
        Guid guid;
        string rest = text.Substring("urn:uuid:".Length);
        return rest.Length == 36 && Guid.TryParseExact(rest, "D", out guid) && rest[14] == '4';
    }

    /// <summary>
    /// Optional entropy for Protect and Unprotect; both sides must pass the same bytes.
    /// </summary>
    private static readonly byte[] Zusatz = Encoding.UTF8.GetBytes("misaZa-KI");
}

/// <summary>
/// Snapshot returned by KiAuswertung.Status; Modell starts as empty text rather than null.
/// </summary>
public sealed class KiStatus
{
    public KiZustand Zustand;
    public string Hinweis;
    public string Modell = "";
}

/// <summary>
/// Ok becomes true only through Gut, and then Text may be null. ModellWaehlen passes null, and
/// Speicherhinweis returns null when nothing is pending. Schlecht copies text and flags from a
/// KiFehler.
/// </summary>
public sealed class KiErgebnis
{
    public bool Ok;
    public string Text;
    public bool NeuAnmelden;
    public bool Abgebrochen;
    public bool Unvollstaendig;
    public List<KiModell> Modelle;

    internal static KiErgebnis Gut(string text)
    {
        return new KiErgebnis { Ok = true, Text = text };
    }

    internal static KiErgebnis Schlecht(KiFehler f)
    {
        return new KiErgebnis { Text = f.Text, NeuAnmelden = f.NeuAnmelden, Abgebrochen = f.Abgebrochen };
    }

    internal static KiErgebnis Schlecht(string text)
    {
        return Schlecht(KiFehler.Einfach(text));
    }
}

/// <summary>
/// Each instance is bound to one folder, while the pending-save fields and both locks are static
/// and shared by all instances. Comparing OffenOrdner with ordner keeps a pending access from being
/// used for another folder.
/// </summary>
public sealed class KiAuswertung
{
    /// <summary>
    /// Reports longer than this are rejected in Werte before any network call; 400001 characters
    /// already fails.
    /// </summary>
    public const int MaxBerichtZeichen = 400000;
    private const int MinSchluessel = 20;
    private const int MaxSchluessel = 300;
    /// <summary>
    /// SichereNeu makes at most three write attempts, sleeping 150 ms before the second and third,
    /// so up to 300 ms of pauses.
    /// </summary>
    private const int SpeicherVersuche = 3;
    private const int SpeicherPauseMs = 150;
    /// <summary>
    /// Appended to the save error whenever Lade returns the pending session access instead of the
    /// file.
    /// </summary>
    private const string Weiter = " Die Anmeldung gilt in dieser Sitzung weiter; gespeichert wird beim nächsten Mal erneut.";
    private const string Unerwartet = "Bei der KI-Auswertung ist ein unerwarteter Fehler aufgetreten. Bitte versuchen Sie es erneut.";
    private const string SchluesselDa = "Es ist ein API-Schlüssel gespeichert. Bitte zuerst abmelden.";

    private readonly string ordner;

    public KiAuswertung() : this(KiAblage.Standardordner())
    {
    }

    public KiAuswertung(string ordner)
    {
        this.ordner = ordner;
    }

    /// <summary>
    /// Tries a non-blocking flush of a pending access first, so the status reflects a file written
    /// just now. Any exception turns into NichtAngemeldet with the generic hint instead of
    /// propagating.
    /// </summary>
    public KiStatus Status()
    {
        KiStatus status = new KiStatus();
        try
        {
            VersucheNachzuspeichern();
            string hinweis;
            KiZugang z = Lade(out hinweis);
            status.Zustand = z.Zustand();
            status.Modell = z.Modell;
            status.Hinweis = hinweis;
        }
        catch (Exception)
        {
            status.Zustand = KiZustand.NichtAngemeldet;
            status.Hinweis = Unerwartet;
        }
        return status;
    }

    /// <summary>
    /// A KiAusnahme passes its KiFehler text and flags into the result; any other exception is
    /// reduced to the generic Unerwartet text.
    /// </summary>
    private static KiErgebnis Sicher(Func<KiErgebnis> tu)
    {
        try
        {
            return tu();
        }
        catch (KiAusnahme e)
        {
            return KiErgebnis.Schlecht(e.Fehler);
        }
        catch (Exception)
        {
            return KiErgebnis.Schlecht(Unerwartet);
        }
    }

    /// <summary>
    /// The check on a stored key avoids starting a sign-in that SpeichereAnmeldung would reject. It
    /// is repeated there under KiSperre, because a key can be stored while the sign-in runs.
    /// </summary>
    public KiErgebnis Anmelden(CancellationToken abbruch)
    {
        return Sicher(delegate()
        {
            KiZugang z = Lade();
            if (z.Zustand() == KiZustand.Schluessel)
            {
                return KiErgebnis.Schlecht(SchluesselDa);
            }
            string hostId = KiAblage.HostId(ordner);
            // MerkeId is handed over as callback, together with the client id from the stored
            // access.
            KiZugang neu = KiNetz.Anmelden(z.ClientId, hostId, MerkeId, abbruch);
            return SpeichereAnmeldung(neu);
        });
    }

    /// <summary>
    /// Keeps the previously chosen model and saves the new access. If a key was stored meanwhile,
    /// or the save fails or throws, the finally block revokes the new access. After a successful
    /// save, an older subscription access with a different refresh token is revoked outside
    /// KiSperre.
    /// </summary>
    private KiErgebnis SpeichereAnmeldung(KiZugang neu)
    {
        KiZugang alt = null;
        string speicherfehler = null;
        bool schluessel = false;
        bool gesichert = false;
        try
        {
            using (KiSperre.Betrete(CancellationToken.None))
            {
                KiZugang bisher = LadeGesperrt();
                schluessel = bisher.Zustand() == KiZustand.Schluessel;
                if (!schluessel)
                {
                    neu.Modell = bisher.Modell;
                    // Only a replaced subscription access is revoked; an equal refresh token means
                    // there is nothing old to withdraw.
                    if (bisher.Zustand() == KiZustand.Abo && bisher.RefreshToken != neu.RefreshToken)
                    {
                        alt = bisher;
                    }
                    speicherfehler = Sichere(neu);
                    gesichert = speicherfehler == null;
                }
            }
        }
        finally
        {
            if (!gesichert)
            {
                KiNetz.WiderrufenBegrenzt(neu, CancellationToken.None, 1);
            }
        }
        if (schluessel)
        {
            return KiErgebnis.Schlecht(SchluesselDa);
        }
        if (speicherfehler != null)
        {
            return KiErgebnis.Schlecht(speicherfehler);
        }
        if (alt != null)
        {
            KiNetz.WiderrufenBegrenzt(alt, CancellationToken.None, 1);
        }
        return KiErgebnis.Gut("Angemeldet.");
    }

    /// <summary>
    /// Works on the Kopie of the stored access and returns early when the id is already stored. An
    /// empty access is marked as Anmeldung. A save failure is thrown as KiAusnahme, which Sicher
    /// turns into the result of Anmelden.
    /// </summary>
    private void MerkeId(string id)
    {
        using (KiSperre.Betrete(CancellationToken.None))
        {
            KiZugang z = LadeGesperrt().Kopie();
            if (z.ClientId == id)
            {
                return;
            }
            z.ClientId = id;
            if (z.Art == KiArt.Keine)
            {
                z.Art = KiArt.Anmeldung;
            }
            string speicherfehler = Sichere(z);
            if (speicherfehler != null)
            {
                throw new KiAusnahme(KiFehler.Einfach(speicherfehler));
            }
        }
    }

    /// <summary>
    /// Refused while a subscription access is stored. Otherwise the new access holds the trimmed
    /// key and the previous model, and all other fields keep the defaults of a new KiZugang.
    /// </summary>
    public KiErgebnis SchluesselSpeichern(string schluessel)
    {
        return Sicher(delegate()
        {
            string fehler = PruefeSchluessel(schluessel);
            if (fehler != null)
            {
                return KiErgebnis.Schlecht(fehler);
            }
            using (KiSperre.Betrete(CancellationToken.None))
            {
                KiZugang bisher = LadeGesperrt();
                if (bisher.Zustand() == KiZustand.Abo)
                {
                    return KiErgebnis.Schlecht("Sie sind über Ihr ChatGPT-Abo angemeldet. Bitte zuerst abmelden.");
                }
                KiZugang neu = new KiZugang();
                neu.Art = KiArt.Schluessel;
                neu.ApiSchluessel = schluessel.Trim();
                neu.Modell = bisher.Modell;
                return Speichere(neu, "API-Schlüssel gespeichert.");
            }
        });
    }

    /// <summary>
    /// Checks the trimmed key: 20 to 300 characters, each from '!' (33) to '~' (126), since
    /// everything up to space and from 127 up is refused. A 25-character key with an inner space
    /// fails the second check, a 19-character key the first. Null counts as empty and fails on
    /// length. Returns null when valid.
    /// </summary>
    internal static string PruefeSchluessel(string schluessel)
    {
        string text = schluessel == null ? "" : schluessel.Trim();
        if (text.Length < MinSchluessel || text.Length > MaxSchluessel)
        {
            return "Der API-Schlüssel hat nicht die erwartete Länge (" + MinSchluessel + " bis " + MaxSchluessel + " Zeichen).";
        }
        foreach (char zeichen in text)
        {
            if (zeichen <= ' ' || zeichen >= 127)
            {
                return "Der API-Schlüssel darf keine Leerzeichen, Steuer- oder Sonderzeichen enthalten.";
            }
        }
        return null;
    }

    /// <summary>
    /// Length and line-break checks apply to the untrimmed input; a line break would otherwise make
    /// Serialisiere throw. The trimmed name is stored.
    /// </summary>
    public KiErgebnis ModellWaehlen(string modell)
    {
        return Sicher(delegate()
        {
            if (string.IsNullOrWhiteSpace(modell) || modell.Length > 200 || modell.IndexOfAny(new[] { '\r', '\n' }) >= 0)
            {
                return KiErgebnis.Schlecht("Ungültiger Modellname.");
            }
            using (KiSperre.Betrete(CancellationToken.None))
            {
                KiZugang z = LadeGesperrt();
                if (z.Zustand() == KiZustand.NichtAngemeldet)
                {
                    return KiErgebnis.Schlecht("Bitte zuerst anmelden.");
                }
                z.Modell = modell.Trim();
                return Speichere(z, null);
            }
        });
    }

    /// <summary>
    /// Holding AuffrischSperre first keeps token refreshes in this process out while the file is
    /// deleted and the pending access is cleared. If deletion fails, nothing is revoked. Revocation
    /// runs after all locks are released.
    /// </summary>
    public KiErgebnis Abmelden(CancellationToken abbruch)
    {
        return Sicher(delegate()
        {
            KiZugang z;
            string loeschfehler;
            lock (AuffrischSperre)
            {
                using (KiSperre.Betrete(abbruch))
                {
                    z = LadeGesperrt();
                    lock (Sperre)
                    {
                        Offen = null;
                        OffenOrdner = null;
                        OffenBasis = null;
                        OffenHinweis = null;
                        loeschfehler = KiAblage.Loesche(ordner);
                    }
                }
            }
            if (loeschfehler != null)
            {
                return KiErgebnis.Schlecht(loeschfehler);
            }
            // For a key or empty access the || short-circuits, no network call is made and the
            // access counts as revoked.
            bool widerrufen = z.Zustand() != KiZustand.Abo || KiNetz.WiderrufenBegrenzt(z, abbruch, 2);
            return KiErgebnis.Gut(widerrufen ? "Abgemeldet." : "Abgemeldet. Der Widerruf bei OpenAI ließ sich nicht bestätigen; bitte trennen Sie die Verbindung zusätzlich in den ChatGPT-Einstellungen.");
        });
    }

    private KiZugang Lade()
    {
        string hinweis;
        return Lade(out hinweis);
    }

    // Liest den KI-Zugang. Eine noch nicht gespeicherte Fassung aus dieser Sitzung
    // hat Vorrang vor der Ablage.
    internal KiZugang Lade(out string hinweis)
    {
        lock (Sperre)
        {
            // While an access is pending the hint is never null: it carries the save error plus
            // Weiter.
            if (Offen != null && OffenOrdner == ordner)
            {
                hinweis = (OffenHinweis ?? "Die KI-Anmeldung ließ sich nicht speichern.") + Weiter;
                return Offen.Kopie();
            }
            return KiAblage.Lade(ordner, out hinweis);
        }
    }

    // Lesen und (falls nötig) nachspeichern unter der Systemsperre, in die der Aufrufer
    // schon getreten ist.
    private KiZugang LadeGesperrt()
    {
        lock (Sperre)
        {
            // Flushing before reading means a pending access either reaches the file or is
            // dropped. Only if the write fails again does Lade return the pending copy.
            Nachspeichern();
            string hinweis;
            return Lade(out hinweis);
        }
    }

    /// <summary>
    /// Caller holds Sperre. The pending access is written only if the file holds a cleanly read
    /// subscription access whose refresh token equals OffenBasis. For example, file R1 and pending
    /// R2 with basis R1 means R2 is written, but file R5 means R2 is dropped. A failed write keeps
    /// it pending and updates its hint.
    /// </summary>
    private void Nachspeichern()
    {
        if (Offen == null || OffenOrdner != ordner)
        {
            return;
        }
        string hinweis;
        KiZugang ablage = KiAblage.Lade(ordner, out hinweis);
        bool ablageMitAbo = hinweis == null && ablage.Zustand() == KiZustand.Abo;
        if (ablageMitAbo && ablage.RefreshToken == OffenBasis)
        {
            string speicherfehler = KiAblage.Speichere(ordner, Offen);
            if (speicherfehler != null)
            {
                OffenHinweis = speicherfehler;
                return;
            }
        }
        VergissOffen();
    }

    /// <summary>
    /// Caller holds Sperre.
    /// </summary>
    private static void VergissOffen()
    {
        Offen = null;
        OffenOrdner = null;
        OffenBasis = null;
        OffenHinweis = null;
    }

    /// <summary>
    /// Checks for pending data under Sperre alone, then only tries KiSperre via Probiere without
    /// waiting. If it is unavailable or Probiere throws KiAusnahme, the flush is left for a later
    /// call.
    /// </summary>
    private void VersucheNachzuspeichern()
    {
        lock (Sperre)
        {
            if (Offen == null || OffenOrdner != ordner)
            {
                return;
            }
        }
        KiSperre sperre;
        try
        {
            sperre = KiSperre.Probiere();
        }
        catch (KiAusnahme)
        {
            return;
        }
        if (sperre == null)
        {
            return;
        }
        using (sperre)
        {
            lock (Sperre)
            {
                Nachspeichern();
            }
        }
    }

    /// <summary>
    /// A successful write supersedes whatever was pending for this folder, so the pending copy is
    /// dropped and cannot later overwrite the newer file.
    /// </summary>
    private string Sichere(KiZugang z)
    {
        using (KiSperre.Betrete(CancellationToken.None))
        {
            lock (Sperre)
            {
                string speicherfehler = KiAblage.Speichere(ordner, z);
                if (speicherfehler == null && OffenOrdner == ordner)
                {
                    VergissOffen();
                }
                return speicherfehler;
            }
        }
    }

    /// <summary>
    /// Wraps Sichere into a result; erfolgText may be null.
    /// </summary>
    private KiErgebnis Speichere(KiZugang z, string erfolgText)
    {
        string speicherfehler = Sichere(z);
        return speicherfehler == null ? KiErgebnis.Gut(erfolgText) : KiErgebnis.Schlecht(speicherfehler);
    }

    /// <summary>
    /// Gives the refresh token that a pending access replaced on file. An existing pending basis is
    /// kept; otherwise it is z's refresh token. Suppose the file holds R1, and a refresh to R2
    /// fails to save with basis R1. A second refresh to R3 still gets basis R1, so Nachspeichern
    /// can later write R3.
    /// </summary>
    private string BasisVon(KiZugang z)
    {
        lock (Sperre)
        {
            return Offen != null && OffenOrdner == ordner ? OffenBasis : z.RefreshToken;
        }
    }

    /// <summary>
    /// Each failed attempt makes the new access the pending one, with its basis and error, so later
    /// calls use it even if every attempt fails. The pauses run while Frisch still holds
    /// AuffrischSperre and KiSperre.
    /// </summary>
    private void SichereNeu(KiZugang neu, string basis)
    {
        for (int v = 0; v < SpeicherVersuche; v++)
        {
            if (v > 0)
            {
                Thread.Sleep(SpeicherPauseMs);
            }
            lock (Sperre)
            {
                string speicherfehler = KiAblage.Speichere(ordner, neu);
                if (speicherfehler == null)
                {
                    VergissOffen();
                    break;
                }
                Offen = neu;
                OffenOrdner = ordner;
                OffenBasis = basis;
                OffenHinweis = speicherfehler;
            }
        }
    }

    // --- Aufrufe ------------------------------------------------------------------

    public KiErgebnis Modelle(CancellationToken abbruch)
    {
        return Sicher(delegate()
        {
            KiZugang z = Lade();
            bool schluessel = z.Zustand() == KiZustand.Schluessel;
            List<KiModell> modelle = MitZugang(z, abbruch, delegate (string bearer)
                { return KiNetz.Modelle(bearer, schluessel, abbruch); });
            // The result text is the save hint, null when nothing is pending and the file loaded
            // cleanly.
            KiErgebnis erg = KiErgebnis.Gut(Speicherhinweis());
            erg.Modelle = modelle;
            return erg;
        });
    }

    public KiErgebnis Werte(string bericht, string frage, Action<string> zuwachs, CancellationToken abbruch)
    {
        // Empty and oversized reports are rejected before Sicher and before any access is loaded.
        if (string.IsNullOrWhiteSpace(bericht))
        {
            return KiErgebnis.Schlecht("Es gibt keinen Bericht zum Auswerten.");
        }
        if (bericht.Length > MaxBerichtZeichen)
        {
            return KiErgebnis.Schlecht("Der Bericht ist zu lang für die KI-Auswertung (mehr als " +
                MaxBerichtZeichen + " Zeichen). Es wurde nichts gesendet.");
        }
        return Sicher(delegate()
        {
            KiZugang z = Lade();
            if (z.Zustand() == KiZustand.NichtAngemeldet)
            {
                return KiErgebnis.Schlecht("Bitte zuerst anmelden oder einen API-Schlüssel eintragen.");
            }
            if (z.Modell.Length == 0)
            {
                return KiErgebnis.Schlecht("Bitte zuerst ein Modell wählen.");
            }
            bool schluessel = z.Zustand() == KiZustand.Schluessel;
            string nutzer = Nutzernachricht(frage, bericht);
            // The model and key flag come from the access loaded above; a refresh inside MitZugang
            // changes only the bearer token.
            KiSseZustand zustand = MitZugang(z, abbruch, delegate (string bearer)
                { return KiNetz.Auswerten(bearer, schluessel, z.Modell, KiBesprechen.Einleitung, nutzer, zuwachs, abbruch); });
            KiErgebnis erg = KiErgebnis.Gut(Speicherhinweis());
            // An incomplete stream still counts as Ok; the notice is put in front of any save
            // hint.
            erg.Unvollstaendig = zustand == KiSseZustand.Unvollstaendig;
            if (erg.Unvollstaendig)
            {
                erg.Text = Verbinde("Die Antwort ist laut Dienst unvollständig (zum Beispiel wegen einer Längengrenze).", erg.Text);
            }
            return erg;
        });
    }

    // Die Nachricht an die KI: optional die Frage des Anwenders, danach der Bericht.
    internal static string Nutzernachricht(string frage, string bericht)
    {
        // Example: the question " Warum? " gives "Frage: Warum?", a blank line, "Bericht:", a
        // blank line, then the report; a blank question leaves only the Bericht part.
        string kopf = string.IsNullOrWhiteSpace(frage) ? "" :
            "Frage: " + frage.Trim() + "\r\n\r\n";
        return kopf + "Bericht:\r\n\r\n" + bericht;
    }

    private static string Verbinde(string a, string b)
    {
        // Example: with b null or empty, a is returned alone; otherwise a space joins them.
        return string.IsNullOrEmpty(b) ? a : a + " " + b;
    }

    private string Speicherhinweis()
    {
        // Runs after a network call that may have refreshed the token, giving a pending save
        // another non-blocking chance.
        VersucheNachzuspeichern();
        string hinweis;
        Lade(out hinweis);
        return hinweis;
    }

    // Führt einen Aufruf mit dem passenden Zugangstoken aus; bei 401 wird das
    // Abo-Token einmal erzwungen aufgefrischt und der Aufruf wiederholt.
    private T MitZugang<T>(KiZugang z, CancellationToken abbruch, Func<string, T> aufruf)
    {
        KiZustand zustand = z.Zustand();
        if (zustand == KiZustand.NichtAngemeldet)
        {
            throw new KiAusnahme(KiFehler.Einfach("Bitte zuerst anmelden oder einen API-Schlüssel eintragen."));
        }
        if (zustand == KiZustand.Schluessel)
        {
            // A key is used directly as bearer, with no refresh and no retry.
            return aufruf(z.ApiSchluessel);
        }
        // On the first attempt Frisch refreshes only when KiNetz.LaeuftBald says so.
        string token = Frisch(null, false, abbruch).AccessToken;
        try
        {
            return aufruf(token);
        }
        catch (KiAusnahme e)
        {
            // Only a KiAusnahme with status 401 leads to the retry; other failures pass up
            // unchanged.
            if (e.Fehler.Status != 401)
            {
                throw;
            }
        }
        // Passing the used token lets Frisch return a token another caller already refreshed; this
        // second call is not retried.
        return aufruf(Frisch(token, true, abbruch).AccessToken);
    }

    // Frischt das Abo-Token unter der Systemsperre auf. Hat ein anderer Zugriff
    // das verwendete Token inzwischen schon ersetzt, wird dessen Ergebnis genutzt.
    private KiZugang Frisch(string verwendet, bool erzwingen, CancellationToken abbruch)
    {
        lock (AuffrischSperre)
        {
            using (KiSperre.Betrete(abbruch))
            {
                KiZugang z = LadeGesperrt();
                // A sign-out or key save in the meantime leaves no subscription access, which is
                // reported as needing a new sign-in.
                if (z.Zustand() != KiZustand.Abo)
                {
                    throw new KiAusnahme(KiFehler.AnmeldungNoetig(
                        "Die Anmeldung gilt nicht mehr. Bitte melden Sie sich neu an."));
                }
                // Example: this call used token A1 and got 401, but the stored access now holds
                // A2, so A2 is returned without a refresh.
                bool ausSitzung = verwendet != null && z.AccessToken != verwendet;
                if (ausSitzung || (!erzwingen && !KiNetz.LaeuftBald(z)))
                {
                    return z;
                }
                KiZugang neu = KiNetz.Auffrischen(z);
                // The new access is saved, or held as pending, before it is returned.
                SichereNeu(neu, BasisVon(z));
                return neu;
            }
        }
    }

    /// <summary>
    /// Guards the static pending fields and the file reads and writes done under them. Monitor
    /// locks are reentrant, which LadeGesperrt relies on when it calls Lade.
    /// </summary>
    private static readonly object Sperre = new object();
    /// <summary>
    /// Serializes token refreshes within the process, and sign-out against them.
    /// </summary>
    private static readonly object AuffrischSperre = new object();
    /// <summary>
    /// Access whose save failed, valid only for OffenOrdner. OffenBasis is the refresh token it
    /// replaced on file, and OffenHinweis the last save error.
    /// </summary>
    private static KiZugang Offen = null;
    private static string OffenOrdner = null;
    private static string OffenBasis = null;
    private static string OffenHinweis = null;
}

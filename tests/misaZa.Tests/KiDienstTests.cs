using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// The AI review through KiAuswertung and KiNetz, against the in-process stand-in of the service
/// (stubs/ki/KiDienst.cs): sign-in with and without plan, streamed answer, service errors, refresh.
/// KiNetz keeps its bases in static fields, so every test class that points them somewhere joins
/// the collection "KiNetz" and runs one after the other.
/// </summary>
[Collection("KiNetz")]
public sealed class KiDienstTests : IDisposable
{
    private const string Schluessel = "sk-standin-0123456789abcdef";
    private const string Bericht =
        "# Auswertung probe.trc\r\n\r\n## Teilnehmer\r\nTraktor, Feldspritze\r\n## Vorbehalte\r\n";

    private readonly KiDienst dienst = new KiDienst();
    private readonly string ordner = Path.Combine(Path.GetTempPath(), "misaZa-KiDienstTests-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> geoeffnet = new List<string>();

    public KiDienstTests()
    {
        dienst.PauseMs = 2;
        dienst.Start(0);
        KiNetz.TestBasen(dienst.Basis, dienst.Basis, Browser);
    }

    public void Dispose()
    {
        KiNetz.TestEnde();
        dienst.Stop();
        try { Directory.Delete(ordner, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>Stands for the browser: follows the sign-in address and its redirect to misaZa's callback, in the background as a real browser would.</summary>
    private void Browser(string adresse)
    {
        lock (geoeffnet) geoeffnet.Add(adresse);
        Task.Run(delegate
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(adresse);
            r.AllowAutoRedirect = true;
            try { using (r.GetResponse()) { } } catch (WebException) { }
        });
    }

    private static CancellationToken Frist()
    {
        return new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;
    }

    private KiZugang Gespeichert()
    {
        string hinweis;
        KiZugang z = KiAblage.Lade(ordner, out hinweis);
        Assert.Null(hinweis);
        return z;
    }

    [Fact]
    public void AnmeldungMitAbo_TauschtListetModelleUndWiderruftBeimAbmelden()
    {
        dienst.PlanErlaubt = true;
        KiAuswertung ki = new KiAuswertung(ordner);

        KiErgebnis e = ki.Anmelden(Frist());

        Assert.True(e.Ok, e.Text);
        Assert.Equal("Angemeldet.", e.Text);
        Assert.Equal(KiZustand.Abo, ki.Status().Zustand);
        Assert.Single(geoeffnet);
        Assert.StartsWith(dienst.Basis + "/api/accounts/authorize?", geoeffnet[0]);
        KiZugang z = Gespeichert();
        // The stand-in registered its own id for the starting id "dynamic_agent_client".
        Assert.StartsWith("app_", z.ClientId);
        Assert.True(z.LaeuftAbUtc > DateTime.UtcNow.AddMinutes(30));

        KiErgebnis m = ki.Modelle(Frist());
        Assert.True(m.Ok, m.Text);
        // The ChatGPT sign-in gets the list with display names; the hidden entry is left out.
        Assert.Equal(new[] { "gpt-5", "gpt-5-mini" }, m.Modelle.ConvertAll(x => x.Id).ToArray());
        Assert.Equal("GPT-5 mini", m.Modelle[1].Name);

        KiErgebnis ab = ki.Abmelden(Frist());
        Assert.True(ab.Ok, ab.Text);
        Assert.Equal("Abgemeldet.", ab.Text);
        Assert.Equal(KiZustand.NichtAngemeldet, ki.Status().Zustand);
        // Revoked at the service: the refresh token no longer works.
        KiAusnahme x = Assert.Throws<KiAusnahme>(() => KiNetz.Auffrischen(z));
        Assert.True(x.Fehler.NeuAnmelden, x.Fehler.Text);
    }

    [Fact]
    public void AnmeldungOhneAbo_ZeigtDieEigeneAblehnung()
    {
        // Default of the stand-in: the account has no eligible plan.
        KiAuswertung ki = new KiAuswertung(ordner);

        KiErgebnis e = ki.Anmelden(Frist());

        Assert.False(e.Ok);
        Assert.StartsWith("Abo-Nutzung nicht freigegeben", e.Text);
        Assert.Equal(KiZustand.NichtAngemeldet, ki.Status().Zustand);
        // The registered id is kept for the next attempt, no tokens are.
        KiZugang z = Gespeichert();
        Assert.StartsWith("app_", z.ClientId);
        Assert.Equal("", z.RefreshToken);
    }

    [Fact]
    public void AnmeldungMit401_IstAbgelehntOhneNeuanmeldung()
    {
        KiFehler f = KiFehler.Aus(401, "", "", KiKontext.Anmeldung, false);
        Assert.Equal("Die Anmeldung wurde abgelehnt (Status 401). Bitte versuchen Sie es erneut.", f.Text);
        Assert.False(f.NeuAnmelden);
    }

    [Fact]
    public void GestreamteAntwort_IstAusDemGesendetenBerichtBerechnet()
    {
        KiAuswertung ki = new KiAuswertung(ordner);
        Assert.True(ki.SchluesselSpeichern(Schluessel).Ok);
        Assert.True(ki.ModellWaehlen("gpt-5-mini").Ok);
        List<string> stuecke = new List<string>();

        KiErgebnis e = ki.Werte(Bericht, "Was fällt auf?", s => { lock (stuecke) stuecke.Add(s); }, Frist());

        Assert.True(e.Ok, e.Text);
        Assert.False(e.Unvollstaendig);
        Assert.True(stuecke.Count > 10, "Stücke: " + stuecke.Count);
        string text = string.Concat(stuecke);
        Assert.Contains("(Modell gpt-5-mini)", text);
        Assert.Contains("Der Bericht hat 5 Zeilen und " + Bericht.Length + " Zeichen.", text);
        Assert.Contains("Erste Überschrift: # Auswertung probe.trc", text);
        Assert.Contains("Überschriften insgesamt: 3", text);
        Assert.Contains("Ihre Frage: Was fällt auf?", text);
        Assert.Contains("Anweisung erhalten: " + KiBesprechen.Einleitung.Length + " Zeichen.", text);
    }

    [Fact]
    public void Dienstfehler_UnbekanntesModellUndUnbekannterSchluessel()
    {
        KiAuswertung ki = new KiAuswertung(ordner);
        Assert.True(ki.SchluesselSpeichern(Schluessel).Ok);
        Assert.True(ki.ModellWaehlen("gpt-gibt-es-nicht").Ok);

        KiErgebnis e = ki.Werte(Bericht, null, null, Frist());

        Assert.False(e.Ok);
        Assert.StartsWith("Unerwartete Antwort des Dienstes (Status 400, Code model_not_found)", e.Text);

        // A key of the shape misaZa accepts, but unknown to the service.
        Assert.True(ki.Abmelden(Frist()).Ok);
        Assert.True(ki.SchluesselSpeichern("xx-unbekannt-0123456789abcdef").Ok);
        KiErgebnis m = ki.Modelle(Frist());
        Assert.False(m.Ok);
        Assert.Equal("Der API-Schlüssel wurde abgelehnt. Bitte prüfen Sie ihn.", m.Text);
    }

    [Fact]
    public void BaldAblaufenderZugang_WirdVorDemAufrufAufgefrischt()
    {
        dienst.PlanErlaubt = true;
        // 30 s is inside misaZa's 60 s lead, so the token counts as expiring at once.
        dienst.AblaufSekunden = 30;
        KiAuswertung ki = new KiAuswertung(ordner);
        Assert.True(ki.Anmelden(Frist()).Ok);
        Assert.True(ki.ModellWaehlen("gpt-5").Ok);
        KiZugang vorher = Gespeichert();
        dienst.AblaufSekunden = 3600;

        KiErgebnis e = ki.Werte(Bericht, null, null, Frist());

        Assert.True(e.Ok, e.Text);
        KiZugang nachher = Gespeichert();
        Assert.NotEqual(vorher.AccessToken, nachher.AccessToken);
        Assert.NotEqual(vorher.RefreshToken, nachher.RefreshToken);
        Assert.Equal(vorher.ClientId, nachher.ClientId);
        Assert.Equal("gpt-5", nachher.Modell);
        Assert.True(nachher.LaeuftAbUtc > DateTime.UtcNow.AddMinutes(30));
    }

    [Fact]
    public void AmDienstAbgelaufenerZugang_WirdNach401AufgefrischtUndWiederholt()
    {
        dienst.PlanErlaubt = true;
        dienst.AblaufSekunden = 1;
        KiAuswertung ki = new KiAuswertung(ordner);
        Assert.True(ki.Anmelden(Frist()).Ok);
        // misaZa believes the token is good for an hour; at the service it has run out.
        KiZugang z = Gespeichert();
        z.LaeuftAbUtc = DateTime.UtcNow.AddHours(1);
        Assert.Null(KiAblage.Speichere(ordner, z));
        Thread.Sleep(1500);
        dienst.AblaufSekunden = 3600;

        KiErgebnis m = ki.Modelle(Frist());

        Assert.True(m.Ok, m.Text);
        Assert.Equal(2, m.Modelle.Count);
        Assert.NotEqual(z.AccessToken, Gespeichert().AccessToken);
    }
}

/*
 * Tests how Zeitverlauf turns frame timestamps and decoded values into a binned time axis. The
 * NimmRahmen timestamps fix the axis: it starts at the first frame, runs for AchsenEnde seconds,
 * and is split into Fachanzahl bins of FachSekunden each, with at most MaxFaecher bins. Values
 * passed to NimmWert are collected per VerlaufArt into VerlaufSpur tracks that give the min, mean
 * and max for each bin. UebernimmMarkenMs places marks on the same axis. Most tests lay down the
 * frames before adding values or marks.
 */
using System.Collections.Generic;
using Xunit;

public class ZeitverlaufTests
{
    // Rahmen alle 100 ms von 0 bis bisMs einschließlich.
    private static Zeitverlauf MitRahmen(double bisMs)
    {
        Zeitverlauf v = new Zeitverlauf();
        // The 1e-9 tolerance keeps bisMs itself inside the loop despite rounding; for example,
        // MitRahmen(10000) makes 101 frames, from 0 to 10000 ms.
        for (double ms = 0; ms <= bisMs + 1e-9; ms += 100) v.NimmRahmen(ms);
        return v;
    }

    private static VerlaufSpur Spur(Zeitverlauf v, VerlaufArt art)
    {
        // Returns null when no track of that kind exists, which the tests use to check that a
        // track is absent.
        foreach (VerlaufSpur s in v.Spuren) if (s.Art == art) return s;
        return null;
    }

    [Fact]
    public void OhneRahmenIstLeer()
    {
        Zeitverlauf v = new Zeitverlauf();
        Assert.True(v.IstLeer);
        Assert.Empty(v.Spuren);
        double klein, gross;
        // With no frames there is no time span, so no rate range is reported.
        Assert.False(v.RateBereich(out klein, out gross));
    }

    [Fact]
    public void FaecherTeilenDieAchseGenau()
    {
        // 10 s Aufnahme: 20 Fächer zu 0,5 s.
        Zeitverlauf v = MitRahmen(10000);
        Assert.False(v.IstLeer);
        Assert.Equal(10.0, v.AchsenEnde, 9);
        Assert.Equal(20, v.Fachanzahl);
        Assert.Equal(0.5, v.FachSekunden, 9);

        // 1000 s: höchstens 200 Fächer, also 5 s je Fach.
        Zeitverlauf lang = new Zeitverlauf();
        // Two frames are enough to set the axis; its length depends only on the first and last
        // timestamps.
        lang.NimmRahmen(0);
        lang.NimmRahmen(1000000);
        Assert.Equal(1000.0, lang.AchsenEnde, 9);
        Assert.Equal(Zeitverlauf.MaxFaecher, lang.Fachanzahl);
        Assert.Equal(5.0, lang.FachSekunden, 9);
    }

    [Fact]
    public void RateZaehltRahmenJeSekunde()
    {
        // Alle 100 ms ein Rahmen, 0 bis 9,9 s, dazu 10 Rahmen extra im Fach 3 (1,5 bis 2 s).
        Zeitverlauf v = new Zeitverlauf();
        for (int i = 0; i < 100; i++) v.NimmRahmen(i * 100.0);
        // These frames arrive after the 9.9 s frame, so frames need not come in time order.
        for (int i = 0; i < 10; i++) v.NimmRahmen(1600 + i * 10.0);
        // The frame at 10000 ms stretches the axis to exactly 10 s, giving 20 bins of 0.5 s.
        v.NimmRahmen(10000);
        double r;
        Assert.True(v.Rate(0, out r));
        Assert.Equal(10.0, r, 6);    // 5 Rahmen in 0,5 s
        Assert.True(v.Rate(3, out r));
        Assert.Equal(30.0, r, 6);    // 15 Rahmen in 0,5 s
        double klein, gross;
        Assert.True(v.RateBereich(out klein, out gross));
        // The lowest rate is the ordinary 10 per second and the highest is bin 3's 30, so a single
        // busy bin widens the range.
        Assert.Equal(10.0, klein, 6);
        Assert.Equal(30.0, gross, 6);
    }

    [Fact]
    public void RateBleibtBeiLangerAufnahmeGenau()
    {
        // Eine Stunde, alle 100 ms ein Rahmen: 200 Fächer zu 18 s, überall etwa 10 je Sekunde.
        Zeitverlauf v = MitRahmen(3600000);
        // 3600 s over 200 bins gives 18 s per bin, or about 180 frames per bin, and the asserted
        // ranges allow small deviations in single bins.
        Assert.Equal(200, v.Fachanzahl);
        Assert.Equal(18.0, v.FachSekunden, 9);
        double klein, gross;
        Assert.True(v.RateBereich(out klein, out gross));
        Assert.InRange(klein, 9.7, 10.0);
        Assert.InRange(gross, 10.0, 10.3);
    }

    [Fact]
    public void EinzelnerRahmenGibtKeineRate()
    {
        Zeitverlauf v = new Zeitverlauf();
        v.NimmRahmen(500);
        double wert, klein, gross;
        Assert.False(v.IstLeer);
        // A single frame gives no time span to divide by, so no rate is reported even for bin 0,
        // yet AchsenEnde stays above zero.
        Assert.False(v.Rate(0, out wert));
        Assert.False(v.RateBereich(out klein, out gross));
        Assert.True(v.AchsenEnde > 0);
    }

    [Fact]
    public void WerteLandenImRichtigenFachMitMinMittelMax()
    {
        Zeitverlauf v = MitRahmen(10000);
        // Fach 0 (0 bis 0,5 s): 10, 20, 30; Fach 2 (1 bis 1,5 s): 5; Fach 19: letzter Rahmen.
        v.NimmWert(VerlaufArt.Geschwindigkeit, 65096u, 0x80, 0, 10);
        v.NimmWert(VerlaufArt.Geschwindigkeit, 65096u, 0x80, 200, 20);
        v.NimmWert(VerlaufArt.Geschwindigkeit, 65096u, 0x80, 400, 30);
        v.NimmWert(VerlaufArt.Geschwindigkeit, 65096u, 0x80, 1000, 5);
        v.NimmWert(VerlaufArt.Geschwindigkeit, 65096u, 0x80, 10000, 7);

        // The values form one Geschwindigkeit track that carries the PGN and source of its values
        // and reports km/h.
        VerlaufSpur s = Spur(v, VerlaufArt.Geschwindigkeit);
        Assert.NotNull(s);
        Assert.Equal("km/h", s.Einheit);
        Assert.Equal(65096u, s.Pgn);
        Assert.Equal(0x80, s.Quelle);

        Assert.True(s.Hat(0));
        // Bin 0 holds 10, 20 and 30, giving a mean of 20, a min of 10 and a max of 30.
        Assert.Equal(20.0, s.Mittel(0), 9);
        Assert.Equal(10.0, s.Min(0), 9);
        Assert.Equal(30.0, s.Max(0), 9);
        // Bin 1, from 0.5 to 1 s, received no value, so Hat is false.
        Assert.False(s.Hat(1));
        Assert.True(s.Hat(2));
        Assert.Equal(5.0, s.Mittel(2), 9);
        // Der Wert genau am Achsenende gehört ins letzte Fach.
        Assert.True(s.Hat(19));
        Assert.Equal(7.0, s.Mittel(19), 9);

        double klein, gross;
        // Bereich spans the values of all bins, from 5 to 30; the 7 in bin 19 lies inside that
        // range.
        Assert.True(s.Bereich(v.Fachanzahl, out klein, out gross));
        Assert.Equal(5.0, klein, 9);
        Assert.Equal(30.0, gross, 9);
    }

    [Fact]
    public void SpurenNachArtGeordnetUndOhneWerteKeineSpur()
    {
        Zeitverlauf v = MitRahmen(2000);
        v.NimmWert(VerlaufArt.Hubwerk, 65093u, 0x20, 100, 40);
        v.NimmWert(VerlaufArt.Geschwindigkeit, 65097u, 0x21, 100, 3);
        // Tracks appear only for kinds that received a value, ordered by kind rather than by
        // arrival: Hubwerk was added first yet comes second.
        Assert.Equal(2, v.Spuren.Count);
        Assert.Equal(VerlaufArt.Geschwindigkeit, v.Spuren[0].Art);
        Assert.Equal(VerlaufArt.Hubwerk, v.Spuren[1].Art);
        Assert.Null(Spur(v, VerlaufArt.Zapfwelle));
    }

    [Fact]
    public void WeitereQuellenWerdenGezaehltAberNichtGezeigt()
    {
        Zeitverlauf v = MitRahmen(2000);
        v.NimmWert(VerlaufArt.Zapfwelle, 65092u, 0x80, 100, 540);
        v.NimmWert(VerlaufArt.Zapfwelle, 65091u, 0x80, 200, 1000);
        // The track keeps the first pair, PGN 65092 from source 0x80, and counts the two other
        // distinct pairs, 65091 from 0x80 and 65092 from 0x81, in WeitereQuellen even though 0x81
        // sent twice.
        v.NimmWert(VerlaufArt.Zapfwelle, 65092u, 0x81, 300, 1000);
        v.NimmWert(VerlaufArt.Zapfwelle, 65092u, 0x81, 400, 1000);
        VerlaufSpur s = Spur(v, VerlaufArt.Zapfwelle);
        Assert.Equal(65092u, s.Pgn);
        Assert.Equal(0x80, s.Quelle);
        Assert.Equal(2, s.WeitereQuellen);
        double klein, gross;
        Assert.True(s.Bereich(v.Fachanzahl, out klein, out gross));
        // The max is 540, so the 1000 values from the other pairs stay out of the displayed range.
        Assert.Equal(540.0, gross, 9);
    }

    [Fact]
    public void LueckeWirdErkannt()
    {
        // Werte alle 100 ms, aber zwischen 3 und 7 s keine: vier Sekunden sind eine Lücke.
        Zeitverlauf v = MitRahmen(10000);
        for (double ms = 0; ms <= 10000; ms += 100)
            if (ms < 3000 || ms >= 7000) v.NimmWert(VerlaufArt.Geschwindigkeit, 65096u, 0x80, ms, 12);
        VerlaufSpur s = Spur(v, VerlaufArt.Geschwindigkeit);
        // With a value every 0.1 s the bridge width is 1, so the eight empty bins from 3 to 7 s
        // count as a gap.
        Assert.Equal(1, s.Brueckenweite(v.Fachanzahl));
        Assert.True(s.HatLuecken(v.Fachanzahl));
    }

    [Fact]
    public void SeltenerWertWirdUeberbrueckt()
    {
        // Ein Wert je Sekunde in Fächern zu 0,5 s: jedes zweite Fach ist leer, das ist keine Lücke.
        Zeitverlauf v = MitRahmen(10000);
        for (double ms = 0; ms <= 10000; ms += 1000) v.NimmWert(VerlaufArt.Hubwerk, 65094u, 0x80, ms, 50);
        VerlaufSpur s = Spur(v, VerlaufArt.Hubwerk);
        Assert.False(s.Hat(1));
        // Values 1 s apart leave single empty bins, and a bridge width of at least 2 covers them.
        Assert.True(s.Brueckenweite(v.Fachanzahl) >= 2);
        Assert.False(s.HatLuecken(v.Fachanzahl));
    }

    [Fact]
    public void LeereFaecherAnDenEndenSindKeineLuecke()
    {
        // Der Wert kommt erst ab 4 s und endet bei 6 s; davor und danach ist keine Unterbrechung.
        Zeitverlauf v = MitRahmen(10000);
        for (double ms = 4000; ms <= 6000; ms += 100) v.NimmWert(VerlaufArt.Geschwindigkeit, 65096u, 0x80, ms, 8);
        VerlaufSpur s = Spur(v, VerlaufArt.Geschwindigkeit);
        // Bins 0 to 7 and 13 to 19 stay empty, and HatLuecken does not count them.
        Assert.False(s.Hat(0));
        Assert.False(s.HatLuecken(v.Fachanzahl));
    }

    [Fact]
    public void MarkenInnerhalbUndAusserhalbDerAchse()
    {
        Zeitverlauf v = new Zeitverlauf();
        // Erster Rahmen bei 1000 ms: die Achse beginnt dort und reicht 10 s.
        for (double ms = 1000; ms <= 11000; ms += 100) v.NimmRahmen(ms);
        List<KeyValuePair<double, string>> marken = new List<KeyValuePair<double, string>>();
        marken.Add(new KeyValuePair<double, string>(6000, "Wende"));
        marken.Add(new KeyValuePair<double, string>(3500, "Start Feld"));
        marken.Add(new KeyValuePair<double, string>(500, "zu früh"));
        marken.Add(new KeyValuePair<double, string>(11000, "Ende"));
        marken.Add(new KeyValuePair<double, string>(20000, "zu spät"));
        v.UebernimmMarkenMs(marken);

        Assert.Equal(10.0, v.AchsenEnde, 9);
        // The marks at 500 ms, before the first frame, and at 20000 ms, after the last, are
        // dropped and counted; the mark at 11000 ms lands exactly on the axis end and is kept.
        Assert.Equal(3, v.Marken.Count);
        Assert.Equal(2, v.MarkenAusserhalb);
        // Nach Zeit geordnet, in Sekunden seit dem ersten Rahmen.
        Assert.Equal(2.5, v.Marken[0].Sekunden, 9);
        Assert.Equal("Start Feld", v.Marken[0].Text);
        Assert.Equal(5.0, v.Marken[1].Sekunden, 9);
        Assert.Equal("Wende", v.Marken[1].Text);
        Assert.Equal(10.0, v.Marken[2].Sekunden, 9);
    }

    [Fact]
    public void OhneMarkenKeineAusserhalb()
    {
        Zeitverlauf v = MitRahmen(1000);
        v.UebernimmMarkenMs(new List<KeyValuePair<double, string>>());
        Assert.Empty(v.Marken);
        // An empty list leaves both the kept marks and the outside count at zero.
        Assert.Equal(0, v.MarkenAusserhalb);
    }

    [Fact]
    public void ZaehlerNurNullHatLesbareAchse()
    {
        // A counter that never leaves zero gives an empty value range, yet the scale still starts
        // at 0 and gets a top above it, labelled "1,2" with a decimal comma.
        VerlaufSkala s = VerlaufSkala.Fuer(0, 0, true);
        Assert.Equal(0.0, s.Lo);
        Assert.Equal("1,2", s.Text(s.Hi));
    }
}

using System.Collections.Generic;
using System.Diagnostics;

/// <summary>
/// Lässt dieselbe Sache höchstens einmal je Abstand durch, etwa eine wiederholte gleiche
/// Fehlermeldung höchstens einmal in der Minute. Gleich ist, was denselben Schlüssel hat.
/// </summary>
public sealed class Drossel
{
    private readonly long abstandMs;
    private readonly Stopwatch uhr = Stopwatch.StartNew();
    // Schlüssel und der Zeitpunkt (ms auf uhr), zu dem er zuletzt durchgelassen wurde.
    private readonly Dictionary<string, long> zuletzt = new Dictionary<string, long>();
    private readonly object sperre = new object();

    public Drossel(int ms)
    {
        abstandMs = ms;
    }

    /// <summary>
    /// True when this key was never let through or the last time lies at least the interval back;
    /// only a true answer starts the interval anew.
    /// </summary>
    public bool Darf(string schluessel)
    {
        string s = schluessel ?? "";
        lock (sperre)
        {
            long jetzt = uhr.ElapsedMilliseconds;
            long vorher;
            if (zuletzt.TryGetValue(s, out vorher) && jetzt - vorher < abstandMs) return false;
            if (!zuletzt.ContainsKey(s)) Aufraeumen(jetzt);
            zuletzt[s] = jetzt;
            return true;
        }
    }

    // Abgelaufene Schlüssel werden vergessen, damit wechselnde Meldungstexte die Liste nicht
    // endlos wachsen lassen.
    private void Aufraeumen(long jetzt)
    {
        List<string> alt = null;
        foreach (KeyValuePair<string, long> p in zuletzt)
        {
            if (jetzt - p.Value < abstandMs) continue;
            if (alt == null) alt = new List<string>();
            alt.Add(p.Key);
        }
        if (alt == null) return;
        foreach (string k in alt) zuletzt.Remove(k);
    }
}

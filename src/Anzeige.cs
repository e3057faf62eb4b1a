/*
 * Formats counts, durations, byte sizes and the status line for display. It uses invariant number
 * formatting with a no-break space as the thousands separator.
 */
using System;
using System.Globalization;

// Lesbare Zahlen, Dauern und Größen für die Anzeige; Tausender werden mit einem
// geschützten Leerzeichen getrennt.
public static class Anzeige
{
    private static NumberFormatInfo BaueZahlen()
    {
        // The invariant NumberFormat is read-only, so the separator can only be set on a clone.
        NumberFormatInfo voll = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        voll.NumberGroupSeparator = "\u00A0";
        return voll;
    }

    private static readonly NumberFormatInfo Zahlen = BaueZahlen();

    /// <summary>
    /// 1234567 becomes "1 234 567", with no-break spaces between the groups.
    /// </summary>
    public static string Zahl(long wert) { return wert.ToString("N0", Zahlen); }

    public static string Dauer(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        // Hours come from truncated TotalHours, so 26 h 5 min 3 s shows "26:05:03" rather than
        // wrapping at a day; negative spans show "00:00:00".
        return ((int)t.TotalHours).ToString("00") + ":" + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00");
    }

    public static string Groesse(long b)
    {
        if (b < 1024) return b + " Byte";
        // 1536 gives "1.5 KB"; the invariant format uses a decimal point.
        if (b < 1024 * 1024) return (b / 1024.0).ToString("N1", Zahlen) + " KB";
        return (b / (1024.0 * 1024)).ToString("N1", Zahlen) + " MB";
    }

    // Textzeile des Zustands mit Grund.
    public static string Status(BedienZustand zustand, TimeSpan dauer, long rahmen,
                                long fehlermeldungen, string meldung)
    {
        bool hatMeldung = !string.IsNullOrEmpty(meldung);
        // Only the recording state ignores the message; every other state shows a non-empty
        // message instead of its default text.
        switch (zustand)
        {
            case BedienZustand.Aufnahme: return "Nimmt auf · Nur Hören · " + Dauer(dauer) + " · "
                    + Zahl(rahmen) + " Rahmen · " + Zahl(fehlermeldungen) + " Fehler";
            case BedienZustand.Bereit: return hatMeldung ? meldung : "Bereit · Adapter vom Bus getrennt";
            case BedienZustand.Verbinde: return hatMeldung ? meldung : "Verbinde …";
            case BedienZustand.Beende: return hatMeldung ? meldung : "Beende …";
            case BedienZustand.Fehler: return hatMeldung ? meldung : "Fehler";
            default: return hatMeldung ? meldung : "Kein Adapter";
        }
    }
}

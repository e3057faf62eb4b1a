/// <summary>Überleiten in fremde Browser-Dienste: misaZa kopiert den Bericht in die Zwischenablage und öffnet die Seite; misaZa sendet dabei selbst nichts ab.</summary>
public static class KiBesprechen
{
    /// <summary>Adresse der ChatGPT-Seite.</summary>
    public const string ChatGptAdresse = "https://chatgpt.com/";

    /// <summary>Adresse einer neuen Unterhaltung bei Claude.</summary>
    public const string ClaudeAdresse = "https://claude.ai/new";

    /// <summary>Anzeigetitel des Verweisfensters.</summary>
    public const string Titel = "Mit KI besprechen";

    /// <summary>Hinweistext vor dem Kopieren.</summary>
    public const string DialogText =
        "misaZa kopiert den Bericht in die Zwischenablage und öffnet die gewählte Seite im Browser. Dort fügen Sie ihn selbst ein (Strg+V). Bei diesem Weg sendet misaZa nichts ins Internet.\r\n" +
        "\r\n" +
        "Der Bericht kann Angaben zu Ihrer Maschine enthalten. Vor dem Einfügen prüfen.";

    /// <summary>Einleitung vor dem Bericht; auch die Anweisung der KI-Auswertung.</summary>
    public const string Einleitung =
        "Du bist ein KI-Assistent und liest gleich einen Bericht, den das Programm misaZa erstellt hat. misaZa wertet den Mitschnitt vom ISOBUS einer Landmaschine aus, zum Beispiel einer Feldspritze. Es hat den Bus nur mitgehört und nichts gesendet.\r\n" +
        "Bitte erkläre mir den Bericht verständlich und weise auf Auffälligkeiten hin. Kennzeichne Unsicheres ausdrücklich als unsicher. Triff keine Aussagen zu Zulassung oder Gerätekontrolle.";

    /// <summary>Text für die Zwischenablage: Einleitung und Bericht.</summary>
    public static string Text(string bericht)
    {
        // A null report gives just the introduction followed by an empty line.
        return Einleitung + "\r\n\r\n" + (bericht ?? "");
    }

    /// <summary>Meldung nach dem Kopieren.</summary>
    public static readonly string Erfolg = Meldetext.Zwei(
        "Bericht kopiert.",
        "Im Browser mit Strg+V einfügen.");
}

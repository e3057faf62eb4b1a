/// <summary>Die Texte der Rückfragen zur KI-Auswertung.</summary>
public static class KiTexte
{
    /// <summary>Rückfrage vor dem Abmelden; beim Abo wird zusätzlich der Widerruf bei OpenAI genannt.</summary>
    public static string AbmeldeText(bool abo)
    {
        // With a subscription the refresh token is revoked at OpenAI; an API key is only deleted
        // on this computer (see KiAuswertung.Abmelden).
        if (abo)
            return "Die gespeicherte Anmeldung mit Ihrem ChatGPT-Abo wird von diesem Rechner gelöscht, "
                + "und misaZa widerruft den Zugang bei OpenAI. Auch das gewählte Modell wird vergessen.\r\n"
                + "\r\n"
                + "Für eine weitere KI-Auswertung melden Sie sich danach neu an.";
        return "Der gespeicherte API-Schlüssel wird von diesem Rechner gelöscht. Auch das gewählte Modell wird vergessen.\r\n"
            + "\r\n"
            + "Der Schlüssel selbst bleibt in Ihrem OpenAI-Konto gültig. Wenn Sie ihn nicht mehr brauchen, "
            + "löschen Sie ihn dort.";
    }

    /// <summary>Hinweis vor dem Senden: was an OpenAI geht und was dabei mit dem Bericht geschieht.</summary>
    public static string DatenschutzText(int zeichen)
    {
        return "misaZa sendet den Bericht (" + Anzeige.Zahl(zeichen) + " Zeichen) zur Auswertung an OpenAI, "
            + "dazu Ihre Frage, falls Sie eine eingetragen haben, und eine feste Anleitung für die KI. "
            + "Die Anfrage läuft über Ihre Anmeldung bei OpenAI (ChatGPT-Abo oder API-Schlüssel).\r\n"
            + "\r\n"
            + "Der Bericht kann Angaben zu Ihrer Maschine enthalten. Vor dem Senden prüfen.\r\n"
            + "\r\n"
            + "misaZa bittet den Dienst, die Anfrage nicht zu speichern. "
            + "Was OpenAI mit den Daten tut, regeln die Bedingungen von OpenAI.";
    }
}

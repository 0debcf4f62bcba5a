/*
 * Decides whether a connection error means wrong credentials and holds the friendly message shown
 * in its place. Test is a self-check that throws on any misclassification or untranslated text.
 */
namespace Plati;

internal static class LoginFailure
{
    /// <summary>
    /// Also used as the Dictionar lookup key, as Test shows, so changing this text changes which
    /// translation is found.
    /// </summary>
    internal const string AuthenticationMessage = "Nume de utilizator sau parola incorecta.\nVerificati datele de conectare si incercati din nou. Parola tine cont de literele mari si mici.";

    internal static bool IsAuthentication(Exception error)
    {
        // Walks the whole InnerException chain, because the credentials message can sit inside a
        // wrapping exception such as "Update failed".
        for (Exception? current = error; current != null; current = current.InnerException)
        {
            string text = current.Message;
            // A case-insensitive substring match on any of these phrases is enough; other errors,
            // such as network failures, fall through to false.
            if (new[] { "Your user name and password are not defined", "user name or password is invalid", "invalid user name or password", "authentication error" }
                .Any(x => text.Contains(x, StringComparison.OrdinalIgnoreCase)))
                return true;
        }
        return false;
    }

    internal static void Test()
    {
        Exception wrapped = new("Statement failed, SQLCODE = -902\nYour user name and password are not defined. Ask your database administrator to set up a Firebird login.\nSQL> SQL>");
        // Checks detection both directly and one level down the chain, then checks that network,
        // permission and arithmetic errors are not treated as password failures.
        if (!IsAuthentication(wrapped) || !IsAuthentication(new Exception("Update failed", wrapped)))
            throw new Exception("Authentication message detection failed.");
        foreach (string message in new[] { "SQLCODE = -902 Unable to complete network request to host localhost", "no permission for read/select access to TABLE PARTENERI", "arithmetic exception, numeric overflow" })
            if (IsAuthentication(new Exception(message)))
                throw new Exception("Non-authentication error classified as password failure.");
        string previous = Dictionar.Language;
        try
        {
            foreach (string language in new[] { "RO", "HU", "EN" })
            {
                Dictionar.SetLanguage(language);
                string text = Dictionar.T(AuthenticationMessage);
                // In every language the text must contain no raw SQL markers, and for HU and EN it
                // must differ from the Romanian source.
                if (text.Contains("SQL>") || text.Contains("SQLCODE") || language != "RO" && text == AuthenticationMessage)
                    throw new Exception("Authentication text not localized.");
            }
        }
        finally
        {
            // Restores the language that was active before the test, even when a check throws.
            Dictionar.SetLanguage(previous);
        }
        Console.WriteLine("PASS friendly RO/HU/EN authentication errors; wrapped errors; network and permission errors remain distinct");
    }
}

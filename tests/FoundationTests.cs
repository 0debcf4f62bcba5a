// Self-checks of the program's own rules that need no database or window.
using Plati;
using Xunit;

namespace Plati.Tests;

public class FoundationTests
{
    /// <summary>
    /// Each self-check passes when it returns without throwing.
    /// </summary>
    [Fact]
    public void CurrencyRulesSelfCheckPasses() => CurrencyRules.Test();

    [Fact]
    public void RomanianMoneySelfCheckPasses() => RomanianMoney.Test();

    /// <summary>
    /// Returns the Task, so xUnit awaits the asynchronous self-check.
    /// </summary>
    [Fact]
    public Task StartupUpdateSelfCheckPasses() => StartupUpdateTests.Run();

    [Fact]
    public void UpdatePolicyKeepsTerminatorAndIndexRules()
    {
        // Accepted: a trigger inside SET TERM ^ that sets the terminator back, then an IX_PLATI_
        // index on a PLATI_ table. Rejected below: a terminator switched to ^ and never restored,
        // and a table named with the IX_PLATI_ prefix.
        SqlUpdatePolicy.Validate("SET TERM ^ ;\nCREATE TRIGGER PLATI_T FOR PLATI_ACTE BEFORE INSERT AS BEGIN END^\nSET TERM ; ^\nCREATE INDEX IX_PLATI_A ON PLATI_ACTE(SENS);");
        Assert.Throws<InvalidDataException>(() => SqlUpdatePolicy.Validate("SET TERM ^ ;\nCREATE TABLE PLATI_X(ID INTEGER)^"));
        Assert.Throws<InvalidDataException>(() => SqlUpdatePolicy.Validate("CREATE TABLE IX_PLATI_X(ID INTEGER);"));
    }

    // The table of a trigger written ON table, with a NEXT VALUE FOR in its body.
    [Fact]
    public void UpdatePolicyReadsTheTableOfATriggerWrittenOnIt()
    {
        // {0} is the table after ON; the body's FOR PLATI_S must not be read as the table, so
        // PARTENERI is rejected and PLATI_ACTE accepted.
        const string trigger = "SET TERM ^ ;\nCREATE TRIGGER PLATI_T ACTIVE BEFORE INSERT ON {0} AS BEGIN NEW.ID = NEXT VALUE FOR PLATI_S; END^\nSET TERM ; ^";
        Assert.Throws<InvalidDataException>(() => SqlUpdatePolicy.Validate(string.Format(trigger, "PARTENERI")));
        SqlUpdatePolicy.Validate(string.Format(trigger, "PLATI_ACTE"));
    }

    /// <summary>
    /// Writes the text to a uniquely named .ini in the temp directory and returns its path; the
    /// file is not deleted.
    /// </summary>
    static string Ini(string text)
    {
        var path = Path.Combine(Path.GetTempPath(), "plati-" + Guid.NewGuid().ToString("N") + ".ini");
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void ConnectionsAreReadFromTheConnectionsSection()
    {
        // Only [Connections] is read, so DB.X under [Other] and the ; comment line are skipped.
        // Database joins fields two to four as host/port:database, and ToString gives the first
        // field.
        var options = ConnectionSettings.Load(Ini("[Other]\nDB.X=a|b|c|d|e\n[Connections]\n; comment\nDB.Local=Local|localhost|3050|plati-bo|local\nDB.Srv=Server|srv|gds_db|plati|odbc\n"));
        Assert.Equal(new[] { "localhost/3050:plati-bo", "srv/gds_db:plati" }, options.Select(x => x.Database));
        Assert.Equal("Local", options[0].ToString());
    }

    [Theory]
    [InlineData("[Connections]\nDB.A=a|b|3050|d\n", "linia 2")]
    [InlineData("[Connections]\nDB.A=a|b|70000|d|e\n", "65535")]
    [InlineData("[Connections]\nDB.A=a|b|3050|d|e\ndb.a=a|b|3050|d|e\n", "duplicata")]
    [InlineData("[Other]\nDB.A=a|b|3050|d|e\n", "nu contine conexiuni")]
    public void MalformedConnectionsStopTheLoad(string text, string message) =>
        Assert.Contains(message, Assert.Throws<InvalidDataException>(() => ConnectionSettings.Load(Ini(text))).Message);

    [Fact]
    public void LoginPreferencesRoundTripAndFallBackOnABadFile()
    {
        // The file sits in a directory that does not exist yet, so Save must create it.
        var path = Path.Combine(Path.GetTempPath(), "plati-" + Guid.NewGuid().ToString("N"), "Login.json");
        new LoginPreferences("ION", "HU").Save(path);
        Assert.Equal(new LoginPreferences("ION", "HU"), LoginPreferences.Load(path));
        File.WriteAllText(path, "{broken");
        // Broken JSON loads as default preferences instead of throwing.
        Assert.Equal(new LoginPreferences(), LoginPreferences.Load(path));
        // Only Login.json is left in the directory after the save and both loads.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
    }
}

// Every console check, started the way its user starts it: Program.Main with the switch, reading
// the exit code and what it prints. The databases are the ones tools/databases.sh builds.
using System.Reflection;
using Plati;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plati.Tests;

/// <summary>
/// Every test here goes through Check, so each one shares the process-wide console writers and
/// Environment.ExitCode; the tests only stay apart because they run one at a time.
/// </summary>
public class ProgramChecks
{
    /// <summary>
    /// Passed as the database argument to each FixtureChecksPass switch; the update fixture below
    /// goes only to --check-update.
    /// </summary>
    internal const string Fixture = @"localhost:/var/lib/plati/test data\Tests\AvizFixture.fdb";
    internal const string UpdateFixture = @"localhost:/var/lib/plati/test data\Tests\UpdateFixture.fdb";
    /// <summary>
    /// Four levels up from the test binaries' folder; only the update test uses it, to find
    /// Install/update.sql.
    /// </summary>
    internal static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

    /// <summary>
    /// Finds Main by reflection and runs it in-process with stdout and stderr redirected into one
    /// writer, so a failure message shows both streams in the order they were written. Returns that
    /// combined text for substring assertions. args must hold at least the switch, because the
    /// failure message quotes args[0].
    /// </summary>
    internal static string Check(params string[] args)
    {
        // Both Public and NonPublic flags are given, so Main is found whatever its access.
        var main = typeof(PaymentRepository).Assembly.GetType("Plati.Program")!.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!;
        var (stdout, stderr) = (Console.Out, Console.Error);
        var output = new StringWriter();
        // ExitCode is reset first so a nonzero code left by an earlier check cannot fail this one.
        Console.SetOut(output); Console.SetError(output); Environment.ExitCode = 0;
        // The finally block puts the console back even when Main throws, which reaches the test
        // wrapped in a TargetInvocationException.
        try { main.Invoke(null, new object[] { args }); }
        finally { Console.SetOut(stdout); Console.SetError(stderr); }
        var text = output.ToString();
        // Any nonzero exit code fails the test, even when the expected text was printed.
        Assert.True(Environment.ExitCode == 0, $"{args[0]} failed:\n{text}");
        return text;
    }

    /// <summary>
    /// These switches get no database argument, so Program picks its own connection; each case
    /// passes when its expected fragment appears anywhere in the output.
    /// </summary>
    [Theory]
    [InlineData("--check-partners", "OK BO partners=3; fields=21; with_bank=3")]
    [InlineData("--check-opening-charset", "PASS NONE/UTF8 charset")]
    [InlineData("--check-own-accounts", "BO current=1")]
    [InlineData("--check-company-bo", "PASS BO company mapping")]
    [InlineData("--check", "OK documents=4; partners=2; negatives=1; export_total=3748.50; own_paid=297.50")]
    [InlineData("--check-statements", "PASS read-only partner statement INCASARE invoices=2")]
    [InlineData("--check-drafts", "PASS read-only pending draft query INCASARE")]
    [InlineData("--check-payments", "PASS no test payments persisted")]
    [InlineData("--check-avizes", "PASS aviz link/unlink")]
    [InlineData("--check-cashbank", "PASS CEC/BO bank movements and due-date report use due date")]
    [InlineData("--check-company", "PASS company settings rollback and stale-write protection")]
    [InlineData("--check-archive", "PASS archive/restore")]
    [InlineData("--check-outgoing", "PASS read-only outgoing documents=4; BO receipts=4")]
    [InlineData("--check-reports", "PASS detailed document/payment/due/disposition report queries")]
    [InlineData("--check-connection", "OK | PLATI_DATE_INITIALE")]
    [InlineData("--check-integrity", "Integrity findings")]
    public void DatabaseChecksPassOnPlatiBo(string check, string expected) => Assert.Contains(expected, Check(check));

    /// <summary>
    /// The same pattern, with the fixture database passed after each switch.
    /// </summary>
    [Theory]
    [InlineData("--check-cash-limits", "PASS cash legal defaults")]
    [InlineData("--check-bo-account", "PASS default account selection/deselection")]
    [InlineData("--check-opening", "PASS opening cutoff")]
    [InlineData("--check-receipts", "PASS BO receipts retained")]
    [InlineData("--check-manual", "PASS manual incoming/return/outgoing/storno")]
    [InlineData("--check-orders", "PASS RON/EUR cash and bank dispositions")]
    [InlineData("--check-advanced", "PASS advance/date/details")]
    [InlineData("--check-fx", "PASS EUR invoices")]
    public void FixtureChecksPass(string check, string expected) => Assert.Contains(expected, Check(check, Fixture));

    [Fact]
    public void CashSourceQueriesRunReadOnly() => Assert.Contains("PASS read-only cash queries", Check("--check-cash-source", "localhost:plati-bo"));

    [Fact]
    public void BankDataOfTheSamplePayment()
    {
        // The two trailing arguments go to Main unchanged; the payer and beneficiary lines are
        // matched with their tax codes.
        var text = Check("--check-bank-data", "localhost:plati-bo", "1", "1");
        Assert.Contains("Payer: Magazin Exemplu SRL | RO4567890", text);
        Assert.Contains("Beneficiary: Alfa Distributie SRL | RO1234567", text);
    }

    /// <summary>
    /// The switch gets the update fixture and the full path of the install script.
    /// </summary>
    [Fact]
    public void UpdateReplaysOnTheUpdateFixture() => Assert.Contains("PASS Firebird 2.1 startup bootstrap 001-007", Check("--check-update", UpdateFixture, Path.Combine(Root, "Install", "update.sql")));

    [Fact]
    public void CurrencyRules() => Assert.Contains("PASS native RON/EUR validation", Check("--check-currency"));

    [Fact]
    public void ConnectionsOfPlatiIni() => Assert.Contains("DB.Local=Local|localhost/3050:plati-bo|local", Check("--check-connections"));

    [Fact]
    public void EnterMovesBetweenFields() => Assert.Contains("PASS visual Enter/Tab order", Check("--check-navigation"));

    [Fact]
    public void LanguagesSwitchFormsMenusAndManuals() => Assert.Contains("PASS RO/HU/EN login and menus", Check("--check-languages"));

    [Theory]
    [InlineData("RO")]
    [InlineData("HU")]
    [InlineData("EN")]
    public void WindowsLayOutInEveryLanguage(string language) => Assert.Contains("OK login initialization and main layout", Check("--check-ui", language));

    [Fact]
    public void ManualScreenshotsAreImages()
    {
        // A fresh GUID folder ("N" format, 32 hex digits without hyphens) keeps PNGs from earlier
        // runs from satisfying the assertion.
        var folder = Path.Combine(Path.GetTempPath(), "plati-manual-" + Guid.NewGuid().ToString("N"));
        Check("--manual-capture", folder, "EN");
        var files = Directory.GetFiles(folder, "*.png");
        Assert.NotEmpty(files);
        // Image.FromFile throws on a file it cannot decode, so loading each PNG checks that it is
        // an image; disposing releases the file handle.
        foreach (var file in files) using (var image = Image.FromFile(file)) Assert.True(image.Width > 0);
    }
}

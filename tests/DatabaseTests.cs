// Checks against the databases tools/databases.sh builds, through the program's own readers.
using System.Data;
using System.Diagnostics;
using Plati;
using Xunit;

namespace Plati.Tests;

public class DatabaseTests
{
    /// <summary>
    /// Resolves four levels up from the test output directory to the repository's
    /// Install/update.sql; the test passes when Validate returns, since it throws
    /// InvalidDataException on a rule it rejects.
    /// </summary>
    [Fact]
    public void UpdateScriptPassesTheUpdatePolicy() =>
        SqlUpdatePolicy.Validate(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../Install/update.sql")));

    [Fact]
    public async Task BoReaderLoadsTheSampleDocumentsWithTheirPaidAmounts()
    {
        // Credentials come from ISC_USER and ISC_PASSWORD, falling back to SYSDBA and an empty
        // password.
        var docs = await new BoReader("localhost:plati-bo", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "").Load();
        // Assert.Equal compares the sequences in order, so Load must return the four sample
        // documents in this order; each tuple is id, name, type, number, value and paid amount.
        Assert.Equal(new[] { (2L, "Alfa Distributie SRL", "intrare", "2001", 1190m, 0m), (3L, "Alfa Distributie SRL", "intrare", "2002", 297.50m, 297.50m),
            (4L, "Brâncuși Materiale SRL", "intrare", "301", 2380m, 0m), (5L, "Brâncuși Materiale SRL", "retur", "302", -119m, 0m) },
            docs.Select(x => (x.Id, x.Name, x.Type, x.Number, x.Value, x.Paid)));
    }

    // A database holding only the BO tables gets PLATI from one pending update.sql, applied as Login applies it.
    [Fact]
    public async Task OneStartupUpdateInstallsPlatiOnABoOnlyDatabase()
    {
        const string database = "localhost:/var/lib/plati/BoOnly.fdb";
        var root = Path.Combine(AppContext.BaseDirectory, "../../../..");
        var directory = Path.Combine(Path.GetTempPath(), "plati-install-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        // Saved under StartupUpdate.FileName so that Apply finds the copy as the pending update in
        // this directory.
        File.Copy(Path.Combine(root, "Install/update.sql"), Path.Combine(directory, StartupUpdate.FileName));
        // Isql ignores isql's errors, so dropping a database that is not there does not stop the
        // test.
        Isql("DROP DATABASE;", database);
        Isql($"CREATE DATABASE '{database}' DEFAULT CHARACTER SET UTF8;");
        Isql(File.ReadAllText(Path.Combine(root, "stubs/bo.sql")), database);
        try
        {
            var repository = new PaymentRepository(database, Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "");
            Assert.True(await StartupUpdate.Apply(directory, repository.ExecuteStartupUpdate));
            Assert.DoesNotContain((await repository.ConnectionPreflight()).Rows.Cast<DataRow>(), x => (string)x["Nivel"] == "EROARE");
        }
        finally { Isql("DROP DATABASE;", database); Directory.Delete(directory, true); }
    }

    /// <summary>
    /// Feeds sql to isql on standard input and adds the database to the arguments when one is
    /// given; PLATI_ISQL can name another binary. Closing stdin ends isql's input, and reading
    /// stderr to the end before WaitForExit keeps a full pipe from blocking the process; the exit
    /// code is not checked.
    /// </summary>
    static void Isql(string sql, params string[] database)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("PLATI_ISQL") ?? "isql-fb", string.Join(" ", new[] { "-q", "-ch", "UTF8" }.Concat(database)))
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true };
        using var process = Process.Start(start)!;
        process.StandardInput.Write(sql);
        process.StandardInput.Close();
        process.StandardError.ReadToEnd();
        process.WaitForExit();
    }
}

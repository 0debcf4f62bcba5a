// Checks against the databases tools/databases.sh builds, through the program's own readers.
using Plati;
using Xunit;

namespace Plati.Tests;

public class DatabaseTests
{
    [Fact]
    public void UpdateScriptPassesTheUpdatePolicy() =>
        SqlUpdatePolicy.Validate(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../Install/update.sql")));

    [Fact]
    public async Task BoReaderLoadsTheSampleDocumentsWithTheirPaidAmounts()
    {
        var docs = await new BoReader("localhost:plati-bo", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "").Load();
        Assert.Equal(new[] { (2L, "Alfa Distributie SRL", "intrare", "2001", 1190m, 0m), (3L, "Alfa Distributie SRL", "intrare", "2002", 297.50m, 297.50m),
            (4L, "Brâncuși Materiale SRL", "intrare", "301", 2380m, 0m), (5L, "Brâncuși Materiale SRL", "retur", "302", -119m, 0m) },
            docs.Select(x => (x.Id, x.Name, x.Type, x.Number, x.Value, x.Paid)));
    }
}

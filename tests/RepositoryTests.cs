// The repository against plati-bo: the connection contract, one draft's life, and the rejections
// that the payment and cash checks rest on. Rejected saves run with rollback, so nothing stays.
using System.Data;
using System.Reflection;
using Plati;
using Xunit;

namespace Plati.Tests;

/// <summary>
/// Runs against the live plati-bo database through one shared repository. Test documents get GUID
/// numbers, so List lookups find exactly the row the test wrote, even after many runs.
/// </summary>
public class RepositoryTests
{
    /// <summary>
    /// The credentials come from ISC_USER and ISC_PASSWORD, with fallbacks used only when those
    /// variables are unset.
    /// </summary>
    static readonly PaymentRepository Repository = new("localhost:plati-bo", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "");
    // Partner 1's open invoice 2 (1190), partner 2's open invoice 4 (2380) and its return 5 (-119).
    static PaymentRequest Payment(int partner, decimal amount, params PaymentLine[] lines) =>
        new(partner, 2, "TEST", Guid.NewGuid().ToString("N"), DateTime.Today, DateTime.Today, amount, "Test", "", "", "", "", true, lines.ToList());

    [Fact]
    public async Task PreflightFindsTheWholeContract()
    {
        var rows = (await Repository.ConnectionPreflight()).Rows.Cast<DataRow>().ToList();
        // The preflight table must have exactly 22 rows and none whose first column is EROARE; the
        // static contract test runs after it.
        Assert.Equal(22, rows.Count);
        Assert.DoesNotContain(rows, x => (string)x[0] == "EROARE");
        PaymentRepository.TestConnectionContract();
    }

    [Fact]
    public async Task DraftIsSavedListedAndCancelled()
    {
        // Confirm = false saves the payment as a draft instead of a confirmed act.
        var draft = Payment(1, 5m) with { Confirm = false };
        await Repository.Save(draft);
        var row = (await Repository.List(1)).Single(x => x["NUMAR"] == draft.Number);
        // The List rows hold strings, so the state and the revision are compared together as text.
        Assert.Equal(("CIORNA", "1"), (row["STARE"], row["REVIZIE"]));
        var id = long.Parse(row["ID"]);
        // A cancel that names revision 2 while the row is at revision 1 is refused with "Payment
        // changed"; the matching revision 1 then cancels it.
        Assert.Contains("Payment changed", (await Assert.ThrowsAnyAsync<Exception>(() => Repository.Cancel(id, 2))).Message);
        await Repository.Cancel(id, 1);
        Assert.Equal("ANULAT", (await Repository.List(1)).Single(x => x["NUMAR"] == draft.Number)["STARE"]);
    }

    [Fact]
    public async Task OverpaymentNamesTheInvoiceAndItsAvailableBalance()
    {
        // Invoice 2 has 1190 open and the line allocates 1191, one too many. The error must quote
        // the available balance as formatted text, without raw "SQL>" tool output.
        var error = await Assert.ThrowsAnyAsync<Exception>(() => Repository.Save(Payment(1, 1191m, new PaymentLine(2, 1190m, 1191m)), true));
        Assert.Contains("Sold disponibil: 1,190.00 RON", error.Message);
        Assert.DoesNotContain("SQL>", error.Message);
    }

    [Fact]
    public async Task CreditTakesOnlyANegativeAllocation()
    {
        // The first save balances: 2 on invoice 4 plus -1 on return 5 gives the amount 1. The
        // second also balances (2 + 1 = 3), so it is refused only for the positive allocation on
        // the -119 return.
        await Repository.Save(Payment(2, 1m, new PaymentLine(4, 2380m, 2m), new PaymentLine(5, -119m, -1m)), true);
        var error = await Assert.ThrowsAnyAsync<Exception>(() => Repository.Save(Payment(2, 3m, new PaymentLine(4, 2380m, 2m), new PaymentLine(5, -119m, 1m)), true));
        Assert.Contains("Sold disponibil: -119.00 RON", error.Message);
    }

    // A confirmed bank act that names the BO account only by its IBAN (no account id) uses that account too, so its
    // opening balance can no longer change.
    [Fact]
    public async Task BoAccountUsedOnlyThroughItsIbanKeepsItsOpening()
    {
        var bo = (await Repository.ManagedAccounts()).Single(x => x.CurrentBo);
        var payment = Payment(1, 1m, new PaymentLine(2, 1190m, 1m)) with { FirmAccount = bo.Name };
        await Repository.Save(payment);
        var act = (await Repository.List(1)).Single(x => x["NUMAR"] == payment.Number)["ID"];
        try
        {
            // Raising the opening balance by 1 must fail now that a confirmed act uses the
            // account.
            var error = await Assert.ThrowsAnyAsync<Exception>(() => Repository.SaveManagedAccount(null, bo, bo.Name, bo.Bank, bo.Kind, bo.Opening + 1m, bo.Since, true, bo.Currency));
            Assert.Contains("Used account identity/opening cannot change", error.Message);
        }
        finally
        {
            // Cleanup runs in finally through the private Run. SET BAIL ON stops the script at the
            // first error. Allocations and audit rows are deleted before their act. The opening is
            // written with the invariant culture so the decimal separator is a dot on any machine.
            await (Task<List<Dictionary<string, string>>>)typeof(PaymentRepository).GetMethod("Run", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(Repository,
                [$"SET BAIL ON;\nDELETE FROM PLATI_ALOCARI WHERE ACT_ID={act};\nDELETE FROM PLATI_AUDIT WHERE OBIECT='PLATI_ACTE' AND OBIECT_ID={act};\nDELETE FROM PLATI_ACTE WHERE ID={act};\n" +
                 $"UPDATE PLATI_CONTURI SET SOLD_INITIAL={bo.Opening.ToString(System.Globalization.CultureInfo.InvariantCulture)} WHERE ID={bo.Id};\nCOMMIT;\nQUIT;\n"])!;
        }
    }

    [Fact]
    public async Task CashPaymentOverThePartnerLimitIsRefused()
    {
        // The amount of 5000.01 with Type set to 1 must be refused with a message naming
        // "partener/persoana".
        var error = await Assert.ThrowsAnyAsync<Exception>(() => Repository.Save(Payment(1, 5000.01m) with { Type = 1 }, true));
        Assert.Contains("partener/persoana", error.Message);
    }
}

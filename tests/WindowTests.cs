// Each window family through its own self-check, as --check-ui and --check-languages run them,
// on sample rows and the "layout-test" repository that never reaches a database.
using System.Reflection;
using Plati;
using Xunit;

namespace Plati.Tests;

/// <summary>
/// Each test builds a form on an offline repository and calls its own test hook. The using blocks
/// dispose each form before the next one is built.
/// </summary>
public class WindowTests
{
    /// <summary>
    /// Each test gets a new instance, so no state carries between forms.
    /// </summary>
    static PaymentRepository Offline() => new("layout-test", "", "");

    [Fact]
    public void OutgoingBrowserListsDocumentsAndReceipts()
    {
        // The form is built once for each value of its flag.
        using (var f = new OutgoingBrowserForm(Offline(), false)) f.Test();
        using (var f = new OutgoingBrowserForm(Offline(), true)) f.Test();
    }

    [Fact]
    public void OrderManager() { using var f = new OrderManagerForm(Offline(), "PLATA"); f.Test(); }

    [Fact]
    public void FxPaymentEditorAndItsDraftRouting()
    {
        // One EUR sample row with id -1 drives the view check. The queued-draft check is static
        // and needs no form.
        using (var f = new FxPaymentEditor(Offline(), 1, "EXEMPLU SRL", "PLATA", [new(-1, 1, "EXEMPLU SRL", "intrare", "EU", "100", "2026-10-27", "2026-10-27", "2026-11-27", 121m, 0m, "EUR")])) f.TestView();
        FxPaymentEditor.TestQueuedDraft();
    }

    // A cleared Alocare cell (DBNull, as the grid stores a deleted text) counts as 0.
    [Fact]
    public void PaymentEditorReadsAClearedAllocationAsZero()
    {
        // Two RON invoices with 50 and 60 open.
        using var f = new PaymentEditor(Offline(), 1, "TEST", [new(1, 1, "TEST", "intrare", "", "1", "2026-01-01", "", "", 50m, 0m, "RON"), new(2, 1, "TEST", "intrare", "", "2", "2026-02-01", "", "", 60m, 0m, "RON")]);
        // Reads the editor's private fields by name; renaming grid, amount or total breaks this
        // test.
        object Field(string name) => typeof(PaymentEditor).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(f)!;
        // Row 1 gets 10, and row 2 gets DBNull, as a cleared cell holds.
        foreach (DataGridViewRow row in ((DataGridView)Field("grid")).Rows) row.Cells["Alocare"].Value = Convert.ToInt64(row.Cells["ID"].Value) == 1 ? 10m : DBNull.Value;
        // The handler is called directly, as an edit in the grid would trigger it.
        typeof(PaymentEditor).GetMethod("ManualAllocationChanged", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(f, null);
        // 10 + 0 = 10: the cleared cell adds nothing and does not stop the sum. The total label
        // must also carry no "Verificati" warning.
        Assert.Equal(10m, ((NumericUpDown)Field("amount")).Value);
        Assert.DoesNotContain("Verificati", ((Label)Field("total")).Text);
    }

    [Fact]
    public void DetailedReportOfAvizesAndAdvances()
    {
        // Both report kinds open over a one-day range, today to today.
        foreach (var kind in new[] { DetailedReportKind.Avizes, DetailedReportKind.Advances }) using (var f = new DetailedReportForm(Offline(), kind, DateTime.Today, DateTime.Today)) f.TestView();
    }

    [Theory]
    [InlineData("PLATA")]
    [InlineData("INCASARE")]
    public void SupplierStatement(string direction) { using var f = new SupplierStatementForm(Offline(), direction); f.TestView(); }

    /// <summary>
    /// The archive browser needs no repository, only a loader that returns an empty list and an
    /// action that does nothing.
    /// </summary>
    [Fact]
    public void ArchiveBrowser() { using var f = new ArchiveBrowser("Arhivare", () => Task.FromResult(new List<ArchiveRow>()), (_, _) => Task.CompletedTask, true); f.TestView(); }

    [Fact]
    public void OpeningSettlement() { using var f = new OpeningSettlementForm(Offline(), true); f.TestView(); }

    [Fact]
    public void CashLimits() { using var f = new CashLimitForm(Offline(), true); f.TestView(); }

    [Fact]
    public void ColumnAdministration() { using var f = new ColumnAdministrationForm(); f.TestView(); ColumnVisibility.Test(); }

    [Fact]
    public void MenuAdministration() => MenuAdministrationTests.Run();

    [Theory]
    [InlineData("PLATA")]
    [InlineData("INCASARE")]
    public void DraftQueue(string direction) { DraftQueueForm.Test(); using var f = new DraftQueueForm(Offline(), direction, null); f.TestView(); }

    [Fact]
    public void StatementPreviewPrintsToTheDefaultPrinter() => StatementPreviewForm.Test();

    [Fact]
    public void BankForms() { BankFormTests.Run(); BankCalibration.Test(); }

    [Fact]
    public void PaymentAndLedgerPrints() { PaymentPrintLayout.Test(); LedgerPrint.Test(); }

    [Fact]
    public void EnterNavigation() => InputNavigation.Test();

    [Fact]
    public void SearchFindsAnAccentedNameWithoutItsAccents()
    {
        // Matching ignores both accents and case; a result of 0 or more is the position of the
        // match.
        Assert.True(TextSearch.IndexOf("Șerban Áruház SRL", "serban aruhaz") >= 0);
        Assert.True(TextSearch.IndexOf("Brâncuși Materiale", "BRANCUSI") >= 0);
        // A negative case, so a search that matched every text would fail.
        Assert.True(TextSearch.IndexOf("Șerban", "Ion") < 0);
        OutgoingLists.Test();
    }
}

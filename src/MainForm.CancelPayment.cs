/*
 * Cancels the grid's current payment after a Yes/No prompt, reloads owner's data, awaits LoadPayments, then
 * re-enables the button, and also declares report modes and an archive row record.
 */
namespace Plati;

internal sealed partial class MainForm : Form
{
    sealed partial class PartnerPaymentsView{
    /// <summary>
    /// The returned task is discarded, so any failure inside the try block is shown to the user by
    /// the method itself.
    /// </summary>
    internal void CancelClick(object sender, EventArgs e) => _ = CancelSelectedSafeAsync();

    private async Task CancelSelectedSafeAsync()
    {
        if (grid.CurrentRow is null) return;
        if (Dictionar.Show("Anulati actul selectat? Alocarile raman in istoric, dar nu mai reduc soldul.", "Anulare", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        // Disabling the button stops a second click from starting another cancel while this one is
        // awaited.
        cancel.Enabled = false;
        try
        {
            // ConfigureAwait(true) keeps each continuation on the UI thread, which the later
            // control updates need.
            await owner.paymentRepository.Cancel(Convert.ToInt64(grid.CurrentRow.Cells["ID"].Value), Convert.ToInt32(grid.CurrentRow.Cells["REVIZIE"].Value)).ConfigureAwait(true);
            await owner.LoadData().ConfigureAwait(true);
            await LoadPayments().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Dictionar.Show(ex.Message);
        }
        finally
        {
            // The awaits may finish after the form has closed, so the button is only touched while
            // the form is not disposed.
            if (!form.IsDisposed)
            {
                cancel.Enabled = true;
            }
        }
    }
    }

    private enum ReportMode
    {
        All,
        Unpaid,
        Paid,
        DuePeriod,
        UnpaidUntil
    }
}

internal record ArchiveRow(long Id, string Source, string Type, string Currency, int Partner, string Name, string Series, string Number, DateTime Date, decimal Value, decimal Paid, bool Archived, object Original);

/*
 * Event handlers of the nested PartnerPaymentsView class connect the payment screen's controls to
 * owner.paymentRepository. Invoice selection and tab changes call RefreshActs. The detail loader fetches
 * allocation rows for the current act and drops responses that arrive too late. Add and Edit open
 * a PaymentEditor, and Confirm confirms the draft through the repository. After an accepted edit
 * or a confirmation, the handlers call owner.LoadData and await LoadPayments. History and the two print
 * handlers read ID and REVIZIE from the current row and open modal windows. Each async handler
 * disables its button while it runs and re-enables it only if the form still exists.
 */
using System.Data;

namespace Plati;
sealed partial class MainForm
{
    private sealed partial class PartnerPaymentsView
    {
        internal void InvoiceSelectionChanged(object? sender, EventArgs e)
        {
            // Selection events raised while bindingInvoices is set are ignored, so RefreshActs runs only
            // for changes made outside invoice binding.
            if (!bindingInvoices) RefreshActs();
        }
        internal void InvoiceGridCellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            // Row headers give a ColumnIndex of -1 and are skipped. Only a nonzero decimal in the
            // Sold column turns red, and zero or non-decimal values keep the default colour.
            if (e.ColumnIndex >= 0 && invoiceGrid.Columns[e.ColumnIndex].Name == "Sold" && e.Value is decimal sold && sold != 0)
                e.CellStyle!.ForeColor = System.Drawing.Color.Red;
        }
        internal void SyncRequested(object? sender, EventArgs e) => RefreshInvoices();
        internal void TabsSelectedIndexChanged(object? sender, EventArgs e)
        {
            // Index 2 leaves the shared grid where it is and skips RefreshActs. Index 0 puts the grid in
            // invoiceActsTab with showAllActs false. Index 1 puts it in allActsTab with
            // showAllActs true.
            if (tabs.SelectedIndex == 2) return;
            showAllActs = tabs.SelectedIndex == 1;
            (showAllActs ? allActsTab : invoiceActsTab).Controls.Add(grid);
            RefreshActs();
        }
        internal async void LoadDetail(object? sender, EventArgs e)
        {
            if (testMode) { detail.DataSource = null; return; }
            // Each call increments detailRequest, and a response is applied only if no later call
            // has started. Example: selecting act 7 and then act 9 gives requests 1 and 2, so act
            // 7's details arrive with 1 != 2 and are discarded.
            int request = ++detailRequest;
            var selected = grid.CurrentRow?.Cells["ID"].Value;
            // A missing row or a non-numeric ID clears the detail grid rather than leaving the
            // previous act's allocations visible.
            if (selected == null || !long.TryParse(selected.ToString(), out var act)) { detail.DataSource = null; return; }
            try
            {
                var details = await owner.paymentRepository.Details(act);
                // The current row is checked again after the await because the selection may have
                // moved to another act while the details were loading.
                if (form.IsDisposed || request != detailRequest || grid.CurrentRow?.Cells["ID"].Value?.ToString() != act.ToString()) return;
                var table = new DataTable();
                foreach (var name in new[] { "BO_DOCUMENT_ID", "SERIE", "NUMAR", "DATA_DOC", "VALOARE_SNAPSHOT", "VALOARE" }) table.Columns.Add(name);
                // Columns missing from a row dictionary are filled with an empty string. Keys
                // outside the fixed column list are ignored.
                foreach (var row in details) table.Rows.Add(table.Columns.Cast<DataColumn>().Select(c => (object)row.GetValueOrDefault(c.ColumnName, "")).ToArray());
                detail.DataSource = table;
            }
            catch (Exception ex) { if (!form.IsDisposed) Dictionar.Show(ex.Message); }
        }

        internal async void AddClick(object? sender, EventArgs e)
        {
            // The button stays disabled through the settings lookup, the editor dialog and the
            // reload, so a second click cannot open another editor.
            add.Enabled = false;
            try
            {
                var partnerSettings = await owner.paymentRepository.GetPartnerSettings(id);
                // The blocked check applies only to payments. When receipts is true, a blocked
                // partner can still get a new act.
                if (partnerSettings.Blocked && !receipts) { Dictionar.Show("Partener blocat la plata in PLATI."); return; }
                var selectionCandidates = await LoadInvoiceSource();
                using var editor = new PaymentEditor(owner.paymentRepository, id, name, selectionCandidates, partnerSettings, null, receipts);
                await editor.LoadOwnAccounts();
                if (editor.ShowDialog(form) == DialogResult.OK)
                {
                    // Data is reloaded only on OK. Setting index 1 first runs
                    // TabsSelectedIndexChanged, which moves the grid to the all-acts tab.
                    if (tabs != null) tabs.SelectedIndex = 1;
                    await owner.LoadData();
                    await LoadPayments();
                }
            }
            catch (Exception ex) { if (!form.IsDisposed) Dictionar.Show(ex.Message, "Act nou"); }
            finally { if (!form.IsDisposed) add.Enabled = true; }
        }
        internal async void EditClick(object? sender, EventArgs e)
        {
            if (grid.CurrentRow == null) return;
            edit.Enabled = false;
            try
            {
                var act = Convert.ToInt64(grid.CurrentRow.Cells["ID"].Value);
                var revizie = Convert.ToInt32(grid.CurrentRow.Cells["REVIZIE"].Value);
                var stare = Convert.ToString(grid.CurrentRow.Cells["STARE"].Value) ?? "";
                // REVIZIE and STARE are taken from the selected row, so LoadPayment receives the
                // revision and state the user saw.
                var header = await owner.paymentRepository.LoadPayment(act, revizie, stare);
                var selectionCandidates = await LoadInvoiceSource();
                var partnerSettings = await owner.paymentRepository.GetPartnerSettings(id);
                using var editor = new PaymentEditor(owner.paymentRepository, id, name, selectionCandidates, partnerSettings, header, receipts);
                await editor.LoadOwnAccounts();
                if (editor.ShowDialog(form) == DialogResult.OK)
                {
                    if (tabs != null) tabs.SelectedIndex = 1;
                    await owner.LoadData();
                    await LoadPayments();
                }
            }
            catch (Exception ex) { Dictionar.Show(ex.Message, "Modificare act"); }
            finally { if (!form.IsDisposed) edit.Enabled = true; }
        }
        internal async void ConfirmClick(object? sender, EventArgs e)
        {
            if (grid.CurrentRow == null) return;
            // Only rows whose STARE is CIORNA are confirmed. Any answer other than Yes returns
            // before the button is disabled or the repository is called.
            if (grid.CurrentRow.Cells["STARE"].Value?.ToString() != "CIORNA") { Dictionar.Show("Selectati o ciorna."); return; }
            if (Dictionar.Show("Confirmati alocarile si moneda RON? Confirmarea va reduce soldul documentelor.", "Confirmare ciorna", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            confirm.Enabled = false;
            try { await owner.paymentRepository.ConfirmDraft(Convert.ToInt64(grid.CurrentRow.Cells["ID"].Value), Convert.ToInt32(grid.CurrentRow.Cells["REVIZIE"].Value)); await owner.LoadData(); await LoadPayments(); }
            catch (Exception ex) { Dictionar.Show(ex.Message); }
            finally { if (!form.IsDisposed) confirm.Enabled = true; }
        }

        internal async void HistoryClick(object? sender, EventArgs e)
        {
            if (grid.CurrentRow == null) return;
            try
            {
                var act = Convert.ToInt64(grid.CurrentRow.Cells["ID"].Value);
                var rows = await owner.paymentRepository.Audit(act);
                // The audit window is modal and owned by form. The using declaration disposes it
                // once ShowDialog returns.
                using var history = new Form { Text = "Istoric act de plata " + act, Width = 1100, Height = 600, Icon = Program.LoadIcon(), StartPosition = FormStartPosition.CenterParent };
                var auditGrid = Grid();
                ColumnVisibility.Register(auditGrid, "audit.payments");
                auditGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
                var table = new DataTable();
                foreach (var name in new[] { "ID", "DATA_ACT", "UTILIZATOR", "ACTIUNE", "DETALII" }) table.Columns.Add(name);
                foreach (var row in rows) table.Rows.Add(table.Columns.Cast<DataColumn>().Select(c => (object)row.GetValueOrDefault(c.ColumnName, "")).ToArray());
                auditGrid.DataSource = table;
                // Autosizing is turned off above, so the widths are fixed: DETALII 600, DATA_ACT
                // 180, and every other column 140.
                foreach (DataGridViewColumn c in auditGrid.Columns) c.Width = c.Name == "DETALII" ? 600 : c.Name == "DATA_ACT" ? 180 : 140;
                history.Controls.Add(auditGrid);
                history.ShowDialog(form);
            }
            catch (Exception ex) { Dictionar.Show(ex.Message, "Istoric"); }
        }
        internal async void BankPrintClick(object? sender, EventArgs e)
        {
            if (grid.CurrentRow == null) return;
            bankPrint.Enabled = false;
            try
            {
                // This local id shadows the class-level id that AddClick and EditClick pass to
                // GetPartnerSettings. Here it holds the act's ID.
                var id = Convert.ToInt64(grid.CurrentRow.Cells["ID"].Value);
                var revision = Convert.ToInt32(grid.CurrentRow.Cells["REVIZIE"].Value);
                // PrintClick loads the same PaymentPrint snapshot. Here it feeds BankFormEditor,
                // and there it goes to PaymentPrintLayout.Preview.
                var snapshot = await owner.paymentRepository.PaymentPrint(id, revision);
                if (form.IsDisposed) return;
                using var editor = new BankFormEditor(snapshot);
                editor.ShowDialog(form);
            }
            catch (Exception ex) { if (!form.IsDisposed) Dictionar.Show(ex.Message, "Model bancar");}
            finally { if (!form.IsDisposed) bankPrint.Enabled = true; }
        }
        internal async void PrintClick(object? sender, EventArgs e)
        {
            if (grid.CurrentRow == null) return;
            print.Enabled = false;
            try { var id = Convert.ToInt64(grid.CurrentRow.Cells["ID"].Value); var revision = Convert.ToInt32(grid.CurrentRow.Cells["REVIZIE"].Value); var snapshot = await owner.paymentRepository.PaymentPrint(id, revision); if (!form.IsDisposed) PaymentPrintLayout.Preview(form, snapshot);}
            catch (Exception ex) { if (!form.IsDisposed) Dictionar.Show(ex.Message, "Listare act"); }
            finally { if (!form.IsDisposed) print.Enabled = true; }
        }
        internal async void ReloadRequested(object? sender, EventArgs e) => await LoadPayments();
    }
}

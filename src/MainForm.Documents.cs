/*
 * Partial main-form code that rebuilds the documents grid from the filtered list, restoring the
 * previous selection and writing totals, and routes grid, filter and checkbox events to either
 * Filter or ShowDocuments. OpenReceipts asks for a customer in a modal picker before passing it to
 * OpenPaymentsCore. Two nested helper classes hold control references set before their dialogs are
 * shown. The aviz dialog loads documents and active links from paymentRepository and reloads after
 * every add or remove. The manual-invoices dialog runs each action with its toolbar disabled.
 * Static helpers format money columns, add menu items and shorten text.
 */
using System.Data;
using System.Drawing;

namespace Plati;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// The BO_ID of the current row is read before the grid is rebound, so the same document can be
    /// focused again afterwards. When "all" is unchecked, only documents whose Partner equals the
    /// Cod of the current partner row are kept. If there is no current partner row, the list is
    /// empty.
    /// </summary>
    private void ShowDocuments()
    {
        long? selected = documents.CurrentRow?.Cells["BO_ID"].Value as long?;
        IEnumerable<Document> source = Filtered();
        if (!all.Checked)
        {
            source = partners.CurrentRow?.Cells["Cod"].Value is int id
                ? source.Where(x => x.Partner == id)
                : Array.Empty<Document>();
        }
        // The list is built once, so the table, the count and every sum below use the same rows.
        List<Document> rows = source.ToList();
        DataTable table = DocumentLists.Documents(rows);
        // The table is new each time, so the saved sort order has to be applied to its view again.
        table.DefaultView.Sort = documentSort;
        // The flag is set only while DataSource and CurrentCell are assigned. The finally block
        // clears it even if that step throws.
        bindingDocuments = true;
        try
        {
            documents.DataSource = table.DefaultView;
            if (selected.HasValue)
            {
                foreach (DataGridViewRow row in documents.Rows)
                {
                    // The first row whose BO_ID matches gets focus on its Numar cell. If nothing
                    // matches, the grid's default current row stays.
                    if ((long)row.Cells["BO_ID"].Value == selected.Value)
                    {
                        documents.CurrentCell = row.Cells["Numar"];
                        break;
                    }
                }
            }
        }
        finally { bindingDocuments = false; }
        // The formats are set after binding, and each name is checked because only the columns the
        // table produces exist.
        foreach (string name in new[] { "Valoare", "Achitat", "Sold" })
            if (documents.Columns.Contains(name)) documents.Columns[name].DefaultCellStyle.Format = "N2";
        foreach (string name in new[] { "Data_doc", "Data_rec", "Scadenta" })
            if (documents.Columns.Contains(name)) documents.Columns[name].DefaultCellStyle.Format = "dd.MM.yyyy";
        // A row counts as unpaid whenever Value differs from Paid, so overpaid rows count too. For
        // example, values 100, 50 and 20 with paid 100, 20 and 0 give Neachitate 2 and Sold 50.
        // The second label depends on whether workspaceDirection is "INCASARE".
        totals.Text = $"  Documente: {rows.Count} | Neachitate: {rows.Count(x => x.Value != x.Paid)}" +
            $"     Valoare de plata (baza + TVA): {rows.Sum(x => x.Value):N2}" +
            $"\n  {(workspaceDirection == "INCASARE" ? "Achitat BO + PLATI" : "Achitat in PLATI")}: {rows.Sum(x => x.Paid):N2}" +
            $"     Sold: {rows.Sum(x => x.Value - x.Paid):N2}";
        UpdatePartnerTotals();
    }

    /// <summary>
    /// This is async void, so a failure while loading customers is shown with the title "Clienti"
    /// and the method returns. An empty customer list stops here before any dialog is built.
    /// </summary>
    private async void OpenReceipts()
    {
        List<CustomerChoice> customers;
        try { customers = await paymentRepository.Customers(); }
        catch (Exception ex) { Dictionar.Show(ex.Message, "Clienti"); return; }
        if (customers.Count == 0) { Dictionar.Show("Nu exista clienti in BO."); return; }
        using Form pick = new()
        {
            Text = "Acte de incasare - selectare client",
            ClientSize = new Size(540, 135),
            Icon = Program.LoadIcon(),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false
        };
        ComboBox selector = new() { Left = 15, Top = 20, Width = 510, DropDownStyle = ComboBoxStyle.DropDownList };
        // Setting SelectedIndex to 0 cannot fail because the list was checked to be non-empty. So
        // SelectedItem is set when OK is pressed unless the user changes it.
        selector.Items.AddRange(customers.Cast<object>().ToArray()); selector.SelectedIndex = 0;
        Button accepted = new() { Text = "Accepta", Left = 300, Top = 75, Width = 105, DialogResult = DialogResult.OK };
        Button cancelled = new() { Text = "Renunta", Left = 420, Top = 75, Width = 105, DialogResult = DialogResult.Cancel };
        pick.Controls.AddRange(new Control[] { selector, accepted, cancelled });
        // Enter and Escape map to the two buttons, and each button closes the dialog with its own
        // DialogResult.
        pick.AcceptButton = accepted; pick.CancelButton = cancelled;
        if (pick.ShowDialog(this) == DialogResult.OK && selector.SelectedItem is CustomerChoice customer)
            await OpenPaymentsCore(false, customer.Id, customer.Name);
    }

    /// <summary>
    /// Only the columns among the four names that the grid actually has get the "N2" format.
    /// Missing ones are skipped.
    /// </summary>
    internal static void Money(DataGridView grid)
    {
        foreach (string name in new[] { "Value", "Linked", "Remaining", "Amount" })
            if (grid.Columns.Contains(name)) grid.Columns[name].DefaultCellStyle.Format = "N2";
    }

    internal static void Item(ToolStripMenuItem parent, string title, Action action)
    {
        ToolStripMenuItem item = new(title);
        item.Click += (_, _) => action();
        parent.DropDownItems.Add(item);
    }

    /// <summary>
    /// Text longer than length is cut to length - 1 characters plus "~", so the result is exactly
    /// length long. For example, Cut("abcdef", 4) gives "abc~". length must be at least 1 for the
    /// range to be valid.
    /// </summary>
    internal static string Cut(string value, int length) => value.Length <= length ? value : value[..(length - 1)] + "~";

    private void PartnersBindingComplete(object? sender, DataGridViewBindingCompleteEventArgs e) => ConfigurePartnerColumns();

    private void DocumentsBindingComplete(object? sender, DataGridViewBindingCompleteEventArgs e) => ConfigureDocumentColumns();

    private void PartnersClick(object? sender, DataGridViewCellEventArgs e)
    {
        // Header clicks have RowIndex -1 and are ignored. Unchecking "all" can itself raise
        // ShowAllChanged, so ShowDocuments may run twice.
        if (e.RowIndex >= 0) { all.Checked = false; ShowDocuments(); }
    }

    private void SearchChanged(object? sender, EventArgs e) => Filter();

    private void ModeChanged(object? sender, EventArgs e) => Filter();

    private void PeriodChanged(object? sender, EventArgs e) => Filter();

    private void DocumentFilterChanged(object? sender, EventArgs e) => ShowDocuments();

    private void UnpaidOnlyChanged(object? sender, EventArgs e)
    {
        // Unpaid, DuePeriod and UnpaidUntil reports need unpaidOnly, and Paid contradicts it. When the
        // checkbox conflicts with the report, the report falls back to All and the period label is
        // reset before filtering.
        if ((!unpaidOnly.Checked && report is ReportMode.Unpaid or ReportMode.DuePeriod or ReportMode.UnpaidUntil) ||
            (unpaidOnly.Checked && report == ReportMode.Paid))
        { report = ReportMode.All; periodLabel.Text = "Data receptiei:"; }
        Filter();
    }

    private void ShowAllChanged(object? sender, EventArgs e)
    {
        // Changes made while binding is set are ignored, so programmatic updates of the checkbox
        // do not rebuild the grid.
        if (!binding) ShowDocuments();
    }

    private async void RefreshChanged(object? sender, EventArgs e) => await LoadData();

    private async void FirstDisplay(object? sender, EventArgs e)
    {
        // When layoutTest is set, the first display does not load any data.
        if (!layoutTest) await LoadData();
    }

    private void DocumentPainting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // Any non-zero Sold is shown in red, negative balances included.
        if (e.ColumnIndex >= 0 && documents.Columns[e.ColumnIndex].DataPropertyName == "Sold" &&
            e.Value is decimal value && value != 0) e.CellStyle.ForeColor = Color.Red;
    }

    /// <summary>
    /// While loading is true, ShowInvoices does nothing, so grid selection events raised during a
    /// rebind are ignored.
    /// </summary>
    private sealed class AvizLinksDialog
    {
        public bool loading;
        public DataGridView avizes = null!;
        public List<LinkDocument> avizDocuments = null!;
        public DataGridView invoices = null!;
        public List<LinkDocument> invoiceDocuments = null!;
        public NumericUpDown value = null!;
        public MainForm owner = null!;
        public Form form = null!;
        public List<AvizLink> activeLinks = null!;
        public DataGridView links = null!;
        public Button add = null!;

        internal void ShowInvoices()
        {
            if (loading) return;
            // The invoices offered for the current aviz are those of the same partner with a
            // positive Value. The amount box is reset to 0 on every change.
            int? id = avizes.CurrentRow?.Cells["Id"].Value as int?;
            LinkDocument? aviz = avizDocuments.FirstOrDefault(x => x.Id == id);
            invoices.DataSource = aviz == null ? new List<LinkDocument>() : invoiceDocuments
                .Where(x => x.Partner == aviz.Partner && x.Value > 0).ToList();
            MainForm.Money(invoices);
            value.Value = 0;
        }

        internal async Task Reload()
        {
            loading = true;
            try
            {
                // The three reads run one after another. The disposed check afterwards keeps a
                // dialog closed during the awaits from being touched.
                List<LinkDocument> avizs = await owner.paymentRepository.LinkDocuments(true);
                List<LinkDocument> invs = await owner.paymentRepository.LinkDocuments(false);
                List<AvizLink> actives = await owner.paymentRepository.AvizLinks();
                if (form.IsDisposed) return;
                avizDocuments = avizs; invoiceDocuments = invs; activeLinks = actives;
                avizes.DataSource = avizDocuments;
                links.DataSource = activeLinks;
                MainForm.Money(avizes); MainForm.Money(links);
            }
            catch (Exception ex) { Dictionar.Show(ex.Message, "Avize"); }
            finally { loading = false; if (!form.IsDisposed) ShowInvoices(); }
        }

        internal void AvizChanged(object? sender, EventArgs e) => ShowInvoices();

        internal async void AddClick(object? sender, EventArgs e)
        {
            // An aviz row and an invoice row must both be selected. Single throws if an id is no
            // longer in the loaded lists, and that error is shown by the catch below.
            if (avizes.CurrentRow?.Cells["Id"].Value is not int aviz ||
                invoices.CurrentRow?.Cells["Id"].Value is not int invoice)
            { Dictionar.Show("Selectati avizul si factura."); return; }
            // The button stays disabled while the save and reload are awaited, which blocks
            // repeated clicks. It is re-enabled only if the form still exists.
            add.Enabled = false;
            try
            {
                await owner.paymentRepository.SaveAvizLink(avizDocuments.Single(x => x.Id == aviz),
                    invoiceDocuments.Single(x => x.Id == invoice), value.Value);
                await Reload();
            }
            catch (Exception ex) { Dictionar.Show(ex.Message, "Asociere nesalvata"); }
            finally { if (!form.IsDisposed) add.Enabled = true; }
        }

        internal async void RemoveClick(object? sender, EventArgs e)
        {
            // Link ids are long, while aviz and invoice ids are int.
            if (links.CurrentRow?.Cells["Id"].Value is not long id)
            { Dictionar.Show("Selectati o legatura din fila Legaturi active."); return; }
            if (Dictionar.Show("Anulati asocierea selectata?", "Avize", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            try
            {
                await owner.paymentRepository.RemoveAvizLink(activeLinks.Single(x => x.Id == id));
                await Reload();
            }
            catch (Exception ex) { Dictionar.Show(ex.Message); }
        }

        internal async void RefreshClick(object? sender, EventArgs e) => await Reload();

        internal async void DialogShown(object? sender, EventArgs e) => await Reload();
    }

    private sealed partial class ManualInvoicesDialog
    {
        public MainForm owner = null!;
        public List<ManualInvoice> rows = null!;
        public Form form = null!;
        public DataGridView grid = null!;
        public CheckBox history = null!;
        public FlowLayoutPanel top = null!;

        internal async Task Reload()
        {
            rows = await owner.paymentRepository.ManualInvoices();
            if (form.IsDisposed) return;
            // Excluded invoices are hidden unless history is checked. The anonymous projection
            // sets the grid's column names, so the ID cell holds a long.
            grid.DataSource = rows.Where(x => history.Checked || !x.Excluded).Select(x =>
                new { ID = x.Id, Partener = x.PartnerName, Tip = x.Type, Serie = x.Series, Numar = x.Number,
                    Data = x.Date, Receptie = x.Received, Scadenta = x.Due, Moneda = x.Currency, Baza = x.Base,
                    TVA = x.Vat, Total = x.Total, Anulat = x.Excluded, Arhivat = x.Archived, Revizie = x.Revision }).ToList();
        }

        internal ManualInvoice? Selected()
        {
            if (grid.CurrentRow?.Cells["ID"].Value is not long id) return null;
            // The id is looked up in the full rows list, which includes hidden entries.
            return rows.Single(x => x.Id == id);
        }

        /// <summary>
        /// The top panel stays disabled until the action finishes. Errors are shown only if the
        /// form is still open.
        /// </summary>
        internal async Task RunGuarded(Func<Task> action)
        {
            top.Enabled = false;
            try { await action(); }
            catch (Exception ex) { if (!form.IsDisposed) Dictionar.Show(ex.Message, "Facturi manuale"); }
            finally { if (!form.IsDisposed) top.Enabled = true; }
        }

        internal async void NewClick(object? sender, EventArgs e) => await RunGuarded(() => EditInvoice(true));

        internal async void EditClick(object? sender, EventArgs e) => await RunGuarded(() => EditInvoice(false));

        internal async void CancelClick(object? sender, EventArgs e) => await RunGuarded(async () =>
        {
            // Only invoices that are neither excluded nor archived can be cancelled; anything else
            // returns silently. After excluding, both this grid and the main form data are
            // reloaded.
            if (Selected() is not { Excluded: false, Archived: false } invoice) return;
            if (Dictionar.Show("Anulati factura manuala? Istoricul ramane pastrat.", "Anulare",
                MessageBoxButtons.YesNo) == DialogResult.Yes)
            { await owner.paymentRepository.ExcludeManual(invoice); await Reload(); await owner.LoadData(); }
        });

        internal async void RefreshClick(object? sender, EventArgs e) => await RunGuarded(Reload);

        /// <summary>
        /// Toggling history fetches the rows from the repository again instead of only refiltering
        /// the loaded list.
        /// </summary>
        internal async void HistoryChanged(object? sender, EventArgs e) => await RunGuarded(Reload);
    }
}

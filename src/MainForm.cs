/*
 * Builds and runs the dialogs the main window opens, sets up the filter, sort and shortcut
 * controls for the partner and document lists, and includes a self-test of list behaviour. The
 * list controls share state: filter choices, report mode and the current sort expression feed
 * Filter and ShowDocuments, which rebuild both grids from data. Archive, aviz linking, cash or
 * bank ledger, company details and connection checks each run as modal dialogs that query
 * paymentRepository on demand. Draft payments are sent to the foreign-currency editor or the
 * standard editor, depending on their currencies and exchange rate.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Plati;

sealed partial class MainForm : Form
{
    readonly ComboBox sourceFilter = new(), documentOrder = new(), partnerOrder = new();
    readonly Label partnerTotals = new(), periodLabel = new();
    /// <summary>
    /// DataView sort expression for the documents grid. It is kept here so a chosen order survives
    /// rebinding, and BO_ID always comes last as a tiebreaker so rows with equal keys keep a stable
    /// order.
    /// </summary>
    string documentSort = "Partener ASC, Data_rec ASC, BO_ID ASC";
    /// <summary>
    /// Set while the documents grid is being rebound, so Sorted events raised by binding do not
    /// overwrite documentSort.
    /// </summary>
    bool bindingDocuments;
    readonly PictureBox startupPicture = new()
    {
        Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom
    };
    int workspaceGeneration;
    bool workspaceVisible;
    string workspaceDirection = "";
    Control[] workspaceControls = [];
    readonly Button workspaceAction = new() { Dock = DockStyle.Top, Height = 40 };
    readonly ComboBox workspaceReport = new();
    bool changingWorkspace;
    MenuPreferences menuPreferences = MenuPreferences.Default;
    List<MenuEntry> menuEntries = [];
    /// <summary>
    /// Report filters picked from a menu. SelectReport sets the mode, and the self-test below
    /// expects checking the unpaid box to switch it back to All.
    /// </summary>
    ReportMode report = ReportMode.All;
    readonly string loginUser;
    string shopName;
    readonly BoReader reader;
    readonly PaymentRepository paymentRepository;
    readonly DataGridView partners = Grid();
    readonly DataGridView documents = Grid();
    readonly TextBox search = new();
    readonly Label totals = new() { Dock = DockStyle.Bottom }, status = new() { Dock = DockStyle.Bottom };
    readonly Button reload = new() { Text = "Actualizare", Width = 110 };
    readonly CheckBox all = new() { Text = "Afiseaza toate documentele", AutoSize = true };
    readonly CheckBox unpaidOnly = new() { Text = "Documente neachitate", AutoSize = true };
    readonly DateTimePicker from = new() { Format = DateTimePickerFormat.Short, Width = 110 }, to = new() { Format = DateTimePickerFormat.Short, Width = 110 };
    /// <summary>
    /// The full document set behind both grids. Filtering and sorting always start from this list.
    /// </summary>
    List<Document> data = [];
    bool binding;
    bool layoutTest;

    /// <summary>
    /// After the archive dialog closes, the main lists are reloaded so documents whose archived
    /// flag changed appear or disappear.
    /// </summary>
    private async void OpenArchive()
    {
        // Each ArchiveRow keeps its ArchiveDocument as Original, so the toggle callback can cast
        // it back and pass the source record to SetArchived.
        using var form = new ArchiveBrowser(
            "Arhivare facturi BO de intrare / manuale si acte",
            async () => (await paymentRepository.ArchiveDocuments())
                .Select(x => new ArchiveRow(x.Id, x.Source, x.Type, x.Currency, x.Partner, x.PartnerName,
                    x.Series, x.Number, x.Date, x.Value, x.Paid, x.Archived, x)).ToList(),
            (row, value) => paymentRepository.SetArchived((ArchiveDocument)row.Original, value), false);
        form.ShowDialog(this);
        await LoadData();
    }
    private void OpenAvizes()
    {
        // The form is disposed in the finally block rather than by using, so it is released even
        // if building the controls throws.
        var form = new Form
        {
            Text = "Inchidere avize cu facturi", Width = 1200, Height = 750,
            Icon = Program.LoadIcon(), StartPosition = FormStartPosition.CenterParent
        };
        try
        {
            DataGridView avizes = Grid(), invoices = Grid(), links = Grid();
            ColumnVisibility.Register(avizes, "links.avizes");
            ColumnVisibility.Register(invoices, "links.invoices");
            ColumnVisibility.Register(links, "links.history");
            foreach (var grid in new[] { avizes, invoices, links })
                grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            var tabs = new TabControl { Dock = DockStyle.Fill };
            var linkTab = new TabPage("Avize si facturi");
            var activeTab = new TabPage("Legaturi active");
            tabs.TabPages.AddRange([linkTab, activeTab]);
            var linkSplit = new SplitContainer
            {
                Dock = DockStyle.Fill, Size = new(1100,600), Orientation = Orientation.Horizontal,
                SplitterDistance = 280
            };
            linkSplit.Panel1.Controls.Add(avizes); linkSplit.Panel2.Controls.Add(invoices);
            linkTab.Controls.Add(linkSplit); activeTab.Controls.Add(links);
            var controls = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 45 };
            var value = new NumericUpDown{DecimalPlaces=2,Maximum=9999999999999999.99m,Width=130};
            var add = new Button{Text="Asociaza",Width=110};
            var delete = new Button{Text="Anuleaza legatura",Width=145};
            var refresh = new Button{Text="Actualizare",Width=110};
            controls.Controls.AddRange(new Control[]{new Label{Text="Valoare inchisa",AutoSize=true,
                Padding=new(0,7,0,0)},value,add,delete,refresh});
            form.Controls.Add(tabs);
            form.Controls.Add(new Label{Dock=DockStyle.Bottom,Height=36,
                Text="Avizele sunt separate de lista de datorii. Asocierea nu creeaza o plata si nu modifica documentele BO."});
            form.Controls.Add(controls);
            // The handlers live in AvizLinksDialog (MainForm.Documents.cs), which reads these controls.
            var linkDialog=new AvizLinksDialog{owner=this,form=form,avizes=avizes,invoices=invoices,links=links,value=value,add=add,avizDocuments=[],invoiceDocuments=[],activeLinks=[]};
            form.Shown+=linkDialog.DialogShown;avizes.SelectionChanged+=linkDialog.AvizChanged;add.Click+=linkDialog.AddClick;delete.Click+=linkDialog.RemoveClick;refresh.Click+=linkDialog.RefreshClick;
            form.ShowDialog(this);
        }
        finally { form.Dispose(); }
    }
    private void OpenAccounts()
    {
        using var form = new AccountManagerForm(paymentRepository, null, "Firma");
        form.ShowDialog(this);
    }
    private void OpenOrders(string direction)
    {
        using var form = new OrderManagerForm(paymentRepository, direction);
        form.ShowDialog(this);
    }
    /// <summary>
    /// Opens a register for one account purpose (CASA or bank) and currency. If no active account
    /// matches, it first offers the account manager.
    /// </summary>
    private async void OpenLedger(string kind, string currency = "RON")
    {
        List<OwnAccount> accounts;
        try
        {
            accounts = (await paymentRepository.OwnAccounts()).Where(x => x.Kind == kind && x.Currency == currency).ToList();
        }
        catch (Exception ex) { Dictionar.Show(ex.Message); return; }
        // Inactive accounts still count toward the list, but at least one active account must
        // exist before the register opens.
        if (!accounts.Any(x=>x.Active))
        {
            string message = kind == "CASA" ? "Nu exista o casa activa in aceasta moneda. Parametrii BO definesc contul bancar, nu casa. Introduceti casa, moneda si soldul initial real. Deschideti conturile proprii?" : "Nu exista un cont bancar activ in aceasta moneda. Verificati SOC_CONT in BO sau adaugati un cont propriu. Deschideti conturile proprii?";
            if (Dictionar.Show(this, message, "Lipseste contul de registru", MessageBoxButtons.YesNo, MessageBoxIcon.Information)!=DialogResult.Yes) return;
            OpenAccounts();
            // The accounts are queried again after the account manager closes, so a cash or bank
            // account added there is picked up. If there is still no active account, nothing
            // opens.
            try{ accounts=(await paymentRepository.OwnAccounts()).Where(x=>x.Kind==kind && x.Currency==currency).ToList(); }
            catch(Exception ex){ Dictionar.Show(ex.Message); return; }
            if (!accounts.Any(x=>x.Active)) return;
        }
        var form=new Form{Text=kind=="CASA"?"Registru de casa - miscari PLATI":"Registru de banca - miscari PLATI",Width=1150,Height=700,
            Icon = Program.LoadIcon(), StartPosition=FormStartPosition.CenterParent};
        try
        {
            var grid=Grid();ColumnVisibility.Register(grid,"ledger."+kind+"."+currency);grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
            var controls=new FlowLayoutPanel{Dock=DockStyle.Top,Height=45};
            var accountChoice=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=260};
            // All matching accounts, active or not, are listed and the first is preselected. Its
            // change handler is attached only later, so this assignment does not trigger a load.
            accountChoice.Items.AddRange(accounts.Cast<object>().ToArray());accountChoice.SelectedIndex=0;
            var begin=new DateTimePicker{Format=DateTimePickerFormat.Short,Width=110,Value=DateTime.Today.AddDays(-30)};
            var end=new DateTimePicker{Format=DateTimePickerFormat.Short,Width=110};
            var update=new Button{Text="Actualizare",Width=110};
            var export=new Button{Text="Export CSV",Width=110};
            var print=new Button{Text="Listare",Width=90};
            var printLines=new List<string>();
            var total=new Label{Dock=DockStyle.Bottom,Height=105};
            controls.Controls.AddRange(new Control[]{accountChoice,begin,end,update,export,print});form.Controls.Add(grid);form.Controls.Add(total);form.Controls.Add(controls);
            // The handlers live in LedgerView (MainForm.Views.cs), which reads these controls.
            var ledger=new LedgerView{kind=kind,currency=currency,owner=this,form=form,grid=grid,accountChoice=accountChoice,begin=begin,end=end,update=update,total=total,printLines=printLines,csvRows=[]};
            update.Click+=ledger.UpdateClicked;accountChoice.SelectedIndexChanged+=ledger.AccountChanged;begin.ValueChanged+=ledger.PeriodChanged;end.ValueChanged+=ledger.PeriodChanged;export.Click+=ledger.ExportClicked;print.Click+=ledger.PrintClicked;form.Shown+=ledger.UpdateClicked;form.ShowDialog(this);await Task.CompletedTask;
        }
        finally{form.Dispose();}
    }
    private void OpenCompany()
    {
        try
        {
            using var form = new ReadOnlyTableForm("Firma - date BO / PARAMETRI","Date curente citite direct din BO. Modificarea datelor societatii se face in BO; Actualizare reciteste valorile.",
                async () =>
                {
                    var values = await paymentRepository.Company();
                    var table = new DataTable();
                    table.Columns.Add("Cod BO"); table.Columns.Add("Denumire"); table.Columns.Add("Valoare");
                    var names = new[] { "Denumirea societatii", "Adresa societatii", "Cod fiscal", "Registrul comertului", "Denumirea magazinului", "Adresa magazinului", "Capital social", "Cont bancar", "Banca", "Sucursala bancii" };
                    int i = 0;
                    // The map's entries are paired with the names array by position, so the map
                    // must list its keys in that order with at most ten entries. A key missing
                    // from the BO values shows as an empty string.
                    foreach (var item in PaymentRepository.BoCompanyMap) table.Rows.Add(item.Key, names[i++], values.GetValueOrDefault(item.Value, ""));
                    return table;
                });
            form.ShowDialog(this);
        }
        catch (Exception ex) { Dictionar.Show(ex.Message, "Firma BO"); }
    }
    private void OpenConnectionPreflight()
    {
        // The preflight method is passed as the table loader, so the check runs when the read-only
        // form loads or refreshes.
        using var form = new ReadOnlyTableForm("Verificare conexiune BO / PLATI",
            "Numai citire. Citirea se face direct din baza BO selectata in Plati.ini; modificarile proprii sunt numai PLATI_.",
            paymentRepository.ConnectionPreflight);
        form.ShowDialog(this);
    }
    private void OpenDetailedReport(DetailedReportKind kind)
    {
        // The report uses the main window's period as its starting range, taking dates only.
        var form = new DetailedReportForm(paymentRepository, kind, from.Value.Date, to.Value.Date);
        try { form.ShowDialog(this); } finally { form.Dispose(); }
    }

    /// <summary>
    /// Adds source, sort and reset controls to the top panel and the partner sort header to the
    /// left pane, then wires them all to rebuild the lists through Filter or ShowDocuments.
    /// </summary>
    void InstallListControls(FlowLayoutPanel top, SplitContainer split)
    {
        ColumnVisibility.Register(partners, "incoming.partners");
        ColumnVisibility.Register(documents, "incoming.documents");
        top.Height = 112; top.AutoSize = true; top.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // The flow break after reload puts the controls added here on a new row, which is why the
        // panel grows automatically.
        top.SetFlowBreak(reload, true);
        search.PlaceholderText = "Partener, cod, serie sau numar";
        sourceFilter.Items.AddRange(new object[] { "Toate sursele", "BO", "MANUAL" });
        sourceFilter.SelectedIndex = 0;
        documentOrder.Items.AddRange(new object[] { "Partener", "Numar / serie", "Data document",
            "Data receptie", "Scadenta", "Sold crescator", "Sold descrescator" });
        documentOrder.SelectedIndex = 0;
        partnerOrder.Items.AddRange(new object[] { "Denumire", "Cod partener" });
        partnerOrder.SelectedIndex = 0;
        var reset = new Button { Text = "Reset filtre", Width = 100 };
        top.Controls.AddRange(new Control[] { new Label { Text = "Sursa", AutoSize = true, Padding = new(0, 6, 0, 0) },
            sourceFilter, new Label { Text = "Sortare documente", AutoSize = true, Padding = new(0, 6, 0, 0) },
            documentOrder, reset });
        var listHeader = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 35 };
        listHeader.Controls.AddRange(new Control[] { new Label { Text = "Sortare", AutoSize = true, Padding = new(0, 6, 0, 0) }, partnerOrder });
        split.Panel1.Controls.Add(partnerTotals); split.Panel1.Controls.Add(listHeader);
        sourceFilter.SelectedIndexChanged += (_, _) => Filter();
        partnerOrder.SelectedIndexChanged += (_, _) => Filter();
        documentOrder.SelectedIndexChanged += (_, _) => {
            // Each menu index maps to a DataView sort expression. Index 0 and any unknown index
            // fall back to partner, then reception date.
            documentSort = documentOrder.SelectedIndex switch {
                1 => "Numar ASC, Serie ASC, BO_ID ASC", 2 => "Data_doc ASC, BO_ID ASC",
                3 => "Data_rec ASC, BO_ID ASC", 4 => "Scadenta ASC, BO_ID ASC", 5 => "Sold ASC, BO_ID ASC",
                6 => "Sold DESC, BO_ID ASC", _ => "Partener ASC, Data_rec ASC, BO_ID ASC" };
            ShowDocuments();
        };
        // A click on a grid header stores the DataView's new Sort, so a later rebind restores the
        // user's column order instead of the menu choice.
        documents.Sorted += (_, _) => { if (!bindingDocuments && documents.DataSource is DataView view) documentSort = view.Sort; };
        reset.Click += (_, _) => {
            // Every selection change here already calls Filter. The final Filter applies the
            // cleared search, the unpaid flag and the All report together.
            search.Clear(); sourceFilter.SelectedIndex = 0; documentOrder.SelectedIndex = 0; partnerOrder.SelectedIndex = 0; all.Checked = true; report = ReportMode.All;
            unpaidOnly.Checked = false; periodLabel.Text = "Data receptiei:"; Filter();
        };
        // KeyPreview lets the form see keys before the focused control. This handles F5 for
        // reload, Ctrl+F to focus and select the search box, and Esc to clear the search only
        // while it has focus.
        KeyPreview = true;
        KeyDown += (_, e) => {
            if (e.KeyCode == Keys.F5) { reload.PerformClick(); e.SuppressKeyPress = true; } else if (e.Control && e.KeyCode == Keys.F) { search.Focus(); search.SelectAll(); e.SuppressKeyPress = true; } else if (e.KeyCode == Keys.Escape && search.Focused) { search.Clear(); e.SuppressKeyPress = true; }
        };
    }
    void UpdatePartnerTotals()
    {
        // With no current partner row, the scope is empty and every total shows zero.
        var selected = partners.CurrentRow?.Cells["Cod"].Value as int?;
        var scope = selected.HasValue
            ? Filtered().Where(x => x.Partner == selected.Value).ToList()
            : new List<Document>();
        // Documents whose Value differs from Paid count as unpaid, so overpaid ones count too. For
        // example, Value 100 with Paid 20 adds 80 to Sold.
        partnerTotals.Text = $"Partener selectat\nDocumente: {scope.Count} | Neachitate: {scope.Count(x => x.Value != x.Paid)}\nValoare: {scope.Sum(x => x.Value):N2}\nAchitat: {scope.Sum(x => x.Paid):N2}\nSold: {scope.Sum(x => x.Value - x.Paid):N2}";
    }
    /// <summary>
    /// Self-test that drives the real controls over a one-year period with hand-built documents and
    /// throws on the first mismatch. It runs the DocumentLists checks first.
    /// </summary>
    internal void ValidateListBehavior()
    {
        DocumentLists.Test();DocumentLists.TestPayments();
        from.Value = new(2026, 1, 1); to.Value = new(2026, 12, 31); report = ReportMode.All;
        var invoice = new Document(1, 12, "Șerban Áruház SRL", "intrare", "AB", "100", "2026-01-01",
            "2026-01-02", "2026-02-01", 100, 20, "RON");
        // The three rows give partner 12 two documents (Ids 1 and -2) and partner 2 one document
        // with a negative value, so sorting, source and sign cases are all covered.
        data = [invoice, invoice with { Id = -2, Number = "200", Value = 9, Paid = 0 },
                invoice with { Id = 3, Partner = 2, Name = "ALT", Number = "3", Value = -5, Paid = -1 }];
        Filter();
        foreach(DataGridViewRow row in partners.Rows) if((int)row.Cells["Cod"].Value==12) partners.CurrentCell=row.Cells["Cod"];
        all.Checked = false; Filter();
        // After the refresh, the partner selected before it must still be selected, with both of
        // its documents shown.
        if ((int)partners.CurrentRow.Cells["Cod"].Value != 12 || documents.Rows.Count != 2) throw new Exception("Selected partner lost after refresh.");
        all.Checked = true;
        documents.Sort(documents.Columns["Valoare"], ListSortDirection.Ascending);
        // Ascending by Valoare orders -5, 9 and 100 as Ids 3, -2 and 1. VisibleDocuments must
        // follow the grid's numeric sort, not a text sort.
        if (!VisibleDocuments().Select(d => d.Id).SequenceEqual(new long[] { 3, -2, 1 }))
            throw new Exception("Export/print order differs from grid numeric sort.");
        // The test expects the Id -2 row to be the only MANUAL document and the other two to be
        // BO.
        sourceFilter.SelectedIndex = 2; if (VisibleDocuments().Single().Id != -2) throw new Exception("Manual source filter failed.");
        sourceFilter.SelectedIndex = 1; if (VisibleDocuments().Count != 2) throw new Exception("BO source filter failed.");
        // The query is lowercase and has no diacritics, yet must still match the accented partner
        // name together with the combined series and number.
        sourceFilter.SelectedIndex = 0; search.Text = "serban AB/100";
        if (VisibleDocuments().Single().Id != 1) throw new Exception("Combined search failed in main form.");
        search.Clear();
        data.Add(invoice with { Id = 999, Partner = 99, Name = "PAID TEST", Value = 100, Paid = 100 });
        Filter();
        unpaidOnly.Checked = true;
        // Adding a fully paid document gives four rows. The unpaid box must hide exactly that one.
        if (VisibleDocuments().Count != 3 || VisibleDocuments().Any(d => d.Value == d.Paid)) throw new Exception("Unpaid checkbox failed.");
        unpaidOnly.Checked = false;
        if (VisibleDocuments().Count != 4) throw new Exception("Clearing unpaid checkbox did not restore settled invoices.");
        SelectReport(ReportMode.Paid, "Documente platite");
        // Choosing the paid report must clear the unpaid box and leave only the settled document.
        if (unpaidOnly.Checked || VisibleDocuments().Count != 1) throw new Exception("Paid report conflicts with unpaid checkbox.");
        unpaidOnly.Checked = true;
        // Checking unpaid while the paid report is active must switch the report back to All and
        // show the three open documents.
        if (report != ReportMode.All || VisibleDocuments().Count != 3)
            throw new Exception("Unpaid checkbox did not leave paid-only report.");
        unpaidOnly.Checked = false;
        data.RemoveAll(d => d.Id == 999);
        Filter();
        // A start date later than the end date must empty both grids and the exportable list, not
        // keep the earlier rows.
        from.Value = new(2026, 12, 31); to.Value = new(2026, 1, 1);
        if (documents.Rows.Count != 0 || partners.Rows.Count != 0 || VisibleDocuments().Count != 0) throw new Exception("Invalid date period retained stale exportable rows.");
        to.Value = new(2026, 12, 31); from.Value = new(2026, 1, 1); Filter();
        // When this environment variable names a directory, the form is shown far off-screen,
        // rendered to a PNG there and hidden again.
        var captureDirectory = Environment.GetEnvironmentVariable("PLATI_PRINT_QA");
        if (captureDirectory is not null)
        {
            Directory.CreateDirectory(captureDirectory);
            Size=new Size(1250,760); StartPosition=FormStartPosition.Manual; Location=new Point(-30000,-30000); Show();
            Application.DoEvents(); PerformLayout();
            using var bitmap = new Bitmap(Width, Height); DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));
            bitmap.Save(Path.Combine(captureDirectory, "main-lists-qa.png")); Hide();
        }
        Console.WriteLine("PASS list search/source filters; typed amounts/dates; partner selection; matching grid/export order; invalid-period clearing");
    }

    /// <summary>
    /// A draft goes to the foreign-currency editor if its header currency is EUR, it has an
    /// explicit exchange rate, or any line is in EUR.
    /// </summary>
    internal static bool IsFxDraft(PaymentEntry entry)
        => entry.Request.Currency == "EUR" || entry.Request.ExchangeRate.HasValue || entry.Request.Lines.Any(l => l.Currency == "EUR");

    private async Task EditQueuedDraft(PaymentEntry entry, string name, IWin32Window owner)
    {
        // Only unconfirmed drafts in the CIORNA state can be edited. Anything else throws with a
        // message meant for the user.
        if (entry.State != "CIORNA" || entry.Request.Confirm) throw new Exception("Selectati o ciorna.");
        var request = entry.Request;
        if (IsFxDraft(entry))
        {
            var invoices = await paymentRepository.FxInvoices(request.Direction);
            using var editor = new FxPaymentEditor(paymentRepository, request.Partner, name, request.Direction, invoices, entry, true);
            await editor.LoadAccounts();
            editor.ShowDialog(owner);
        }
        else
        {
            bool receipts = request.Direction == "INCASARE";
            // For receipts, outgoing invoices are converted to Document. Their date serves as both
            // document and reception date, a missing due date becomes empty, paid is BO receipts
            // plus own receipts, and the currency is fixed to RON. Payments load the incoming
            // documents through reader.
            var invoices = receipts ? (await paymentRepository.Outgoing()).Select(x => new Document(x.Id, x.Partner, x.PartnerName, x.Type, x.Series, x.Number, x.Date.ToString("yyyy-MM-dd"), x.Date.ToString("yyyy-MM-dd"), x.Due?.ToString("yyyy-MM-dd") ?? "", x.Value, x.BoReceipts + x.OwnReceipts, "RON")).ToList() : await reader.Load();
            var settings = await paymentRepository.GetPartnerSettings(request.Partner);
            using var editor = new PaymentEditor(paymentRepository, request.Partner, name, invoices, settings, entry, receipts);
            // The editor's own accounts are loaded before it is shown, so its account choices are
            // populated when it opens.
            await editor.LoadOwnAccounts();
            editor.ShowDialog(owner);
        }
    }
}

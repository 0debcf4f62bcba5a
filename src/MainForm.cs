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
    readonly Button workspaceAction = new();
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
    readonly DataGridView partners = new();
    readonly DataGridView documents = new();
    readonly TextBox search = new();
    readonly Label totals = new(), status = new();
    readonly Button reload = new();
    readonly CheckBox all = new() { Text = "Afiseaza toate documentele" };
    readonly CheckBox unpaidOnly = new() { Text = "Documente neachitate" };
    readonly DateTimePicker from = new(), to = new();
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
            // aa holds avizes, ff holds invoices and ll holds existing links, all replaced
            // together by each Refresh. The loading flag stops RefreshInvoices from reading the
            // lists while a reload rebinding raises SelectionChanged.
            List<LinkDocument> aa=[],ff=[]; List<AvizLink> ll=[]; bool loading=false;
            async Task Refresh()
            {
                try
                {
                    // The finally block clears loading and then calls RefreshInvoices once, so the
                    // invoice grid is rebuilt only after all three lists hold the new data.
                    loading=true;
                    (aa,ff,ll)=await paymentRepository.AvizDocuments();
                    avizes.DataSource=aa.Select(x=>new{OK=x.Id,Partener=x.Partner,Denumire=x.Name,
                        Document=$"{x.Series}{x.Number}".Trim(),Data=x.Date,Valoare=x.Value,Sold=x.Sold}).ToList();
                    RefreshInvoices();
                    links.DataSource=ll.Select(x=>new{OK=x.Id,Aviz=x.AvizNumber,Factura=x.InvoiceNumber,
                        Valoare=x.LinkedValue,x.Status,x.CreatedAt,x.Note}).ToList();
                }
                catch(Exception e){Dictionar.Show(e.Message,"Avize");}
                finally{loading=false; RefreshInvoices();}
            }
            // Data is fetched on Shown, so the window appears first and the query runs while it is
            // visible.
            form.Shown+=async(_,_)=>await Refresh();
            void RefreshInvoices()
            {
                // Without a selected aviz there is no partner to match, and the invoice grid keeps
                // its previous contents.
                if(loading || avizes.CurrentRow is null)return;
                int avizId=(int)avizes.CurrentRow.Cells["OK"].Value;
                // Only invoices of the same partner as the selected aviz with a positive Sold are
                // offered, so fully settled invoices cannot be linked.
                invoices.DataSource=ff.Where(x=>x.Partner==aa.First(a=>a.Id==avizId).Partner && x.Sold>0)
                    .Select(x=>new{OK=x.Id,Partener=x.Partner,Denumire=x.Name,
                        Document=$"{x.Series}{x.Number}".Trim(),Data=x.Date,Valoare=x.Value,x.Sold}).ToList();
                // The closed value defaults to the aviz's remaining Sold. For example, an aviz of
                // 500 already linked for 200 proposes 300.
                value.Value=aa.First(x=>x.Id==avizId).Sold;
            }
            avizes.SelectionChanged+=(_,_)=>RefreshInvoices();
            // If either grid has no current row, the cast throws and the message is shown through
            // the catch. A successful link triggers a full Refresh so all three grids reflect it.
            add.Click+=async(_,_)=>{try{int avizId=(int)avizes.CurrentRow.Cells["OK"].Value,
                invoiceId=(int)invoices.CurrentRow.Cells["OK"].Value;
                await paymentRepository.LinkAviz(avizId,invoiceId,value.Value);await Refresh();}
                catch(Exception e){Dictionar.Show(e.Message,"Avize");}};
            delete.Click+=async(_,_)=>{try{int id=(int)links.CurrentRow.Cells["OK"].Value;
                await paymentRepository.DeleteAvizLink(id);await Refresh();}
                catch(Exception e){Dictionar.Show(e.Message,"Avize");}};
            refresh.Click+=async(_,_)=>await Refresh();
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
            accounts = (await paymentRepository.OwnAccounts()).Where(x => x.Purpose == kind && x.Currency == currency).ToList();
        }
        catch (Exception ex) { Dictionar.Show(ex.Message); return; }
        // Inactive accounts still count toward the list, but at least one active account must
        // exist before the register opens.
        if (!accounts.Any(x=>x.Active))
        {
            string caption = kind == "CASA" ? "Nu exista o casa activa in aceasta moneda. Parametrii BO definesc contul bancar, nu casa. Introduceti casa, moneda si soldul initial real. Deschideti conturile proprii?" : "Nu exista un cont bancar activ in aceasta moneda. Verificati SOC_CONT in BO sau adaugati un cont propriu. Deschideti conturile proprii?";
            if (Dictionar.Show(this, caption, "Lipseste contul de registru", MessageBoxButtons.YesNo, MessageBoxIcon.Information)!=DialogResult.Yes) return;
            OpenAccounts();
            // The accounts are queried again after the account manager closes, so a cash or bank
            // account added there is picked up. If there is still no active account, nothing
            // opens.
            try{ accounts=(await paymentRepository.OwnAccounts()).Where(x=>x.Purpose==kind && x.Currency==currency).ToList(); }
            catch(Exception ex){ Dictionar.Show(ex.Message); return; }
            if (!accounts.Any(x=>x.Active)) return;
        }
        var form=new Form{Text=kind=="CASA"?"Registru de casa - miscari PLATI":"Registru de banca - miscari PLATI",Width=1150,Height=700,
            Icon = Program.LoadIcon(), StartPosition=FormStartPosition.CenterParent};
        try
        {
            var grid=Grid();ColumnVisibility.Register(grid,"ledger."+kind+"."+currency);grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
            var controls=new FlowLayoutPanel{Dock=DockStyle.Top,Height=45};
            var choose=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=260};
            // All matching accounts, active or not, are listed and the first is preselected. Its
            // change handler is attached only later, so this assignment does not trigger a load.
            choose.Items.AddRange(accounts.Cast<object>().ToArray());choose.SelectedIndex=0;
            var begin=new DateTimePicker{Format=DateTimePickerFormat.Short,Width=110,Value=DateTime.Today.AddDays(-30)};
            var end=new DateTimePicker{Format=DateTimePickerFormat.Short,Width=110};
            var update=new Button{Text="Actualizare",Width=110};
            var export=new Button{Text="Export CSV",Width=110};
            var print=new Button{Text="Listare",Width=90};
            var printLines=new List<string>();
            var total=new Label{Dock=DockStyle.Bottom,Height=105};
            controls.Controls.AddRange(new Control[]{choose,begin,end,update,export,print});form.Controls.Add(grid);form.Controls.Add(total);form.Controls.Add(controls);
            // csv holds the rows of the last export. renderedAccount, renderedStart and
            // renderedEnd record the account and period of the last successful Load, so Print can
            // tell whether the grid still matches the chosen filters.
            var csv=new List<string[]>();long renderedAccount=0;DateTime renderedStart=DateTime.MinValue,renderedEnd=DateTime.MinValue;
            print.Click+=async(_,_)=>{try{var account=(OwnAccount)choose.SelectedItem;var s=begin.Value.Date;var fin=end.Value.Date;
                // When print lines exist, the selected grid rows are turned into (date, in, out)
                // keys, skipping rows with an empty first cell. These keys narrow the lines the
                // repository returns.
                var selected=printLines.Count==0?null:grid.SelectedRows.Cast<DataGridViewRow>().Where(row=>row.Cells[0].Value is not null).Select(row=>(DateTime.Parse(row.Cells[0].Value.ToString()!),int.Parse(row.Cells["Intrari"].Value?.ToString()??"0"),int.Parse(row.Cells["Iesiri"].Value?.ToString()??"0"))).ToHashSet();
                // Lines are fetched again only when the account or period differs from the last
                // Load. Field separators are replaced with a visible column divider.
                var lines=printLines.Count==0||(renderedAccount==account.Id&&renderedStart==s&&renderedEnd==fin)?printLines:(await paymentRepository.OwnAccountModelLines(account.Id,s,fin,selected?.ToArray())).Select(x=>x.Replace(";","  | ")).ToList();
                // Page templates are the PDFs under ModelePrint/CASA-BANCA, ordered by file name,
                // so their order decides which template serves which page.
                var pages=Directory.GetFiles(Path.Combine(AppContext.BaseDirectory,"ModelePrint","CASA-BANCA"),"*.pdf").Order().ToArray();var written=new List<string>();
                // Pages are written only when exactly three templates exist. Otherwise no file is
                // produced and only the message box is shown.
                if(pages.Length==3){var bodyLength=107-(6+(lines.Count+2)*2+8+1+5+108+20+3);var total=(int)Math.Ceiling((lines.Count+4d)/bodyLength);var split=lines.Select((line,i)=>(line,i)).GroupBy(x=>x.i/bodyLength).OrderBy(x=>x.Key).Select(x=>x.Select(y=>y.line).ToList()).ToList();for(int page=1;page<=total;page++){var fit=new List<string>(split[page-1]);
                        // The first page receives the leading lines as a header, the last page
                        // receives the movement count, and both receive the signature block with
                        // the login user and today's date. Middle pages use the second template.
                        if(page==1)fit.InsertRange(0,lines.Take(6));if(page==total)fit.Add("Au fost inregistrate "+split[page-1].Count+" miscari.");if(page==1||page==total)fit.AddRange(new[]{"Numele si semnatura "+loginUser,"Data "+DateTime.Now.ToString("yyyy-MM-dd"),"","Nume si semnatura Utilizator"});AccountingPageRenderer.WriteText(fit,pages[page==1?0:page==total?2:1],Path.GetTempPath(),"Registru_"+account.Code+"_pagina_"+page);written.Add(page+".pdf");}}
                MessageBox.Show(printLines.Count==0?"Ultima interogare nu contine miscari. Nu am listat.":"Listare generata: "+string.Join(", ",written),"Registru",MessageBoxButtons.OK,printLines.Count==0?MessageBoxIcon.Warning:MessageBoxIcon.Information);
            }catch(Exception ex){Dictionar.Show(ex.Message);}};
            // Changing the account or pressing Actualizare re-runs the same query, keeping the
            // grid, CSV buffer and print state in step.
            update.Click+=async(_,_)=>await Load();choose.SelectedIndexChanged+=async(_,_)=>await Load();
            // Export writes whatever csv held after the last Load, joined with semicolons, so it
            // matches the grid rather than the current filter controls.
            export.Click+=( _,_)=>{var dialog=new SaveFileDialog{Filter="CSV|*.csv",FileName="registru_"+((OwnAccount)choose.SelectedItem).Code+".csv"};
                if(dialog.ShowDialog()==DialogResult.OK)File.WriteAllLines(dialog.FileName,csv.Select(x=>string.Join(";",x)));};
            async Task Load()
            {
                // The operation column shows the source alone, or the source followed by the BO
                // transaction number when one exists.
                try{var account=(OwnAccount)choose.SelectedItem;GridDateSearch.ClearStale(grid);var movements=(await paymentRepository.OwnAccountLedger(account.Id,begin.Value.Date,end.Value.Date)).Select(x=>new{Data=x.Date,Document=x.Document,Operatie=string.IsNullOrWhiteSpace(x.BoTransaction)?x.Source:x.Source+" #"+x.BoTransaction,Partener=x.Partner,Intrari=x.In,Iesiri=x.Out,Sold=x.Balance,Moneda=x.Currency,Nr=x.BoString}).ToList();
                    grid.DataSource=movements;GridDateSearch.Igualat(grid,"Data");
                    // These values are recorded only after the query succeeds. A failed load
                    // leaves the previous account and period in place.
                    renderedAccount=account.Id;renderedStart=begin.Value.Date;renderedEnd=end.Value.Date;
                    csv=[["Data","Document","Operatie","Partener","Intrari","Iesiri","Sold","Moneda"]];
                    printLines=[];
                    // The totals come from the selected OwnAccount object loaded when the dialog
                    // opened, not from the movements just queried.
                    csv.AddRange(movements.Select(x=>new[]{x.Data.ToString("yyyy-MM-dd"),x.Document,x.Operatie,x.Partener,x.Intrari.ToString("N2"),x.Iesiri.ToString("N2"),x.Sold.ToString("N2"),x.Moneda}));total.Text=$"Listare pe zi: {account.Currency} {account.Balance:N2}\nListare pe perioada: {account.Currency} {account.PeriodBalance:N2}";}
                catch(Exception ex){Dictionar.Show(ex.Message);}}
            form.Shown+=async(_,_)=>await Load();form.ShowDialog(this);await Task.CompletedTask;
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
        documents.Sorted += (_, _) => { if (!bindingDocuments && documents.DataSource is DataView v) documentSort = v.Sort; };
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

/*
 * Builds the main form's menu tree and runs the actions behind its entries: a per-partner summary,
 * CSV export and a paginated print preview of VisibleDocuments(), checks on the loaded data, and
 * dialogs that reload data through LoadData() when they close. InstallMenus creates each branch as
 * a root, then moves several roots under others. Only after every move does MenuVisibility capture
 * the tree and apply menuPreferences. ValidateReports temporarily changes the shared report, from
 * and to state to test MatchesReport and CsvCell, then restores it. It also checks the final count
 * of top-level menus.
 */
using System.Diagnostics;
using System.Drawing.Printing;
using System.Globalization;
using System.Text;

namespace Plati;

internal sealed partial class MainForm : Form
{
    private void InstallMenus()
    {
        // Tooltips are enabled for the whole strip; the Root helper below adds each new branch at
        // the top level, and later steps relocate some of them.
        var menu = new MenuStrip { ShowItemToolTips = true };
        var actions = new MenuActions { menu = menu, owner = this };

        ToolStripMenuItem Root(string text)
        {
            var item = new ToolStripMenuItem(text);
            menu.Items.Add(item);
            return item;
        }

        var ops = Root("Operatii");
        Item(ops, "Documente de intrari", actions.OpenPaymentInvoices);
        Item(ops, "Documente de iesiri", () => OpenOutgoing(false));
        Item(ops, "Facturi manuale PLATI", OpenManualInvoices);
        Item(ops, "EUR - facturi / plati / incasari", OpenFx);
        var collectionMenu = new ToolStripMenuItem("Incasari") { Name = "/operatii/incasari" };
        ops.DropDownItems.Add(collectionMenu);
        Item(collectionMenu, "Incasare Facturi", actions.OpenReceiptInvoices);
        // DropDownItems[^1] is the entry that Item has just appended, so it gets the Name here;
        // the same pattern is used for the payment entry below.
        collectionMenu.DropDownItems[^1].Name = "/operatii/acte-de-incasare";
        Item(collectionMenu, "Ciorne operate", actions.OpenReceiptDrafts);
        Item(ops, "Chitante BO - vizualizare", actions.OpenOutgoingConsole);
        Item(ops, "Inchidere avize cu facturi", OpenAvizes);
        var paymentMenu = new ToolStripMenuItem("Plati") { Name = "/operatii/plati" };
        ops.DropDownItems.Insert(0, paymentMenu);
        Item(paymentMenu, "Plata Facturi", actions.OpenPaymentInvoices);
        paymentMenu.DropDownItems[^1].Name = "/operatii/acte-de-plata";
        Item(paymentMenu, "Ciorne operate", actions.OpenPaymentDrafts);
        // Removing and reinserting at index 1 places Incasari directly after Plati, which was
        // inserted at index 0.
        ops.DropDownItems.Remove(collectionMenu);
        ops.DropDownItems.Insert(1, collectionMenu);
        var reportsMenu = Root("Rapoarte");
        reportsMenu.Name = "ReportsMenu";
        Item(reportsMenu, "Fisa Furnizor", actions.OpenSupplierStatement);
        Item(reportsMenu, "Fisa Client", actions.OpenCustomerStatement);
        var orders = new ToolStripMenuItem("Dispozitii") { Name = "/dispozitii" };
        ops.DropDownItems.Add(orders);
        Item(orders, "Dispozitii de plata", actions.OpenPaymentOrders);
        Item(orders, "Dispozitii de incasare", actions.OpenReceiptOrders);
        var registers = new ToolStripMenuItem("Registre") { Name = "Registers" };
        reportsMenu.DropDownItems.Add(registers);
        var cashMenu = new ToolStripMenuItem("Registru de casa") { Name = "/registru-de-casa" };
        registers.DropDownItems.Add(cashMenu);
        Item(cashMenu, "Registru de casa RON", actions.OpenCashRon);
        Item(cashMenu, "Registru de casa EUR", actions.OpenCashEur);
        var bankMenu = new ToolStripMenuItem("Registru de banca") { Name = "/registru-de-banca" };
        registers.DropDownItems.Add(bankMenu);
        Item(bankMenu, "Registru de banca RON", actions.OpenBankRon);
        Item(bankMenu, "Registru de banca EUR", actions.OpenBankEur);

        var updateMenu = Root("Actualizare");
        Item(updateMenu, "Sold initial - clienti / furnizori", OpenOpeningSettlements);
        Item(updateMenu, "Parteneri BO - date curente", OpenBoPartners);
        Item(updateMenu, "Firma", OpenCompany);
        Item(updateMenu, "Conturi proprii - casa / banca", OpenAccounts);
        Item(updateMenu, "Parteneri - setari PLATI", OpenPartnerSettings);
        Item(updateMenu, "Parteneri - centralizator", ShowPartnerSummary);
        Item(updateMenu, "Conturi partener PLATI", OpenPartnerAccounts);

        var cent = Root("Centralizator");
        Item(cent, "Centralizator pe parteneri", ShowPartnerSummary);
        Item(cent, "Facturi manuale PLATI", OpenManualInvoices);
        Item(cent, "Documente cu detalii acte", actions.ReportDocuments);
        Item(cent, "Acte cu detalii documente", actions.ReportPayments);
        Item(cent, "CEC / BO scadente", actions.ReportDueInstruments);
        Item(cent, "Dispozitii de incasare - plata", actions.ReportOrders);
        Item(cent, "Avansuri - perioada / toti partenerii", actions.ReportAdvances);
        Item(cent, "Avansuri - partenerul selectat", OpenAdvances);
        Item(cent, "Avize inchise / neinchise in perioada", actions.ReportAvizes);
        Item(cent, "Facturi care au inchis avize", actions.ReportAvizInvoices);
        Item(cent, "Avize si facturi asociate", OpenAvizes);
        cent.DropDownItems.Add(new ToolStripSeparator());
        Item(cent, "Export CSV (Excel)", ExportCsv);
        Item(cent, "Listare - previzualizare", PrintPreview);
        var check = Root("Verificari");
        Item(check, "Coerenta bazei de date", OpenIntegrity);
        Item(check, "Verificare conexiune BO / PLATI", OpenConnectionPreflight);
        Item(check, "Verificare documente incarcate", CheckLoadedData);
        // The BO update is synced first and the data is reloaded before the confirmation appears;
        // any failure in either step is shown with the menu title instead.
        Item(check, "Actualizare din supermarket-bo", async () =>
        {
            try { var account = await paymentRepository.DetectBoUpdate(); await LoadData(); Dictionar.Show(account is null ? "BO nu are cont al firmei; datele au fost reincarcate." : "Contul firmei din BO a fost sincronizat in PLATI."); }
            catch (Exception ex) { Dictionar.Show(ex.Message, "Actualizare BO"); }
        });

        var manualMenu = new ToolStripMenuItem("Manual de utilizare (F1)") { Name = "UserManual", ShortcutKeys = Keys.F1 };
        manualMenu.Click += (_, _) => OpenUserManual();

        var archive = Root("Arhivare");
        Item(archive, "Facturi BO de intrare / manuale si acte", OpenArchive);
        Item(archive, "Facturi / storno BO de iesire", OpenOutgoingArchive);
        
        var admin = Root("Administrare");
        admin.Name = "Administration";
        Item(admin, "Administrare Meniuri", OpenMenuAdministration);
        // Entries are named by index, so indexes 0, 1 and 2 hold only while the three Item calls
        // stay in this order.
        admin.DropDownItems[0].Name = "AdministrationMenus";
        Item(admin, "Ferestre coloane", actions.OpenColumnAdministration);
        admin.DropDownItems[1].Name = "AdministrationColumns";
        Item(admin, "Limite numerar", () =>
        {
            try
            {
                using var form = new CashLimitForm(paymentRepository);
                form.ShowDialog(this);
            }
            catch (Exception ex)
            {
                Dictionar.Show(ex.Message, "Limite numerar");
            }
        });
        admin.DropDownItems[2].Name = "CashLimits";

        // Actualizare, Verificari and Arhivare get their Name before they are moved, so they
        // already carry it when they become submenus of Administrare.
        updateMenu.Name = "/actualizare";
        menu.Items.Remove(updateMenu);
        admin.DropDownItems.Add(updateMenu);
        check.Name = "/verificari";
        menu.Items.Remove(check);
        admin.DropDownItems.Add(check);
        archive.Name = "/arhivare";
        menu.Items.Remove(archive);
        admin.DropDownItems.Add(archive);

        var exitMenu = new ToolStripMenuItem("Iesire din program") { Name = "ExitProgram" };
        exitMenu.Click += (_, _) => Close();

        menu.Items.Add(exitMenu);
        menu.Items.Add(manualMenu);
        FormClosing += actions.ConfirmClosing;

        // Centralizator becomes a submenu of Rapoarte, which also holds Registre.
        cent.Name = "/centralizator";
        menu.Items.Remove(cent);
        reportsMenu.DropDownItems.Add(cent);
        MainMenuStrip = menu;
        
        // Moving Administrare to the front leaves five top-level items: Administrare, Operatii,
        // Rapoarte, the exit entry and the manual entry; ValidateReports checks for this count of
        // 5.
        menu.Items.Remove(admin);
        menu.Items.Insert(0, admin);
        
        // Capture runs only after every move and rename, so the entries it records describe the
        // final nesting that Apply then filters with menuPreferences.
        menuEntries = MenuVisibility.Capture(menu.Items, "");
        MenuVisibility.Apply(menuEntries, menuPreferences, true);
        Controls.Add(menu);
    }

    private void ShowPartnerSummary()
    {
        // The dialog summarises only the documents visible in the current selection, not all
        // loaded data.
        var rows = VisibleDocuments();
        using Form dialog = new() { Text = "Centralizator pe parteneri - selectia curenta", Width = 1050, Height = 600, StartPosition = FormStartPosition.CenterParent, Icon = Program.LoadIcon() };
        DataGridView table = Grid();
        table.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        ColumnVisibility.Register(table, "summary");
        var source = DocumentLists.Partners(rows, true);
        // Sorting the DefaultView by Partener and then Cod keeps partners that share a name in a
        // fixed order.
        source.DefaultView.Sort = "Partener ASC, Cod ASC";
        table.DataSource = source.DefaultView;
        // Only the amount columns that exist in the table get two-decimal formatting, so a missing
        // column is skipped rather than failing.
        foreach (string c in new[] { "Valoare", "Achitat", "Sold" })
            if (table.Columns.Contains(c)) table.Columns[c].DefaultCellStyle.Format = "N2";
        dialog.Controls.Add(table);
        dialog.Controls.Add(new Label { Dock = DockStyle.Bottom, Height = 35, Text = "Selectia curenta: valori baza + TVA; achitari din PLATI." });
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Each value is wrapped in double quotes and any embedded quote is doubled, so the ';'
    /// separator and quotes inside text stay inside the cell. For example, A;"B becomes "A;""B",
    /// which ValidateReports checks.
    /// </summary>
    private static string CsvCell(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

    private void ExportCsv()
    {
        using var dialog = new SaveFileDialog { Filter = "CSV pentru Excel (*.csv)|*.csv", FileName = "Plati_documente_" + DateTime.Now.ToString("yyyyMMdd") + ".csv" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var lines = new List<string> { "Sursa;Partener;Serie;Numar;Data document;Data receptie;Scadenta;Valoare baza + TVA;Achitat PLATI;Sold" };
            // Negative Ids are labelled MANUAL and all others BO. Text fields are quoted, while
            // amounts are written unquoted with the invariant culture, so they always use '.' as
            // the decimal separator. Sold is Value minus Paid, for example 100 and 20 give 80.
            foreach (Document r in VisibleDocuments())
                lines.Add(string.Join(";", CsvCell(r.Id < 0 ? "MANUAL" : "BO"), CsvCell(r.Name), CsvCell(r.Series), CsvCell(r.Number), CsvCell(r.Date), CsvCell(r.Received), CsvCell(r.Due), r.Value.ToString(CultureInfo.InvariantCulture), r.Paid.ToString(CultureInfo.InvariantCulture), (r.Value - r.Paid).ToString(CultureInfo.InvariantCulture)));
            // UTF8Encoding(true) writes a byte order mark before the text.
            File.WriteAllLines(dialog.FileName, lines, new UTF8Encoding(true));
            status.Text = "Export realizat: " + dialog.FileName;
        }
        catch (Exception ex) { Dictionar.Show(ex.Message, "Export CSV"); }
    }

    private void PrintPreview()
    {
        List<Document> rows = VisibleDocuments();

        // With an empty selection the preview is never built, so the pagination code can assume at
        // least one row.
        if (rows.Count == 0)
        {
            Dictionar.Show("Nu exista documente in selectia curenta.");
            return;
        }

        using var docPrint = new PrintDocument();
        docPrint.DefaultPageSettings.Landscape = true;
        int position = 0;
        int pageNumber = 0;

        // position and pageNumber are shared by every PrintPage call. They are reset here, so a
        // second run of the same document, such as printing from the preview, starts again at the
        // first row and page one.
        docPrint.BeginPrint += (_, _) =>
        {
            position = 0;
            pageNumber = 0;
        };

        docPrint.PrintPage += (_, e) =>
        {
            if (e.Graphics == null)
                return;

            pageNumber++;
            // Consolas is monospaced, so the padded fields below (28, 18, 10 and 12 characters
            // wide) line up as columns.
            using var font = new Font("Consolas", 8f);
            using var bold = new Font("Arial", 11f, FontStyle.Bold);

            float y = e.MarginBounds.Top;
            float lineHeight = font.GetHeight(e.Graphics) + 5;

            e.Graphics.DrawString($"PLATI - Documente | {from.Value.ToShortDateString()} - {to.Value.ToShortDateString()}", bold, Brushes.Black, e.MarginBounds.Left, y);
            y += 30;
            e.Graphics.DrawString("Valoare de plata = baza + TVA. Achitari numai din PLATI.", font, Brushes.Black, e.MarginBounds.Left, y);
            y += lineHeight * 2;

            e.Graphics.DrawString($"{"Partener",-28} {"Serie/Nr",-18} {"Scadenta",-10} {"Valoare",12} {"Achitat",12} {"Sold",12}", font, Brushes.Black, e.MarginBounds.Left, y);
            y += lineHeight;

            // Rows are drawn until the selection ends or the next line would reach the band 35
            // units above the bottom margin, which is kept free for the footer drawn at Bottom -
            // 20.
            while (position < rows.Count && y + lineHeight < e.MarginBounds.Bottom - 35)
            {
                Document r = rows[position++];
                // Partner and series/number pass through Cut with their column widths. Amounts
                // are right-aligned in 12 characters with two decimals.
                string line = $"{Cut(r.Name, 28),-28} {Cut($"{r.Series}/{r.Number}", 18),-18} {r.Due,-10} {r.Value,12:N2} {r.Paid,12:N2} {r.Value - r.Paid,12:N2}";
                e.Graphics.DrawString(line, font, Brushes.Black, e.MarginBounds.Left, y);
                y += lineHeight;
            }

            // Footer pagina
            string footer = $"Pagina {pageNumber} | " +
                            $"Total valoare: {rows.Sum(x => x.Value):N2} | Achitat: {rows.Sum(x => x.Paid):N2} | Sold: {rows.Sum(x => x.Value - x.Paid):N2}";
            // The totals are sums over the whole selection, so every page repeats the same grand
            // totals; only the page number changes.
            e.Graphics.DrawString(footer, font, Brushes.Black, e.MarginBounds.Left, e.MarginBounds.Bottom - 20);
            // Another PrintPage call is requested while unprinted rows remain, and position
            // carries over to where this page stopped.
            e.HasMorePages = position < rows.Count;
        };

        try { using var preview = new StatementPreviewForm(docPrint); preview.ShowDialog(this); }
        catch (Exception ex) { Dictionar.Show(ex.Message, "Listare"); }
    }


    private void OpenUserManual()
    {
        try
        {
            // The manual is looked up in a Help folder next to the executable. If it is missing,
            // an exception goes to the catch below and is shown as a message.
            string path = Path.Combine(AppContext.BaseDirectory, "Help", Dictionar.ManualFileName);
            if (!File.Exists(path)) throw new Exception("Manualul lipseste din folderul Help de langa EXE.");
            // UseShellExecute lets the system open the file with the program associated with its
            // type, instead of trying to run it as an executable; Mono's shell execute finds no
            // opener, so on Linux the desktop's opener xdg-open is started directly.
            Process.Start(Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo("xdg-open", "\"" + path + "\"") : new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) { Dictionar.Show(ex.Message, "Manual de utilizare"); }
    }
    private void CheckLoadedData()
    {
        // Counts how many distinct Ids occur more than once, not how many surplus rows there are.
        // Ids 3,3,3 and 5,5 give 2.
        int duplicated = data.GroupBy(x => x.Id).Count(g => g.Count() > 1);
        int noDue = data.Count(x => x.Due.Length == 0);
        Dictionar.Show($"Documente: {data.Count}\nID duplicate: {duplicated}\nFara scadenta: {noDue}\nValori negative: {data.Count(x => x.Value < 0)}\n\nVerificare numai asupra documentelor incarcate; nu este audit complet al bazei de date.", "Verificari");
    }

    private void ValidateReports()
    {
        // report, from and to are shared with the live screen, so they are saved here and put back
        // after the checks.
        ReportMode previousMode = report;
        DateTime previousFrom = from.Value;
        DateTime previousTo = to.Value;
        from.Value = new(2024, 6, 1);
        to.Value = new(2024, 6, 30);
        // The test document has value 100 and paid 20. Its due date falls inside the June window,
        // while its reception date falls before it, which separates the due-based, reception-based
        // and unpaid-until modes.
        Document document = new(1, 1, "Test", "intrare", "", "1", "2024-05-01", "2024-05-01", "2024-06-15", 100, 20, "RON");
        report = ReportMode.DuePeriod;
        if (!MatchesReport(document)) throw new Exception("Due report must use due date.");
        report = ReportMode.All;
        if (MatchesReport(document)) throw new Exception("Document period must use reception date.");
        report = ReportMode.UnpaidUntil;
        if (!MatchesReport(document)) throw new Exception("Until report must include prior receipts.");
        // With Paid raised to 100 the balance is zero, so the unpaid report must exclude this
        // document.
        if (MatchesReport(document with { Paid = 100 })) throw new Exception("Settled invoice included in unpaid report.");
        if (CsvCell("A;\"B") != "\"A;\"\"B\"") throw new Exception("CSV escaping error.");
        report = previousMode; from.Value = previousFrom; to.Value = previousTo;
        if (MainMenuStrip?.Items.Count != 5) throw new Exception("Main menu structure missing.");
    }

    private async void OpenOpeningSettlements()
    {
        using var form = new OpeningSettlementForm(paymentRepository, false);
        form.ShowDialog(this);
        // The dialog runs first. If OpeningStart returns a value, the period start is moved back
        // to its earliest setting and the view switches to unpaid documents. LoadData runs either
        // way, and errors go to the Sold initial message.
        try { if (await paymentRepository.OpeningStart() is not null) { from.Value = new DateTime(1900, 1, 1); report = ReportMode.Unpaid; unpaidOnly.Checked = true; } await LoadData(); }
        catch (Exception ex) { Dictionar.Show(ex.Message, "Sold initial"); }
    }

    private void OpenOutgoing(bool receiptsOnly)
    {
        using var form = new OutgoingBrowserForm(paymentRepository, receiptsOnly);
        form.ShowDialog(this);
    }
    private async void OpenOutgoingArchive()
    {
        // The loader maps each outgoing item to an ArchiveRow with source BO and currency RON, and
        // paid equal to BoPaid plus OwnPaid. It keeps the item itself as Original so the archive
        // callback can cast it back for ArchiveOutgoing.
        using var form = new ArchiveBrowser("Arhivare facturi / storno BO de iesire", async () => (await paymentRepository.OutgoingArchiveItems()).Select(x => new ArchiveRow(x.BoId, "BO", x.Type, "RON", x.Partner, x.PartnerName, x.Series, x.Number, x.Date, x.Value, x.BoPaid + x.OwnPaid, x.Archived, x)).ToList(), (x, value) => paymentRepository.ArchiveOutgoing((OutgoingArchiveItem)x.Original, value), false);
        form.ShowDialog(this);
        // Data is reloaded after the browser closes, so archive changes made in it show up in the
        // main lists.
        await LoadData();
    }

    private void OpenBoPartners()
    {
        using var form = new PartnerDirectoryForm(paymentRepository);
        form.ShowDialog(this);
    }
    private async void OpenPartnerSettings()
    {
        // The pattern fails when there is no current row or the Cod cell is not an int, and the
        // user is then asked to pick a partner.
        if (partners.CurrentRow?.Cells["Cod"].Value is not int partner)
        { 
            Dictionar.Show("Selectati un partener."); return; 
        }
        try {
            var settings = await paymentRepository.GetPartnerSettings(partner);
            // A null partner name becomes an empty string, so the form always receives text.
            using var form = new PartnerSettingsForm(paymentRepository, settings, Convert.ToString(partners.CurrentRow.Cells["Partener"].Value) ?? "");
            form.ShowDialog(this);
        } catch (Exception ex) { Dictionar.Show(ex.Message, "Parteneri"); }
    }
    private void OpenPartnerAccounts()
    {
        if (partners.CurrentRow?.Cells["Cod"].Value is not int partner)
        { 
            Dictionar.Show("Selectati un partener."); return; 
        }
        using AccountManagerForm form = new(paymentRepository, partner, Convert.ToString(partners.CurrentRow.Cells["Partener"].Value) ?? "");
        form.ShowDialog(this);
    }
    
    /// <summary>
    /// Payments and advances share OpenPaymentsCore and differ only in the first flag, which is
    /// true for advances.
    /// </summary>
    private async void OpenPayments() => await OpenPaymentsCore(false, null, null, false);
    private async void OpenAdvances() => await OpenPaymentsCore(true, null, null, false);

    internal void TestInvoicePaymentWindow()
    {
        // This path is allowed only in layout-test mode. It passes true as the last argument and
        // waits synchronously for OpenPaymentsCore to finish.
        if (!layoutTest) throw new Exception("Layout test only.");
        OpenPaymentsCore(false, null, null, true).GetAwaiter().GetResult();
    }
}

/*
 * Shows a two-level report: a master grid of records and a detail grid of the rows linked to the
 * selected record through the shared "Cheie" key. Reload fetches a ReportSnapshot from the
 * repository and FilterHistory trims it by state. Filter then applies the search text and
 * link-state choice to the master rows, and BindDetails follows the current master row. The
 * `current` flag ties everything together: any change to the criteria calls Dirty, which empties
 * both grids and disables export and print until a new load succeeds. Export and Preview work only
 * from the rows the grids show, and the test helpers fill `snapshot` directly instead of loading.
 */
using System.Data;
using System.Drawing.Printing;
using System.Globalization;

namespace Plati;

sealed class DetailedReportForm : Form
{
    readonly ComboBox linkState = new() { Width = 130, DropDownStyle = ComboBoxStyle.DropDownList };
    readonly ComboBox currency = new() { Width = 80, DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Source of report data; only Reload calls it.
    /// </summary>
    readonly PaymentRepository repo;
    /// <summary>
    /// Fixed for the window's lifetime; it picks the title, the column-visibility keys, which
    /// criteria apply and the column layout in Filter.
    /// </summary>
    readonly DetailedReportKind kind;
    readonly DataGridView master = CreateGrid(), detail = CreateGrid();
    readonly ComboBox direction = new() { Width = 130, DropDownStyle = ComboBoxStyle.DropDownList };
    readonly DateTimePicker from = new() { Width = 110, Format = DateTimePickerFormat.Short };
    readonly DateTimePicker to = new() { Width = 110, Format = DateTimePickerFormat.Short };
    readonly TextBox search = new() { Width = 190 };
    readonly CheckBox history = new() { Text = "Include ciorne", AutoSize = true };
    readonly CheckBox includeCancelled = new() { Text = "Include anulate", AutoSize = true, Checked = false };
    readonly CheckBox archived = new() { Text = "Include arhivate", AutoSize = true };
    readonly Label summary = new() { Dock = DockStyle.Bottom, Height = 65 };
    readonly Button reload = new() { Text = "Actualizare", Width = 100 }, exportMaster = new() { Text = "Export lista", Width = 110 }, exportDetail = new() { Text = "Export detalii", Width = 110 }, print = new() { Text = "Listare", Width = 90 };
    /// <summary>
    /// The last loaded data after draft and cancelled rows were removed; Filter and BindDetails
    /// always work from it, never from the grids.
    /// </summary>
    ReportSnapshot? snapshot;
    /// <summary>
    /// `current` is true only while `snapshot` matches the on-screen criteria; `testing` stops the
    /// Shown handler from loading real data over a test snapshot.
    /// </summary>
    bool current, testing;
    /// <summary>
    /// Captured at load time and used as the print title.
    /// </summary>
    string loadedDescription = "";

    static DataGridView CreateGrid() => new()
    { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToOrderColumns = true, RowHeadersVisible = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None, EnableHeadersVisualStyles = false, ColumnHeadersDefaultCellStyle = new() { BackColor = Color.Navy, ForeColor = Color.White }, BackgroundColor = Color.White };

    public DetailedReportForm(PaymentRepository repository, DetailedReportKind reportKind, DateTime start, DateTime end)
    {
        repo = repository; kind = reportKind;
        // The keys include the kind, so each report kind and each grid registers under its own
        // name.
        ColumnVisibility.Register(master, "report." + kind + ".master"); ColumnVisibility.Register(detail, "report." + kind + ".detail");
        Icon = Program.LoadIcon();
        Text = kind == DetailedReportKind.Advances ? "Avansuri - toate partenerii" :
            kind == DetailedReportKind.Avizes ? "Avize inchise / neinchise" :
            kind == DetailedReportKind.AvizInvoices ? "Facturi care au inchis avize" :
            kind == DetailedReportKind.Documents ? "Documente cu detalii acte" :
            kind == DetailedReportKind.Payments ? "Acte cu detalii documente" : kind == DetailedReportKind.DueInstruments ? "CEC / Bilet la ordin scadente" : "Dispozitii de incasare - plata";
        Width = 1250; Height = 780; MinimumSize = new(1050, 600); StartPosition = FormStartPosition.CenterParent; from.Value = start; to.Value = end;
        direction.Items.AddRange(["PLATA", "INCASARE"]); direction.SelectedIndex = 0;
        currency.Items.AddRange(["RON", "EUR"]); currency.SelectedIndex = 0;
        // The link-state filter applies only to Avizes; changing it refilters the loaded data
        // without a reload.
        linkState.Items.AddRange(["Toate", "INCHIS", "PARTIAL", "NEINCHIS"]); linkState.SelectedIndex = 0; linkState.Visible = kind == DetailedReportKind.Avizes; linkState.SelectedIndexChanged += (_, _) => Filter();
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 85, Padding = new(6) };
        top.Controls.AddRange([direction, currency, from, to, linkState, history, includeCancelled, archived, reload, new Label { Text = "Cautare", AutoSize = true }, search, exportMaster, exportDetail, print]);
        var split = new SplitContainer { Dock = DockStyle.Fill, Size = new(1200, 600), Orientation = Orientation.Horizontal, SplitterDistance = 330 };
        split.Panel1.Controls.Add(master); split.Panel2.Controls.Add(detail); Controls.Add(split); Controls.Add(summary); Controls.Add(top);
        master.SelectionChanged += (_, _) => BindDetails(); search.TextChanged += (_, _) => Filter();
        // Every criterion that changes what the repository returns is wired to Dirty, so stale
        // results can never be exported or printed.
        foreach (Control c in new Control[] { direction, currency, from, to, history, includeCancelled, archived })
        { if (c is ComboBox cb) cb.SelectedIndexChanged += (_, _) => Dirty(); else if (c is DateTimePicker dtp) dtp.ValueChanged += (_, _) => Dirty(); else if (c is CheckBox cbx) cbx.CheckedChanged += (_, _) => Dirty(); }
        // The form opens in the dirty state with no data; the first load runs when the window is
        // shown, unless a test helper has set `testing`.
        reload.Click += async (_, _) => await Reload(); exportMaster.Click += (_, _) => Export(master, "Lista.csv"); exportDetail.Click += (_, _) => Export(detail, "Detalii.csv"); print.Click += (_, _) => Preview(); Shown += async (_, _) => { if (!testing) await Reload(); }; Dirty(); Criteria();
    }

    /// <summary>
    /// Returns new tables and leaves the input untouched. A table without a "Stare" column keeps
    /// every row. For example, with drafts on and cancelled off, a row in state ANULAT is dropped
    /// and a CIORNA row is kept. Master and detail tables are filtered independently.
    /// </summary>
    internal static ReportSnapshot FilterHistory(ReportSnapshot value, bool drafts, bool cancelled)
    {
        DataTable Copy(DataTable source)
        {
            // Clone copies only the schema; ImportRow then copies each kept row's values.
            var result = source.Clone();
            foreach (DataRow row in source.Rows)
            {
                var state = source.Columns.Contains("Stare") ? Convert.ToString(row["Stare"]) ?? "" : "";
                if (state == "ANULAT" && !cancelled) continue; if (state == "CIORNA" && !drafts) continue;
                result.ImportRow(row);
            }
            return result;
        }
        return new(Copy(value.Master), Copy(value.Details), value.Description);
    }
    void Dirty()
    {
        // Clearing DataSource drops the shown rows, so a dirty window never displays results that
        // disagree with its criteria.
        current = false; master.DataSource = null; detail.DataSource = null; exportMaster.Enabled = exportDetail.Enabled = print.Enabled = false;
        summary.Text = "Actualizati raportul pentru criteriile selectate.";
    }
    void Criteria()
    {
        // Documents and Payments reports ignore direction and currency, so those inputs are
        // disabled rather than hidden.
        bool payment = kind is DetailedReportKind.Documents or DetailedReportKind.Payments;
        currency.Enabled = direction.Enabled = !payment;
        history.Visible = !payment && kind != DetailedReportKind.Advances; includeCancelled.Visible = !payment && kind != DetailedReportKind.Advances; archived.Visible = !payment;
    }
    async Task Reload()
    {
        // An inverted period is rejected before any query and leaves the window dirty.
        if (from.Value.Date > to.Value.Date) { Dirty(); Dictionar.Show("Interval invalid."); return; }
        // All criteria inputs are locked while the query runs, so a selection cannot change
        // between the request and the stored result.
        Dirty(); reload.Enabled = direction.Enabled = currency.Enabled = from.Enabled = to.Enabled = history.Enabled = includeCancelled.Enabled = archived.Enabled = false;
        try
        {
            // One flag asks the repository for all non-final rows when either drafts or cancelled
            // is checked; FilterHistory then removes the kind the user did not tick.
            var value = await repo.DetailedReport(kind, Convert.ToString(direction.SelectedItem)!, from.Value.Date, to.Value.Date,
                history.Checked || includeCancelled.Checked, archived.Checked, Convert.ToString(currency.SelectedItem)!);
            // The window may have been closed during the await; touching its controls then would
            // fail.
            if (IsDisposed) return;
            snapshot = FilterHistory(value, history.Checked, includeCancelled.Checked);
            // Formatted from the criteria used for this load, so the printed title matches the
            // data.
            loadedDescription = $"{Text} | {direction.SelectedItem} / {currency.SelectedItem} | {from.Value:dd.MM.yyyy} - {to.Value:dd.MM.yyyy}";
            current = true; exportMaster.Enabled = exportDetail.Enabled = print.Enabled = true; Filter();
        }
        catch (Exception ex) { if (!IsDisposed) { Dirty(); Dictionar.Show(ex.Message, "Raport"); } }
        finally { if (!IsDisposed) { reload.Enabled = currency.Enabled = direction.Enabled = from.Enabled = to.Enabled = history.Enabled = includeCancelled.Enabled = archived.Enabled = true; Criteria(); } }
    }
    void Filter()
    {
        // Does nothing until a load has succeeded. The master table is rebuilt from the full
        // snapshot each time, so clearing the search restores every row.
        if (!current || snapshot is null) return; var query = search.Text; var table = snapshot.Master.Clone();
        // A row is kept when it passes the link-state test and OutgoingLists.Search accepts the
        // search text against all of its cells as strings. Index 0 of linkState means no state
        // filter.
        foreach (DataRow r in snapshot.Master.Rows) if ((kind != DetailedReportKind.Avizes || linkState.SelectedIndex == 0 || (string)r["Stare"] == Convert.ToString(linkState.SelectedItem)) && OutgoingLists.Search(query, r.ItemArray.Select(x => Convert.ToString(x) ?? "").ToArray())) table.ImportRow(r);
        // Rebinding regenerates the columns, so Configure and the overrides below must run after
        // every bind.
        master.DataSource = table; Configure(master);
        if (kind is DetailedReportKind.Documents or DetailedReportKind.Payments)
        {
            master.Columns["BO_rendezett"]!.Visible = false;
            // Overrides the header Configure just set for this column.
            master.Columns["PLATI_rendezett"]!.HeaderText = "Valoare asociata";
            foreach (string hidden in new[] { "Sens", "Tip", "Moneda" }) master.Columns[hidden]!.Visible = false;
            foreach (var column in new Dictionary<string, int> { ["Cheie"] = 65, ["Partener"] = 230, ["Serie"] = 70, ["Numar"] = 80, ["Data"] = 100, ["Scadenta"] = 100, ["Valoare"] = 105, ["PLATI_rendezett"] = 150, ["Rest"] = 105, ["Stare"] = 100 })
                master.Columns[column.Key]!.Width = column.Value;
        }
        if (kind is DetailedReportKind.Advances) { master.Columns["BO_rendezett"]!.Visible = false; master.Columns["Rest"]!.HeaderText = "Avans"; }
        // The aviz report always puts 0 in BO_rendezett, so the column is hidden there too.
        if (kind is DetailedReportKind.Avizes) master.Columns["BO_rendezett"]!.Visible = false;
        // Selects the first row and binds details explicitly, since SelectionChanged is not relied
        // on after a rebind.
        if (master.Rows.Count > 0) master.CurrentCell = master.Rows[0].Cells["Partener"]; BindDetails();
        // Totals cover only the filtered rows and skip CIORNA and ANULAT. With TestView's three
        // rows of 121 allocated 121, 60 and 0, the totals are 363, 181 and 182.
        var rows = table.Rows.Cast<DataRow>().ToList(); var active = rows.Where(x => (string)x["Stare"] is not ("CIORNA" or "ANULAT")).ToList();
        summary.Text = $"Randuri: {rows.Count}; total valoare (fara ciorne/anulate): {active.Sum(x => (decimal)x["Valoare"]):N2}; Alocat: {active.Sum(x => (decimal)x["PLATI_rendezett"]):N2}; rest: {active.Sum(x => (decimal)x["Rest"]):N2}\n{snapshot.Description}";
    }
    void BindDetails()
    {
        if (!current || snapshot is null) return; var table = snapshot.Details.Clone(); long key;
        // Only detail rows whose "Cheie" equals the selected master key are copied. With no
        // current row, or a key that is not a long, the detail grid shows the schema with no rows.
        if (master.CurrentRow?.Cells["Cheie"].Value is long value) { key = value; foreach (DataRow r in snapshot.Details.Rows) if ((long)r["Cheie"] == key) table.ImportRow(r); }
        detail.DataSource = table; Configure(detail);
    }
    static void Configure(DataGridView grid)
    {
        foreach (DataGridViewColumn c in grid.Columns)
        {
            c.Width = c.Name == "Partener" ? 230 : 120;
            if (c.Name == "Cheie") c.Width = 80;
            // Decimals get two decimals and right alignment; only the display changes, not the
            // bound values.
            if (c.ValueType == typeof(decimal)) { c.DefaultCellStyle.Format = "N2"; c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight; }
            if (c.ValueType == typeof(DateTime)) c.DefaultCellStyle.Format = "dd.MM.yyyy";
        }
        if (grid.Columns.Contains("BO_rendezett")) grid.Columns["BO_rendezett"]!.HeaderText = "Achitat BO";
        if (grid.Columns.Contains("PLATI_rendezett")) grid.Columns["PLATI_rendezett"]!.HeaderText = "Alocat / achitat PLATI";
    }
    /// <summary>
    /// Formats with fixed, culture-independent forms for files and print: dates as yyyy-MM-dd and
    /// decimals with the invariant culture, so 1234.5m becomes "1234.5" whatever the UI locale.
    /// </summary>
    static string Cell(object? x) => x is DateTime d ? d.ToString("yyyy-MM-dd") : x is decimal n ? n.ToString(CultureInfo.InvariantCulture) : Convert.ToString(x) ?? "";
    /// <summary>
    /// Always quotes the value and doubles inner quotes, so separators inside a value stay in one
    /// field: A;"B becomes "A;""B".
    /// </summary>
    internal static string Csv(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
    void Export(DataGridView grid, string name)
    {
        if (!current) return;
        using var dialog = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = name };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Uses the visible columns in their display order, so hidden or reordered columns are
            // exported as the user sees them.
            var columns = grid.Columns.Cast<DataGridViewColumn>().Where(x => x.Visible).OrderBy(x => x.DisplayIndex).ToList();
            var lines = new List<string> { string.Join(";", columns.Select(x => Csv(x.HeaderText))) };
            // Exports the grid's rows, meaning the filtered set, not the whole snapshot.
            foreach (DataGridViewRow row in grid.Rows) lines.Add(string.Join(";", columns.Select(x => Csv(Cell(row.Cells[x.Index].Value)))));
            // The encoding passed in writes a UTF-8 byte order mark ahead of the lines.
            File.WriteAllLines(dialog.FileName, lines, new System.Text.UTF8Encoding(true));
        }
        catch (Exception ex) { Dictionar.Show(ex.Message, "Export"); }
    }
    void Preview()
    {
        if (!current || snapshot is null) return;
        // The text is built once from the filtered master rows and the full detail table, before
        // the preview opens.
        var source = PrintLines(master, snapshot.Details);
        using var doc = new PrintDocument(); doc.DefaultPageSettings.Landscape = true; int offset = 0, page = 0; List<string>? wrapped = null;
        // The preview and any print started from it reuse the same document, so the paging state
        // must reset at the start of each run.
        doc.BeginPrint += (_, _) => { offset = 0; page = 0; wrapped = null; };
        doc.PrintPage += (_, e) =>
        {
            if (e.Graphics is null) return; using var font = new Font("Consolas", 8); using var title = new Font("Arial", 10, FontStyle.Bold);
            float y = e.MarginBounds.Top, step = font.GetHeight(e.Graphics) + 4; page++;
            e.Graphics.DrawString(loadedDescription, title, Brushes.Black, e.MarginBounds.Left, y); y += 30;
            // Characters per line come from the width of "M" in the monospaced font, with a floor
            // of 20.
            int width = Math.Max(20, (int)(e.MarginBounds.Width / e.Graphics.MeasureString("M", font).Width));
            // Wrapping happens once, on the first page, because it needs a Graphics to measure;
            // later pages reuse it.
            wrapped ??= WrapLines(source, width);
            // Stops 25 units above the bottom margin to leave room for the page number.
            while (offset < wrapped.Count && y + step < e.MarginBounds.Bottom - 25)
            {
                e.Graphics.DrawString(wrapped[offset++], font, Brushes.Black, e.MarginBounds.Left, y); y += step;
            }
            e.Graphics.DrawString($"Pagina {page}", font, Brushes.Black, e.MarginBounds.Left, e.MarginBounds.Bottom - 20);
            e.HasMorePages = offset < wrapped.Count;
        };
        try { using var dialog = new StatementPreviewForm(doc); dialog.ShowDialog(this); } catch (Exception ex) { Dictionar.Show(ex.Message, "Listare"); }
    }
    /// <summary>
    /// Cuts each line into pieces of exactly `width` characters, the last piece shorter, with no
    /// word breaking. An empty line stays as one empty line. With width 4, "ABCDEFGHIJK" becomes
    /// "ABCD", "EFGH", "IJK".
    /// </summary>
    internal static List<string> WrapLines(IReadOnlyList<string> source, int width)
    {
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        var lines = new List<string>();
        foreach (var line in source)
        {
            if (line.Length == 0) { lines.Add(""); continue; }
            for (int offset = 0; offset < line.Length; offset += width)
                lines.Add(line.Substring(offset, Math.Min(width, line.Length - offset)));
        }
        return lines;
    }

    internal static List<string> PrintLines(DataGridView grid, DataTable detailRows)
    {
        var lines = new List<string>();
        // Groups detail rows by key once, so each master row finds its details without scanning
        // the whole table.
        var byKey = detailRows.Rows.Cast<DataRow>().ToLookup(d => (long)d["Cheie"]);
        foreach (DataGridViewRow row in grid.Rows)
        {
            // One line per master row, written as "Header: value" pairs for the visible columns in
            // display order.
            lines.Add(string.Join(" | ", grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).Select(c => c.HeaderText + ": " + Cell(row.Cells[c.Index].Value))));
            // Linked detail rows follow, indented with "  > " and without the key column; a blank
            // line then separates records.
            if (row.Cells["Cheie"].Value is long key) foreach (var d in byKey[key]) lines.Add("  > " + string.Join(" | ", detailRows.Columns.Cast<DataColumn>().Where(c => c.ColumnName != "Cheie").Select(c => c.ColumnName + ": " + Cell(d[c]))));
            lines.Add("");
        }
        return lines;
    }

    /// <summary>
    /// Builds a one-record sample snapshot instead of loading, shows the window off-screen and
    /// saves a bitmap of it into `folder`.
    /// </summary>
    internal void ManualCapture(string folder)
    {
        testing = true;
        Width = 1450; Height = 570;
        var date = new DateTime(2026, 10, 28);
        // Setting the dates fires Dirty, which is why the snapshot and `current` are set only
        // afterwards.
        from.Value = to.Value = date;
        var table = new DataTable();
        table.Columns.Add("Cheie", typeof(long));
        foreach (var column in new[] { "Partener", "Sens", "Tip", "Serie", "Numar" }) table.Columns.Add(column);
        foreach (var column in new[] { "Data", "Scadenta" }) table.Columns.Add(column, typeof(DateTime));
        foreach (var column in new[] { "Valoare", "BO_rendezett", "PLATI_rendezett", "Rest" }) table.Columns.Add(column, typeof(decimal));
        table.Columns.Add("Stare"); table.Columns.Add("Moneda");
        table.Rows.Add(1L, "EXEMPLU SRL", "PLATA", "ORDIN DE PLATA", "OP", "MINTA001", date, date, 150m, 0m, 100m, 50m, "CONFIRMAT", "RON");
        var details = new DataTable();
        details.Columns.Add("Cheie", typeof(long)); foreach (var column in new[] { "Referinta", "Tip", "Serie", "Numar" }) details.Columns.Add(column);
        details.Columns.Add("Data", typeof(DateTime)); details.Columns.Add("Valoare", typeof(decimal)); details.Columns.Add("Stare");
        details.Rows.Add(1L, "1", "intrare", "FA", "100", new DateTime(2026, 10, 1), 100m, "CONFIRMAT");
        snapshot = new ReportSnapshot(table, details, "Moneda: RON. Perioada dupa data actului. Rest reprezinta suma nealocata, nu o a doua plata.");
        // Reading Handle creates the window handle, so the grids generate columns when Filter
        // binds them.
        current = true; exportMaster.Enabled = exportDetail.Enabled = print.Enabled = true; _ = Handle; Filter();
        foreach (DataGridViewColumn c in master.Columns) if (c.Visible) c.Width = c.Name == "Partener" ? 220 : c.Name == "Tip" ? 150 : c.ValueType == typeof(DateTime) ? 100 : c.ValueType == typeof(decimal) ? 110 : 85;
        // Placed far off-screen and pumped with DoEvents so layout and painting finish before
        // DrawToBitmap.
        StartPosition = FormStartPosition.Manual; Location = new(-30000, -30000); Show(); Application.DoEvents(); PerformLayout();
        using var image = new Bitmap(Width, Height);
        DrawToBitmap(image, new Rectangle(0, 0, Width, Height));
        image.Save(Path.Combine(folder, "advances-manual.png"));
        Hide();
    }
    /// <summary>
    /// Self-test on three synthetic rows. It checks that every row survives filtering, that the
    /// search matches the diacritic partner name, and for Avizes that the INCHIS state leaves one
    /// row with its one detail and a hidden "BO_rendezett". It also checks that a changed date
    /// disables export and print, and it throws on the first failure.
    /// </summary>
    internal void TestView()
    {
        testing = true;
        var table = new DataTable();
        table.Columns.Add("Cheie", typeof(long));
        foreach (var column in new[] { "Partener", "Sens", "Tip", "Serie", "Numar" }) table.Columns.Add(column);
        foreach (var column in new[] { "Data", "Scadenta" }) table.Columns.Add(column, typeof(DateTime));
        foreach (var column in new[] { "Valoare", "BO_rendezett", "PLATI_rendezett", "Rest" }) table.Columns.Add(column, typeof(decimal));
        table.Columns.Add("Stare"); table.Columns.Add("Moneda");
        foreach (var k in new[] { 1, 2, 3 })
        {
            var alocat = k == 1 ? 121m : k == 2 ? 60m : 0m;
            table.Rows.Add((long)k, "ȘERBAN EXEMPLU SRL", "PLATA", kind == DetailedReportKind.Avizes ? "aviz" : "OP", "A", k.ToString(),
                DateTime.Today, DateTime.Today, 121m, 0m, alocat, 121m - alocat,
                kind == DetailedReportKind.Avizes ? (k == 1 ? "INCHIS" : k == 2 ? "PARTIAL" : "NEINCHIS") : "CONFIRMAT", "RON");
        }
        var details = new DataTable();
        details.Columns.Add("Cheie", typeof(long)); details.Columns.Add("Referinta"); details.Columns.Add("Valoare", typeof(decimal));
        details.Rows.Add(1L, "Factura A/100", 121m);
        snapshot = new ReportSnapshot(table, details, "Asocierea aviz-factura nu reprezinta plata.");
        current = true; exportMaster.Enabled = exportDetail.Enabled = print.Enabled = true; loadedDescription = Text; _ = Handle; Filter();
        if (master.Rows.Count != 3) throw new Exception("Advanced report list lost rows.");
        search.Text = "serban"; if (master.Rows.Count != 3) throw new Exception("Advanced report diacritic search failed.");
        if (kind == DetailedReportKind.Avizes)
        {
            linkState.SelectedIndex = 1;
            if (master.Rows.Count != 1 || detail.Rows.Count != 1 || master.Columns["BO_rendezett"]!.Visible) throw new Exception("Aviz report state/detail/header failed.");
        }
        // A screenshot is saved only when this environment variable names a folder.
        if (Environment.GetEnvironmentVariable("PLATI_PRINT_QA") is { } qa)
        {
            Directory.CreateDirectory(qa);
            StartPosition = FormStartPosition.Manual; Location = new(-30000, -30000); Show(); Application.DoEvents(); PerformLayout();
            using var image = new Bitmap(Width, Height);
            DrawToBitmap(image, new Rectangle(0, 0, Width, Height));
            image.Save(Path.Combine(qa, "report-" + kind + ".png"));
            Hide();
        }
        // Changing a criterion must run Dirty; the check below confirms the loaded data can no
        // longer be exported or printed.
        from.Value = from.Value.AddDays(1);
        if (current || master.Rows.Count != 0 || exportMaster.Enabled || print.Enabled) throw new Exception("Advanced report dirty criteria exportable.");
        Console.WriteLine("PASS " + kind + " report view; typed values; search; details; changed-criteria protection");
    }
    /// <summary>
    /// Checks that wrapping gives the expected pieces, gives the same result twice and leaves its
    /// input unchanged, and that Csv doubles embedded quotes.
    /// </summary>
    internal static void ValidateExport()
    {
        var source = new List<string> { "ABCDEFGHIJK", "", "123" };
        var wrapped = WrapLines(source, 4);
        var wrappedAgain = WrapLines(source, 4);
        if (!wrapped.SequenceEqual(["ABCD", "EFGH", "IJK", "", "123"]) || !wrapped.SequenceEqual(wrappedAgain) || source[0] != "ABCDEFGHIJK") throw new Exception("Print pagination modifies source.");
        if (Csv("A;\"B") != "\"A;\"\"B\"") throw new Exception("CSV quote escaping invalid.");
    }
}

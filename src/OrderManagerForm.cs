/*
 * Shows cash orders of one direction and lets the user reload, filter, issue, cancel, print and
 * export them. LoadRows fetches every own account and every order of that direction, and Filter
 * narrows them in memory by currency, date range, cancelled flag and search words before binding
 * them to the grid. Changing the currency or the dates calls Dirty, which empties the list until
 * the next reload. The search box and cancelled checkbox only re-run Filter. Each action checks
 * the current and busy flags, which UpdateButtons also uses to enable or disable the controls.
 */
using System.Data;
using System.Globalization;
using System.Text;

namespace Plati;

internal sealed class OrderManagerForm: Form
{
    /// <summary>
    /// direction chooses the window title and is passed to the repository when loading and adding
    /// orders.
    /// </summary>
    private readonly PaymentRepository repo; private readonly string direction;
    private readonly DataGridView grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToOrderColumns = true, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells, BackgroundColor = Color.White, EnableHeadersVisualStyles = false, ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.Navy, ForeColor = Color.White }, AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(240, 240, 235) } };
    private readonly ComboBox currency = new() { Width = 75, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly DateTimePicker from = new() { Width = 110, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddMonths(-1) };
    private readonly DateTimePicker to = new() { Width = 110, Format = DateTimePickerFormat.Short };
    private readonly TextBox search = new() { Width = 190 };
    private readonly CheckBox cancelled = new() { Text = "Include anulate", AutoSize = true };
    private readonly FlowLayoutPanel top = new() { Dock = DockStyle.Top, Height = 95, Padding = new Padding(6) };
    private readonly Button add = new() { Text = "Dispozitie noua", Width = 130 }, reload = new() { Text = "Actualizare", Width = 105 }, cancel = new() { Text = "Anulare selectie", Width = 130 }, print = new() { Text = "Listare", Width = 85 }, export = new() { Text = "Export CSV", Width = 100 };
    private readonly Label summary = new() { Dock = DockStyle.Bottom, Height = 65, Padding = new Padding(6) };
    private List<CashOrder> items = []; private List<OwnAccount> accounts = [];
    /// <summary>
    /// current is true only while items match the last successful load. busy blocks re-entry during
    /// awaits. testing stops Shown from loading real data.
    /// </summary>
    private bool current = false, busy = false, testing = false;

    public OrderManagerForm(PaymentRepository repository, string sense)
    {
        // The registration key includes the direction, so the payment and receipt windows are
        // registered under separate keys.
        repo = repository; direction = sense; ColumnVisibility.Register(grid, "orders." + sense);
        Text = sense == "PLATA" ? "Dispozitii de plata" : "Dispozitii de incasare"; Icon = Program.LoadIcon();
        Size = new Size(1200, 700); MinimumSize = new Size(900, 500); StartPosition = FormStartPosition.CenterParent; KeyPreview = true;
        currency.Items.AddRange(["RON", "EUR"]); currency.SelectedIndex = 0;
        top.Controls.AddRange([new Label{Text="Moneda", AutoSize=true}, currency, new Label{Text="Data", AutoSize=true}, from, to, cancelled, reload, new Label{Text="Cautare", AutoSize=true}, search, add, cancel, print, export]);
        Controls.Add(grid); Controls.Add(summary); Controls.Add(top);
        // Currency and dates change what must be fetched, so they invalidate the list instead of
        // re-filtering stale rows.
        currency.SelectedIndexChanged += (_, _) => Dirty(); from.ValueChanged += (_, _) => Dirty(); to.ValueChanged += (_, _) => Dirty();
        cancelled.CheckedChanged += (_, _) => Filter(); search.TextChanged += (_, _) => Filter();
        grid.SelectionChanged += (_, _) => UpdateButtons(); reload.Click += async (_, _) => await LoadRows();
        add.Click += async (_, _) => await NewOrder(); cancel.Click += async (_, _) => await CancelSelected();
        print.Click += async (_, _) => await PrintSelected(); export.Click += (_, _) => Export();
        Shown += async (_, _) => { if (!testing) await LoadRows(); };
        // F5 reloads unless a load is already running, and Ctrl+F moves focus to the search box.
        KeyDown += async (_, e) => { if (e.KeyCode == Keys.F5 && !busy) { e.Handled = true; await LoadRows(); } if (e.Control && e.KeyCode == Keys.F) { search.Focus(); e.SuppressKeyPress = true; } };
        Dirty();
    }

    private string Code => Convert.ToString(currency.SelectedItem)!;
    /// <summary>
    /// Maps the grid's current row back to its order through the hidden ID column. SingleOrDefault
    /// throws if two loaded orders share an Id.
    /// </summary>
    private CashOrder? Selected() => grid.CurrentRow?.Cells["ID"].Value is long id ? items.SingleOrDefault(x => x.Id == id) : null;
    private void UpdateButtons()
    {
        var o = Selected();
        // A new order is only allowed when an active account exists in the selected currency.
        add.Enabled = current && !busy && accounts.Any(x => x.Active && x.Currency == Code);
        cancel.Enabled = current && !busy && o is not null && !o.Cancelled;
        print.Enabled = current && !busy && o is not null;
        export.Enabled = current && !busy && grid.Rows.Count > 0;
    }
    private void Dirty() { current = false; items = []; grid.DataSource = null; summary.Text = "Actualizati lista pentru moneda si perioada selectate."; UpdateButtons(); }
    /// <summary>
    /// Disabling the top panel and the grid during awaits stops the filters and selection from
    /// changing under a running operation.
    /// </summary>
    private void Busy(bool value) { busy = value; top.Enabled = !value; grid.Enabled = !value; UpdateButtons(); }

    private async Task LoadRows()
    {
        // The busy guard means callers must call Busy(false) before LoadRows, as NewOrder and
        // CancelSelected do.
        if (busy) return;
        if (from.Value.Date > to.Value.Date) { Dirty(); summary.Text = "Interval invalid."; return; }
        // The selection and the sort are captured before Dirty clears the data source, so the user
        // keeps their place after a reload.
        var selected = Selected()?.Id; var sort = (grid.DataSource as DataView)?.Sort ?? "Data DESC, ID DESC";
        Dirty(); Busy(true);
        try
        {
            var own = await repo.OwnAccounts(); var orders = await repo.Orders(direction);
            // The form may have been closed during the awaits, and touching disposed controls
            // would throw.
            if (IsDisposed) return;
            accounts = own; items = orders; current = true; Filter(selected, sort);
        }
        catch (Exception ex) { if (!IsDisposed) { Dirty(); Dictionar.Show(this, ex.Message, "Dispozitii"); } }
        finally { if (!IsDisposed) Busy(false); }
    }

    /// <summary>
    /// Typed ID, Data, Valoare and Revizie columns make DataView sorting numeric and chronological.
    /// For example, 9 sorts before 100, which text sorting would reverse. ToDictionary throws on
    /// duplicate account Ids. Orders whose account is not in the list show "Cont neatribuit".
    /// </summary>
    internal static DataTable Table(IEnumerable<CashOrder> source, IReadOnlyList<OwnAccount> accounts)
    {
        var t = new DataTable(); t.Columns.Add("ID", typeof(long)); t.Columns.Add("Data", typeof(DateTime));
        foreach (var n in new[] { "Numar", "Persoana", "Cont", "Moneda" }) t.Columns.Add(n); t.Columns.Add("Valoare", typeof(decimal));
        t.Columns.Add("Stare"); t.Columns.Add("Explicatii"); t.Columns.Add("Revizie", typeof(int));
        var names = accounts.ToDictionary(x => x.Id, x => x.Name);
        foreach (var o in source) t.Rows.Add(o.Id, o.Date, o.Number, o.Person, names.GetValueOrDefault(o.Account, "Cont neatribuit"), o.Currency, o.Amount, o.Cancelled ? "ANULAT" : "ACTIV", o.Explanation, o.Revision);
        return t;
    }

    /// <summary>
    /// Every whitespace-separated word must occur somewhere in the number, person, explanation or
    /// account name. Matching ignores case and diacritics, so "serban" finds "Șerban". An empty
    /// query has no words, so All returns true and every row matches.
    /// </summary>
    internal static bool Matches(CashOrder order, string query, string account) => query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).All(word =>
        TextSearch.IndexOf(string.Join(" ", order.Number, order.Person, order.Explanation, account), word) >= 0);

    private void Filter(long? selected = null, string? sort = null)
    {
        // Without a successful load there is nothing to filter. When no sort is given, the grid's
        // current sort is kept, or newest first is used.
        if (!current) return; selected ??= Selected()?.Id; sort ??= (grid.DataSource as DataView)?.Sort ?? "Data DESC, ID DESC";
        var names = accounts.ToDictionary(x => x.Id, x => x.Name);
        // Unknown accounts are searched with an empty name, so the "Cont neatribuit" text shown in
        // the grid is not searchable.
        var rows = items.Where(x => x.Currency == Code && x.Date.Date >= from.Value.Date && x.Date.Date <= to.Value.Date && (cancelled.Checked || !x.Cancelled) && Matches(x, search.Text, names.GetValueOrDefault(x.Account, ""))).ToList();
        var t = Table(rows, accounts); t.DefaultView.Sort = sort; grid.DataSource = t.DefaultView;
        grid.Columns["Data"].DefaultCellStyle.Format = "dd.MM.yyyy"; grid.Columns["Valoare"].DefaultCellStyle.Format = "N2"; grid.Columns["Explicatii"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        // The first row is selected as a fallback. The loop below then moves to the previously
        // selected order if it is still visible.
        if (grid.Rows.Count > 0) grid.CurrentCell = grid.Rows[0].Cells["Numar"];
        if (selected is not null) foreach (DataGridViewRow r in grid.Rows) if ((long)r.Cells["ID"].Value == selected) { grid.CurrentCell = r.Cells["Numar"]; break; }
        // The count includes cancelled rows when they are shown, but the active count and the
        // total use only non-cancelled orders.
        summary.Text = $"Dispozitii: {rows.Count} | Active: {rows.Count(x => !x.Cancelled)} | Total activ: {rows.Where(x => !x.Cancelled).Sum(x => x.Amount):N2} {Code}\nAnulatele sunt istorice si nu produc miscari. " + (accounts.Any(x => x.Active && x.Currency == Code) ? "Moneda dispozitiei este moneda contului." : "Nu exista cont activ in aceasta moneda. Istoricul ramane disponibil.");
        UpdateButtons();
    }

    private async Task NewOrder()
    {
        // The currency is captured before any await, so the editor and the saved order use the
        // currency chosen when the button was pressed.
        if (!current || busy) return; var code = Code; bool saved = false; Busy(true);
        // The editor only receives active accounts in that currency. Saving happens through the
        // supplied callback, which adds the order with this window's direction and currency.
        try { var partners = await repo.ManualPartners(); using var f = new CashOrderEditor(accounts.Where(x => x.Active && x.Currency == code).ToList(), direction, code, i => repo.AddOrder(i.Date, i.Number, direction, i.Person, i.Amount, i.Account, i.Explanation, false, code, i.LegalKind, i.LegalPartner, i.LegalIdentity), partners); saved = f.ShowDialog(this) == DialogResult.OK; }
        catch (Exception ex) { if (!IsDisposed) Dictionar.Show(this, ex.Message, "Dispozitii"); }
        finally { if (!IsDisposed) Busy(false); }
        // The reload runs after the finally block has cleared busy, since LoadRows would otherwise
        // return at once.
        if (saved && !IsDisposed) await LoadRows();
    }
    private async Task CancelSelected()
    {
        // This guard repeats the checks made for the button, because the click can arrive after
        // the state has changed.
        var order = Selected(); if (!current || busy || order is null || order.Cancelled) return;
        if (Dictionar.Show(this, $"Anulati dispozitia {order.Number} / {order.Amount:N2} {order.Currency}?", "Dispozitii", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        Busy(true);
        // Busy is cleared before the reload in finally, so the list refreshes whether or not the
        // cancellation succeeded.
        try { await repo.CancelOrder(order); }
        catch (Exception ex) { if (!IsDisposed) Dictionar.Show(this, ex.Message, "Anulare"); }
        finally { if (!IsDisposed) { Busy(false); await LoadRows(); } }
    }
    private async Task PrintSelected()
    {
        var order = Selected(); if (!current || busy || order is null) return; Busy(true);
        // The revision is sent along with the Id, so the print request names the exact revision
        // that was loaded.
        try { var lines = await repo.OrderPrint(order.Id, order.Revision); if (!IsDisposed) PlainPrint.Preview(this, "PLATI - Dispozitie " + order.Number + " / " + order.Currency, lines, false); }
        catch (Exception ex) { if (!IsDisposed) Dictionar.Show(this, ex.Message, "Listare"); }
        finally { if (!IsDisposed) Busy(false); }
    }
    private void Export()
    {
        if (!current || busy) return;
        using var d = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = $"Dispozitii_{direction}_{Code}_{DateTime.Today:yyyyMMdd}.csv" };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        // The lines come from the grid, so the file follows the user's current filter and sort.
        // UTF8Encoding(true) writes a byte order mark.
        try { File.WriteAllLines(d.FileName, OutgoingLists.Csv(grid), new UTF8Encoding(true)); }
        catch (Exception ex) { Dictionar.Show(this, ex.Message, "Export CSV"); }
    }

    internal void Test()
    {
        // testing stops the Shown handler from replacing the test data with a repository load.
        testing = true; var today = DateTime.Today;
        accounts = [new OwnAccount(1, "Casa EUR", "", "CASA", 0, today, false, 1, true, "EUR", false, false, false)];
        currency.SelectedItem = "EUR"; current = true;
        items = [new CashOrder(1, today, "10", "PLATA", "Șerban", 100, 1, "Test", false, 1, "EUR"),new CashOrder(2, today, "2", "PLATA", "Serban", 9, 1, "Anulat", true, 2, "EUR"),new CashOrder(3, today, "3", "PLATA", "Other", 7, 2, "RON", false, 1, "RON")];
        // Reading Handle creates the window handle, so data binding fills the grid before the form
        // is ever shown.
        _ = Handle; Filter();
        // Only order 1 should be visible: order 2 is cancelled and order 3 is in RON. The test
        // also expects Add to stay disabled and Print to be enabled.
        if (grid.Rows.Count != 1 || add.Enabled || !print.Enabled || !summary.Text.Contains("100")) throw new Exception($"Disposition history: rows={grid.Rows.Count}; add={add.Enabled}; print={print.Enabled}; current={current}; selected={Selected()?.Id}; summary={summary.Text}");
        // With cancelled orders included, "serban" matches both Șerban and Serban, and "Casa"
        // matches the account name, so two rows are expected.
        cancelled.Checked = true; search.Text = "serban Casa"; if (grid.Rows.Count != 2) throw new Exception("Disposition search/cancelled history failed.");
        ((DataView)grid.DataSource!).Sort = "Valoare ASC"; if ((long)grid.Rows[0].Cells["ID"].Value != 2) throw new Exception("Disposition amount sort is textual.");
        // With the ascending amount sort, the first data line after the header is order 2, which
        // is cancelled.
        if (!OutgoingLists.Csv(grid).Skip(1).First().Contains("ANULAT")) throw new Exception("Disposition CSV order differs from grid.");
        // Moving the start date makes Dirty clear the list, and Export and Print must then be
        // disabled.
        var oldRows = items.ToList(); from.Value = today.AddDays(1);
        if (current || grid.Rows.Count != 0 || export.Enabled || print.Enabled) throw new Exception("Disposition dirty list remained exportable.");
        // When the environment variable is set, the test data is restored and a screenshot of the
        // form is saved from off-screen.
        if (Environment.GetEnvironmentVariable("PLATI_PRINT_QA") is { } shot) { from.Value = today; items = oldRows; current = true; Filter(); Directory.CreateDirectory(shot); StartPosition = FormStartPosition.Manual; Location = new Point(-30000, -30000); Show(); Application.DoEvents(); PerformLayout(); using var b = new Bitmap(Width, Height); DrawToBitmap(b, new Rectangle(0, 0, Width, Height)); b.Save(Path.Combine(shot, "eur-orders.png")); Hide(); }
        Console.WriteLine("PASS disposition currency separation; inactive account history; search; typed sort; CSV order; changed-period protection");
    }
}

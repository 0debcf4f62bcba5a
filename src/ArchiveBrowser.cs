/*
 * Keeps the last loaded rows in memory, rebuilds a filtered DataTable view of them whenever a
 * filter changes, and writes archive or restore changes back one document at a time through a
 * setter supplied by the caller. Filter controls call Render, which applies Filtered, binds the
 * grid and ends with Summary. Grid events call Summary too, except while a render is running.
 * Async button actions go through Guard, which sets busy and disables the controls, so only one
 * load or change runs at a time. Change always reloads afterwards, and TestView drives the same
 * path with fixed rows.
 */
#pragma warning disable CS8632, CS8625
using System.Data;

namespace Plati;

internal sealed class ArchiveBrowser : Form
{
    /// <summary>
    /// Returns the complete row set; Reload replaces rows with its result wholesale.
    /// </summary>
    readonly Func<Task<List<ArchiveRow>>> load;
    /// <summary>
    /// Called once per document, with true to archive or false to restore; an exception stops the
    /// batch at that document.
    /// </summary>
    readonly Func<ArchiveRow, bool, Task> change;
    /// <summary>
    /// When set, Shown does not load and Render ignores busy, so TestView can drive the filters
    /// directly.
    /// </summary>
    readonly bool testing;
    readonly DataGridView grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, MultiSelect = true, SelectionMode = DataGridViewSelectionMode.FullRowSelect, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None };
    readonly FlowLayoutPanel top = new() { Dock = DockStyle.Top, Height = 130, Padding = new Padding(6), AutoScroll = true };
    readonly TextBox search = new() { Width = 230 };
    readonly ComboBox source = Choice(new object[] { "Toate sursele", "BO", "MANUAL" });
    readonly ComboBox state = Choice(new object[] { "Toate", "Nearhivate", "Arhivate" });
    readonly ComboBox currency = Choice(new object[] { "Toate", "RON", "EUR" });
    readonly ComboBox settled = Choice(new object[] { "Toate", "Achitate", "Neachitate" });
    readonly DateTimePicker from = new() { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, Value = new(2020, 1, 1), Width = 125 };
    readonly DateTimePicker to = new() { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, Width = 125 };
    readonly Label status = new() { Dock = DockStyle.Bottom, Height = 65 };
    /// <summary>
    /// Unfiltered rows from the last load; Filtered, Selected and the totals in Summary all read
    /// it.
    /// </summary>
    List<ArchiveRow> rows = new();
    /// <summary>
    /// busy marks a Guard action in flight; rendering mutes grid events raised while the data
    /// source is rebuilt, since Render calls Summary once at its end.
    /// </summary>
    bool busy, rendering;
    /// <summary>
    /// Index 0 is always the catch-all entry, which Filtered treats as no restriction.
    /// </summary>
    static ComboBox Choice(object[] values) { ComboBox c = new() { Width = 135, DropDownStyle = ComboBoxStyle.DropDownList }; c.Items.AddRange(values); c.SelectedIndex = 0; return c; }
    public ArchiveBrowser(string title, Func<Task<List<ArchiveRow>>> loader, Func<ArchiveRow, bool, Task> setter, bool forTest = false)
    {
        load = loader; change = setter; testing = forTest;
        Text = title;
        // The visibility key depends on whether the title contains "iesire", so the two windows
        // keep separate column settings.
        ColumnVisibility.Register(grid, title.Contains("iesire") ? "archive.Facturi / storno BO de iesire" : "archive.Facturi BO de intrare / manuale si acte");
        Icon = Program.LoadIcon();
        Width = 1300; Height = 760;
        MinimumSize = new(1000, 600);
        StartPosition = FormStartPosition.CenterParent;
        Button archive = new() { Text = "Arhiveaza selectia", AutoSize = true };
        Button restore = new() { Text = "Restaureaza selectia", AutoSize = true };
        Button refresh = new() { Text = "Actualizare", AutoSize = true };
        Button all = new() { Text = "Selecteaza tot", AutoSize = true };
        Button none = new() { Text = "Deselecteaza tot", AutoSize = true };
        Button reset = new() { Text = "Reset filtre", AutoSize = true };
        top.Controls.AddRange(new Control[] { archive, restore, refresh, all, none, reset });
        top.SetFlowBreak(reset, true);
        Field("Cautare", search); Field("Sursa", source); Field("Stare", state); Field("Moneda", currency); Field("Achitare", settled); top.SetFlowBreak(settled, true);
        Field("Data document - de la", from); Field("Pana la", to);
        Controls.Add(grid); Controls.Add(status); Controls.Add(top);
        // Starts on index 1 so only unarchived documents show; reset returns to the same index.
        state.SelectedIndex = 1;
        foreach (ComboBox c in new[] { source, state, currency, settled }) c.SelectedIndexChanged += (_, _) => Render();
        search.TextChanged += (_, _) => Render(); from.ValueChanged += (_, _) => Render(); to.ValueChanged += (_, _) => Render();
        grid.SelectionChanged += (_, _) => { if (!rendering) Summary(); };
        grid.DataBindingComplete += (_, _) => { if (!rendering) Summary(); };
        all.Click += (_, _) => { grid.SelectAll(); Summary(); };
        none.Click += (_, _) => { grid.ClearSelection(); Summary(); };
        reset.Click += (_, _) => { search.Clear(); currency.SelectedIndex = settled.SelectedIndex = source.SelectedIndex = 0; state.SelectedIndex = 1; from.Checked = to.Checked = false; Render(); };
        refresh.Click += async (_, _) => await Guard(Reload);
        archive.Click += async (_, _) => await Guard(() => Change(true));
        restore.Click += async (_, _) => await Guard(() => Change(false));
        // In test mode nothing is loaded here, because TestView fills rows itself.
        Shown += async (_, _) => { if (!testing) await Guard(Reload); };
        // Closing is refused while busy, so a batch in Change cannot be cut off halfway.
        FormClosing += (_, e) => { if (busy) e.Cancel = true; };
        // Ctrl+A selects grid rows unless the search box has focus, where it keeps its text
        // meaning; F5 clicks refresh so it passes through Guard.
        KeyPreview = true; KeyDown += (_, e) => { if (e.Control && e.KeyCode == Keys.A && !search.Focused) { grid.SelectAll(); e.SuppressKeyPress = true; return; } if (e.KeyCode == Keys.F5) { refresh.PerformClick(); e.SuppressKeyPress = true; } };
    }
    /// <summary>
    /// An inverted period yields no rows instead of swapping the bounds. The upper bound is
    /// exclusive on the next day, so with to = 1 Oct any time before 2 Oct 00:00 passes. Payment
    /// compares Value and Paid exactly: index 1 keeps rows where they are equal, index 2 keeps the
    /// rest.
    /// </summary>
    IEnumerable<ArchiveRow> Filtered() => from.Checked && to.Checked && from.Value.Date > to.Value.Date ? Array.Empty<ArchiveRow>() : rows.Where(x => (source.SelectedIndex == 0 || x.Source == Convert.ToString(source.SelectedItem)) && (state.SelectedIndex == 0 || x.Archived == (state.SelectedIndex == 2)) && (currency.SelectedIndex == 0 || x.Currency == Convert.ToString(currency.SelectedItem)) && (settled.SelectedIndex == 0 || (x.Value == x.Paid) == (settled.SelectedIndex == 1)) && (!from.Checked || x.Date >= from.Value.Date) && (!to.Checked || x.Date < to.Value.Date.AddDays(1)) && OutgoingLists.Search(search.Text, new[] { x.Name, x.Partner.ToString(), x.Id.ToString(), x.Series, x.Number, x.Series + "/" + x.Number }));
    void Render()
    {
        // Outside test mode, filter changes are ignored while a Guard action runs; RenderLoaded
        // lifts this for the reload itself.
        if (busy && !testing) return;
        rendering = true;
        try
        {
            DataTable t = new();
            // Column names become grid column names: Selected reads the "Id" cell and the width
            // rule matches "Partener".
            t.Columns.Add("Id", typeof(long)); foreach (string c in new[] { "Sursa", "Tip", "Moneda", "Partener" }) t.Columns.Add(c); t.Columns.Add("Cod_partener", typeof(int)); t.Columns.Add("Serie"); t.Columns.Add("Numar"); t.Columns.Add("Data", typeof(DateTime));
            foreach (string c in new[] { "Valoare", "Achitat", "Sold" }) t.Columns.Add(c, typeof(decimal));
            t.Columns.Add("Arhivat", typeof(bool));
            // Sold is derived here as Value minus Paid; for example, 121 and 100 give 21.
            foreach (ArchiveRow r in Filtered()) t.Rows.Add(r.Id, r.Source, r.Type, r.Currency, r.Name, r.Partner, r.Series, r.Number, r.Date, r.Value, r.Paid, r.Value - r.Paid, r.Archived);
            // A fresh table is bound each time, so the grid columns are recreated and need their
            // widths and formats set again below.
            grid.DataSource = t.DefaultView;
            foreach (DataGridViewColumn c in grid.Columns) { c.Width = c.Name == "Partener" ? 240 : 100; if (c.ValueType == typeof(decimal)) c.DefaultCellStyle.Format = "N2"; if (c.ValueType == typeof(DateTime)) c.DefaultCellStyle.Format = "dd.MM.yyyy"; }
            // Clearing the selection after rebinding keeps rows hidden by a filter from staying
            // selected.
            grid.ClearSelection();
        }
        finally { rendering = false; }
        Summary();
    }
    List<ArchiveRow> Selected()
    {
        // Maps selected grid rows back to ArchiveRow by Id, so the result follows the order of the
        // loaded list.
        HashSet<long> keys = grid.SelectedRows.Cast<DataGridViewRow>().OrderBy(x => x.Index).Select(x => (long)x.Cells["Id"].Value).ToHashSet();
        return rows.Where(x => keys.Contains(x.Id)).ToList();
    }
    /// <summary>
    /// Archiving needs an unarchived row that is fully paid; restoring needs only an archived row.
    /// The EUR row with value 100 and paid 0 is therefore never eligible for archiving.
    /// </summary>
    List<ArchiveRow> Eligible(bool archive) => Selected().Where(x => x.Archived != archive && (!archive || x.Value == x.Paid)).ToList();
    void Summary()
    {
        List<ArchiveRow> selected = Selected();
        // grid.Rows.Count is the filtered count, and the currency totals sum Value over the
        // selected rows only.
        status.Text = $"Afisate: {grid.Rows.Count} / {rows.Count} | Selectate: {selected.Count} | Eligibile arhivare: {Eligible(true).Count} | Eligibile restaurare: {Eligible(false).Count}\n" + string.Join("; ", selected.GroupBy(x => x.Currency).Select(g => g.Key + ": " + g.Sum(x => x.Value).ToString("N2"))) + "\nSelecteaza tot include numai lista filtrata. Documentele BO raman nemodificate.";
    }
    /// <summary>
    /// If the form was closed while the loader was awaited, the result is dropped.
    /// </summary>
    async Task Reload() { List<ArchiveRow> next = await load(); if (IsDisposed) return; rows = next; RenderLoaded(); }
    /// <summary>
    /// Clears busy only for this render, then puts it back so the surrounding Guard still owns the
    /// flag.
    /// </summary>
    void RenderLoaded() { bool was = busy; busy = false; try { Render(); } finally { busy = was; } }
    async Task Guard(Func<Task> action)
    {
        // A second click while an action runs is dropped, not queued.
        if (busy) return;
        busy = true;
        top.Enabled = grid.Enabled = false;
        try { await action(); }
        catch (Exception ex) { Dictionar.Show(ex.Message, "Arhivare"); }
        finally
        {
            // Controls are re-enabled only while the form still exists.
            busy = false;
            if (!IsDisposed) top.Enabled = grid.Enabled = true;
        }
    }
    async Task Change(bool archive)
    {
        // selected is kept only to report how many selected documents were skipped.
        List<ArchiveRow> selected = Selected(), targets = Eligible(archive);
        if (targets.Count == 0) { Dictionar.Show("Nu exista documente selectate eligibile pentru aceasta operatie.", "Arhivare"); return; }
        string msg = $"{(archive ? "Arhivare" : "Restaurare")}: {targets.Count} documente. Omise: {selected.Count - targets.Count}.\nContinuati?";
        if (Dictionar.Show(this, msg, "Confirmare", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        // failure records progress and the document that failed; changes made before it stay
        // applied.
        int done = 0; Exception failure = null;
        // The reload runs in finally, so the grid shows the real state even after a partial batch.
        try
        {
            foreach (ArchiveRow item in targets)
            {
                // Shows live progress; Summary overwrites it after the reload.
                try { await change(item, archive); done++; status.Text = $"Procesate: {done} / {targets.Count}"; }
                catch (Exception ex) { failure = new($"Procesate: {done} / {targets.Count}. Factura {item.Series} {item.Number}; partener {item.Name}.\n" + ex.Message); break; }
            }
        }
        finally { await Reload(); }
        // Rethrown after the reload so that Guard shows the message.
        if (failure != null) throw failure;
        Dictionar.Show($"Operatie finalizata. Documente procesate: {done}.", "Arhivare");
    }
    internal void TestView()
    {
        // Fixture rows: a paid unarchived RON row, an unpaid EUR row, and an archived paid return.
        rows = new()
        {
            new(1, "BO", "intrare", "RON", 1, "Șoim SRL", "FA", "10", new DateTime(2026, 10, 1), 121m, 121m, false, new()),
            new(2, "MANUAL", "intrare", "EUR", 2, "Alt SRL", "EU", "20", new DateTime(2026, 10, 2), 100m, 0m, false, new()),
            new(3, "BO", "retur", "RON", 1, "Șoim SRL", "RT", "30", new DateTime(2026, 9, 1), -20m, -20m, true, new())
        };
        // Reading Handle creates the window handle, so binding and selection work without showing
        // the form.
        _ = Handle; Render();
        // The default state filter hides archived row 3, which leaves 2 rows.
        if (grid.Rows.Count != 2) throw new("Archive active filter failed.");
        search.Text = "soim FA/10"; if (grid.Rows.Count != 1) throw new("Archive search failed.");
        grid.SelectAll(); if (Eligible(true).Count != 1 || Eligible(false).Count != 0) throw new("Archive filtered selection failed.");
        search.Clear(); if (Selected().Count != 0) throw new("Hidden selection survived filter change.");
        // Currency index 2 leaves only the unpaid EUR row, which must not be eligible for
        // archiving.
        currency.SelectedIndex = 2; grid.SelectAll(); if (grid.Rows.Count != 1 || Eligible(true).Count != 0) throw new("Unpaid archive candidate accepted.");
        currency.SelectedIndex = 0; state.SelectedIndex = 2; grid.SelectAll(); if (Eligible(false).Count != 1) throw new("Restore selection failed.");
        // From 2 Oct to 1 Oct is an inverted period, so Filtered must return nothing.
        state.SelectedIndex = 0; from.Checked = to.Checked = true; from.Value = new(2026, 10, 2); to.Value = new(2026, 10, 1); Render();
        if (grid.Rows.Count != 0) throw new("Invalid archive period not cleared.");
        from.Checked = to.Checked = false; state.SelectedIndex = 1; Render(); grid.SelectAll(); Dictionar.Refresh(this);
        Console.WriteLine("PASS archive search/date/state/currency; filtered select-all; hidden selection cleared; unpaid exclusion; restore eligibility");
        // When this variable names a directory, the form is drawn off-screen and saved as a PNG
        // named after the current language.
        string shot = Environment.GetEnvironmentVariable("PLATI_LANGUAGE_QA");
        if (shot != null)
        {
            Directory.CreateDirectory(shot);
            StartPosition = FormStartPosition.Manual;
            Location = new(-30000, -30000);
            Show(); System.Windows.Forms.Application.DoEvents(); grid.SelectAll(); Summary(); using Bitmap b = new(Width, Height); DrawToBitmap(b, new(0, 0, Width, Height)); b.Save(Path.Combine(shot, "archive-" + Dictionar.Language + ".png")); Hide();
        }
    }
    /// <summary>
    /// Each field adds a label and then its control to the flow panel, so the order of calls sets
    /// the layout.
    /// </summary>
    void Field(string label, Control c) { top.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new(0, 5, 0, 0) }); top.Controls.Add(c); }
}

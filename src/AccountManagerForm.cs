/*
 * Lists a company's own accounts or a partner's accounts, loaded from PaymentRepository, and lets
 * the user add, edit and toggle active state. For own accounts only, the user can also tick a
 * default. Every user action runs through Guard, which locks the toolbar and grid while the
 * repository call runs and shows any error. Each successful change ends with Reload, which
 * re-reads the list and rebuilds the grid from a new DataTable. The bindingAccounts flag is raised
 * while the grid is rebound, so the checkbox handler ignores values written by the binding itself.
 * Edit opens a modal dialog and locks fields depending on whether the account is used, comes from
 * BO or belongs to a partner.
 */
using System.Data;

namespace Plati;

internal sealed class AccountManagerForm : Form
{
    private readonly PaymentRepository repo;
    /// <summary>
    /// Null means own accounts; a value switches the form to partner mode, which hides the default
    /// column and never sends a default flag.
    /// </summary>
    private readonly int? partner;
    private readonly DataGridView grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, RowHeadersVisible = false };
    private readonly FlowLayoutPanel top = new() { Dock = DockStyle.Top, Height = 45 };
    /// <summary>
    /// Replaced wholesale on each Reload; grid rows are looked up here by ID, so it must match what
    /// is currently bound.
    /// </summary>
    private List<OwnAccount> accounts = [];
    /// <summary>
    /// True only while Reload runs, so CellValueChanged does not treat rebinding as a user click.
    /// </summary>
    private bool bindingAccounts;

    public AccountManagerForm(PaymentRepository repository, int? partnerId, string name)
    {
        repo = repository;
        partner = partnerId;
        // Own and partner grids register under different keys, so their column visibility is kept
        // apart.
        ColumnVisibility.Register(grid, partner.HasValue ? "accounts.partner" : "accounts.own");
        Icon = Program.LoadIcon();
        Text = (partner.HasValue ? "Conturi partener PLATI - " : "Conturi proprii - ") + name;
        Width = 1100;
        Height = 650;
        StartPosition = FormStartPosition.CenterParent;
        var add = new Button { Text = "Adaugare", Width = 110 };
        var edit = new Button { Text = "Modificare", Width = 110 };
        var toggle = new Button { Text = "Activ / inactiv", Width = 130 };
        top.Controls.AddRange([add, edit, toggle]);
        // The fill grid is added before the bottom label and top panel so that those dock first
        // and the grid takes only the space left over.
        Controls.Add(grid);
        Controls.Add(new Label { Dock = DockStyle.Bottom, Height = 65, Text = partner.HasValue ? "Date numai in PLATI; conturile BO raman nemodificate.\nContul utilizat isi pastreaza identitatea si soldul initial; poate fi dezactivat. Istoricul ramane disponibil." : "Contul marcat BO este citit din PARAMETRI. Pot fi adaugate conturi suplimentare.\nImplicit: un cont activ pentru fiecare tip si moneda. Identitatea conturilor utilizate ramane protejata." });
        Controls.Add(top);
        // A checkbox cell stays dirty until the cell is left; committing at once makes
        // CellValueChanged fire on the click itself.
        grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (grid.IsCurrentCellDirty && grid.CurrentCell?.OwningColumn.Name == "Implicit") grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        grid.CellValueChanged += async (_, e) =>
        {
            // Also skips header cells (index -1) and partner mode, where defaults are never set.
            if (bindingAccounts || partner.HasValue || e.RowIndex < 0 || e.ColumnIndex < 0 || grid.Columns[e.ColumnIndex].Name != "Implicit")
                return;
            long id = Convert.ToInt64(grid.Rows[e.RowIndex].Cells["ID"].Value ?? 0);
            var account = accounts.Single(x => x.Id == id);
            // Reads the new checkbox state after the commit, so true means the user just ticked it
            // and false that it was cleared.
            bool selected = Convert.ToBoolean(grid.Rows[e.RowIndex].Cells["Implicit"].Value ?? false);
            await Guard(async () =>
            {
                try { await repo.SetDefaultAccount(account, selected); }
                // Reload rebuilds the grid because changing one default can change other rows of
                // the same type and currency, and after a failure it shows the stored value again.
                finally { await Reload(); }
            });
        };
        add.Click += async (_, _) => await Guard(() => Edit(null));
        edit.Click += async (_, _) => { if (Selected() is { } account) await Guard(() => Edit(account)); };
        // Toggling re-saves the selected account with every field unchanged except Active, passing
        // it as the original record.
        toggle.Click += async (_, _) => await Guard(async () =>
        {
            var account = Selected();
            if (account == null) return;
            await repo.SaveManagedAccount(partner, account, account.Name, account.Bank, account.Kind, account.Opening, account.Since, !account.Active, account.Currency);
            await Reload();
        });
        // The first load waits for Shown, so the window is already visible while the repository
        // call runs.
        Shown += async (_, _) => await Guard(Reload);
    }
    private OwnAccount? Selected()
    {
        // Returns null when there is no current row or the ID cell does not hold a long.
        if (grid.CurrentRow?.Cells["ID"].Value is not long id) return null;
        return accounts.Single(x => x.Id == id);
    }
    /// <summary>
    /// Disables input for the whole action so a second click cannot start an overlapping call.
    /// Errors show as a message instead of propagating out of the async event handler.
    /// </summary>
    private async Task Guard(Func<Task> action)
    {
        top.Enabled = grid.Enabled = false;
        try { await action(); }
        catch (Exception ex) { if (!IsDisposed) Dictionar.Show(ex.Message, "Conturi"); }
        finally { if (!IsDisposed) top.Enabled = grid.Enabled = true; }
    }
    private async Task Reload()
    {
        bindingAccounts = true;
        try
        {
            accounts = await repo.ManagedAccounts(partner);
            // The window may have been closed during the await, so a disposed grid is never
            // touched.
            if (IsDisposed) return;
            BindAccountRows();
            if (partner.HasValue) grid.Columns["Implicit"]!.Visible = false;
            // Widths are reapplied after every bind because BindAccountRows recreates all columns.
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            foreach (DataGridViewColumn c in grid.Columns) c.Width = 100;
            grid.Columns["Implicit"]!.Width = 135;
            grid.Columns["Cont"]!.Width = 260;
            grid.Columns["Banca"]!.Width = 180;
            grid.Columns["ID"]!.Width = 65;
            grid.Columns["Sold_initial"]!.DefaultCellStyle.Format = "N2";
            grid.Columns["La_data"]!.DefaultCellStyle.Format = "dd.MM.yyyy";
        }
        finally
        {
            bindingAccounts = false;
        }
    }
    /// <summary>
    /// Builds a new DataTable and rebinds it, so only the Implicit column is editable, and only in
    /// own mode.
    /// </summary>
    private void BindAccountRows()
    {
        DataTable table = new();
        foreach ((string name, Type type) in new (string, Type)[] { ("ID", typeof(long)), ("Implicit", typeof(bool)), ("Sursa", typeof(string)), ("Cont", typeof(string)), ("Banca", typeof(string)), ("Tip", typeof(string)), ("Moneda", typeof(string)), ("Sold_initial", typeof(decimal)), ("La_data", typeof(DateTime)), ("Activ", typeof(bool)), ("Folosit", typeof(bool)), ("Revizie", typeof(int)) }) table.Columns.Add(name, type);
        // Sursa is "BO" for CurrentBo, else "BO - istoric" for FromBo, else "PLATI". A Since of
        // DateTime.MinValue becomes DBNull, so the date cell shows blank.
        foreach (OwnAccount a in accounts) table.Rows.Add(a.Id, a.IsDefault, a.CurrentBo ? "BO" : a.FromBo ? "BO - istoric" : "PLATI", a.Name, a.Bank, a.Kind, a.Currency, a.Opening, a.Since == DateTime.MinValue ? DBNull.Value : a.Since, a.Active, a.Used, a.Revision);
        // Read-only is set on the data column too, so a value cannot be written through the table
        // for locked columns.
        foreach (DataColumn column in table.Columns) column.ReadOnly = partner.HasValue || column.ColumnName != "Implicit";
        // Clearing the source and columns first makes the grid regenerate its columns from the new
        // table instead of keeping old ones.
        grid.DataSource = null;
        grid.Columns.Clear();
        // The grid was created read-only; it must be writable as a whole for the per-column
        // settings below to allow ticking Implicit.
        grid.ReadOnly = false;
        grid.DataSource = table;
        foreach (DataGridViewColumn gridColumn in grid.Columns) gridColumn.ReadOnly = partner.HasValue || gridColumn.Name != "Implicit";
    }
    /// <summary>
    /// Runs the binding in both own mode and partner mode, each three times over, to check that
    /// repeated rebinding keeps the same column editability.
    /// </summary>
    internal static void TestAccountBinding()
    {
        foreach (int? testPartner in new int?[] { null, 1 })
        using (AccountManagerForm form = new(new PaymentRepository("layout-test", "", ""), testPartner, "TEST"))
        {
            // Suppresses the default handler, since setting the cell below would otherwise call
            // the repository.
            form.bindingAccounts = true;
            // The form is never shown, so the grid gets its own binding context to generate
            // columns from the DataSource.
            form.grid.BindingContext = new BindingContext();
            form.accounts = [new OwnAccount(1, "TEST", "BANK", "BANCA", decimal.Zero, DateTime.MinValue, true, 1)];
            for (int i = 0; i < 3; i++)
            {
                form.BindAccountRows();
                DataTable table = (DataTable)form.grid.DataSource!;
                // Implicit must be read-only exactly in partner mode, and Folosit must always be
                // read-only.
                if (form.grid.Columns["Implicit"]!.ReadOnly != testPartner.HasValue || !form.grid.Columns["Folosit"]!.ReadOnly)
                    throw new Exception("Account grid editability incorrect.");
                if (!testPartner.HasValue)
                {
                    table.Rows[0]["Implicit"] = true;
                    if (!(bool)table.Rows[0]["Implicit"]!) throw new Exception("Default checkbox cannot be changed.");
                }
                // Checks that writing Implicit left the Folosit value false.
                if ((bool)table.Rows[0]["Folosit"]!) throw new Exception("Used status changed by default selection.");
            }
        }
        Console.WriteLine("PASS own/partner account repeated grid binding; editable default checkbox; used status read-only");
    }
    /// <summary>
    /// With null it creates an account; otherwise it edits the given one. The grid reloads only
    /// when the dialog closes with OK.
    /// </summary>
    private async Task Edit(OwnAccount? original)
    {
        Form form = new()
        {
            Text = original == null ? "Cont nou" : "Modificare cont",
            ClientSize = new Size(620, 360),
            Icon = Program.LoadIcon(),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false
        };
        try
        {
        TableLayoutPanel panel = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(12) };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
        void Add(string label, Control c) { panel.Controls.Add(new Label { Text = label, AutoSize = true }); panel.Controls.Add(c); }
        TextBox name = new() { Text = original?.Name ?? "", Width = 350, MaxLength = 100 };
        TextBox bank = new() { Text = original?.Bank ?? "", Width = 350, MaxLength = 100 };
        ComboBox kind = new() { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
        kind.Items.AddRange(["CASA", "BANCA"]);
        // New partner accounts start as BANCA and new own accounts as CASA; in partner mode the
        // type cannot be changed.
        kind.SelectedItem = original?.Kind ?? (partner.HasValue ? "BANCA" : "CASA");
        ComboBox currency = new() { Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
        currency.Items.AddRange(["RON", "EUR"]);
        currency.SelectedItem = original?.Currency ?? "RON";
        NumericUpDown opening = new() { Width = 200, DecimalPlaces = 2, Minimum = -9999999999999999.99M, Maximum = 9999999999999999.99M, Value = original?.Opening ?? 0 };
        DateTimePicker since = new() { Width = 160, Format = DateTimePickerFormat.Short, ShowCheckBox = true };
        // DateTime.MinValue marks a missing date and leaves the box unchecked; for a new account
        // the null comparison is true, so the box starts checked.
        since.Checked = original?.Since != DateTime.MinValue;
        // The picker needs a real date even when unchecked, so today is used when there is none.
        since.Value = original == null || original.Since == DateTime.MinValue ? DateTime.Today : original.Since;
        CheckBox active = new() { Text = "Activ", Checked = original?.Active ?? true, AutoSize = true };
        CheckBox implicitAccount = new() { Text = "Implicit", Checked = original?.IsDefault ?? false, AutoSize = true };
        Add("Cont / denumire", name);
        Add("Banca", bank);
        Add("Tip cont", kind);
        Add("Moneda", currency);
        Add("Sold initial (moneda contului)", opening);
        Add("Data soldului", since);
        Add("Stare", active);
        if (!partner.HasValue) Add("Implicit", implicitAccount);
        // An inactive account cannot stay default; unticking Active clears Implicit and disables
        // it.
        active.CheckedChanged += (_, _) =>
        {
            implicitAccount.Enabled = active.Checked;
            if (!active.Checked)
                implicitAccount.Checked = false;
        };
        implicitAccount.Enabled = active.Checked;
        // A used account keeps its identity and opening balance: name, bank, type, currency,
        // balance and date are all locked.
        if (original?.Used == true) { name.ReadOnly = bank.ReadOnly = true; kind.Enabled = currency.Enabled = opening.Enabled = since.Enabled = false; }
        // BO accounts keep their name, bank, type and currency. The current BO account also cannot
        // be deactivated.
        if (original?.FromBo == true)
        {
            name.ReadOnly = bank.ReadOnly = true;
            kind.Enabled = currency.Enabled = false;
            if (original.CurrentBo) active.Enabled = false;
        }
        if (partner.HasValue) kind.Enabled = opening.Enabled = false;
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, Height = 45 };
        Button save = new() { Text = "Salvare", Width = 110 };
        // Cancel closes through its DialogResult; Save has none, so the dialog stays open until
        // saving succeeds.
        Button cancel = new() { Text = "Renunta", Width = 110, DialogResult = DialogResult.Cancel };
        buttons.Controls.AddRange([save, cancel]);
        form.Controls.Add(panel);
        form.Controls.Add(buttons);
        form.CancelButton = cancel;
        save.Click += async (_, _) =>
        {
            save.Enabled = false;
            try
            {
                // An unchecked date is saved as DateTime.MinValue. Partner accounts pass null for
                // the default flag, and own accounts pass the checkbox value.
                await repo.SaveManagedAccount(partner, original, name.Text.Trim(), bank.Text.Trim(), Convert.ToString(kind.SelectedItem)!, opening.Value, since.Checked ? since.Value.Date : DateTime.MinValue, active.Checked, Convert.ToString(currency.SelectedItem)!, partner.HasValue ? null : implicitAccount.Checked);
                // Setting OK closes the modal dialog; if saving throws, this line is skipped and
                // the user can correct the input.
                form.DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { Dictionar.Show(ex.Message, "Cont nesalvat"); }
            finally { if (!form.IsDisposed) save.Enabled = true; }
        };
        // ShowDialog blocks until the dialog closes; only a successful save triggers the reload.
        if (form.ShowDialog(this) == DialogResult.OK) await Reload();
        }
        finally { form?.Dispose(); }
    }
}

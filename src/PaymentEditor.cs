/*
 * Builds a modal editor for one partner's RON payment or receipt. It lists that partner's open
 * invoices, returns and storno documents in a grid, and keeps the act's amount, the per-row
 * allocations and the Integral checkboxes consistent with each other. The constructor validates an
 * edited entry, filters the documents and wires the events; LoadOwnAccounts must then be awaited
 * to fill the firm and partner account lists, and until it finishes SelectDefaultOwnAccount does
 * nothing. Allocation edits flow through ManualAllocationChanged into AmountFromAllocations and
 * UpdateTotal, while Repartizare runs IncludeCredits and Fill to spread the amount oldest first.
 * Save reads the grid again through Lines, which enforces each row's balance sign and limit,
 * before handing a PaymentRequest to the repository.
 */
using System.Globalization;

namespace Plati;

internal sealed class PaymentEditor : Form
{
    private readonly PaymentRepository repository;
    /// <summary>
    /// True for receipts (INCASARE), false for payments (PLATA); it picks the title, the
    /// column-visibility key and the request kind sent on save, and only receipts may end with a
    /// negative total.
    /// </summary>
    private readonly bool receipts;
    /// <summary>
    /// The entry being edited, or null for a new act; when its State is CONFIRMAT the header is
    /// locked, the amount stops following the allocations and its own line amounts are removed from
    /// each document's Paid.
    /// </summary>
    private readonly PaymentEntry? existing;
    private readonly int partner;
    /// <summary>
    /// The documents shown in the grid; Lines, ChronologicalRows and UpdateTotal look rows up here
    /// by Id, so every grid row needs exactly one matching document.
    /// </summary>
    private readonly List<Document> invoices;
    private readonly DataGridView grid = new() { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, RowHeadersVisible = false };
    /// <summary>
    /// Set while SyncFullSelections rewrites Integral cells, so CellValueChanged does not treat
    /// those writes as clicks and reallocate the row.
    /// </summary>
    private bool syncingSelections;
    /// <summary>
    /// Set while LoadOwnAccounts rebuilds the account lists, so their SelectedIndexChanged handlers
    /// and SelectDefaultOwnAccount leave the text boxes alone during Clear and reselection.
    /// </summary>
    private bool loadingAccountChoices;
    /// <summary>
    /// True after the first LoadOwnAccounts; later loads keep the current selection instead of the
    /// edited entry's stored ids and skip reloading company and partner settings.
    /// </summary>
    private bool accountChoicesLoaded;
    /// <summary>
    /// Fallback texts from company and partner settings, written back into the firm and partner account and bank boxes when a
    /// new act returns to the first, non-account list item.
    /// </summary>
    private string boFirmAccount = "";
    private string boFirmBank = "";
    private string boPartnerAccount = "";
    private string boPartnerBank = "";
    private readonly ComboBox partnerAccounts = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 }, firmAccounts = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 }, type = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 155 };
    private readonly TextBox series = new() { Width = 65, MaxLength = 25 }, number = new() { Width = 100, MaxLength = 40 }, explanation = new() { Width = 450, MaxLength = 1000 }, firmAccountBox = new() { Width = 180, MaxLength = 100 }, firmBankBox = new() { Width = 120, MaxLength = 100 };
    private readonly MissingDataTextBox partnerAccountBox = new() { Width = 180, MaxLength = 100 }, partnerBankBox = new() { Width = 120, MaxLength = 100 };
    private readonly DateTimePicker date = new() { Width = 105, Format = DateTimePickerFormat.Short }, due = new() { Width = 105, Format = DateTimePickerFormat.Short };
    /// <summary>
    /// Minimum is lowered in the constructor, since a selection with more returns than invoices
    /// gives a negative total.
    /// </summary>
    private readonly NumericUpDown amount = new() { Width = 120, DecimalPlaces = 2, Maximum = 9999999999999999.99M, ThousandsSeparator = true };
    private readonly CheckBox confirmed = new() { Text = "Confirmat", AutoSize = true }, accepted = new() { Text = "Am verificat alocarile si moneda RON.", AutoSize = true };
    private readonly Label total = new() { AutoSize = true }, unpaid = new() { AutoSize = true, Padding = new Padding(14, 8, 0, 0) };
    private readonly Button save = new() { Text = "Accepta", Width = 110 }, repartizare = new() { Text = "Repartizare", Width = 115 };

    /// <summary>
    /// Throws for entries that are opening balances, not purely RON, for another partner, or that
    /// point at documents missing from docs, so the caller must catch before showing the form.
    /// </summary>
    public PaymentEditor(PaymentRepository repo, int partnerId, string name, List<Document> docs, PartnerSettings? settings = null, PaymentEntry? edit = null, bool receiptMode = false)
    {
        // The field initializer only sets Maximum; without this the default minimum of zero would
        // reject negative totals.
        amount.Minimum = -9999999999999999.99M;
        if (edit is not null && PaymentRepository.IsOpening(edit.Request))
        {
            throw new Exception("Folositi Actualizare / Sold initial pentru corectare.");
        }
        if (edit is not null && (edit.Request.Currency != "RON" || edit.Request.ExchangeRate is not null || edit.Request.Lines.Any(l => l.Currency != "RON")))
        {
            throw new Exception("Act EUR / cu curs manual: folositi Operatii / EUR - facturi / plati / incasari.");
        }
        if (edit is not null)
        {
            if (edit.Request.Partner != partnerId)
            {
                throw new Exception("Partener diferit.");
            }
            foreach (PaymentLine l in edit.Request.Lines)
            {
                if (!docs.Any(x => x.Id == l.DocumentId))
                {
                    throw new Exception("Un document al actului nu mai este valid in BO. Verificati sursa.");
                }
            }
            if (edit.State == "CONFIRMAT")
            {
                // For a confirmed act its own allocation is taken out of Paid, so Sold shows the
                // balance before this act; a document of 50 with Paid 10 and a confirmed line of 7
                // shows Paid 3 and Sold 47.
                docs = [.. docs.Select(x => x with { Paid = x.Paid - (edit.Request.Lines.FirstOrDefault(l => l.DocumentId == x.Id)?.Amount ?? 0) })];
            }
        }
        repository = repo; receipts = receiptMode; existing = edit; partner = partnerId; ColumnVisibility.Register(grid, "editor." + (receipts ? "INCASARE" : "PLATA"));
        // Keeps this partner's RON invoices, returns and storno documents that are still open,
        // plus any document the edited act already allocates to even when its balance is now zero,
        // so every existing line has a row.
        invoices = [.. docs.Where(x => x.Partner == partner && x.Currency == "RON" && x.Type is "intrare" or "retur" or "iesire" or "storno" && (x.Value - x.Paid != 0 || edit?.Request.Lines.Any(l => l.DocumentId == x.Id) == true))];
        Icon = Program.LoadIcon();
        Text = (receipts ? "Adaugare incasare / restituire - " : "Adaugare act de plata - ") + name;
        Width = 1150; Height = 700; MinimumSize = new Size(1000, 600); StartPosition = FormStartPosition.CenterParent;
        FlowLayoutPanel top = new() { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(8) };
        // Item order matters: request Type is SelectedIndex + 1, so CHITANTA is 1 and COMPENSARE
        // is 7, and a partner setting outside 1..7 falls back to CHITANTA.
        type.Items.AddRange(["CHITANTA", "ORDIN DE PLATA", "CEC", "BILET LA ORDIN", "RIDICARE NUMERAR", "FOAIE VARSAMANT", "COMPENSARE"]); type.SelectedIndex = settings?.Type is >= 1 and <= 7 ? settings.Type.Value - 1 : 0;
        boPartnerAccount = settings?.Account ?? ""; boPartnerBank = settings?.Bank ?? ""; partnerAccountBox.Text = boPartnerAccount; partnerBankBox.Text = boPartnerBank;
        void add(string label, Control control)
        {
            Label heading = new() { Text = label, AutoSize = true, Padding = new Padding(0, 5, 0, 0) };
            if (control == amount)
            {
                heading.Font = new Font(Font, FontStyle.Bold);
                heading.ForeColor = Color.DarkBlue;
            }
            top.Controls.Add(heading);
            top.Controls.Add(control);
        }
        add("Tip", type); add("Serie", series); add("Numar", number); add("Data", date); add("Scadenta", due); top.SetFlowBreak(due, true);
        amount.Font = new Font(Font, FontStyle.Bold);
        amount.ForeColor = Color.DarkBlue;
        amount.BackColor = Color.LightYellow;
        add(receipts ? "Valoare Incasare" : "Valoare Plata", amount);
        // Spreads the amount over the rows, then moves focus to Explicatii so Enter navigation
        // continues from there.
        repartizare.Click += delegate { IncludeCredits(); explanation.Focus(); explanation.SelectAll(); }; top.Controls.Add(repartizare);
        add("Explicatii", explanation); top.SetFlowBreak(explanation, true);
        Button partnerAccountsButton = new() { Text = "Conturi partener", Width = 130 };
        // The account controls sit in a panel that no shown code makes visible; they still carry
        // the texts saved in the request and are filled by LoadOwnAccounts and
        // SelectDefaultOwnAccount.
        Panel accountDetails = new() { Visible = false };
        accountDetails.Controls.AddRange([partnerAccountBox, partnerBankBox, firmAccountBox, firmBankBox, confirmed, accepted, partnerAccounts, firmAccounts, partnerAccountsButton]);
        Controls.Add(accountDetails);
        // New receipts start confirmed and new payments as drafts; accepted starts checked, so
        // Save's confirmation check passes unless it is cleared.
        confirmed.Checked = existing is null && receipts; accepted.Checked = true;
        // Three views of the same balances: net, positive only and negative only; balances 40, 60
        // and -20 give 80, 100 and -20.
        decimal unpaidTotal = invoices.Sum(x => x.Value - x.Paid);
        decimal positiveUnpaid = invoices.Sum(x => Math.Max(0, x.Value - x.Paid));
        decimal credits = invoices.Sum(x => Math.Min(0, x.Value - x.Paid));
        Label openingTotal = new() { AutoSize = true, Font = new Font(Font, FontStyle.Bold), ForeColor = unpaidTotal == 0 ? Color.Green : Color.Red, Padding = new Padding(0, 8, 0, 0), Text = Dictionar.T("Sold total partener") + $": {unpaidTotal:N2} RON" };
        top.Controls.Add(openingTotal);
        unpaid.Font = new Font(Font, FontStyle.Bold); top.Controls.Add(unpaid); top.SetFlowBreak(unpaid, true);
        top.Controls.Add(new Label { AutoSize = true, Padding = new Padding(12, 8, 0, 0), Text = Dictionar.T("Facturi restante") + $": {positiveUnpaid:N2} RON    " + Dictionar.T("Retururi / storno") + $": {credits:N2} RON" });
        // BeginInvoke defers the focus until the Shown handling has finished, so Tip ends up
        // focused.
        if (existing is null) { amount.Value = 0; Shown += delegate { BeginInvoke(new Action(() => type.Focus())); }; }
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ID", Visible = false });
        foreach (string c in new[] { "Serie/Nr", "Data doc.", "Scadenta", "Valoare", "Achitat", "Sold" }) grid.Columns.Add(new DataGridViewTextBoxColumn { Name = c, HeaderText = c, ReadOnly = true });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Alocare", HeaderText = "Alocare" });
        // Ticking a cell allocates the row's full Sold through ApplyFullSelection; unticking
        // restores zero or the confirmed amount.
        grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Integral", HeaderText = "Integral", MinimumWidth = 100, FillWeight = 60, SortMode = DataGridViewColumnSortMode.NotSortable });
        foreach (Document x in invoices)
        {
            decimal alloc = edit?.Request.Lines.FirstOrDefault(l => l.DocumentId == x.Id)?.Amount ?? 0;
            // Integral starts ticked only when the saved allocation is non-zero and equals the
            // whole current balance.
            int row = grid.Rows.Add(x.Id, x.Series + "/" + x.Number, x.Date, x.Due, x.Value, x.Paid, x.Value - x.Paid, alloc, alloc != 0 && alloc == x.Value - x.Paid);
            // In a confirmed act, rows it already allocates cannot be toggled, so the confirmed
            // amount cannot be cleared through the checkbox.
            grid.Rows[row].Cells["Integral"].ReadOnly = edit?.State == "CONFIRMAT" && alloc != 0;
        }
        foreach (string c in new[] { "Valoare", "Achitat", "Sold", "Alocare" }) grid.Columns[c].DefaultCellStyle.Format = "N2";
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, Height = 70, Padding = new Padding(8) };
        // Hidden; it runs the same IncludeCredits as Repartizare without moving focus.
        Button include = new() { Text = "Include retururi", Width = 130, Visible = false };
        include.Click += delegate { IncludeCredits(); };
        Button cancel = new() { Text = "Renunta", DialogResult = DialogResult.Cancel, Width = 100 };
        buttons.Controls.AddRange([include, save, cancel, total]);
        Controls.Add(grid); Controls.Add(buttons); Controls.Add(top);
        partnerAccounts.Items.Add("Cont BO / introdus manual"); partnerAccounts.SelectedIndex = 0; partnerAccounts.SelectedIndexChanged += delegate
        {
            // Skipped during LoadOwnAccounts, which restores the texts itself. Choosing a managed
            // account copies its name and bank; returning to the first item restores the settings
            // texts only for new acts, so an edited entry keeps its saved texts.
            if (loadingAccountChoices) return;
            if (partnerAccounts.SelectedItem is OwnAccount own)
            {
                partnerAccountBox.Text = own.Name; partnerBankBox.Text = own.Bank;
            }
            else if (existing is null)
            {
                partnerAccountBox.Text = boPartnerAccount;
                partnerBankBox.Text = boPartnerBank;
            }
            // Texts copied from a chosen account, or belonging to a confirmed act, are locked, and
            // MoveEnter skips read-only text boxes.
            partnerAccountBox.ReadOnly = partnerBankBox.ReadOnly = partnerAccounts.SelectedItem is OwnAccount || existing?.State == "CONFIRMAT";
        };
        firmAccounts.Items.Add("Fara cont atribuit"); firmAccounts.SelectedIndex = 0; firmAccounts.SelectedIndexChanged += delegate
        {
            // Same pattern as the partner list, with the company settings as fallback texts.
            if (loadingAccountChoices) return;
            if (firmAccounts.SelectedItem is OwnAccount own)
            {
                firmAccountBox.Text = own.Name; firmBankBox.Text = own.Bank;
            }
            else if (existing is null)
            {
                firmAccountBox.Text = boFirmAccount;
                firmBankBox.Text = boFirmBank;
            }
            firmAccountBox.ReadOnly = firmBankBox.ReadOnly = firmAccounts.SelectedItem is OwnAccount || existing?.State == "CONFIRMAT";
        };
        if (edit is not null)
        {
            PaymentRequest r = edit.Request;
            Text = (edit.State == "CONFIRMAT" ? "Alocare suma neacoperita - " : "Modificare ciorna - ") + name;
            // Loaded before the type handler is attached below, so setting Tip here does not run
            // SelectDefaultOwnAccount, which returns early for existing entries anyway.
            type.SelectedIndex = r.Type - 1; series.Text = r.Series; number.Text = r.Number; date.Value = r.Date; due.Value = r.Due; amount.Value = r.Amount;
            explanation.Text = r.Explanation; partnerAccountBox.Text = r.PartnerAccount; partnerBankBox.Text = r.PartnerBank; firmAccountBox.Text = r.FirmAccount; firmBankBox.Text = r.FirmBank; confirmed.Checked = r.Confirm;
            // A confirmed act lets only the allocations change: header and account controls are
            // disabled while the grid and save stay active.
            if (edit.State == "CONFIRMAT") foreach (Control ctrl in new Control[] { type, series, number, date, due, amount, explanation, partnerAccountBox, partnerBankBox, firmAccountBox, firmBankBox, confirmed, firmAccounts, partnerAccounts, partnerAccountsButton }) ctrl.Enabled = false;
        }
        type.SelectedIndexChanged += delegate
        {
            SelectDefaultOwnAccount();
        };
        // Commits a checkbox click at once; otherwise CellValueChanged would fire only when the
        // cell loses focus and the allocation would lag behind the tick.
        grid.CurrentCellDirtyStateChanged += delegate { if (grid.IsCurrentCellDirty && grid.CurrentCell?.OwningColumn.Name == "Integral") grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        // Index -1 marks header events, and syncingSelections filters out writes made by
        // SyncFullSelections itself.
        grid.CellValueChanged += delegate(object? _, DataGridViewCellEventArgs e) { if (!syncingSelections && e.RowIndex >= 0 && e.ColumnIndex >= 0 && grid.Columns[e.ColumnIndex].Name == "Integral") ApplyFullSelection(grid.Rows[e.RowIndex]); };
        save.Click += async delegate { await Save(); };
        // Any finished cell edit, including a typed allocation, recomputes the amount for drafts
        // or only the totals for confirmed acts.
        grid.CellEndEdit += delegate { ManualAllocationChanged(); };
        // Unparseable text in Alocare is reported with a message instead of the grid raising an
        // exception.
        grid.DataError += delegate(object? _, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; Dictionar.Show("Introduceti o suma numerica valida."); };
        // Final refresh so labels and Integral boxes match the loaded allocations before the form
        // is shown.
        amount.ValueChanged += delegate { UpdateTotal(); }; CancelButton = cancel; UpdateTotal();
    }

    /// <summary>
    /// Returns false when current is not in the Enter order, so the caller can handle the key;
    /// otherwise focuses the next usable control in the cyclic order and returns true even if none
    /// qualifies. Hidden, disabled, unselectable and read-only text controls are skipped.
    /// </summary>
    internal bool MoveEnter(Control current, bool backwards)
    {
        Control[] order = [type, series, number, date, due, amount, repartizare, explanation, partnerAccountBox, partnerBankBox, firmAccountBox, firmBankBox, confirmed, accepted, partnerAccounts, firmAccounts, save];
        int index = Array.IndexOf(order, current);
        if (index < 0) return false;
        for (int offset = 1; offset <= order.Length; offset++)
        {
            // Adding order.Length before the modulo keeps the index non-negative going backwards:
            // with 17 controls, one step back from type (0) gives (0 - 1 + 17) % 17 = 16, which is
            // save.
            Control next = order[(index + (backwards ? -offset : offset) + order.Length) % order.Length];
            if (next.Visible && next.Enabled && next.CanSelect && next is not TextBoxBase { ReadOnly: true })
            {
                next.Focus();
                if (next is TextBoxBase text)
                {
                    text.SelectAll();
                }
                // NumericUpDown is not a TextBoxBase, so its text is selected separately to let
                // typing replace the whole value.
                if (next is NumericUpDown value)
                {
                    value.Select(0, value.Text.Length);
                }
                return true;
            }
        }
        return true;
    }

    /// <summary>
    /// Shows the form far offscreen and walks the Enter sequence from the amount to Accepta,
    /// throwing on the first wrong focus.
    /// </summary>
    internal void TestEnterFlow()
    {
        ShowInTaskbar = false; StartPosition = FormStartPosition.Manual; Location = new Point(-20000, -20000); Show(); Application.DoEvents();
        if (existing is null && !type.Focused) throw new Exception("New payment did not focus Tip.");
        if (partnerAccountBox.Visible || confirmed.Visible || firmAccounts.Visible) throw new Exception("Account details section remains visible.");
        amount.Focus();
        if (!InputNavigation.HandleEnter(amount, false) || !repartizare.Focused) throw new Exception("Amount Enter did not reach allocation button.");
        repartizare.PerformClick();
        if (!explanation.Focused) throw new Exception("Allocation did not advance to explanation.");
        partnerAccountBox.ReadOnly = partnerBankBox.ReadOnly = firmAccountBox.ReadOnly = firmBankBox.ReadOnly = true;
        Control expected = explanation;
        // At most ten steps, so a cycle that never reaches save ends in the failure below instead
        // of looping.
        for (int step = 0; step < 10 && !save.Focused; step++)
        {
            if (!InputNavigation.HandleEnter(expected, false)) throw new Exception("Payment Enter sequence interrupted.");
            expected = ActiveControl!;
        }
        if (!save.Focused) throw new Exception("Payment Enter sequence did not finish at Accepta.");
        Hide(); Console.WriteLine("PASS amount -> allocation -> explanation -> remaining inputs -> Accepta; read-only fields skipped");
    }

    /// <summary>
    /// Maps Tip to the kind of firm account used by default: CHITANTA uses CASA, indexes 1 to 5 use
    /// BANCA, and COMPENSARE gets null, meaning no firm account.
    /// </summary>
    private string? DefaultAccountKind
    {
        get
        {
            return type.SelectedIndex == 0 ? "CASA" : type.SelectedIndex is >= 1 and <= 5 ? "BANCA" : null;
        }
    }

    /// <summary>
    /// Runs only for new acts, after the account lists are loaded and outside a reload.
    /// </summary>
    private void SelectDefaultOwnAccount()
    {
        if (!accountChoicesLoaded || loadingAccountChoices || existing is not null)
        {
            return;
        }
        string? kind = DefaultAccountKind;
        if (kind is null)
        {
            // Resetting the index makes the handler restore the settings texts first, then Clear
            // empties them.
            firmAccounts.SelectedIndex = 0; firmAccountBox.Clear(); firmBankBox.Clear(); return;
        }
        // An account of the right kind already chosen is kept, so switching from ORDIN DE PLATA to
        // CEC does not replace it with the default.
        if (firmAccounts.SelectedItem is OwnAccount selected && selected.Kind == kind)
        {
            return;
        }
        OwnAccount? defaultAccount = firmAccounts.Items.OfType<OwnAccount>().FirstOrDefault(x => x.Kind == kind && x.IsDefault && x.Active);
        // The reset makes the handler restore the settings texts; selecting the default then
        // overwrites them with the account's name and bank.
        firmAccounts.SelectedIndex = 0;
        if (defaultAccount is not null)
        {
            firmAccounts.SelectedItem = defaultAccount;
        }
        else
        {
            // Set directly because the reset raises no event when the first item was already
            // selected.
            firmAccountBox.Text = boFirmAccount; firmBankBox.Text = boFirmBank;
        }
    }

    /// <summary>
    /// Fills the firm list with three accounts and checks that a bank type selects 1002 over 1001,
    /// CHITANTA switches to the CASA account 1003 through the type handler, and COMPENSARE clears
    /// the selection.
    /// </summary>
    internal void TestDefaultOwnSelection()
    {
        firmAccounts.Items.Clear(); firmAccounts.Items.Add("Fara cont atribuit");
        firmAccounts.Items.Add(new OwnAccount(1001, "BO", "BANK", "BANCA", 0, DateTime.MinValue, true, 1, false, "RON", true, true, false));
        firmAccounts.Items.Add(new OwnAccount(1002, "MY DEFAULT", "BANK", "BANCA", 0, DateTime.MinValue, true, 1, false, "RON", false, false, true));
        firmAccounts.Items.Add(new OwnAccount(1003, "CASH DEFAULT", "", "CASA", 0, DateTime.MinValue, true, 1, false, "RON", false, false, true));
        firmAccounts.SelectedIndex = 0; accountChoicesLoaded = true;
        type.SelectedIndex = 1; SelectDefaultOwnAccount();
        if ((firmAccounts.SelectedItem as OwnAccount)?.Id != 1002) throw new Exception("Selected default bank was overridden by BO.");
        type.SelectedIndex = 0; if ((firmAccounts.SelectedItem as OwnAccount)?.Id != 1003) throw new Exception("Cash default not selected.");
        type.SelectedIndex = 6; if (firmAccounts.SelectedIndex != 0) throw new Exception("Compensation inherited a cash account.");
        Console.WriteLine("PASS hidden default bank/cash selection and compensation account handling");
    }

    /// <summary>
    /// Builds a form over three documents of partner 1 and one of partner 2 and traces the
    /// allocation arithmetic; balances are 40 for document 1 (50 minus 10 paid), -20 for return 2
    /// and 60 for document 3, in chronological order 1, 2, 3.
    /// </summary>
    internal static void TestDebtDefaults()
    {
        List<Document> docs = [new Document(3, 1, "TEST", "intrare", "", "3", "2026-03-01", "", "", 60, 0, "RON"), new Document(1, 1, "TEST", "intrare", "", "1", "2026-01-01", "", "", 50, 10, "RON"), new Document(2, 1, "TEST", "retur", "", "2", "2026-02-01", "", "", -20, 0, "RON"), new Document(99, 2, "OTHER", "intrare", "", "99", "2026-01-01", "", "", 999, 0, "RON")];
        using PaymentEditor f = new(new PaymentRepository("layout-test", "", ""), 1, "TEST", docs);
        // Document 99 belongs to another partner, so only three rows remain.
        if (f.partnerAccountBox.Text != "" || f.partnerBankBox.Text != "" || f.amount.Value != 0 || f.grid.Rows.Count != 3) throw new Exception("New payment defaults or partner filter incorrect.");
        if (f.confirmed.Checked || !f.accepted.Checked) throw new Exception("New payment must remain a draft until Confirma ciorna.");
        f.TestEnterFlow();
        DataGridViewRow first = f.grid.Rows.Cast<DataGridViewRow>().Single(r => Convert.ToInt64(r.Cells["ID"].Value) == 1), third = f.grid.Rows.Cast<DataGridViewRow>().Single(r => Convert.ToInt64(r.Cells["ID"].Value) == 3), credit = f.grid.Rows.Cast<DataGridViewRow>().Single(r => Convert.ToInt64(r.Cells["ID"].Value) == 2);
        credit.Cells["Integral"].Value = true;
        if (f.amount.Value != -20) throw new Exception("Credit-first selection total incorrect.");
        credit.Cells["Integral"].Value = false;
        if (f.amount.Value != 0) throw new Exception("Credit deselection total incorrect.");
        first.Cells["Integral"].Value = true;
        // Full selection uses Sold, 50 - 10 = 40, not the document's value of 50.
        if (f.amount.Value != 40 || Convert.ToDecimal(first.Cells["Alocare"].Value) != 40) throw new Exception("Full selection must allocate remaining balance, not original invoice value.");
        third.Cells["Integral"].Value = true; credit.Cells["Integral"].Value = true;
        // 40 + 60 - 20 = 80 equals the opening balance, so Neachitat is 0 and shown green.
        if (f.amount.Value != 80 || f.unpaid.ForeColor != Color.Green) throw new Exception("Selected invoices/credit did not update payment total.");
        credit.Cells["Integral"].Value = false;
        if (f.amount.Value != 100) throw new Exception("Unchecking credit did not update total.");
        first.Cells["Integral"].Value = false;
        if (f.amount.Value != 60 || Convert.ToDecimal(first.Cells["Alocare"].Value) != 0) throw new Exception("Unchecking invoice did not clear allocation.");
        third.Cells["Alocare"].Value = 10M;
        f.ManualAllocationChanged();
        if (f.amount.Value != 10 || Convert.ToBoolean(third.Cells["Integral"].Value) || f.unpaid.ForeColor != Color.Red) throw new Exception("Partial allocation/full checkbox synchronization failed.");
        // IncludeCredits with amount 30: positive balances total 100, so the return takes its full
        // -20; Fill then spreads 30 + 20 = 50 oldest first, giving 40 to document 1 and 10 to
        // document 3, and the amount stays 30.
        f.amount.Value = 30; f.IncludeCredits();
        List<PaymentLine> lines = f.Lines();
        if (lines.Single(x => x.DocumentId == 1).Amount != 40 || lines.Single(x => x.DocumentId == 3).Amount != 10 || lines.Single(x => x.DocumentId == 2).Amount != -20 || f.amount.Value != 30) throw new Exception("Chronological allocation changed.");
        // A draft must keep its saved header texts and amount rather than take settings or
        // defaults.
        PaymentEntry draft = new(10, 1, "CIORNA", new PaymentRequest(1, 1, "", "N", DateTime.Today, DateTime.Today, 7, "", "OLD PART", "OLD BANK", "OLD FIRM", "OLD BANK", false, [])); using PaymentEditor savedDraft = new(new PaymentRepository("layout-test", "", ""), 1, "TEST", docs, edit: draft);
        if (savedDraft.amount.Value != 7 || savedDraft.partnerAccountBox.Text != "OLD PART" || savedDraft.firmAccountBox.Text != "OLD FIRM" || savedDraft.confirmed.Checked) throw new Exception("Saved draft headers were overwritten.");
        PaymentEntry confirmedEntry = draft with { State = "CONFIRMAT", Request = draft.Request with { Confirm = true, Lines = [new PaymentLine(1, 50, 7, "RON")] } };
        using PaymentEditor confirmed = new(new PaymentRepository("layout-test", "", ""), 1, "TEST", docs, edit: confirmedEntry);
        // The confirmed line of 7 on document 1 leaves Sold at 47, so Integral is unticked yet
        // must still be read-only.
        if (!confirmed.grid.Rows.Cast<DataGridViewRow>().Single(r => Convert.ToInt64(r.Cells["ID"].Value) == 1).Cells["Integral"].ReadOnly || confirmed.amount.Value != 7) throw new Exception("Existing confirmed allocation is not protected.");
        // When this environment variable names a folder, a screenshot of the form is saved there.
        string? qa = Environment.GetEnvironmentVariable("PLATI_PAYMENT_QA");
        if (qa is not null)
        {
            Directory.CreateDirectory(qa);
            f.Show();
            Application.DoEvents();
            f.type.Focus();
            Dictionar.Refresh(f);
            Application.DoEvents();
            using Bitmap image = new(f.Width, f.Height); f.DrawToBitmap(image, new Rectangle(0, 0, f.Width, f.Height)); image.Save(Path.Combine(qa, $"payment-{Dictionar.Language}.png"));
            f.Hide();
        }
        Console.WriteLine("PASS zero new amount; initial type focus; hidden account controls; partner isolation; full/partial/credit selection; automatic totals; draft/confirmed snapshots preserved");
    }

    /// <summary>
    /// Must be awaited after construction; until it completes SelectDefaultOwnAccount returns at
    /// once. It throws when an account the act refers to is not in the loaded list.
    /// </summary>
    public async Task LoadOwnAccounts()
    {
        // Prefers the account currently chosen; on the first load it falls back to the ids stored
        // in the edited request, and after that a first-item selection stays unselected.
        long? selectedFirm = (firmAccounts.SelectedItem as OwnAccount)?.Id ?? (accountChoicesLoaded ? null : existing?.Request.FirmAccountId);
        long? selectedPartner = (partnerAccounts.SelectedItem as OwnAccount)?.Id ?? (accountChoicesLoaded ? null : existing?.Request.PartnerAccountId);
        // Current texts are captured before the lists are rebuilt and written back at the end, so
        // a reload keeps manual edits.
        string draftPartnerAccount = partnerAccountBox.Text, draftPartnerBank = partnerBankBox.Text, draftOwnAccount = firmAccountBox.Text, draftOwnBank = firmBankBox.Text;
        // Only a new act's first load reads company and partner settings; they replace the
        // captured texts and become the fallbacks used by the list handlers.
        if (!accountChoicesLoaded && existing is null)
        {
            Dictionary<string, string> company = await repository.Company();
            boFirmAccount = PaymentRepository.BoCompanyAccount(company);
            boFirmBank = company.GetValueOrDefault("FIRMA.BANCA", "");
            PartnerSettings settings = await repository.GetPartnerSettings(partner);
            boPartnerAccount = settings.Account; boPartnerBank = settings.Bank; draftPartnerAccount = boPartnerAccount; draftPartnerBank = boPartnerBank; draftOwnAccount = boFirmAccount; draftOwnBank = boFirmBank;
        }
        List<OwnAccount> accounts = await repository.OwnAccounts();
        var partnerAccountList = await repository.ManagedAccounts(partner);
        if (!accountChoicesLoaded && existing is null)
        {
            // For COMPENSARE the kind is null, so no account matches and no firm account is
            // preselected. The default is looked up among the RON accounts offered below.
            OwnAccount? defaultOwn = accounts.FirstOrDefault(x => x.Kind == DefaultAccountKind && x.Currency == "RON" && x.IsDefault && x.Active);
            if (defaultOwn is not null)
            {
                selectedFirm = defaultOwn.Id; draftOwnAccount = defaultOwn.Name; draftOwnBank = defaultOwn.Bank;
            }
        }
        // The form may have closed during the awaits; stop without touching its controls.
        if (IsDisposed)
        {
            return;
        }
        loadingAccountChoices = true;
        try
        {
        firmAccounts.Items.Clear(); firmAccounts.Items.Add("Fara cont atribuit");
        // Only RON accounts are offered; an inactive one stays only when it is the act's current
        // account.
        foreach (OwnAccount account in accounts.Where(a => a.Currency == "RON" && (a.Active || a.Id == selectedFirm))) firmAccounts.Items.Add(account);
        firmAccounts.SelectedIndex = 0;
        // A selected id missing from the rebuilt list throws, and the finally block still clears
        // the loading flag.
        if (selectedFirm is not null) firmAccounts.SelectedItem = firmAccounts.Items.OfType<OwnAccount>().FirstOrDefault(a => a.Id == selectedFirm) ?? throw new Exception("Contul actului nu mai exista.");
        partnerAccounts.Items.Clear(); partnerAccounts.Items.Add("Cont BO / introdus manual");
        foreach (OwnAccount account in partnerAccountList.Where(a => a.Currency == "RON" && (a.Active || a.Id == selectedPartner))) partnerAccounts.Items.Add(account);
        partnerAccounts.SelectedIndex = 0;
        if (selectedPartner is not null) partnerAccounts.SelectedItem = partnerAccounts.Items.OfType<OwnAccount>().FirstOrDefault(a => a.Id == selectedPartner) ?? throw new Exception("Contul partenerului nu mai exista.");
        // The handlers were suppressed, so texts and read-only states are applied here explicitly.
        partnerAccountBox.Text = draftPartnerAccount; partnerBankBox.Text = draftPartnerBank; firmAccountBox.Text = draftOwnAccount; firmBankBox.Text = draftOwnBank;
        partnerAccountBox.ReadOnly = partnerBankBox.ReadOnly = partnerAccounts.SelectedItem is OwnAccount || existing?.State == "CONFIRMAT";
        firmAccountBox.ReadOnly = firmBankBox.ReadOnly = firmAccounts.SelectedItem is OwnAccount || existing?.State == "CONFIRMAT";
        accountChoicesLoaded = true;
        }
        finally
        {
            loadingAccountChoices = false;
        }
    }

    /// <summary>
    /// Reads Alocare into request lines, skipping zeros; empty cells count as 0, while text that
    /// does not parse in the current culture or an amount outside the row's balance throws.
    /// UpdateTotal, ManualAllocationChanged and Save rely on these exceptions to detect bad
    /// allocations.
    /// </summary>
    private List<PaymentLine> Lines()
    {
        List<PaymentLine> result = [];
        foreach (DataGridViewRow row in grid.Rows)
        {
            if (!decimal.TryParse(AllocationText(row), NumberStyles.Number, CultureInfo.CurrentCulture, out decimal value)) throw new Exception("Alocare invalida.");
            if (value == 0) continue;
            long id = Convert.ToInt64(row.Cells["ID"].Value);
            // Single throws unless exactly one document has the row's Id.
            Document x = invoices.Single(x => x.Id == id);
            if (!WithinBalance(value, x.Value - x.Paid))
            {
                throw new Exception("Alocarea depaseste soldul sau are semnul gresit. Retururile se aloca negativ.");
            }
            result.Add(new PaymentLine(id, x.Value, value, "RON"));
        }
        return result;
    }

    /// <summary>
    /// The text of a row's Alocare cell; a cell left empty reads as 0.
    /// </summary>
    private static string AllocationText(DataGridViewRow row) => Convert.ToString(row.Cells["Alocare"].Value) is { Length: > 0 } text ? text : "0";

    /// <summary>
    /// A positive balance accepts amounts in (0, balance], a negative one amounts in [balance, 0),
    /// and a zero balance accepts nothing; balance 40 takes 40 but not 41 or -5, balance -20 takes
    /// -20 but not -25.
    /// </summary>
    internal static bool WithinBalance(decimal value, decimal balance)
    {
        return balance > 0 ? value > 0 && value <= balance : balance < 0 && value < 0 && value >= balance;
    }

    private IEnumerable<DataGridViewRow> ChronologicalRows()
    {
        // Sorts by the document's date parsed with the invariant culture, unparseable dates last,
        // ties by Id; both allocation passes walk rows in this order so the oldest documents are
        // settled first.
        return grid.Rows.Cast<DataGridViewRow>().OrderBy(row => DateTime.TryParse(invoices.Single(x => x.Id == Convert.ToInt64(row.Cells["ID"].Value)).Date, CultureInfo.InvariantCulture, out DateTime date) ? date : DateTime.MaxValue).ThenBy(row => Convert.ToInt64(row.Cells["ID"].Value));
    }

    /// <summary>
    /// Spreads the amount over rows of its own sign and leaves the other side's allocations as they
    /// are: a negative amount goes to return and storno rows, a positive or zero one to invoices,
    /// and the opposite side's allocations are added back to the sum to spread.
    /// </summary>
    private void Fill()
    {
        // Commits a cell still being typed so the loops read its value.
        grid.EndEdit();
        if (amount.Value < 0)
        {
            decimal allocatedCredits = 0;
            foreach (DataGridViewRow row in ChronologicalRows())
            {
                if (Convert.ToDecimal(row.Cells["Sold"].Value) <= 0) continue;
                // Invoice rows must already hold non-negative allocations; otherwise the fill
                // stops with a message and changes nothing.
                if (!decimal.TryParse(AllocationText(row), out decimal value) || value < 0) { Dictionar.Show("Verificati alocarile pozitive."); return; }
                allocatedCredits += value;
            }
            // Amount -30 with no invoice allocation leaves -30; credit rows of -20 and -15 then
            // receive -20 and -10.
            decimal invoiceAmount = amount.Value - allocatedCredits;
            foreach (DataGridViewRow row in ChronologicalRows())
            {
                decimal balance = Convert.ToDecimal(row.Cells["Sold"].Value);
                if (balance >= 0) continue;
                // Math.Max caps each row at its negative balance; once the remainder reaches 0
                // every later row gets 0.
                decimal value = Math.Max(balance, invoiceAmount); row.Cells["Alocare"].Value = value; invoiceAmount -= value;
            }
            UpdateTotal();
            return;
        }
        decimal allocatedRefunds = 0;
        foreach (DataGridViewRow row in ChronologicalRows())
        {
            if (Convert.ToDecimal(row.Cells["Sold"].Value) >= 0) continue;
            // Return rows must hold zero or negative allocations, else the fill stops without
            // changes.
            if (!decimal.TryParse(AllocationText(row), out decimal value) || value > 0) { Dictionar.Show("Verificati alocarile negative."); return; }
            allocatedRefunds += value;
        }
        // Subtracting the negative refund total enlarges the sum for invoices: amount 30 with a
        // return of -20 spreads 50.
        decimal amountRemaining = amount.Value - allocatedRefunds;
        foreach (DataGridViewRow row in ChronologicalRows())
        {
            decimal balance = Convert.ToDecimal(row.Cells["Sold"].Value);
            if (balance <= 0) continue;
            // Each invoice gets the lesser of its balance and what remains, so one row may be
            // partial and later rows get 0.
            decimal value = Math.Min(balance, amountRemaining); row.Cells["Alocare"].Value = value; amountRemaining -= value;
        }
        UpdateTotal();
    }

    private void IncludeCredits()
    {
        // Zero on any type but COMPENSARE clears every allocation; for COMPENSARE a zero amount
        // still offsets returns against invoices.
        if (amount.Value == 0 && type.SelectedIndex != 6)
        {
            foreach (DataGridViewRow row in grid.Rows) row.Cells["Alocare"].Value = 0M;
            UpdateTotal();
            return;
        }
        // A negative amount only fills the credit rows, keeping the invoice allocations.
        if (amount.Value < 0) { Fill(); return; }
        // Returns are allocated only as far as open invoices can absorb them: invoices of 40 and
        // 60 absorb a return of -20 fully, invoices of 10 would let only -10 through. Fill then
        // spreads the amount plus these credits over the invoices.
        decimal creditRemaining = grid.Rows.Cast<DataGridViewRow>().Sum(row => Math.Max(0, Convert.ToDecimal(row.Cells["Sold"].Value)));
        foreach (DataGridViewRow row in ChronologicalRows())
        {
            decimal balance = Convert.ToDecimal(row.Cells["Sold"].Value);
            if (balance >= 0) continue;
            decimal value = Math.Min(-balance, creditRemaining); row.Cells["Alocare"].Value = -value; creditRemaining -= value;
        }
        Fill();
    }

    /// <summary>
    /// Ticking sets the allocation to the row's full Sold; unticking restores 0, or the confirmed
    /// line's amount for a confirmed act.
    /// </summary>
    private void ApplyFullSelection(DataGridViewRow row)
    {
        long id = Convert.ToInt64(row.Cells["ID"].Value);
        decimal confirmedAllocation = existing?.State == "CONFIRMAT"
            ? existing.Request.Lines.FirstOrDefault(l => l.DocumentId == id)?.Amount ?? 0
            : 0;
        row.Cells["Alocare"].Value = Convert.ToBoolean(row.Cells["Integral"].Value)
            ? Convert.ToDecimal(row.Cells["Sold"].Value)
            : confirmedAllocation;
        ManualAllocationChanged();
    }

    /// <summary>
    /// Ticks exactly the rows whose allocation is non-zero and equals Sold and unticks the rest;
    /// returns early when the column is absent or a sync is already running.
    /// </summary>
    private void SyncFullSelections()
    {
        if (syncingSelections || !grid.Columns.Contains("Integral"))
            return;
        syncingSelections = true;
        try
        {
            foreach (DataGridViewRow row in grid.Rows)
            {
                bool full = decimal.TryParse(Convert.ToString(row.Cells["Alocare"].Value), NumberStyles.Number, CultureInfo.CurrentCulture, out decimal allocated) && allocated != 0 && allocated == Convert.ToDecimal(row.Cells["Sold"].Value);
                if (Convert.ToBoolean(row.Cells["Integral"].Value) != full)
                    row.Cells["Integral"].Value = full;
            }
        }
        finally
        {
            syncingSelections = false;
        }
    }

    /// <summary>
    /// Drafts and new acts derive the amount from the allocations; confirmed acts keep their amount
    /// and only refresh the labels. An invalid allocation also just refreshes the labels, which
    /// then show the check prompt.
    /// </summary>
    private void ManualAllocationChanged()
    {
        try
        {
            if (existing?.State != "CONFIRMAT")
                AmountFromAllocations();
            else
                UpdateTotal();
        }
        catch
        {
            UpdateTotal();
        }
    }

    /// <summary>
    /// Sets the amount to the sum of valid allocations; the range check avoids NumericUpDown's
    /// out-of-range exception when the sum exceeds the control's limits.
    /// </summary>
    private void AmountFromAllocations()
    {
        if (existing?.State == "CONFIRMAT") return;
        decimal value = Lines().Sum(x => x.Amount);
        if (value < amount.Minimum || value > amount.Maximum) throw new Exception("Valoarea alocarilor nu poate fi folosita pentru acest act.");
        // UpdateTotal is called directly because ValueChanged fires only when the value actually
        // changes.
        amount.Value = value; UpdateTotal();
    }

    /// <summary>
    /// Neachitat moves the partner's opening balance toward zero by the amount without crossing it:
    /// a balance of 80 gives 70 for amount 10 and 0 for 100, and -20 with amount -5 gives -15.
    /// </summary>
    private void UpdateTotal()
    {
        SyncFullSelections();
        decimal openingBalance = invoices.Sum(x => x.Value - x.Paid);
        decimal unpaidAmount = openingBalance >= 0
            ? Math.Max(0, openingBalance - amount.Value)
            : Math.Min(0, openingBalance - amount.Value);
        unpaid.Text = Dictionar.T("Neachitat") + $": {unpaidAmount:N2} RON";
        unpaid.ForeColor = unpaidAmount == 0
            ? Color.Green
            : Color.Red;
        // Nealocat / avans is the part of the amount not placed on any row; if Lines throws, the
        // label shows a prompt instead.
        try { decimal value = Lines().Sum(x => x.Amount); total.Text = $"Alocat: {value:N2}    Nealocat / avans: {amount.Value - value:N2}"; }
        catch { total.Text = "Verificati alocarile."; }
    }

    /// <summary>
    /// Every failure is shown as a message and the dialog stays open; on success DialogResult
    /// closes it.
    /// </summary>
    private async Task Save()
    {
        try
        {
            if (series.Text.Trim() == PaymentRepository.OpeningSeries) throw new Exception("Folositi Actualizare / Sold initial pentru corectare.");
            // EndEdit commits a value still being typed so Lines reads it.
            grid.EndEdit(); if (confirmed.Checked && !accepted.Checked) throw new Exception("Verificati alocarile si moneda inainte de confirmare. Puteti salva o ciorna.");
            decimal allocatedTotal = Lines().Sum(x => x.Amount);
            // Magnitudes are compared so negative receipts are covered too: allocations of 50 on
            // an amount of 30 prompt to raise the amount to 50, and declining cancels the save
            // with nothing changed.
            if (existing?.State != "CONFIRMAT" && Math.Abs(allocatedTotal) > Math.Abs(amount.Value))
            {
                if (MessageBox.Show(this, Dictionar.T("Alocarile depasesc valoarea actului. Actualizati valoarea actului din alocari?"), Dictionar.T("Confirmare"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes) return;
                AmountFromAllocations();
            }
            // Lines is read again after a possible amount update, so the saved lines are checked
            // once more; account ids are null when the first list item is selected.
            PaymentRequest req = new(partner, type.SelectedIndex + 1, series.Text.Trim(), number.Text.Trim(), date.Value.Date, due.Value.Date, amount.Value, explanation.Text, partnerAccountBox.Text, partnerBankBox.Text, firmAccountBox.Text, firmBankBox.Text, confirmed.Checked, Lines(), (firmAccounts.SelectedItem as OwnAccount)?.Id, receipts ? "INCASARE" : "PLATA", (partnerAccounts.SelectedItem as OwnAccount)?.Id, "RON", null);
            // Only receipts may have a negative net total.
            if (!receipts && req.Amount < 0) throw new Exception("Total negativ: selectati si facturi de achitat sau debifati retururile.");
            PaymentRepository.Validate(req);
            // A new confirmed act other than COMPENSARE (Type 7) needs a firm account, normally
            // chosen by SelectDefaultOwnAccount.
            if (existing is null && req.Confirm && req.Type != 7 && req.FirmAccountId is null) throw new Exception("Lipseste contul propriu implicit activ. Setati contul CASA sau BANCA in Administrare / Actualizare / Conturi proprii - casa / banca.");
            if (MessageBox.Show(this, Dictionar.T(req.Confirm ? "Finalizati tranzactia?" : "Salvati ciorna? Plata va fi inregistrata numai dupa Confirma ciorna."), Dictionar.T("Confirmare"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes) return;
            // Save is disabled during the await so a second click cannot send the request again;
            // DialogResult is set only after the repository call returns.
            save.Enabled = false; await repository.Save(req, false, existing?.Id ?? 0, existing?.Revision ?? 0, existing?.State == "CONFIRMAT"); DialogResult = DialogResult.OK;
        }
        catch (Exception ex) { Dictionar.Show(ex.Message, "Plata nu a fost salvata"); }
        finally { if (!IsDisposed) save.Enabled = true; }
    }
}

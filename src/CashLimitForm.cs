/*
 * Edits cash-limit settings in three tabs, one each for the daily RON ceilings and company type,
 * per-partner classification, and a EUR rate per day, all backed by a string dictionary read from
 * and written to PaymentRepository. When the form is shown it loads the stored settings into
 * `original`, fills the inputs and partner list, and then LoadPartner and LoadRate read from that
 * same dictionary as the selection changes. Save builds a new dictionary from the controls, hands
 * both dictionaries to the repository, and reloads `original`. TestView checks the legal defaults
 * and the till-warning boundaries, and can save a screenshot.
 */
using System.Diagnostics;
using System.Globalization;
namespace Plati;
/// <summary>
/// Holds one control per setting, and every lookup reads the cached `original` rather than calling
/// the repository again.
/// </summary>
sealed class CashLimitForm : Form
{
    /// <summary>
    /// Repository that every load and save goes through; the form receives it and does not create
    /// it.
    /// </summary>
    readonly PaymentRepository repo;
    /// <summary>
    /// Keyed by CashLimits Id, and the key written to storage is "CASH.LIMIT." plus that Id.
    /// </summary>
    readonly Dictionary<string, NumericUpDown> inputs = new();
    /// <summary>
    /// Settings as last read from the repository, which LoadPartner and LoadRate query and Save
    /// passes along as the baseline; it stays empty until the Shown handler fills it.
    /// </summary>
    Dictionary<string, string> original = new();
    readonly ComboBox company = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 330 };
    readonly ComboBox partner = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 500 };
    readonly ComboBox category = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 330 };
    readonly DateTimePicker rateDate = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 160 };
    readonly NumericUpDown rate = new NumericUpDown { DecimalPlaces = 6, Minimum = 0, Maximum = 100000, Width = 180 };
    readonly CheckBox instalments = new CheckBox { Text = "Contract legal de vanzare cu plata in rate (persoana fizica)", AutoSize = true };
    readonly Button save = new Button { Text = "Salvare", AutoSize = true };
    /// <summary>
    /// With forTest set, the Shown handler loads nothing, so the inputs keep their legal defaults
    /// for TestView.
    /// </summary>
    internal CashLimitForm(PaymentRepository repository, bool forTest = false)
    {
        repo = repository;
        Text = "Limite numerar";
        Icon = Program.LoadIcon();
        Size = new Size(1020, 850);
        MinimumSize = new Size(800, 650);
        StartPosition = FormStartPosition.CenterParent;
        TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        TabPage limitsPage = new TabPage("Plafoane RON");
        TabPage partnerPage = new TabPage("Tip partener");
        TabPage ratePage = new TabPage("Curs BNR");
        tabs.TabPages.AddRange(new[] { limitsPage, partnerPage, ratePage });
        Controls.Add(tabs);
        // With two columns, each label and its input fill one row, so adding them in pairs keeps
        // them aligned.
        TableLayoutPanel limits = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 2, Padding = new Padding(12) };
        limits.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 72));
        limits.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28));
        foreach ((string key, string label, decimal legalMax) in CashLimits.Values)
        {
            limits.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 8, 0, 0) });
            // The minimum is 0.01, so a ceiling can never be zero, and each input starts at its
            // legal maximum until stored values replace it.
            NumericUpDown input = new NumericUpDown { DecimalPlaces = 2, Minimum = 0.01M, Maximum = 100000000, ThousandsSeparator = true, Width = 180, Value = legalMax };
            inputs[key] = input;
            limits.Controls.Add(input);
        }
        limits.Controls.Add(new Label { Text = "Tip societate proprie", AutoSize = true });
        company.Items.AddRange(new object[] { "NORMAL", "RETAIL", "CASHCARRY" });
        company.SelectedIndex = 0;
        limits.Controls.Add(company);
        limitsPage.Controls.Add(limits);
        FlowLayoutPanel people = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(15) };
        people.Controls.Add(new Label { Text = "Clasificarea se salveaza numai in PLATI; datele BO nu se modifica.", AutoSize = true });
        category.Items.AddRange(new object[] { "NORMAL", "CASHCARRY", "PF" });
        category.SelectedIndex = 0;
        people.Controls.AddRange(new Control[] { partner, category, instalments });
        partnerPage.Controls.Add(people);
        partner.SelectedIndexChanged += (_, _) => LoadPartner();
        FlowLayoutPanel rates = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(15) };
        rates.Controls.Add(new Label { Text = "Cursul oficial BNR de la data operatiei: RON pentru 1 EUR. Nu este cursul comercial al facturii.", MaximumSize = new Size(850, 0), AutoSize = true });
        rates.Controls.AddRange(new Control[] { rateDate, rate });
        rateDate.ValueChanged += (_, _) => LoadRate();
        ratePage.Controls.Add(rates);
        Label source = new Label
        {
            Dock = DockStyle.Top,
            Height = 115,
            Padding = new Padding(10),
            Text = "Legea 70/2015, art. 1, 3, 4, 4^2, 5, 9; verificat 29.10.2026\nSe verifica actele CHITANTA confirmate, dispozitiile CASA si chitantele BO. Ciornele si anulatele nu consuma plafonul. Buget comun pentru toate conturile CASA din baza selectata.\nControlul acopera sursele mentionate; bonurile POS si alte operatii BO nu sunt incluse automat. Soldul final este avertizare; exceptiile legale se verifica separat."
        };
        Controls.Add(source);
        FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(8) };
        Button cancel = new Button { Text = "Renunta", AutoSize = true, DialogResult = DialogResult.Cancel };
        Button defaults = new Button { Text = "Valori legale", AutoSize = true };
        Button law = new Button { Text = "Legea 70/2015", AutoSize = true };
        buttons.Controls.AddRange(new Control[] { save, defaults, law, cancel });
        Controls.Add(buttons);
        CancelButton = cancel;
        defaults.Click += (_, _) =>
        {
            // Restores every ceiling to the legal value in the table, but leaves the company type,
            // partners and rates as they are.
            foreach ((string key, _, decimal legalMax) in CashLimits.Values) inputs[key].Value = legalMax;
        };
        law.Click += (_, _) =>
        {
            // Opens the page through the shell, and any failure is reported in a message instead
            // of being rethrown.
            try { Process.Start(new ProcessStartInfo("https://legislatie.just.ro/Public/DetaliiDocument/304521") { UseShellExecute = true }); }
            catch (Exception ex) { Dictionar.Show(this, ex.Message); }
        };
        save.Click += async (_, _) => await Save();
        Shown += async (_, _) =>
        {
            if (forTest) return;
            // Save stays disabled while loading so it cannot run before `original` is filled.
            save.Enabled = false;
            try
            {
                // `original` has to be loaded before partners are added, because selecting a
                // partner reads from it.
                original = await repo.CashSettings();
                // Stored values are parsed with the invariant culture, matching the format Save
                // writes; an unparsable value, or one outside 0.01..100000000, throws and ends in
                // the catch below, which closes the window.
                foreach ((string key, _, _) in CashLimits.Values)
                    if (original.TryGetValue("CASH.LIMIT." + key, out string? saved))
                        inputs[key].Value = decimal.Parse(saved, CultureInfo.InvariantCulture);
                company.SelectedItem = original.GetValueOrDefault("CASH.COMPANY", "NORMAL");
                partner.Items.AddRange((await repo.ManualPartners()).Cast<object>().ToArray());
                LoadRate();
            }
            catch (Exception ex) { Dictionar.Show(this, ex.Message); Close(); }
            finally { if (!IsDisposed) save.Enabled = true; }
        };
    }
    /// <summary>
    /// Assumes the form was built with forTest, so the inputs still hold their defaults.
    /// </summary>
    internal void TestView()
    {
        foreach ((string key, _, decimal legalMax) in CashLimits.Values)
            if (inputs[key].Value != legalMax)
                throw new Exception("Legal default missing.");
        // Boundary checks: with no settings, 50000.01 RON must produce a warning and exactly 50000
        // must not, and a RETAIL company at 500000 must not.
        if (string.IsNullOrEmpty(PaymentRepository.CashTillWarning(new Dictionary<string, string>(), 50000.01M, "RON", DateTime.Today)) ||
            !string.IsNullOrEmpty(PaymentRepository.CashTillWarning(new Dictionary<string, string>(), 50000M, "RON", DateTime.Today)) ||
            !string.IsNullOrEmpty(PaymentRepository.CashTillWarning(new Dictionary<string, string> { ["CASH.COMPANY"] = "RETAIL" }, 500000M, "RON", DateTime.Today)))
            throw new Exception("Till warning thresholds failed.");
        string? folder = Environment.GetEnvironmentVariable("PLATI_CASH_QA");
        if (folder != null)
        {
            Directory.CreateDirectory(folder);
            StartPosition = FormStartPosition.Manual;
            // The window is placed far off screen so it can be drawn to a bitmap without appearing
            // to the user.
            Location = new Point(-20000, -20000);
            ShowInTaskbar = false;
            Show();
            // DoEvents lets the form lay out and paint before it is captured.
            Application.DoEvents();
            Dictionar.Refresh(this);
            using Bitmap image = new Bitmap(Width, Height);
            DrawToBitmap(image, new Rectangle(0, 0, Width, Height));
            image.Save(Path.Combine(folder, "cash-limits-" + Dictionar.Language + ".png"));
            Hide();
        }
        Console.WriteLine("PASS cash limits UI defaults and till warning boundaries");
    }
    void LoadPartner()
    {
        // Returns if no partner is selected, and a partner with no stored entries shows NORMAL and
        // an unchecked box.
        if (partner.SelectedItem is not CustomerChoice item) return;
        category.SelectedItem = original.GetValueOrDefault("CASH.PARTNER." + item.Id, "NORMAL");
        instalments.Checked = original.GetValueOrDefault("CASH.INSTALMENTS." + item.Id) == "1";
    }
    void LoadRate()
    {
        // Missing or unparsable rates show as 0; parsed values are clamped to 0..100000 so
        // assigning them cannot throw.
        rate.Value = decimal.TryParse(original.GetValueOrDefault(CashLimits.RateKey(rateDate.Value.Date)), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value) ? Math.Clamp(value, rate.Minimum, rate.Maximum) : 0;
    }
    async Task Save()
    {
        save.Enabled = false;
        try
        {
            // Every ceiling is written with two decimals in the invariant culture, so 5000 becomes
            // "5000.00" whatever the user's locale.
            Dictionary<string, string> next = inputs.ToDictionary(x => "CASH.LIMIT." + x.Key, x => x.Value.Value.ToString("0.00", CultureInfo.InvariantCulture));
            next["CASH.COMPANY"] = Convert.ToString(company.SelectedItem) ?? "NORMAL";
            // Only the partner currently selected is written; other partners are left out of
            // `next`.
            if (partner.SelectedItem is CustomerChoice item)
            {
                next["CASH.PARTNER." + item.Id] = Convert.ToString(category.SelectedItem) ?? "NORMAL";
                next["CASH.INSTALMENTS." + item.Id] = instalments.Checked ? "1" : "0";
            }
            // A zero rate means no rate for that day and adds no key; a nonzero one is stored with
            // six decimals under the day's key.
            if (rate.Value > 0) next[CashLimits.RateKey(rateDate.Value.Date)] = rate.Value.ToString("0.000000", CultureInfo.InvariantCulture);
            await repo.SaveCashSettings(original, next);
            // Reloading makes the next save and lookups use what the repository now holds.
            original = await repo.CashSettings();
            Dictionar.Show(this, "Setari salvate.", "Limite numerar");
        }
        catch (Exception ex) { Dictionar.Show(this, ex.Message, "Setari nesalvate"); }
        finally { if (!IsDisposed) save.Enabled = true; }
    }
}
/// <summary>
/// Static table of limits and helpers for the keys and names used by the cash checks.
/// </summary>
static class CashLimits
{
    internal const string Source = "Legea 70/2015, art. 1, 3, 4, 4^2, 5, 9; verificat 29.10.2026";
    /// <summary>
    /// Row order here sets the order of the rows on screen, and LegalMax is both the starting value
    /// and the target of the reset button.
    /// </summary>
    internal static readonly (string Key, string Label, decimal LegalMax)[] Values =
    {
        ("PAY_PERSON", "Plati PJ / partener / zi", 5000M),
        ("PAY_DAY", "Plati PJ / total zi", 10000M),
        ("RECEIVE_PERSON", "Incasari PJ / partener / zi", 5000M),
        ("CC_PAY", "Plati cash and carry / partener / zi", 10000M),
        ("CC_DAY", "Plati cash and carry / total zi", 10000M),
        ("CC_RECEIVE", "Incasari proprii cash and carry / partener / zi", 10000M),
        ("PF", "Persoane fizice / persoana / zi", 10000M),
        ("ADVANCE", "Avans spre decontare / persoana / zi", 5000M),
        ("TILL", "Sold casa la sfarsitul zilei - standard", 50000M),
        ("TILL_RETAIL", "Sold casa - supermarket / hipermarket / cash and carry", 500000M)
    };
    /// <summary>
    /// The key is "CASH.BNR." followed by the date as eight digits for year, month and day, so each
    /// day has its own rate entry.
    /// </summary>
    internal static string RateKey(DateTime date) => "CASH.BNR." + date.ToString("yyyyMMdd");
    /// <summary>
    /// Only the purposes TRANSFER and SALARIU return true, and the match is exact and
    /// case-sensitive.
    /// </summary>
    internal static bool Exempt(string purpose) => purpose is "TRANSFER" or "SALARIU";
    /// <summary>
    /// Trims, upper-cases invariantly and collapses any run of whitespace into one space, so "  ab
    /// cd " becomes "AB CD".
    /// </summary>
    internal static string Identity(string name) => string.Join(" ", name.Trim().ToUpperInvariant().Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
}

/*
 * Collects a cash order in a modal dialog and exposes each entered value through a read-only
 * property. The fields are operation kind, partner, identifier, own account, date, number, person,
 * amount and explanation. Clicking save runs the checks in order and stops at the first failure
 * with a message. If all pass, it awaits the optional saveOrder callback, which reads those
 * properties from the dialog itself. While the callback runs, the inputs and buttons are disabled,
 * and a shared saving flag blocks both a second click and closing the form. A failed save shows
 * the exception message and leaves the dialog open for correction.
 */
namespace Plati;

sealed class CashOrderEditor : Form {
    private readonly ComboBox account;
    private readonly DateTimePicker date;
    private readonly TextBox number, person, explanation;
    private readonly NumericUpDown amount;
    private readonly ComboBox legalKind, legalPartner; private readonly TextBox legalIdentity;
    /// <summary>
    /// Codes line up by position with the items added to legalKind. An unselected index of -1 is
    /// mapped to 0, which gives PF.
    /// </summary>
    internal string LegalKind => new[] { "PF", "GOODS", "ADVANCE", "TRANSFER", "SALARIU", "LOAN" }[Math.Max(0, legalKind.SelectedIndex)];
    /// <summary>
    /// Only the GOODS kind yields a partner id; any other kind gives null even if a partner is
    /// still selected.
    /// </summary>
    internal int? LegalPartner => LegalKind == "GOODS" ? (legalPartner.SelectedItem as CustomerChoice)?.Id : null;
    /// <summary>
    /// When no identifier is typed, the trimmed person name is returned instead.
    /// </summary>
    internal string LegalIdentity => string.IsNullOrWhiteSpace(legalIdentity.Text) ? Person : legalIdentity.Text.Trim();
    internal DateTime Date => date.Value.Date;
    internal string Number => number.Text.Trim();
    internal string Person => person.Text.Trim();
    internal string Explanation => explanation.Text.Trim();
    internal decimal Amount => amount.Value;
    internal long Account => ((OwnAccount)account.SelectedItem).Id;

    internal CashOrderEditor(List<OwnAccount> accounts, string direction, string currency, Func<CashOrderEditor, Task>? saveOrder = null, List<CustomerChoice>? legalPartners = null) {
        Text = "Dispozitie de " + direction + " / " + currency; Icon = Program.LoadIcon(); ClientSize = new(650, 560); StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        // The first account is preselected; with an empty list the save button starts disabled.
        account = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 340 }; account.Items.AddRange([.. accounts.Cast<object>()]); if (account.Items.Count > 0) account.SelectedIndex = 0;
        // The amount minimum of 0.01 means a zero or negative amount can never be entered.
        date = new() { Format = DateTimePickerFormat.Short, Width = 140 }; number = new() { Width = 240, MaxLength = 40 }; person = new() { Width = 340, MaxLength = 100 }; explanation = new() { Width = 340, Height = 85, Multiline = true, MaxLength = 1000 }; amount = new() { Width = 200, DecimalPlaces = 2, Minimum = .01M, Maximum = 9999999999999999.99M, Value = .01M };
        legalKind = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 340 }; legalKind.Items.AddRange(["Persoana fizica - bunuri / servicii", "Partener BO - bunuri / servicii", "Avans spre decontare", "Transfer banca / casa proprie", "Salarii / drepturi de personal", "Imprumut / finantare persoana fizica"]); legalKind.SelectedIndex = 0;
        // The partner list can be used only while the GOODS kind is selected, matching the rule in
        // LegalPartner.
        legalPartner = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 340 }; legalPartner.Items.AddRange([.. (legalPartners ?? [])]); legalPartner.Enabled = false; legalKind.SelectedIndexChanged += (_, _) => legalPartner.Enabled = LegalKind == "GOODS";
        legalIdentity = new() { Width = 340, MaxLength = 100 };
        TableLayoutPanel fields = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new(12) }; fields.ColumnStyles.Add(new(SizeType.Absolute, 170));
        void Row(string title, Control c) { fields.Controls.Add(new Label { Text = title, AutoSize = true, Padding = new(0, 5, 0, 0) }); fields.Controls.Add(c); }
        Row("Tip operatie", legalKind); Row("Partener BO", legalPartner); Row("Identificator persoana", legalIdentity); Row("Cont propriu / " + currency, account); Row("Data", date); Row("Numar", number); Row("Persoana", person); Row("Valoare / " + currency, amount); Row("Explicatii", explanation);
        Controls.Add(fields);
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, Height = 45, Padding = new(6) };
        Button confirm = new() { Text = "Salvare", Width = 110, Enabled = accounts.Count > 0 }, cancel = new() { Text = "Renunta", Width = 110, DialogResult = DialogResult.Cancel };
        buttons.Controls.AddRange([confirm, cancel]); Controls.Add(buttons); CancelButton = cancel;
        // Cancelling FormClosing while saving keeps Escape, the cancel button or the close box
        // from closing the dialog in the middle of a save.
        var saving = false; FormClosing += (_, e) => { if (saving) e.Cancel = true; };
        confirm.Click += async (_, _) => {
            if (saving) return;
            if (LegalKind == "GOODS" && LegalPartner == null) { Dictionar.Show(this, "Selectati un partener."); return; }
            // This checks the raw textbox, so the Person fallback in LegalIdentity does not
            // satisfy the rule for PF or ADVANCE.
            if ((LegalKind is "PF" or "ADVANCE") && string.IsNullOrWhiteSpace(legalIdentity.Text)) { Dictionar.Show(this, "Completati identificatorul persoanei (CNP sau cod intern unic)."); return; }
            if (Number.Length == 0) { Dictionar.Show(this, "Completati numarul dispozitiei."); return; }
            if (account.SelectedItem is not OwnAccount selected || !selected.Active || selected.Currency != currency) { Dictionar.Show(this, "Selectati un cont activ in moneda dispozitiei."); return; }
            // DateTime.MinValue marks an account with no opening date. Otherwise an order dated
            // before that day is rejected, with the time of day ignored on both sides.
            if (selected.Since != DateTime.MinValue && Date < selected.Since.Date) { Dictionar.Show(this, "Data dispozitiei precede soldul initial al contului."); return; }
            // The flag is cleared before DialogResult is set because that assignment closes the
            // form, which the FormClosing handler would otherwise cancel.
            saving = true; fields.Enabled = buttons.Enabled = false; try { if (saveOrder != null) await saveOrder(this); saving = false; DialogResult = DialogResult.OK; }
            catch (Exception ex) { Dictionar.Show(this, ex.Message, "Dispozitie nesalvata"); }
            finally { saving = false; if (!IsDisposed) fields.Enabled = buttons.Enabled = true; }
        };
    }
}

/*
 * Offers a dialog that edits the bank-form details for a single printout, plus self-tests for the
 * bank-form mapping and rendering. The dialog builds BankPrintData once from the saved snapshot
 * and fills one text box per detail. Preview copies that data with the edited, trimmed values and
 * passes the copy to BankFormLayout.Preview, so the saved act is never written. BankFormTests
 * changes one header dictionary step by step, rebuilds BankPrintData after each change, checks how
 * payer and beneficiary are chosen and where bank data falls back, and renders every form kind in
 * three states and in values-only mode. It also requires both oversized text and non-bank act
 * types to be refused.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
namespace Plati;
internal sealed class BankFormEditor : Form
{
    /// <summary>
    /// Built once, at construction. Preview only ever applies `with` to it, so every preview starts
    /// again from the saved values plus the current text boxes.
    /// </summary>
    private readonly BankPrintData original;
    /// <summary>
    /// Keys passed to Add must match the keys the preview handler reads back. A mismatched key
    /// throws KeyNotFoundException at preview time, and the handler's catch turns it into a
    /// message.
    /// </summary>
    private readonly Dictionary<string, TextBox> fields = new();
    private readonly CheckBox urgent = new() { Text = "Transfer urgent", AutoSize = true };
    public BankFormEditor(PaymentPrintSnapshot snapshot)
    {
        original = BankPrintData.From(snapshot);
        Icon = Program.LoadIcon();
        Text = "Model bancar - " + original.Title; Width = 850; Height = 780;
        MinimumSize = new Size(750, 600); StartPosition = FormStartPosition.CenterParent;
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 2, Padding = new Padding(12) };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Each call adds a label and then its text box. In the two-column table these land in the
        // same row: caption in the 210-wide column, box in the stretching column.
        void Add(string key, string caption, string text)
        {
            panel.Controls.Add(new Label { Text = caption, AutoSize = true, Padding = new Padding(0, 5, 0, 0) });
            var t = new TextBox { Text = text, Dock = DockStyle.Fill, MaxLength = 1000 }; fields[key] = t; panel.Controls.Add(t);
        }
        Add("pn", "Platitor / emitent", original.Payer.Name); Add("pf", "Cod fiscal platitor", original.Payer.Fiscal); Add("pa", "Adresa platitor", original.Payer.Address);
        Add("pi", "IBAN platitor", original.Payer.Iban); Add("pb", "Banca platitor", original.Payer.Bank); Add("pc", "BIC platitor", original.Payer.Bic);
        Add("bn", "Beneficiar", original.Beneficiary.Name); Add("bf", "Cod fiscal beneficiar", original.Beneficiary.Fiscal); Add("ba", "Adresa beneficiar", original.Beneficiary.Address);
        Add("bi", "IBAN beneficiar", original.Beneficiary.Iban); Add("bb", "Banca beneficiar", original.Beneficiary.Bank); Add("bc", "BIC beneficiar", original.Beneficiary.Bic);
        // The evidence number always starts empty instead of coming from the saved data, so it has
        // to be typed for each printout.
        Add("issue", "Locul emiterii", original.IssuePlace); Add("pay", "Locul platii", original.PayPlace); Add("holder", "IBAN posesor", original.HolderIban); Add("ref", "Reprezentand / referinta", original.Reference); Add("evidence", "Numar evidenta (Trezorerie)", "");
        // Only OP forms have a transfer-type box, so the checkbox is disabled for other kinds. It
        // is still read into the copy, where it stays unchecked.
        urgent.Enabled = original.Kind == BankFormKind.OP; panel.Controls.Add(urgent); Controls.Add(panel);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 45, FlowDirection = FlowDirection.RightToLeft };
        // The close button returns Cancel and is also the CancelButton below, so Esc closes the
        // dialog the same way.
        var ok = new Button { Text = "Inchide", DialogResult = DialogResult.Cancel }; var preview = new Button { Text = "Previzualizare", Width = 140 };
        var setup = new Button { Text = "Calibrare", Width = 110 };
        // Calibration works on the unedited original, not on the current text boxes. Its errors
        // are shown in a message and do not leave the handler.
        setup.Click += (_, _) => { try { BankCalibration.Edit(this, original); } catch (Exception x) { Dictionar.Show(x.Message, "Calibrare"); } };
        // With right-to-left flow, the first control added (close) ends up rightmost.
        buttons.Controls.AddRange(new Control[] { ok, preview, setup }); Controls.Add(buttons);
        // The top label and bottom buttons are added after the Fill panel, so they take their
        // edges first and the panel gets the space left between them.
        Controls.Add(new Label { Dock = DockStyle.Top, Height = 65, Text = $"{original.Title} | {original.Amount:N2} RON | {PaymentPrintLayout.State(snapshot)}\nDatele suplimentare sunt numai pentru aceasta listare; actul salvat nu se modifica.\nModel de completare dupa referinte CEC Bank / Libra Bank." });
        CancelButton = ok;
        preview.Click += (_, _) => {
            try {
                // Every field is trimmed. The result replaces both parties and the extra details
                // on a copy, while amount, kind and snapshot are kept from the original.
                // Validation failures and oversized text from drawing surface as exceptions and
                // are shown as a message.
                var candidate = original with {
                    Payer = new BankParty(fields["pn"].Text.Trim(), fields["pf"].Text.Trim(), fields["pa"].Text.Trim(), fields["pi"].Text.Trim(), fields["pb"].Text.Trim(), fields["pc"].Text.Trim()),
                    Beneficiary = new BankParty(fields["bn"].Text.Trim(), fields["bf"].Text.Trim(), fields["ba"].Text.Trim(), fields["bi"].Text.Trim(), fields["bb"].Text.Trim(), fields["bc"].Text.Trim()),
                    IssuePlace = fields["issue"].Text.Trim(), PayPlace = fields["pay"].Text.Trim(), HolderIban = fields["holder"].Text.Trim(),
                    Reference = fields["ref"].Text.Trim(), Urgent = urgent.Checked, Evidence = fields["evidence"].Text.Trim()
                };
                BankFormLayout.Preview(this, candidate);
            } catch (Exception x) { Dictionar.Show(x.Message, "Model bancar"); }
        };
    }
}
internal static class BankFormTests
{
    internal static void Run()
    {
        // Amount-in-words checks run first, because every rendered form below prints amounts in
        // words.
        RomanianMoney.Test();
        var row = new Dictionary<string, string> {
            {"ID","123"},{"REVIZIE","1"},{"TIP_ACT","2"},{"SENS","PLATA"},{"STARE","CONFIRMAT"},{"ARHIVAT","0"},
            {"SERIE","TEST"},{"NUMAR","12345678"},{"DATA_ACT","2026-10-27"},{"DATA_SCAD","2026-11-27"},{"MONEDA","RON"},{"VALOARE","275.50"},
            {"PARTENER","BENEFICIAR EXEMPLU SRL"},{"CONT_FIRMA_SNAPSHOT","RO10 BREL 0101 0101 0101 0101"},{"CONT_PART_SNAPSHOT","RO20 BREL 0202 0202 0202 0102"},
            {"BANCA_FIRMA_SNAPSHOT","BANCA PLATITORULUI"},{"BANCA_PART_SNAPSHOT","BANCA BENEFICIARULUI"},{"EXPLICATII","FACTURA 111 / 01.10.2026"}
        };
        var snapshot = new PaymentPrintSnapshot(row, new Dictionary<string, string> {
            {"FIRMA.NUME","EMITENT EXEMPLU SRL"},{"FIRMA.COD_FISCAL","1234567"},{"FIRMA.ADRESA","STRADA EXEMPLU NR. 1, BUCURESTI"}
        }, new List<Dictionary<string, string>>());
        // Covers four cases: two directions, each with a positive and a negative amount. The
        // company must be payer for a PLATA with a positive amount or an INCASARE with a negative
        // one, and otherwise the partner must be payer. For example, INCASARE with -275.50 gives
        // companyPays true, so the company is payer. The amount must come out as 275.50 in every
        // case.
        foreach (var direction in new[] { "PLATA", "INCASARE" })
        foreach (decimal multiplier in new[] { 1m, -1m })
        {
            row["SENS"] = direction;
            row["VALOARE"] = (275.50m * multiplier).ToString(System.Globalization.CultureInfo.InvariantCulture);
            var candidate = BankPrintData.From(snapshot);
            bool companyPays = direction == "PLATA" ? multiplier > 0 : multiplier < 0;
            if (candidate.Payer.Name != (companyPays ? "EMITENT EXEMPLU SRL" : "BENEFICIAR EXEMPLU SRL") ||
                candidate.Beneficiary.Name != (companyPays ? "BENEFICIAR EXEMPLU SRL" : "EMITENT EXEMPLU SRL") ||
                candidate.Amount != 275.50m) throw new Exception("Bank form payer/refund mapping failed.");
        }
        row["SENS"] = "PLATA"; row["VALOARE"] = "275.50";
        // Partner tax code and address fields are added. The expected address joins street and
        // locality with a comma, and the saved partner account must win over PART_CONT_BO.
        row["PART_COD_FISCAL"] = "RO7654321"; row["PART_ADRESA"] = "Strada 10"; row["PART_LOCALITATE"] = "Buzau"; row["PART_JUDET"] = "Buzau";
        // FIRMA.CONT holds a placeholder value, and the fallback check below expects it never to
        // reach the payer IBAN.
        row["PART_CONT_BO"] = "BO-CONT"; row["PART_BANCA_BO"] = "BO-BANK"; snapshot.Company["FIRMA.CONT"] = "<cont>"; snapshot.Company["FIRMA.BANCA"] = "BO-FIRM-BANK";
        var bo = BankPrintData.From(snapshot);
        if (bo.Beneficiary.Fiscal != "RO7654321" || bo.Beneficiary.Address != "Strada 10, Buzau" || bo.Beneficiary.Iban != row["CONT_PART_SNAPSHOT"])
            throw new Exception("BO partner identity / saved bank precedence failed.");
        // Saved accounts and banks are cleared on a copy of the header. The payer IBAN must then
        // stay empty, while the payer bank comes from FIRMA.BANCA and the beneficiary account and
        // bank come from the PART_*_BO fields.
        var empty = new Dictionary<string,string>(row){["CONT_FIRMA_SNAPSHOT"]="",["BANCA_FIRMA_SNAPSHOT"]="",["CONT_PART_SNAPSHOT"]="",["BANCA_PART_SNAPSHOT"]=""};
        var fallback = BankPrintData.From(snapshot with { Header = empty });
        if (fallback.Payer.Iban != "" || fallback.Payer.Bank != "BO-FIRM-BANK" || fallback.Beneficiary.Iban != "BO-CONT" || fallback.Beneficiary.Bank != "BO-BANK")
            throw new Exception("BO bank fallback / placeholder protection failed.");
        Console.WriteLine("PASS BO partner tax/address; bank fallback; saved account preserved; placeholder rejected");
        // When this environment variable is set, rendered pages are saved as PNG files in that
        // folder; otherwise nothing is written.
        string? shotDir = Environment.GetEnvironmentVariable("PLATI_PRINT_QA");
        foreach (BankFormKind kind in Enum.GetValues<BankFormKind>())
        {
            // The act type is set from the enum's integer value, so each BankFormKind is built
            // through From.
            row["TIP_ACT"] = ((int)kind).ToString();
            var data = BankPrintData.From(snapshot) with { IssuePlace = "BUCURESTI", PayPlace = "BUCURESTI",
                Beneficiary = new BankParty("BENEFICIAR EXEMPLU SRL", "7654321", "STRADA EXEMPLU NR. 2, BUCURESTI", "RO20 BREL 0202 0202 0202 0102", "BANCA BENEFICIARULUI", "BRELROBU") };
            // Creating the handle and forcing layout builds the editor without showing it, so
            // building the controls for each kind is tested too.
            using (var form = new BankFormEditor(snapshot)) { _ = form.Handle; form.PerformLayout(); }
            foreach (string status in new[] { "CIORNA", "CONFIRMAT", "ANULAT" })
            {
                row["STARE"] = status;
                using var image = new Bitmap(1100, BankFormLayout.Height(kind) + 100);
                using Graphics g = Graphics.FromImage(image); g.Clear(Color.White);
                BankFormLayout.Draw(g, new RectangleF(50, 50, 1000, BankFormLayout.Height(kind)), data, false);
                // Each status is rendered, but only the CONFIRMAT page is saved.
                if (shotDir != null && status == "CONFIRMAT") { Directory.CreateDirectory(shotDir); image.Save(Path.Combine(shotDir, "bank-" + kind + ".png")); }
            }
            row["STARE"] = "CONFIRMAT";
            using (var image = new Bitmap(1100, BankFormLayout.Height(kind) + 100))
            {
                using Graphics g = Graphics.FromImage(image); g.Clear(Color.White);
                // The values-only rendering is drawn at the same target so it can be compared with
                // the full page.
                BankFormLayout.Draw(g, new RectangleF(50, 50, 1000, BankFormLayout.Height(kind)), data, true);
                if (shotDir != null) image.Save(Path.Combine(shotDir, "bank-values-" + kind + ".png"));
            }
            bool rejected = false;
            try
            {
                using var tooSmall = new Bitmap(1100, 1200); using Graphics g = Graphics.FromImage(tooSmall);
                // A 1000-character name cannot fit the beneficiary box at 7 points, so Draw must
                // throw the "Text prea lung" message instead of drawing.
                BankFormLayout.Draw(g, new RectangleF(50, 50, 1000, 1100), data with { Beneficiary = data.Beneficiary with { Name = new string('W', 1000) } });
            }
            catch (Exception x) when (x.Message.Contains("Text prea lung")) { rejected = true; }
            if (!rejected) throw new Exception("Oversize bank field was silently clipped.");
        }
        row["TIP_ACT"] = "1";
        // Act type 1 must be refused. The throw inside the try has a message the filter does not
        // accept, so if From succeeds that exception escapes and the run fails.
        try { BankPrintData.From(snapshot); throw new Exception("Non-bank payment accepted."); }
        catch (Exception x) when (x.Message.StartsWith("Model bancar disponibil")) { }
        Console.WriteLine("PASS bank models OP/CEC/BO; Romanian amount words; payer/beneficiary and refund mapping; three statuses; oversize text protection");
    }
}

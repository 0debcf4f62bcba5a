/*
 * Keeps one positioning profile per bank form kind in a JSON dictionary keyed by the kind's name,
 * and uses it to place the slip layout on an A4 page. Load and Save each check the profile against
 * the page size, and Save leaves other kinds' entries in place. Edit lets the user adjust a
 * profile, which can be previewed before it is saved. Preview converts the millimetre profile to
 * print units, checks the result against the actual paper size, and either draws the slip or a
 * ruler sheet. Test round-trips profiles through a temporary file and checks the unit conversion.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Text.Json;
using System.Windows.Forms;

namespace Plati;

internal record LinkDocument(
    int Id,
    int Partner,
    string PartnerName,
    string Series,
    string Number,
    string Date,
    decimal Value,
    decimal Linked)
{
    /// <summary>
    /// Amount still unlinked, for example Value 1000 with Linked 400 gives 600.
    /// </summary>
    public decimal Remaining => Value - Linked;
}

internal record AvizLink(long Id, int Aviz, int Invoice, decimal Amount);

internal record BankPrintProfile(
    decimal X = 10,
    decimal Y = 10,
    decimal Width = 190,
    bool ValuesOnly = false)
{
    /// <summary>
    /// Keeps the form inside 210 x 297 mm, with the width between 50 and 210. The height is Width
    /// times Height(kind) / 1000, because the layout height is given for a width of 1000. With the
    /// defaults, X 10 plus width 190 ends at 200 mm, which fits.
    /// </summary>
    internal void Validate(BankFormKind kind)
    {
        if (X < 0 || Y < 0 || Width < 50 || Width > 210 ||
            X + Width > 210 || Y + Width * BankFormLayout.Height(kind) / 1000m > 297)
        {
            throw new Exception("Pozitionarea trebuie sa incapa pe A4: X/Y pozitive, latime 50-210 mm.");
        }
    }

    /// <summary>
    /// 3.937008 is 100 / 25.4, the number of hundredths of an inch in one millimetre. Subtracting
    /// the printer's hard margins moves the rectangle from paper coordinates into the
    /// printable-area origin used by the page Graphics. For example, X 25.4 mm gives 100, minus
    /// hardX 4, so 96.
    /// </summary>
    internal RectangleF Bounds(BankFormKind kind, float hardX = 0, float hardY = 0)
    {
        Validate(kind);
        return new RectangleF((float)X * 3.937008f - hardX,
            (float)Y * 3.937008f - hardY,
            (float)Width * 3.937008f,
            (float)Width * 3.937008f * BankFormLayout.Height(kind) / 1000f);
    }
}

internal static class BankCalibration
{
    // Profil separat pe model bancar, lângă aplicația portabilă.
    internal static string PathName =>
        Path.Combine(AppContext.BaseDirectory, "PrinterProfiles.json");

    /// <summary>
    /// A missing file or a missing key gives the default profile. Files over 64 KiB are rejected. A
    /// stored profile is validated again, so an entry edited by hand cannot place the form off the
    /// page.
    /// </summary>
    internal static BankPrintProfile Load(BankFormKind kind, string? path = null)
    {
        path ??= PathName;
        if (!File.Exists(path)) return new BankPrintProfile();
        if (new FileInfo(path).Length > 65536)
            throw new Exception("Fisierul de profil imprimanta este prea mare.");
        var all = JsonSerializer.Deserialize<Dictionary<string, BankPrintProfile>>(
                      File.ReadAllText(path)) ??
                  throw new Exception("Profil imprimanta invalid.");
        var profile = all.GetValueOrDefault(kind.ToString(), new BankPrintProfile());
        profile.Validate(kind);
        return profile;
    }

    /// <summary>
    /// Reads the whole dictionary, replaces only this kind's entry and writes it back, so the other
    /// kinds' profiles survive. The write goes to a uniquely named temporary file that is then
    /// moved over the target. The finally block removes the temporary file only when the move did
    /// not happen.
    /// </summary>
    internal static void Save(BankFormKind kind, BankPrintProfile profile, string? path = null)
    {
        profile.Validate(kind);
        path ??= PathName;
        var all = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, BankPrintProfile>>(File.ReadAllText(path)) ??
              new Dictionary<string, BankPrintProfile>()
            : new Dictionary<string, BankPrintProfile>();
        all[kind.ToString()] = profile;
        string tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(tempPath,
                JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tempPath, path, true);
        }
        finally { if (File.Exists(tempPath)) File.Delete(tempPath); }
    }

    internal static void Edit(IWin32Window owner, BankPrintData data)
    {
        BankPrintProfile profile = Load(data.Kind);
        using var form = new Form
        {
            Text = "Calibrare " + data.Title,
            ClientSize = new Size(560, 330),
            StartPosition = FormStartPosition.CenterParent,
            Icon = Program.LoadIcon(),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false
        };
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            Padding = new Padding(12)
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
        // Each call adds a label and then a numeric box, which fills one row of the two-column
        // panel. Maximum is set before Value because values such as a Y of 297 exceed the
        // control's default maximum.
        NumericUpDown AddRow(string label, decimal value, decimal max)
        {
            var numeric = new NumericUpDown { Width = 180, DecimalPlaces = 2, Maximum = max, Value = value };
            panel.Controls.Add(new Label { Text = label, AutoSize = true });
            panel.Controls.Add(numeric);
            return numeric;
        }
        var x = AddRow("De la stanga (mm)", profile.X, 210);
        var y = AddRow("De sus (mm)", profile.Y, 297);
        var width = AddRow("Latimea modelului (mm)", profile.Width, 210);
        // Load has already validated the profile, so its width is at least 50 and raising Minimum
        // here does not clamp it.
        width.Minimum = 50;
        var values = new CheckBox
        {
            Text = "Numai valori (fara chenar / etichete)",
            AutoSize = true,
            Checked = profile.ValuesOnly
        };
        panel.Controls.Add(values);
        // Takes the current, unsaved control values, so the calibration sheet can test settings
        // before they are stored.
        BankPrintProfile ReadProfile() => new(x.Value, y.Value, width.Value, values.Checked);
        form.Controls.Add(panel);
        form.Controls.Add(new Label
        {
            Dock = DockStyle.Bottom,
            Height = 85,
            Text = "Profil separat pentru OP / CEC / BO, langa EXE: PrinterProfiles.json.\n" +
                   "Tipariti pe hartie simpla si suprapuneti pe formularul bancii.\n" +
                   "Pozitionarea fizica depinde de imprimanta si de formular; " +
                   "modelul de campuri ramane cel PLATI."
        });
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 45 };
        var save = new Button { Text = "Salvare", Width = 110 };
        var test = new Button { Text = "Foaie calibrare", Width = 140 };
        actions.Controls.AddRange(new Control[] { save, test });
        form.Controls.Add(actions);
        // Save validates the profile first. If validation fails, the message is shown and the
        // dialog stays open.
        save.Click += (_, _) =>
        {
            try
            {
                Save(data.Kind, ReadProfile());
                form.DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { Dictionar.Show(form, ex.Message, "Profil nesalvat"); }
        };
        test.Click += (_, _) =>
        {
            try { Preview(form, data, ReadProfile(), true); }
            catch (Exception ex) { Dictionar.Show(form, ex.Message, "Calibrare"); }
        };
        form.ShowDialog(owner);
    }

    internal static void Preview(IWin32Window owner, BankPrintData data,
        BankPrintProfile? selected = null, bool calibration = false)
    {
        data.Validate();
        BankPrintProfile profile = selected ?? Load(data.Kind);
        profile.Validate(data.Kind);
        // Printing values only onto the pre-printed form requires "STARE" to equal "CONFIRMAT" and
        // "ARHIVAT" not to be "1".
        if (profile.ValuesOnly &&
            (data.HeaderValue("STARE") != "CONFIRMAT" || data.HeaderValue("ARHIVAT") == "1"))
            throw new Exception("Tiparirea numai a valorilor pe formular necesita un act confirmat, ne-arhivat.");
        // Draws the layout once onto a throwaway bitmap, so any exception from Draw appears before
        // the preview dialog opens.
        using (var image = new Bitmap(1200, 1400))
        using (Graphics g = Graphics.FromImage(image))
            BankFormLayout.Draw(g, new RectangleF(10, 10, 1000,
                BankFormLayout.Height(data.Kind)), data, profile.ValuesOnly);

        using var document = new PrintDocument { DocumentName = "PLATI_" + data.Title };
        // 827 x 1169 hundredths of an inch is 210 x 297 mm. Zero margins keep the profile's
        // offsets measured from the paper edge.
        document.DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169);
        document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        document.PrintPage += (_, e) =>
        {
            if (e.Graphics == null) return;
            RectangleF target = profile.Bounds(data.Kind,
                e.PageSettings.HardMarginX, e.PageSettings.HardMarginY);
            // Adds the hard margins back to compare against the full page bounds. The 1-unit
            // tolerance absorbs rounding, so a form that reaches the 210 mm page edge is still
            // accepted.
            float right = target.Right + e.PageSettings.HardMarginX;
            float bottom = target.Bottom + e.PageSettings.HardMarginY;
            if (right > e.PageBounds.Width + 1 || bottom > e.PageBounds.Height + 1)
                throw new Exception("Profilul nu incape pe hartia selectata. Selectati A4 / portret.");
            if (calibration)
            {
                using var pen = new Pen(Color.Black, 0.5f);
                e.Graphics.DrawRectangle(pen, target.X, target.Y, target.Width, target.Height);
                using var small = new Font("Arial", 9);
                e.Graphics.DrawString(
                    $"CALIBRARE {data.Kind} | X {profile.X} / Y {profile.Y} / latime {profile.Width} mm",
                    small, Brushes.Black, target.X, target.Y);
                // Ticks every 10 mm from 0 to 100 mm, each placed at mm * 100 / 25.4 print units.
                // For example, 50 mm lands 196.85 units right of the frame. Measuring the printed
                // line shows whether the printer scales the page.
                for (int mm = 0; mm <= 100; mm += 10)
                {
                    float px = target.X + mm * 100f / 25.4f;
                    e.Graphics.DrawLine(pen, px, target.Y + 25, px, target.Y + 40);
                    e.Graphics.DrawString(mm.ToString(), small, Brushes.Black,
                        px, target.Y + 42);
                }
                e.Graphics.DrawString("Linia 0-100 trebuie sa masoare 100 mm. " +
                    "Nu folositi incadrarea automata a paginii.", small, Brushes.Black,
                    target.X, target.Y + 70);
                e.HasMorePages = false;
                return;
            }
            BankFormLayout.Draw(e.Graphics, target, data, profile.ValuesOnly);
            e.HasMorePages = false;
        };
        using var preview = new PrintPreviewDialog
        {
            Document = document,
            Width = 1100,
            Height = 800,
            Icon = Program.LoadIcon()
        };
        var strip = preview.Controls.OfType<ToolStrip>().FirstOrDefault();
        // Mono's preview has no ToolStrip and its print button does nothing: the program's own preview prints.
        if (strip == null) { using var own = new StatementPreviewForm(document); own.ShowDialog(owner); return; }
        if (strip != null)
        {
            var print = new ToolStripButton("Imprimanta / PDF");
            // The printer dialog shares the preview's document. On OK, the preview is redrawn with
            // the chosen printer's paper and hard margins, which can make the fit check fail.
            print.Click += (_, _) =>
            {
                using var dialog = new PrintDialog
                {
                    Document = document,
                    UseEXDialog = true
                };
                if (dialog.ShowDialog(preview) == DialogResult.OK)
                    preview.PrintPreviewControl.InvalidatePreview();
            };
            strip.Items.Add(print);
        }
        preview.ShowDialog(owner);
    }

    internal static void Test()
    {
        // Uses a unique temporary file, so the test never touches the real PrinterProfiles.json.
        string path = Path.Combine(Path.GetTempPath(), "plati-profile-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            Save(BankFormKind.OP, new BankPrintProfile(11, 12, 180), path);
            Save(BankFormKind.CEC, new BankPrintProfile(9, 10, 185, true), path);
            if (Load(BankFormKind.OP, path).X != 11 || !Load(BankFormKind.CEC, path).ValuesOnly)
                throw new Exception("Printer profiles overwrite other models.");
            // 25.4 mm converts to 100 units; subtracting the hard margins 4 and 5 should give 96
            // and 95.
            RectangleF bounds = new BankPrintProfile(25.4m, 25.4m, 100).Bounds(BankFormKind.CEC, 4, 5);
            if (Math.Abs(bounds.X - 96) > .01 || Math.Abs(bounds.Y - 95) > .01)
                throw new Exception("Printer physical margins conversion failed.");
            try
            {
                // X 100 plus width 200 ends at 300 mm, past 210. Only the validation message
                // starting with "Pozitionarea" is caught, so an accepted profile fails the test
                // through the exception that follows.
                new BankPrintProfile(100, 100, 200).Validate(BankFormKind.OP);
                throw new Exception("Overflow print profile accepted.");
            }
            catch (Exception ex) when (ex.Message.StartsWith("Pozitionarea")) { }
            Console.WriteLine("PASS separate bank printer profiles; millimetres/hard margins; paper bounds; JSON roundtrip");
        }
        finally { if (File.Exists(path)) File.Delete(path); }
    }
}

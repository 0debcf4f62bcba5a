// Menu jobs M13-M21 (Administrare, the manual and the exit) on plati-bo: each test clicks the menu entry of a
// signed-in main window and reads, acts in and closes the windows it opens from a timer, as a user would.
using System.Diagnostics;
using System.Reflection;
using Plati;
using Xunit;

namespace Plati.Tests;

public class MenuJobsAdministration
{
    static MainForm Main()
    {
        var main = new MainForm("localhost:plati-bo", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "");
        _ = main.Handle;
        return main;
    }

    // Clicks the entry at path ("Administrare>Actualizare>Firma"); while the job's windows run, act is called every
    // 100 ms with the newest of them (one owned by main, or a message box) and returns true when the job is done;
    // the window is then closed. Fails after 60 s instead of hanging.
    static void Run(MainForm main, string path, Func<Form, bool> act)
    {
        var items = main.MainMenuStrip!.Items;
        ToolStripMenuItem item = null!;
        foreach (var text in path.Split('>')) { item = items.OfType<ToolStripMenuItem>().SingleOrDefault(x => x.Text == text) ?? throw new Exception(text + " not in " + string.Join(",", items.OfType<ToolStripMenuItem>().Select(x => x.Text))); items = item.DropDownItems; }
        var started = DateTime.Now; var done = false; Exception? error = null; Form? last = null;
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // A window still busy refuses to close, so closing is tried again on each tick.
            if (done) { if (last is { IsDisposed: false, Visible: true }) last.Close(); return; }
            var form = last = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != main && (f.Owner == main || f.Owner?.Owner == main || f.GetType().Name == "MessageBoxForm"));
            try { if (DateTime.Now - started > TimeSpan.FromSeconds(60)) throw new TimeoutException(path); if (form != null && act(form)) { done = true; form.Close(); } }
            catch (Exception ex) { error = ex; done = true; form?.Close(); }
        };
        timer.Start();
        item.PerformClick();
        while (!done || last is { IsDisposed: false, Visible: true }) { Application.DoEvents(); Thread.Sleep(10); }
        // Lets the handler's own awaits after the window (reloads) finish on this loop.
        for (var i = 0; i < 150; i++) { Application.DoEvents(); Thread.Sleep(10); }
        if (error != null) throw error;
    }

    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
    static List<string> Rows(Form f) => All(f).OfType<DataGridView>().SelectMany(g => g.Rows.Cast<DataGridViewRow>()).Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))).ToList();
    static string Texts(Form f) => string.Join("\n", All(f).Select(x => x.Text));
    static Button Button(Form f, string text) => All(f).OfType<Button>().First(x => x.Text == text);
    // Mono draws a message box's text itself; the text is kept in its msgbox_text field.
    static string Message(Form f) => f.GetType().Name == "MessageBoxForm" ? (string)f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(f)! : "";
    static bool Answer(Form f, DialogResult answer) { f.DialogResult = answer; return false; }
    static void WorkspaceLoaded(MainForm main)
    {
        typeof(MainForm).GetMethod("OpenInvoiceWorkspace", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(main, new object[] { "PLATA" });
        var status = (Label)typeof(MainForm).GetField("status", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(main)!;
        for (var i = 0; i < 3000 && !status.Text.Contains("citite"); i++) { Application.DoEvents(); Thread.Sleep(10); }
    }

    [Fact]
    public void M13OpeningBalancesPreviewTheOpenInvoices()
    {
        using var main = Main();
        string status = "";
        Run(main, "Administrare>Actualizare>Sold initial - clienti / furnizori", f => (status = Texts(f)).Contains("Previzualizare:"));
        Assert.Matches(@"Previzualizare: [1-9]\d* facturi", status);
    }

    [Fact]
    public void M14PartnerDirectorySettingsAndAccounts()
    {
        using var main = Main();
        var rows = new List<string>();
        Run(main, "Administrare>Actualizare>Parteneri BO - date curente", f => (rows = Rows(f)).Count > 0);
        Assert.Contains(rows, x => x.Contains("Alfa Distributie SRL"));
        WorkspaceLoaded(main);
        string title = "";
        Run(main, "Administrare>Actualizare>Parteneri - setari PLATI", f => (title = f.Text).Contains("Parteneri - setari PLATI"));
        Run(main, "Administrare>Actualizare>Conturi partener PLATI", f => (title += f.Text).Contains("Conturi partener PLATI"));
        Assert.Contains("Alfa Distributie SRL", title.Replace("Conturi partener PLATI", ""));
    }

    [Fact]
    public void M15CompanyDataAndOwnAccounts()
    {
        using var main = Main();
        var company = new List<string>(); var accounts = new List<string>();
        Run(main, "Administrare>Actualizare>Firma", f => (company = Rows(f)).Count > 0);
        Assert.Contains(company, x => x.StartsWith("SOC_CF|Cod fiscal|RO"));
        Run(main, "Administrare>Actualizare>Conturi proprii - casa / banca", f => (accounts = Rows(f)).Count > 0);
        Assert.Contains(accounts, x => x.Contains("RO12BTRL0000004444444444") && x.Contains("|BO|"));
    }

    [Fact]
    public void M16ChecksAndBoUpdate()
    {
        using var main = Main();
        var rows = new List<string>(); string message = "";
        Run(main, "Administrare>Verificari>Verificare conexiune BO / PLATI", f => (rows = Rows(f)).Count > 0);
        Assert.All(rows, x => Assert.StartsWith("OK|", x));
        Run(main, "Administrare>Verificari>Coerenta bazei de date", f => Texts(f).Contains("Randuri:"));
        Run(main, "Administrare>Verificari>Verificare documente incarcate", f => (message = Message(f)).Length > 0);
        Assert.Contains("ID duplicate: 0", message);
        Run(main, "Administrare>Verificari>Actualizare din supermarket-bo", f => (message = Message(f)).Length > 0);
        Assert.Equal("Contul firmei din BO a fost sincronizat in PLATI.", message);
    }

    [Fact]
    public void M17ArchiveAsksForThePaidInvoice()
    {
        using var main = Main();
        string question = "";
        // Selects the first fully paid row and clicks archive; the confirmation is answered No, since archiving and
        // restoring raise revisions and write audit rows that plati-bo must not keep.
        Run(main, "Administrare>Arhivare>Facturi BO de intrare / manuale si acte", f =>
        {
            if (Message(f) is { Length: > 0 } m) { question = m; return Answer(f, DialogResult.No); }
            var grid = All(f).OfType<DataGridView>().Single();
            if (!grid.Enabled || grid.Rows.Count == 0 || question.Length > 0) return question.Length > 0 && grid.Enabled;
            var row = grid.Rows.Cast<DataGridViewRow>().First(r => (decimal)r.Cells["Sold"].Value == 0);
            grid.ClearSelection(); row.Selected = true;
            // Posted, so the confirmation opens on the message loop and not inside this timer tick.
            f.BeginInvoke(new Action(Button(f, "Arhiveaza selectia").PerformClick));
            return false;
        });
        Assert.Equal("Arhivare: 1 documente. Omise: 0.\nContinuati?", question);
    }

    [Fact]
    public void M18CashLimitsLoadTheSavedValues()
    {
        using var main = Main();
        var values = new List<decimal>();
        Run(main, "Administrare>Limite numerar", f => (values = All(f).OfType<NumericUpDown>().Select(x => x.Value).ToList()).Any(x => x > 0));
        Assert.Contains(500000m, values);
        Assert.Contains(50000m, values);
    }

    [Fact]
    public void M19ColumnsAndMenuEntriesHiddenAndShownAgain()
    {
        var files = new[] { ColumnPreferences.FilePath, MenuPreferences.FilePath };
        var saved = files.Select(x => File.Exists(x) ? File.ReadAllBytes(x) : null).ToList();
        try
        {
            using var main = Main();
            var seen = new List<string>();
            // A column: unticked and saved, then every column shown and saved.
            Run(main, "Administrare>Ferestre coloane", f =>
            {
                if (Message(f) is { Length: > 0 } m) throw new Exception(m);
                var tree = All(f).OfType<TreeView>().Single(); var all = Nodes(tree.Nodes).ToList();
                if (seen.Count == 0) { all.First(x => x.Nodes.Count == 0).Checked = false; Button(f, "Salvare").PerformClick(); seen.Add(File.ReadAllText(ColumnPreferences.FilePath)); return false; }
                Button(f, "Toate coloanele").PerformClick(); Button(f, "Salvare").PerformClick(); seen.Add(File.ReadAllText(ColumnPreferences.FilePath)); return true;
            });
            Assert.Contains(":false", seen[0]);
            Assert.DoesNotContain(":false", seen[1]);
            var entry = main.MainMenuStrip!.Items.OfType<ToolStripMenuItem>().Single(x => x.Text == "Operatii").DropDownItems.OfType<ToolStripMenuItem>().Single(x => x.Text == "Documente de iesiri");
            var shown = new List<bool>();
            Run(main, "Administrare>Administrare Meniuri", f =>
            {
                // Saving rebuilds the tree, so the node is looked up again each time.
                foreach (var visible in new[] { false, true })
                {
                    Nodes(All(f).OfType<TreeView>().Single().Nodes).First(x => x.Text == "Documente de iesiri").Checked = visible;
                    Button(f, "Salvare").PerformClick(); shown.Add(entry.Available);
                }
                return true;
            });
            Assert.Equal(new[] { false, true }, shown);
        }
        finally { for (var i = 0; i < files.Length; i++) if (saved[i] is { } bytes) File.WriteAllBytes(files[i], bytes); else File.Delete(files[i]); }
    }

    static IEnumerable<TreeNode> Nodes(TreeNodeCollection nodes) => nodes.Cast<TreeNode>().SelectMany(x => Nodes(x.Nodes).Prepend(x));

    [Fact]
    public void M20F1OpensTheManualWithTheDesktopOpener()
    {
        using var main = Main();
        var manual = Path.Combine(AppContext.BaseDirectory, "Help", Dictionar.ManualFileName);
        var item = main.MainMenuStrip!.Items.OfType<ToolStripMenuItem>().Single(x => x.Name == "UserManual");
        Assert.Equal(Keys.F1, item.ShortcutKeys);
        item.PerformClick();
        // xdg-open hands the file to the PDF viewer; both are ended here by their ids.
        List<int> Opened() => Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(x => x!.All(char.IsDigit)).Select(int.Parse!).Where(p => { try { return File.ReadAllText($"/proc/{p}/cmdline").Contains(manual); } catch { return false; } }).ToList();
        var opened = new List<int>();
        for (var i = 0; i < 100 && opened.Count == 0; i++) { Thread.Sleep(100); opened = Opened(); }
        // The viewer starts after xdg-open, so the processes are read again before they are ended.
        Thread.Sleep(3000);
        foreach (var p in Opened()) try { Process.GetProcessById(p).Kill(); } catch (ArgumentException) { }
        Assert.NotEmpty(opened);
    }

    [Fact]
    public void M21ExitAsksAndClosesOnlyOnYes()
    {
        Dictionar.SetLanguage("RO");
        using var main = Main();
        main.StartPosition = FormStartPosition.Manual; main.Location = new Point(-30000, -30000); main.Show();
        string question = "";
        Run(main, "Iesire din program", f => { question = Message(f); Answer(f, DialogResult.No); return true; });
        Assert.Equal("Iesiti din program?", question);
        Assert.True(main.Visible);
        Run(main, "Iesire din program", f => { Answer(f, DialogResult.Yes); return true; });
        Assert.False(main.Visible);
    }
}

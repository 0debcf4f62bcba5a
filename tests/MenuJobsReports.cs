// The Rapoarte menu jobs M9-M12 on plati-bo, each through the menu entry's own handler. The windows they
// open are modal, so a timer on the window's own message loop does the user's part and closes them.
using System.Data;
using System.Diagnostics;
using System.Reflection;
using Plati;
using Xunit;

namespace Plati.Tests;

public class MenuJobsReports
{
    static readonly string User = Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Password = Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "";
    /// <summary>
    /// Public is included so Get and Call find members whatever their access. Base-class private
    /// fields are not found, because the search looks at the runtime type only.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    static T Get<T>(object o, string name) => (T)o.GetType().GetField(name, Any)!.GetValue(o)!;
    static object? Call(object o, string name) => o.GetType().GetMethod(name, Any)!.Invoke(o, null);
    /// <summary>
    /// Every descendant control, each listed before its own descendants.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
    static T Find<T>(Form f, Func<T, bool> match) where T : Control => All(f).OfType<T>().First(match);
    /// <summary>
    /// Only visible columns are kept, with their formatted values. The strings therefore match what
    /// the user sees, such as "1190.00".
    /// </summary>
    static List<string> Rows(DataGridView g) => g.Rows.Cast<DataGridViewRow>().Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Where(c => c.OwningColumn.Visible).Select(c => Convert.ToString(c.FormattedValue)))).ToList();

    static MainForm Main()
    {
        // The handlers' awaits continue on this thread's message loop, as they do in the program.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var main = new MainForm("localhost:plati-bo", User, Password);
        // Creates the handle without showing the window, so menu items and handlers can run.
        _ = main.Handle;
        return main;
    }

    static void Click(MainForm main, string text)
    {
        // Walks every menu level recursively. First throws if no item has exactly this text.
        IEnumerable<ToolStripMenuItem> Items(ToolStripItemCollection items) => items.OfType<ToolStripMenuItem>().SelectMany(x => Items(x.DropDownItems).Prepend(x));
        Items(main.MainMenuStrip!.Items).First(x => x.Text == text).PerformClick();
    }

    // Runs open, then on each tick hands the newest open window to step until step says it is done;
    // a window that never gets done is closed after half a minute, so no test can hang on a dialog.
    static void Modal(Action open, Func<Form, bool> step)
    {
        // shown is a snapshot of the windows already open, so only a window opened afterwards goes
        // to step. busy stops a tick from reentering while step pumps messages itself, through
        // Pump or a nested Modal.
        var shown = Application.OpenForms.Cast<Form>().ToList(); var clock = Stopwatch.StartNew(); var busy = false; var done = false; Exception? failure = null;
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // Once done is set, further ticks do nothing until the timer is disposed.
            if (busy || done) return;
            var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => !shown.Contains(x) && x.Visible);
            // When no new window appears within 30 s, the loop ends without failing. The test's
            // own asserts then catch the missing result.
            if (f == null) { if (clock.Elapsed.TotalSeconds > 30) done = true; return; }
            busy = true;
            // The window closes when step returns true, or after 30 s even if step keeps returning
            // false.
            try { if (step(f) || clock.Elapsed.TotalSeconds > 30) { done = true; f.Close(); } }
            catch (Exception ex) { failure = ex; done = true; f.Close(); }
            finally { busy = false; }
        };
        timer.Start(); open();
        // open may itself block in a modal loop; ticks still run inside it, so this loop is
        // reached once the window has closed.
        while (!done) { Application.DoEvents(); Thread.Sleep(10); }
        if (failure != null) throw failure;
    }

    /// <summary>
    /// Pump waits the same way but returns the result, leaving the assertion to the caller.
    /// </summary>
    static bool Pump(Func<bool> ready)
    {
        for (var i = 0; i < 3000 && !ready(); i++) { Application.DoEvents(); Thread.Sleep(10); }
        return ready();
    }

    // Listare opens the program's preview; the number of pages it rendered is read before closing it.
    static int PrintedPages(Action print)
    {
        // -1 remains when the window that appears is not a StatementPreviewForm.
        var pages = -1;
        // step returns true at once, so the preview is closed after the page count is read.
        Modal(print, f => { if (f is StatementPreviewForm) pages = Get<Image[]>(f, "images").Length; return true; });
        return pages;
    }

    // The save dialog is answered with a file in the temp folder, as a user types a name and presses Save.
    static string[] SavedCsv(Action export)
    {
        // A fresh GUID name keeps concurrent runs from sharing a file.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
        Modal(export, f =>
        {
            // The file-name box is taken to be the first combo box whose text ends in ".csv".
            Find<ComboBox>(f, x => x.Text.EndsWith(".csv")).Text = path;
            Find<Button>(f, x => x.Text == "Save").PerformClick();
            // Returning false lets a later tick try again while the dialog is still open and no
            // file exists yet.
            return !f.Visible || File.Exists(path);
        });
        // The file is deleted even when reading it throws.
        try { return File.ReadAllLines(path); } finally { File.Delete(path); }
    }

    [Fact]
    public void M9_SupplierStatementIsShownPrintedAndExported()
    {
        using var main = Main();
        string[]? csv = null; var ledger = new List<string>(); var pages = 0;
        Modal(() => Click(main, "Fisa Furnizor"), f =>
        {
            var partner = Get<ComboBox>(f, "partner");
            // The partners load asynchronously. Returning false waits for a later tick.
            if (partner.Items.Count == 0) return false;
            partner.SelectedItem = partner.Items.Cast<CustomerChoice>().Single(x => x.Id == 1);
            Get<DateTimePicker>(f, "from").Value = new DateTime(2026, 9, 1);
            // The statement is loaded by calling LoadStatement directly, and the returned task is
            // pumped until it completes.
            var load = (Task)Call(f, "LoadStatement")!;
            Pump(() => load.IsCompleted);
            ledger = Get<DataTable>(f, "ledger").Rows.Cast<DataRow>().Select(r => $"{r["Document"]} {r["Sold"]:0.00}").ToList();
            pages = PrintedPages(() => Call(f, "Print"));
            csv = SavedCsv(() => Call(f, "Export"));
            return true;
        });
        Assert.Equal(new[] { "Sold initial 0.00", "FA/2001 1190.00", "FA/2002 1487.50", "FA/2002 1190.00", "Sold final 1190.00" }, ledger);
        Assert.Equal(1, pages);
        Assert.Equal(7, csv!.Length);
        Assert.StartsWith("\"Fisa Furnizor | Alfa Distributie SRL | 01.09.2026", csv[0]);
        Assert.Equal("\"2026-09-10\";\"FA/2002\";\"0\";\"297.50\";\"2026-10-01\";\"OP\";\"OP/1\";\"1190.00\"", csv[5]);
    }

    [Fact]
    public void M10_CashRegisterKeepsARunningBalanceAndPrintsAndExports()
    {
        // The setup uses a repository of its own, with no window involved.
        var repository = new PaymentRepository("localhost:plati-bo", User, Password);
        var name = "TEST-" + Guid.NewGuid().ToString("N"); long account = 0;
        try
        {
            // A cash account opened with 100, a receipt of 20 and a payment of 5, off the window's thread.
            Task.Run(async () =>
            {
                // The opening balance of 100 is where the running balance starts.
                await repository.AddAccount(name, "TEST", "CASA", 100, DateTime.Today);
                account = (await repository.OwnAccounts()).Single(x => x.Name == name).Id;
                await repository.AddOrder(DateTime.Today, name + "-I", "INCASARE", "Test", 20, account, "Test incasare");
                await repository.AddOrder(DateTime.Today, name + "-P", "PLATA", "Test", 5, account, "Test plata");
            }).GetAwaiter().GetResult();
            // The window is created only after the setup, so the register reads the new account
            // and orders.
            using var main = Main();
            var rows = new List<string>(); var total = ""; var pages = 0; string[]? csv = null;
            Modal(() => Click(main, "Registru de casa RON"), f =>
            {
                var choose = Find<ComboBox>(f, _ => true);
                // Until the accounts have loaded, no OwnAccount is selected, so a later tick is
                // awaited.
                if (choose.SelectedItem is not OwnAccount selected) return false;
                // Choosing the test account reloads the grid. The next tick checks it again.
                if (selected.Id != account) { choose.SelectedItem = choose.Items.Cast<OwnAccount>().Single(x => x.Id == account); return false; }
                var grid = Find<DataGridView>(f, _ => true);
                // The grid is awaited until it holds both orders.
                if (grid.Rows.Count < 2) return false;
                rows = grid.Rows.Cast<DataGridViewRow>().Select(r => $"{r.Cells["Sursa"].Value} {r.Cells["Incasare"].Value:0.00} {r.Cells["Plata"].Value:0.00} {r.Cells["Sold"].Value:0.00}").ToList();
                total = Find<Label>(f, x => x.Text.StartsWith("Sold la inceput")).Text;
                pages = PrintedPages(() => Find<Button>(f, x => x.Text == "Listare").PerformClick());
                csv = SavedCsv(() => Find<Button>(f, x => x.Text == "Export CSV").PerformClick());
                return true;
            });
            // 100 plus the receipt of 20 gives 120, then the payment of 5 leaves 115.
            Assert.Equal(new[] { "DISPOZITIE 20.00 0.00 120.00", "DISPOZITIE 0.00 5.00 115.00" }, rows);
            Assert.StartsWith("Sold la inceput: 100.00 | Sold final: 115.00", total);
            Assert.Equal(1, pages);
            Assert.Equal(3, csv!.Length);
            Assert.EndsWith("\"0\";\"5.00\";\"115.00\"", csv[2]);
        }
        finally
        {
            // The account, its orders and their audit rows go, as the program's own cash test removes them.
            if (account > 0) Sql($"""
SET BAIL ON;
SET AUTODDL OFF;
ROLLBACK;
SET TRANSACTION READ WRITE WAIT ISOLATION LEVEL SNAPSHOT;
UPDATE PLATI_LOCKS SET REVIZIE=REVIZIE+1 WHERE ID=1;
DELETE FROM PLATI_AUDIT WHERE (OBIECT='PLATI_DISPOZITII' AND OBIECT_ID IN(SELECT ID FROM PLATI_DISPOZITII WHERE CONT_ID={account})) OR (OBIECT='PLATI_CONTURI' AND OBIECT_ID={account});
DELETE FROM PLATI_SETARI WHERE EXISTS(SELECT 1 FROM PLATI_DISPOZITII D WHERE D.CONT_ID={account} AND PLATI_SETARI.CHEIE STARTING WITH 'CASH.ORDER.'||CAST(D.ID AS VARCHAR(20))||'.');
DELETE FROM PLATI_DISPOZITII WHERE CONT_ID={account};
DELETE FROM PLATI_CONTURI WHERE ID={account};
COMMIT;
QUIT;
""");
        }
    }

    static void Sql(string script)
    {
        // PLATI_ISQL can name the isql binary; otherwise isql-fb is used. The script is fed
        // through standard input.
        using var p = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("PLATI_ISQL") ?? "isql-fb", "-q localhost:plati-bo") { UseShellExecute = false, RedirectStandardInput = true })!;
        p.StandardInput.Write(script); p.StandardInput.Close(); p.WaitForExit();
        // A nonzero exit code from isql fails the test.
        Assert.Equal(0, p.ExitCode);
    }

    [Fact]
    public void M11_EachDetailedReportLoadsFromPlatiBo()
    {
        using var main = Main();
        // The main window's from date is set before any report opens.
        Get<DateTimePicker>(main, "from").Value = new DateTime(2026, 9, 1);
        var seen = new Dictionary<string, List<string>>(); var pages = 0; string[]? csv = null;
        foreach (var entry in new[] { "Documente cu detalii acte", "Acte cu detalii documente", "CEC / BO scadente", "Dispozitii de incasare - plata", "Avansuri - perioada / toti partenerii", "Avize inchise / neinchise in perioada", "Facturi care au inchis avize" })
            Modal(() => Click(main, entry), f =>
            {
                // Ticks keep waiting until the report window's current flag is true.
                if (!Get<bool>(f, "current")) return false;
                seen[f.Text] = Rows(Get<DataGridView>(f, "master")).Concat(Rows(Get<DataGridView>(f, "detail"))).ToList();
                // Print and export are exercised on one report only.
                if (entry != "Acte cu detalii documente") return true;
                pages = PrintedPages(() => Get<Button>(f, "print").PerformClick());
                csv = SavedCsv(() => Get<Button>(f, "exportMaster").PerformClick());
                return true;
            });
        Assert.Equal(new[] { "Documente cu detalii acte", "Acte cu detalii documente", "CEC / Bilet la ordin scadente", "Dispozitii de incasare - plata", "Avansuri - toate partenerii", "Avize inchise / neinchise", "Facturi care au inchis avize" }, seen.Keys);
        Assert.Contains(seen["Documente cu detalii acte"], x => x.StartsWith("2|Alfa Distributie SRL|FA|2001"));
        Assert.Contains(seen["Acte cu detalii documente"], x => x.StartsWith("1|Alfa Distributie SRL|OP|1|"));
        Assert.Contains(seen["Acte cu detalii documente"], x => x.StartsWith("1|3|intrare|FA|2002|"));
        Assert.Contains(seen["Avize inchise / neinchise"], x => x.Contains("|AV|1001|"));
        Assert.Equal(1, pages);
        Assert.Equal(2, csv!.Length);
    }

    [Fact]
    public void M12_PartnerSummaryAdvancesCsvAndPrintPreview()
    {
        using var main = Main();
        // The summary, the export and the list work on the current selection: the incoming documents, partner 1 selected.
        main.GetType().GetMethod("OpenInvoiceWorkspace", Any)!.Invoke(main, new object[] { "PLATA" });
        Assert.True(Pump(() => Get<Label>(main, "status").Text.Contains("citite")));
        var summary = new List<string>(); var advances = ""; var preview = false;
        // Only the first grid of the summary window is read.
        Modal(() => Click(main, "Centralizator pe parteneri"), f => { summary = Rows(Find<DataGridView>(f, _ => true)); return true; });
        Modal(() => Click(main, "Avansuri - partenerul selectat"), f => { advances = f.Text; return true; });
        // The export runs from the main menu, so the save dialog is the only new window.
        var csv = SavedCsv(() => Click(main, "Export CSV (Excel)"));
        // The program's own preview, whose Tiparire reaches the printer (Mono's preview dialog cannot print).
        Modal(() => Click(main, "Listare - previzualizare"), f => preview = f is StatementPreviewForm && Get<Image[]>(f, "images").Length == 1 && Find<Button>(f, x => x.Text == "Tiparire").Enabled);
        // 1190.00 documented minus 0.00 paid leaves a balance of 1190.00.
        Assert.Equal(new[] { "1|Alfa Distributie SRL|1|1|1190.00|0.00|1190.00" }, summary);
        Assert.Equal("Avansuri - Alfa Distributie SRL", advances);
        // A header line plus one row: text fields quoted, amounts left unquoted.
        Assert.Equal(new[] { "Sursa;Partener;Serie;Numar;Data document;Data receptie;Scadenta;Valoare baza + TVA;Achitat PLATI;Sold", "\"BO\";\"Alfa Distributie SRL\";\"FA\";\"2001\";\"2026-09-05\";\"2026-09-06\";\"2026-10-05\";1190.00;0.00;1190.00" }, csv);
        Assert.True(preview);
    }
}

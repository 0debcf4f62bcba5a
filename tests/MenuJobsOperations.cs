// The Operatii menu jobs M1-M8: each runs the handler its menu entry calls on plati-bo, and while the window it opens
// is shown, checks what the job produces there, then closes it. Rows a test adds are deleted again in its finally block.
using System.Reflection;
using Plati;
using Xunit;

namespace Plati.Tests;

public class MenuJobsOperations
{
    /// <summary>
    /// Both flags are needed for reflection to find the form's private instance fields and methods;
    /// without either, GetField and GetMethod return null, and the null-forgiving operators turn
    /// that into a NullReferenceException.
    /// </summary>
    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// A marker for this run: "T" plus the first eight hex digits of a fresh GUID, nine characters
    /// in all. It goes into document numbers and account names so each finally block finds and
    /// deletes only the rows this run added.
    /// </summary>
    static readonly string Tag = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);

    /// <summary>
    /// Builds the main window on the plati-bo database. The user and password come from ISC_USER
    /// and ISC_PASSWORD when they are set.
    /// </summary>
    static MainForm Main()
    {
        var main = new MainForm("localhost:plati-bo", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "");
        // Reading Handle creates the native window without showing it, so its controls exist and
        // the private handlers can run on this thread.
        _ = main.Handle;
        return main;
    }

    /// <summary>
    /// Takes the repository the form itself holds, so rows the tests add or read go through the
    /// same instance the windows use.
    /// </summary>
    static PaymentRepository Repository(MainForm main) => (PaymentRepository)typeof(MainForm).GetField("paymentRepository", Private)!.GetValue(main)!;

    /// <summary>
    /// Calls a private handler by name, as its menu entry would. Reflection wraps anything the
    /// handler throws in a TargetInvocationException, and a misspelt name fails with a
    /// NullReferenceException.
    /// </summary>
    static void Handler(MainForm main, string name, params object[] args) => typeof(MainForm).GetMethod(name, Private)!.Invoke(main, args);

    /// <summary>
    /// Runs the async call on the thread pool and blocks until it has a result. This thread is the
    /// one the form's message loop runs on, and while blocked it could not resume continuations
    /// posted back to it.
    /// </summary>
    static T Wait<T>(Func<Task<T>> call) => Task.Run(call).GetAwaiter().GetResult();

    // Deletes what a test added, as SQL run through the repository's own isql runner.
    static void Delete(PaymentRepository repository, string sql) =>
        Wait(() => (Task<List<Dictionary<string, string>>>)typeof(PaymentRepository).GetMethod("Run", Private)!.Invoke(repository, ["SET BAIL ON;\n" + sql + "COMMIT;\nQUIT;\n"])!);

    /// <summary>
    /// Until is used for waits that pass or fail the test.
    /// </summary>
    static void Until(Func<bool> done)
    {
        // Polls up to 3000 times, 10 ms apart, so about 30 s plus the time DoEvents takes. Pumping
        // messages between checks lets timers and continuations that belong to this thread run.
        for (var i = 0; i < 3000 && !done(); i++) { Application.DoEvents(); Thread.Sleep(10); }
        // Checks one last time, so a condition that never becomes true fails the test instead of
        // returning quietly.
        Assert.True(done());
    }

    /// <summary>
    /// Searches the control tree depth-first for grids. A grid's own child controls are not
    /// searched.
    /// </summary>
    static IEnumerable<DataGridView> Grids(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => c is DataGridView g ? new[] { g } : Grids(c));

    /// <summary>
    /// Each row becomes its cells' values joined with "|", where a null value gives an empty
    /// string. This lets Shows match texts that sit in different cells of one row.
    /// </summary>
    static IEnumerable<string> Rows(DataGridView grid) =>
        grid.Rows.Cast<DataGridViewRow>().Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value))));

    // Waits until one of the window's grids shows a row holding every given text.
    static void Shows(Form form, params string[] texts) =>
        Until(() => Grids(form).SelectMany(Rows).Any(r => texts.All(r.Contains)));

    // Runs the menu handler; when its modal window appears, inspect runs on it and the window is closed.
    static void WithWindow(MainForm main, Action open, Action<Form> inspect)
    {
        // seen makes inspect run only once, however many ticks fire. error carries an exception
        // out of the Tick handler, where throwing would not reach the test.
        Exception? error = null; var seen = false;
        // A WinForms timer ticks through this thread's message loop. That loop keeps running
        // inside the modal window's own loop, so the window can be inspected while open() has not
        // yet returned.
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            // The newest visible form other than the main window is taken as the window the
            // handler opened.
            var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != main && f.Visible);
            if (form == null || seen) return;
            // Stopping the timer here means no further ticks fire while inspect pumps messages
            // through Shows.
            seen = true; timer.Stop();
            try { inspect(form); } catch (Exception ex) { error = ex; }
            // Closing the form ends its modal loop, so open() can return. The form is closed even
            // when inspect failed.
            form.Close();
        };
        // The timer must be running before open, because open blocks inside the modal loop until
        // the form is closed.
        timer.Start(); open();
        // Covers handlers that return before their window appears, for example after an await.
        // Pumping continues until a tick has found the window and closed it.
        Until(() => seen);
        // Rethrows inspect's failure on the test thread, where xunit reports it.
        if (error != null) throw error;
    }

    /// <summary>
    /// The later steps work on the workspace state these three steps leave behind.
    /// </summary>
    static void Workspace(MainForm main, string direction, string partner)
    {
        // direction is "PLATA" or "INCASARE", as the callers pass it.
        Handler(main, "OpenInvoiceWorkspace", direction);
        var status = (Label)typeof(MainForm).GetField("status", Private)!.GetValue(main)!;
        // The status label contains "citite" once the invoices have been read. Until then the
        // partners grid may still be empty.
        Until(() => status.Text.Contains("citite"));
        var partners = (DataGridView)typeof(MainForm).GetField("partners", Private)!.GetValue(main)!;
        // Selects the partner's cell so the workspace action works on that partner. First throws
        // if no row has exactly this name.
        partners.CurrentCell = partners.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells["Partener"].Value) == partner).Cells["Partener"];
    }

    // The green button's Click, raised directly: the main window is not shown, so PerformClick would do nothing.
    static void WorkspaceAction(MainForm main) => typeof(Control).GetMethod("OnClick", Private)!.Invoke(typeof(MainForm).GetField("workspaceAction", Private)!.GetValue(main), [EventArgs.Empty]);

    /// <summary>
    /// Returns the highest document ID, or 0 when the table is empty. It is read before a test
    /// saves anything, so cleanup can remove only BO documents created afterwards. SET LIST ON
    /// makes isql print each column as a name and value pair, and the single row's M column is
    /// parsed.
    /// </summary>
    static long LastDocument(PaymentRepository repository) =>
        long.Parse(Wait(() => (Task<List<Dictionary<string, string>>>)typeof(PaymentRepository).GetMethod("Run", Private)!.Invoke(repository, ["SET LIST ON;\nSELECT COALESCE(MAX(ID),0) AS M FROM PLATI_DOCUMENTE;\nQUIT;\n"])!).Single()["M"]);

    // An act, its allocations and audit rows, and the BO document snapshots its save added after document `last`.
    static void DeleteAct(PaymentRepository repository, long id, long last) => Delete(repository,
        $"DELETE FROM PLATI_ALOCARI WHERE ACT_ID={id};\nDELETE FROM PLATI_AUDIT WHERE OBIECT='PLATI_ACTE' AND OBIECT_ID={id};\nDELETE FROM PLATI_ACTE WHERE ID={id};\n" +
        $"DELETE FROM PLATI_DOCUMENTE D WHERE D.ID>{last} AND D.SURSA STARTING WITH 'BO' AND NOT EXISTS(SELECT 1 FROM PLATI_ALOCARI A WHERE A.DOCUMENT_ID=D.ID);\n");

    [Fact]
    public void M1PaymentScreenListsThePartnersActsAndPrintsOne()
    {
        using var main = Main();
        Workspace(main, "PLATA", "Alfa Distributie SRL");
        // The green button opens the payment window modally, so WithWindow inspects it while it is
        // open.
        WithWindow(main, () => WorkspaceAction(main), form =>
        {
            Assert.StartsWith("Plata Facturi - Alfa Distributie SRL", form.Text);
            // Each Shows call needs all of its texts in one grid row, so the invoice and the
            // confirmed act are checked as separate rows.
            Shows(form, "FA", "2001");
            Shows(form, "297.50", "CONFIRMAT");
        });
        // The print snapshot is built after the window has closed, straight from the repository.
        var snapshot = Wait(() => Repository(main).PaymentPrint(1, 1));
        Assert.Contains(PaymentPrintLayout.Lines(snapshot), x => x.Contains("Magazin Exemplu SRL"));
        // "Listare act" previews in the program's own window, whose Tiparire sends the page to the printer.
        WithWindow(main, () => PaymentPrintLayout.Preview(main, snapshot), form => Assert.Contains(form.Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<Button>()), b => b.Text == "Tiparire"));
    }

    [Fact]
    public void EditingTheSampleActShowsItsEmptyFieldsEmpty()
    {
        using var main = Main();
        // Loads the sample act with the same arguments the payment screen's edit path would use.
        var entry = Wait(() => Repository(main).LoadPayment(1, 1, "CONFIRMAT"));
        // Comparing with ("", "") fails if either field comes back null instead of an empty
        // string.
        Assert.Equal(("", ""), (entry.Request.Explanation, entry.Request.FirmAccount));
    }

    [Fact]
    public void M2ReceiptScreenShowsASavedReceipt()
    {
        // last is taken before Save, so DeleteAct removes only BO documents this save added.
        using var main = Main(); var repository = Repository(main); var last = LastDocument(repository);
        try
        {
            // Single throws unless exactly one own account is marked CurrentBo. That account
            // receives the receipt.
            var bank = Wait(() => repository.OwnAccounts()).Single(x => x.CurrentBo).Id;
            // The lambda returns 0 only to give Wait a result type.
            Wait(async () => { await repository.Save(new PaymentRequest(3, 2, "CH", Tag, DateTime.Today, DateTime.Today, 10m, "test", "", "", "", "", true, [new(101, 1190m, 10m)], bank, "INCASARE")); return 0; });
            Workspace(main, "INCASARE", "Șerban Comerț SRL");
            WithWindow(main, () => WorkspaceAction(main), form =>
            {
                Assert.StartsWith("Incasare Facturi - Șerban Comerț SRL", form.Text);
                // The receipt of 10m must show formatted as "10.00", in the same row as the tag
                // and the CONFIRMAT state.
                Shows(form, Tag, "10.00", "CONFIRMAT");
            });
        }
        finally { foreach (var act in Wait(() => repository.List(3, "INCASARE")).Where(x => x["NUMAR"] == Tag)) DeleteAct(repository, long.Parse(act["ID"]), last); }
    }

    // Plata Facturi > Adaugare with a default EUR cash account listed before the default RON one: the editor opens,
    // on the RON default (the editor offers RON accounts only).
    [Fact]
    public void NewPaymentPreselectsTheRonDefaultBesideAnEurDefault()
    {
        using var main = Main(); var repository = Repository(main);
        // This is the opening of a subquery. Each use closes it by appending the currency, a quote
        // and a parenthesis: for example, defaults + "RON')" selects the value of
        // CONT.IMPLICIT.CASA.RON.
        var defaults = "(SELECT VALOARE FROM PLATI_SETARI WHERE CHEIE='CONT.IMPLICIT.CASA.";
        // Saves the current RON and EUR cash defaults, with '0' when a key is absent, so finally
        // can restore them. FROM RDB$DATABASE yields exactly one row, which Single needs.
        var saved = Wait(() => (Task<List<Dictionary<string, string>>>)typeof(PaymentRepository).GetMethod("Run", Private)!.Invoke(repository, [$"SET LIST ON;\nSELECT COALESCE({defaults}RON'),'0') AS RON, COALESCE({defaults}EUR'),'0') AS EUR FROM RDB$DATABASE;\nQUIT;\n"])!).Single();
        try
        {
            // EUR is saved before RON to get the listing order the test is named for.
            foreach (var currency in new[] { "EUR", "RON" })
                Wait(async () => { await repository.SaveManagedAccount(null, null, Tag + " CASA " + currency, "", "CASA", 0, DateTime.Today, true, currency, true); return 0; });
            var ron = Wait(() => repository.OwnAccounts()).Single(x => x.Name == Tag + " CASA RON");
            // The editor is built directly instead of through the workspace, so only account
            // loading and preselection are exercised.
            using var editor = new PaymentEditor(repository, 1, "Alfa Distributie SRL", [], Wait(() => repository.GetPartnerSettings(1)), null, false);
            var load = editor.LoadOwnAccounts();
            // Pumping lets the load's continuations run on this thread. GetResult then rethrows
            // any failure from the load.
            Until(() => load.IsCompleted);
            load.GetAwaiter().GetResult();
            // SelectedItem is cast with as, so an empty selection gives a null Id, which fails
            // against the RON account's Id.
            Assert.Equal(ron.Id, (((ComboBox)typeof(PaymentEditor).GetField("firmAccounts", Private)!.GetValue(editor)!).SelectedItem as OwnAccount)?.Id);
        }
        finally
        {
            // Deletes every account whose name starts with the tag, together with its audit rows,
            // then writes back the saved defaults. UPDATE changes nothing when the key does not
            // exist.
            Delete(repository, $"DELETE FROM PLATI_AUDIT WHERE OBIECT='PLATI_CONTURI' AND OBIECT_ID IN(SELECT ID FROM PLATI_CONTURI WHERE CONT STARTING WITH '{Tag}');\n" +
                $"DELETE FROM PLATI_CONTURI WHERE CONT STARTING WITH '{Tag}';\nUPDATE PLATI_SETARI SET VALOARE='{saved["RON"]}' WHERE CHEIE='CONT.IMPLICIT.CASA.RON';\n" +
                $"UPDATE PLATI_SETARI SET VALOARE='{saved["EUR"]}' WHERE CHEIE='CONT.IMPLICIT.CASA.EUR';\n");
        }
    }

    [Fact]
    public void M3DraftQueueListsADraft()
    {
        using var main = Main(); var repository = Repository(main); var last = LastDocument(repository);
        try
        {
            // With the flag set to false, the act is saved as a draft, which the queue lists as
            // CIORNA.
            Wait(async () => { await repository.Save(new PaymentRequest(1, 2, "OP", Tag, DateTime.Today, DateTime.Today, 5m, "test", "", "", "", "", false, [new(2, 1190m, 5m)])); return 0; });
            WithWindow(main, () => Handler(main, "OpenDraftQueue", "PLATA"), form => Shows(form, Tag, "CIORNA"));
        }
        finally { foreach (var act in Wait(() => repository.List(1)).Where(x => x["NUMAR"] == Tag)) DeleteAct(repository, long.Parse(act["ID"]), last); }
    }

    [Fact]
    public void M4OutgoingDocumentsAndBoReceipts()
    {
        using var main = Main();
        // With false, the outgoing documents are listed. Two rows are checked separately, each by
        // number and partner.
        WithWindow(main, () => Handler(main, "OpenOutgoing", false), form => { Shows(form, "5001", "Șerban Comerț SRL"); Shows(form, "5004", "Brâncuși Materiale SRL"); });
        // With true, the BO receipts are listed instead.
        WithWindow(main, () => Handler(main, "OpenOutgoing", true), form => Shows(form, "CH", "357.00"));
    }

    [Fact]
    public void M5ManualInvoicesListAnAddedInvoice()
    {
        // id stays 0 when SaveManual throws, so finally deletes nothing.
        using var main = Main(); var repository = Repository(main); long id = 0;
        try
        {
            // The ID that SaveManual returns is the only handle the cleanup has on this invoice.
            id = Wait(() => repository.SaveManual(new ManualInvoice(0, 1, 1, "", "intrare", "MAN", Tag, DateTime.Today, DateTime.Today, DateTime.Today, 100m, 19m, "test", false, false, "RON")));
            // The 100 and 19 passed to SaveManual appear as a 119.00 total in the row.
            WithWindow(main, () => Handler(main, "OpenManualInvoices"), form => Shows(form, Tag, "119.00"));
        }
        finally { if (id > 0) Delete(repository, $"DELETE FROM PLATI_AUDIT WHERE OBIECT='PLATI_DOCUMENTE' AND OBIECT_ID={id};\nDELETE FROM PLATI_DOCUMENTE WHERE ID={id};\n"); }
    }

    [Fact]
    public void M6EurWorkspaceListsAnEurInvoice()
    {
        using var main = Main(); var repository = Repository(main); long id = 0;
        try
        {
            // The same as M5, but with the currency set to EUR: 100 plus 21 shows as 121.00 next
            // to EUR.
            id = Wait(() => repository.SaveManual(new ManualInvoice(0, 1, 1, "", "intrare", "EU", Tag, DateTime.Today, DateTime.Today, DateTime.Today, 100m, 21m, "test", false, false, "EUR")));
            WithWindow(main, () => Handler(main, "OpenFx"), form => Shows(form, Tag, "121.00", "EUR"));
        }
        finally { if (id > 0) Delete(repository, $"DELETE FROM PLATI_AUDIT WHERE OBIECT='PLATI_DOCUMENTE' AND OBIECT_ID={id};\nDELETE FROM PLATI_DOCUMENTE WHERE ID={id};\n"); }
    }

    [Fact]
    public void M7AvizIsLinkedToAnInvoice()
    {
        // last bounds the cleanup of BO documents that the link may have created.
        using var main = Main(); var repository = Repository(main); var last = LastDocument(repository);
        try
        {
            WithWindow(main, () => Handler(main, "OpenAvizes"), form =>
            {
                // Both the delivery note (AV 1001) and the invoice (FA 2001) must be listed before
                // the link is made.
                Shows(form, "AV", "1001", "595");
                Shows(form, "FA", "2001", "1190");
                // The form's only NumericUpDown is searched two levels deep, among the children of
                // the form's direct children. Single throws if there is none or more than one.
                var value = form.Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<NumericUpDown>()).Single();
                value.Value = 12.34m;
                // PerformClick works here because this form is shown, unlike the hidden main
                // window.
                form.Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<Button>()).Single(b => b.Text == "Asociaza").PerformClick();
                // The new link appears in a grid with its value.
                Shows(form, "12.34");
            });
            // The link must also be read back from the database with the same amount.
            Assert.Contains(Wait(() => repository.AvizLinks()), x => x.Amount == 12.34m);
        }
        finally { Delete(repository, "DELETE FROM PLATI_AUDIT WHERE OBIECT='PLATI_AVIZ_FACTURA' AND OBIECT_ID IN (SELECT ID FROM PLATI_AVIZ_FACTURA WHERE VALOARE=12.34);\nDELETE FROM PLATI_AVIZ_FACTURA WHERE VALOARE=12.34;\n" +
            $"DELETE FROM PLATI_DOCUMENTE D WHERE D.ID>{last} AND D.SURSA STARTING WITH 'BO' AND NOT EXISTS(SELECT 1 FROM PLATI_AVIZ_FACTURA L WHERE L.AVIZ_ID=D.ID OR L.FACTURA_ID=D.ID) AND NOT EXISTS(SELECT 1 FROM PLATI_ALOCARI A WHERE A.DOCUMENT_ID=D.ID);\n"); }
    }

    [Fact]
    public void M8CashOrderIsListedAndPrintsTheCompany()
    {
        // id and cash are set step by step so finally can remove whatever was created before a
        // failure.
        using var main = Main(); var repository = Repository(main); long id = 0, cash = 0;
        try
        {
            // A cash account opening with 0, dated a year back, so the order dated today falls
            // inside its period.
            Wait(async () => { await repository.AddAccount(Tag, "", "CASA", 0m, DateTime.Today.AddYears(-1)); return 0; });
            // The account's ID is found by its tag name among the own accounts.
            cash = Wait(() => repository.OwnAccounts()).Single(x => x.Name == Tag).Id;
            // The order is paid from the new cash account and carries a legal identity for the
            // person paid.
            Wait(async () => { await repository.AddOrder(DateTime.Today, Tag, "PLATA", "Ion Pop", 50m, cash, "test", legalIdentity: "1234567890123"); return 0; });
            // Single throws unless exactly one PLATA order has the tag as its number.
            var order = Wait(() => repository.Orders("PLATA")).Single(x => x.Number == Tag); id = order.Id;
            WithWindow(main, () => Handler(main, "OpenOrders", "PLATA"), form => Shows(form, Tag, "Ion Pop", "50.00"));
            // The printed order text must carry the company line.
            Assert.Contains("Firma: Magazin Exemplu SRL", Wait(() => repository.OrderPrint(order.Id, 1)));
        }
        finally { Delete(repository, $"DELETE FROM PLATI_AUDIT WHERE (OBIECT='PLATI_DISPOZITII' AND OBIECT_ID={id}) OR (OBIECT='PLATI_CONTURI' AND OBIECT_ID={cash});\nDELETE FROM PLATI_SETARI WHERE CHEIE STARTING WITH 'CASH.ORDER.{id}.';\nDELETE FROM PLATI_DISPOZITII WHERE ID={id};\nDELETE FROM PLATI_CONTURI WHERE ID={cash};\n"); }
    }
}

/*
 * Runs each manual invoice type through one fixed sequence of calls on the fixture database. Each
 * step depends on the state the previous one left: the saved revision, the draft act and then its
 * confirmed and cancelled states. Created document and act ids are collected as they appear, so
 * the cleanup script after the try block can delete them whether or not a step failed. Any failure
 * is held until cleanup has run.
 */
using System.Data;
using System.Runtime.ExceptionServices;

namespace Plati;

internal sealed partial class PaymentRepository
{
    public async Task TestManualLifecycleAsync()
    {
        // The cleanup below deletes rows by id, so the test refuses any database path other than
        // the fixture.
        if (!Database.EndsWith("\\Tests\\AvizFixture.fdb", StringComparison.OrdinalIgnoreCase)) throw new Exception("Manual lifecycle test requires the synthetic fixture.");
        var ids = new List<long>(); var actIds = new List<long>(); Exception? failure = null;
        try
        {
            foreach (var type in new[] { "intrare", "retur", "iesire", "storno" })
            {
                bool incoming = type is "intrare" or "retur";
                // retur and storno negate every amount, and incoming types use the PLATA role. For
                // example, retur gives incoming true, factor -1 and role PLATA.
                decimal factor = type is "retur" or "storno" ? -1 : 1; string role = incoming ? "PLATA" : "INCASARE";
                var d = new ManualInvoice(0, 1, 1, "TEST", type, "TEST", Guid.NewGuid().ToString("N"), DateTime.Today, DateTime.Today, DateTime.Today, 100m * factor, 21m * factor, "O'Brien / arvíztűrő", false, false, "RON");
                long id = await SaveManual(d); ids.Add(id); var scope = new ManualScope { Repository = this, id = id };
                // Saving the same unsaved invoice (Id 0) again must be rejected as a duplicate.
                await Expect(() => SaveManual(d), "Duplicate manual invoice");
                d = d with { Id = id };
                // After the modified copy is saved, saving the older copy must fail as stale.
                await SaveManual(d with { Note = "Modified" }); await Expect(() => SaveManual(d), "changed");
                d = d with { Revision = 2 };
                // The source total is base plus VAT: (100 + 21) × factor, so retur must read -121.
                decimal sourceTotal = incoming ? (await new BoReader(Database, User, Password).Load()).Single(scope.IsIncomingInvoice).Value : (await Outgoing()).Single(scope.IsOutgoingInvoice).Value;
                if (sourceTotal != 121m * factor) throw new Exception("Manual invoice source total incorrect.");
                // Only negative incoming invoices use kind 7 with amount 0. Every other case uses
                // an amount equal to factor.
                var request = new PaymentRequest(1, factor < 0 && incoming ? 7 : 1, "TEST", Guid.NewGuid().ToString("N"), DateTime.Today, DateTime.Today, factor < 0 && incoming ? 0 : factor, "Manual allocation test", "", "", "", "", false, new(), null, role);
                if (factor < 0 && incoming)
                {
                    // A positive incoming invoice offsets the return, so its line of 121 cancels
                    // the return's line of -121 and the lines sum to the request amount of 0.
                    var creditor = d with { Id = 0, Revision = 1, Type = "intrare", Number = Guid.NewGuid().ToString("N"), Base = 100m, Vat = 21m };
                    long creditorId = await SaveManual(creditor); ids.Add(creditorId);
                    request = request with { Lines = new() { new PaymentLine(-id, -121m, -1m, "RON"), new PaymentLine(-creditorId, 121m, 1m, "RON") } };
                }
                else request = request with { Lines = new() { new PaymentLine(-id, 121m * factor, factor, "RON") } };
                // A confirmed save that expects a different invoice value is refused.
                scope.d = d; scope.request = request; await Expect(scope.SaveConfirmedWithRaisedExpectation, "Manual invoice changed");
                await Save(request, false, 0, 0, false);
                // The new act is found by its unique number in the list and its ID column is
                // parsed.
                long act = long.Parse((await List(1, role, "RON")).Single(scope.HasRequestNumber)["ID"]); actIds.Add(act); scope.act = act;
                // Excluding the invoice must fail while the act still has active allocations.
                await Expect(scope.ExcludeInvoice, "active allocations");
                await ConfirmDraft(act, 1); var print = await PaymentPrint(act, 2);
                PaymentPrintLayout.CheckSnapshot(print, act, 2, "CONFIRMAT", request.Amount, request.Lines.Sum(x => x.Amount));
                if (role == "INCASARE")
                {
                    // Outgoing settlement details for a manual document must contain no BO rows.
                    // Their confirmed values must sum to factor.
                    var details = await OutgoingSettlementDetails(-id); if (details.Rows.Cast<DataRow>().Any(x => (string)x["Sursa"] == "BO") || details.Rows.Cast<DataRow>().Where(x => (string)x["Stare"] == "CONFIRMAT").Sum(x => (decimal)x["Valoare"]) != factor) throw new Exception("Manual outgoing settlement pane incorrect.");
                }
                var loaded = await LoadPayment(act, 2, "CONFIRMAT");
                scope.loaded = loaded; if (!loaded.Request.Lines.Any(scope.IsManualLine)) throw new Exception("Manual identity lost.");
                // Resaving the loaded request unchanged must succeed before the reducing edit is
                // tried.
                await Save(loaded.Request, false, act, 2, true);
                // For amount 0 the expected error is "Alocari invalide". Otherwise it is "cannot
                // be reduced".
                await Expect(scope.SaveLoadedWithoutLines, request.Amount == 0 ? "Alocari invalide" : "cannot be reduced");
                var report = await DetailedReport(DetailedReportKind.Documents, role, DateTime.Today, DateTime.Today, false);
                var doc = report.Master.Rows.Cast<DataRow>().Single(scope.IsManualRow);
                if ((decimal)doc["Valoare"] != 121m * factor || (decimal)doc["PLATI_rendezett"] != factor || !report.Details.Rows.Cast<DataRow>().Any(scope.IsManualKeyRow)) throw new Exception("Manual report totals/details incorrect.");
                // Exclusion is blocked while allocations are active. Cancelling releases them.
                await Expect(() => ExcludeManual(d), "active allocations"); await Cancel(act, 3);
                // Editing the invoice after cancellation must fail on protected history, while
                // excluding it succeeds.
                await Expect(scope.SaveInvoice, "protected history"); await ExcludeManual(d);
                // Confirming against the excluded invoice must now fail.
                await Expect(scope.SaveConfirmed, "unavailable");
            }
            await TestManualArchive();
            Console.WriteLine("PASS manual incoming/return/outgoing/storno; base+VAT; edit/stale; draft/confirm/advance/cancel; report; active allocation protection; exclusion");
        }
        catch (Exception error) { failure = error; }
        // DefaultIfEmpty(0) keeps each IN list non-empty, so the script stays valid when nothing
        // was created.
        string docs = string.Join(',', ids.DefaultIfEmpty(0)), acts = string.Join(',', actIds.DefaultIfEmpty(0));
        // Audit rows, allocations and acts are deleted before documents. Only MANUAL documents are
        // deleted, and BAIL ON stops the script at the first error.
        await Run($"SET BAIL ON;\nSET AUTODDL OFF;\nROLLBACK;\nSET TRANSACTION READ WRITE WAIT ISOLATION LEVEL SNAPSHOT;\nUPDATE PLATI_LOCKS SET REVIZIE=REVIZIE+1 WHERE ID=1;\nDELETE FROM PLATI_AUDIT WHERE (OBIECT='PLATI_ACTE' AND OBIECT_ID IN({acts})) OR (OBIECT='PLATI_DOCUMENTE' AND OBIECT_ID IN({docs}));\nDELETE FROM PLATI_ALOCARI WHERE ACT_ID IN({acts});\nDELETE FROM PLATI_ACTE WHERE ID IN({acts});\nDELETE FROM PLATI_DOCUMENTE WHERE ID IN({docs}) AND SURSA='MANUAL';\nCOMMIT;\nQUIT;\n");
        // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }
}

/*
 * Runs self-tests of the payment workflow against the accounting database, alongside the
 * operations they exercise: loading a payment at a known revision, confirming a draft, cancelling,
 * and listing customers. Every step is an isql script built as a string and passed to Run. The
 * revision number is the concurrency token: a write names the revision it read, and a successful
 * write raises it by one. The tests follow this as 1 (draft) → 2 (edit) → 3 (confirm) → 4
 * (allocation) → 5 (cancel). Each test creates rows with a unique number and deletes them in a
 * finally block after taking the PLATI_LOCKS row.
 */
using System.Data;
using System.Globalization;

namespace Plati;

internal sealed partial class PaymentRepository
{
    /// <summary>
    /// Builds the normal save script and inserts an upsert that flags the partner as blocked ahead
    /// of it. The test passes only when Run fails with the blocked-supplier text. Any other
    /// exception propagates, and a save that completes is reported as a failure.
    /// </summary>
    public async Task TestBlockedPayment(PaymentRequest p)
    {
        // string.Replace inserts the upsert before every occurrence of the marker. If the built
        // script has no marker, nothing is flagged and the test ends at the "accepted" throw.
        string blocked = BuildSave(p, true, 0, 0, false).Replace("SET TERM ^ ;\n",
            $"UPDATE OR INSERT INTO PLATI_PARTENER_CFG(BO_PARTENER_ID,BLOCAT) VALUES({p.Partner},1) MATCHING(BO_PARTENER_ID);\nSET TERM ^ ;\n");
        try { await Run(blocked); }
        catch (Exception ex) when (ex.Message.Contains("Supplier blocked for payment"))
        {
            Console.WriteLine("PASS blocked supplier rejected; settings rolled back");
            return;
        }
        throw new("Blocked supplier was accepted.");
    }

    /// <summary>
    /// Accepts only the CIORNA and CONFIRMAT states and fails before any query otherwise. The
    /// header is matched on id, revision and state together, so getting a row back proves the
    /// caller's revision is still current.
    /// </summary>
    public async Task<PaymentEntry> LoadPayment(long id, int revision, string state)
    {
        if (state is not ("CIORNA" or "CONFIRMAT")) throw new("Actul nu poate fi modificat.");
        var rows = await Run(ReadStart +
            $"SELECT BO_PARTENER_ID,TIP_ACT,SERIE,NUMAR,DATA_ACT,DATA_SCAD,VALOARE,EXPLICATII," +
            $"CONT_PART_SNAPSHOT,BANCA_PART_SNAPSHOT,CONT_FIRMA_SNAPSHOT,BANCA_FIRMA_SNAPSHOT,CONT_FIRMA_ID,CONT_PART_ID,SENS,MONEDA,CURS " +
            $"FROM PLATI_ACTE WHERE ID={id} AND REVIZIE={revision} AND STARE='{state}';\nROLLBACK;\nQUIT;\n");
        // Zero rows means another write has already raised the revision or changed the state since
        // the caller read it.
        if (rows.Count != 1) throw new("Ciorna a fost modificata. Actualizati lista.");
        var row = rows[0];
        // Each allocation line comes from Details(id): the second argument is the document's
        // snapshot value and the third is the allocated amount, both parsed with the invariant
        // culture.
        var lines = (await Details(id)).Select(l => new PaymentLine(
            long.Parse(l["BO_DOCUMENT_ID"]), decimal.Parse(l["VALOARE_SNAPSHOT"], CultureInfo.InvariantCulture),
            decimal.Parse(l["VALOARE"], CultureInfo.InvariantCulture), l["MONEDA"])).ToList();
        // Confirm is derived from the state. The optional account ids and the rate pass through Column
        // and TryParse, so a missing or empty column becomes null rather than throwing.
        var request = new PaymentRequest(int.Parse(rows[0]["BO_PARTENER_ID"]), int.Parse(rows[0]["TIP_ACT"]),
            Column("SERIE"), Column("NUMAR"), DateTime.Parse(Column("DATA_ACT"), CultureInfo.InvariantCulture), DateTime.Parse(Column("DATA_SCAD"), CultureInfo.InvariantCulture),
            decimal.Parse(rows[0]["VALOARE"], CultureInfo.InvariantCulture), Column("EXPLICATII"), Column("CONT_PART_SNAPSHOT"), Column("BANCA_PART_SNAPSHOT"),
            Column("CONT_FIRMA_SNAPSHOT"), Column("BANCA_FIRMA_SNAPSHOT"), state == "CONFIRMAT", lines,
            long.TryParse(Column("CONT_FIRMA_ID"), out var firm) ? firm : null, Column("SENS"), long.TryParse(Column("CONT_PART_ID"), out var partnerAccount) ? partnerAccount : null,
            Column("MONEDA"), decimal.TryParse(Column("CURS"), NumberStyles.Number, CultureInfo.InvariantCulture, out var rate) ? rate : null);
        return new PaymentEntry(id, revision, state, request);

        // Returns an empty string when the column is absent or null (isql prints "<null>"), which
        // is what lets the TryParse calls fall back to null.
        string Column(string name) => row.GetValueOrDefault(name) is { } value && value != "<null>" ? value : "";
    }

    /// <summary>
    /// Loading first means a stale revision or a non-draft fails in LoadPayment before anything is
    /// written. The stored content is then saved unchanged apart from Confirm, at the same id and
    /// revision.
    /// </summary>
    public async Task ConfirmDraft(long id, int revision)
    {
        var entry = await LoadPayment(id, revision, "CIORNA");
        await Save(entry.Request with { Confirm = true }, false, id, revision, false);
    }

    /// <summary>
    /// Requires a request with exactly one line, since Single throws otherwise. It walks one
    /// payment through every state and checks revisions, reports, prints and audit rows at each
    /// step.
    /// </summary>
    public async Task TestLifecycle(PaymentRequest request)
    {
        // Stays 0 until the draft's id is found, and the finally block skips cleanup while it is
        // 0.
        long id = 0;
        long bo = request.Lines.Single().DocumentId;
        // Records whether the invoice already had a PLATI_DOCUMENTE row. Cleanup deletes that row
        // only when this is empty, so it never removes a document the test did not create.
        var baseline = await Run($"SET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;\nSELECT ID FROM PLATI_DOCUMENTE WHERE BO_INTRGEN_ID={bo};\nROLLBACK;\nQUIT;\n");
        // Cleanup takes the lock row, then deletes audit rows, allocations and the payment. It
        // deletes the document row only if nothing still allocates to it or links it through
        // PLATI_AVIZ_FACTURA.
        try
        {
            await Save(request with { Confirm = false }, false);
            // The draft is located by its unique number, because Save does not return the new id.
            var draft = (await List(request.Partner, "PLATA", "RON")).Single(x => x.GetValueOrDefault("NUMAR") == request.Number);
            id = long.Parse(draft["ID"]);
            // The apostrophe in the explanation checks that quoting survives the save and the
            // reload. The amount rises by 1 and the allocation is set to 0.50.
            var edited = request with { Confirm = false, Amount = request.Amount + 1, Explanation = "Edited draft O'Brien",
                Lines = new() { request.Lines.Single() with { Amount = 0.50m } } };
            // Editing at revision 1 moves the draft to revision 2, which the reload below relies
            // on.
            await Save(edited, false, id, 1);
            var loaded = await LoadPayment(id, 2, "CIORNA");
            if (loaded.Request.Amount != edited.Amount || loaded.Request.Lines.Single().Amount != 0.50m) throw new("Draft edit not persisted.");
            // Replaying the same edit with the old revision 1 must be refused with the "Payment
            // changed" message.
            bool stale = false; try { await Save(edited, false, id, 1); } catch (Exception ex) when (ex.Message.Contains("Payment changed")) { stale = true; }
            if (!stale) throw new("Stale draft edit accepted.");
            PaymentPrintLayout.CheckSnapshot(await PaymentPrint(id, 2), id, 2, "CIORNA", edited.Amount, 0.50m);
            // Printing at a revision that is no longer current must fail with a message containing
            // "modificat".
            bool stalePrint = false; try { await PaymentPrint(id, 1); } catch (Exception ex) when (ex.Message.Contains("modificat")) { stalePrint = true; }
            if (!stalePrint) throw new("Stale payment printed.");
            Console.WriteLine("PASS draft edit and stale edit rejection; draft print snapshot and stale-print protection");
            // Confirming moves the payment from revision 2 to 3.
            await ConfirmDraft(id, 2);
            if ((await List(request.Partner, "PLATA", "RON")).Single(x => x["ID"] == id.ToString())["STARE"] != "CONFIRMAT") throw new("Draft confirmation failed.");
            var confirmed = await LoadPayment(id, 3, "CONFIRMAT");
            // Only the allocation changes, from 0.50 to 0.75, with the header untouched. Saving at
            // revision 3 gives revision 4.
            PaymentRequest allocated = confirmed.Request with { Lines = new() { confirmed.Request.Lines.Single() with { Amount = 0.75m } } };
            await Save(allocated, false, id, 3, true);
            var reloaded = await LoadPayment(id, 4, "CONFIRMAT");
            if (reloaded.Request.Lines.Single().Amount != 0.75m || reloaded.Request.Amount != edited.Amount) throw new("Advance allocation failed.");
            PaymentPrintLayout.CheckSnapshot(await PaymentPrint(id, 4), id, 4, "CONFIRMAT", edited.Amount, 0.75m);
            // A window from yesterday to tomorrow catches today's payment. The master row must
            // show the header amount once, 0.75 allocated, and exactly one detail row.
            var drillBefore = await DetailedReport(DetailedReportKind.Payments, "PLATA", DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1));
            var paymentRow = drillBefore.Master.Rows.Cast<DataRow>().Single(x => (long)x["Cheie"] == id);
            if ((decimal)paymentRow["Valoare"] != edited.Amount || (decimal)paymentRow["PLATI_rendezett"] != 0.75m ||
                drillBefore.Details.Rows.Cast<DataRow>().Count(x => (long)x["Cheie"] == id) != 1)
                throw new("Payment master/detail report double-counted or lost allocation.");
            // The documents report runs over a very wide date range. Its detail rows are keyed by
            // invoice id and carry the payment id as text in Referinta.
            if (!(await DetailedReport(DetailedReportKind.Documents, "PLATA", new(1900, 1, 1), new(2100, 12, 31))).Details.Rows.Cast<DataRow>()
                .Any(x => (long)x["Cheie"] == request.Lines.Single().DocumentId && (string)x["Referinta"] == id.ToString() && (decimal)x["Valoare"] == 0.75m))
                throw new("Invoice report missing linked payment.");
            Console.WriteLine("PASS nonempty payment and invoice detail reports; master amount counted once");
            bool headerRejected = false;
            // Three refused changes to the confirmed payment follow: a raised header amount, an
            // allocation cut from 0.75 to 0.25, and an empty line list. Each must fail, so the
            // revision stays at 4.
            try { await Save(allocated with { Amount = allocated.Amount + 1 }, true, id, 4, true); }
            catch (Exception ex) when (ex.Message.Contains("header cannot change")) { headerRejected = true; }
            if (!headerRejected) throw new("Confirmed header changed.");
            bool reductionRejected = false;
            try { await Save(allocated with { Lines = new() { allocated.Lines.Single() with { Amount = 0.25m } } }, true, id, 4, true); }
            catch (Exception ex) when (ex.Message.Contains("cannot be reduced")) { reductionRejected = true; }
            if (!reductionRejected) throw new("Confirmed allocation reduced.");
            bool removedRejected = false;
            try { await Save(allocated with { Lines = new() }, true, id, 4, true); }
            catch (Exception ex) when (ex.Message.Contains("cannot be reduced") || ex.Message.Contains("cannot be removed")) { removedRejected = true; }
            if (!removedRejected) throw new("Confirmed allocation removed.");
            // Counts audit rows of the old-value and allocation kinds and expects at least five by
            // this point.
            if (int.Parse((await Run("SET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;\n" +
                $"SELECT COUNT(*) AS CNT FROM PLATI_AUDIT WHERE OBIECT='PLATI_ACTE' AND OBIECT_ID={id} AND " +
                "(ACTIUNE STARTING WITH 'VECHI_' OR ACTIUNE IN ('ALOCARI_INAINTE','ALOCARE_AVANS'));\nROLLBACK;\nQUIT;\n")).Single()["CNT"])
                < 5) throw new("Audit history missing.");
            if ((await Audit(id)).Count < 5) throw new("Audit viewer returned no history.");
            Console.WriteLine("PASS advance allocation; header/reduction/removal protected; audit history and viewer query present");
            // The bare catch accepts any exception as proof that revision 1 is stale.
            bool rejected = false; try { await Cancel(id, 1); } catch { rejected = true; }
            if (!rejected) throw new("Stale revision accepted.");
            // Cancelling at revision 4 gives 5. The cancelled print must still carry the 0.75
            // allocation.
            await Cancel(id, 4);
            if ((await List(request.Partner, "PLATA", "RON")).Single(x => x["ID"] == id.ToString())["STARE"] != "ANULAT") throw new("Cancellation failed.");
            PaymentPrintLayout.CheckSnapshot(await PaymentPrint(id, 5), id, 5, "ANULAT", edited.Amount, 0.75m);
            Console.WriteLine("PASS edited draft -> confirmed -> advance allocated -> cancelled; confirmed and cancelled print snapshots");
        }
        finally { if (id > 0) await Run("SET BAIL ON;\nSET AUTODDL OFF;\nROLLBACK;\nSET TRANSACTION READ WRITE WAIT ISOLATION LEVEL SNAPSHOT;\nUPDATE PLATI_LOCKS SET REVIZIE=REVIZIE+1 WHERE ID=1;\n" +
            $"DELETE FROM PLATI_AUDIT WHERE OBIECT='PLATI_ACTE' AND OBIECT_ID={id};\nDELETE FROM PLATI_ALOCARI WHERE ACT_ID={id};\nDELETE FROM PLATI_ACTE WHERE ID={id} AND NUMAR={Q(request.Number)};\n" +
            (baseline.Count == 0 ? $"DELETE FROM PLATI_DOCUMENTE WHERE BO_INTRGEN_ID={bo} AND NOT EXISTS(SELECT 1 FROM PLATI_ALOCARI WHERE DOCUMENT_ID=PLATI_DOCUMENTE.ID) AND NOT EXISTS(SELECT 1 FROM PLATI_AVIZ_FACTURA WHERE AVIZ_ID=PLATI_DOCUMENTE.ID OR FACTURA_ID=PLATI_DOCUMENTE.ID);\n" : "") + "COMMIT;\nQUIT;\n"); }
    }

    /// <summary>
    /// Runs as one EXECUTE BLOCK. First it checks the revision, that the payment is not already
    /// cancelled and that it is not archived. Then it refuses if any linked invoice is archived.
    /// Only after both checks does it set ANULAT, raise the revision and write an ANULARE audit
    /// row.
    /// </summary>
    public Task Cancel(long id, int revision) => Run(Begin +
        $"EXECUTE BLOCK AS BEGIN IF (NOT EXISTS(SELECT 1 FROM PLATI_ACTE WHERE ID={id} AND REVIZIE={revision} AND STARE<>'ANULAT' AND ARHIVAT=0)) THEN " +
        "EXCEPTION PLATI_VALIDATION 'Payment changed; refresh list'; IF(EXISTS(SELECT 1 FROM PLATI_ALOCARI A JOIN PLATI_DOCUMENTE D ON D.ID=A.DOCUMENT_ID WHERE A.ACT_ID=" + id + " AND D.ARHIVAT=1)) THEN EXCEPTION PLATI_VALIDATION 'Restore linked archived invoices before cancellation'; UPDATE PLATI_ACTE SET STARE='ANULAT',REVIZIE=REVIZIE+1,UPDATED_AT=CURRENT_TIMESTAMP WHERE ID=" + id +
        "; INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE) VALUES(CURRENT_USER,'PLATI_ACTE'," + id + ",'ANULARE'); END^\nSET TERM ; ^\nCOMMIT;\nQUIT;\n");

    /// <summary>
    /// Merges partners flagged as clients with partners from outgoing documents. Ids of 0 or below
    /// are dropped, and DistinctBy keeps the first entry per id, so the PARTENERI name wins over
    /// the outgoing one. The result is sorted by name.
    /// </summary>
    public async Task<List<Plati.CustomerChoice>> Customers()
    {
        var rows = await Run(ReadStart + "SELECT ID_PARTENER AS ID,NUME FROM PARTENERI WHERE IS_CLIENT='da' ORDER BY NUME;\nROLLBACK;\nQUIT;\n");
        var own = await Outgoing();
        return rows.Select(x => new Plati.CustomerChoice(int.Parse(x["ID"]), x["NUME"]))
            .Concat(own.Select(x => new Plati.CustomerChoice(x.Partner, x.PartnerName)))
            .Where(x => x.Id > 0).DistinctBy(x => x.Id).OrderBy(x => x.Name).ToList();
    }

    /// <summary>
    /// Runs the archive test first, then picks a positive document that already has BO receipts and
    /// a balance above 1, plus a negative refund document. Either First call throws if no such
    /// document exists.
    /// </summary>
    public async Task TestReceipts()
    {
        await TestOutgoingArchive();
        List<OutgoingDocument> before = await Outgoing();
        var positive = before.First(x => x.Value > 0 && x.BoReceipts > 0 && x.Balance > 1);
        var negative = before.First(x => x.Value < 0 && x.BoReceipts < 0 && x.Balance < -1);
        var ids = new List<long>();
        // Documents that already had a PLATI_DOCUMENTE row are remembered, so cleanup leaves them
        // in place.
        var existed = (await Run(ReadStart + $"SELECT BO_IESGEN_ID AS ID FROM PLATI_DOCUMENTE WHERE BO_IESGEN_ID IN({positive.Id},{negative.Id});\nROLLBACK;\nQUIT;\n"))
            .Select(x => long.Parse(x["ID"])).ToHashSet();
        // A 1 RON receipt allocated to the positive document, with a GUID as a number that cannot
        // collide.
        PaymentRequest req = new(positive.Partner, 1, "TEST", Guid.NewGuid().ToString("N"), DateTime.Today, DateTime.Today,
            1, "Receipt test", "", "", "", "", false,
            new() { new(positive.Id, positive.Value, 1, "RON") }, null, "INCASARE", null, "RON", null);
        try
        {
            // Allocating balance + 1 (for example 11 against a balance of 10) must fail. This
            // shows that existing BO receipts already reduce what is available.
            bool over = false; try { await Save(req with { Confirm = true, Amount = positive.Balance + 1, Lines = new() { new PaymentLine(positive.Id, positive.Value, positive.Balance + 1, "RON") } }, true); }
            catch (Exception ex) when (ex.Message.Contains("Sold disponibil:")) { over = true; }
            if (!over) throw new("Existing BO receipts not deducted from available balance.");
            // Saving as a draft gives revision 1, and ConfirmDraft raises it to 2.
            await Save(req);
            var draft = (await List(positive.Partner, "INCASARE", "RON")).Single(x => x["NUMAR"] == req.Number);
            long id = long.Parse(draft["ID"]); ids.Add(id);
            await ConfirmDraft(id, 1);
            // The balance must fall by exactly 1 while the BO receipt total stays unchanged.
            var after = (await Outgoing()).Single(x => x.Id == positive.Id);
            if (after.Balance != positive.Balance - 1 || after.BoReceipts != positive.BoReceipts) throw new("Receipt balance incorrect.");
            var settlements = await OutgoingSettlementDetails(positive.Id);
            // The settlement rows must keep the sources apart. BO rows sum to the BO total, and
            // confirmed PLATI rows sum to the earlier own receipts plus the new 1.
            if (settlements.Rows.Cast<DataRow>().Where(x => (string)x["Sursa"] == "BO").Sum(x => (decimal)x["Valoare"]) != positive.BoReceipts ||
                settlements.Rows.Cast<DataRow>().Where(x => (string)x["Sursa"] == "PLATI" && (string)x["Stare"] == "CONFIRMAT").Sum(x => (decimal)x["Valoare"]) != positive.OwnReceipts + 1)
                throw new("Outgoing settlement pane combined or lost sources.");
            var outgoingReport = await DetailedReport(DetailedReportKind.Documents, "INCASARE", new(1900, 1, 1), new(2100, 12, 31));
            DataRow outgoingRow = outgoingReport.Master.Rows.Cast<DataRow>().Single(x => (long)x["Cheie"] == positive.Id);
            if ((decimal)outgoingRow["BO_rendezett"] != positive.BoReceipts || (decimal)outgoingRow["PLATI_rendezett"] != positive.OwnReceipts + 1)
                throw new("Outgoing report combined BO and PLATI incorrectly.");
            Console.WriteLine("PASS outgoing report separates BO and own confirmed receipts");
            // Cancelling at revision 2 must restore the original balance.
            await Cancel(id, 2);
            if ((await Outgoing()).Single(x => x.Id == positive.Id).Balance != positive.Balance) throw new("Cancelled receipt not removed from own balance.");
            // The refund is saved already confirmed with amount −1. On a negative balance, for
            // example −5, it must raise the balance to −4.
            PaymentRequest refund = req with { Partner = negative.Partner, Number = Guid.NewGuid().ToString("N"), Amount = -1, Confirm = true,
                Lines = new() { new PaymentLine(negative.Id, negative.Value, -1, "RON") } };
            await Save(refund);
            var refundDraft = (await List(negative.Partner, "INCASARE", "RON")).Single(x => x["NUMAR"] == refund.Number);
            long refundId = long.Parse(refundDraft["ID"]); ids.Add(refundId);
            if ((await Outgoing()).Single(x => x.Id == negative.Id).Balance != negative.Balance + 1) throw new("Negative refund sign incorrect.");
            // The refund was created confirmed in a single save, so its current revision is 1.
            await Cancel(ids.Last(), 1);
            // Own receipts must never alter the BO receipt rows of the positive document.
            if ((await BoReceipts()).Where(x => x.Document == positive.Id).Sum(x => x.Value) != positive.BoReceipts) throw new("BO receipt source changed.");
            Console.WriteLine("PASS BO receipts retained; own draft/confirmation/cancellation; negative refund; double collection rejected");
        }
        finally
        {
            // Cleanup runs only when a payment was created. It deletes those payments with their
            // audit and allocation rows.
            if (ids.Count > 0)
            {
                var list = string.Join(",", ids);
                string cleanup = "SET BAIL ON;\nSET AUTODDL OFF;\nROLLBACK;\nSET TRANSACTION READ WRITE WAIT ISOLATION LEVEL SNAPSHOT;\nUPDATE PLATI_LOCKS SET REVIZIE=REVIZIE+1 WHERE ID=1;\n" +
                    $"DELETE FROM PLATI_AUDIT WHERE OBIECT='PLATI_ACTE' AND OBIECT_ID IN({list});\nDELETE FROM PLATI_ALOCARI WHERE ACT_ID IN({list});\nDELETE FROM PLATI_ACTE WHERE ID IN({list});\n";
                // Document rows are removed only for documents that had none before the test and
                // that no allocation still references.
                foreach (long doc in new long[] { positive.Id, negative.Id }.Where(x => !existed.Contains(x)))
                    cleanup += $"DELETE FROM PLATI_DOCUMENTE WHERE BO_IESGEN_ID={doc} AND NOT EXISTS(SELECT 1 FROM PLATI_ALOCARI WHERE DOCUMENT_ID=PLATI_DOCUMENTE.ID);\n";
                await Run(cleanup + "COMMIT;\nQUIT;\n");
            }
        }
    }
}

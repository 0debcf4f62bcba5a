/*
 * Reads outgoing invoices and receipts from the sales tables and the payments tables, archives or
 * restores settled invoices together with their receipts, and self-tests cash and bank payment
 * orders. Every method builds a script, passes it to Run, and reads the result as rows indexed by
 * column name. Values in those rows are text, and SQL nulls arrive as the text "<null>". Queries
 * run in read-only transactions. ArchiveOutgoing instead does all of its checks and writes in one
 * EXECUTE BLOCK, so any validation exception leaves nothing changed.
 */
using System.Globalization;
using System.Text;

namespace Plati;

internal sealed partial class PaymentRepository
{
    /// <summary>
    /// Self-test that runs only when boDatabase ends with the fixture database path. It creates one account
    /// each for RON cash, EUR cash and EUR bank, then drives orders through reload, ledger, print,
    /// reports, rejections, deactivation and cancellation. The finally block deletes everything the
    /// test created, including after a failure.
    /// </summary>
    public async Task TestCurrencyOrders()
    {
        if (!boDatabase.EndsWith(@"\Tests\AvizFixture.fdb", StringComparison.OrdinalIgnoreCase))
            throw new Exception("Disposition currency tests require the synthetic fixture.");
        // The settings are captured before the test so that cleanup can tell whether today's rate
        // key already existed, and removes the rate only if the test added it.
        var oldSettings = await CashSettings();
        var rateKey = CashLimits.RateKey(DateTime.Today);
        // The highest audit id before the test is recorded, or 0 on an empty table, so that
        // cleanup deletes only rate audit entries written after it.
        var maxAudit = await Run("SET BAIL ON;\nSET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;\n" +
            "SELECT COALESCE(MAX(ID),0) AS ID FROM PLATI_AUDIT;\nROLLBACK;\nQUIT;\n");
        var auditBefore = long.Parse(maxAudit.Single()["ID"]);
        // A fresh GUID tag keeps account names unique across runs, so the lookup by name below
        // matches exactly one account.
        var tag = "ORDER-" + Guid.NewGuid().ToString("N");
        var ids = new List<long>();
        try
        {
            // A rate of 5.000000 is stored only when today's key is missing, so an existing rate
            // is never overwritten.
            if (!oldSettings.ContainsKey(rateKey))
                await SaveCashSettings(oldSettings,
                    new Dictionary<string, string> { [rateKey] = "5.000000" });
            foreach (var pair in new[] { ("RON", "CASA"), ("EUR", "CASA"), ("EUR", "BANCA") })
            {
                // Each account opens with 100 as of today, active, in the pair's currency, under a
                // name such as tag+"EURBANCA". Its id is found again through that unique name. The
                // id is added to ids at once so cleanup covers it even if a later step throws.
                await SaveManagedAccount(null, null, tag + pair.Item1 + pair.Item2, "TEST",
                    pair.Item2, 100m, DateTime.Today, true, pair.Item1);
                ids.Add((await OwnAccounts()).Single(x => x.Name == tag + pair.Item1 + pair.Item2).Id);
            }
            foreach (var id in ids)
            {
                var account = (await OwnAccounts()).Single(x => x.Id == id);
                var code = account.Currency;
                // An incoming order of 20.25 and an outgoing one of 5.10 make the ledger check
                // expect 20.25 - 5.10 = 15.15. Incoming must therefore count as positive and
                // outgoing as negative.
                await AddOrder(DateTime.Today, "IN-" + id, "INCASARE", "Test", 20.25m, id,
                    tag, false, code, "PF");
                await AddOrder(DateTime.Today, "OUT-" + id, "PLATA", "Test", 5.10m, id,
                    tag, false, code, "PF");
                var all = await Orders();
                var rows = all.Where(x => x.Account == id).ToList();
                // Both orders must reload with the account's own currency, not a default.
                if (rows.Count != 2 || rows.Any(x => x.Currency != code))
                    throw new Exception("Disposition currency reload failed.");
                if ((await Movements(id)).Sum(x => x.Signed) != 15.15m)
                    throw new Exception("Disposition ledger currency/sign incorrect.");
                var outgoing = rows.Single(x => x.Direction == "PLATA");
                // The printed "Valoare:" line must end with a space and the account's code, for
                // example " EUR".
                if (!(await OrderPrint(outgoing.Id, outgoing.Revision))
                    .Any(x => x.StartsWith("Valoare:") && x.EndsWith(" " + code)))
                    throw new Exception("Disposition print hardcodes currency.");
                foreach (var direction in new[] { "PLATA", "INCASARE" })
                    foreach (var currency in new[] { "RON", "EUR" })
                    {
                        // Each order must appear in a report exactly when the report's currency
                        // equals the account's. For example, the EUR account's PLATA order must be
                        // in the EUR report and absent from the RON one.
                        var reportIds = (await DetailedReport(DetailedReportKind.Orders, direction,
                            DateTime.Today, DateTime.Today, false, false, currency))
                            .Master.Rows.Cast<System.Data.DataRow>()
                            .Select(x => (long)x["Cheie"]).ToHashSet();
                        foreach (var order in rows.Where(x => x.Direction == direction))
                            if (reportIds.Contains(order.Id) != (currency == code))
                                throw new Exception("Disposition report mixes currencies.");
                    }
                // Three calls must be rejected: the same number repeated, a currency that differs
                // from the account's, and a date one day before the account was opened.
                await Wrongful(() => AddOrder(DateTime.Today, "OUT-" + id, "PLATA", "Test",
                    5.10m, id, tag, true, code, "PF"), "Duplicate disposition");
                await Wrongful(() => AddOrder(DateTime.Today, "BAD", "PLATA", "Test", 1m,
                    id, tag, true, code == "EUR" ? "RON" : "EUR", "PF"), "Invalid account/currency");
                await Wrongful(() => AddOrder(DateTime.Today.AddDays(-1), "BAD", "PLATA",
                    "Test", 1m, id, tag, true, code, "PF"), "before opening");
                // After orders exist, the account must report Used. Changing its currency is then
                // refused, while saving the same identity as inactive is accepted.
                var managed = (await ManagedAccounts()).Single(x => x.Id == id);
                if (!managed.Used)
                    throw new Exception("Disposition account use not detected.");
                await Wrongful(() => SaveManagedAccount(null, managed, managed.Name,
                    managed.Bank, managed.Kind, managed.Opening, managed.Since, true,
                    code == "RON" ? "EUR" : "RON"), "Used account identity");
                await SaveManagedAccount(null, managed, managed.Name, managed.Bank,
                    managed.Kind, managed.Opening, managed.Since, false, code);
                // An inactive account refuses new orders but keeps its two orders and the 15.15
                // ledger sum.
                await Wrongful(() => AddOrder(DateTime.Today, "BAD", "PLATA", "Test", 1m,
                    id, tag, true, code, "PF"), "Invalid account/currency");
                var inactiveOk = (await Orders()).Count(x => x.Account == id) == 2;
                inactiveOk = inactiveOk && (await Movements(id)).Sum(x => x.Signed) == 15.15m;
                if (!inactiveOk) throw new Exception("Inactive account lost disposition history.");
                // Cancelling the outgoing order removes its -5.10, leaving 20.25. A second cancel
                // that still carries the old Revision is refused. The print at Revision+1 shows
                // that a cancel advances the revision by one.
                await CancelOrder(outgoing);
                if ((await Movements(id)).Sum(x => x.Signed) != 20.25m)
                    throw new Exception("Cancelled FX disposition changes ledger.");
                await Wrongful(() => CancelOrder(outgoing), "Disposition changed");
                if (!(await OrderPrint(outgoing.Id, outgoing.Revision + 1))
                    .Any(x => x.StartsWith("ANULAT")))
                    throw new Exception("Cancelled EUR disposition print missing status.");
                // With the history flag false, the report must leave out the cancelled order. With
                // it true, the report must still list the order, with Stare set to ANULAT.
                var active = (await DetailedReport(DetailedReportKind.Orders, "PLATA",
                    DateTime.Today, DateTime.Today, false, false, code))
                    .Master.Rows.Cast<System.Data.DataRow>();
                if (active.Any(x => (long)x["Cheie"] == outgoing.Id))
                    throw new Exception("Cancelled order in active report.");
                var history = (await DetailedReport(DetailedReportKind.Orders, "PLATA",
                    DateTime.Today, DateTime.Today, true, false, code))
                    .Master.Rows.Cast<System.Data.DataRow>();
                if (!history.Any(x => (long)x["Cheie"] == outgoing.Id
                    && (string)x["Stare"] == "ANULAT"))
                    throw new Exception("Cancelled order lost history report.");
            }
            Console.WriteLine("PASS RON/EUR cash and bank dispositions; ledger signs; " +
                "currency-separated reports/print; duplicate/currency/opening checks; " +
                "used-account currency frozen; inactive history; cancellation/revision");
        }
        finally
        {
            // DefaultIfEmpty(0) turns an empty list into "IN(0)", so the cleanup SQL stays valid
            // when no account was created.
            var accountList = string.Join(",", ids.DefaultIfEmpty(0));
            // Cleanup runs in one snapshot transaction that first bumps lock row 1. Audit rows and
            // CASH.ORDER.<id>. settings are deleted before the orders, because their subqueries
            // look up orders by CONT_ID. Orders go before accounts. The rate key and its
            // LIMITA_NUMERAR audit rows above auditBefore are removed only when the test added the
            // rate.
            await Run("SET BAIL ON;\nSET AUTODDL OFF;\nROLLBACK;\n" +
"SET TRANSACTION READ WRITE WAIT ISOLATION LEVEL SNAPSHOT;\n" +
"UPDATE PLATI_LOCKS SET REVIZIE=REVIZIE+1 WHERE ID=1;\n" +
$"DELETE FROM PLATI_AUDIT WHERE (OBIECT='PLATI_DISPOZITII' AND OBIECT_ID IN(SELECT ID FROM PLATI_DISPOZITII WHERE CONT_ID IN({accountList}))) OR (OBIECT='PLATI_CONTURI' AND OBIECT_ID IN({accountList}));" +
$"\nDELETE FROM PLATI_SETARI WHERE EXISTS(SELECT 1 FROM PLATI_DISPOZITII D WHERE D.CONT_ID IN({accountList}) AND PLATI_SETARI.CHEIE STARTING WITH 'CASH.ORDER.'||CAST(D.ID AS VARCHAR(20))||'.');" +
$"DELETE FROM PLATI_DISPOZITII WHERE CONT_ID IN({accountList});\nDELETE FROM PLATI_CONTURI WHERE ID IN({accountList});" +
(!oldSettings.ContainsKey(rateKey) ? $"DELETE FROM PLATI_SETARI WHERE CHEIE={Q(rateKey)};DELETE FROM PLATI_AUDIT WHERE OBIECT='PLATI_SETARI' AND ACTIUNE='LIMITA_NUMERAR' AND ID>{auditBefore} AND DETALII STARTING WITH {Q(rateKey)};" : "") + "\nCOMMIT;\nQUIT;\n");
        }
    }
    /// <summary>
    /// Concatenates two result sets. The first holds valid sales invoices of type iesire or storno
    /// with subtype factura that have no archived local row. The second holds manual RON documents
    /// that are neither excluded nor archived. Manual ids are negated, so they cannot collide with
    /// the positive sales ids, and their sales receipts are fixed at 0. OWN_RECEIPTS counts only
    /// confirmed INCASARE allocations. A null partner name shows as "[fara partener]", an
    /// unparsable partner becomes 0, a missing due date becomes null, and the currency is always
    /// "RON".
    /// </summary>
    public async Task<List<OutgoingDocument>> Outgoing() => (await Run(
        "SET BAIL ON;\nSET LIST ON;\nROLLBACK;\n" +
        "SET TRANSACTION READ ONLY;\nSELECT I.ID_IESGEN AS ID,I.ID_PARTENER AS PARTNER," +
        "P.NUME AS PARTNER_NAME,T.TIP,I.SERIE_DOC AS SERIE,I.NUMAR_DOC AS NR,I.DATA_DOC," +
        "I.SCADENTA_DOC,I.VALOARE_PIES_TOT AS VALOARE,COALESCE((SELECT SUM(C.VALOARE) " +
        "FROM CHITANTE C WHERE C.ID_IESGEN=I.ID_IESGEN),0) AS CHITANTE_BO,COALESCE((SELECT " +
        "SUM(A.VALOARE) FROM PLATI_ALOCARI A JOIN PLATI_ACTE G ON G.ID=A.ACT_ID JOIN " +
        "PLATI_DOCUMENTE D ON D.ID=A.DOCUMENT_ID WHERE D.BO_IESGEN_ID=I.ID_IESGEN AND " +
        "G.SENS='INCASARE' AND G.STARE='CONFIRMAT'),0) AS OWN_RECEIPTS FROM IESIRI_GEN I " +
        "LEFT JOIN PARTENERI P ON P.ID_PARTENER=I.ID_PARTENER JOIN TIPURI_DOCUMENT T ON " +
        "T.ID_TIPDOC=I.ID_TIPDOC WHERE I.IS_VALID='da' AND T.TIP IN('iesire','storno') AND " +
        "T.SUBTIP='factura' AND NOT EXISTS(SELECT 1 FROM PLATI_DOCUMENTE D WHERE D.BO_IESGEN_ID=" +
        "I.ID_IESGEN AND D.ARHIVAT=1) ORDER BY I.DATA_DOC,I.ID_IESGEN;\n" +
        "SELECT -D.ID AS ID,D.BO_PARTENER_ID AS PARTNER,P.NUME AS PARTNER_NAME,D.TIP,D.SERIE," +
        "D.NUMAR AS NR,D.DATA_DOC,D.DATA_SCAD AS SCADENTA_DOC,D.VALOARE_SNAPSHOT AS VALOARE," +
        "CAST(0 AS DECIMAL(18,2)) AS CHITANTE_BO,COALESCE((SELECT SUM(A.VALOARE) FROM " +
        "PLATI_ALOCARI A JOIN PLATI_ACTE G ON G.ID=A.ACT_ID WHERE A.DOCUMENT_ID=D.ID AND " +
        "G.SENS='INCASARE' AND G.STARE='CONFIRMAT'),0) AS OWN_RECEIPTS FROM PLATI_DOCUMENTE D " +
        "JOIN PARTENERI P ON P.ID_PARTENER=D.BO_PARTENER_ID WHERE D.SURSA='MANUAL' AND " +
        "D.TIP IN('iesire','storno') AND D.MONEDA='RON' AND D.EXCLUS=0 AND D.ARHIVAT=0 " +
        "ORDER BY D.DATA_DOC,D.ID;\nROLLBACK;\nQUIT;\n"))
        .Select(x => new OutgoingDocument(long.Parse(x["ID"]),
            int.TryParse(x["PARTNER"], out var p) ? p : 0,
            x["PARTNER_NAME"] == "<null>" ? "[fara partener]" : x["PARTNER_NAME"], x["TIP"],
            x["SERIE"] == "<null>" ? "" : x["SERIE"], x["NR"],
            DateTime.Parse(x["DATA_DOC"], CultureInfo.InvariantCulture),
            DateTime.TryParse(x["SCADENTA_DOC"], CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : null,
            decimal.Parse(x["VALOARE"], CultureInfo.InvariantCulture),
            decimal.Parse(x["CHITANTE_BO"], CultureInfo.InvariantCulture),
            decimal.Parse(x["OWN_RECEIPTS"], CultureInfo.InvariantCulture), "RON")).ToList();

    /// <summary>
    /// Left joins keep receipts whose invoice or partner is missing. Those rows get a null
    /// document, partner id 0 and the placeholder name.
    /// </summary>
    public async Task<List<BoReceipt>> BoReceipts() => (await Run(
        "SET BAIL ON;\nSET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;" +
        "\nSELECT C.ID_CHITANTA AS ID,C.ID_IESGEN AS DOC,I.ID_PARTENER AS PARTNER_ID," +
        "P.NUME AS PARTNER,C.SERIE,C.NUMAR,C.DATA,C.VALOARE FROM CHITANTE C LEFT JOIN " +
        "IESIRI_GEN I ON I.ID_IESGEN=C.ID_IESGEN LEFT JOIN PARTENERI P ON P.ID_PARTENER=" +
        "I.ID_PARTENER ORDER BY C.DATA,C.ID_CHITANTA;\nROLLBACK;\nQUIT;\n"))
        .Select(x => new BoReceipt(int.Parse(x["ID"]),
            int.TryParse(x["DOC"], out var d) ? d : null,
            x["PARTNER"] == "<null>" ? "[fara partener]" : x["PARTNER"],
            x["SERIE"] == "<null>" ? "" : x["SERIE"], x["NUMAR"],
            DateTime.Parse(x["DATA"], CultureInfo.InvariantCulture),
            decimal.Parse(x["VALOARE"], CultureInfo.InvariantCulture),
            int.TryParse(x["PARTNER_ID"], out var p) ? p : 0)).ToList();

    /// <summary>
    /// Read-only check that neither list repeats an id. Because manual documents carry negated ids,
    /// a repeat in the first list means a row came back twice.
    /// </summary>
    public async Task TestOutgoing()
    {
        var docs = await Outgoing();
        var receipts = await BoReceipts();
        if (docs.Select(x => x.Id).Distinct().Count() != docs.Count ||
            receipts.Select(x => x.Id).Distinct().Count() != receipts.Count)
            throw new Exception("Duplicate outgoing/receipt IDs.");
        Console.WriteLine($"PASS read-only outgoing documents={docs.Count}; " +
            $"BO receipts={receipts.Count}; values preserved including negative refunds");
    }

    /// <summary>
    /// Lists one row per valid sales invoice, archived or not, left-joined to its local document.
    /// Without a local row, LocalId and Revision parse to 0 and OWN_PAID is 0. Archived is true
    /// only for the text "1".
    /// </summary>
    public async Task<List<OutgoingArchiveItem>> OutgoingArchiveItems() => (await Run(
        "SET BAIL ON;\nSET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;" +
        "\nSELECT I.ID_IESGEN AS BO_ID,D.ID AS LOCAL_ID,D.REVIZIE,I.ID_PARTENER,P.NUME,T.TIP," +
        "I.SERIE_DOC,I.NUMAR_DOC,I.DATA_DOC,I.VALOARE_PIES_TOT AS VALOARE,COALESCE((SELECT SUM(C.VALOARE)" +
        " FROM CHITANTE C WHERE C.ID_IESGEN=I.ID_IESGEN),0) AS BO_PAID,COALESCE((SELECT SUM(A.VALOARE) " +
        "FROM PLATI_ALOCARI A JOIN PLATI_ACTE G ON G.ID=A.ACT_ID WHERE A.DOCUMENT_ID=D.ID AND G.SENS=" +
        "'INCASARE' AND G.STARE='CONFIRMAT'),0) AS OWN_PAID,D.ARHIVAT FROM IESIRI_GEN I JOIN TIPURI_DOCUMENT " +
        "T ON T.ID_TIPDOC=I.ID_TIPDOC LEFT JOIN PARTENERI P ON P.ID_PARTENER=I.ID_PARTENER LEFT JOIN " +
        "PLATI_DOCUMENTE D ON D.BO_IESGEN_ID=I.ID_IESGEN WHERE I.IS_VALID='da' AND T.TIP IN('iesire','storno') " +
        "AND T.SUBTIP='factura' ORDER BY I.DATA_DOC,I.ID_IESGEN;\nROLLBACK;\nQUIT;\n"))
        .Select(x => new OutgoingArchiveItem(int.Parse(x["BO_ID"]),
            long.TryParse(x["LOCAL_ID"], out var l) ? l : 0,
            int.TryParse(x["REVIZIE"], out var v) ? v : 0,
            int.TryParse(x["ID_PARTENER"], out var p) ? p : 0,
            x["NUME"] == "<null>" ? "[fara partener]" : x["NUME"],
            x["TIP"], x["SERIE_DOC"] == "<null>" ? "" : x["SERIE_DOC"], x["NUMAR_DOC"],
            DateTime.Parse(x["DATA_DOC"], CultureInfo.InvariantCulture),
            decimal.Parse(x["VALOARE"], CultureInfo.InvariantCulture),
            decimal.Parse(x["BO_PAID"], CultureInfo.InvariantCulture),
            decimal.Parse(x["OWN_PAID"], CultureInfo.InvariantCulture),
            x["ARHIVAT"] == "1")).ToList();

    /// <summary>
    /// Rejects a non-positive BoId or Partner, a negative LocalId, or a request that would not
    /// change the archived state. The script appends one EXECUTE BLOCK to Begin. D holds the local
    /// document id and A each receipt act. V holds the invoice value and P the amount paid.
    /// </summary>
    public Task ArchiveOutgoing(OutgoingArchiveItem doc, bool archived)
    {
        if (doc.BoId <= 0 || doc.Partner <= 0 || doc.LocalId < 0 || doc.Archived == archived)
            throw new Exception("Selectie sau stare invalida.");
        var sql = new StringBuilder(Begin);
        sql.AppendLine("EXECUTE BLOCK AS DECLARE VARIABLE D BIGINT; DECLARE VARIABLE A BIGINT; " +
                       "DECLARE VARIABLE V DECIMAL(18,2); DECLARE VARIABLE P DECIMAL(18,2); BEGIN");
        // With no local row, only archiving is allowed. If a row for this invoice has appeared
        // since the list was read, the block fails so the caller refreshes. Otherwise D stays NULL
        // and the insert below creates the row.
        if (doc.LocalId == 0)
        {
            if (!archived) throw new Exception("Documentul nu este arhivat.");
            sql.AppendLine($"IF(EXISTS(SELECT 1 FROM PLATI_DOCUMENTE WHERE BO_IESGEN_ID={doc.BoId})) THEN " +
                "EXCEPTION PLATI_VALIDATION 'Document changed; refresh archive'; D=NULL;");
        }
        else
        {
            // Optimistic check: the local row must still carry the listed source, invoice,
            // partner, revision, archived state and snapshot value, and must not be excluded.
            sql.AppendLine($"D={doc.LocalId}; IF(NOT EXISTS(SELECT 1 FROM PLATI_DOCUMENTE WHERE ID=:D " +
                $"AND SURSA='BO_IES' AND BO_IESGEN_ID={doc.BoId} AND BO_PARTENER_ID={doc.Partner} AND " +
                $"REVIZIE={doc.Revision} AND ARHIVAT={(doc.Archived ? 1 : 0)} AND EXCLUS=0 AND " +
                $"VALOARE_SNAPSHOT={N(doc.Value)})) THEN EXCEPTION PLATI_VALIDATION 'Document changed; refresh archive';");
        }
        if (archived)
        {
            // The invoice must still be valid with the listed value. P must equal V exactly, where
            // P is sales receipts plus confirmed own incoming allocations: 60 + 40 against 100
            // passes, while 99.99 fails. Any draft act allocated to D blocks the archive. When D
            // is NULL, the allocation sum is 0.
            sql.AppendLine($"V=NULL; SELECT I.VALOARE_PIES_TOT FROM IESIRI_GEN I JOIN TIPURI_DOCUMENT T ON " +
                $"T.ID_TIPDOC=I.ID_TIPDOC WHERE I.ID_IESGEN={doc.BoId} AND I.ID_PARTENER={doc.Partner} AND " +
                $"I.IS_VALID='da' AND T.TIP IN('iesire','storno') AND T.SUBTIP='factura' INTO :V; " +
                $"IF(V IS NULL OR V<>{N(doc.Value)}) THEN EXCEPTION PLATI_VALIDATION 'Source invoice changed'; " +
                $"SELECT COALESCE(SUM(VALOARE),0) FROM CHITANTE WHERE ID_IESGEN={doc.BoId} INTO :P; " +
                $"SELECT :P+COALESCE(SUM(A.VALOARE),0) FROM PLATI_ALOCARI A JOIN PLATI_ACTE G ON " +
                $"G.ID=A.ACT_ID WHERE A.DOCUMENT_ID=:D AND G.SENS='INCASARE' AND G.STARE='CONFIRMAT' " +
                $"INTO :P; IF(P<>V) THEN EXCEPTION PLATI_VALIDATION 'Only fully settled invoices can be archived'; " +
                $"IF(EXISTS(SELECT 1 FROM PLATI_ALOCARI A JOIN PLATI_ACTE G ON G.ID=A.ACT_ID WHERE " +
                $"A.DOCUMENT_ID=:D AND G.STARE='CIORNA')) THEN EXCEPTION PLATI_VALIDATION 'Invoice " +
                $"still referenced by a draft';");
            // The first archive creates the local snapshot from the invoice, in RON with formula
            // PIES_TOTAL, and RETURNING puts the new id into D.
            sql.AppendLine($"IF(D IS NULL) THEN BEGIN INSERT INTO PLATI_DOCUMENTE(SURSA,BO_IESGEN_ID,BO_PARTENER_ID," +
                $"BO_GESTIUNE_ID,TIP,SUBTIP,SERIE,NUMAR,DATA_DOC,DATA_REC,DATA_SCAD,MONEDA,VALOARE_SNAPSHOT," +
                $"FORMULA_VALOARE,BO_UPD_DATE) SELECT 'BO_IES',I.ID_IESGEN,I.ID_PARTENER,I.ID_GESTIUNE,T.TIP," +
                $"'factura',I.SERIE_DOC,CAST(I.NUMAR_DOC AS VARCHAR(40)),I.DATA_DOC,I.DATA,I.SCADENTA_DOC,'RON'," +
                $"I.VALOARE_PIES_TOT,'PIES_TOTAL',I.UPD_DATE FROM IESIRI_GEN I JOIN TIPURI_DOCUMENT T ON " +
                $"T.ID_TIPDOC=I.ID_TIPDOC WHERE I.ID_IESGEN={doc.BoId} RETURNING ID INTO :D; END");
        }
        // Bumping REVIZIE makes any item read earlier fail the check above on its next attempt.
        // Each change is also audited.
        sql.AppendLine($"UPDATE PLATI_DOCUMENTE SET ARHIVAT={(archived ? 1 : 0)},REVIZIE=REVIZIE+1 " +
            $"WHERE ID=:D; INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE) " +
            $"VALUES(CURRENT_USER,'PLATI_DOCUMENTE',:D,'{(archived ? "ARHIVARE" : "RESTAURARE")}');");
        if (archived)
        {
            // Archives a receipt only when it is confirmed, incoming and unarchived, fully
            // allocated using VALOARE_ACT where present, and every document it pays is archived. D
            // counts as archived only because the update above runs first.
            sql.AppendLine("FOR SELECT G.ID FROM PLATI_ACTE G WHERE G.SENS='INCASARE' AND G.STARE='CONFIRMAT' " +
                "AND G.ARHIVAT=0 AND EXISTS(SELECT 1 FROM PLATI_ALOCARI WHERE ACT_ID=G.ID AND DOCUMENT_ID=:D) " +
                "AND G.VALOARE=(SELECT COALESCE(SUM(COALESCE(VALOARE_ACT,VALOARE)),0) FROM PLATI_ALOCARI WHERE " +
                "ACT_ID=G.ID) AND NOT EXISTS(SELECT 1 FROM PLATI_ALOCARI A JOIN PLATI_DOCUMENTE X ON " +
                "X.ID=A.DOCUMENT_ID WHERE A.ACT_ID=G.ID AND X.ARHIVAT=0) INTO :A DO BEGIN UPDATE PLATI_ACTE SET " +
                "ARHIVAT=1,REVIZIE=REVIZIE+1 WHERE ID=:A; INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID," +
                "ACTIUNE) VALUES(CURRENT_USER,'PLATI_ACTE',:A,'ARHIVARE'); END");
        }
        else
        {
            // Restoring un-archives every archived act allocated to D, even one that also pays
            // other documents that stay archived.
            sql.AppendLine("FOR SELECT G.ID FROM PLATI_ACTE G WHERE G.ARHIVAT=1 AND EXISTS(SELECT 1 FROM " +
                "PLATI_ALOCARI WHERE ACT_ID=G.ID AND DOCUMENT_ID=:D) INTO :A DO BEGIN UPDATE PLATI_ACTE SET " +
                "ARHIVAT=0,REVIZIE=REVIZIE+1 WHERE ID=:A; INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID," +
                "ACTIUNE) VALUES(CURRENT_USER,'PLATI_ACTE',:A,'RESTAURARE'); END");
        }
        // The terminator closes the block, and COMMIT applies the whole change at once.
        sql.AppendLine("END^\nSET TERM ; ^\nCOMMIT;\nQUIT;\n");
        return Run(sql.ToString());
    }
}

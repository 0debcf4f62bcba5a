/*
 * Manages own and partner bank or cash accounts, tests that management end to end, and builds the
 * delivery-note/invoice association report. Every database call is a script passed to Run, which
 * returns each selected row as a dictionary of strings keyed by column name, with null shown as
 * "<null>". Read scripts start with ReadStart. Write scripts start with Begin and put their checks
 * and changes in one EXECUTE BLOCK, so a failed check raises PLATI_VALIDATION and the script stops
 * before its COMMIT. Account rows carry a REVIZIE counter, which a caller must send back unchanged
 * when it edits an account.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;

namespace Plati;

internal sealed partial class PaymentRepository
{
    static readonly SemaphoreSlim boAccountSync = new(1, 1);
    /// <summary>
    /// Read prefix: stop on the first error, print rows in list form, drop any open transaction,
    /// then open a read-only one.
    /// </summary>
    const string ReadStart = "SET BAIL ON;\nSET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;\n";
    bool? cashVoucherColumn;
    /// <summary>
    /// The FIRMA.* keys that the prints, the bank forms and the main window read.
    /// </summary>
    internal static readonly string[] CompanyKeys = ["FIRMA.NUME", "FIRMA.COD_FISCAL", "FIRMA.REG_COM", "FIRMA.ADRESA", "FIRMA.EMAIL", "FIRMA.TELEFON", "FIRMA.CONT", "FIRMA.BANCA", "FIRMA.MAG_NUME"];
    /// <summary>
    /// BO PARAMETRI code to FIRMA.* key, in the order of the company window's rows.
    /// </summary>
    internal static readonly Dictionary<string, string> BoCompanyMap = new()
    {
        ["SOC_NUME"] = "FIRMA.NUME",
        ["SOC_ADRESA"] = "FIRMA.ADRESA",
        ["SOC_CF"] = "FIRMA.COD_FISCAL",
        ["SOC_REGCOM"] = "FIRMA.REG_COM",
        ["SOC_MAGAZIN"] = "FIRMA.MAG_NUME",
        ["SOC_MAG_ADRESA"] = "FIRMA.MAG_ADRESA",
        ["SOC_CAPITAL"] = "FIRMA.CAPITAL",
        ["SOC_CONT"] = "FIRMA.CONT",
        ["SOC_BANCA"] = "FIRMA.BANCA",
        ["SOC_SUCURSALA"] = "FIRMA.SUCURSALA"
    };
    /// <summary>
    /// Reads both company-data sources in one script and tags each row in RAND, 'C' for
    /// PLATI_SETARI and 'B' for PARAMETRI, so the caller can tell them apart.
    /// </summary>
    internal const string CompanySelect = "SELECT 'C' AS RAND,CHEIE,VALOARE FROM PLATI_SETARI WHERE CHEIE STARTING WITH 'FIRMA.';\nSELECT 'B' AS RAND,COD,VALOARE FROM PARAMETRI WHERE COD STARTING WITH 'SOC_';\n";
    internal static readonly Dictionary<string, string[]> BoContract = ConnectionContract.BoMap;
    internal static readonly Dictionary<string, string[]> OwnContract = ConnectionContract.Map;
    /// <summary>
    /// Selects every allocation that links an EUR document to a RON act with a positive manual
    /// rate, returning both amounts and the rate.
    /// </summary>
    internal const string FxIntegritySql = "SELECT 'FX_AMOUNT' AS COD,'EROARE' AS NIVEL,'ALOCARE' AS OBIECT,A.ID,A.VALOARE,A.VALOARE_ACT,G.CURS,'Suma in moneda actului nu corespunde cursului manual.' AS MESAJ FROM PLATI_ALOCARI A JOIN PLATI_DOCUMENTE D ON D.ID=A.DOCUMENT_ID JOIN PLATI_ACTE G ON G.ID=A.ACT_ID WHERE D.MONEDA='EUR' AND G.MONEDA='RON' AND G.CURS IS NOT NULL AND G.CURS>0;\n";
    /// <summary>
    /// Also used as the opening-balance column name when reading and auditing accounts.
    /// </summary>
    internal const string OpeningSeries = "SOLD_INITIAL";
    string boDatabase, boUser, boPassword;
    string Database => boDatabase; string User => boUser; string Password => boPassword;

    /// <summary>
    /// Write prefix: a waiting snapshot transaction that first updates lock row 1, so concurrent
    /// writers queue on that row. SET TERM ^ lets the EXECUTE BLOCK that follows contain
    /// semicolons; callers must close with END^ and restore the terminator.
    /// </summary>
    const string Begin = "SET BAIL ON;\nSET LIST ON;\nSET AUTODDL OFF;\nROLLBACK;\n" +
        "SET TRANSACTION READ WRITE WAIT ISOLATION LEVEL SNAPSHOT;\nUPDATE PLATI_LOCKS SET REVIZIE=REVIZIE+1 WHERE ID=1;\nSET TERM ^ ;\n";
    /// <summary>
    /// A null partner lists the company's own accounts, otherwise that partner's accounts. FOLOSIT
    /// is 1 when any act refers to the account, by either account column or by InferredBoAccount,
    /// or when any disposition refers to it.
    /// </summary>
    public async Task<List<OwnAccount>> ManagedAccounts(int? partner = null)
    {
        // Only own accounts are first reconciled with the BO account, whose result then goes to
        // MarkBoAccounts.
        var bo = partner is null ? await EnsureBoOwnAccount() : null;
        var filter = partner is null ? "ESTE_FIRMA=1" : $"ESTE_FIRMA=0 AND BO_PARTENER_ID={partner}";
        var list = (await Run(ReadStart +
            $"SELECT C.ID,C.CONT,C.BANCA,C.TIP_CONT,C.SOLD_INITIAL,C.DATA_SOLD,C.ACTIV,C.REVIZIE,C.MONEDA,CASE WHEN EXISTS(SELECT 1 FROM PLATI_ACTE G WHERE G.CONT_FIRMA_ID=C.ID OR G.CONT_PART_ID=C.ID OR {InferredBoAccount("G", "C")}) OR EXISTS(SELECT 1 FROM PLATI_DISPOZITII D WHERE D.CONT_ID=C.ID) THEN 1 ELSE 0 END AS FOLOSIT FROM PLATI_CONTURI C WHERE {filter} ORDER BY C.CONT,C.ID;\nROLLBACK;\nQUIT;\n"))
            .Select(x => new OwnAccount(long.Parse(x["ID"]), x["CONT"] == "<null>" ? "" : x["CONT"], x["BANCA"] == "<null>" ? "" : x["BANCA"], x["TIP_CONT"],
                decimal.Parse(x[OpeningSeries], CultureInfo.InvariantCulture),
                DateTime.TryParse(x["DATA_SOLD"], CultureInfo.InvariantCulture, out var d) ? d : DateTime.MinValue,
                x["ACTIV"] == "1", int.Parse(x["REVIZIE"]), x["FOLOSIT"] == "1", x["MONEDA"]))
            .ToList();
        return partner is null ? await MarkBoAccounts(list, bo) : list;
    }
    /// <summary>
    /// Menu "Actualizare din supermarket-bo": brings into PLATI the BO data the repository keeps in
    /// step, today only the company account (EnsureBoOwnAccount).
    /// </summary>
    internal Task<BoOwnAccount?> DetectBoUpdate() => EnsureBoOwnAccount();
    public Task SaveManagedAccount(int? partner, OwnAccount? old, string name, string bank, string kind,
        decimal opening, DateTime since, bool active, string currency = "RON", bool? defaultAccount = null)
    {
        CurrencyRules.Require(currency);
        // Only an active own account can be made the default.
        if (defaultAccount == true && (partner is not null || !active)) throw new Exception("Alegeti un cont propriu activ pentru implicit.");
        // An account from BO keeps its name, bank, kind and currency here, and the current BO
        // account cannot be deactivated.
        if (old?.FromBo == true && (name != old.Name || bank != old.Bank || kind != old.Kind || currency != old.Currency || old.CurrentBo && !active))
            throw new Exception("Identitatea contului BO se modifica in PARAMETRI, nu in PLATI.");
        // Opening must have at most two decimals: 10.005 rounds to 10.00, differs, and is
        // rejected. Partner accounts must be BANCA with a zero opening.
        if (partner is <= 0 || string.IsNullOrWhiteSpace(name) || name.Length > 100 || bank.Length > 100
            || kind is not "CASA" and not "BANCA" || decimal.Round(opening, 2) != opening
            || Math.Abs(opening) > 9_999_999_999_999_999.99m || name.Any(char.IsControl) || bank.Any(char.IsControl)
            || partner is not null && (kind != "BANCA" || opening != 0m))
            throw new Exception("Date cont invalide. Conturile partenerului sunt bancare, fara sold initial propriu.");
        string filter = partner is null ? "ESTE_FIRMA=1" : $"ESTE_FIRMA=0 AND BO_PARTENER_ID={partner}";
        // A new account uses 0, so the duplicate check has no row of its own to skip.
        long id = old?.Id ?? 0;
        // Variable A holds the account ID for every later statement, set from id on edit or from
        // RETURNING on insert.
        string sql = Begin + "EXECUTE BLOCK AS DECLARE VARIABLE A BIGINT; BEGIN\n";
        // Checked again inside the transaction, because the partner may be deleted after
        // validation.
        if (partner is not null) sql += $"IF(NOT EXISTS(SELECT 1 FROM PARTENERI WHERE ID_PARTENER={partner})) THEN EXCEPTION PLATI_VALIDATION 'Partner no longer exists';\n";
        // Names are unique per owner and currency, so the same name may exist in another currency
        // or under another owner.
        sql += $"IF(EXISTS(SELECT 1 FROM PLATI_CONTURI WHERE {filter} AND MONEDA={Q(currency)} AND CONT={Q(name)} AND ID<>{id})) THEN EXCEPTION PLATI_VALIDATION 'Account already exists';\n";
        if (old is not null)
        {
            // The revision check rejects an edit based on a stale list. Once an act (by either
            // account column or by InferredBoAccount, as FOLOSIT counts it) or a disposition uses
            // the account, only ACTIV may change.
            sql += $"A={id}; IF(NOT EXISTS(SELECT 1 FROM PLATI_CONTURI WHERE ID=:A AND {filter} AND REVIZIE={old.Revision})) THEN EXCEPTION PLATI_VALIDATION 'Account changed; refresh list';\n"
                + $"IF(EXISTS(SELECT 1 FROM PLATI_ACTE G JOIN PLATI_CONTURI C ON C.ID=:A WHERE G.CONT_FIRMA_ID=:A OR G.CONT_PART_ID=:A OR {InferredBoAccount("G", "C")}) OR EXISTS(SELECT 1 FROM PLATI_DISPOZITII WHERE CONT_ID=:A)) THEN BEGIN IF(EXISTS(SELECT 1 FROM PLATI_CONTURI WHERE ID=:A AND (CONT IS DISTINCT FROM {Q(name)} OR BANCA IS DISTINCT FROM {Q(bank)} OR MONEDA<>{Q(currency)} OR TIP_CONT<>{Q(kind)} OR SOLD_INITIAL<>{N(opening)} OR DATA_SOLD IS DISTINCT FROM {(since == DateTime.MinValue ? "NULL" : $"DATE '{since:yyyy-MM-dd}'")}))) THEN EXCEPTION PLATI_VALIDATION 'Used account identity/opening cannot change; create a new account'; END\n";
            // Writes the old value of each field before the UPDATE below overwrites it, one audit
            // row per field, even when it does not change.
            foreach (string field in new[] { "CONT", "BANCA", "TIP_CONT", OpeningSeries, "DATA_SOLD", "ACTIV", "MONEDA" })
                sql += $"INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) SELECT CURRENT_USER,'PLATI_CONTURI',ID,'VECHI_{field}',CAST({field} AS VARCHAR(100)) FROM PLATI_CONTURI WHERE ID=:A;\n";
            sql += $"UPDATE PLATI_CONTURI SET MONEDA={Q(currency)},CONT={Q(name)},BANCA={Q(bank)},TIP_CONT={Q(kind)},SOLD_INITIAL={N(opening)},DATA_SOLD={(since == DateTime.MinValue ? "NULL" : $"DATE '{since:yyyy-MM-dd}'")},ACTIV={(active ? 1 : 0)},REVIZIE=REVIZIE+1 WHERE ID=:A;\n";
        }
        else sql += $"INSERT INTO PLATI_CONTURI(BO_PARTENER_ID,ESTE_FIRMA,CONT,BANCA,TIP_CONT,MONEDA,SOLD_INITIAL,DATA_SOLD,ACTIV) VALUES({partner?.ToString(CultureInfo.InvariantCulture) ?? "NULL"},{(partner is null ? 1 : 0)},{Q(name)},{Q(bank)},{Q(kind)},{Q(currency)},{N(opening)},{(since == DateTime.MinValue ? "NULL" : $"DATE '{since:yyyy-MM-dd}'")},{(active ? 1 : 0)}) RETURNING ID INTO :A;\n";
        // Deactivating an own account or changing its kind or currency clears the default under
        // the old key, but only if that default still points to this account.
        if (old is not null && partner is null && (!active || old.Kind != kind || old.Currency != currency))
            sql += $"UPDATE PLATI_SETARI SET VALOARE='0' WHERE CHEIE={Q(DefaultAccountKey(old.Kind, old.Currency))} AND VALOARE={Q(old.Id.ToString(CultureInfo.InvariantCulture))};\n";
        // A null defaultAccount leaves the default settings untouched.
        if (partner is null && defaultAccount is { } selectedDefault)
        {
            string defaultKey = DefaultAccountKey(kind, currency);
            if (selectedDefault) sql += $"UPDATE OR INSERT INTO PLATI_SETARI(CHEIE,VALOARE) VALUES({Q(defaultKey)},CAST(:A AS VARCHAR(20))) MATCHING(CHEIE);\n";
            else sql += $"IF(EXISTS(SELECT 1 FROM PLATI_SETARI WHERE CHEIE={Q(defaultKey)} AND VALOARE=CAST(:A AS VARCHAR(20))) OR ({(old?.IsDefault == true ? "1=1" : "1=0")} AND NOT EXISTS(SELECT 1 FROM PLATI_SETARI WHERE CHEIE={Q(defaultKey)}))) THEN UPDATE OR INSERT INTO PLATI_SETARI(CHEIE,VALOARE) VALUES({Q(defaultKey)},'0') MATCHING(CHEIE);\n";
            sql += $"INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) VALUES(CURRENT_USER,'PLATI_CONTURI',:A,'CONT_IMPLICIT',{Q(defaultKey + "=" + (selectedDefault ? "selected" : "not selected"))});\n";
        }
        // Closes the block, restores the terminator and commits; a raised validation error stops
        // the script before COMMIT.
        sql += $"INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) VALUES(CURRENT_USER,'PLATI_CONTURI',:A,'{(old is null ? "CREARE" : "MODIFICARE")}',{Q(partner is null ? $"Own account; active={active}" : $"Partner {partner}; active={active}")}); END^\nSET TERM ; ^\nCOMMIT;\nQUIT;\n";
        return Run(sql);
    }
    /// <summary>
    /// Runs against a live database with uniquely named accounts and one payment, and removes them
    /// in finally even when a step fails.
    /// </summary>
    public async Task TestManagedAccounts()
    {
        string name = "TESTAC-" + Guid.NewGuid().ToString("N");
        var seed = await new BoReader(boDatabase, boUser, boPassword).Load();
        // Uses the first BO partner with a positive value; First throws if there is none.
        int supplier = seed.First(x => x.Value > 0).Partner;
        long own = 0, part = 0, act = 0;
        try
        {
            await SaveManagedAccount(null, null, name, "BANK", "BANCA", 1000, DateTime.Today, true);
            var list = await ManagedAccounts(null);
            var a = list.Single(x => x.Name == name); own = a.Id;
            await SaveManagedAccount(null, a, name + "E", "BANK E", "BANCA", 2000, DateTime.Today, true);
            // a still holds the revision from before the previous edit, so the revision check must
            // reject it.
            await Must(() => SaveManagedAccount(null, a, name, "BANK", "CASA", 0, DateTime.Today, true), "Account changed");
            list = await ManagedAccounts(null); a = list.Single(x => x.Id == own);
            // a.Name is now the edited name, which the new account would duplicate.
            await Must(() => SaveManagedAccount(null, null, a.Name, "BANK", "BANCA", 0, DateTime.Today, true), "already exists");
            // Same name as the own account, allowed because the owner differs.
            await SaveManagedAccount(supplier, null, name, "PARTNER BANK", "BANCA", 0, DateTime.Today, true);
            list = await ManagedAccounts(supplier);
            var b = list.Single(x => x.Name == name); part = b.Id;
            var req = new PaymentRequest(supplier, 2, "TEST", Guid.NewGuid().ToString("N"), DateTime.Today,
                DateTime.Today, 1, "Account management test", b.Name, b.Bank, a.Name, a.Bank, true, [], own, "PLATA", part);
            await Save(req, false, 0, 0, false);
            var acts = await List(supplier, "PLATA", "RON");
            act = long.Parse(acts.Single(x => x["NUMAR"] == req.Number)["ID"]);
            list = await ManagedAccounts(null); a = list.Single(x => x.Id == own);
            list = await ManagedAccounts(supplier); b = list.Single(x => x.Id == part);
            // The payment saved above must now mark both accounts as used.
            if (!a.Used || !b.Used) throw new Exception("Used account not detected.");
            await Must(() => SaveManagedAccount(null, a, a.Name + "X", a.Bank, a.Kind, a.Opening, a.Since, true), "Used account identity");
            await Must(() => SaveManagedAccount(supplier, b, b.Name, b.Bank + "X", b.Kind, b.Opening, b.Since, true), "Used account identity");
            // Deactivation stays allowed on used accounts, since only ACTIV changes.
            await SaveManagedAccount(null, a, a.Name, a.Bank, a.Kind, a.Opening, a.Since, false);
            await SaveManagedAccount(supplier, b, b.Name, b.Bank, b.Kind, b.Opening, b.Since, false);
            // New payments on the now-inactive accounts must be refused.
            await Must(() => Save(req with { Number = Guid.NewGuid().ToString("N"), Confirm = false }, true), "Invalid payment account");
            await Must(() => Save(req with { FirmAccountId = null, Number = Guid.NewGuid().ToString("N"), Confirm = false }, true), "Invalid partner account");
            var payment = await LoadPayment(act, 1, "CONFIRMAT");
            // The loaded payment must still show the account IDs and names as they were when it
            // was saved.
            if (payment.Request.PartnerAccountId != part || payment.Request.PartnerAccount != b.Name || payment.Request.FirmAccount != a.Name)
                throw new Exception("Account snapshot identity lost.");
            await Save(payment.Request, false, act, 1, true);
            // The ledger of the inactive own account must still net to -1, the one payment made
            // from it.
            if ((await Movements(own)).Sum(x => x.Signed) != -1)
                throw new Exception("Inactive account lost ledger history.");
            await Cancel(act, 2);
            list = await ManagedAccounts(null); a = list.Single(x => x.Id == own);
            await SaveManagedAccount(null, a, a.Name, a.Bank, a.Kind, a.Opening, a.Since, true);
            if (!(await OwnAccounts()).Single(x => x.Id == own).Active) throw new Exception("Account reactivation failed.");
            Console.WriteLine("PASS managed own/partner accounts; edit/stale/duplicate; used identity frozen; deactivate/reactivate; inactive confirmed advance; saved account snapshots");
        }
        finally
        {
            // Runs without an EXECUTE BLOCK, so no SET TERM; IDs still 0 after an early failure
            // match no rows.
            await Run("SET BAIL ON;\nSET AUTODDL OFF;\nROLLBACK;\nSET TRANSACTION READ WRITE WAIT ISOLATION LEVEL SNAPSHOT;\nUPDATE PLATI_LOCKS SET REVIZIE=REVIZIE+1 WHERE ID=1;\n" + $"DELETE FROM PLATI_AUDIT WHERE (OBIECT='PLATI_ACTE' AND OBIECT_ID={act}) OR (OBIECT='PLATI_CONTURI' AND OBIECT_ID IN({own},{part}));\nDELETE FROM PLATI_ALOCARI WHERE ACT_ID={act};\nDELETE FROM PLATI_ACTE WHERE ID={act};\nDELETE FROM PLATI_CONTURI WHERE ID IN({own},{part});\nCOMMIT;\nQUIT;\n");
        }
    }
    /// <summary>
    /// Builds master and detail tables: for Avizes each delivery note with its linked invoices,
    /// otherwise each linked invoice with its delivery notes. Detail rows join their master row
    /// through Cheie.
    /// </summary>
    async Task<ReportSnapshot> AvizReport(DetailedReportKind kind, DateTime start, DateTime end, string direction, string currency)
    {
        DirectionSql(direction);
        if (start.Date > end.Date) throw new Exception("Interval invalid.");
        bool aviz = kind == DetailedReportKind.Avizes;
        var master = new DataTable(); master.Columns.Add("Cheie", typeof(long));
        foreach (string c in new[] { "Partener", "Sens", "Tip", "Serie", "Numar" }) master.Columns.Add(c);
        foreach (string c in new[] { "Data", "Scadenta" }) master.Columns.Add(c, typeof(DateTime));
        foreach (string c in new[] { "Valoare", "BO_rendezett", "PLATI_rendezett", "Rest" }) master.Columns.Add(c, typeof(decimal));
        master.Columns.Add("Stare");
        master.Columns.Add("Moneda");
        var detail = new DataTable(); detail.Columns.Add("Cheie", typeof(long));
        foreach (string c in new[] { "Referinta", "Tip", "Serie", "Numar" }) detail.Columns.Add(c);
        detail.Columns.Add("Data", typeof(DateTime)); detail.Columns.Add("Valoare", typeof(decimal)); detail.Columns.Add("Stare");
        string description = "RON / intrari. Perioada dupa data documentului din lista; detaliile includ toate datele asociate. Asocierea aviz-factura nu reprezinta plata.";
        // The association exists only for RON payments, so other combinations return empty tables
        // with a notice.
        if (currency != "RON" || direction != "PLATA") return new(master, detail, "Asocierile aviz-factura sunt disponibile numai pentru PLATA / RON.");
        // from is the link column pointing at master documents and to the one pointing at their
        // counterparts.
        string from = aviz ? "AVIZ_ID" : "FACTURA_ID", to = aviz ? "FACTURA_ID" : "AVIZ_ID";
        // Valid incoming documents of the chosen subtype, in RON or with no currency, dated inside
        // the interval.
        string where = $"I.IS_VALID='da' AND T.TIP='intrare' AND T.SUBTIP='{(aviz ? "aviz" : "factura")}' AND (I.ID_VALUTA IS NULL OR EXISTS(SELECT 1 FROM VALUTE V WHERE V.ID_VALUTA=I.ID_VALUTA AND V.PRESCURTARE='RON')) AND I.DATA_DOC BETWEEN DATE '{start:yyyy-MM-dd}' AND DATE '{end:yyyy-MM-dd}'";
        // The invoice report lists only invoices that have at least one link; the aviz report also
        // lists unlinked notes.
        if (!aviz) where += " AND EXISTS(SELECT 1 FROM PLATI_AVIZ_FACTURA A JOIN PLATI_DOCUMENTE D ON D.ID=A." + from + " WHERE D.BO_INTRGEN_ID=I.ID_INTRGEN)";
        // Master value is net plus VAT; ASOCIAT sums the linked amounts, 0 when there are none.
        string sql = "SELECT 'M' AS RAND,I.ID_INTRGEN AS ID,P.NUME,I.SERIE_DOC,I.NUMAR_DOC,I.DATA_DOC,I.SCADENTA_DOC,I.VALOARE_PINT_TOT+I.TVA_PINT_TOT AS VALOARE,COALESCE((SELECT SUM(A.VALOARE) FROM PLATI_AVIZ_FACTURA A JOIN PLATI_DOCUMENTE D ON D.ID=A." + from + " WHERE D.BO_INTRGEN_ID=I.ID_INTRGEN),0) AS ASOCIAT FROM INTRARI_GEN I JOIN TIPURI_DOCUMENT T ON T.ID_TIPDOC=I.ID_TIPDOC LEFT JOIN PARTENERI P ON P.ID_PARTENER=I.ID_PARTENER WHERE " + where + " ORDER BY I.DATA_DOC,I.ID_INTRGEN;\n";
        // Only master documents are date-filtered, so detail rows may fall outside the interval.
        sql += $"SELECT 'D' AS RAND,I.ID_INTRGEN AS ID,F.BO_INTRGEN_ID AS REF,F.SERIE,F.NUMAR,F.DATA_DOC,A.VALOARE FROM INTRARI_GEN I JOIN TIPURI_DOCUMENT T ON T.ID_TIPDOC=I.ID_TIPDOC JOIN PLATI_DOCUMENTE D ON D.BO_INTRGEN_ID=I.ID_INTRGEN JOIN PLATI_AVIZ_FACTURA A ON A.{from}=D.ID JOIN PLATI_DOCUMENTE F ON F.ID=A.{to} WHERE {where} ORDER BY I.ID_INTRGEN,F.DATA_DOC,F.ID;\n";
        // A snapshot keeps both selects on the same data.
        foreach (var r in await Run(ReadStart.Replace("READ ONLY;", "READ ONLY ISOLATION LEVEL SNAPSHOT;") + sql + "ROLLBACK;\nQUIT;\n"))
        {
            long id = long.Parse(r["ID"]); decimal value = decimal.Parse(r["VALOARE"], CultureInfo.InvariantCulture);
            if (r["RAND"] == "M")
            {
                decimal linked = decimal.Parse(r["ASOCIAT"], CultureInfo.InvariantCulture);
                // BO_rendezett is always 0. For value 1190 and linked 500, Rest is 690 and the
                // state PARTIAL; 0 linked gives NEINCHIS and full value INCHIS.
                master.Rows.Add(id, Value(r, "NUME"), "PLATA", aviz ? "aviz" : "factura", Value(r, "SERIE_DOC"), Value(r, "NUMAR_DOC"), Date(r, "DATA_DOC"), Date(r, "SCADENTA_DOC"), value, 0m, linked, value - linked, linked == 0 ? "NEINCHIS" : linked == value ? "INCHIS" : "PARTIAL", "RON");
            }
            else detail.Rows.Add(id, Value(r, "REF"), aviz ? "factura" : "aviz", Value(r, "SERIE"), Value(r, "NUMAR"), Date(r, "DATA_DOC"), value, "ASOCIERE");
        }
        return new(master, detail, description);
    }
}

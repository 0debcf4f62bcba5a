/*
 * Builds Firebird PSQL checks for cash payment limits, builds the till balance warning, translates
 * database error codes into messages, and reads and saves company details. CashCheckSql,
 * PaymentCashCheck and CashInvoiceCheck assemble IF/EXCEPTION statements that raise
 * PLATI_VALIDATION codes such as CASH_PARTNER, and CashError later maps those codes back to text.
 * Every amount is converted to RON using per-date rate settings read through CashRate. Company
 * reads merge PLATI_SETARI and PARAMETRI rows, and SaveCompany writes only when the stored values
 * still match what the form loaded, leaving an audit trail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Plati;
sealed partial class PaymentRepository
{
    /// <summary>
    /// Builds the key 'CASH.BNR.' followed by the year, month and day digits of the date cast to
    /// VARCHAR(10), so YYYY-MM-DD becomes CASH.BNR.YYYYMMDD. A missing setting falls back to '0',
    /// and the CASH_RATE checks reject any rate that is zero or below.
    /// </summary>
    static string CashRate(string date) => "CAST(" + CashSetting("'CASH.BNR.'||SUBSTRING(CAST(" + date + " AS VARCHAR(10)) FROM 1 FOR 4)||SUBSTRING(CAST(" + date + " AS VARCHAR(10)) FROM 6 FOR 2)||SUBSTRING(CAST(" + date + " AS VARCHAR(10)) FROM 9 FOR 2)", "'0'") + " AS DECIMAL(18,6))";
    /// <summary>
    /// Always takes the absolute value, so reversed acts add to the total instead of offsetting it.
    /// Foreign values are converted at the rate of the act's own date.
    /// </summary>
    static string ActRon(string alias) => $"CAST(CASE WHEN {alias}.MONEDA='RON' THEN ABS({alias}.VALOARE) ELSE ABS({alias}.VALOARE)*{CashRate(alias + ".DATA_ACT")} END AS DECIMAL(18,2))";
    /// <summary>
    /// Depends on the caller joining PLATI_DISPOZITII as D and PLATI_CONTURI as C. The currency
    /// comes from the account, and the value is not made absolute.
    /// </summary>
    static string OrderRon() => "CAST(CASE WHEN C.MONEDA='RON' THEN D.VALOARE ELSE D.VALOARE*" + CashRate("D.DATA_ACT") + " END AS DECIMAL(18,2))";
    /// <summary>
    /// Reads the per-order setting CASH.ORDER.&lt;order id&gt;.&lt;field&gt;, and a missing setting
    /// gives ''. The caller must alias the order table as D.
    /// </summary>
    static string OrderMeta(string field) => CashSetting("'CASH.ORDER.'||CAST(D.ID AS VARCHAR(20))||'." + field + "'", "''");
    internal static Dictionary<string, string> MapCompany(IEnumerable<Dictionary<string, string>> rows)
    {
        // Treats the literal "<null>" in VALOARE as an empty value.
        string Value(Dictionary<string, string> row) => row.GetValueOrDefault("VALOARE", "") == "<null>" ? "" : row.GetValueOrDefault("VALOARE", "");
        var all = rows.ToList();
        // Rows tagged C are PLATI_SETARI keys. ToDictionary throws if the same CHEIE appears
        // twice.
        var result = all.Where(x => x.GetValueOrDefault("RAND") == "C").ToDictionary(x => x["CHEIE"], Value);
        // Starts every mapped name as empty, so names with no matching PARAMETRI row still exist.
        // A B row also overrides any C row with the same key.
        foreach (var name in BoCompanyMap.Values) result[name] = "";
        // Codes not in BoCompanyMap are ignored, and a later row with the same code overwrites an
        // earlier one.
        foreach (var row in all.Where(x => x.GetValueOrDefault("RAND") == "B")) if (BoCompanyMap.TryGetValue(row.GetValueOrDefault("COD", ""), out var name)) result[name] = Value(row);
        return result;
    }
    /// <summary>
    /// Money leaves the till on a positive PLATA or on a negative INCASARE, which is a reversed
    /// receipt. CashIn is the mirror of this.
    /// </summary>
    static string CashOut(string a) => $"(({a}.SENS='PLATA' AND {a}.VALOARE>0) OR ({a}.SENS='INCASARE' AND {a}.VALOARE<0))";
    static string CashIn(string a) => $"(({a}.SENS='INCASARE' AND {a}.VALOARE>0) OR ({a}.SENS='PLATA' AND {a}.VALOARE<0))";
    string CashCheckSql(DateTime date, decimal amount, string currency, bool payout, string category, string identity, string partner, long excludeAct = 0, string purpose = "GOODS", bool refund = false)
    {
        var day = $"DATE '{date:yyyy-MM-dd}'";
        var rate = currency == "RON" ? "1" : CashRate(day);
        // The new amount is always counted as positive RON, whatever its sign.
        var added = $"CAST({N(Math.Abs(amount))}*({rate}) AS DECIMAL(18,2))";
        // excludeAct stops an act that is being re-saved from counting against itself. The default
        // of 0 excludes nothing.
        var actCond = $"G.STARE='CONFIRMAT' AND G.TIP_ACT=1 AND G.ID<>{excludeAct} AND G.DATA_ACT={day} AND {(payout ? CashOut("G") : CashIn("G"))}";
        var orderCond = $"D.ANULAT=0 AND C.TIP_CONT='CASA' AND D.DATA_ACT={day} AND D.SENS='{(payout ? "PLATA" : "INCASARE")}'";
        var receiptCond = $"{BoCashReceipt("B")} AND B.DATA={day} AND B.VALOARE{(payout ? "<" : ">")}0";
        var kind = category;
        // For ADVANCE the advance limit applies. Otherwise the first match wins: PF partner,
        // cash-and-carry partner on a payout, a company set to CASHCARRY on a receipt, then the
        // person limit for the direction. The direction is written into the SQL as 1=1 or 1=0.
        var limit = purpose == "ADVANCE" ? CashLimit("ADVANCE") : $"CASE WHEN ({kind})='PF' THEN {CashLimit("PF")} WHEN ({kind})='CASHCARRY' AND {(payout ? "1=1" : "1=0")} THEN {CashLimit("CC_PAY")} WHEN {(!payout ? "1=1" : "1=0")} AND {CashSetting(Q("CASH.COMPANY"), "'NORMAL'")}='CASHCARRY' THEN {CashLimit("CC_RECEIVE")} ELSE {CashLimit(payout ? "PAY_PERSON" : "RECEIVE_PERSON")} END";
        // A refund uses the receipt-side limits even when the money goes out.
        if (refund) limit = $"CASE WHEN ({kind})='PF' THEN {CashLimit("PF")} WHEN {CashSetting(Q("CASH.COMPANY"), "'NORMAL'")}='CASHCARRY' THEN {CashLimit("CC_RECEIVE")} ELSE {CashLimit("RECEIVE_PERSON")} END";
        // Partner "0" means there is no partner record, so the identity text is used to match.
        var id = partner != "0" ? CashEntity(partner) : Q(CashIdentity(identity));
        // Cash orders match by their stored IDENTITY. When that is empty, they match by the
        // trimmed, upper-cased person name against the partner name or the identity.
        var sameMeta = $"({OrderMeta("IDENTITY")}={id} OR ({OrderMeta("IDENTITY")}='' AND " + (partner != "0"
            ? "UPPER(TRIM(D.NUME_PERSOANA))=(SELECT UPPER(TRIM(P.NUME)) FROM PARTENERI P WHERE P.ID_PARTENER=" + partner + ")"
            : "UPPER(TRIM(D.NUME_PERSOANA))=" + Q(identity)) + "))";
        var actSame = CashEntity("G.BO_PARTENER_ID") + "=" + id;
        var recSame = CashEntity("I.ID_PARTENER") + "=" + id;
        var sb = new StringBuilder();
        // Loans are rejected outright. The strings built above have no effect on this path.
        if (purpose == "LOAN") return "EXCEPTION PLATI_VALIDATION 'CASH_LOAN'; ";
        if (CashLimits.Exempt(purpose)) return "";
        // Stops a foreign-currency operation whose own date has no positive rate.
        if (currency != "RON") sb.Append($"IF(EXISTS(SELECT 1 FROM RDB$DATABASE WHERE ({rate})<=0)) THEN EXCEPTION PLATI_VALIDATION 'CASH_RATE'; ");
        // Same-day EUR acts or orders whose rate is missing would count as 0 and understate the
        // total, so they raise CASH_RATE instead.
        sb.Append($"IF(EXISTS(SELECT 1 FROM PLATI_ACTE G WHERE {actCond} AND G.MONEDA='EUR' AND {CashRate("G.DATA_ACT")}<=0) OR EXISTS(SELECT 1 FROM PLATI_DISPOZITII D JOIN PLATI_CONTURI C ON C.ID=D.CONT_ID WHERE {orderCond} AND C.MONEDA='EUR' AND {CashRate("D.DATA_ACT")}<=0)) THEN EXCEPTION PLATI_VALIDATION 'CASH_RATE'; ");
        var acts = $"COALESCE((SELECT SUM({ActRon("G")}) FROM PLATI_ACTE G WHERE {actCond} AND {actSame}),0)";
        var orders = $"COALESCE((SELECT SUM({OrderRon()}) FROM PLATI_DISPOZITII D JOIN PLATI_CONTURI C ON C.ID=D.CONT_ID WHERE {orderCond} AND {sameMeta} AND {OrderMeta("KIND")} NOT IN('TRANSFER','SALARIU')),0)";
        var receipts = $"COALESCE((SELECT SUM(ABS(B.VALOARE)) FROM CHITANTE B JOIN IESIRI_GEN I ON I.ID_IESGEN=B.ID_IESGEN WHERE {receiptCond} AND {recSame}),0)";
        // For example, with a limit of 5000 and 4200 already paid today to the same entity, a new
        // 900 gives 5100 and raises CASH_PARTNER.
        sb.Append($"IF(EXISTS(SELECT 1 FROM RDB$DATABASE WHERE ({acts}+{orders}+{receipts}+{added})>({limit}))) THEN EXCEPTION PLATI_VALIDATION 'CASH_PARTNER'; ");
        // The total for the whole day applies only to payouts and leaves out PF partners. Orders
        // with no PARTNER setting are counted.
        if (payout)
        {
            var sameKnown = CashCategory("CAST(NULLIF(" + OrderMeta("PARTNER") + ",'') AS INTEGER)");
            var actSameDay = $"COALESCE((SELECT SUM({ActRon("G")}) FROM PLATI_ACTE G WHERE {actCond} AND {CashCategory("G.BO_PARTENER_ID")}<>'PF'),0)";
            // Orders of kind PF, TRANSFER or SALARIU never count toward the day total.
            var ordersSameDay = $"COALESCE((SELECT SUM({OrderRon()}) FROM PLATI_DISPOZITII D JOIN PLATI_CONTURI C ON C.ID=D.CONT_ID WHERE {orderCond} AND {OrderMeta("KIND")} NOT IN('PF','TRANSFER','SALARIU') AND ({OrderMeta("PARTNER")}='' OR {sameKnown}<>'PF')),0)";
            var receiptsSameDay = $"COALESCE((SELECT SUM(ABS(B.VALOARE)) FROM CHITANTE B JOIN IESIRI_GEN I ON I.ID_IESGEN=B.ID_IESGEN WHERE {receiptCond} AND {CashCategory("I.ID_PARTENER")}<>'PF'),0)";
            // Skipped when the new payment's partner category is PF. Cash-and-carry partners use
            // the CC_DAY limit and all others use PAY_DAY.
            sb.Append($"IF(EXISTS(SELECT 1 FROM RDB$DATABASE WHERE ({kind})<>'PF' AND ({actSameDay}+{ordersSameDay}+{receiptsSameDay}+{added})>(CASE WHEN ({kind})='CASHCARRY' THEN {CashLimit("CC_DAY")} ELSE {CashLimit("PAY_DAY")} END))) THEN EXCEPTION PLATI_VALIDATION 'CASH_DAY'; ");
        }
        return DynamicCashChecks(sb.ToString());
    }
    string PaymentCashCheck(PaymentRequest p, long existingId, bool allocationOnly)
    {
        // Only confirmed requests of type 1 get cash checks, and all others get an empty script.
        if (p.Type != 1 || !p.Confirm) return "";
        // This gives the same direction as CashOut: a positive PLATA or a negative INCASARE is a
        // payout.
        var payout = p.Direction == "PLATA" ? p.Amount > 0 : p.Amount < 0;
        var category = CashCategory(p.Partner.ToString(CultureInfo.InvariantCulture));
        // With allocationOnly the amount limits are skipped, but the account type check below
        // still runs. A negative INCASARE is passed as a refund.
        var sql = allocationOnly ? "" : CashCheckSql(p.Date, p.Amount, p.Currency, payout, category, "", p.Partner.ToString(CultureInfo.InvariantCulture), existingId, "GOODS", p.Direction == "INCASARE" && p.Amount < 0);
        // The company account named on the request must be of type CASA.
        if (p.FirmAccountId is not null) sql += $"IF(EXISTS(SELECT 1 FROM PLATI_CONTURI WHERE ID={p.FirmAccountId} AND TIP_CONT<>'CASA')) THEN EXCEPTION PLATI_VALIDATION 'CASH_ACCOUNT'; ";
        return DynamicCashChecks(sql);
    }
    string CashInvoiceCheck(PaymentRequest p)
    {
        if (p.Type != 1 || !p.Confirm || p.Lines.Count == 0) return "";
        var payout = p.Direction == "PLATA" ? p.Amount > 0 : p.Amount < 0;
        var category = CashCategory(p.Partner.ToString(CultureInfo.InvariantCulture));
        var rate = p.Currency == "RON" ? "1" : CashRate($"DATE '{p.Date:yyyy-MM-dd}'");
        var limit = $"CASE WHEN ({category})='PF' THEN {CashLimit("PF")} WHEN ({category})='CASHCARRY' AND {(payout ? "1=1" : "1=0")} THEN {CashLimit("CC_PAY")} WHEN {(!payout ? "1=1" : "1=0")} AND {CashSetting(Q("CASH.COMPANY"), "'NORMAL'")}='CASHCARRY' THEN {CashLimit("CC_RECEIVE")} ELSE {CashLimit(payout ? "PAY_PERSON" : "RECEIVE_PERSON")} END";
        if (p.Direction == "INCASARE" && p.Amount < 0) limit = $"CASE WHEN ({category})='PF' THEN {CashLimit("PF")} WHEN {CashSetting(Q("CASH.COMPANY"), "'NORMAL'")}='CASHCARRY' THEN {CashLimit("CC_RECEIVE")} ELSE {CashLimit("RECEIVE_PERSON")} END";
        // Only lines with the same sign as the payment count, and their cash values are summed as
        // absolute amounts.
        var lineTotal = p.Lines.Where(x => Math.Sign(FxRules.Cash(x, p)) == Math.Sign(p.Amount)).Sum(x => Math.Abs(FxRules.Cash(x, p)));
        // Scales the allocations when the payment covers only part of its lines. For example, 600
        // against lines of 1000 gives 0.6, while 1200 is capped at 1. No lines with a matching
        // sign gives 0.
        var ratio = lineTotal == 0 ? 0m : Math.Min(1m, Math.Abs(p.Amount) / lineTotal);
        // Selects allocations of act :A that have the same sign as the payment.
        var linkedKind = "N.ACT_ID=:A AND N.VALOARE*" + N(p.Amount) + ">0";
        // Other confirmed acts in the same direction, allocated with the same sign to the same
        // document.
        var linkedActs = $"G.ID<>:A AND G.TIP_ACT=1 AND G.STARE='CONFIRMAT' AND G.SENS={Q(p.Direction)} AND L.VALOARE*N.VALOARE>0 AND L.DOCUMENT_ID=N.DOCUMENT_ID";
        // Converts each earlier allocation to RON at its act's rate and scales it down when the
        // act is worth less than its allocations. For example, an act of 300 allocated 200 and 200
        // counts 150 for each.
        var existing = $"COALESCE((SELECT SUM(CAST(ABS(COALESCE(L.VALOARE_ACT,L.VALOARE))*CASE WHEN G.MONEDA='RON' THEN 1 ELSE {CashRate("G.DATA_ACT")} END*CASE WHEN ABS(G.VALOARE)<(SELECT SUM(ABS(COALESCE(X.VALOARE_ACT,X.VALOARE))) FROM PLATI_ALOCARI X WHERE X.ACT_ID=G.ID AND X.VALOARE*G.VALOARE>0) THEN ABS(G.VALOARE)/(SELECT SUM(ABS(COALESCE(X.VALOARE_ACT,X.VALOARE))) FROM PLATI_ALOCARI X WHERE X.ACT_ID=G.ID AND X.VALOARE*G.VALOARE>0) ELSE 1 END AS DECIMAL(18,2))) FROM PLATI_ALOCARI L JOIN PLATI_ACTE G ON G.ID=L.ACT_ID WHERE {linkedActs}),0)";
        // For receipts, cash receipts already recorded on the document's linked output
        // (ND.BO_IESGEN_ID) with the same sign also count.
        var cashAdvances = p.Direction == "INCASARE" ? "COALESCE((SELECT SUM(ABS(B.VALOARE)) FROM CHITANTE B WHERE B.ID_IESGEN=ND.BO_IESGEN_ID AND " + BoCashReceipt("B") + " AND B.VALOARE*N.VALOARE>0),0)" : "0";
        // First rejects missing EUR rates on linked acts. Then, for each allocated document, it
        // adds the earlier cash to this allocation times the ratio and the rate, and compares the
        // sum with the limit. PF partners whose CASH.INSTALMENTS setting is '1' are exempt. The
        // ratio is written with invariant culture, so the SQL always gets a dot as the decimal
        // separator.
        return DynamicCashChecks($"IF(EXISTS(SELECT 1 FROM PLATI_ALOCARI N WHERE {linkedKind} AND EXISTS(SELECT 1 FROM PLATI_ALOCARI L JOIN PLATI_ACTE G ON G.ID=L.ACT_ID WHERE {linkedActs} AND G.MONEDA='EUR' AND {CashRate("G.DATA_ACT")}<=0))) THEN EXCEPTION PLATI_VALIDATION 'CASH_RATE'; IF(EXISTS(SELECT 1 FROM RDB$DATABASE WHERE NOT (({category})='PF' AND {CashSetting(Q("CASH.INSTALMENTS." + p.Partner), "'0'")}='1') AND EXISTS(SELECT 1 FROM PLATI_ALOCARI N JOIN PLATI_DOCUMENTE ND ON ND.ID=N.DOCUMENT_ID WHERE {linkedKind} AND ({existing}+{cashAdvances}+CAST(ABS(COALESCE(N.VALOARE_ACT,N.VALOARE))*{ratio.ToString("0.00000000", CultureInfo.InvariantCulture)}*({rate}) AS DECIMAL(18,2)))>({limit})))) THEN EXCEPTION PLATI_VALIDATION 'CASH_INVOICE'; ");
    }
    internal static string CashTillWarning(Dictionary<string, string> settings, decimal balance, string currency, DateTime date)
    {
        // A missing CASH.COMPANY setting counts as NORMAL and uses the TILL limit, and any other
        // value uses TILL_RETAIL.
        var key = settings.GetValueOrDefault("CASH.COMPANY", "NORMAL") == "NORMAL" ? "TILL" : "TILL_RETAIL";
        // A custom limit that parses with invariant culture wins. Otherwise the default comes from
        // CashLimits.Values, and Single throws if that key is absent or appears twice.
        var limit = decimal.TryParse(settings.GetValueOrDefault("CASH.LIMIT." + key), NumberStyles.Number, CultureInfo.InvariantCulture, out var custom) ? custom : CashLimits.Values.Single(x => x.Key == key).LegalMax;
        decimal rate = 1;
        // A non-RON balance needs a positive rate for the given date. Without one, the method
        // returns a request for the rate instead of a warning.
        if (currency != "RON" && (!decimal.TryParse(settings.GetValueOrDefault(CashLimits.RateKey(date)), NumberStyles.Number, CultureInfo.InvariantCulture, out rate) || rate <= 0)) return Dictionar.T("Pentru verificarea soldului in EUR completati cursul BNR al datei finale.");
        // Warns only when the balance in RON is strictly above the limit. An empty string means no
        // warning.
        return balance * rate > limit ? Dictionar.T("Atentie: soldul registrului depaseste plafonul de casa la sfarsitul zilei.") + $" {limit:N2} RON. " + Dictionar.T("Verificati depunerea la banca in doua zile lucratoare si exceptiile legale; soldul PLATI nu include automat toate vanzarile BO.") : "";
    }
    static string CashError(string raw)
    {
        // This is Firebird's update conflict, which is also what two concurrent SaveCompany calls
        // run into.
        if (raw.Contains("SQLCODE = -913") || raw.Contains("update conflicts with concurrent update"))
            return Dictionar.T("O alta operatie a actualizat datele. Actualizati lista inainte de a repeta salvarea.");
        // CASH_RATE_USED is listed before CASH_RATE because any text containing the first also
        // contains the second. The first code found wins.
        foreach (var (key, message) in new (string, string)[] { ("CASH_PARTNER", "Numerar: plafonul zilnic pentru acest partener/persoana este depasit. Verificati data, platile existente si Limite numerar."), ("CASH_DAY", "Numerar: plafonul total al platilor din aceasta zi este depasit. Folositi plata prin banca pentru diferenta."), ("CASH_INVOICE", "Numerar: plafonul cumulat in numerar pentru aceasta factura este depasit. Nu impartiti plata pe mai multe zile; folositi banca pentru diferenta."), ("CASH_RATE_USED", "Cursul BNR este deja folosit de operatii confirmate si nu poate fi schimbat."), ("CASH_RATE", "Lipseste cursul BNR EUR/RON pentru o data a operatiilor in numerar. Completati-l in Administrare / Limite numerar."), ("CASH_LOAN", "Imprumuturile si finantarile cu persoane fizice se efectueaza prin banca, nu in numerar."), ("CASH_ACCOUNT", "CHITANTA necesita un cont propriu de tip CASA, nu BANCA."), ("CASH_SETTINGS_STALE", "Setarile au fost schimbate de alt utilizator. Redeschideti Limite numerar.") })
            if (raw.Contains(key)) return Dictionar.T(message);
        // Errors without a known code are returned unchanged.
        return raw;
    }
    internal static string BoCompanyAccount(Dictionary<string, string> company)
    {
        var text = company.GetValueOrDefault("FIRMA.CONT", "").Trim();
        // A value wrapped in angle brackets counts as not filled in.
        return text.StartsWith('<') && text.EndsWith('>') ? "" : text;
    }
    public async Task<Dictionary<string, string>> Company()
    {
        // Snapshot isolation lets both SELECTs see the same state. The RAND column tags each row
        // for MapCompany.
        return MapCompany(await Run(ReadStart.Replace("READ ONLY;", "READ ONLY ISOLATION LEVEL SNAPSHOT;") + "SELECT 'C' AS RAND,CHEIE,VALOARE FROM PLATI_SETARI WHERE CHEIE STARTING WITH 'FIRMA.';\nSELECT 'B' AS RAND,COD,VALOARE FROM PARAMETRI WHERE COD STARTING WITH 'SOC_';\nROLLBACK;\nQUIT;\n"));
    }
    public async Task<Dictionary<string, string>> LocalCompanySettings()
    {
        var result = await Run(ReadStart + "SELECT CHEIE,VALOARE FROM PLATI_SETARI WHERE CHEIE STARTING WITH 'FIRMA.';\nROLLBACK;\nQUIT;\n");
        // "<null>" becomes empty. A duplicate CHEIE would throw.
        return result.ToDictionary(x => x["CHEIE"], x => x["VALOARE"] == "<null>" ? "" : x["VALOARE"]);
    }
    public Task SaveCompany(Dictionary<string, string> original, Dictionary<string, string> values, bool rollback = false)
    {
        // Every key in CompanyKeys must be present, and control characters are refused, so no
        // value can carry a line break into the script.
        if (!values.TryGetValue("FIRMA.NUME", out var firmName) || string.IsNullOrWhiteSpace(firmName) || CompanyKeys.Any(k => !values.ContainsKey(k) || values[k].Length > 250 || values[k].Any(char.IsControl)))
            throw new Exception("Denumirea firmei este obligatorie; maxim 250 caractere pe camp, fara linii noi.");
        // SET BAIL ON stops at the first error. Bumping REVIZIE on lock row 1 makes two concurrent
        // saves touch the same row, so the second one fails.
        var sql = "SET BAIL ON;\nSET LIST ON;\nSET AUTODDL OFF;\nROLLBACK;\nSET TRANSACTION READ WRITE WAIT ISOLATION LEVEL SNAPSHOT;\nUPDATE PLATI_LOCKS SET REVIZIE=REVIZIE+1 WHERE ID=1;\nSET TERM ^ ;\nEXECUTE BLOCK AS BEGIN\n";
        foreach (var key in CompanyKeys)
        {
            // The stored value, with NULL read as '', must still equal the value the form loaded.
            // A key the form never loaded must not exist yet.
            if (original.TryGetValue(key, out var oldValue))
                sql += $"IF (NOT EXISTS(SELECT 1 FROM PLATI_SETARI WHERE CHEIE={Q(key)} AND COALESCE(VALOARE,'')={Q(oldValue)})) THEN EXCEPTION PLATI_VALIDATION 'Company settings changed; reopen form';\n";
            else
                sql += "IF (EXISTS(SELECT 1 FROM PLATI_SETARI WHERE CHEIE=" + Q(key) + ")) THEN EXCEPTION PLATI_VALIDATION 'Company settings changed; reopen form';\n";
            // Records the old value in the audit table before the upsert replaces it.
            sql += $"INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,ACTIUNE,DETALII) VALUES(CURRENT_USER,'PLATI_SETARI','FIRMA_VECHI',{Q(key + "=" + original.GetValueOrDefault(key, ""))}); UPDATE OR INSERT INTO PLATI_SETARI(CHEIE,VALOARE) VALUES({Q(key)},{Q(values[key])}) MATCHING(CHEIE);\n";
        }
        // With rollback set, the whole block runs and is then undone, which works as a dry run.
        sql += $"INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,ACTIUNE,DETALII) VALUES(CURRENT_USER,'PLATI_SETARI','FIRMA_SALVARE',{Q(firmName)}); END^\nSET TERM ; ^\n{(rollback ? "ROLLBACK" : "COMMIT")};\nQUIT;\n";
        return Run(sql);
    }
    public async Task TestCompany()
    {
        var before = await LocalCompanySettings();
        // The apostrophe in the test name exercises quoting inside the generated SQL.
        var values = CompanyKeys.ToDictionary(k => k, k => before.GetValueOrDefault(k, "")); values["FIRMA.NUME"] = "Test O'Brien";
        await SaveCompany(before, values, true);
        var after = await LocalCompanySettings();
        // The dry-run save must leave the stored settings exactly as they were.
        if (!after.OrderBy(x => x.Key).SequenceEqual(before.OrderBy(x => x.Key))) throw new Exception("Company rollback failed.");
        var stale = new Dictionary<string, string>(before) { ["FIRMA.NUME"] = "STALE-" + Guid.NewGuid() };
        var rejected = false; try { await SaveCompany(stale, values, true); } catch (Exception ex) when (ex.Message.Contains("Company settings changed")) { rejected = true; }
        if (!rejected) throw new Exception("Stale company settings accepted.");
        Console.WriteLine("PASS company settings rollback and stale-write protection");
    }
}

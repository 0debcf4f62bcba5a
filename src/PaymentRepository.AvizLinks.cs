/*
 * Links delivery notes (aviz) to supplier invoices, keeps the company's bank account from BO in
 * step with the payment tables, and manages default own accounts. Every operation is an isql
 * script built as text and passed to Run, whose output rows come back as column-to-value maps.
 * Writes run inside one EXECUTE BLOCK, so each validation and its audit row succeed or fail
 * together. EnsureBoOwnAccount must supply the current account before MarkBoAccounts can flag it.
 * The boAccountSync field lets only one account sync run at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Plati;

internal sealed partial class PaymentRepository
{
    /// <summary>
    /// Reads every link with the BO document ids of both sides, in a read-only transaction. The
    /// leading ROLLBACK closes any transaction already open so the read-only one can start. Amounts
    /// are parsed with the invariant culture because isql prints a dot as the decimal separator.
    /// </summary>
    public async Task<List<AvizLink>> AvizLinks()
    {
        var values = await Run("SET BAIL ON;\nSET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;\nSELECT A.ID,D.BO_INTRGEN_ID AS AVIZ,F.BO_INTRGEN_ID AS FACTURA,A.VALOARE FROM PLATI_AVIZ_FACTURA A JOIN PLATI_DOCUMENTE D ON D.ID=A.AVIZ_ID JOIN PLATI_DOCUMENTE F ON F.ID=A.FACTURA_ID ORDER BY A.ID;\nROLLBACK;\nQUIT;\n");
        return values.Select(x=>new AvizLink(long.Parse(x["ID"]),int.Parse(x["AVIZ"]),int.Parse(x["FACTURA"]),decimal.Parse(x["VALOARE"],System.Globalization.CultureInfo.InvariantCulture))).ToList();
    }
    /// <summary>
    /// Caller checks come first: same partner, two different documents, and a positive amount with
    /// at most two decimals. For example, 10.005 rounds to 10.00, which is not equal, so it is
    /// rejected. With rollback=true the whole script, including every database check, runs and is
    /// then discarded, which is what TestAvizes uses.
    /// </summary>
    public Task SaveAvizLink(LinkDocument aviz, LinkDocument invoice, decimal amount, bool rollback=false)
    {
        if(aviz.Partner!=invoice.Partner||aviz.Id==invoice.Id||amount<=0||decimal.Round(amount,2)!=amount)throw new Exception("Avizul si factura trebuie sa fie distincte, la acelasi partener; suma trebuie sa fie pozitiva.");
        var sql=new System.Text.StringBuilder(Begin);
        sql.AppendLine("EXECUTE BLOCK AS DECLARE VARIABLE A BIGINT; DECLARE VARIABLE F BIGINT; DECLARE VARIABLE L BIGINT; DECLARE VARIABLE V DECIMAL(18,2); DECLARE VARIABLE P DECIMAL(18,2); BEGIN");
        // Runs twice, for the aviz and then for the invoice. Each pass binds its own block
        // variable (A or F), its document subtype, and the link column used to sum existing
        // allocations.
        foreach(var(doc,local,subtype,column)in new[]{(aviz,"A","aviz","AVIZ_ID"),(invoice,"F","factura","FACTURA_ID")})
        {
            // V is reset first because SELECT INTO leaves a variable unchanged when no row
            // matches. Without the reset, the invoice pass would reuse the aviz total. Only a
            // valid incoming document of the right subtype and partner, in RON or with no
            // currency, yields a value.
            sql.AppendLine($"V=NULL; SELECT IG.VALOARE_PINT_TOT+IG.TVA_PINT_TOT FROM INTRARI_GEN IG JOIN TIPURI_DOCUMENT T ON T.ID_TIPDOC=IG.ID_TIPDOC WHERE IG.ID_INTRGEN={doc.Id} AND IG.ID_PARTENER={doc.Partner} AND IG.IS_VALID='da' AND T.TIP='intrare' AND T.SUBTIP='{subtype}' AND (IG.ID_VALUTA IS NULL OR EXISTS(SELECT 1 FROM VALUTE WHERE ID_VALUTA=IG.ID_VALUTA AND PRESCURTARE='RON')) INTO :V;");
            // Comparing with doc.Value rejects a document whose total changed after the caller
            // listed it. The local id variable is also cleared before its lookup, for the same
            // no-row reason.
            sql.AppendLine($"IF (V IS NULL OR V<=0 OR V<>{N(doc.Value)}) THEN EXCEPTION PLATI_VALIDATION 'Source document changed or unsupported'; {local}=NULL; SELECT ID FROM PLATI_DOCUMENTE WHERE BO_INTRGEN_ID={doc.Id} INTO :{local};");
            // The first link for a BO document creates its local copy, storing the current total
            // as VALOARE_SNAPSHOT.
            sql.AppendLine($"IF ({local} IS NULL) THEN BEGIN INSERT INTO PLATI_DOCUMENTE(SURSA,BO_INTRGEN_ID,BO_PARTENER_ID,BO_GESTIUNE_ID,TIP,SUBTIP,SERIE,NUMAR,DATA_DOC,DATA_REC,DATA_SCAD,MONEDA,VALOARE_SNAPSHOT,FORMULA_VALOARE,BO_UPD_DATE) SELECT 'BO',ID_INTRGEN,ID_PARTENER,ID_GESTIUNE,'intrare','{subtype}',SERIE_DOC,CAST(NUMAR_DOC AS VARCHAR(40)),DATA_DOC,DATA,SCADENTA_DOC,'RON',VALOARE_PINT_TOT+TVA_PINT_TOT,'PINT_PLUS_TVA',UPD_DATE FROM INTRARI_GEN WHERE ID_INTRGEN={doc.Id} RETURNING ID INTO :{local}; END");
            // An existing copy must not be excluded or archived, and its partner, currency and
            // snapshot must still match. P sums the links already on this side. Example: V=1000
            // and P=700 leave 300, so an amount of 400 raises the exceeds-remaining exception.
            sql.AppendLine($"IF (EXISTS(SELECT 1 FROM PLATI_DOCUMENTE WHERE ID=:{local} AND (EXCLUS=1 OR ARHIVAT=1 OR BO_PARTENER_ID<>{doc.Partner} OR MONEDA<>'RON' OR VALOARE_SNAPSHOT<>:V))) THEN EXCEPTION PLATI_VALIDATION 'Local document excluded or changed'; SELECT COALESCE(SUM(VALOARE),0) FROM PLATI_AVIZ_FACTURA WHERE {column}=:{local} INTO :P; IF ({N(amount)}>V-P) THEN EXCEPTION PLATI_VALIDATION 'Link exceeds remaining document value';");
        }
        // The same aviz and invoice pair can be linked only once. The link and its ASOCIERE audit
        // row are inserted in the same block, and the final COMMIT or ROLLBACK follows the
        // rollback flag.
        sql.AppendLine($"IF (EXISTS(SELECT 1 FROM PLATI_AVIZ_FACTURA WHERE AVIZ_ID=:A AND FACTURA_ID=:F)) THEN EXCEPTION PLATI_VALIDATION 'Link already exists; remove it before replacing'; INSERT INTO PLATI_AVIZ_FACTURA(AVIZ_ID,FACTURA_ID,VALOARE) VALUES(:A,:F,{N(amount)}) RETURNING ID INTO :L; INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) VALUES(CURRENT_USER,'PLATI_AVIZ_FACTURA',:L,'ASOCIERE',{Q($"Aviz BO={aviz.Id}; factura BO={invoice.Id}; suma={N(amount)}")}); END^\nSET TERM ; ^\n{(rollback?"ROLLBACK":"COMMIT")};\nQUIT;\n");
        return Run(sql.ToString());
    }
    /// <summary>
    /// Deletes only if the link still exists with the amount the caller saw. The ANULARE audit row
    /// is written before the delete, inside the same block.
    /// </summary>
    public Task RemoveAvizLink(AvizLink link) => Run(Begin+$"EXECUTE BLOCK AS BEGIN IF (NOT EXISTS(SELECT 1 FROM PLATI_AVIZ_FACTURA WHERE ID={link.Id} AND VALOARE={N(link.Amount)})) THEN EXCEPTION PLATI_VALIDATION 'Link changed; refresh list'; INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) VALUES(CURRENT_USER,'PLATI_AVIZ_FACTURA',{link.Id},'ANULARE',{Q($"Aviz BO={link.Aviz}; factura BO={link.Invoice}; suma={N(link.Amount)}")}); DELETE FROM PLATI_AVIZ_FACTURA WHERE ID={link.Id}; END^\nSET TERM ; ^\nCOMMIT;\nQUIT;\n");
    /// <summary>
    /// Self-test that needs one aviz and one invoice of the same partner, each with more than 1
    /// left to allocate. First throws if no such pair exists.
    /// </summary>
    public async Task TestAvizes()
    {
        var all=await LinkDocuments(true); var invoices=await LinkDocuments(false);
        var aviz=all.First(x=>x.Remaining>1&&invoices.Any(f=>f.Partner==x.Partner&&f.Remaining>1)); var invoice=invoices.First(x=>x.Partner==aviz.Partner&&x.Remaining>1);
        // The baseline count lets the final check catch links the test leaves behind.
        var baseline=await AvizLinks();
        await SaveAvizLink(aviz,invoice,1,true); Console.WriteLine("PASS aviz link rolled back");
        // An amount above both document values must exceed the remaining amount on either side.
        // Only that specific message counts as a pass.
        var rejected=false; try{await SaveAvizLink(aviz,invoice,Math.Max(aviz.Value,invoice.Value)+1,true);}catch(Exception x)when(x.Message.Contains("exceeds remaining")){rejected=true;}
        // A changed partner id is rejected by the caller check in SaveAvizLink, so any exception
        // counts as a pass here.
        if(!rejected)throw new Exception("Aviz over-allocation accepted."); rejected=false; try{await SaveAvizLink(aviz,invoice with{Partner=invoice.Partner+1},1,true);}catch{rejected=true;}
        if(!rejected)throw new Exception("Cross-partner aviz link accepted.");
        // Notes which of the two documents already had local copies, so cleanup deletes only
        // copies this test created.
        var existing=await Run($"SET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;\nSELECT BO_INTRGEN_ID AS ID FROM PLATI_DOCUMENTE WHERE BO_INTRGEN_ID IN ({aviz.Id},{invoice.Id});\nROLLBACK;\nQUIT;\n"); var existed=existing.Select(x=>int.Parse(x["ID"])).ToHashSet();
        // This is the only committed link. It is found again by its BO ids, removed through
        // RemoveAvizLink, and checked to be gone.
        long id=0; try{await SaveAvizLink(aviz,invoice,1,false);var link=(await AvizLinks()).Single(x=>x.Aviz==aviz.Id&&x.Invoice==invoice.Id);id=link.Id;await RemoveAvizLink(link);if((await AvizLinks()).Any(x=>x.Id==id))throw new Exception("Aviz unlink failed.");Console.WriteLine("PASS aviz link/unlink; over-allocation and partner mismatch rejected");}
        finally{if(id>0){string cleanup="SET BAIL ON;\nSET AUTODDL OFF;\nROLLBACK;\nSET TRANSACTION READ WRITE WAIT ISOLATION LEVEL SNAPSHOT;\nUPDATE PLATI_LOCKS SET REVIZIE=REVIZIE+1 WHERE ID=1;\n"+$"DELETE FROM PLATI_AVIZ_FACTURA WHERE ID={id};\nDELETE FROM PLATI_AUDIT WHERE OBIECT='PLATI_AVIZ_FACTURA' AND OBIECT_ID={id};\n"; foreach(var old in new[]{aviz.Id,invoice.Id}.Where(x=>!existed.Contains(x)))cleanup+=$"DELETE FROM PLATI_DOCUMENTE WHERE BO_INTRGEN_ID={old} AND NOT EXISTS(SELECT 1 FROM PLATI_ALOCARI WHERE DOCUMENT_ID=PLATI_DOCUMENTE.ID) AND NOT EXISTS(SELECT 1 FROM PLATI_AVIZ_FACTURA WHERE AVIZ_ID=PLATI_DOCUMENTE.ID OR FACTURA_ID=PLATI_DOCUMENTE.ID);\n";await Run(cleanup+"COMMIT;\nQUIT;\n");}}
        if((await AvizLinks()).Count!=baseline.Count)throw new Exception("Aviz test left links.");
    }

    /// <summary>
    /// Strips every space and uppercases, so "ab 12" and "AB12" compare equal.
    /// </summary>
    internal static string NormalizeAccount(string value)=>value.Replace(" ","").Trim().ToUpperInvariant();
    // The database update can conflict with BO or another payment session. Retry
    // only that one command; user-visible validation messages remain unchanged.
    internal async Task<BoOwnAccount?> EnsureBoOwnAccount()
    {
        // Only one sync runs at a time. The semaphore is released in finally even when the sync
        // throws.
        await boAccountSync.WaitAsync();
        try
        {
            // Attempts 0 and 1 retry a lock conflict after 150 ms and then 300 ms. A third
            // conflict becomes the localized message. Any other error passes through unchanged.
            for(var attempt=0;;attempt++)
            {
                try{return await SyncBoOwnAccount();}
                catch(Exception x)when(attempt<2&&(x.Message.Contains("SQLCODE = -913")||x.Message.Contains("update conflicts with concurrent update")))
                {await Task.Delay(150*(attempt+1));}
                catch(Exception x)when(x.Message.Contains("SQLCODE = -913")||x.Message.Contains("update conflicts with concurrent update"))
                {throw new Exception(Dictionar.T("Contul este actualizat de o alta operatie. Asteptati putin si redeschideti registrul."));}
            }
        }
        finally
        {
            boAccountSync.Release();
        }
    }
    /// <summary>
    /// Returns null when BO has no company account, and rejects values longer than the
    /// 100-character limit. The fast read below writes nothing.
    /// </summary>
    async Task<BoOwnAccount?> SyncBoOwnAccount()
    {
        var company=await Company();var account=BoCompanyAccount(company);var bank=company.GetValueOrDefault("FIRMA.BANCA","");
        if(string.IsNullOrWhiteSpace(account))return null;if(account.Length>100||bank.Length>100)throw new Exception("Contul sau banca din BO depaseste lungimea acceptata de 100 caractere.");
        // Reuses an account only when it is an active RON company bank account with the same
        // normalized number and both settings point at it. Its bank must also match, unless acts
        // or payment orders already use the account, in which case the bank is left as it is.
        var existing=await Run(ReadStart+
            $"SELECT FIRST 1 C.ID FROM PLATI_CONTURI C WHERE C.ESTE_FIRMA=1 AND C.TIP_CONT='BANCA' AND C.MONEDA='RON' AND C.ACTIV=1 AND UPPER(REPLACE(C.CONT,' ',''))={Q(NormalizeAccount(account))} AND EXISTS(SELECT 1 FROM PLATI_SETARI S WHERE S.CHEIE='BO.CONT_FIRMA.CURRENT' AND S.VALOARE=CAST(C.ID AS VARCHAR(20))) AND EXISTS(SELECT 1 FROM PLATI_SETARI S WHERE S.CHEIE='BO.CONT_FIRMA.ID.'||CAST(C.ID AS VARCHAR(20)) AND S.VALOARE=CAST(C.ID AS VARCHAR(20))) AND (C.BANCA IS NOT DISTINCT FROM {Q(bank)} OR EXISTS(SELECT 1 FROM PLATI_ACTE A WHERE A.CONT_FIRMA_ID=C.ID) OR EXISTS(SELECT 1 FROM PLATI_DISPOZITII D WHERE D.CONT_ID=C.ID)) ORDER BY C.ID;\nROLLBACK;\nQUIT;\n");
        // FIRST 1 returns at most one row, so Single cannot see duplicates.
        if(existing.Count>0)return new BoOwnAccount(long.Parse(existing.Single()["ID"]),account,bank);
        // Atomically create or adopt the account, then read the current-account setting
        // inside the same ISQL session.
        var sql=Begin.Replace("ISOLATION LEVEL SNAPSHOT","ISOLATION LEVEL READ COMMITTED RECORD_VERSION")+
            $"EXECUTE BLOCK AS DECLARE A BIGINT; BEGIN IF(NOT EXISTS(SELECT 1 FROM PARAMETRI WHERE COD='SOC_CONT' AND TRIM(VALOARE)={Q(account)})) THEN EXCEPTION PLATI_VALIDATION 'Contul BO s-a schimbat; actualizati lista'; A=NULL; SELECT FIRST 1 ID FROM PLATI_CONTURI WHERE ESTE_FIRMA=1 AND TIP_CONT='BANCA' AND MONEDA='RON' AND UPPER(REPLACE(CONT,' ',''))={Q(NormalizeAccount(account))} ORDER BY ID INTO :A; IF(A IS NULL) THEN BEGIN INSERT INTO PLATI_CONTURI(ESTE_FIRMA,CONT,BANCA,TIP_CONT,MONEDA,SOLD_INITIAL,DATA_SOLD,ACTIV) VALUES(1,{Q(account)},{Q(bank)},'BANCA','RON',0,NULL,1) RETURNING ID INTO :A; INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) VALUES(CURRENT_USER,'PLATI_CONTURI',:A,'CONT_DIN_BO',{Q(account)}); END ELSE BEGIN IF(EXISTS(SELECT 1 FROM PLATI_CONTURI WHERE ID=:A AND ACTIV=0)) THEN BEGIN UPDATE PLATI_CONTURI SET ACTIV=1,REVIZIE=REVIZIE+1 WHERE ID=:A; INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) VALUES(CURRENT_USER,'PLATI_CONTURI',:A,'ACTIVARE_BO','Cont curent in PARAMETRI'); END IF(NOT EXISTS(SELECT 1 FROM PLATI_ACTE WHERE CONT_FIRMA_ID=:A) AND NOT EXISTS(SELECT 1 FROM PLATI_DISPOZITII WHERE CONT_ID=:A)) THEN UPDATE PLATI_CONTURI SET BANCA={Q(bank)},REVIZIE=REVIZIE+1 WHERE ID=:A AND BANCA IS DISTINCT FROM {Q(bank)}; END UPDATE OR INSERT INTO PLATI_SETARI(CHEIE,VALOARE) VALUES('BO.CONT_FIRMA.ID.'||CAST(:A AS VARCHAR(20)),CAST(:A AS VARCHAR(20))) MATCHING(CHEIE); UPDATE OR INSERT INTO PLATI_SETARI(CHEIE,VALOARE) VALUES('BO.CONT_FIRMA.CURRENT',CAST(:A AS VARCHAR(20))) MATCHING(CHEIE); END^\nSET TERM ; ^\nCOMMIT;\nSELECT CAST(VALOARE AS BIGINT) AS ID FROM PLATI_SETARI WHERE CHEIE='BO.CONT_FIRMA.CURRENT';\nROLLBACK;\nQUIT;\n";
        // The block runs at READ COMMITTED so it sees accounts committed by concurrent sessions.
        // It aborts if SOC_CONT in PARAMETRI no longer holds this account. It adopts the lowest
        // matching id, reactivates it if it is inactive, and refreshes the bank only while nothing
        // uses the account. Only the trailing SELECT returns an ID column.
        var values=await Run(sql);var id=values.Single(x=>x.ContainsKey("ID"));
        return new BoOwnAccount(long.Parse(id["ID"]),account,bank);
    }
    /// <summary>
    /// Example: kind "BANCA" and currency "RON" give "CONT.IMPLICIT.BANCA.RON".
    /// </summary>
    internal static string DefaultAccountKey(string kind,string currency)=>"CONT.IMPLICIT."+kind+"."+currency;
    /// <summary>
    /// Reads both setting families in one query. CurrentBo marks the synced account. FromBo
    /// also marks any account ever recorded from BO, or one whose number matches the current BO
    /// account. IsDefault is true when the setting for the account's kind and currency holds its id;
    /// with no such setting, the current BO account is the default.
    /// Sorting puts Id 0 first, then BO accounts, then currency and number.
    /// </summary>
    internal async Task<List<OwnAccount>> MarkBoAccounts(List<OwnAccount> accounts,BoOwnAccount? current)
    {
        var values=await Run(ReadStart+"SELECT CHEIE,VALOARE FROM PLATI_SETARI WHERE CHEIE STARTING WITH 'BO.CONT_FIRMA.ID.' OR CHEIE STARTING WITH 'CONT.IMPLICIT.';\nROLLBACK;\nQUIT;\n");
        var ids=values.Where(x=>x["CHEIE"].StartsWith("BO.CONT_FIRMA.ID.",StringComparison.Ordinal)).Select(x=>long.Parse(x["VALOARE"])).ToHashSet();
        var defaults=values.Where(x=>x["CHEIE"].StartsWith("CONT.IMPLICIT.",StringComparison.Ordinal)).ToDictionary(x=>x["CHEIE"],x=>long.Parse(x["VALOARE"]));
        return accounts.Select(a=>a with{CurrentBo=current!=null&&a.Id==current.Id,FromBo=ids.Contains(a.Id)||(current!=null&&NormalizeAccount(a.Name)==NormalizeAccount(current.Account)),IsDefault=defaults.TryGetValue(DefaultAccountKey(a.Kind,a.Currency),out var d)?d==a.Id:current!=null&&a.Id==current.Id})
            .OrderByDescending(x=>x.Id==0).ThenByDescending(x=>x.CurrentBo||x.FromBo).ThenBy(x=>x.Currency).ThenBy(x=>x.Name).ToList();
    }
    /// <summary>
    /// Applies only to saved CASA or BANCA accounts, and selecting one requires it to be active.
    /// The REVIZIE match in the block rejects an account edited since it was listed. Clearing
    /// writes "0", and it fails if the setting meanwhile points at another account, so another
    /// session's choice is not wiped.
    /// </summary>
    public Task SetDefaultAccount(OwnAccount account,bool selected)
    {
        CurrencyRules.Require(account.Currency);if(account.Id<=0||account.Kind is not ("CASA"or"BANCA")||(selected&&!account.Active))throw new Exception("Alegeti un cont propriu activ pentru implicit.");
        var key=DefaultAccountKey(account.Kind,account.Currency);
        return Run(Begin+$"EXECUTE BLOCK AS BEGIN IF(NOT EXISTS(SELECT 1 FROM PLATI_CONTURI WHERE ID={account.Id} AND ESTE_FIRMA=1 AND TIP_CONT={Q(account.Kind)} AND MONEDA={Q(account.Currency)} AND REVIZIE={account.Revision} {(selected?"AND ACTIV=1":"")})) THEN EXCEPTION PLATI_VALIDATION 'Cont modificat; actualizati lista'; {(selected?"":$"IF(EXISTS(SELECT 1 FROM PLATI_SETARI WHERE CHEIE={Q(key)} AND VALOARE<>{Q(account.Id.ToString(System.Globalization.CultureInfo.InvariantCulture))} AND VALOARE<>'0')) THEN EXCEPTION PLATI_VALIDATION 'Contul implicit s-a schimbat; actualizati lista'; ")}UPDATE OR INSERT INTO PLATI_SETARI(CHEIE,VALOARE) VALUES({Q(key)},{Q(selected?account.Id.ToString(System.Globalization.CultureInfo.InvariantCulture):"0")}) MATCHING(CHEIE);INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) VALUES(CURRENT_USER,'PLATI_CONTURI',{account.Id},'CONT_IMPLICIT',{Q(key+"="+(selected?account.Id.ToString(System.Globalization.CultureInfo.InvariantCulture):"0"))}); END^\nSET TERM ; ^\nCOMMIT;\nQUIT;\n");
    }
    /// <summary>
    /// Returns a SQL condition for the given table aliases. It matches an act of types 2 to 6 that
    /// has no company account to a BO-recorded company bank account with the same currency. Account
    /// snapshots are compared with spaces removed and in uppercase.
    /// </summary>
    internal static string InferredBoAccount(string act,string account)=>$"({act}.CONT_FIRMA_ID IS NULL AND {act}.TIP_ACT IN(2,3,4,5,6) AND {act}.MONEDA={account}.MONEDA AND {account}.ESTE_FIRMA=1 AND {account}.TIP_CONT='BANCA' AND EXISTS(SELECT 1 FROM PLATI_SETARI S WHERE S.CHEIE='BO.CONT_FIRMA.ID.'||CAST({account}.ID AS VARCHAR(20))) AND UPPER(REPLACE({act}.CONT_FIRMA_SNAPSHOT,' ',''))=UPPER(REPLACE({account}.CONT,' ','')))";
}

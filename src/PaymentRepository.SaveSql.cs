/*
 * Builds one Firebird script that saves a payment or receipt, and returns it as text. The script
 * starts with Begin and then runs a single EXECUTE BLOCK. Inside it, the code first bumps the
 * shared lock row and runs every validation, raising PLATI_VALIDATION on failure. It then either
 * audits and updates an existing act or inserts a new one, and finally rebuilds all allocations
 * from p.Lines. The block variables carry state between fragments: A holds the act id, D the local
 * document id, V the invoice value and P the amount already paid.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
namespace Plati;
internal sealed partial class PaymentRepository
{
    /// <summary>
    /// existingId greater than zero means an edit, and expectedRevision is the revision the caller
    /// read. allocationOnly lets a confirmed act change only its allocations. rollback ends the
    /// script with ROLLBACK instead of COMMIT. Opening balances cannot be edited here, and Validate
    /// runs before any SQL is built. A receipt (INCASARE) keys invoices by BO_IESGEN_ID; any other
    /// direction uses BO_INTRGEN_ID.
    /// </summary>
    private string BuildSave(PaymentRequest p,bool rollback=false,long existingId=0,int expectedRevision=0,bool allocationOnly=false)
    { if(existingId>0 && IsOpening(p)) throw new Exception("Folositi Actualizare / Sold initial pentru corectare."); Validate(p); bool rec=p.Direction=="INCASARE"; string invCol=rec?"BO_IESGEN_ID":"BO_INTRGEN_ID";
      // OLD_DOC and OLD_AMOUNT are used by the allocation audit loop for edits; V and P are reused
      // for each line.
      var s=new StringBuilder(Begin); s.AppendLine("EXECUTE BLOCK AS DECLARE VARIABLE A BIGINT; DECLARE VARIABLE D BIGINT; DECLARE VARIABLE V DECIMAL(18,2); DECLARE VARIABLE P DECIMAL(18,2); DECLARE VARIABLE B INTEGER; DECLARE VARIABLE OLD_DOC BIGINT; DECLARE VARIABLE OLD_AMOUNT DECIMAL(18,2); DECLARE VARIABLE CASH_FAIL INTEGER; BEGIN");
      // Every save writes this same row, so concurrent saves conflict on it instead of
      // interleaving their checks. The existence test matters because an UPDATE of a missing row
      // would silently do nothing.
      s.AppendLine("IF(NOT EXISTS(SELECT 1 FROM PLATI_LOCKS WHERE ID=1)) THEN EXCEPTION PLATI_VALIDATION 'Missing PLATI lock row'; UPDATE PLATI_LOCKS SET REVIZIE=REVIZIE+1 WHERE ID=1;");
      // Placed after the lock update so its check runs while the lock row is held.
      s.AppendLine(PaymentCashCheck(p,existingId,allocationOnly));
      s.AppendLine("IF (NOT EXISTS(SELECT 1 FROM PLATI_LOCKS WHERE ID=1)) THEN EXCEPTION PLATI_VALIDATION 'Missing PLATI lock row';");
      // The partner must exist, and for a non-opening payment it must also be flagged as a
      // supplier. Receipts skip the supplier flag.
      s.AppendLine($"IF (NOT EXISTS(SELECT 1 FROM PARTENERI WHERE ID_PARTENER={p.Partner} {(rec||IsOpening(p)?"":" AND IS_FURNIZOR='da'")})) THEN EXCEPTION PLATI_VALIDATION 'Invalid supplier';");
      // The firm account must belong to the firm and match the currency. Its opening date must not
      // be later than the act's date, or later than the due date for types 3 and 4. Types 2 to 6
      // need a bank account. ACTIV is not required when allocationOnly is set, so a confirmed
      // payment can still be allocated after its account is deactivated.
      if(p.FirmAccountId is {} firmAccountId) s.AppendLine($"IF (NOT EXISTS(SELECT 1 FROM PLATI_CONTURI WHERE ID={firmAccountId} AND ESTE_FIRMA=1 {(allocationOnly?"":"AND ACTIV=1")} AND MONEDA={Q(p.Currency)} AND (DATA_SOLD IS NULL OR DATA_SOLD<=DATE '{(p.Type is 3 or 4?p.Due:p.Date):yyyy-MM-dd}') AND ({p.Type} NOT IN(2,3,4,5,6) OR TIP_CONT='BANCA'))) THEN EXCEPTION PLATI_VALIDATION 'Invalid payment account or date before opening';");
      // The partner account must belong to this same partner, not to the firm.
      if(p.PartnerAccountId is {} partnerAccountId) s.AppendLine($"IF(NOT EXISTS(SELECT 1 FROM PLATI_CONTURI WHERE ID={partnerAccountId} AND ESTE_FIRMA=0 AND BO_PARTENER_ID={p.Partner} {(allocationOnly?"":"AND ACTIV=1")} AND MONEDA={Q(p.Currency)})) THEN EXCEPTION PLATI_VALIDATION 'Invalid partner account';");
      // The block applies to money going out: payments, and receipts with a negative amount.
      if(!IsOpening(p) && (!rec||p.Amount<0)) s.AppendLine($"IF (EXISTS(SELECT 1 FROM PLATI_PARTENER_CFG WHERE BO_PARTENER_ID={p.Partner} AND BLOCAT=1)) THEN EXCEPTION PLATI_VALIDATION 'Supplier blocked for payment';");
      // An act is a duplicate when partner, direction, type, series, number and date all match.
      // Cancelled acts and the act being edited are ignored; a new act passes existingId 0.
      s.AppendLine($"IF (EXISTS(SELECT 1 FROM PLATI_ACTE WHERE BO_PARTENER_ID={p.Partner} AND SENS={Q(p.Direction)} AND TIP_ACT={p.Type} AND NOT {ChangedText("SERIE",p.Series)} AND NUMAR={Q(p.Number)} AND DATA_ACT=DATE '{p.Date:yyyy-MM-dd}' AND STARE<>'ANULAT' AND ID<>{existingId})) THEN EXCEPTION PLATI_VALIDATION 'Duplicate payment number/date/type';");
      if(existingId>0)
      {
        // A normal edit works only on a draft; allocationOnly works only on a confirmed act.
        string expected=allocationOnly?"CONFIRMAT":"CIORNA";
        // This is an optimistic concurrency check: if anyone saved since the caller read the act,
        // REVIZIE no longer matches and the save stops. Direction and partner cannot change, and
        // archived acts are refused.
        s.AppendLine($"IF (NOT EXISTS(SELECT 1 FROM PLATI_ACTE WHERE ID={existingId} AND REVIZIE={expectedRevision} AND STARE='{expected}' AND SENS={Q(p.Direction)} AND ARHIVAT=0 AND BO_PARTENER_ID={p.Partner})) THEN EXCEPTION PLATI_VALIDATION 'Payment changed; refresh list'; A={existingId};");
        if(allocationOnly)
        {
          // The requested state must stay confirmed.
          if(!p.Confirm) throw new Exception("Confirmed payment cannot become a draft.");
          // Every header field must equal the stored one. IS DISTINCT FROM compares the nullable
          // rate and account ids so that NULL equals NULL.
          s.AppendLine($"IF (EXISTS(SELECT 1 FROM PLATI_ACTE WHERE ID=:A AND (MONEDA<>{Q(p.Currency)} OR CURS IS DISTINCT FROM {FxRules.RateSql(p.ExchangeRate)} OR VALOARE<>{N(p.Amount)} OR TIP_ACT<>{p.Type} OR {ChangedText("SERIE",p.Series)} OR NUMAR<>{Q(p.Number)} OR DATA_ACT<>DATE '{p.Date:yyyy-MM-dd}' OR DATA_SCAD<>DATE '{p.Due:yyyy-MM-dd}' OR {ChangedText("EXPLICATII",p.Explanation)} OR {ChangedText("CONT_PART_SNAPSHOT",p.PartnerAccount)} OR {ChangedText("BANCA_PART_SNAPSHOT",p.PartnerBank)} OR {ChangedText("CONT_FIRMA_SNAPSHOT",p.FirmAccount)} OR {ChangedText("BANCA_FIRMA_SNAPSHOT",p.FirmBank)} OR CONT_PART_ID IS DISTINCT FROM {p.PartnerAccountId?.ToString(CultureInfo.InvariantCulture)??"NULL"} OR CONT_FIRMA_ID IS DISTINCT FROM {p.FirmAccountId?.ToString(CultureInfo.InvariantCulture)??"NULL"}))) THEN EXCEPTION PLATI_VALIDATION 'Confirmed payment header cannot change';");
          // The allocated total, taken from VALOARE_ACT with VALOARE as fallback, may grow but not
          // shrink. Example: existing allocations of 300 and new lines worth 250 on a positive
          // payment raise the error.
          s.AppendLine($"SELECT COALESCE(SUM(COALESCE(VALOARE_ACT,VALOARE)),0) FROM PLATI_ALOCARI WHERE ACT_ID=:A INTO :P; IF (({N(p.Amount)}>=0 AND {N(p.Lines.Sum(l=>FxRules.Cash(l,p)))}<P) OR ({N(p.Amount)}<0 AND {N(p.Lines.Sum(l=>FxRules.Cash(l,p)))}>P)) THEN EXCEPTION PLATI_VALIDATION 'Allocated advance cannot be reduced';");
          // Lines use negative ids for manual documents and source invoice ids otherwise, matching
          // the CASE key below. An empty list becomes "0" so that NOT IN () stays valid SQL.
          string keep=p.Lines.Count==0?"0":string.Join(",",p.Lines.Select(l=>l.DocumentId));
          s.AppendLine($"IF (EXISTS(SELECT 1 FROM PLATI_ALOCARI L JOIN PLATI_DOCUMENTE D ON D.ID=L.DOCUMENT_ID WHERE L.ACT_ID=:A AND (CASE WHEN D.SURSA='MANUAL' THEN -D.ID ELSE D.{invCol} END) NOT IN ({keep}))) THEN EXCEPTION PLATI_VALIDATION 'Existing allocation cannot be removed';");
          // For each kept document, the new amount must not be smaller in magnitude than the
          // existing allocation, for either sign.
          foreach(var l in p.Lines)
            s.AppendLine($"IF (EXISTS(SELECT 1 FROM PLATI_ALOCARI L JOIN PLATI_DOCUMENTE D ON D.ID=L.DOCUMENT_ID WHERE L.ACT_ID=:A AND (CASE WHEN D.SURSA='MANUAL' THEN -D.ID ELSE D.{invCol} END)={l.DocumentId} AND ((L.VALOARE>0 AND {N(l.Amount)}<L.VALOARE) OR (L.VALOARE<0 AND {N(l.Amount)}>L.VALOARE)))) THEN EXCEPTION PLATI_VALIDATION 'Existing allocation cannot be reduced';");
        }
        // Logs each old allocation before the DELETE further down removes them all.
        s.AppendLine("FOR SELECT CASE WHEN D.SURSA='MANUAL' THEN -D.ID ELSE COALESCE(D.BO_INTRGEN_ID,D.BO_IESGEN_ID) END,L.VALOARE FROM PLATI_ALOCARI L JOIN PLATI_DOCUMENTE D ON D.ID=L.DOCUMENT_ID WHERE L.ACT_ID=:A INTO :OLD_DOC,:OLD_AMOUNT DO INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) VALUES(CURRENT_USER,'PLATI_ACTE',:A,'ALOCARI_INAINTE',CAST(:OLD_DOC AS VARCHAR(20))||':'||CAST(:OLD_AMOUNT AS VARCHAR(30))); ");
        // Each old header field goes into its own audit row, written before the UPDATE overwrites
        // it.
        s.AppendLine("INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) SELECT CURRENT_USER,'PLATI_ACTE',ID,'VECHI_SERIE',SERIE FROM PLATI_ACTE WHERE ID=:A;");
        s.AppendLine("INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) SELECT CURRENT_USER,'PLATI_ACTE',ID,'VECHI_NUMAR',NUMAR FROM PLATI_ACTE WHERE ID=:A;");
        s.AppendLine("INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) SELECT CURRENT_USER,'PLATI_ACTE',ID,'VECHI_DATA_ACT',CAST(DATA_ACT AS VARCHAR(30)) FROM PLATI_ACTE WHERE ID=:A;");
        s.AppendLine("INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) SELECT CURRENT_USER,'PLATI_ACTE',ID,'VECHI_DATA_SCAD',CAST(DATA_SCAD AS VARCHAR(30)) FROM PLATI_ACTE WHERE ID=:A;");
        s.AppendLine("INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) SELECT CURRENT_USER,'PLATI_ACTE',ID,'VECHI_VALOARE',CAST(VALOARE AS VARCHAR(30)) FROM PLATI_ACTE WHERE ID=:A;");
        s.AppendLine("INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) SELECT CURRENT_USER,'PLATI_ACTE',ID,'VECHI_TIP_ACT',CAST(TIP_ACT AS VARCHAR(30)) FROM PLATI_ACTE WHERE ID=:A;");
        s.AppendLine("INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) SELECT CURRENT_USER,'PLATI_ACTE',ID,'VECHI_STARE',STARE FROM PLATI_ACTE WHERE ID=:A;");
        s.AppendLine("INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) SELECT CURRENT_USER,'PLATI_ACTE',ID,'VECHI_EXPLICATII',EXPLICATII FROM PLATI_ACTE WHERE ID=:A;");
        s.AppendLine("INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) SELECT CURRENT_USER,'PLATI_ACTE',ID,'VECHI_CONT_PART_SNAPSHOT',CONT_PART_SNAPSHOT FROM PLATI_ACTE WHERE ID=:A;");
        s.AppendLine("INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) SELECT CURRENT_USER,'PLATI_ACTE',ID,'VECHI_BANCA_PART_SNAPSHOT',BANCA_PART_SNAPSHOT FROM PLATI_ACTE WHERE ID=:A;");
        s.AppendLine("INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) SELECT CURRENT_USER,'PLATI_ACTE',ID,'VECHI_CONT_FIRMA_SNAPSHOT',CONT_FIRMA_SNAPSHOT FROM PLATI_ACTE WHERE ID=:A;");
        s.AppendLine("INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) SELECT CURRENT_USER,'PLATI_ACTE',ID,'VECHI_BANCA_FIRMA_SNAPSHOT',BANCA_FIRMA_SNAPSHOT FROM PLATI_ACTE WHERE ID=:A;");
        s.AppendLine("INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) SELECT CURRENT_USER,'PLATI_ACTE',ID,'VECHI_CONT_FIRMA_ID',CAST(CONT_FIRMA_ID AS VARCHAR(30)) FROM PLATI_ACTE WHERE ID=:A;");
        s.AppendLine("INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) SELECT CURRENT_USER,'PLATI_ACTE',ID,'VECHI_CONT_PART_ID',CAST(CONT_PART_ID AS VARCHAR(30)) FROM PLATI_ACTE WHERE ID=:A;");
        foreach(string c in new[]{"MONEDA","CURS"}) s.AppendLine($"INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) SELECT CURRENT_USER,'PLATI_ACTE',ID,'VECHI_{c}',CAST({c} AS VARCHAR(50)) FROM PLATI_ACTE WHERE ID=:A;");
        // Only a full edit rewrites the header; allocationOnly keeps it unchanged, and the check
        // above has already proved it identical.
        if(!allocationOnly) s.AppendLine($"UPDATE PLATI_ACTE SET MONEDA={Q(p.Currency)},CURS={FxRules.RateSql(p.ExchangeRate)},TIP_ACT={p.Type},SERIE={Q(p.Series)},NUMAR={Q(p.Number)},DATA_ACT=DATE '{p.Date:yyyy-MM-dd}',DATA_SCAD=DATE '{p.Due:yyyy-MM-dd}',VALOARE={N(p.Amount)},EXPLICATII={Q(p.Explanation)},CONT_PART_SNAPSHOT={Q(p.PartnerAccount)},BANCA_PART_SNAPSHOT={Q(p.PartnerBank)},CONT_FIRMA_SNAPSHOT={Q(p.FirmAccount)},BANCA_FIRMA_SNAPSHOT={Q(p.FirmBank)},CONT_FIRMA_ID={p.FirmAccountId?.ToString(CultureInfo.InvariantCulture)??"NULL"},CONT_PART_ID={p.PartnerAccountId?.ToString(CultureInfo.InvariantCulture)??"NULL"},STARE='{(p.Confirm?"CONFIRMAT":"CIORNA")}' WHERE ID=:A;");
        // Bumping REVIZIE makes any other holder of the old revision fail the check above.
        // Allocations are deleted here and rebuilt from p.Lines, so this act's old amounts are not
        // counted in P below.
        s.AppendLine("UPDATE PLATI_ACTE SET REVIZIE=REVIZIE+1,UPDATED_AT=CURRENT_TIMESTAMP WHERE ID=:A; DELETE FROM PLATI_ALOCARI WHERE ACT_ID=:A;");
      }
      else s.AppendLine($"INSERT INTO PLATI_ACTE(SENS,BO_PARTENER_ID,TIP_ACT,SERIE,NUMAR,DATA_ACT,DATA_SCAD,MONEDA,CURS,VALOARE,STARE,EXPLICATII,CONT_PART_SNAPSHOT,BANCA_PART_SNAPSHOT,CONT_FIRMA_SNAPSHOT,BANCA_FIRMA_SNAPSHOT,CONT_FIRMA_ID,CONT_PART_ID) VALUES({Q(p.Direction)},{p.Partner},{p.Type},{Q(p.Series)},{Q(p.Number)},DATE '{p.Date:yyyy-MM-dd}',DATE '{p.Due:yyyy-MM-dd}',{Q(p.Currency)},{FxRules.RateSql(p.ExchangeRate)},{N(p.Amount)},'{(p.Confirm?"CONFIRMAT":"CIORNA")}',{Q(p.Explanation)},{Q(p.PartnerAccount)},{Q(p.PartnerBank)},{Q(p.FirmAccount)},{Q(p.FirmBank)},{p.FirmAccountId?.ToString(CultureInfo.InvariantCulture)??"NULL"},{p.PartnerAccountId?.ToString(CultureInfo.InvariantCulture)??"NULL"}) RETURNING ID INTO :A;");
      // A is set by now for both edit and insert, so every allocation attaches to it.
      foreach(var l in p.Lines)
      {
        CurrencyRules.Require(l.Currency);
        // Invoices from the source system are accepted only in RON.
        if(l.DocumentId>0 && l.Currency!="RON") throw new Exception("EUR BO necesita un exemplu verificat; utilizati factura manuala EUR.");
        // Receipts read sales invoices at their total value; payments read purchase invoices at
        // value plus VAT.
        string tab=rec?"IESIRI_GEN":"INTRARI_GEN", id=rec?"ID_IESGEN":"ID_INTRGEN", val=rec?"IG.VALOARE_PIES_TOT":"IG.VALOARE_PINT_TOT+IG.TVA_PINT_TOT";
        string type=rec?"TD.TIP IN ('iesire','storno')":"TD.TIP IN ('intrare','retur')";
        // A purchase invoice must have no currency or the RON currency.
        string fxInvoice=rec?"":" AND (IG.ID_VALUTA IS NULL OR EXISTS(SELECT 1 FROM VALUTE V WHERE V.ID_VALUTA=IG.ID_VALUTA AND V.PRESCURTARE='RON'))";
        // Negative id is a manual local invoice; positive id is a BO invoice/retur allocation.
        if(l.DocumentId<0)
          s.AppendLine($"D={-l.DocumentId}; V=NULL; SELECT VALOARE_SNAPSHOT FROM PLATI_DOCUMENTE WHERE ID=:D AND SURSA='MANUAL' AND BO_PARTENER_ID={p.Partner} AND TIP IN ({(rec?"'iesire','storno'":"'intrare','retur'")}) AND MONEDA={Q(l.Currency)} AND EXCLUS=0 AND ARHIVAT=0 INTO :V; IF (V IS NULL OR V=0 OR V<>{N(l.ExpectedValue)}) THEN EXCEPTION PLATI_VALIDATION 'Manual invoice changed or unavailable';");
        else
        {
          // Reads the current invoice value into V. It stays NULL unless the invoice is valid, of
          // subtype factura, and belongs to this partner.
          s.AppendLine($"V=NULL; SELECT {val} FROM {tab} IG JOIN TIPURI_DOCUMENT TD ON TD.ID_TIPDOC=IG.ID_TIPDOC WHERE IG.{id}={l.DocumentId} AND IG.ID_PARTENER={p.Partner} AND IG.IS_VALID='da' AND {type} AND TD.SUBTIP='factura'{fxInvoice} INTO :V;");
          // V must equal the value the user saw, so an invoice changed since loading is rejected.
          // D then looks up the local copy of the invoice.
          s.AppendLine($"IF (V IS NULL OR V=0 OR V<>{N(l.ExpectedValue)}) THEN EXCEPTION PLATI_VALIDATION 'Source invoice changed or unsupported currency/type'; D=NULL; SELECT ID FROM PLATI_DOCUMENTE WHERE {invCol}={l.DocumentId} INTO :D;");
          // On first use the invoice is copied into PLATI_DOCUMENTE, which fixes its value
          // snapshot and formula.
          s.AppendLine($"IF (D IS NULL) THEN BEGIN INSERT INTO PLATI_DOCUMENTE(SURSA,{invCol},BO_PARTENER_ID,BO_GESTIUNE_ID,TIP,SUBTIP,SERIE,NUMAR,DATA_DOC,DATA_REC,DATA_SCAD,MONEDA,VALOARE_SNAPSHOT,FORMULA_VALOARE,BO_UPD_DATE) SELECT '{(rec?"BO_IES":"BO")}',IG.{id},IG.ID_PARTENER,IG.ID_GESTIUNE,TD.TIP,'factura',IG.SERIE_DOC,CAST(IG.NUMAR_DOC AS VARCHAR(40)),IG.DATA_DOC,IG.DATA,IG.SCADENTA_DOC,'RON',{val},'{(rec?"PIES_TOTAL":"PINT_PLUS_TVA")}',IG.UPD_DATE FROM {tab} IG JOIN TIPURI_DOCUMENT TD ON TD.ID_TIPDOC=IG.ID_TIPDOC WHERE IG.{id}={l.DocumentId} RETURNING ID INTO :D; END");
        }
        // P sums allocations on this document from confirmed acts in the same direction only;
        // drafts do not reduce the unpaid balance.
        s.AppendLine($"IF (EXISTS(SELECT 1 FROM PLATI_DOCUMENTE WHERE ID=:D AND (EXCLUS=1 OR ARHIVAT=1 OR BO_PARTENER_ID<>{p.Partner} OR MONEDA<>{Q(l.Currency)} OR VALOARE_SNAPSHOT<>:V))) THEN EXCEPTION PLATI_VALIDATION 'Local document excluded or snapshot changed'; SELECT COALESCE(SUM(L.VALOARE),0) FROM PLATI_ALOCARI L JOIN PLATI_ACTE G ON G.ID=L.ACT_ID WHERE L.DOCUMENT_ID=:D AND G.STARE='CONFIRMAT' AND G.SENS={Q(p.Direction)} INTO :P;");
        // For receipts, cash receipts already recorded against the sales invoice also count as
        // paid.
        if(rec && l.DocumentId>0) s.AppendLine($"SELECT :P+COALESCE(SUM(VALOARE),0) FROM CHITANTE WHERE ID_IESGEN={l.DocumentId} INTO :P;");
        // The amount must have the sign of the unpaid balance V-P and must not exceed it, and a
        // fully paid document is refused. Example: V=1000 and P=600 allow an amount from just
        // above 0 up to 400, so 450 fails. VALOARE_ACT stores the amount in payment terms from
        // FxRules.Cash.
        s.AppendLine($"IF ((V-P>0 AND ({N(l.Amount)}<=0 OR {N(l.Amount)}>V-P)) OR (V-P<0 AND ({N(l.Amount)}>=0 OR {N(l.Amount)}<V-P)) OR V-P=0) THEN EXCEPTION PLATI_VALIDATION 'Allocation exceeds current unpaid invoice balance'; INSERT INTO PLATI_ALOCARI(ACT_ID,DOCUMENT_ID,VALOARE,VALOARE_ACT) VALUES(:A,:D,{N(l.Amount)},{N(FxRules.Cash(l,p))});");
      }
      // Runs after all allocations are inserted, so it sees the final state.
      s.AppendLine(CashInvoiceCheck(p));
      // The audit action is CREARE for a new act, and ALOCARE_AVANS, CONFIRMA or MODIFICARE for an
      // edit. The block ends with the ^ terminator, then the terminator is switched back to ";"
      // before the commit or rollback.
      s.AppendLine($"INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) VALUES(CURRENT_USER,'PLATI_ACTE',:A,'{(existingId>0?(allocationOnly?"ALOCARE_AVANS":(p.Confirm?"CONFIRMA":"MODIFICARE")):"CREARE")}',{Q(p.Confirm?"Confirmed; allocations and RON checked; configured amount formula":"Draft payment")}); END^\nSET TERM ; ^\n{(rollback?"ROLLBACK":"COMMIT")};\nQUIT;\n");
      return s.ToString(); }
}

/*
 * Builds one database script that validates and saves a hand-entered invoice, then runs it and
 * reads back the resulting document id. The checks come first and raise PLATI_VALIDATION before
 * any write: partner existence, duplicate manual rows and matching main-accounting invoices. An
 * edit also checks the revision and snapshots old column values into PLATI_AUDIT before updating.
 * A new invoice is inserted instead. Test helpers drive SaveManual and the other save paths with
 * sample data.
 */
using System; using System.Collections.Generic; using System.Data; using System.Diagnostics; using System.Globalization; using System.Linq; using System.Reflection; using System.Text; using System.Threading.Tasks;

namespace Plati {
internal sealed partial class PaymentRepository {
public async Task<long> SaveManual(ManualInvoice d) {
ValidateManual(d);
// The block returns NEW_ID as its one result row.
var s=new StringBuilder(Begin); s.AppendLine("EXECUTE BLOCK RETURNS(NEW_ID BIGINT) AS BEGIN");
// For "intrare" and "retur" the partner must also be flagged as a supplier; other types accept any
// partner.
s.AppendLine($"IF (NOT EXISTS(SELECT 1 FROM PARTENERI WHERE ID_PARTENER={d.Partner}{(d.Type is "intrare" or "retur"?" AND IS_FURNIZOR='da'":"")})) THEN EXCEPTION PLATI_VALIDATION 'Invalid manual invoice partner';");
// ID<>d.Id lets an edited invoice match itself without counting as a duplicate. Excluded rows are
// ignored.
s.AppendLine($"IF(EXISTS(SELECT 1 FROM PLATI_DOCUMENTE WHERE SURSA='MANUAL' AND EXCLUS=0 AND BO_PARTENER_ID={d.Partner} AND TIP={Q(d.Type)} AND COALESCE(SERIE,'')={Q(d.Series)} AND NUMAR={Q(d.Number)} AND DATA_DOC=DATE '{d.Date:yyyy-MM-dd}' AND ID<>{d.Id})) THEN EXCEPTION PLATI_VALIDATION 'Duplicate manual invoice';");
// The main-system number is cast to text because the invoice number arrives as a string.
string table=d.Type is "intrare" or "retur"?"INTRARI_GEN":"IESIRI_GEN"; s.AppendLine($"IF(EXISTS(SELECT 1 FROM {table} I JOIN TIPURI_DOCUMENT T ON T.ID_TIPDOC=I.ID_TIPDOC WHERE I.ID_PARTENER={d.Partner} AND I.IS_VALID='da' AND T.TIP={Q(d.Type)} AND T.SUBTIP='factura' AND COALESCE(I.SERIE_DOC,'')={Q(d.Series)} AND CAST(I.NUMAR_DOC AS VARCHAR(40))={Q(d.Number)} AND I.DATA_DOC=DATE '{d.Date:yyyy-MM-dd}')) THEN EXCEPTION PLATI_VALIDATION 'Invoice already exists in BO; use the BO document';");
// Comparing REVIZIE gives optimistic locking: a stale copy fails here instead of overwriting newer
// data.
if(d.Id>0){ s.AppendLine($"IF(NOT EXISTS(SELECT 1 FROM PLATI_DOCUMENTE WHERE ID={d.Id} AND SURSA='MANUAL' AND REVIZIE={d.Revision} AND EXCLUS=0 AND ARHIVAT=0)) THEN EXCEPTION PLATI_VALIDATION 'Manual invoice changed; refresh list';"); s.AppendLine(ManualUnused(d.Id,true));
// Old values are audited before the UPDATE, so this order must stay.
foreach(string c in new[]{"BO_PARTENER_ID","TIP","SERIE","NUMAR","DATA_DOC","DATA_REC","DATA_SCAD","BAZA","TVA","OBS","MONEDA"}) { s.AppendLine($"INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) SELECT CURRENT_USER,'PLATI_DOCUMENTE',ID,'VECHI_{c}',CAST({c} AS VARCHAR(1000)) FROM PLATI_DOCUMENTE WHERE ID={d.Id};"); }
// Incrementing REVIZIE makes any other copy still holding the old revision fail the check above.
s.AppendLine($"UPDATE PLATI_DOCUMENTE SET MONEDA={Q(d.Currency)},BO_PARTENER_ID={d.Partner},TIP={Q(d.Type)},SERIE={Q(d.Series)},NUMAR={Q(d.Number)},DATA_DOC=DATE '{d.Date:yyyy-MM-dd}',DATA_REC=DATE '{d.Received:yyyy-MM-dd}',DATA_SCAD=DATE '{d.Due:yyyy-MM-dd}',BAZA={N(d.Base)},TVA={N(d.Vat)},VALOARE_SNAPSHOT={N(d.Total)},OBS={Q(d.Note)},REVIZIE=REVIZIE+1 WHERE ID={d.Id}; NEW_ID={d.Id};");
} else { s.AppendLine($"INSERT INTO PLATI_DOCUMENTE(SURSA,BO_PARTENER_ID,TIP,SUBTIP,SERIE,NUMAR,DATA_DOC,DATA_REC,DATA_SCAD,MONEDA,BAZA,TVA,VALOARE_SNAPSHOT,FORMULA_VALOARE,OBS) VALUES('MANUAL',{d.Partner},{Q(d.Type)},'factura',{Q(d.Series)},{Q(d.Number)},DATE '{d.Date:yyyy-MM-dd}',DATE '{d.Received:yyyy-MM-dd}',DATE '{d.Due:yyyy-MM-dd}',{Q(d.Currency)},{N(d.Base)},{N(d.Vat)},{N(d.Total)},'MANUAL_BASE_PLUS_VAT',{Q(d.Note)}) RETURNING ID INTO :NEW_ID;"); }
// The action name depends on Id==0. SUSPEND emits the NEW_ID row, and the script then restores the
// ; terminator and commits.
s.AppendLine($"INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) VALUES(CURRENT_USER,'PLATI_DOCUMENTE',:NEW_ID,'{(d.Id==0?"CREARE_MANUAL":"MODIFICARE_MANUAL")}','Manual invoice; native currency; base plus VAT'); SUSPEND; END^\nSET TERM ; ^\nCOMMIT;\nQUIT;\n");
// Single throws if the output has zero rows, or several rows, containing NEW_ID.
var r=(await Run(s.ToString())).Single(x=>x.ContainsKey("NEW_ID")); return long.Parse(r["NEW_ID"]);
}

private sealed partial class ManualScope {
/// <summary>
/// Adds 1 to every line's ExpectedValue before a confirmed save.
/// </summary>
internal Task SaveConfirmedWithRaisedExpectation()=>Repository.Save(request with{Confirm=true,Lines=request.Lines.Select(x=>x with{ExpectedValue=x.ExpectedValue+1}).ToList()},true,0,0,false);internal bool HasRequestNumber(Dictionary<string,string>x)=>x["NUMAR"]==request.Number;
internal async Task SaveInvoice(){await Repository.SaveManual(d);}
/// <summary>
/// Manual documents appear in payment lines under the negated id.
/// </summary>
internal bool IsManualLine(PaymentLine x)=>x.DocumentId==-id;internal Task SaveLoadedWithoutLines()=>Repository.Save(loaded.Request with{Lines=new()},false,act,3,true);
internal bool IsManualRow(DataRow x)=>(long)x["Cheie"]==-id;internal bool IsManualKeyRow(DataRow x)=>(long)x["Cheie"]==-id;internal Task ExcludeInvoice()=>Repository.ExcludeManual(d);
internal async Task SaveInvoiceAgain(){await Repository.SaveManual(d);}
internal Task SaveConfirmed()=>Repository.Save(request with{Confirm=true},true,0,0,false);
}

/// <summary>
/// Every fixture invoice has base 100 and VAT 21. Its document date is 20 days before start and it
/// is due on start. Each saved id is appended to docs.
/// </summary>
private sealed class InvoiceFixture { public PaymentRepository repository; public string tag; public DateTime start; public List<long> docs; internal async Task<long> Invoice(string type,string currency,DateTime received) { long id=await repository.SaveManual(new ManualInvoice(0,1,1,"TEST",type,tag,Guid.NewGuid().ToString("N"),start.AddDays(-20),received,start,100m,21m,"Opening fixture",false,false,currency)); docs.Add(id); return id; } }
}
}

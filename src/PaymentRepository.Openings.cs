/*
 * Manages opening-balance payment acts: each records the unpaid remainder of a supplier or
 * customer invoice dated before the operating start date. OpeningPreview gathers open invoices
 * from the BO reader, foreign-currency invoices and outgoing documents, and drops any already
 * covered by an existing opening act. ApplyOpening turns one candidate into a saved act using the
 * BuildSave script, with extra checks inserted for concurrent changes. ReduceOpening lowers or
 * cancels an act guarded by its revision, and the two test methods run these steps against fixed
 * test databases and then remove what they created.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Data;
using System.Windows.Forms;
namespace Plati;
sealed partial class PaymentRepository
{
/// <summary>
/// Reads every opening act with its invoice in one read-only transaction. Manual documents get a
/// negative DOC_ID, so they cannot collide with BO document ids. No state filter is applied, so
/// cancelled acts are listed too; this keeps OpeningPreview from proposing their invoices again.
/// </summary>
public async Task<List<OpeningEntry>> OpeningEntries()=>(await Run("SET BAIL ON;\nSET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;\nSELECT G.ID,G.REVIZIE,G.SENS,G.BO_PARTENER_ID,P.NUME,D.SERIE,D.NUMAR,G.MONEDA,G.VALOARE,G.STARE,G.ARHIVAT,CASE WHEN D.SURSA='MANUAL' THEN -D.ID ELSE COALESCE(D.BO_INTRGEN_ID,D.BO_IESGEN_ID) END AS DOC_ID FROM PLATI_ACTE G JOIN PLATI_ALOCARI A ON A.ACT_ID=G.ID JOIN PLATI_DOCUMENTE D ON D.ID=A.DOCUMENT_ID LEFT JOIN PARTENERI P ON P.ID_PARTENER=G.BO_PARTENER_ID WHERE G.SERIE='SOLD_INITIAL' AND G.TIP_ACT=7 ORDER BY P.NUME,D.DATA_DOC,G.ID;\nROLLBACK;\nQUIT;\n")).Select(x=>new OpeningEntry(long.Parse(x["ID"]),int.Parse(x["REVIZIE"]),x["SENS"],long.Parse(x["DOC_ID"]),int.Parse(x["BO_PARTENER_ID"]),x["NUME"],x["SERIE"]=="<null>"?"":x["SERIE"],x["NUMAR"],x["MONEDA"],decimal.Parse(x["VALOARE"],CultureInfo.InvariantCulture),x["STARE"],x["ARHIVAT"]=="1")).ToList();
public async Task<List<OpeningCandidate>> OpeningPreview(DateTime start)
{
// Keys are "direction:document id", matching the checks below, so the same id may still appear
// once per direction.
var existing=(await OpeningEntries()).Select(x=>x.Direction+":"+x.DocumentId).ToHashSet();
var result=new List<OpeningCandidate>();
var incoming=await new BoReader(boDatabase,boUser,boPassword).Load();
// invoices and incoming are the same list object, so the AddRange also extends incoming.
var invoices=incoming;invoices.AddRange(await FxInvoices("PLATA"));
// Incoming invoices are cut off by their receipt date. Rows whose date does not parse, that are
// fully paid, or that already have an opening act are skipped.
foreach(var x in invoices)if(DateTime.TryParse(x.Received,CultureInfo.InvariantCulture,out var d)&&d.Date<start.Date&&x.Value!=x.Paid&&!existing.Contains("PLATA:"+x.Id))result.Add(new("PLATA",x,d.Date));
// Outgoing documents are reshaped into Document so both directions share one candidate type. Paid
// adds BO receipts to receipts recorded here.
var outgoing=(await Outgoing()).Select(x=>new Document(x.Id,x.Partner,x.PartnerName,x.Type,x.Series,x.Number,x.Date.ToString("yyyy-MM-dd"),x.Date.ToString("yyyy-MM-dd"),x.Due?.ToString("yyyy-MM-dd")??"",x.Value,x.BoReceipts+x.OwnReceipts,x.Currency)).ToList();
outgoing.AddRange(await FxInvoices("INCASARE"));
// Outgoing invoices are cut off by their document date, not by a receipt date.
foreach(var x in outgoing)if(DateTime.TryParse(x.Date,CultureInfo.InvariantCulture,out var d)&&d.Date<start.Date&&x.Value!=x.Paid&&!existing.Contains("INCASARE:"+x.Id))result.Add(new("INCASARE",x,d.Date));
return result.OrderBy(x=>x.Direction).ThenBy(x=>x.Invoice.Name).ThenBy(x=>x.ReferenceDate).ToList();
}
internal async Task ApplyOpening(OpeningCandidate item,DateTime start)
{
// Rejects an unset start date, an invoice not strictly before the start, and a zero balance,
// because there would be nothing to open.
if(start.Date<=new DateTime(1900,1,1)||item.ReferenceDate>=start.Date||item.Balance==0)throw new Exception("Selectie sold initial invalida.");
// The act is dated the day before start and allocates the whole balance to the single invoice. Its
// number is "BO:" plus the id, or "MANUAL:" plus the absolute id, which gives the duplicate check
// below a stable key.
var invoice=item.Invoice;var req=new PaymentRequest(invoice.Partner,7,OpeningSeries,(invoice.Id>0?"BO:":"MANUAL:")+Math.Abs(invoice.Id),start.Date.AddDays(-1),start.Date.AddDays(-1),item.Balance,"SOLD INITIAL / "+start.ToString("yyyy-MM-dd"),"","","","",true,new(){new(invoice.Id,invoice.Value,item.Balance,invoice.Currency)},null,item.Direction,null,invoice.Currency);
// Picks the date column that the preview compared: DATA_REC for manual incoming, DATA_DOC for
// manual outgoing, DATA for BO incoming and DATA_DOC for BO outgoing.
var script=BuildSave(req,false);var reference=invoice.Id<0?"DATA_REC":item.Direction=="PLATA"?"DATA":"DATA_DOC";if(item.Direction=="INCASARE"&&invoice.Id<0)reference="DATA_DOC";
var source=invoice.Id<0?$"PLATI_DOCUMENTE WHERE ID={-invoice.Id}":item.Direction=="PLATA"?$"INTRARI_GEN WHERE ID_INTRGEN={invoice.Id}":$"IESIRI_GEN WHERE ID_IESGEN={invoice.Id}";
// Runs inside the save transaction. It checks that the document date still matches the preview and
// lies before start, that this invoice has no opening act yet, and that any stored start date
// equals this one. It then records the start date.
var guard=$"IF(NOT EXISTS(SELECT 1 FROM {source} AND {reference}=DATE '{item.ReferenceDate:yyyy-MM-dd}' AND {reference}<DATE '{start:yyyy-MM-dd}')) THEN EXCEPTION PLATI_VALIDATION 'Data documentului s-a schimbat; actualizati previzualizarea';\nIF(EXISTS(SELECT 1 FROM PLATI_ACTE WHERE SERIE='SOLD_INITIAL' AND TIP_ACT=7 AND SENS={Q(item.Direction)} AND NUMAR={Q(req.Number)})) THEN EXCEPTION PLATI_VALIDATION 'Sold initial deja procesat; actualizati lista';\nIF(EXISTS(SELECT 1 FROM PLATI_SETARI WHERE CHEIE='OPERARE.DATA_START' AND VALOARE<>{Q(start.ToString("yyyy-MM-dd"))})) THEN EXCEPTION PLATI_VALIDATION 'Data de inceput este deja stabilita';\nUPDATE OR INSERT INTO PLATI_SETARI(CHEIE,VALOARE) VALUES('OPERARE.DATA_START',{Q(start.ToString("yyyy-MM-dd"))}) MATCHING(CHEIE);\n";
// The guard goes right after the first BEGIN line so it runs before any write in the save block.
var m=Regex.Match(script,@"\bBEGIN\r?\n");if(!m.Success)throw new Exception("Opening transaction body missing.");script=script.Insert(m.Index+m.Length,guard);
// Adds a check that the invoice's V-P still equals the previewed balance wherever the save script
// contains this marker. For example, a previewed 111 that is now 110 aborts the whole save.
script=script.Replace("IF ((V-P>0","IF(V-P<>"+N(item.Balance)+") THEN EXCEPTION PLATI_VALIDATION 'Soldul facturii s-a schimbat; actualizati previzualizarea'; IF ((V-P>0");
await Run(script);
}
public Task ReduceOpening(OpeningEntry entry,decimal remaining)
{
// Only a confirmed, unarchived act can change, and only toward zero with at most two decimals and
// the same sign. For an amount of -121, -50 and 0 pass, but 50 or -130 throw.
if(entry.State!="CONFIRMAT"||entry.Archived||Math.Round(remaining,2)!=remaining||Math.Abs(remaining)>Math.Abs(entry.Amount)||(remaining!=0&&Math.Sign(remaining)!=Math.Sign(entry.Amount)))throw new Exception("Soldul initial poate fi doar redus sau anulat. Restaurati mai intai actele arhivate.");
// The first check ties the update to the exact revision and amount that were read, so a second
// call with a stale entry fails. Zero marks the act ANULAT and keeps its row. Any other value
// rewrites both the act and its allocation. Each change writes an audit row "old -> new".
return Run(Begin+"EXECUTE BLOCK AS BEGIN IF(NOT EXISTS(SELECT 1 FROM PLATI_ACTE WHERE ID="+entry.Id+" AND REVIZIE="+entry.Revision+" AND SERIE='SOLD_INITIAL' AND TIP_ACT=7 AND STARE='CONFIRMAT' AND ARHIVAT=0 AND VALOARE="+N(entry.Amount)+" AND CONT_FIRMA_ID IS NULL)) THEN EXCEPTION PLATI_VALIDATION 'Sold initial modificat; actualizati lista'; IF(EXISTS(SELECT 1 FROM PLATI_ALOCARI A JOIN PLATI_DOCUMENTE D ON D.ID=A.DOCUMENT_ID WHERE A.ACT_ID="+entry.Id+" AND D.ARHIVAT=1)) THEN EXCEPTION PLATI_VALIDATION 'Restaurati mai intai factura arhivata'; INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) VALUES(CURRENT_USER,'PLATI_ACTE',"+entry.Id+",'SOLD_INITIAL_CORECTARE',"+Q(N(entry.Amount)+" -> "+N(remaining))+"); "+(remaining==0?"UPDATE PLATI_ACTE SET STARE=\'ANULAT\',REVIZIE=REVIZIE+1,UPDATED_AT=CURRENT_TIMESTAMP WHERE ID="+entry.Id+";":"UPDATE PLATI_ACTE SET VALOARE="+N(remaining)+",REVIZIE=REVIZIE+1,UPDATED_AT=CURRENT_TIMESTAMP WHERE ID="+entry.Id+"; UPDATE PLATI_ALOCARI SET VALOARE="+N(remaining)+",VALOARE_ACT="+N(remaining)+" WHERE ACT_ID="+entry.Id+";")+" END^\nSET TERM ; ^\nCOMMIT;\nQUIT;\n");
}
internal async Task TestOpeningCharset()
{
// Runs only against this named local database.
if(boDatabase!="localhost:plati-bo")throw new Exception("Charset regression is restricted to the local project database.");
// Needs a BO invoice (positive id) with more than 2 left to pay, so the 1-unit allocation fits.
var incoming=(await new BoReader(boDatabase,boUser,boPassword).Load()).First(x=>x.Value-x.Paid>2&&x.Id>0);
// A unique tag lets the final count find only this run's rows.
var tag="CHARSET-"+Guid.NewGuid().ToString("N")[..12];
var request=new PaymentRequest(incoming.Partner,7,OpeningSeries,tag,DateTime.Today,DateTime.Today,1,"Rollback charset regression","","","","",true,new(){new(incoming.Id,incoming.Value,1,"RON")},null,"PLATA",null,"RON");
// The second BuildSave argument is true here. The test fails if the script still compares series
// through COALESCE with an empty string.
var script=BuildSave(request,true);if(script.Contains("COALESCE(SERIE,'' )")||script.Contains("COALESCE(SERIE,'')"))throw new Exception("Unsafe series comparison remains.");
// Inserts an earlier act in the same series before the save block, so the series comparison runs
// against an existing row.
var prior=$"INSERT INTO PLATI_ACTE(SENS,BO_PARTENER_ID,TIP_ACT,SERIE,NUMAR,DATA_ACT,DATA_SCAD,MONEDA,VALOARE,STARE) VALUES('PLATA',{incoming.Partner},7,'{OpeningSeries}',{Q(tag+"-PRIOR")},DATE '{DateTime.Today:yyyy-MM-dd}',DATE '{DateTime.Today:yyyy-MM-dd}','RON',1,'CONFIRMAT')^\n";
script=script.Replace("EXECUTE BLOCK AS",prior+"EXECUTE BLOCK AS");
// Afterwards no act numbered with the tag may remain, so both inserts must have been undone by the
// script.
await Run(script);if((await Run("SET BAIL ON;\nSET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;\nSELECT COUNT(*) AS CNT FROM PLATI_ACTE WHERE NUMAR STARTING WITH "+Q(tag)+";\nROLLBACK;\nQUIT;\n")).Single()["CNT"]!="0")throw new Exception("Charset regression left records.");
Console.WriteLine("PASS NONE/UTF8 charset: consecutive opening series comparison and save; all test records rolled back");
}
internal async Task TestOpening()
{
// Runs only on the synthetic fixture file, because it creates and deletes documents.
if(!boDatabase.EndsWith("\\Tests\\AvizFixture.fdb",StringComparison.OrdinalIgnoreCase))throw new Exception("Opening tests require synthetic AvizFixture.fdb.");
var start=new DateTime(2026,11,1);
// A different stored start date would make every ApplyOpening guard fail.
var priorStart=await OpeningStart();if(priorStart.HasValue&&priorStart!=start)throw new Exception("Fixture already has a different opening date.");
var docs=new List<long>();var acts=new List<long>();var tag="OPEN-"+Guid.NewGuid().ToString("N")[..8];
Task<long> Synthetic(string type,string currency,DateTime received)=>new InvoiceFixture{repository=this,tag=tag,start=start,docs=docs}.Invoice(type,currency,received);
try
{
// Dated the day before start, so it is a candidate. The next document falls on start itself and
// must be excluded.
var incoming=await Synthetic("intrare","RON",start.AddDays(-1));
var late=await Synthetic("intrare","RON",start);
var eur=await Synthetic("iesire","EUR",start.AddDays(-1));
docs.AddRange(new[]{incoming,late,eur});
// A signed manual return whose expected opening total is -121, used to cover negative balances.
var credit=await SaveManual(new(0,1,1,"TEST","retur",tag,Guid.NewGuid().ToString("N"),start.AddDays(-2),start.AddDays(-1),start,-100,-21,"Opening signed fixture",false,false,"RON"));
docs.Add(credit);
// A real payment of 10 against the 121 invoice leaves 111 for the opening act.
var real=new PaymentRequest(1,1,tag,Guid.NewGuid().ToString("N"),start.AddDays(-1),start.AddDays(-1),10,"Real prior settlement","","","","",true,new(){new(-incoming,121,10,"RON")},null,"PLATA",null,"RON");
await Save(real,false);acts.Add(long.Parse((await List(1,"PLATA","RON")).Single(x=>x["NUMAR"]==real.Number)["ID"]));
var missing=await UnassignedPayments("RON");
var rows=await OpeningPreview(start);
// Expects the start-day document to be excluded, the incoming balance to be 121 - 10 = 111, and
// the EUR document to be listed as INCASARE.
if(rows.Any(x=>x.Invoice.Id==-late)||rows.Single(x=>x.Invoice.Id==-incoming).Balance!=111||!rows.Any(x=>x.Invoice.Id==-eur&&x.Direction=="INCASARE"))throw new Exception("Opening date or existing payment calculation failed.");
// The preview is rebuilt before each apply because each apply changes the existing set.
foreach(var doc in new[]{incoming,eur,credit}){var preview=(await OpeningPreview(start)).Single(x=>x.Invoice.Id==-doc);await ApplyOpening(preview,start);var opened=(await OpeningEntries()).Single(x=>x.DocumentId==-doc);acts.Add(opened.Id);}
// Paid should now be 10 + 111 = 121 for the incoming invoice, and 121 or -121 for the others.
if((await new BoReader(boDatabase,boUser,boPassword).Load()).Single(x=>x.Id==-incoming).Paid!=121||(await FxInvoices("INCASARE")).Single(x=>x.Id==-eur).Paid!=121||(await new BoReader(boDatabase,boUser,boPassword).Load()).Single(x=>x.Id==-credit).Paid!=-121)throw new Exception("Opening balances not reflected in invoice totals.");
if(await UnassignedPayments("RON")!=missing)throw new Exception("Opening incorrectly counted as unassigned cash movement.");
var entries=await OpeningEntries();
var entry=entries.Single(x=>x.DocumentId==-incoming);
// Reducing 111 to 50 leaves Paid at 10 + 50 = 60.
await ReduceOpening(entry,50);if((await new BoReader(boDatabase,boUser,boPassword).Load()).Single(x=>x.Id==-incoming).Paid!=60)throw new Exception("Partial reopening failed.");
// entry still holds the old revision, so this call must fail on the revision check.
bool stale=false;try{await ReduceOpening(entry,0);}catch(Exception ex)when(ex.Message.Contains("Sold initial modificat")){stale=true;}
if(!stale)throw new Exception("Stale opening update accepted.");
entries=await OpeningEntries();await ReduceOpening(entries.Single(x=>x.DocumentId==-incoming),0);
// After cancelling, only the real payment of 10 remains.
if((await new BoReader(boDatabase,boUser,boPassword).Load()).Single(x=>x.Id==-incoming).Paid!=10)throw new Exception("Full reopening lost real payment.");
// The cancelled act is still returned by OpeningEntries, so its invoice stays excluded.
if((await OpeningPreview(start)).Any(x=>x.Invoice.Id==-incoming))throw new Exception("Cancelled exception scheduled for closure again.");
var candidate=(await OpeningPreview(start)).First(x=>x.Invoice.Id>0);
// Simulates another transaction changing the balance after the preview is displayed/selected.
bool changed=false;try{await ApplyOpening(candidate with{Invoice=candidate.Invoice with{Paid=candidate.Invoice.Paid+1}},start);}catch(Exception ex)when(ex.Message.Contains("Soldul facturii s-a schimbat")){changed=true;}
if(!changed)throw new Exception("Changed preview balance accepted.");
// Any EROARE row from the integrity report fails the test.
if((await Integrity()).Rows.Cast<DataRow>().Any(r=>(string)r["NIVEL"]=="EROARE"))throw new Exception("Opening caused integrity error.");
Console.WriteLine("PASS opening cutoff uses incoming receipt date / outgoing invoice date; prior settlements; signed return and EUR; partial/full reopening; exception survives rerun; stale preview/revision rejected; no cash warning; integrity preserved");
}catch(Exception ex){Console.Error.WriteLine("Opening test failure: "+ex);throw;}
finally
{
// DefaultIfEmpty(0) keeps IN() valid when nothing was created. This also collects acts allocated
// to the test documents that were not recorded in acts.
var docList=string.Join(",",docs.DefaultIfEmpty(0));var actRows=await Run("SET BAIL ON;\nSET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;\nSELECT ACT_ID FROM PLATI_ALOCARI WHERE DOCUMENT_ID IN("+docList+");\nROLLBACK;\nQUIT;\n");
var actList=string.Join(",",acts.Concat(actRows.Select(x=>long.Parse(x["ACT_ID"]))).Distinct().DefaultIfEmpty(0));
// SET TERM is removed because this cleanup has no EXECUTE BLOCK. The start setting is deleted only
// when the test created it.
await Run(Begin.Replace("SET TERM ^ ;\n","")+$"DELETE FROM PLATI_AUDIT WHERE (OBIECT='PLATI_ACTE' AND OBIECT_ID IN({actList})) OR (OBIECT='PLATI_DOCUMENTE' AND OBIECT_ID IN({docList})); DELETE FROM PLATI_ALOCARI WHERE ACT_ID IN({actList}); DELETE FROM PLATI_ACTE WHERE ID IN({actList}); DELETE FROM PLATI_DOCUMENTE WHERE ID IN({docList}); "+(!priorStart.HasValue?"DELETE FROM PLATI_SETARI WHERE CHEIE='OPERARE.DATA_START';":"")+"COMMIT;\nQUIT;\n");
}
}
}

/*
 * Runs an end-to-end check of the cash-payment limit rules against the fixture database, saving
 * real payments, orders, invoices and receipts and expecting each over-limit scenario to fail with
 * a given message fragment. Every step goes through the same repository methods the application
 * uses, and database state is read and written with script text passed to Run, which returns rows
 * as string dictionaries. Settings are changed step by step, so each check depends on the limits
 * and partner kinds left by the steps before it. The outer finally removes everything tagged by
 * this run and writes the original settings back, even when a check throws.
 */
using System.Data.Common; using System.Diagnostics; using System.Globalization; using System.Text; using System.Text.Json;
namespace Plati;
internal sealed partial class PaymentRepository
{
/// <summary>
/// Throws on the first failed expectation; success is reported only by the two PASS lines written
/// to the console.
/// </summary>
public async Task RunRepositoryTestAsync()
{
 // Unless boDatabase ends with the fixture path (compared case-insensitively), the test throws before
 // reading or writing anything.
 if(!boDatabase.EndsWith("\\Tests\\AvizFixture.fdb",StringComparison.OrdinalIgnoreCase))throw new Exception("Cash-limit tests require the isolated fixture.");
 // Settings snapshot that the cleanup reinserts after deleting every key starting with CASH.
 var original=await CashSettings();
 // Highest audit ID before the run, or 0 on an empty table; cleanup deletes only LIMITA_NUMERAR
 // setting audits above it, so older audit history is kept.
 long baseline=long.Parse((await Run("SET BAIL ON;\nSET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;\nSELECT COALESCE(MAX(ID),0) AS ID FROM PLATI_AUDIT;\nROLLBACK;\nQUIT;\n")).Single()["ID"]);
 List<CustomerChoice> partners=(await ManualPartners()).Take(2).ToList();
 if(partners.Count<2)throw new Exception("Fixture needs two partners.");
 // The tag is CASHQA plus nine hex characters, unique per run; it becomes the series, account name
 // and number prefix that cleanup later searches by.
 int p1=partners[0].Id,p2=partners[1].Id;string tag="CASHQA"+Guid.NewGuid().ToString("N")[..9];DateTime day=new(2097,6,10);
 // doc and receipt stay 0 when their steps are never reached, and the cleanup statements still run
 // with those values.
 List<long>acts=new(),invoices=new(),accounts=new(),orders=new();long doc=0;int receipt=0;
 bool IsTestOrder(CashOrder x)=>x.Number.StartsWith(tag);
 try
 {
  // Captures both partners' tax codes so the inner finally can put them back whatever the tax-code
  // check does.
  var taxCodes=await Run(ReadStart+$"SELECT ID_PARTENER,CNP_COD_FISC FROM PARTENERI WHERE ID_PARTENER IN({p1},{p2});\nROLLBACK;\nQUIT;\n");
  try
  {
   // The two partners are given codes that differ only by the RO prefix, and the 5000 payment for
   // the first is saved before the TaxCodeOverLimit check.
   await Run(Begin.Replace("SET TERM ^ ;\n","")+$"UPDATE PARTENERI SET CNP_COD_FISC='RO999991234' WHERE ID_PARTENER={p1};UPDATE PARTENERI SET CNP_COD_FISC='999991234' WHERE ID_PARTENER={p2};COMMIT;\nQUIT;\n");
   long prior=await SaveCashPaymentAsync(CashPayment(p1,5000m,"TAX1",1,day.AddDays(25),"RON",true,null));
   // The 5000 payment is cancelled here so it does not count against the limits of later steps.
   await AssertValidationAsync(TaxCodeOverLimit,"partener/persoana");await Cancel(prior,1);
  }
  finally
  {
   // Run reports SQL NULL as the text <null>, so that value is written back as NULL and every
   // other value goes through Q.
   string restore=string.Join("",taxCodes.Select(x=>$"UPDATE PARTENERI SET CNP_COD_FISC={(x["CNP_COD_FISC"]=="<null>"?"NULL":Q(x["CNP_COD_FISC"]))} WHERE ID_PARTENER={x["ID_PARTENER"]};"));
   await Run(Begin.Replace("SET TERM ^ ;\n","")+restore+"COMMIT;\nQUIT;\n");
  }
  // Baseline rules: normal kinds, 5000 per person for payments and receipts, 10000 per day in
  // total.
  await SaveCashSettingsAsync(new Dictionary<string,string>{["CASH.COMPANY"]="NORMAL",["CASH.PARTNER."+p1]="NORMAL",["CASH.PARTNER."+p2]="NORMAL",["CASH.LIMIT.PAY_PERSON"]="5000",["CASH.LIMIT.PAY_DAY"]="10000",["CASH.LIMIT.RECEIVE_PERSON"]="5000"});
  // A payment of exactly 5000 must be accepted, since it reaches the per-person limit without
  // passing it.
  long bound=await SaveCashPaymentAsync(CashPayment(p1,5000m,"BOUND",1,null,"RON",true,null));
  await AssertValidationAsync(OverBoundary,"partener/persoana");await Cancel(bound,1);
  // The 0.01 payment succeeds only if cancelling the 5000 payment gave its share of the limit
  // back.
  await SaveCashPaymentAsync(CashPayment(p1,.01m,"AFTERCANCEL",1,null,"RON",true,null));await CancelTestActsAsync();
  // The false flag saves a 10001 draft above every limit; the check after it covers the PASS claim
  // that drafts are excluded.
  long draft=await SaveCashPaymentAsync(CashPayment(p1,10001m,"DRAFT",1,null,"RON",false,null));
  await AssertValidationAsync(OverAfterDraft,"partener/persoana");await CancelTestActsAsync();
  // Raising the per-person limit to 20000 leaves only the daily limit to trip: 6000 plus 4000 uses
  // the whole 10000.
  await SaveCashSettingsAsync(new Dictionary<string,string>{["CASH.LIMIT.PAY_PERSON"]="20000"});
  await SaveCashPaymentAsync(CashPayment(p1,6000m,"DAY1",1,null,"RON",true,null));await SaveCashPaymentAsync(CashPayment(p2,4000m,"DAY2",1,null,"RON",true,null));
  await AssertValidationAsync(OverDailyTotal,"total al platilor");await CancelTestActsAsync();
  await SaveCashSettingsAsync(new Dictionary<string,string>{["CASH.LIMIT.PAY_PERSON"]="5000"});
  // Account kind 2 carries 100000 without error, so this payment must sit outside the cash totals.
  await SaveCashPaymentAsync(CashPayment(p1,100000m,"BANK",2,null,"RON",true,null));
  foreach(int partner in new[]{p1,p2})if((await List(partner,"PLATA","RON")).Any(x=>x["BO_PARTENER_ID"]!=partner.ToString()))throw new Exception("Repository returned another partner payment.");
  doc=await SaveManual(new ManualInvoice(0,1,p1,"TEST","intrare",tag,tag,day,day,day,6000m,0m,"cash test",false,false,"RON"));
  // The invoice line uses the negated document ID, and the 4000 payment on a later date leaves
  // 2000 of the 6000 invoice for the cumulative check.
  await SaveCashPaymentAsync(CashPayment(p1,4000m,"INV1",1,day.AddDays(1),"RON",true,new List<PaymentLine>{new PaymentLine(-doc,6000m,4000m,"RON")}));
  await AssertValidationAsync(OverCumulativeInvoice,"cumulat");await CancelTestActsAsync();
  await AddAccount(tag,"","CASA",0m,day.AddYears(-1),false);
  // The new cash account is found by its tag-based name, and its ID is used by the orders below
  // and by cleanup.
  long cash=long.Parse((await Run("SET BAIL ON;\nSET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;\nSELECT ID FROM PLATI_CONTURI WHERE CONT="+Q(tag)+";\nROLLBACK;\nQUIT;\n")).Single()["ID"]);accounts.Add(cash);
  await SaveCashPaymentAsync(CashPayment(p1,4500m,"MIXED",1,day.AddDays(3),"RON",true,null));
  await AssertValidationAsync(OverMixed,"partener/persoana");
  await AddOrder(day.AddDays(3),tag+"ORDOK","PLATA",partners[0].Name,500m,cash,"test",false,"RON","GOODS",p1,null);
  // Order IDs are recorded by predicate because AddOrder does not return one.
  orders.Add((await Orders(null)).Single(IsGoodsOrder).Id);
  await AssertValidationAsync(LoanPayment,"Imprumuturile");
  DateTime euro=day.AddDays(4);
  await AssertValidationAsync(EuroWithoutRate,"Lipseste cursul BNR");
  // A rate of 5 makes the 1000 EUR payment worth 5000 RON, exactly the per-person limit, before
  // OverEuro and ChangeUsedRate are checked.
  await SaveCashSettingsAsync(new Dictionary<string,string>{[CashLimits.RateKey(euro)]="5.000000"});
  await SaveCashPaymentAsync(CashPayment(p1,1000m,"EUR",1,euro,"EUR",true,null));
  await AssertValidationAsync(OverEuro,"partener/persoana");
  await AssertValidationAsync(ChangeUsedRate,"deja folosit");
  // Partner kinds are changed one at a time and set back to NORMAL at the end so later steps see
  // the baseline again.
  await SaveCashSettingsAsync(new Dictionary<string,string>{["CASH.PARTNER."+p1]="CASHCARRY"});
  await SaveCashPaymentAsync(CashPayment(p1,10000m,"CC",1,day.AddDays(5),"RON",true,null));
  await AssertValidationAsync(OverCashAndCarry,"partener/persoana");
  await SaveCashSettingsAsync(new Dictionary<string,string>{["CASH.PARTNER."+p1]="PF"});
  await SaveCashPaymentAsync(CashPayment(p1,10000m,"PF",1,day.AddDays(6),"RON",true,null));
  await AssertValidationAsync(OverPrivatePerson,"partener/persoana");
  await SaveCashSettingsAsync(new Dictionary<string,string>{["CASH.PARTNER."+p1]="NORMAL"});
  DateTime advanceDay=day.AddDays(7);
  // The advance order has no partner ID and names a person instead, so it has to be matched by
  // that person.
  await AddOrder(advanceDay,tag+"ADV1","PLATA","PF",5000m,cash,"test",false,"RON","ADVANCE",null,"QAPERSON");
  orders.Add((await Orders(null)).Single(IsAdvanceOrder).Id);
  await AssertValidationAsync(OverAdvance,"partener/persoana");
  await AddOrder(day.AddDays(8),tag+"TRANSFER","PLATA","Bank",50001m,cash,"test",false,"RON","TRANSFER",null,null);
  orders.Add((await Orders(null)).Single(IsTransferOrder).Id);
  var sale=(await Run("SET BAIL ON;\nSET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;\nSELECT FIRST 1 ID_IESGEN,ID_PARTENER FROM IESIRI_GEN ORDER BY ID_IESGEN;\nROLLBACK;\nQUIT;\n")).Single();
  // A random receipt ID in the range from 1000000000 to 2000000000 limits clashes with existing
  // rows; cleanup deletes by this exact ID.
  int boPartner=int.Parse(sale["ID_PARTENER"]);receipt=Random.Shared.Next(1000000000,2000000000);DateTime boDay=day.AddDays(9);
  await SaveCashSettingsAsync(new Dictionary<string,string>{["CASH.PARTNER."+boPartner]="NORMAL"});
  // Inserts a 4500 receipt on the first sale, so the sale's partner starts that day with 4500
  // already received.
  await Run(Begin.Replace("SET TERM ^ ;\n","")+$"INSERT INTO CHITANTE(ID_CHITANTA,ID_IESGEN,SERIE,NUMAR,DATA,VALOARE) VALUES({receipt},{sale["ID_IESGEN"]},'QA',1,DATE '{boDay:yyyy-MM-dd}',4500);COMMIT;\nQUIT;\n");
  await AssertValidationAsync(OverReceipt,"partener/persoana");
  await SaveCashPaymentAsync(CashPayment(boPartner,500m,"BOOK",1,boDay,"RON",true,null) with {Direction="INCASARE"});
  var stale=await CashSettings();
  // Changing a limit here moves the settings on from any snapshot read earlier, which the
  // stale-settings check depends on.
  await SaveCashSettingsAsync(new Dictionary<string,string>{["CASH.LIMIT.PAY_PERSON"]="4999"});
  await AssertValidationAsync(SaveStaleSettings,"alt utilizator");
  await SaveCashSettingsAsync(new Dictionary<string,string>{["CASH.LIMIT.PAY_PERSON"]="5000"});
  // Both confirmations run at the same time, and exactly one of them may succeed.
  if((await Task.WhenAll(ConfirmConcurrentAsync("CON1"),ConfirmConcurrentAsync("CON2"))).Count(x=>x)!=1)throw new Exception("Concurrent cash limit failed.");
  var concurrent=await Run(ReadStart+$"SELECT COUNT(*) AS CNT,COALESCE(SUM(VALOARE),0) AS TOTAL FROM PLATI_ACTE WHERE SERIE={Q(tag)} AND DATA_ACT=DATE '{day.AddDays(20):yyyy-MM-dd}' AND STARE='CONFIRMAT';\nROLLBACK;\nQUIT;\n");
  // The losing request must leave nothing behind: one confirmed act totalling 3000 on that day.
  if(concurrent.Single()["CNT"]!="1"||decimal.Parse(concurrent.Single()["TOTAL"],CultureInfo.InvariantCulture)!=3000m)throw new Exception("A failed concurrent request left a committed financial record.");
  if((await Task.WhenAll(ConcurrentMixedAsync(false),ConcurrentMixedAsync(true))).Count(x=>x)!=1)throw new Exception("Mixed payment/order concurrent limit failed.");
  // Confirmed acts and non-cancelled orders on that day are added together, so a failed payment or
  // order that still committed would push the total past 3000.
  if((await Run(ReadStart+$"SELECT COALESCE(SUM(VALOARE),0) AS TOTAL FROM PLATI_ACTE WHERE SERIE={Q(tag)} AND DATA_ACT=DATE '{day.AddDays(21):yyyy-MM-dd}' AND STARE='CONFIRMAT';SELECT COALESCE(SUM(VALOARE),0) AS TOTAL FROM PLATI_DISPOZITII WHERE CONT_ID={cash} AND DATA_ACT=DATE '{day.AddDays(21):yyyy-MM-dd}' AND ANULAT=0;\nROLLBACK;\nQUIT;\n")).Sum(x=>decimal.Parse(x["TOTAL"],CultureInfo.InvariantCulture))!=3000m)throw new Exception("Mixed failed operation left a committed financial record.");
  var lines=new List<PaymentLine>();
  for(int i=0;i<30;i++)
  {
   // Thirty invoices of 10 each add up to the 300 paid below in one confirmed payment.
   long invoice=await SaveManual(new ManualInvoice(0,1,p1,"TEST","intrare",tag,tag+"M"+i,day.AddDays(35),day.AddDays(35),day.AddDays(35),10m,0m,"many invoices",false,false,"RON"));
   invoices.Add(invoice);lines.Add(new PaymentLine(-invoice,10m,10m,"RON"));
  }
  long manyAct=await SaveCashPaymentAsync(CashPayment(p1,300m,"MANY",1,day.AddDays(35),"RON",true,lines));
  if((await Details(manyAct)).Count!=30)throw new Exception("Many-invoice cash save lost allocations.");
  if((await PaymentDocumentLinks(p1,"PLATA")).Count(IsManyInvoiceLink)!=30)throw new Exception("Invoice-to-payment links missing.");
  Console.WriteLine("PASS 30 invoices in one confirmed cash transaction on Firebird 2.1");
  // Helpers of the steps above. Every act takes the tag as series and number prefix, so cleanup finds it.
  PaymentRequest CashPayment(int partner,decimal amount,string suffix,int type,DateTime? date,string currency,bool confirm,List<PaymentLine>? lines)=>new(partner,type,tag,tag+suffix,date??day,date??day,amount,"Cash test","","","","",confirm,lines??new(),null,"PLATA",null,currency);
  async Task<long> SaveCashPaymentAsync(PaymentRequest r){await Save(r);long id=long.Parse((await List(r.Partner,r.Direction,r.Currency)).Single(x=>x["NUMAR"]==r.Number)["ID"]);acts.Add(id);return id;}
  async Task SaveCashSettingsAsync(Dictionary<string,string> changes)=>await SaveCashSettings(await CashSettings(),changes);
  async Task CancelTestActsAsync(){foreach(var x in await Run(ReadStart+"SELECT ID,REVIZIE FROM PLATI_ACTE WHERE SERIE="+Q(tag)+" AND STARE<>'ANULAT';\nROLLBACK;\nQUIT;\n"))await Cancel(long.Parse(x["ID"]),int.Parse(x["REVIZIE"]));}
  Task TaxCodeOverLimit()=>SaveCashPaymentAsync(CashPayment(p2,1m,"TAX2",1,day.AddDays(25),"RON",true,null));
  Task OverBoundary()=>SaveCashPaymentAsync(CashPayment(p1,.01m,"OVER",1,null,"RON",true,null));
  Task OverAfterDraft()=>ConfirmDraft(draft,1);
  Task OverDailyTotal()=>SaveCashPaymentAsync(CashPayment(p1,.01m,"DAY3",1,null,"RON",true,null));
  Task OverCumulativeInvoice()=>SaveCashPaymentAsync(CashPayment(p1,2000m,"INV2",1,day.AddDays(2),"RON",true,new List<PaymentLine>{new PaymentLine(-doc,6000m,2000m,"RON")}));
  Task OverMixed()=>AddOrder(day.AddDays(3),tag+"ORDOVER","PLATA",partners[0].Name,501m,cash,"test",false,"RON","GOODS",p1,null);
  Task LoanPayment()=>AddOrder(day.AddDays(3),tag+"LOAN","PLATA",partners[0].Name,1m,cash,"test",false,"RON","LOAN",p1,null);
  Task EuroWithoutRate()=>SaveCashPaymentAsync(CashPayment(p1,1m,"EURNORATE",1,euro,"EUR",true,null));
  Task OverEuro()=>SaveCashPaymentAsync(CashPayment(p1,.01m,"EUROVER",1,euro,"EUR",true,null));
  Task ChangeUsedRate()=>SaveCashSettingsAsync(new Dictionary<string,string>{[CashLimits.RateKey(euro)]="5.100000"});
  Task OverCashAndCarry()=>SaveCashPaymentAsync(CashPayment(p1,.01m,"CCOVER",1,day.AddDays(5),"RON",true,null));
  Task OverPrivatePerson()=>SaveCashPaymentAsync(CashPayment(p1,.01m,"PFOVER",1,day.AddDays(6),"RON",true,null));
  Task OverAdvance()=>AddOrder(advanceDay,tag+"ADV2","PLATA","PF",1m,cash,"test",false,"RON","ADVANCE",null,"QAPERSON");
  Task OverReceipt()=>SaveCashPaymentAsync(CashPayment(boPartner,501m,"BOOVER",1,boDay,"RON",true,null) with {Direction="INCASARE"});
  Task SaveStaleSettings()=>SaveCashSettings(stale,new Dictionary<string,string>{["CASH.LIMIT.PAY_PERSON"]="4998"});
  bool IsGoodsOrder(CashOrder x)=>x.Number==tag+"ORDOK";bool IsAdvanceOrder(CashOrder x)=>x.Number==tag+"ADV1";bool IsTransferOrder(CashOrder x)=>x.Number==tag+"TRANSFER";
  bool IsManyInvoiceLink(Dictionary<string,string> x)=>x["ACT_ID"]==manyAct.ToString();
  // Two racing requests for the same limit: true when this one committed, false when the limit or the lock stopped it.
  async Task<bool> ConfirmConcurrentAsync(string suffix){try{await SaveCashPaymentAsync(CashPayment(p1,3000m,suffix,1,day.AddDays(20),"RON",true,null));return true;}catch(Exception x)when(x.Message.Contains("partener/persoana")||x.Message.Contains("O alta operatie")){return false;}}
  async Task<bool> ConcurrentMixedAsync(bool order){try{if(order)await AddOrder(day.AddDays(21),tag+"MIXORD","PLATA",partners[0].Name,3000m,cash,"test",false,"RON","GOODS",p1,null);else await SaveCashPaymentAsync(CashPayment(p1,3000m,"MIXPAY",1,day.AddDays(21),"RON",true,null));return true;}catch(Exception x)when(x.Message.Contains("partener/persoana")||x.Message.Contains("O alta operatie")){return false;}}
  Console.WriteLine("PASS cash legal defaults; exact boundary; cumulative partner/day; global daily limit; drafts excluded; cancellation releases budget; bank excluded; invoice cash fragmentation across dates; mixed payment/disposition; loans rejected; BNR EUR conversion and used-rate protection; cash-and-carry/PF; stale settings; concurrent confirmation");
 }
 finally
 {
  // Orders and acts are found again from the database by tag, so records created inside the
  // concurrency helpers are removed too.
  orders=(await Orders(null)).Where(IsTestOrder).Select(x=>x.Id).ToList();
  acts=(await Run("SET BAIL ON;\nSET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;\nSELECT ID FROM PLATI_ACTE WHERE SERIE="+Q(tag)+";\nROLLBACK;\nQUIT;\n")).Select(x=>long.Parse(x["ID"])).ToList();
  // DefaultIfEmpty(0) keeps each IN list non-empty when nothing of that kind was created.
  string documentIds=string.Join(",",invoices.Append(doc)),actIds=string.Join(",",acts.DefaultIfEmpty(0)),accountIds=string.Join(",",accounts.DefaultIfEmpty(0)),orderIds=string.Join(",",orders.DefaultIfEmpty(0));
  string settings=string.Join("",original.Select(x=>$"INSERT INTO PLATI_SETARI(CHEIE,VALOARE) VALUES({Q(x.Key)},{Q(x.Value)});"));
  // One committed script deletes audit rows, then allocations, then acts and the other records,
  // and then replaces every CASH. setting with the saved originals.
  await Run(Begin.Replace("SET TERM ^ ;\n","")+$"DELETE FROM CHITANTE WHERE ID_CHITANTA={receipt};DELETE FROM PLATI_AUDIT WHERE (OBIECT='PLATI_ACTE' AND OBIECT_ID IN({actIds})) OR (OBIECT='PLATI_DOCUMENTE' AND OBIECT_ID IN({documentIds})) OR (OBIECT='PLATI_CONTURI' AND OBIECT_ID IN({accountIds})) OR (OBIECT='PLATI_DISPOZITII' AND OBIECT_ID IN({orderIds})) OR (OBIECT='PLATI_SETARI' AND ACTIUNE='LIMITA_NUMERAR' AND ID>{baseline});DELETE FROM PLATI_ALOCARI WHERE ACT_ID IN({actIds});DELETE FROM PLATI_ACTE WHERE ID IN({actIds});DELETE FROM PLATI_DOCUMENTE WHERE ID IN({documentIds});DELETE FROM PLATI_DISPOZITII WHERE ID IN({orderIds});DELETE FROM PLATI_CONTURI WHERE ID IN({accountIds});DELETE FROM PLATI_SETARI WHERE CHEIE STARTING WITH 'CASH.';{settings}COMMIT;\nQUIT;\n");
 }
}
}

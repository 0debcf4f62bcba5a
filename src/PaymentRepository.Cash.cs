/*
 * Runs self-checks against a live payments database and builds Firebird isql scripts for cash
 * settings and cash checks. The two tests each create an account with a unique GUID-based name.
 * They drive the repository's save, order and cancel methods and compare ledger sums and report
 * rows with expected numbers. Their finally blocks always delete the rows they created, after
 * bumping the PLATI_LOCKS revision. The static helpers rewrite generated PSQL so that IF
 * conditions containing subqueries run through EXECUTE STATEMENT, and build COALESCE expressions
 * that read PLATI_SETARI overrides with coded fallbacks.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Drawing.Printing;
namespace Plati;
internal sealed partial class PaymentRepository
{
 /// <summary>
 /// Creates a bank account and saves two payments due in 3 and 4 days. It then checks that both the
 /// ledger movements and the due-instrument report are dated at the due date, not at today.
 /// </summary>
 public async Task TestBankDueDates()
 {
  // account stays 0 until the lookup succeeds, so the finally block skips cleanup when the account
  // was never found.
  string name="TESTBANK-"+Guid.NewGuid().ToString("N");long account=0;
  try
  {
   await AddAccount(name,"TEST","BANCA",0m,DateTime.Today);
   var accounts=await OwnAccounts();
   // Single throws if the GUID-based name matched no account or several accounts.
   account=accounts.Single(x=>x.Name==name).Id;
   var docs=await new BoReader(this.boDatabase,this.boUser,this.boPassword).Load();
   // First throws when no loaded document has a positive Value, so the test needs at least one
   // such document.
   int supplier=docs.First(x=>x.Value>0).Partner;
   foreach(int days in new[]{3,4})
   {
    // Each request has value 1 and a due date days ahead; two payments of 1 give the -2 total
    // checked below.
    var request=new PaymentRequest(supplier,days,"TEST",Guid.NewGuid().ToString("N"),DateTime.Today,DateTime.Today.AddDays(days),1m,
            "Due date test","","",name,"TEST",true,new List<PaymentLine>(),account,"PLATA");
    await Save(request,false,0,0,false);
   }
   var rows=await Movements(account);
   // Expects exactly two movements, one at today+3 and one at today+4, summing to -2 because these
   // outgoing payments are signed negative.
   if(rows.Count!=2||!rows.Any(x=>x.Date==DateTime.Today.AddDays(3))||!rows.Any(x=>x.Date==DateTime.Today.AddDays(4))||rows.Sum(x=>x.Signed)!=-2m)
    throw new Exception("CEC/BO due dates incorrect.");
   var dueReport=await DetailedReport(DetailedReportKind.DueInstruments,"PLATA",DateTime.Today,DateTime.Today.AddDays(4),false,false,"RON");
   var pays=await List(supplier,"PLATA","RON");
   // Collects every confirmed TEST-series payment of this supplier, which can include older ones,
   // so the report check below asks for at least two rather than exactly two.
   var ownIds=pays.Where(x=>x["SERIE"]=="TEST"&&x["STARE"]=="CONFIRMAT").Select(x=>long.Parse(x["ID"])).ToHashSet();
   if(dueReport.Master.Rows.Cast<DataRow>().Count(x=>ownIds.Contains((long)x["Cheie"])&&((DateTime)x["Scadenta"]==DateTime.Today.AddDays(3)||(DateTime)x["Scadenta"]==DateTime.Today.AddDays(4)))<2)
    throw new Exception("Due-date report missed CEC/BO.");
   Console.WriteLine("PASS CEC/BO bank movements and due-date report use due date");
  }finally{
   // Rolls back any open transaction, bumps the lock revision in a snapshot transaction and
   // deletes audit rows before the acts and account they refer to; with BAIL ON the first failing
   // statement stops the script before COMMIT.
   if(account>0)await Run($"""
SET BAIL ON;
SET AUTODDL OFF;
ROLLBACK;
SET TRANSACTION READ WRITE WAIT ISOLATION LEVEL SNAPSHOT;
UPDATE PLATI_LOCKS SET REVIZIE=REVIZIE+1 WHERE ID=1;
DELETE FROM PLATI_AUDIT WHERE OBIECT='PLATI_ACTE' AND OBIECT_ID IN(SELECT ID FROM PLATI_ACTE WHERE CONT_FIRMA_ID={account});
DELETE FROM PLATI_ACTE WHERE CONT_FIRMA_ID={account};
DELETE FROM PLATI_AUDIT WHERE OBIECT='PLATI_CONTURI' AND OBIECT_ID={account};
DELETE FROM PLATI_CONTURI WHERE ID={account};
COMMIT;
QUIT;
""");
  }
 }
 /// <summary>
 /// Exercises a cash account through receipts and payments, order printing, cancellation,
 /// stale-revision rejection, the opening-date guard and an assigned payment, checking the ledger
 /// sum after each step.
 /// </summary>
 public async Task TestCashBank()
 {
  string name="TEST-"+Guid.NewGuid().ToString("N");long account=0;List<long> billIds=new();
  try
  {
   await AddAccount(name,"TEST","CASA",100,DateTime.Today);
   var accounts=await OwnAccounts();
   account=accounts.Single(x=>x.Name==name).Id;
   await AddOrder(DateTime.Today,name+"-I","INCASARE","Test",20,account,"Test incasare");
   await AddOrder(DateTime.Today,name+"-P","PLATA","Test",5,account,"Test plata");
   billIds=(await Orders()).Where(x=>x.Account==account).Select(x=>x.Id).ToList();
   var rows=await Movements(account);
   // A receipt of 20 and a payment of 5 give 15; the opening value of 100 is not part of the
   // movement sum.
   if(rows.Sum(x=>x.Signed)!=15m)throw new Exception("Cash ledger sum incorrect.");
   var orders=await Orders();var outgoing=orders.Single(x=>x.Account==account&&x.Direction=="PLATA");
   if(!(await OrderPrint(outgoing.Id,outgoing.Revision)).Contains("ACTIV"))throw new Exception("Active order print missing.");
   // Cancelling the payment order of 5 removes it from the ledger, leaving 20.
   await CancelOrder(outgoing);if((await Movements(account)).Sum(x=>x.Signed)!=20m)throw new Exception("Cancelled disposition still included.");
   // Cancelling raises the order's revision by one, so the print must use Revision+1; the old
   // revision must then fail with a message containing "modificata".
   if(!(await OrderPrint(outgoing.Id,outgoing.Revision+1)).Any(x=>x.StartsWith("ANULAT")))throw new Exception("Cancelled order print missing.");
   bool printStale=false;try{await OrderPrint(outgoing.Id,outgoing.Revision);}catch(Exception ex)when(ex.Message.Contains("modificata"))
    {printStale=true;}
   if(!printStale)throw new Exception("Stale order printed.");
   // outgoing still carries the pre-cancel revision, so a second cancel must be refused as stale.
   bool stale=false;try{await CancelOrder(outgoing);}catch(Exception ex)when(ex.Message.Contains("Disposition changed"))
    {stale=true;}
   if(!stale)throw new Exception("Stale disposition cancellation accepted.");
   // The opening date is today, so an order dated yesterday must be rejected.
   bool past=false;try{await AddOrder(DateTime.Today.AddDays(-1),name,"PLATA","Test",1,account,"",true,"RON","PF",null,null);}catch(Exception ex)when(ex.Message.Contains("before opening"))
    {past=true;}
   if(!past)throw new Exception("Movement before opening accepted.");
   var docs=await new BoReader(this.boDatabase,this.boUser,this.boPassword).Load();
   var supplier=docs.First(x=>x.Value>1);
   // Number is the name without its five-character "TEST-" prefix plus "P", so it can be found
   // again by NUMAR; the payment has value 3 and is dated today.
   var request=new PaymentRequest(supplier.Partner,1,"TEST",name[5..]+"P",DateTime.Today,DateTime.Today,3,"Account ledger test",
"","",name,"TEST",true,new List<PaymentLine>(),account,"PLATA");
   await Save(request,false,0,0,false);
   var pays=await List(supplier.Partner,"PLATA","RON");
   var pay=pays.Single(x=>x["NUMAR"]==request.Number);
   // 20 minus the assigned payment of 3 gives 17.
   if((await Movements(account)).Sum(x=>x.Signed)!=17m)throw new Exception("Assigned payment missing from cash ledger.");
   await Cancel(long.Parse(pay["ID"]),1);
   if((await Movements(account)).Sum(x=>x.Signed)!=20m)throw new Exception("Cancelled payment still in cash ledger.");
   Console.WriteLine("PASS account; cash in/out; ledger; assigned payment; cancellations; opening date protection");
  }
  finally
  {
   // When the account has no orders, -1 keeps the IN list valid SQL; CASH.ORDER.<id>. settings are
   // removed before their orders, and allocations before the acts they belong to.
   if(account>0){List<CashOrder> orders=(await Orders()).Where(x=>x.Account==account).ToList();string ids=orders.Count>0?
    string.Join(",",orders.Select(x=>x.Id)):"-1";await Run($"""
SET BAIL ON;
SET AUTODDL OFF;
ROLLBACK;
SET TRANSACTION READ WRITE WAIT ISOLATION LEVEL SNAPSHOT;
UPDATE PLATI_LOCKS SET REVIZIE=REVIZIE+1 WHERE ID=1;
DELETE FROM PLATI_AUDIT WHERE OBIECT='PLATI_DISPOZITII' AND OBIECT_ID IN({ids});
DELETE FROM PLATI_SETARI WHERE EXISTS(SELECT 1 FROM PLATI_DISPOZITII D WHERE D.CONT_ID={account}
 AND PLATI_SETARI.CHEIE STARTING WITH 'CASH.ORDER.'||CAST(D.ID AS VARCHAR(20))||'.');DELETE FROM PLATI_DISPOZITII WHERE CONT_ID={account};
DELETE FROM PLATI_AUDIT WHERE OBIECT='PLATI_ACTE' AND OBIECT_ID IN(SELECT ID FROM PLATI_ACTE WHERE CONT_FIRMA_ID={account});
DELETE FROM PLATI_ALOCARI WHERE ACT_ID IN(SELECT ID FROM PLATI_ACTE WHERE CONT_FIRMA_ID={account});
DELETE FROM PLATI_ACTE WHERE CONT_FIRMA_ID={account};
DELETE FROM PLATI_AUDIT WHERE OBIECT='PLATI_CONTURI' AND OBIECT_ID={account};
DELETE FROM PLATI_CONTURI WHERE ID={account};
COMMIT;
QUIT;
""");}
  }
 }
 /// <summary>
 /// Scans generated PSQL for IF( conditions outside string literals. A condition that contains
 /// SELECT and is followed by THEN EXCEPTION PLATI_VALIDATION '&lt;code&gt;'; is replaced by an
 /// EXECUTE STATEMENT that stores a 0/1 result in CASH_FAIL and raises the same code. All other IF(
 /// blocks are copied unchanged.
 /// </summary>
 private static string DynamicCashChecks(string source)
 {
  var output=new StringBuilder();int pos=0;
  while(pos<source.Length)
  {
   int at=CashIf(source,pos);
   if(at<0){output.Append(source[pos..]);break;}
   output.Append(source,pos,at-pos);
   // Scanning starts after "IF(" with depth 1 and stops at the matching ')'; parentheses inside
   // quoted literals are ignored, and a doubled quote stays inside the literal.
   int i=at+3,depth=1;bool quote=false;
   for(;i<source.Length;i++)
   {
    char ch=source[i];
    if(ch=='\''){if(quote&&i+1<source.Length&&source[i+1]=='\'')i++;else quote=!quote;}
    else if(!quote){if(ch=='(')depth++;else if(ch==')'&&--depth==0)break;}
   }
   // Reaching the end of the text without the matching ')' leaves depth above zero.
   if(depth!=0)throw new InvalidOperationException("Unbalanced generated cash check.");
   string expression=source[(at+3)..i];int then=i+1;
   // Conditions without SELECT, or not followed by this exact exception form, are copied through
   // their closing ')' and scanning resumes after it.
   if(!source.AsSpan(then).StartsWith(" THEN EXCEPTION PLATI_VALIDATION '",StringComparison.Ordinal)||!expression.Contains("SELECT",StringComparison.Ordinal))
   {output.Append(source,at,i-at+1);pos=i+1;continue;}
   const string prefix=" THEN EXCEPTION PLATI_VALIDATION '";int start=then+prefix.Length;
   int stop=source.IndexOf("';",start,StringComparison.Ordinal);
   if(stop<0)throw new InvalidOperationException("Invalid generated cash exception.");
   string code=source[start..stop];
   // Only codes starting with CASH_ are expected here; anything else aborts the rewrite.
   if(!code.StartsWith("CASH_",StringComparison.Ordinal))throw new InvalidOperationException("Unexpected generated cash exception.");
   // Turns the condition into a one-row query: condition X becomes SELECT CASE WHEN (X) THEN 1
   // ELSE 0 END FROM RDB$DATABASE.
   string probe="SELECT CASE WHEN ("+expression+") THEN 1 ELSE 0 END FROM RDB$DATABASE";
   // The enclosing block must declare CASH_FAIL, as TestCashReadOnly does.
   output.Append("EXECUTE STATEMENT ").Append(CashDynamicExpression(probe))
    .Append(" INTO :CASH_FAIL; IF(CASH_FAIL=1) THEN EXCEPTION PLATI_VALIDATION ").Append(Q(code)).Append("; ");
   // Resumes after the closing quote and semicolon, which drops the original IF statement.
   pos=stop+2;
  }return output.ToString();
 }
 /// <summary>
 /// Returns the index of the next case-sensitive IF( outside quoted text whose preceding character
 /// is not a letter, digit or underscore, so XIF( is skipped; returns -1 when there is none.
 /// </summary>
 private static int CashIf(string source,int start)
 {
  bool quote=false;
  for(int i=start;i+2<source.Length;i++)
  {
   if(source[i]=='\''){if(quote&&i+1<source.Length&&source[i+1]=='\'')i++;else quote=!quote;}
   else if(!quote&&source[i]=='I'&&source[i+1]=='F'&&source[i+2]=='(')
    if(i==0||(!char.IsLetterOrDigit(source[i-1])&&source[i-1]!='_'))return i;
  }return -1;
 }
 /// <summary>
 /// Turns a query into an SQL string expression for EXECUTE STATEMENT. Literal text is gathered
 /// into chunks passed through Q. Each standalone :A becomes A's run-time value cast to text, with
 /// a null value written as NULL. Example: "X=:A" gives ("X=" through Q || COALESCE(CAST(A AS
 /// VARCHAR(30)),'NULL')).
 /// </summary>
 private static string CashDynamicExpression(string query)
 {
  var pieces=new List<string>();var literal=new StringBuilder();bool quote=false;
  for(int i=0;i<query.Length;i++)
  {
   char ch=query[i];
   // Quotes and everything between them are copied as they are; a doubled quote inside a literal
   // is copied as a pair without ending the literal.
   if(ch=='\''){
    literal.Append(ch);
    if(quote&&i+1<query.Length&&query[i+1]=='\'') literal.Append(query[++i]);
    else quote=!quote;
    continue;
   }
   // :A only matches when followed by the end of text or a non-identifier character, so :AB and
   // :A_1 stay literal.
   if(!quote&&ch==':'&&i+1<query.Length&&query[i+1]=='A'&&(i+2==query.Length||(!char.IsLetterOrDigit(query[i+2])&&query[i+2]!='_')))
   {
    if(literal.Length>0){pieces.Add(Q(literal.ToString()));literal.Clear();}
    pieces.Add("COALESCE(CAST(A AS VARCHAR(30)),'NULL')");
    i++;
    continue;
   }
   literal.Append(ch);
  }
  if(literal.Length>0)pieces.Add(Q(literal.ToString()));
  return "("+string.Join("||",pieces)+")";
 }
 /// <summary>
 /// Checks once per instance whether CHITANTE has an IS_VOUCHER column and caches the answer in
 /// cashVoucherColumn; once it is set, later calls return at once.
 /// </summary>
 private async Task EnsureCashBoMetadata()
 {
  if(this.cashVoucherColumn is not null) return;
  var rows=await Run("""
SET BAIL ON;
SET LIST ON;
ROLLBACK;
SET TRANSACTION READ ONLY;
SELECT COUNT(*) AS CNT FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME='CHITANTE' AND RDB$FIELD_NAME='IS_VOUCHER';
ROLLBACK;
QUIT;
""");
  this.cashVoucherColumn=rows.Single()["CNT"]!="0";
 }
 /// <summary>
 /// Without the voucher column, or before EnsureCashBoMetadata has run, every row passes via 1=1.
 /// Otherwise NULL counts as 'nu' and only values read as "no" are kept; e.g. ' n ' trims and
 /// upper-cases to N and passes, while 'YES' is filtered out.
 /// </summary>
 private string BoCashReceipt(string alias)
 {
  if(this.cashVoucherColumn!=true) return "1=1";
  return "UPPER(TRIM(COALESCE(CAST("+alias+".IS_VOUCHER AS VARCHAR(10)),'nu'))) IN('NU','0','FALSE','NO','N')";
 }
 /// <summary>
 /// Runs CashCheckSql output for both values of its fourth argument inside a read-only EXECUTE
 /// BLOCK that declares CASH_FAIL, then rolls back; completing shows the generated queries parse
 /// and run against the schema.
 /// </summary>
 internal async Task TestCashReadOnly()
 {
  await EnsureCashBoMetadata();
  await Run("SET BAIL ON;\nSET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;\nSET TERM ^ ;\nEXECUTE BLOCK AS DECLARE VARIABLE CASH_FAIL INTEGER; BEGIN "+CashCheckSql(new DateTime(2097,12,31),0m,"RON",true,"'NORMAL'","","0",0,"GOODS",false)+
 CashCheckSql(new DateTime(2097,12,31),0m,"RON",false,"'NORMAL'","","0",0,"GOODS",false)+"END^\nSET TERM ; ^\nROLLBACK;\nQUIT;\n");
  Console.WriteLine("PASS read-only cash queries on BO schema; voucher filtering="+this.cashVoucherColumn);
 }
 /// <summary>
 /// isql list output shows NULL as &lt;null&gt;, which is mapped to "" so it matches the empty
 /// default that SaveCashSettings uses for a missing key.
 /// </summary>
 internal async Task<Dictionary<string,string>> CashSettings()
  => (await Run("SET BAIL ON;SET LIST ON;ROLLBACK;SET TRANSACTION READ ONLY;SELECT CHEIE,VALOARE FROM PLATI_SETARI WHERE CHEIE STARTING WITH 'CASH.';ROLLBACK;QUIT;"))
   .ToDictionary(x=>x["CHEIE"],x=>x["VALOARE"]=="<null>"?"":x["VALOARE"]);
 /// <summary>
 /// Validates every change before any SQL is built, then writes all changes in one snapshot
 /// transaction that refuses values changed since they were read.
 /// </summary>
 internal Task SaveCashSettings(Dictionary<string,string> original,Dictionary<string,string> changes)
 {
  foreach(var pair in changes)
  {
   // E.g. CASH.PARTNER.42=PF passes, CASH.PARTNER.0 fails because ids must be positive, and a rate
   // of 4.9750001 fails because rounding to 6 places changes it.
   if(pair.Key=="CASH.COMPANY")
   {if(pair.Value is not("NORMAL"or"RETAIL"or"CASHCARRY")) throw new Exception("Date invalide.");}
   else if(pair.Key.StartsWith("CASH.INSTALMENTS."))
   {if(!int.TryParse(pair.Key[17..],out int id)||id<=0||pair.Value is not("0"or"1")) throw new Exception("Date invalide.");}
   else if(pair.Key.StartsWith("CASH.PARTNER."))
   {if(!int.TryParse(pair.Key[13..],out int id)||id<=0||pair.Value is not("NORMAL"or"CASHCARRY"or"PF")) throw new Exception("Date invalide.");}
   else if(pair.Key.StartsWith("CASH.BNR."))
   {if(!DateTime.TryParseExact(pair.Key[9..],"yyyyMMdd",CultureInfo.InvariantCulture,DateTimeStyles.None,out _)||
     !decimal.TryParse(pair.Value,NumberStyles.Number,CultureInfo.InvariantCulture,out decimal rate)||rate<=0||rate>100000||decimal.Round(rate,6)!=rate)
    throw new Exception("Curs BNR invalid.");}
   else if(!CashLimits.Values.Any(x=>"CASH.LIMIT."+x.Key==pair.Key)||!decimal.TryParse(pair.Value,NumberStyles.Number,CultureInfo.InvariantCulture,out decimal limit)||
    limit<=0||limit>100000000||decimal.Round(limit,2)!=limit)
    throw new Exception("Plafon invalid.");
  }
  // The lock row is bumped both before and inside the block; the block raises if row 1 is missing,
  // because an UPDATE of no rows would not fail.
  var query=new StringBuilder("SET BAIL ON;\nSET LIST ON;\nSET AUTODDL OFF;\nROLLBACK;\nSET TRANSACTION READ WRITE WAIT ISOLATION LEVEL SNAPSHOT;\nUPDATE PLATI_LOCKS SET REVIZIE=REVIZIE+1 WHERE ID=1;\nSET TERM ^ ;\nEXECUTE BLOCK AS BEGIN IF(NOT EXISTS(SELECT 1 FROM PLATI_LOCKS WHERE ID=1)) THEN EXCEPTION PLATI_VALIDATION 'Missing PLATI lock row';UPDATE PLATI_LOCKS SET REVIZIE=REVIZIE+1 WHERE ID=1; ");
  foreach(var pair in changes)
  {
   string current=original.GetValueOrDefault(pair.Key,"");
   // Raises CASH_SETTINGS_STALE if the stored value differs from the value read, or if a key that
   // was read has since been deleted; keys that were not read only get the first test.
   query.Append($"IF(EXISTS(SELECT 1 FROM PLATI_SETARI WHERE CHEIE={Q(pair.Key)} AND VALOARE IS DISTINCT FROM {Q(current)}) OR {(original.ContainsKey(pair.Key)?$"NOT EXISTS(SELECT 1 FROM PLATI_SETARI WHERE CHEIE={Q(pair.Key)})":"1=0")}) THEN EXCEPTION PLATI_VALIDATION 'CASH_SETTINGS_STALE'; ");
   // Changing an existing exchange rate is refused when a confirmed EUR act of type 1, or a
   // non-cancelled order on an EUR cash account, is dated that day.
   if(pair.Key.StartsWith("CASH.BNR.")&&original.ContainsKey(pair.Key)&&decimal.Parse(pair.Value,CultureInfo.InvariantCulture)!=decimal.Parse(current,CultureInfo.InvariantCulture))
    query.Append($"IF(EXISTS(SELECT 1 FROM PLATI_ACTE WHERE TIP_ACT=1 AND STARE='CONFIRMAT' AND MONEDA='EUR' AND DATA_ACT=DATE '{DateTime.ParseExact(pair.Key[9..],"yyyyMMdd",CultureInfo.InvariantCulture):yyyy-MM-dd}') OR EXISTS(SELECT 1 FROM PLATI_DISPOZITII D JOIN PLATI_CONTURI C ON C.ID=D.CONT_ID WHERE C.TIP_CONT='CASA' AND C.MONEDA='EUR' AND D.ANULAT=0 AND D.DATA_ACT=DATE '{DateTime.ParseExact(pair.Key[9..],"yyyyMMdd",CultureInfo.InvariantCulture):yyyy-MM-dd}')) THEN EXCEPTION PLATI_VALIDATION 'CASH_RATE_USED'; ");
   // Each change writes an audit row "key: old -> new" before the upsert keyed on CHEIE.
   query.Append($"INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,ACTIUNE,DETALII) VALUES(CURRENT_USER,'PLATI_SETARI','LIMITA_NUMERAR',{Q(pair.Key+": "+current+" -> "+pair.Value)});UPDATE OR INSERT INTO PLATI_SETARI(CHEIE,VALOARE) VALUES({Q(pair.Key)},{Q(pair.Value)}) MATCHING(CHEIE); ");
  }
  // An exception inside the block, together with BAIL ON, stops the script before COMMIT, so no
  // change from the batch is kept.
  query.Append("END^\nSET TERM ; ^\nCOMMIT;\nQUIT;\n");
  return Run(query.ToString());
 }
 /// <summary>
 /// key and fallback are SQL text, a quoted literal or an expression; the fallback applies when the
 /// row is missing or its value is NULL.
 /// </summary>
 private static string CashSetting(string key,string fallback)=>$"COALESCE((SELECT S.VALOARE FROM PLATI_SETARI S WHERE S.CHEIE={key}),{fallback})";
 /// <summary>
 /// Single throws unless exactly one CashLimits entry has this key; the default is formatted with
 /// the invariant culture so its decimal separator is a dot.
 /// </summary>
 private static string CashLimit(string key)
 {var limit=CashLimits.Values.Single(x=>x.Key==key);return "CAST("+CashSetting(Q("CASH.LIMIT."+key),Q(limit.LegalMax.ToString(CultureInfo.InvariantCulture)))+" AS DECIMAL(18,2))";}
 /// <summary>
 /// Normalises a partner's fiscal code: spaces removed, upper-cased, a leading RO dropped, so ' ro
 /// 123 45' becomes 12345. A partner with an empty code becomes BO:&lt;id&gt;.
 /// </summary>
 private static string CashEntity(string partner)=>$"(SELECT CASE WHEN P.CNP_COD_FISC IS NULL OR TRIM(P.CNP_COD_FISC)='' THEN 'BO:'||CAST(P.ID_PARTENER AS VARCHAR(20)) WHEN UPPER(SUBSTRING(REPLACE(TRIM(P.CNP_COD_FISC),' ','') FROM 1 FOR 2))='RO' THEN UPPER(SUBSTRING(REPLACE(TRIM(P.CNP_COD_FISC),' ','') FROM 3)) ELSE UPPER(REPLACE(TRIM(P.CNP_COD_FISC),' ','')) END FROM PARTENERI P WHERE P.ID_PARTENER={partner})";
 /// <summary>
 /// Normalises the same way in C# but has no BO fallback; e.g. "ro 1234" becomes "1234".
 /// </summary>
 private static string CashIdentity(string value){var id=value.Replace(" ","").ToUpperInvariant();return id.StartsWith("RO",StringComparison.Ordinal)?id[2..]:id;}
 /// <summary>
 /// partner is SQL text and is cast to VARCHAR(20) to build the CASH.PARTNER.&lt;id&gt; key; the
 /// category is NORMAL when no setting exists.
 /// </summary>
 private static string CashCategory(string partner)=>CashSetting("'CASH.PARTNER.'||CAST("+partner+" AS VARCHAR(20))","'NORMAL'");
}

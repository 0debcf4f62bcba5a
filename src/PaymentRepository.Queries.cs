/*
 * Runs SQL scripts against a Firebird database by piping them into a separate isql process for
 * each call and parsing the printed output into rows of column-name/text pairs. The query,
 * statement, print, audit and settlement methods each build a complete script around their SELECT
 * or EXECUTE BLOCK. Each script rolls back, opens a fresh read-only or snapshot read-write
 * transaction, and ends with ROLLBACK or COMMIT then QUIT. Values are written straight into the
 * SQL text, with strings quoted through Q. TestOutgoingArchive drives the archiving methods end to
 * end on a fixture database and always deletes its own rows in a finally block.
 */
using System.Data; using System.Diagnostics; using System.Globalization; using System.Text;
namespace Plati;
sealed partial class PaymentRepository{
 /// <summary>
 /// The three values are kept for Run. The database path becomes the last isql argument, and the
 /// user and password are handed over as ISC_USER and ISC_PASSWORD environment variables rather
 /// than as arguments.
 /// </summary>
 public PaymentRepository(string database,string user,string password){boDatabase=database;boUser=user;boPassword=password;}
 /// <summary>
 /// Makes an SQL string literal by doubling each embedded single quote, so a'b becomes 'a''b'.
 /// </summary>
 static string Q(string s)=>"'"+s.Replace("'","''")+"'";
 /// <summary>
 /// Lets through only the exact texts PLATA and INCASARE and throws for anything else, so callers
 /// can splice the result unquoted inside quotes.
 /// </summary>
 static string DirectionSql(string value)=>value is "PLATA" or "INCASARE"?value:throw new Exception("Sens invalid.");
 /// <summary>
 /// ChangedText treats a NULL column and an empty value as equal: with value "" and a NULL column,
 /// IS DISTINCT FROM is true but the NOT clause cancels it. N always writes two decimals with a
 /// dot, so 12.5m becomes 12.50.
 /// </summary>
 static string ChangedText(string column,string value)=>$"({column} IS DISTINCT FROM {Q(value)} AND NOT({column} IS NULL AND {Q(value)}=''))";static string N(decimal value)=>value.ToString("0.00",CultureInfo.InvariantCulture);
 public async Task TestOutgoingArchive(){
  // The test saves, cancels and deletes rows, so it refuses any database except the fixture file.
  if(!boDatabase.EndsWith(@"\Tests\AvizFixture.fdb",StringComparison.OrdinalIgnoreCase))throw new Exception("Outgoing archive test requires synthetic fixture.");
  // The first pass uses only fixture invoices 101 and 102, which may already have settlements
  // recorded locally.
  var items=(await OutgoingArchiveItems()).Where(x=>x.BoId is 101 or 102).ToList();
  // acts gathers every saved act id and created gathers the local document ids that exist because
  // of the test; the finally block deletes both.
  List<long> acts=new(),created=new();
  try{
   foreach(var source in items){
    await Expect(()=>ArchiveOutgoing(source,true),"fully settled");
    decimal balance=source.Balance;
    // The random 32-character number makes the new act findable again by NUMAR in List.
    var request=new PaymentRequest(source.Partner,1,"TEST",Guid.NewGuid().ToString("N"),DateTime.Today,DateTime.Today,balance,"Outgoing archive test","","","","",false,new List<PaymentLine>{new PaymentLine(source.BoId,source.Value,balance,"RON")},null,"INCASARE",null,"RON",null);
    await Save(request,false,0L,0,false);
    // Single throws if the number matches no row or more than one.
    long draft=long.Parse((await List(source.Partner,"INCASARE","RON")).Single(x=>x["NUMAR"]==request.Number)["ID"]);
    acts.Add(draft);
    // A source with LocalId 0 had no local document before the save, so the id produced by the
    // save is recorded for deletion.
    if(source.LocalId==0L)created.Add((await ArchiveItem(source.BoId)).LocalId);
    // A second, confirmed act with a new number is saved against the same invoice, so a draft and
    // a confirmed act coexist.
    var confirmed=request with{Confirm=true,Number=Guid.NewGuid().ToString("N")};
    await Save(confirmed,false,0L,0,false);
    long act=long.Parse((await List(source.Partner,"INCASARE","RON")).Single(x=>x["NUMAR"]==confirmed.Number)["ID"]);
    acts.Add(act);
    await Expect(async()=>await ArchiveOutgoing(await ArchiveItem(source.BoId),true),"draft");
    // Revision 1 is passed for the draft, which was saved once and never changed.
    await Cancel(draft,1);
    var current=await ArchiveItem(source.BoId);
    await ArchiveOutgoing(current,true);
    // After archiving, the invoice must be missing from Outgoing.
    if((await Outgoing()).Any(x=>x.Id==source.BoId))throw new Exception("Archived BO outgoing invoice visible.");
    await Expect(()=>ArchiveOutgoing(current,true),"changed");
    // The 1900–2100 range takes in every document, so any master row whose Cheie equals the
    // invoice id means the archive leaked into the active report.
    if((await DetailedReport(DetailedReportKind.Documents,"INCASARE",new DateTime(1900,1,1),new DateTime(2100,12,31),false,false,"RON",null)).Master.Rows.Cast<DataRow>().Any(x=>(long)x["Cheie"]==source.BoId))throw new Exception("Archived outgoing invoice in active report.");
    await Expect(()=>Cancel(act,2),"Payment changed");
    // Passing false restores the archived invoice.
    await ArchiveOutgoing(await ArchiveItem(source.BoId),false);
    if(!(await Outgoing()).Any(x=>x.Id==source.BoId))throw new Exception("Restored outgoing invoice absent.");
    // The act's current REVIZIE is read back so the final Cancel uses its real revision.
    var row=(await List(source.Partner,"INCASARE","RON")).Single(x=>x["ID"]==act.ToString());
    await Cancel(act,int.Parse(row["REVIZIE"]));
    // The BO-side paid amount must match the value read before the test.
    if((await ArchiveItem(source.BoId)).BoPaid!=source.BoPaid)throw new Exception("BO receipts changed.");
   }
   // Invoices 103 and 104 must start with no local document and a zero balance. Archiving them has
   // to create a local snapshot (LocalId above 0), which is recorded for cleanup before being
   // restored.
   foreach(var source in (await OutgoingArchiveItems()).Where(x=>x.BoId is 103 or 104)){
    if(source.LocalId!=0L||source.Balance!=0m)throw new Exception("BO-only archive fixture was changed.");
    await ArchiveOutgoing(source,true);
    var archived=await ArchiveItem(source.BoId);
    created.Add(archived.LocalId);
    if(!archived.Archived||!(archived.LocalId>0L)||(await Outgoing()).Any(x=>x.Id==source.BoId))throw new Exception("BO-only archive snapshot not created.");
    await ArchiveOutgoing(archived,false);
    if(!(await Outgoing()).Any(x=>x.Id==source.BoId))throw new Exception("BO-only restoration failed.");
   }
   Console.WriteLine("PASS BO-only positive/negative settlements archived without prior PLATI snapshot");
   Console.WriteLine("PASS BO outgoing invoice/storno archive; BO plus own settlements; draft/stale protection; restore; BO receipts unchanged");
  }finally{
   // DefaultIfEmpty(0L) keeps each IN list non-empty: no ids give IN(0), not the invalid IN(); ids
   // 5 and 6 give IN(5,6).
   string actIds=string.Join(",",acts.DefaultIfEmpty(0L)),docIds=string.Join(",",created.DefaultIfEmpty(0L));
   // Rows go in this order: audit rows, then allocations that reference acts through ACT_ID, then
   // the acts, then the documents. This runs even when a check has thrown.
   await Run("SET BAIL ON;\nSET AUTODDL OFF;\nROLLBACK;\nSET TRANSACTION READ WRITE WAIT ISOLATION LEVEL SNAPSHOT;\nUPDATE PLATI_LOCKS SET REVIZIE=REVIZIE+1 WHERE ID=1;\n"+$"DELETE FROM PLATI_AUDIT WHERE (OBIECT='PLATI_ACTE' AND OBIECT_ID IN({actIds})) OR (OBIECT='PLATI_DOCUMENTE' AND OBIECT_ID IN({docIds}));\nDELETE FROM PLATI_ALOCARI WHERE ACT_ID IN({actIds});\nDELETE FROM PLATI_ACTE WHERE ID IN({actIds});\nDELETE FROM PLATI_DOCUMENTE WHERE ID IN({docIds});\nCOMMIT;\nQUIT;\n");
  }}
 /// <summary>
 /// The key's sign picks the source. A positive key is a BO outgoing invoice id; a negative key is
 /// a manual local document, so -7 matches D.ID=7 with SURSA MANUAL. Zero is rejected, and so is
 /// long.MinValue, whose negation overflows.
 /// </summary>
 public async Task<DataTable> OutgoingSettlementDetails(long key){
  if(key==0L||key==long.MinValue)throw new Exception("Document invalid.");
  // Snapshot isolation makes both SELECTs read the same committed state.
  string sql=ReadStart.Replace("READ ONLY;","READ ONLY ISOLATION LEVEL SNAPSHOT;");
  // Only BO invoices have BO receipts, so this SELECT is added only for positive keys.
  if(key>0L)sql+=$"SELECT 'BO' AS SURSA,'CHITANTA' AS TIP,SERIE,NUMAR,DATA,VALOARE,'BO' AS STARE FROM CHITANTE WHERE ID_IESGEN={key} ORDER BY DATA,ID_CHITANTA;\n";
  sql+="SELECT 'PLATI' AS SURSA,T.DENUMIRE AS TIP,G.SERIE,G.NUMAR,G.DATA_ACT AS DATA,A.VALOARE,G.STARE FROM PLATI_ALOCARI A JOIN PLATI_DOCUMENTE D ON D.ID=A.DOCUMENT_ID JOIN PLATI_ACTE G ON G.ID=A.ACT_ID JOIN PLATI_TIP_ACT T ON T.ID=G.TIP_ACT WHERE "+(key>0L?$"D.BO_IESGEN_ID={key}":$"D.ID={-key} AND D.SURSA='MANUAL'")+" AND G.SENS='INCASARE' ORDER BY G.DATA_ACT,G.ID;\nROLLBACK;\nQUIT;\n";
  // Rows from both SELECTs come back in one list, BO receipts first.
  var rows=await Run(sql);var table=new DataTable();
  foreach(var name in new[]{"Sursa","Tip","Serie","Numar"})table.Columns.Add(name);
  table.Columns.Add("Data",typeof(DateTime));table.Columns.Add("Valoare",typeof(decimal));table.Columns.Add("Stare");
  // Dates and amounts are parsed with the invariant culture, matching the format isql prints.
  foreach(var row in rows)table.Rows.Add(ColumnText("SURSA",row),ColumnText("TIP",row),ColumnText("SERIE",row),ColumnText("NUMAR",row),DateTime.Parse(row["DATA"],CultureInfo.InvariantCulture),decimal.Parse(row["VALOARE"],CultureInfo.InvariantCulture),ColumnText("STARE",row));
  return table;}
 public async Task<DataTable> BoPartners(){
  var rows=await Run("SET BAIL ON;\nSET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;\nSELECT ID_PARTENER,COD,NUME,CNP_COD_FISC,IS_FURNIZOR,IS_CLIENT,IS_ACTIV,JUDET,LOCALITATE,ADRESA,COD_POSTAL,EMAIL,TELEFON,PERS_CONT,CONT,BANCA,ZILE_SCADENTA,IS_BLOCAT_INTRARE,IS_BLOCAT_IESIRE,OBS,UPD_DATE FROM PARTENERI ORDER BY NUME,ID_PARTENER;\nROLLBACK;\nQUIT;\n");
  var table=new DataTable();table.Columns.Add("ID_PARTENER",typeof(int));
  foreach(var name in new[]{"COD","NUME","CNP_COD_FISC","IS_FURNIZOR","IS_CLIENT","IS_ACTIV","JUDET","LOCALITATE","ADRESA","COD_POSTAL","EMAIL","TELEFON","PERS_CONT","CONT","BANCA","ZILE_SCADENTA","IS_BLOCAT_INTRARE","IS_BLOCAT_IESIRE","OBS","UPD_DATE"})table.Columns.Add(name);
  // Missing columns become empty strings, and the <null> marker isql prints in list mode is also
  // turned into an empty string. Only ID_PARTENER is typed, as an int.
  foreach(var row in rows)table.Rows.Add(table.Columns.Cast<DataColumn>().Select(c=>{var value=row.GetValueOrDefault(c.ColumnName,"");return c.ColumnName=="ID_PARTENER"?(object)int.Parse(value):value=="<null>"?"":value;}).ToArray());
  return table;}
 public async Task<PartnerSettings> GetPartnerSettings(int partner){
  // The LEFT JOIN returns one row even when the partner has no settings row yet, leaving CFG_ID
  // null.
  var rows=await Run($"SET BAIL ON;\nSET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;\nSELECT P.ID_PARTENER AS PARTNER,C.ID AS CFG_ID,C.BLOCAT,C.ZILE_CREDIT,C.TIP_ACT,C.OBS,P.CONT,P.BANCA,P.ZILE_SCADENTA FROM PARTENERI P LEFT JOIN PLATI_PARTENER_CFG C ON C.BO_PARTENER_ID=P.ID_PARTENER WHERE P.ID_PARTENER={partner};\nROLLBACK;\nQUIT;\n");
  if(rows.Count!=1)throw new Exception("Partener inexistent.");var row=rows[0];
  // A null CFG_ID gives Id 0, which SavePartnerSettings takes as the signal to insert instead of
  // update.
  return new PartnerSettings(long.TryParse(ColumnText("CFG_ID",row),out var id)?id:0L,partner,ColumnInt("BLOCAT",row)==1,ColumnInt("ZILE_CREDIT",row),ColumnInt("TIP_ACT",row),ColumnText("OBS",row),ColumnText("CONT",row),ColumnText("BANCA",row),ColumnInt("ZILE_SCADENTA",row)??0);}
 public Task SavePartnerSettings(PartnerSettings old,bool blocked,int? days,int? type,string notes,bool rollback=false){
  static string Int(int? x)=>x?.ToString(CultureInfo.InvariantCulture)??"NULL";
  // Null days or type pass, since the patterns do not match null. Otherwise days must fall in
  // 0..36500, type in 1..7, and notes must be at most 1000 characters.
  if(days is <0 or >36500||type is <1 or >7||notes.Length>1000)throw new Exception("Setari partener invalide.");
  // The PLATI_LOCKS update takes a write lock on one shared row within the snapshot transaction.
  // SET TERM ^ stops isql from ending the statement at the semicolons inside EXECUTE BLOCK.
  string sql="SET BAIL ON;\nSET LIST ON;\nSET AUTODDL OFF;\nROLLBACK;\nSET TRANSACTION READ WRITE WAIT ISOLATION LEVEL SNAPSHOT;\nUPDATE PLATI_LOCKS SET REVIZIE=REVIZIE+1 WHERE ID=1;\nSET TERM ^ ;\nEXECUTE BLOCK AS DECLARE VARIABLE D BIGINT; BEGIN\n";
  sql+=$"IF (NOT EXISTS(SELECT 1 FROM PARTENERI WHERE ID_PARTENER={old.Partner})) THEN EXCEPTION PLATI_VALIDATION 'Partner no longer exists';\n";
  // On insert, the block aborts if a settings row appeared after the load. On update, the else
  // branch aborts unless every stored field still equals the old values, then writes to row D.
  if(old.Id==0L)sql+=$"IF (EXISTS(SELECT 1 FROM PLATI_PARTENER_CFG WHERE BO_PARTENER_ID={old.Partner})) THEN EXCEPTION PLATI_VALIDATION 'Settings changed; reload partner'; INSERT INTO PLATI_PARTENER_CFG(BO_PARTENER_ID,BLOCAT,ZILE_CREDIT,TIP_ACT,OBS) VALUES({old.Partner},{(blocked?1:0)},{Int(days)},{Int(type)},{Q(notes)}) RETURNING ID INTO :D;\n";
  else sql+=$"IF (NOT EXISTS(SELECT 1 FROM PLATI_PARTENER_CFG WHERE ID={old.Id} AND BO_PARTENER_ID={old.Partner} AND BLOCAT={(old.Blocked?1:0)} AND ZILE_CREDIT IS NOT DISTINCT FROM {Int(old.Days)} AND TIP_ACT IS NOT DISTINCT FROM {Int(old.Type)} AND COALESCE(OBS,'')={Q(old.Notes)})) THEN EXCEPTION PLATI_VALIDATION 'Settings changed; reload partner'; D={old.Id}; UPDATE PLATI_PARTENER_CFG SET BLOCAT={(blocked?1:0)},ZILE_CREDIT={Int(days)},TIP_ACT={Int(type)},OBS={Q(notes)} WHERE ID=:D;\n";
  // The audit row uses D from either branch. With rollback set, the update and its audit entry are
  // both discarded.
  sql+=$"INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) VALUES(CURRENT_USER,'PLATI_PARTENER_CFG',:D,'SETARI',{Q($"Partner {old.Partner}; blocked={blocked}; days={days}; type={type}")}); END^\nSET TERM ; ^\n{(rollback?"ROLLBACK":"COMMIT")};\nQUIT;\n";
  return Run(sql);}
 public async Task<ReportSnapshot> PartnerStatement(int partner,string direction,DateTime start,DateTime end,string currency){
  if(partner<=0||start.Date>end.Date)throw new Exception("Interval invalid.");
  // The report starts at 1900-01-01 rather than at start, so documents before the interval are
  // also in the data passed to PartnerStatementData.Build.
  return PartnerStatementData.Build(await DetailedReport(DetailedReportKind.Documents,direction,new DateTime(1900,1,1),end,false,true,currency,partner),start,end);}
 public async Task<PaymentPrintSnapshot> PaymentPrint(long id,int revision){
  if(id<=0L||revision<=0)throw new Exception("Selectati un act valid.");
  // The header is filtered on both id and revision. Rows are tagged in RAND, with H for the header
  // and L for allocation lines, so the parts can be split apart afterwards.
  string sql=ReadStart.Replace("READ ONLY;","READ ONLY ISOLATION LEVEL SNAPSHOT;")+$"SELECT 'H' AS RAND,G.ID,G.REVIZIE,G.TIP_ACT,G.SENS,G.STARE,G.ARHIVAT,G.SERIE,G.NUMAR,G.DATA_ACT,G.DATA_SCAD,G.MONEDA,G.CURS,G.VALOARE,G.EXPLICATII,G.BO_PARTENER_ID,P.NUME AS PARTENER,P.CNP_COD_FISC AS PART_COD_FISCAL,P.ADRESA AS PART_ADRESA,P.LOCALITATE AS PART_LOCALITATE,P.JUDET AS PART_JUDET,P.COD_POSTAL AS PART_COD_POSTAL,P.CONT AS PART_CONT_BO,P.BANCA AS PART_BANCA_BO,CASE WHEN G.SERIE='SOLD_INITIAL' AND G.TIP_ACT=7 THEN CAST('SOLD INITIAL' AS VARCHAR(100) CHARACTER SET UTF8) ELSE CAST(T.DENUMIRE AS VARCHAR(100) CHARACTER SET UTF8) END AS TIP,G.CONT_PART_SNAPSHOT,G.BANCA_PART_SNAPSHOT,G.CONT_FIRMA_SNAPSHOT,G.BANCA_FIRMA_SNAPSHOT FROM PLATI_ACTE G JOIN PLATI_TIP_ACT T ON T.ID=G.TIP_ACT LEFT JOIN PARTENERI P ON P.ID_PARTENER=G.BO_PARTENER_ID WHERE G.ID={id} AND G.REVIZIE={revision};\n"+CompanySelect+$"SELECT 'L' AS RAND,D.SURSA,D.SERIE,D.NUMAR,D.TIP,D.DATA_DOC,D.VALOARE_SNAPSHOT,D.MONEDA AS DOC_MONEDA,A.VALOARE,COALESCE(A.VALOARE_ACT,A.VALOARE) AS VALOARE_ACT FROM PLATI_ALOCARI A JOIN PLATI_DOCUMENTE D ON D.ID=A.DOCUMENT_ID WHERE A.ACT_ID={id} ORDER BY D.DATA_DOC,D.ID;\nROLLBACK;\nQUIT;\n";
  var rows=await Run(sql);
  // If the act has moved past the given revision there is no H row, and the print is refused.
  return new PaymentPrintSnapshot(rows.SingleOrDefault(x=>x.GetValueOrDefault("RAND")=="H")??throw new Exception("Actul a fost modificat. Actualizati lista inainte de listare."),MapCompany(rows),rows.Where(x=>x.GetValueOrDefault("RAND")=="L").ToList());}
 /// <summary>
 /// The isql path comes from PLATI_ISQL when that variable is set. Input is written as UTF-8
 /// without a byte-order mark, so no BOM bytes reach the script.
 /// </summary>
 async Task<List<Dictionary<string,string>>> Run(string sql){var startInfo=new ProcessStartInfo(Environment.GetEnvironmentVariable("PLATI_ISQL")??@"C:\Program Files\Firebird\Firebird_2_1\bin\isql.exe"){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8};foreach(var x in new[]{"-b","-q","-ch","UTF8",boDatabase})startInfo.ArgumentList.Add(x);startInfo.Environment["ISC_USER"]=boUser;startInfo.Environment["ISC_PASSWORD"]=boPassword;using var process=Process.Start(startInfo)??throw new Exception("Nu se poate porni isql.");
  // Both output streams are read before the script is written, so neither pipe can fill up and
  // block isql.
  var output=process.StandardOutput.ReadToEndAsync();var error=process.StandardError.ReadToEndAsync();
  using(var input=new StreamWriter(process.StandardInput.BaseStream,new UTF8Encoding(false)))await input.WriteAsync(sql);using CancellationTokenSource timeout=new(TimeSpan.FromSeconds(60));
  try{await process.WaitForExitAsync(timeout.Token);}
  catch(OperationCanceledException){try{process.Kill(true);}catch{}throw new Exception("Operatia a depasit 60 secunde. Verificati lista inainte de a repeta salvarea.");}
  // Failure means a non-zero exit code or the text Statement failed in either stream; both streams
  // are passed to CashError.
  string stdout=await output;string stderr=await error;if(process.ExitCode!=0||stdout.Contains("Statement failed")||stderr.Contains("Statement failed"))throw new Exception(CashError((stderr+"\n"+stdout).Trim()));return BoReader.Parse(stdout);}
 /// <summary>
 /// A null currency drops the currency filter; any other value must pass CurrencyRules.Require.
 /// ALOCAT sums the act-currency amount of each allocation, falling back to VALOARE, and is 0 when
 /// the act has no allocations.
 /// </summary>
 public Task<List<Dictionary<string,string>>> List(int partner,string direction="PLATA",string currency="RON")=>Run($"SET BAIL ON;\nSET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;\nSELECT ID,BO_PARTENER_ID,(SELECT P.NUME FROM PARTENERI P WHERE P.ID_PARTENER=G.BO_PARTENER_ID) AS PARTENER,TIP_ACT,SERIE,NUMAR,DATA_ACT,VALOARE,MONEDA,CURS,STARE,REVIZIE,ARHIVAT,COALESCE((SELECT SUM(COALESCE(A.VALOARE_ACT,A.VALOARE)) FROM PLATI_ALOCARI A WHERE A.ACT_ID=G.ID),0) AS ALOCAT FROM PLATI_ACTE G WHERE SENS='{DirectionSql(direction)}' AND BO_PARTENER_ID={partner}{(currency==null?"":" AND MONEDA="+Q(CurrencyRules.Require(currency)))} ORDER BY DATA_ACT DESC,ID DESC;\nROLLBACK;\nQUIT;\n");
 /// <summary>
 /// DOC_ID follows the same sign rule as OutgoingSettlementDetails: manual documents are negative,
 /// and BO documents use the incoming id, otherwise the outgoing id. Only RON acts are included.
 /// </summary>
 public Task<List<Dictionary<string,string>>> PaymentDocumentLinks(int partner,string direction="PLATA")=>Run(ReadStart+$"SELECT A.ACT_ID,CASE WHEN D.SURSA='MANUAL' THEN -D.ID ELSE COALESCE(D.BO_INTRGEN_ID,D.BO_IESGEN_ID) END AS DOC_ID,A.VALOARE FROM PLATI_ALOCARI A JOIN PLATI_DOCUMENTE D ON D.ID=A.DOCUMENT_ID JOIN PLATI_ACTE G ON G.ID=A.ACT_ID WHERE G.BO_PARTENER_ID={partner} AND G.SENS='{DirectionSql(direction)}' AND G.MONEDA='RON';\nROLLBACK;\nQUIT;\n");
 /// <summary>
 /// DETALII is cast to VARCHAR(4000) so it comes back as a text column.
 /// </summary>
 public Task<List<Dictionary<string,string>>> Audit(long id)=>Run($"SET BAIL ON;\nSET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;\nSELECT ID,DATA_ACT,UTILIZATOR,ACTIUNE,CAST(DETALII AS VARCHAR(4000)) AS DETALII FROM PLATI_AUDIT WHERE OBIECT='PLATI_ACTE' AND OBIECT_ID={id} ORDER BY ID;\nROLLBACK;\nQUIT;\n");
 /// <summary>
 /// BO_DOCUMENT_ID uses the same negative-for-manual convention, and VALOARE_ACT falls back to
 /// VALOARE when no act-currency amount is stored.
 /// </summary>
 public Task<List<Dictionary<string,string>>> Details(long id)=>Run($"SET BAIL ON;\nSET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;\nSELECT CASE WHEN D.SURSA='MANUAL' THEN -D.ID ELSE COALESCE(D.BO_INTRGEN_ID,D.BO_IESGEN_ID) END AS BO_DOCUMENT_ID,D.SERIE,D.NUMAR,D.DATA_DOC,D.VALOARE_SNAPSHOT,D.MONEDA,A.VALOARE,COALESCE(A.VALOARE_ACT,A.VALOARE) AS VALOARE_ACT FROM PLATI_ALOCARI A JOIN PLATI_DOCUMENTE D ON D.ID=A.DOCUMENT_ID WHERE A.ACT_ID={id} ORDER BY D.DATA_DOC,D.ID;\nROLLBACK;\nQUIT;\n");
}

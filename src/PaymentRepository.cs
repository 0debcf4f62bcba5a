/*
 * Builds the printable text of one payment order, and applies or tests SQL schema updates, by
 * running scripts through Firebird's isql client and reading its output as rows of column/value
 * dictionaries. OrderPrint reads one order revision and the FIRMA.* settings in a single snapshot
 * transaction, then formats them as lines. ExecuteStartupUpdate wraps update SQL in a
 * stop-on-error script that ends with a random completion marker, and runs isql with a
 * three-minute limit. TestStartupSql drives that method through StartupUpdate.Apply against a
 * fixture database to check replay, seed preservation and rollback. The static helpers turn isql's
 * "<null>" text into empty strings, parse values with the invariant culture and assert expected
 * rejection messages.
 */
using System.Text; using System.Diagnostics; namespace Plati;
sealed partial class PaymentRepository
{
 public async Task<List<string>> OrderPrint(long id,int revision)
 {
  // Both queries run in one read-only snapshot, so header and company rows are consistent. Rows
  // are tagged 'H', 'C' or 'B' (BO PARAMETRI, which MapCompany lays over the FIRMA keys) so one
  // result list can be split. If the ID and revision pair matches no
  // order, there is no 'H' row and the method throws. A second 'H' row makes SingleOrDefault
  // throw. Duplicate FIRMA keys make ToDictionary throw.
  OrderPrintData head;var rows=await Run(ReadStart.Replace("READ ONLY;","READ ONLY ISOLATION LEVEL SNAPSHOT;")+$"SELECT 'H' AS RAND,D.ID,D.REVIZIE,D.NUMAR,D.DATA_ACT,D.SENS,D.NUME_PERSOANA,D.VALOARE,D.EXPLICATII,D.ANULAT,C.CONT,C.BANCA,C.TIP_CONT,C.MONEDA FROM PLATI_DISPOZITII D LEFT JOIN PLATI_CONTURI C ON C.ID=D.CONT_ID WHERE D.ID={id} AND D.REVIZIE={revision};\n"+CompanySelect+"ROLLBACK;\nQUIT;\n");head.header=rows.SingleOrDefault(x=>x.GetValueOrDefault("RAND")=="H")??throw new("Dispozitia a fost modificata. Actualizati lista.");head.company=MapCompany(rows);
  // Header values come through HeaderValue, and company values through CompanyValue, which prefixes "FIRMA.". Missing
  // values become empty text. DATA_ACT and VALOARE are parsed with the invariant culture. For
  // example, a VALOARE of "1234.5" prints as 1,234.50 under an en-US current culture.
  return new(){HeaderValue("ANULAT",ref head)=="1"?"ANULAT - NU PRODUCE MISCARE IN REGISTRU":"ACTIV","","Firma: "+CompanyValue("NUME",ref head),"Cod fiscal: "+CompanyValue("COD_FISCAL",ref head)+" | Reg. com.: "+CompanyValue("REG_COM",ref head),"Adresa: "+CompanyValue("ADRESA",ref head),"Date firma / cont: valorile curente la generarea fisei.","","DISPOZITIE DE "+HeaderValue("SENS",ref head),"Numar: "+HeaderValue("NUMAR",ref head)+" | Data: "+DateTime.Parse(HeaderValue("DATA_ACT",ref head),System.Globalization.CultureInfo.InvariantCulture).ToString("dd.MM.yyyy"),"Persoana: "+HeaderValue("NUME_PERSOANA",ref head),"Valoare: "+decimal.Parse(HeaderValue("VALOARE",ref head),System.Globalization.CultureInfo.InvariantCulture).ToString("N2")+" "+HeaderValue("MONEDA",ref head),"Cont: "+HeaderValue("CONT",ref head)+" | "+HeaderValue("TIP_CONT",ref head),"Banca: "+HeaderValue("BANCA",ref head),"","Explicatii: "+HeaderValue("EXPLICATII",ref head),"","ID: "+HeaderValue("ID",ref head)+" | Revizie: "+HeaderValue("REVIZIE",ref head),"Fisa de evidenta a dispozitiei in PLATI."};
 }
 public async Task ExecuteStartupUpdate(string sql)
 {
  // Validation runs before anything is written or started, so rejected SQL never reaches isql.
  SqlUpdatePolicy.Validate(sql);
  var marker=Guid.NewGuid().ToString("N");var temp=Path.Combine(Path.GetTempPath(),"plati-update-"+Guid.NewGuid().ToString("N")+".sql");
  try{
   // The script has SET BAIL ON, so isql stops at the first error, before COMMIT. AUTODDL OFF
   // keeps DDL inside the same transaction. The marker SELECT is reached only after COMMIT
   // succeeds. The file is UTF-8 without a BOM, to match "-ch UTF8".
   await File.WriteAllTextAsync(temp,"SET BAIL ON;\nSET AUTODDL OFF;\n"+sql+"\nCOMMIT;\nSET LIST ON;\nSELECT '"+marker+"' AS PLATI_UPDATE_DONE FROM RDB$DATABASE;\nROLLBACK;\nQUIT;\n",new UTF8Encoding(false));
   // Credentials go through ISC_USER and ISC_PASSWORD rather than the argument list. Both output
   // streams are read before waiting, so a full pipe cannot stall the child process. On timeout
   // the whole process tree is killed. Success needs all three: exit code 0, no "Statement failed"
   // in either stream, and this run's marker in the parsed output.
   var start=new ProcessStartInfo(Environment.GetEnvironmentVariable("PLATI_ISQL")??@"C:\Program Files\Firebird\Firebird_2_1\bin\isql.exe"){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8};foreach(var argument in new[]{"-b","-q","-ch","UTF8","-i",temp,boDatabase})start.ArgumentList.Add(argument);start.Environment["ISC_USER"]=boUser;start.Environment["ISC_PASSWORD"]=boPassword;using var process=Process.Start(start)??throw new("Nu se poate porni isql.");var output=process.StandardOutput.ReadToEndAsync();var error=process.StandardError.ReadToEndAsync();using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(3));try{await process.WaitForExitAsync(timeout.Token);}catch(OperationCanceledException){try{process.Kill(true);}catch{}throw new("Actualizarea a depasit 3 minute; verificati baza inainte de reluare.");}var text=await output;var errorText=await error;if(process.ExitCode!=0||text.Contains("Statement failed")||errorText.Contains("Statement failed")||!BoReader.Parse(text).Any(x=>x.GetValueOrDefault("PLATI_UPDATE_DONE")==marker))throw new("SQL nu s-a finalizat. "+(errorText+"\n"+text).Trim());
  }finally{if(File.Exists(temp))File.Delete(temp);}
 }
 public async Task TestStartupSql(string template)
 {
  // The method commits changes, so it refuses any database other than the fixture.
  if(!boDatabase.EndsWith(@"\Tests\UpdateFixture.fdb",StringComparison.OrdinalIgnoreCase))throw new("Startup SQL test requires isolated UpdateFixture.fdb.");
  var sql=await File.ReadAllTextAsync(template);SqlUpdatePolicy.Validate(sql);var directory=Path.Combine(Path.GetTempPath(),"plati-firebird-update-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(directory);var file=Path.Combine(directory,"update.sql");
  try
  {
   // The second pass replays the same SQL on the already-updated schema. It checks that a repeat
   // run neither fails nor duplicates rows. After each success, Apply must leave neither
   // update.sql nor update.sql.processing behind.
   for(var pass=0;pass<2;pass++)
   {
    await File.WriteAllTextAsync(file,sql);
    await StartupUpdate.Apply(directory,ExecuteStartupUpdate);
    if(File.Exists(file)||File.Exists(file+".processing"))throw new("Successful Firebird update file not deleted.");
   }
   // The first ROLLBACK ends isql's default transaction, so that the read-only one takes effect.
   // Versions must be exactly 1 through 7 in order, and PLATI_TIP_ACT must hold exactly 7 rows.
   var versions=await Run("SET BAIL ON;\nSET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;\nSELECT VERSION_NO FROM PLATI_SCHEMA_VERSION ORDER BY VERSION_NO;\nSELECT COUNT(*) AS CNT FROM PLATI_TIP_ACT;\nROLLBACK;\nQUIT;\n");if(!versions.Where(x=>x.ContainsKey("VERSION_NO")).Select(x=>int.Parse(x["VERSION_NO"])).SequenceEqual(Enumerable.Range(1,7))||versions.Single(x=>x.ContainsKey("CNT"))["CNT"]!="7")throw new("Bootstrap/replayed SQL version/seed mismatch.");
   if(sql.Contains("CASH.LIMIT.PAY_PERSON"))
   {
    // The current limit is saved so the finally block can restore it.
    var before=await Run(ReadStart+"SELECT VALOARE FROM PLATI_SETARI WHERE CHEIE='CASH.LIMIT.PAY_PERSON';\nROLLBACK;\nQUIT;\n");var oldLimit=before.Single()["VALOARE"];
    // The limit is set to a distinctive value and the update is applied again. The value must
    // survive, which shows the seed inserts only missing settings. The restore uses Q to quote the
    // saved value.
    try{await Run("UPDATE PLATI_SETARI SET VALOARE='4321.00' WHERE CHEIE='CASH.LIMIT.PAY_PERSON';\nCOMMIT;\nQUIT;\n");await ExecuteStartupUpdate(sql);var after=await Run(ReadStart+"SELECT VALOARE FROM PLATI_SETARI WHERE CHEIE='CASH.LIMIT.PAY_PERSON';\nROLLBACK;\nQUIT;\n");if(after.Single()["VALOARE"]!="4321.00")throw new("Installer overwrote configured cash limits.");Console.WriteLine("PASS cash default seeding preserves existing configured limits");}
    finally{await Run("UPDATE PLATI_SETARI SET VALOARE="+Q(oldLimit)+" WHERE CHEIE='CASH.LIMIT.PAY_PERSON';\nCOMMIT;\nQUIT;\n");}
   }
   // Clears any leftover key so that a count of zero later proves rollback.
   await Run("DELETE FROM PLATI_SETARI WHERE CHEIE='UPDATE_ROLLBACK';\nCOMMIT;\nQUIT;\n");
   // The first INSERT is valid and the second targets a missing table. Bail stops isql before
   // COMMIT, so Apply must throw and keep the file, and the first row must not exist afterwards.
   await File.WriteAllTextAsync(file,"INSERT INTO PLATI_SETARI(CHEIE,VALOARE) VALUES('UPDATE_ROLLBACK','must not persist');\nINSERT INTO PLATI_TABLE_DOES_NOT_EXIST(ID) VALUES(1);");bool failed=false;try{await StartupUpdate.Apply(directory,ExecuteStartupUpdate);}catch{failed=true;}if(!failed||!File.Exists(file))throw new("Invalid SQL did not stop/preserve file.");if((await Run("SET BAIL ON;\nSET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;\nSELECT COUNT(*) AS CNT FROM PLATI_SETARI WHERE CHEIE='UPDATE_ROLLBACK';\nROLLBACK;\nQUIT;\n")).Single()["CNT"]!="0")throw new("Uncommitted SQL was not rolled back on failure.");Console.WriteLine("PASS Firebird 2.1 startup bootstrap 001-007; repeat without duplicates; success deletes file; failed transaction rolled back and file preserved");
  }finally{foreach(var item in Directory.EnumerateFiles(directory))File.Delete(item);Directory.Delete(directory);}
 }
 /// <summary>
 /// Succeeds only when the action throws with the given text. An action that does not throw fails
 /// the check. Any other exception passes the filter and propagates unchanged.
 /// </summary>
 internal static async Task Must(Func<Task>action,string message)
 {
  try{await action();}catch(Exception x)when(x.Message.Contains(message)){return;}throw new("Expected rejection: "+message);
 }
 /// <summary>
 /// isql prints "&lt;null&gt;" for SQL NULL. Both that and a missing key become "".
 /// </summary>
 internal static string Value(Dictionary<string,string>x,string k)=>x.GetValueOrDefault(k,"")=="<null>"?"":x.GetValueOrDefault(k,"");
 /// <summary>
 /// Unparseable or empty text yields DBNull.Value, so the result can be stored in a DataTable cell.
 /// </summary>
 internal static object Date(Dictionary<string,string>x,string k)=>DateTime.TryParse(Value(x,k),System.Globalization.CultureInfo.InvariantCulture,out var value)?value:DBNull.Value;
 /// <summary>
 /// Unlike Value, this indexes directly and throws KeyNotFoundException when the column is absent.
 /// </summary>
 internal static string V(Dictionary<string,string>x,string k)=>x[k]=="<null>"?"":x[k];
 internal static async Task AssertValidationAsync(Func<Task>action,string expected)
 {
  // This catch ignores case when matching, unlike the other rejection helpers.
  try{await action();}
  catch(Exception x)when(x.Message.Contains(expected,StringComparison.OrdinalIgnoreCase)){return;}
  throw new("Cash rejection missing: "+expected);
 }
 /// <summary>
 /// Dates are written as ISO yyyy-MM-dd literals, so the clause does not depend on the current
 /// culture. BETWEEN includes both ends.
 /// </summary>
 static string BetweenDates(string field,ref DateTime start,ref DateTime end)=>$"{field} BETWEEN DATE '{start:yyyy-MM-dd}' AND DATE '{end:yyyy-MM-dd}'";
 /// <summary>
 /// Empty, "&lt;null&gt;" or unparseable text yields 0.
 /// </summary>
 internal static decimal DecimalValue(Dictionary<string,string>x,string key)=>decimal.TryParse(Value(x,key),System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.InvariantCulture,out var value)?value:0;
 internal static async Task AssertFxInvalid(Func<Task>action,string message)
 {try{await action();}catch(Exception x)when(x.Message.Contains(message)){return;}throw new("Expected FX rejection: "+message);}
 internal static async Task Expect(Func<Task>action,string message)
 {try{await action();}catch(Exception x)when(x.Message.Contains(message)){return;}throw new("Expected rejection: "+message);}
 internal static async Task Wrongful(Func<Task>action,string text){try{await action();}catch(Exception x)when(x.Message.Contains(text)){return;}throw new("Expected disposition rejection: "+text);}
 /// <summary>
 /// Single throws when no archive item, or more than one, has this BoId.
 /// </summary>
 async Task<OutgoingArchiveItem>ArchiveItem(int boId){return (await OutgoingArchiveItems()).Single(x=>x.BoId==boId);}
 /// <summary>
 /// ColumnInt returns null unless the cleaned text parses as an int under the current culture.
 /// </summary>
 static string ColumnText(string k,Dictionary<string,string> a)=>a.GetValueOrDefault(k,"")=="<null>"?"":a.GetValueOrDefault(k,"");static int? ColumnInt(string k,Dictionary<string,string> a)=>int.TryParse(ColumnText(k,a),out var v)?v:null;
 /// <summary>
 /// CompanyValue reads only the company settings and has no "&lt;null&gt;" mapping. Missing keys print as
 /// empty text.
 /// </summary>
 static string RowValue(string key,ref RowData a)=>a.values.GetValueOrDefault(key,"")=="<null>"?"":a.values.GetValueOrDefault(key,"");static string HeaderValue(string key,ref OrderPrintData a)=>a.header.GetValueOrDefault(key,"")=="<null>"?"":a.header.GetValueOrDefault(key,"");static string CompanyValue(string key,ref OrderPrintData a)=>a.company.GetValueOrDefault("FIRMA."+key,"");
 struct OrderPrintData{public Dictionary<string,string> header,company;} struct RowData{public Dictionary<string,string> values;}
}

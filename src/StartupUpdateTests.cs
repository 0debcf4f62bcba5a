/*
 * Exercises StartupUpdate.Apply on update.sql in a fresh temporary directory, then checks
 * SqlUpdatePolicy.Validate on rejected and accepted scripts. The steps run in order and share one
 * file path. A missing file must make Apply return false. A successful run must consume the file
 * and its .processing copy, calling the executor exactly once with unchanged text, and a failing
 * executor must leave the original text in place. A second Apply while the first is still
 * executing must throw IOException, and a file written meanwhile or a leftover .processing file
 * must be gone after the next run.
 */
namespace Plati; static class StartupUpdateTests{internal static async Task Run(){string dir=Path.Combine(Path.GetTempPath(),"plati-update-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dir);string path=Path.Combine(dir,"update.sql");
try{int executions=0;if(await StartupUpdate.Apply(dir,_=>Task.CompletedTask))throw new Exception("Missing update executed.");await File.WriteAllTextAsync(path,"UPDATE PLATI_SETARI SET VALOARE='sample' WHERE CHEIE='TEST';");await StartupUpdate.Apply(dir,sql=>{if(sql!="UPDATE PLATI_SETARI SET VALOARE='sample' WHERE CHEIE='TEST';")throw new Exception("SQL changed.");executions++;return Task.CompletedTask;});if(File.Exists(path)||File.Exists(path+".processing")||executions!=1)throw new Exception("Successful SQL not consumed exactly once.");
await File.WriteAllTextAsync(path,"UPDATE PLATI_SETARI SET VALOARE='sample' WHERE CHEIE='TEST';");try{await StartupUpdate.Apply(dir,_=>throw new Exception("SQL_FAILURE"));throw new Exception("Failed SQL accepted.");}catch(Exception ex)when(ex.Message.Contains("SQL_FAILURE")){}if(!File.Exists(path)||await File.ReadAllTextAsync(path)!="UPDATE PLATI_SETARI SET VALOARE='sample' WHERE CHEIE='TEST';")throw new Exception("Failed SQL was deleted.");
// entered signals that the first Apply is inside the executor, and release holds it there until
// the concurrent call and the queued write are done.
var entered=new TaskCompletionSource();var release=new TaskCompletionSource();var first=StartupUpdate.Apply(dir,async _=>{entered.TrySetResult();await release.Task;});await entered.Task;try{await StartupUpdate.Apply(dir,_=>Task.CompletedTask);throw new Exception("Concurrent startup updater accepted.");}catch(IOException){}await File.WriteAllTextAsync(path,"UPDATE PLATI_SETARI SET VALOARE='next' WHERE CHEIE='TEST';");release.SetResult();await first;if(File.Exists(path)||File.Exists(path+".processing"))throw new Exception("Queued update not processed.");
await File.WriteAllTextAsync(path+".processing","UPDATE PLATI_SETARI SET VALOARE='sample' WHERE CHEIE='TEST';");await StartupUpdate.Apply(dir,_=>Task.CompletedTask);if(File.Exists(path+".processing"))throw new Exception("Interrupted update not recovered.");
// Each script must throw InvalidDataException; any other exception type escapes and fails the
// whole run.
foreach(var unsafeSql in new[]{"UPDATE PARTENERI SET NUME='X';","DELETE FROM INTRARI_GEN;","ALTER TABLE CHITANTE ADD X INTEGER;","CREATE INDEX PLATI_X ON PARTENERI(NUME);","CREATE TRIGGER PLATI_X FOR PARTENERI BEFORE INSERT AS BEGIN END;","EXECUTE BLOCK AS BEGIN EXECUTE STATEMENT 'DELETE FROM PARTENERI'; END;","EXECUTE BLOCK AS DECLARE X VARCHAR(30); BEGIN EXECUTE STATEMENT :X; END;","SELECT GEN_ID(BO_GEN,1) FROM RDB$DATABASE;","CONNECT 'localhost:other';","INPUT 'other.sql';","QUIT;","SET BAIL OFF;"}){bool rejected=false;try{SqlUpdatePolicy.Validate(unsafeSql);}catch(InvalidDataException){rejected=true;}if(!rejected)throw new Exception("Unsafe update accepted: "+unsafeSql);}
// This passes only because the lexer drops the line comment and treats the quoted DELETE text as a
// literal.
SqlUpdatePolicy.Validate("-- UPDATE PARTENERI is a comment\nUPDATE PLATI_SETARI SET VALOARE='DELETE FROM PARTENERI' WHERE CHEIE='TEST';");Console.WriteLine("PASS startup SQL once-only processing; failure preserved; concurrent instance rejected; queued/interrupted update recovery; BO and external command protection");}
finally{foreach(var f in Directory.EnumerateFiles(dir))File.Delete(f);Directory.Delete(dir);}}}

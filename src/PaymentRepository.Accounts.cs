/*
 * Manages the company's own bank and cash accounts, cash payment and receipt orders, and account
 * ledgers. Every read and write goes through Run as an isql script. Reads open with ReadStart and
 * end in ROLLBACK. Writes increment the PLATI_LOCKS row 1 revision inside the same transaction, so
 * concurrent writers are serialized. OwnAccounts always calls EnsureBoOwnAccount before reading,
 * so the back-office account is registered on demand. Movements and UnassignedPayments both use
 * the InferredBoAccount SQL predicate, so a confirmed act with no saved account can still be
 * attributed to the back-office account.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Threading.Tasks;using System.Diagnostics;using System.Globalization;using System.Text;using System.Text.RegularExpressions;
namespace Plati;
internal sealed partial class PaymentRepository
{
 /// <summary>
 /// Self-check that changes shared settings and account rows, then puts them back in the finally
 /// block; each failed expectation throws.
 /// </summary>
 internal async Task TestBoOwnAccount()
 {
  // Refuses to run unless the connection path ends in the isolated fixture database, because the
  // cleanup deletes and rewrites PARAMETRI and PLATI_SETARI rows.
  if(!boDatabase.EndsWith(@"\Tests\AvizFixture.fdb",StringComparison.OrdinalIgnoreCase))throw new Exception("BO account tests require the isolated fixture.");
  // Snapshots the company account and bank parameters so the finally block can reinsert them
  // exactly.
  var original=await Run(ReadStart+"SELECT COD,VALOARE FROM PARAMETRI WHERE COD IN('SOC_CONT','SOC_BANCA');\nROLLBACK;\nQUIT;\n");
  var originalMarkers=await Run(ReadStart+"SELECT CHEIE,VALOARE FROM PLATI_SETARI WHERE CHEIE STARTING WITH 'BO.CONT_FIRMA.' OR CHEIE STARTING WITH 'CONT.IMPLICIT.';\nROLLBACK;\nQUIT;\n");
  // The random suffix makes account names and act numbers unique, so the later Single and
  // StartsWith lookups match only rows created here.
  string tag="BOACC"+Guid.NewGuid().ToString("N")[..10],iban="RO00"+tag.ToUpperInvariant();
  var accounts=new List<long>();var acts=new List<long>();long doc=0;
  // Rewrites the BO company account rows that SyncBoOwnAccount reads; the finally block restores the snapshot.
  Task SaveDetectedBoAccounts(string account,string bank)=>Run(Begin.Replace("SET TERM ^ ;\n","")+$"DELETE FROM PARAMETRI WHERE COD IN('SOC_CONT','SOC_BANCA');INSERT INTO PARAMETRI(COD,VALOARE) VALUES('SOC_CONT',{Q(account)});INSERT INTO PARAMETRI(COD,VALOARE) VALUES('SOC_BANCA',{Q(bank)});COMMIT;\nQUIT;\n");
  // A confirmed bank payment of partner 1 on the fixture document, with the BO IBAN as firm account snapshot.
  async Task<long> SavePayment(string number,long? account,decimal amount){await Save(new PaymentRequest(1,2,"TEST",number,DateTime.Today,DateTime.Today,amount,"BO account test","","",iban,"",true,new(){new(-doc,121m,amount,"RON")},account));long id=long.Parse((await List(1,"PLATA","RON")).Single(x=>x["NUMAR"]==number)["ID"]);acts.Add(id);return id;}
  try{
  await Run(Begin.Replace("SET TERM ^ ;\n","")+"DELETE FROM PLATI_SETARI WHERE CHEIE STARTING WITH 'CONT.IMPLICIT.';COMMIT;\nQUIT;\n");
  await SaveDetectedBoAccounts(iban,"BANK ONE");
  var current=(await OwnAccounts()).Single(x=>x.CurrentBo);accounts.Add(current.Id);
  if(current.Kind!="BANCA"||current.Currency!="RON"||current.Opening!=0||!current.Active||!current.FromBo||!current.IsDefault)throw new Exception("BO own account registration failed.");
  // A second OwnAccounts call must find the same CurrentBo row, showing that detection reuses the
  // existing account instead of inserting another.
  if((await OwnAccounts()).Single(x=>x.CurrentBo).Id!=current.Id)throw new Exception("Repeated BO read duplicated account.");
  // Reads the lock revision before and after six parallel OwnAccounts calls; an unchanged value
  // shows that stable reads never take the write lock.
  var before=await Run(ReadStart+"SELECT REVIZIE FROM PLATI_LOCKS WHERE ID=1;\nROLLBACK;\nQUIT;\n");string lockBefore=before.Single()["REVIZIE"];
  await Task.WhenAll(Enumerable.Range(0,6).Select(_=>OwnAccounts()));
  string lockAfter=(await Run(ReadStart+"SELECT REVIZIE FROM PLATI_LOCKS WHERE ID=1;\nROLLBACK;\nQUIT;\n")).Single()["REVIZIE"];
  if(lockBefore!=lockAfter)throw new Exception("Stable ledger reads acquired a write lock.");
  Console.WriteLine("PASS concurrent stable account/ledger reads perform no writes");
  // Saving with the last argument false must leave no RON bank account marked default, even though
  // the back-office account was the implicit fallback.
  var detectDefault=(await ManagedAccounts(null)).Single(x=>x.Id==current.Id);await SaveManagedAccount(null,detectDefault,detectDefault.Name,detectDefault.Bank,detectDefault.Kind,detectDefault.Opening,detectDefault.Since,true,detectDefault.Currency,false);
  if((await OwnAccounts()).Any(x=>x.Kind=="BANCA"&&x.Currency=="RON"&&x.IsDefault))throw new Exception("Editor failed to clear implicit BO fallback.");
  // Saving again with the last argument true must store an explicit default on the same account.
  var clearDefault=(await ManagedAccounts(null)).Single(x=>x.Id==current.Id);await SaveManagedAccount(null,clearDefault,clearDefault.Name,clearDefault.Bank,clearDefault.Kind,clearDefault.Opening,clearDefault.Since,true,clearDefault.Currency,true);
  if(!(await OwnAccounts()).Single(x=>x.Id==current.Id).IsDefault)throw new Exception("Editor failed to save implicit BO account.");
  Console.WriteLine("PASS account editor atomic save/default selection and deselection");
  await SaveDetectedBoAccounts(iban,"BANK TWO");
  if((await OwnAccounts()).Single(x=>x.CurrentBo).Bank!="BANK TWO")throw new Exception("BO bank changes not read.");
  await AddAccount(tag,"MANUAL","BANCA",0,DateTime.Today);var accs=await OwnAccounts();var manual=accs.Single(x=>x.Name==tag);accounts.Add(manual.Id);if(manual.FromBo)throw new Exception("Manual additional account incorrectly identified as BO.");
  // Making the manual account default must clear the default flag on the back-office account, so
  // only one RON bank default exists.
  await SetDefaultAccount(manual,true);var both=await OwnAccounts();if(both.Single(x=>x.Id==current.Id).IsDefault||!both.Single(x=>x.Id==manual.Id).IsDefault)throw new Exception("Manual implicit selection did not override BO default.");
  await SetDefaultAccount(manual,false);if((await OwnAccounts()).Any(x=>x.Kind=="BANCA"&&x.Currency=="RON"&&x.IsDefault))throw new Exception("Implicit deselection ignored.");
  // Defaults are kept per currency: after the EUR account is made default, the RON manual default
  // must remain, giving exactly two bank defaults.
  await SetDefaultAccount(manual,true);await SaveManagedAccount(null,null,tag+"EUR","EUR BANK","BANCA",0,DateTime.MinValue,true,"EUR",null);var eurAccount=(await OwnAccounts()).Single(x=>x.Name==tag+"EUR");accounts.Add(eurAccount.Id);await SetDefaultAccount(eurAccount,true);var defaults=(await OwnAccounts()).Where(x=>x.Kind=="BANCA"&&x.IsDefault).ToList();if(defaults.Count!=2)throw new Exception("RON/EUR default accounts were mixed.");
  long ronDoc=await SaveManual(new ManualInvoice(0,1,1,"TEST","intrare",tag,tag,DateTime.Today,DateTime.Today,DateTime.Today,100m,21m,"BO account fixture",false,false,"RON"));doc=ronDoc;
  int missing=await UnassignedPayments("RON");
  // One payment is saved with no firm account and one linked to the back-office account, so both
  // ways of attributing a payment to a ledger are covered.
  long legacy=await SavePayment(tag+"OLD",null,10m),assigned=await SavePayment(tag+"NEW",current.Id,20m);
  var movements=await Movements(current.Id);
  // Each payment must appear exactly once, and the tagged movements must sum to -30 (PLATA 10
  // becomes -10, PLATA 20 becomes -20).
  if(movements.Count(x=>x.Id==legacy)!=1||movements.Count(x=>x.Id==assigned)!=1||movements.Where(x=>x.Number.StartsWith(tag)).Sum(x=>x.Signed)!=-30m)throw new Exception("BO linked and saved-IBAN movements missing or duplicated.");
  if(await UnassignedPayments("RON")!=missing)throw new Exception("BO matched legacy act counted as unassigned.");
  if((await LoadPayment(legacy,1,"CONFIRMAT")).Request.FirmAccountId!=null)throw new Exception("Legacy confirmed header was rewritten.");
  // A changed IBAN must create a new CurrentBo account while the old account and its matched
  // history stay readable.
  await SaveDetectedBoAccounts(iban+"X","BANK THREE");
  var changedCurrent=(await OwnAccounts()).Single(x=>x.CurrentBo);accounts.Add(changedCurrent.Id);
  if(changedCurrent.Id==current.Id||!(await OwnAccounts()).Any(x=>x.Id==current.Id))throw new Exception("Changed BO IBAN overwrote historical account.");
  var historic=await Movements(current.Id);if(!historic.Any(x=>x.Id==legacy))throw new Exception("Historical BO account lost legacy movement.");
  Console.WriteLine("PASS default account selection/deselection and RON/EUR separation; BO account auto registration/reuse; live bank data; extra manual account; new and saved-IBAN ledger association; no double count; confirmed headers unchanged; changed IBAN retains history");
 }
 finally{string actIds=string.Join(",",acts.DefaultIfEmpty(0)),accountIds=string.Join(",",accounts.DefaultIfEmpty(0));
  // Rebuilds INSERT statements from the snapshot; the reader's "<null>" text is turned back into
  // SQL NULL.
  string restore=string.Join("\n",original.Select(x=>$"INSERT INTO PARAMETRI(COD,VALOARE) VALUES({Q(x["COD"])},{(x["VALOARE"]=="<null>"?"NULL":Q(x["VALOARE"]))});"));
  string restoreMarkers=string.Join("\n",originalMarkers.Select(x=>$"INSERT INTO PLATI_SETARI(CHEIE,VALOARE) VALUES({Q(x["CHEIE"])},{Q(x["VALOARE"])});"));
  // A single transaction removes the audit rows, allocations, acts, document and accounts created
  // here, then replaces all marker and parameter rows with the snapshot. Empty id lists were
  // joined as 0, so the IN clauses stay valid.
  await Run(Begin.Replace("SET TERM ^ ;\n","")+$"DELETE FROM PLATI_AUDIT WHERE (OBIECT='PLATI_ACTE' AND OBIECT_ID IN({actIds})) OR (OBIECT='PLATI_DOCUMENTE' AND OBIECT_ID={doc}) OR (OBIECT='PLATI_CONTURI' AND OBIECT_ID IN({accountIds}));DELETE FROM PLATI_ALOCARI WHERE ACT_ID IN({actIds});DELETE FROM PLATI_ACTE WHERE ID IN({actIds});DELETE FROM PLATI_DOCUMENTE WHERE ID={doc};DELETE FROM PLATI_CONTURI WHERE ID IN({accountIds});DELETE FROM PLATI_SETARI WHERE CHEIE STARTING WITH 'BO.CONT_FIRMA.' OR CHEIE STARTING WITH 'CONT.IMPLICIT.';{restoreMarkers} DELETE FROM PARAMETRI WHERE COD IN('SOC_CONT','SOC_BANCA');{restore} COMMIT;\nQUIT;\n");}
 }
 /// <summary>
 /// Registers the back-office account first, then lists company accounts ordered by kind, name and
 /// id. Null name or bank becomes empty, and an unparseable opening date becomes DateTime.MinValue.
 /// All flags start false and are set by MarkBoAccounts.
 /// </summary>
 public async Task<List<OwnAccount>> OwnAccounts()
 {var bo=await EnsureBoOwnAccount();var r=await Run(ReadStart+"SELECT ID,CONT,BANCA,TIP_CONT,SOLD_INITIAL,DATA_SOLD,ACTIV,REVIZIE,MONEDA FROM PLATI_CONTURI WHERE ESTE_FIRMA=1 ORDER BY TIP_CONT,CONT,ID;\nROLLBACK;\nQUIT;\n");return await MarkBoAccounts(r.Select(x=>new OwnAccount(long.Parse(x["ID"]),x["CONT"]=="<null>"?"":x["CONT"],x["BANCA"]=="<null>"?"":x["BANCA"],x["TIP_CONT"],decimal.Parse(x[OpeningSeries],CultureInfo.InvariantCulture),DateTime.TryParse(x["DATA_SOLD"],CultureInfo.InvariantCulture,out var d)?d:DateTime.MinValue,x["ACTIV"]=="1",int.Parse(x["REVIZIE"]),false,x["MONEDA"],false,false,false)).ToList(),bo);}
 /// <summary>
 /// Validates before any SQL runs. The opening balance needs at most two decimals, so 10.005 is
 /// rejected because rounding it changes the value, and kind must be CASA or BANCA.
 /// </summary>
 public Task AddAccount(string name,string bank,string kind,decimal opening,DateTime since,bool rollback=false)
 {if(string.IsNullOrWhiteSpace(name)||name.Length>100||bank.Length>100||(kind!="CASA"&&kind!="BANCA")||decimal.Round(opening,2)!=opening)throw new Exception("Date cont invalide.");
 // Accounts created here are always RON. A name already used by a company account raises
 // PLATI_VALIDATION, and rollback true runs the whole block as a dry run.
 return Run(Begin+$"EXECUTE BLOCK AS DECLARE VARIABLE A BIGINT; BEGIN IF(EXISTS(SELECT 1 FROM PLATI_CONTURI WHERE ESTE_FIRMA=1 AND CONT={Q(name)})) THEN EXCEPTION PLATI_VALIDATION 'Account already exists'; INSERT INTO PLATI_CONTURI(ESTE_FIRMA,CONT,BANCA,TIP_CONT,MONEDA,SOLD_INITIAL,DATA_SOLD) VALUES(1,{Q(name)},{Q(bank)},{Q(kind)},'RON',{N(opening)},DATE '{since:yyyy-MM-dd}') RETURNING ID INTO :A; INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) VALUES(CURRENT_USER,'PLATI_CONTURI',:A,'CREARE',{Q($"{kind}; {name}; opening {N(opening)}; {since:yyyy-MM-dd}")}); END^\nSET TERM ; ^\n{(rollback?"ROLLBACK":"COMMIT")};\nQUIT;\n");}
 /// <summary>
 /// A null direction lists every order, newest first. The LEFT JOIN keeps orders whose account row
 /// is gone; their account id parses to 0 and their currency comes from V.
 /// </summary>
 public async Task<List<CashOrder>> Orders(string? direction=null)
 {if(direction!=null&&direction!="PLATA"&&direction!="INCASARE")throw new Exception("Sens invalid.");return(await Run(ReadStart+"SELECT D.ID,D.DATA_ACT,D.NUMAR,D.SENS,D.NUME_PERSOANA,D.VALOARE,D.CONT_ID,D.EXPLICATII,D.ANULAT,D.REVIZIE,C.MONEDA FROM PLATI_DISPOZITII D LEFT JOIN PLATI_CONTURI C ON C.ID=D.CONT_ID"+(direction==null?"":" WHERE D.SENS='"+direction+"'")+" ORDER BY D.DATA_ACT DESC,D.ID DESC;\nROLLBACK;\nQUIT;\n")).Select(x=>new CashOrder(long.Parse(x["ID"]),DateTime.Parse(x["DATA_ACT"],CultureInfo.InvariantCulture),V(x,"NUMAR"),x["SENS"],V(x,"NUME_PERSOANA"),decimal.Parse(x["VALOARE"],CultureInfo.InvariantCulture),long.TryParse(x["CONT_ID"],out var a)?a:0,V(x,"EXPLICATII"),x["ANULAT"]=="1",int.Parse(x["REVIZIE"]),V(x,"MONEDA"))).ToList();}
 /// <summary>
 /// Records a cash payment or receipt order together with its legal classification, checking cash
 /// limits when the account is a cash account.
 /// </summary>
 public async Task AddOrder(DateTime date,string number,string direction,string person,decimal amount,long account,string explanation,bool rollback=false,string currency="RON",string legalKind="PF",int? legalPartner=null,string? legalIdentity=null)
 {
  // Accepts only the six known legal kinds, and GOODS also needs a positive partner id.
  CurrencyRules.Require(currency);if(legalKind!="PF"&&legalKind!="GOODS"&&legalKind!="ADVANCE"&&legalKind!="TRANSFER"&&legalKind!="SALARIU"&&legalKind!="LOAN"||(legalKind=="GOODS"&&(legalPartner==null||legalPartner<=0)))throw new Exception("Date dispozitie invalide.");
  // Amounts must be positive, have at most two decimals and stay within the 18-digit maximum.
  // EnsureCashBoMetadata runs before the write block.
  if((direction!="PLATA"&&direction!="INCASARE")||amount<=0||amount>9999999999999999.99m||account<=0||decimal.Round(amount,2)!=amount||string.IsNullOrWhiteSpace(number)||number.Length>40||person.Length>100||explanation.Length>1000)throw new Exception("Date dispozitie invalide.");await EnsureCashBoMetadata();
  // Inside one locked block, the order must pass these checks in turn: the lock row exists, and
  // the account is an active company account in the same currency whose opening date is not after
  // the order date. A GOODS partner must still exist, a cash account must pass CashCheckSql with
  // the partner category, NORMAL for ADVANCE or PF otherwise, and there must be no live duplicate
  // with the same account, direction, number and date. After the insert, the kind, identity and
  // partner are stored under CASH.ORDER.<id> settings keys.
  await Run(Begin+$"EXECUTE BLOCK AS DECLARE VARIABLE A BIGINT; DECLARE VARIABLE CASH_FAIL INTEGER; BEGIN IF(NOT EXISTS(SELECT 1 FROM PLATI_LOCKS WHERE ID=1)) THEN EXCEPTION PLATI_VALIDATION 'Missing PLATI lock row';UPDATE PLATI_LOCKS SET REVIZIE=REVIZIE+1 WHERE ID=1; IF (NOT EXISTS(SELECT 1 FROM PLATI_CONTURI WHERE ID={account} AND ESTE_FIRMA=1 AND ACTIV=1 AND MONEDA={Q(currency)} AND (DATA_SOLD IS NULL OR DATA_SOLD<=DATE '{date:yyyy-MM-dd}'))) THEN EXCEPTION PLATI_VALIDATION 'Invalid account/currency or movement before opening date'; {(legalKind=="GOODS" ? $"IF(NOT EXISTS(SELECT 1 FROM PARTENERI WHERE ID_PARTENER={legalPartner})) THEN EXCEPTION PLATI_VALIDATION 'Partner no longer exists'; " : "")}IF(EXISTS(SELECT 1 FROM PLATI_CONTURI WHERE ID={account} AND TIP_CONT='CASA')) THEN BEGIN {CashCheckSql(date,amount,currency,direction=="PLATA",legalKind=="GOODS"?CashCategory(legalPartner!.Value.ToString(CultureInfo.InvariantCulture)):legalKind=="ADVANCE"?"'NORMAL'":"'PF'",CashLimits.Identity(legalIdentity??person),legalPartner?.ToString(CultureInfo.InvariantCulture)??"0",0L,legalKind,false)} END IF(EXISTS(SELECT 1 FROM PLATI_DISPOZITII WHERE CONT_ID={account} AND SENS='{direction}' AND NUMAR={Q(number)} AND DATA_ACT=DATE '{date:yyyy-MM-dd}' AND ANULAT=0)) THEN EXCEPTION PLATI_VALIDATION 'Duplicate disposition'; INSERT INTO PLATI_DISPOZITII(DATA_ACT,NUMAR,SENS,NUME_PERSOANA,VALOARE,CONT_ID,EXPLICATII) VALUES(DATE '{date:yyyy-MM-dd}',{Q(number)},'{direction}',{Q(person)},{N(amount)},{account},{Q(explanation)}) RETURNING ID INTO :A; UPDATE OR INSERT INTO PLATI_SETARI(CHEIE,VALOARE) VALUES('CASH.ORDER.'||CAST(:A AS VARCHAR(20))||'.KIND',{Q(legalKind)}) MATCHING(CHEIE);UPDATE OR INSERT INTO PLATI_SETARI(CHEIE,VALOARE) VALUES('CASH.ORDER.'||CAST(:A AS VARCHAR(20))||'.IDENTITY',{(legalPartner.HasValue?CashEntity(legalPartner.Value.ToString(CultureInfo.InvariantCulture)):Q(CashIdentity(CashLimits.Identity(legalIdentity??person))))}) MATCHING(CHEIE);UPDATE OR INSERT INTO PLATI_SETARI(CHEIE,VALOARE) VALUES('CASH.ORDER.'||CAST(:A AS VARCHAR(20))||'.PARTNER',{Q(legalPartner?.ToString(CultureInfo.InvariantCulture)??"")}) MATCHING(CHEIE); INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) VALUES(CURRENT_USER,'PLATI_DISPOZITII',:A,'CREARE',{Q($"{direction}; {N(amount)} {currency}; account={account}")}); END^\nSET TERM ; ^\n{(rollback?"ROLLBACK":"COMMIT")};\nQUIT;\n");
 }
 /// <summary>
 /// Optimistic concurrency: cancelling fails unless the order is still live at the caller's
 /// revision, and incrementing REVIZIE makes any other stale copy fail the same check.
 /// </summary>
 public Task CancelOrder(CashOrder order){return Run(Begin+$"EXECUTE BLOCK AS BEGIN IF(NOT EXISTS(SELECT 1 FROM PLATI_DISPOZITII WHERE ID={order.Id} AND REVIZIE={order.Revision} AND ANULAT=0)) THEN EXCEPTION PLATI_VALIDATION 'Disposition changed; refresh list'; UPDATE PLATI_DISPOZITII SET ANULAT=1,REVIZIE=REVIZIE+1 WHERE ID={order.Id}; INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE) VALUES(CURRENT_USER,'PLATI_DISPOZITII',{order.Id},'ANULARE'); END^\nSET TERM ; ^\nCOMMIT;\nQUIT;\n");}
 /// <summary>
 /// The ledger is live orders plus confirmed acts, either linked to the account or matched by the
 /// inferred back-office predicate. Receipts are positive and everything else negative. Acts of
 /// type 3 or 4 on bank accounts are dated by DATA_SCAD, and rows are ordered by date, source and
 /// id.
 /// </summary>
 public async Task<List<LedgerMovement>> Movements(long account){string bo=InferredBoAccount("G","C");var r=await Run(ReadStart+$"SELECT DATA_ACT,'DISPOZITIE' AS SURSA,ID,NUMAR,EXPLICATII,CASE WHEN SENS='INCASARE' THEN VALOARE ELSE -VALOARE END AS SUMA FROM PLATI_DISPOZITII WHERE CONT_ID={account} AND ANULAT=0 UNION ALL SELECT CASE WHEN G.TIP_ACT IN(3,4) AND C.TIP_CONT='BANCA' THEN G.DATA_SCAD ELSE G.DATA_ACT END AS DATA_ACT,'ACT' AS SURSA,G.ID,G.NUMAR,G.EXPLICATII,CASE WHEN G.SENS='INCASARE' THEN G.VALOARE ELSE -G.VALOARE END AS SUMA FROM PLATI_ACTE G JOIN PLATI_CONTURI C ON C.ID={account} WHERE (G.CONT_FIRMA_ID={account} OR {bo}) AND G.STARE='CONFIRMAT' ORDER BY 1,2,3;\nROLLBACK;\nQUIT;\n");return r.Select(x=>new LedgerMovement(DateTime.Parse(x["DATA_ACT"],CultureInfo.InvariantCulture),x["SURSA"],long.Parse(x["ID"]),x["NUMAR"]=="<null>"?"":x["NUMAR"],x["EXPLICATII"]=="<null>"?"":x["EXPLICATII"],decimal.Parse(x["SUMA"],CultureInfo.InvariantCulture))).ToList();}
 /// <summary>
 /// Counts confirmed acts in the currency that have no saved account and match no account through
 /// the inferred predicate, excluding type 7 SOLD_INITIAL rows.
 /// </summary>
 public async Task<int> UnassignedPayments(string currency="RON"){CurrencyRules.Require(currency);var r=await Run(ReadStart+$"SELECT COUNT(*) AS CNT FROM PLATI_ACTE WHERE MONEDA={Q(currency)} AND STARE='CONFIRMAT' AND CONT_FIRMA_ID IS NULL AND NOT EXISTS(SELECT 1 FROM PLATI_CONTURI BC WHERE {InferredBoAccount("PLATI_ACTE","BC")}) AND NOT(TIP_ACT=7 AND SERIE='SOLD_INITIAL');\nROLLBACK;\nQUIT;\n");return int.Parse(r.Single()["CNT"]);}
}

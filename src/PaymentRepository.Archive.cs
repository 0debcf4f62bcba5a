/*
 * Runs payment, archive and delivery-note link operations against the accounting database by
 * building Firebird-style scripts and passing them to Run, which returns each selected row as a
 * column-to-text map. Null columns come back as the literal text "<null>", and numbers are parsed
 * with the invariant culture. ArchiveDocuments and LinkDocuments produce the records that
 * SetArchived and SaveAvizLink take back in. SetArchived uses the Archived and Revision values
 * carried in a record to refuse a write when the row has changed since it was read. The two test
 * methods create their own data, check results through the public methods, and delete what they
 * created in a finally block.
 */
using System.Data;
using System.Drawing.Printing;
using System.Globalization;
using System.Text.Json;
#pragma warning disable CA1416
namespace Plati;
sealed partial class PaymentRepository
{
    /// <summary>
    /// Runs only against the synthetic fixture database, because it writes to real tables and
    /// assumes that delivery note 1 and invoice 2 exist in the back-office data.
    /// </summary>
    public async Task TestAdvancedFeatures()
    {
        if(!boDatabase.EndsWith(@"\Tests\AvizFixture.fdb",StringComparison.OrdinalIgnoreCase)) throw new Exception("Advanced tests require synthetic fixture.");
        // The tag is unique on every run, so the account and act it creates can be found again by
        // name or number. The ids stay 0 until each record is created, so the cleanup can run
        // whatever step fails.
        long doc=0,act=0,account=0,link=0,linkAudit=0;string tag="ADV-"+Guid.NewGuid().ToString("N");
        // Records which of back-office documents 1 and 2 already had local rows before the test
        // ran, so the cleanup removes only the rows this run created.
        var existing=(await Run("SET BAIL ON;\nSET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;\nSELECT BO_INTRGEN_ID AS ID FROM PLATI_DOCUMENTE WHERE BO_INTRGEN_ID IN(1,2);\nROLLBACK;\nQUIT;\n")).Select(x=>int.Parse(x["ID"])).ToHashSet();
        try{
            await SaveManagedAccount(null,null,tag,"TEST","BANCA",0,DateTime.Today,true,"RON");
            var own=await OwnAccounts();account=own.Single(x=>x.Name==tag).Id;
            // A manual incoming document with base 100 and VAT 21, so its total is 121.
            doc=await SaveManual(new(0,1,1,"TEST","intrare","ADV",tag,DateTime.Today,DateTime.Today,DateTime.Today,100,21,"Advanced report test",false,false,"RON"));
            // A 200 payment that allocates 121 to the manual document, which is referenced by its
            // id negated. This leaves 200-121=79 unallocated, which the advance report must show
            // as Rest.
            var req=new PaymentRequest(1,2,"ADV",tag,DateTime.Today,DateTime.Today,200,"Advanced test","","",tag,"TEST",true,new(){new(-doc,121,121,"RON")},account,"PLATA",null,"RON");
            await Save(req,false);
            var rows=await List(1,"PLATA","RON");
            act=long.Parse(rows.Single(x=>x["NUMAR"]==tag)["ID"]);
            var rep=await DetailedReport(DetailedReportKind.Advances,"PLATA",DateTime.Today,DateTime.Today,false);
            var r=rep.Master.Rows.Cast<DataRow>().Single(x=>(long)x["Cheie"]==act);
            if((decimal)r["Rest"]!=79m || rep.Details.Rows.Cast<DataRow>().Count(x=>(long)x["Cheie"]==act)!=1) throw new Exception("Advance amount/detail incorrect.");
            // The same advance, queried over tomorrow and the day after, must not appear, which
            // proves the report filters by date.
            if((await DetailedReport(DetailedReportKind.Advances,"PLATA",DateTime.Today.AddDays(1),DateTime.Today.AddDays(2),false)).Master.Rows.Cast<DataRow>().Any(x=>(long)x["Cheie"]==act)) throw new Exception("Advance date interval ignored.");
            if((await Integrity()).Rows.Cast<DataRow>().Any(x=>(string)x["NIVEL"]=="EROARE")) throw new Exception("Valid state reported inconsistent.");
            // Corrupts the act total and the document partner, runs the integrity query, then
            // rolls back, all inside one transaction. Removing the SET TERM line lets these plain
            // statements end with semicolons.
            var bad=await Run(Begin.Replace("SET TERM ^ ;\n","")+$"UPDATE PLATI_ACTE SET VALOARE=1 WHERE ID={act};\nUPDATE PLATI_DOCUMENTE SET BO_PARTENER_ID=2 WHERE ID={doc};\n"+IntegritySql()+"\nROLLBACK;\nQUIT;\n");
            if(!bad.Any(x=>x["COD"]=="TOTAL_ACT" && x["ID"]==act.ToString()) || !bad.Any(x=>x["COD"]=="SENS_ALOCARE")) throw new Exception("Injected inconsistency not detected.");
            // The act amount must still be 200, which proves the injected changes were rolled
            // back.
            if((await LoadPayment(act,1,"CONFIRMAT")).Request.Amount!=200) throw new Exception("Integrity injection was not rolled back.");
            var avizes=await LinkDocuments(true);var aviz=avizes.Single(x=>x.Id==1);
            var invoices=await LinkDocuments(false);var inv=invoices.Single(x=>x.Id==2);
            // Links the whole value of delivery note 1 to invoice 2, so the note should report as
            // closed with Rest 0.
            await SaveAvizLink(aviz,inv,aviz.Value,false);
            // The audit row id is kept apart from the link id, because link is reset to 0 once
            // removed, and the audit entry still has to be deleted.
            var links=await AvizLinks();link=links.Single(x=>x.Aviz==1&&x.Invoice==2).Id;linkAudit=link;
            rep=await DetailedReport(DetailedReportKind.Avizes,"PLATA",DateTime.Parse(aviz.Date),DateTime.Parse(aviz.Date),false);
            r=rep.Master.Rows.Cast<DataRow>().Single(x=>(long)x["Cheie"]==1);
            if((string)r["Stare"]!="INCHIS" || (decimal)r["PLATI_rendezett"]!=aviz.Value || (decimal)r["Rest"]!=0 || rep.Details.Rows.Cast<DataRow>().Count(x=>(long)x["Cheie"]==1)!=1) throw new Exception("Closed aviz report incorrect.");
            var invRep=await DetailedReport(DetailedReportKind.AvizInvoices,"PLATA",DateTime.Parse(inv.Date),DateTime.Parse(inv.Date),false);
            if(!invRep.Master.Rows.Cast<DataRow>().Any(x=>(long)x["Cheie"]==2&&(decimal)x["PLATI_rendezett"]==aviz.Value) || !invRep.Details.Rows.Cast<DataRow>().Any(x=>(long)x["Cheie"]==2&&(string)x["Referinta"]=="1")) throw new Exception("Closing invoice report lost aviz detail.");
            // After removal link is 0, so the cleanup's delete by that id matches nothing.
            links=await AvizLinks();await RemoveAvizLink(links.Single(x=>x.Id==link));link=0;
            // A very wide date range, so the delivery note is found whatever its date.
            rep=await DetailedReport(DetailedReportKind.Avizes,"PLATA",new(1900,1,1),new(2100,1,1),false);
            if(!rep.Master.Rows.Cast<DataRow>().Any(x=>(long)x["Cheie"]==1&&(string)x["Stare"]=="NEINCHIS")) throw new Exception("Unlinked aviz still closed in report.");
            // Cancels the act at revision 1 and checks that it no longer appears in the advance
            // report when the last flag is true.
            await Cancel(act,1);if((await DetailedReport(DetailedReportKind.Advances,"PLATA",DateTime.Today,DateTime.Today,true)).Master.Rows.Cast<DataRow>().Any(x=>(long)x["Cheie"]==act)) throw new Exception("Cancelled act is an advance.");
            Console.WriteLine("PASS advance/date/details; closed/open aviz and closing invoice reports; integrity detects inconsistent amount/partner; rollback leaves valid data");
        }finally{await Run(Begin.Replace("SET TERM ^ ;\n","")+$"DELETE FROM PLATI_AVIZ_FACTURA WHERE ID={link};\nDELETE FROM PLATI_AUDIT WHERE (OBIECT='PLATI_ACTE' AND OBIECT_ID={act}) OR (OBIECT='PLATI_DOCUMENTE' AND OBIECT_ID={doc}) OR (OBIECT='PLATI_CONTURI' AND OBIECT_ID={account}) OR (OBIECT='PLATI_AVIZ_FACTURA' AND OBIECT_ID={linkAudit});\nDELETE FROM PLATI_ALOCARI WHERE ACT_ID={act};\nDELETE FROM PLATI_ACTE WHERE ID={act};\nDELETE FROM PLATI_DOCUMENTE WHERE ID={doc};\nDELETE FROM PLATI_CONTURI WHERE ID={account};\n"+string.Join("\n",new[]{1,2}.Where(id=>!existing.Contains(id)).Select(id=>$"DELETE FROM PLATI_DOCUMENTE WHERE BO_INTRGEN_ID={id} AND NOT EXISTS(SELECT 1 FROM PLATI_AVIZ_FACTURA A WHERE A.AVIZ_ID=PLATI_DOCUMENTE.ID OR A.FACTURA_ID=PLATI_DOCUMENTE.ID) AND NOT EXISTS(SELECT 1 FROM PLATI_ALOCARI A WHERE A.DOCUMENT_ID=PLATI_DOCUMENTE.ID);"))+"\nCOMMIT;\nQUIT;\n");}
    }
    /// <summary>
    /// Lists local invoice rows that come from the back office or were entered by hand, leaving out
    /// excluded rows. PAID counts only allocations from confirmed acts, ordered by date then id.
    /// </summary>
    public async Task<List<ArchiveDocument>> ArchiveDocuments()
    {
        string sql="SET BAIL ON;\nSET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;\n"+
        "SELECT P.NUME AS PARTNER_NAME,D.ID,D.MONEDA,D.BO_INTRGEN_ID,D.SURSA,D.REVIZIE,D.TIP,D.BO_PARTENER_ID,D.SERIE,D.NUMAR,D.DATA_DOC,D.VALOARE_SNAPSHOT,D.ARHIVAT,COALESCE((SELECT SUM(A.VALOARE) FROM PLATI_ALOCARI A JOIN PLATI_ACTE G ON G.ID=A.ACT_ID WHERE A.DOCUMENT_ID=D.ID AND G.STARE='CONFIRMAT'),0) AS PAID "+
        "FROM PLATI_DOCUMENTE D LEFT JOIN PARTENERI P ON P.ID_PARTENER=D.BO_PARTENER_ID WHERE D.SUBTIP='factura' AND (D.BO_INTRGEN_ID IS NOT NULL OR D.SURSA='MANUAL') AND D.EXCLUS=0 ORDER BY D.DATA_DOC,D.ID;\nROLLBACK;\nQUIT;\n";
        // Manual rows have no back-office id, so a value that fails to parse becomes 0.
        return (await Run(sql)).Select(x=>new ArchiveDocument(long.Parse(x["ID"]),int.TryParse(x["BO_INTRGEN_ID"],out int b)?b:0,int.Parse(x["BO_PARTENER_ID"]),x["SERIE"]=="<null>"?"":x["SERIE"],x["NUMAR"],DateTime.Parse(x["DATA_DOC"],CultureInfo.InvariantCulture),decimal.Parse(x["VALOARE_SNAPSHOT"],CultureInfo.InvariantCulture),decimal.Parse(x["PAID"],CultureInfo.InvariantCulture),x["ARHIVAT"]=="1",x["SURSA"],int.Parse(x["REVIZIE"]),x["TIP"],x["PARTNER_NAME"]=="<null>"?"":x["PARTNER_NAME"],x["MONEDA"])).ToList();
    }
    public Task SetArchived(ArchiveDocument doc,bool archived)
    {
        // Opens the execute block and aborts unless the row still matches the caller's snapshot:
        // archive flag, value, revision, source and partner. Any concurrent edit raises the
        // refresh message.
        string guard=$"EXECUTE BLOCK AS DECLARE VARIABLE A BIGINT; DECLARE VARIABLE V DECIMAL(18,2); DECLARE VARIABLE P DECIMAL(18,2); BEGIN IF (NOT EXISTS(SELECT 1 FROM PLATI_DOCUMENTE WHERE ID={doc.Id} AND ARHIVAT={(doc.Archived?1:0)} AND VALOARE_SNAPSHOT={N(doc.Value)} AND REVIZIE={doc.Revision} AND EXCLUS=0 AND SURSA={Q(doc.Source)} AND BO_PARTENER_ID={doc.Partner})) THEN EXCEPTION PLATI_VALIDATION 'Document changed; refresh archive';\n";
        // Runs only when archiving. It recomputes the invoice total from its source (the manual
        // base plus VAT, or the back-office total plus VAT) and requires it to equal the snapshot.
        // Confirmed allocations in the matching direction must sum to that total: INCASARE for
        // iesire/storno, PLATA otherwise. For example, a 121 invoice with 121 paid passes, but one
        // with 100 paid fails. No draft act may reference it.
        string check=archived?$"{(doc.Source=="MANUAL"?$"V=NULL; SELECT BAZA+TVA FROM PLATI_DOCUMENTE WHERE ID={doc.Id} AND SURSA='MANUAL' AND TIP IN('intrare','retur','iesire','storno') AND MONEDA IN('RON','EUR') INTO :V;":$"V=NULL; SELECT IG.VALOARE_PINT_TOT+IG.TVA_PINT_TOT FROM INTRARI_GEN IG JOIN TIPURI_DOCUMENT T ON T.ID_TIPDOC=IG.ID_TIPDOC WHERE IG.ID_INTRGEN={doc.BoId} AND IG.ID_PARTENER={doc.Partner} AND IG.IS_VALID='da' AND T.SUBTIP='factura' INTO :V;")} IF(V IS NULL OR V<>{N(doc.Value)}) THEN EXCEPTION PLATI_VALIDATION 'Source invoice changed'; SELECT COALESCE(SUM(L.VALOARE),0) FROM PLATI_ALOCARI L JOIN PLATI_ACTE G ON G.ID=L.ACT_ID WHERE L.DOCUMENT_ID={doc.Id} AND G.STARE='CONFIRMAT' AND G.SENS='{(doc.Type is "iesire" or "storno"?"INCASARE":"PLATA")}' INTO :P; IF(P<>V) THEN EXCEPTION PLATI_VALIDATION 'Only fully settled invoices can be archived'; IF(EXISTS(SELECT 1 FROM PLATI_ALOCARI L JOIN PLATI_ACTE G ON G.ID=L.ACT_ID WHERE L.DOCUMENT_ID={doc.Id} AND G.STARE='CIORNA')) THEN EXCEPTION PLATI_VALIDATION 'Invoice still referenced by a draft';\n":"";
        // Every step runs in one transaction and bumps REVIZIE. Restoring un-archives every
        // archived act allocated to this invoice. Archiving marks only confirmed acts that are
        // fully allocated and whose documents are all archived. The invoice counts as archived
        // here because it was updated just before. A 200 act with only 121 allocated stays active.
        return Run(Begin+guard+check+$"UPDATE PLATI_DOCUMENTE SET ARHIVAT={(archived?1:0)},REVIZIE=REVIZIE+1 WHERE ID={doc.Id}; INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE) VALUES(CURRENT_USER,'PLATI_DOCUMENTE',{doc.Id},'{(archived?"ARHIVARE":"RESTAURARE")}');\n"+(!archived?$"FOR SELECT G.ID FROM PLATI_ACTE G WHERE G.ARHIVAT=1 AND EXISTS(SELECT 1 FROM PLATI_ALOCARI WHERE ACT_ID=G.ID AND DOCUMENT_ID={doc.Id}) INTO :A DO BEGIN UPDATE PLATI_ACTE SET ARHIVAT=0,REVIZIE=REVIZIE+1 WHERE ID=:A; INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE) VALUES(CURRENT_USER,'PLATI_ACTE',:A,'RESTAURARE'); END\n":$"FOR SELECT G.ID FROM PLATI_ACTE G WHERE G.STARE='CONFIRMAT' AND G.ARHIVAT=0 AND EXISTS(SELECT 1 FROM PLATI_ALOCARI WHERE ACT_ID=G.ID AND DOCUMENT_ID={doc.Id}) AND G.VALOARE=(SELECT COALESCE(SUM(COALESCE(VALOARE_ACT,VALOARE)),0) FROM PLATI_ALOCARI WHERE ACT_ID=G.ID) AND NOT EXISTS(SELECT 1 FROM PLATI_ALOCARI L JOIN PLATI_DOCUMENTE D ON D.ID=L.DOCUMENT_ID WHERE L.ACT_ID=G.ID AND D.ARHIVAT=0) INTO :A DO BEGIN UPDATE PLATI_ACTE SET ARHIVAT=1,REVIZIE=REVIZIE+1 WHERE ID=:A; INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE) VALUES(CURRENT_USER,'PLATI_ACTE',:A,'ARHIVARE'); END\n")+"END^\nSET TERM ; ^\nCOMMIT;\nQUIT;\n");
    }
    public async Task TestArchive()
    {
        // Picks an unpaid back-office incoming invoice with a positive value that has no local
        // archive row yet, and builds a payment for its full value.
        var docs=await new BoReader(boDatabase,boUser,boPassword).Load();var existing=await ArchiveDocuments();var source=docs.First(x=>x.Type=="intrare"&&x.Value>0&&x.Paid==0&&!existing.Any(d=>d.BoId==x.Id));long act=0,local=0;var req=new PaymentRequest(source.Partner,1,"TEST",Guid.NewGuid().ToString("N"),DateTime.Today,DateTime.Today,source.Value,"Archive test","","","","",true,new(){new(source.Id,source.Value,source.Value,"RON")});
        // Saving the payment creates the local invoice row, whose id is kept for cleanup. After
        // archiving, the invoice must drop out of the back-office active list.
        try{await Save(req,false);var row=(await List(source.Partner,"PLATA")).Single(x=>x["NUMAR"]==req.Number);act=long.Parse(row["ID"]);var arch=await ArchiveDocuments();var doc=arch.Single(x=>x.BoId==source.Id);local=doc.Id;await SetArchived(doc,true);if((await new BoReader(boDatabase,boUser,boPassword).Load()).Any(x=>x.Id==source.Id))throw new Exception("Archived invoice still in active list.");
        // Cancelling the archived payment at revision 2 must fail with the "Payment changed"
        // error.
        bool rejected=false;try{await Cancel(act,2);}catch(Exception ex)when(ex.Message.Contains("Payment changed"))
        {rejected=true;}if(!rejected)throw new Exception("Archived payment cancellation accepted.");
        // Reloads the archive list so SetArchived gets the current revision. A stale record would
        // trip the guard.
        arch=await ArchiveDocuments();await SetArchived(arch.Single(x=>x.Id==doc.Id),false);if(!(await new BoReader(boDatabase,boUser,boPassword).Load()).Any(x=>x.Id==source.Id))throw new Exception("Restored invoice not in active list.");
        // Cancels with the act's current revision, after which the invoice is no longer fully
        // settled and archiving must be refused.
        var paymentRows=await List(source.Partner,"PLATA");var fresh=paymentRows.Single(x=>x["ID"]==act.ToString());await Cancel(act,int.Parse(fresh["REVIZIE"]));bool unpaid=false;try{arch=await ArchiveDocuments();await SetArchived(arch.Single(x=>x.Id==doc.Id),true);}catch(Exception ex)when(ex.Message.Contains("fully settled"))
        {unpaid=true;}if(!unpaid)throw new Exception("Unpaid invoice archived.");
        // Cleanup runs only if the act was created, because local is set only after the act
        // exists. It also bumps the row 1 revision in PLATI_LOCKS within the same snapshot
        // transaction.
        Console.WriteLine("PASS archive/restore; settled check; archived payment protected");}finally{if(act>0)await Run($"SET BAIL ON;\nSET AUTODDL OFF;\nROLLBACK;\nSET TRANSACTION READ WRITE WAIT ISOLATION LEVEL SNAPSHOT;\nUPDATE PLATI_LOCKS SET REVIZIE=REVIZIE+1 WHERE ID=1;\nDELETE FROM PLATI_AUDIT WHERE (OBIECT='PLATI_ACTE' AND OBIECT_ID={act}) OR (OBIECT='PLATI_DOCUMENTE' AND OBIECT_ID={local});\nDELETE FROM PLATI_ALOCARI WHERE ACT_ID={act};\nDELETE FROM PLATI_ACTE WHERE ID={act};\nDELETE FROM PLATI_DOCUMENTE WHERE ID={local};\nCOMMIT;\nQUIT;\n");}
    }
    /// <summary>
    /// Lists valid back-office incoming delivery notes (aviz true) or invoices (aviz false) in RON
    /// or with no currency, optionally for one partner.
    /// </summary>
    public async Task<List<LinkDocument>> LinkDocuments(bool aviz,int? partner=null)
    {
        // Chooses which side of a link to sum. For delivery notes the join is on AVIZ_ID, and for
        // invoices on FACTURA_ID.
        string relation=aviz?"A.AVIZ_ID=D.ID":"A.FACTURA_ID=D.ID";
        string sql="SET BAIL ON;\nSET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;\n"+
            "SELECT IG.ID_INTRGEN AS ID,IG.ID_PARTENER AS PARTNER,P.NUME AS PARTNER_NAME,IG.SERIE_DOC AS SERIE,IG.NUMAR_DOC AS NR,IG.DATA_DOC AS DATA_DOC,IG.VALOARE_PINT_TOT+IG.TVA_PINT_TOT AS VALOARE,"+
            $"COALESCE((SELECT SUM(A.VALOARE) FROM PLATI_AVIZ_FACTURA A JOIN PLATI_DOCUMENTE D ON {relation} WHERE D.BO_INTRGEN_ID=IG.ID_INTRGEN),0) AS LINKED "+
            "FROM INTRARI_GEN IG JOIN PARTENERI P ON P.ID_PARTENER=IG.ID_PARTENER JOIN TIPURI_DOCUMENT TD ON TD.ID_TIPDOC=IG.ID_TIPDOC "+
            "WHERE IG.IS_VALID='da' AND (IG.ID_VALUTA IS NULL OR EXISTS(SELECT 1 FROM VALUTE V WHERE V.ID_VALUTA=IG.ID_VALUTA AND V.PRESCURTARE='RON')) AND TD.TIP='intrare' AND TD.SUBTIP='"+(aviz?"aviz":"factura")+"'"+(partner==null?"":$" AND IG.ID_PARTENER={partner.Value}")+" ORDER BY P.NUME,IG.DATA_DOC,IG.ID_INTRGEN;\nROLLBACK;\nQUIT;\n";
        // The date is kept as the raw text, and callers parse it when they need a DateTime.
        return (await Run(sql)).Select(x=>new LinkDocument(int.Parse(x["ID"]),int.Parse(x["PARTNER"]),x["PARTNER_NAME"],x["SERIE"]=="<null>"?"":x["SERIE"],x["NR"],x["DATA_DOC"],decimal.Parse(x["VALOARE"],CultureInfo.InvariantCulture),decimal.Parse(x["LINKED"],CultureInfo.InvariantCulture))).ToList();
    }
}

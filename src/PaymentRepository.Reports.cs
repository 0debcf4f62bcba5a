/*
 * Checks a database against required table/field lists and schema versions without changing it,
 * and builds master/detail report tables for invoices, payment acts, due instruments, advances and
 * payment orders. ConnectionPreflight runs read-only scripts through Run, turns the field metadata
 * into per-table sets, and hands them with the installed versions to EvaluateConnection. Only if
 * that finds no error does it probe the columns and the seed rows. DetailedReport builds one
 * script of several SELECTs whose rows carry a RAND tag, then sorts them into master rows and
 * detail rows linked by Cheie. PendingDrafts lists draft acts with their allocated totals.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Plati;

internal sealed partial class PaymentRepository
{
    /// <summary>
    /// Returns one row per contract table and one version row; the Nivel column holds OK or EROARE,
    /// and callers look for EROARE.
    /// </summary>
    internal static DataTable EvaluateConnection(Dictionary<string,HashSet<string>> metadata,IEnumerable<int> versions)
    {
        var t=new DataTable(); foreach(var c in new[]{"Nivel","Obiect","Stare","Mesaj"}) t.Columns.Add(c);
        foreach(var contract in new[]{BoContract,OwnContract})foreach(var pair in contract){
            // A table missing from metadata counts every one of its required fields as missing, so
            // an absent table lists all its columns in the message.
            var missing=pair.Value.Where(c=>!metadata.TryGetValue(pair.Key,out var n)||!n.Contains(c)).ToList();
            t.Rows.Add(missing.Count==0?"OK":"EROARE",pair.Key,missing.Count==0?"COMPATIBIL":"INCOMPATIBIL",
                missing.Count==0?"Campurile necesare exista.":"Lipsesc: "+string.Join(", ",missing)+(pair.Key.StartsWith("PLATI_",StringComparison.OrdinalIgnoreCase)?". Rulati separat instalatorul PLATI 001-007, dupa verificarea destinatiei.":". Structura BO difera; nu se modifica automat."));}
        // Versions are sorted before comparing, so insertion order does not matter, but a gap, an
        // extra or a duplicate fails: {1..6} or {1,2,2,3,4,5,6,7} both give VERSIUNE INCORECTA.
        var v=versions.OrderBy(x=>x).ToArray(); var ok=v.SequenceEqual(Enumerable.Range(1,7));
        t.Rows.Add(ok?"OK":"EROARE","PLATI_SCHEMA_VERSION",ok?"001-007":"VERSIUNE INCORECTA","Versiuni instalate: "+string.Join(",",v)+". Aplicatia necesita exact 001-007.");
        return t;
    }

    public async Task<DataTable> ConnectionPreflight()
    {
        var all=BoContract.Keys.Concat(OwnContract.Keys).Select(Q);
        // The metadata query reads system field records for the contract tables only; a table that
        // does not exist returns no rows and so has no key in the dictionary.
        var rows=await Run("SET BAIL ON;\nSET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;\nSELECT TRIM(RDB$RELATION_NAME) AS TABLA,TRIM(RDB$FIELD_NAME) AS CAMP FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME IN ("+string.Join(",",all)+");\nROLLBACK;\nQUIT;\n");
        var metadata=rows.GroupBy(x=>x["TABLA"]).ToDictionary(g=>g.Key,g=>g.Select(x=>x["CAMP"]).ToHashSet());
        var versions=new List<int>();
        // Versions are read only when the version table and its VERSION_NO column exist; otherwise
        // the list stays empty and EvaluateConnection reports a version error.
        if(metadata.TryGetValue("PLATI_SCHEMA_VERSION",out var mv)&&mv.Contains("VERSION_NO"))
            versions=(await Run("SET BAIL ON;\nSET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;\nSELECT VERSION_NO FROM PLATI_SCHEMA_VERSION ORDER BY VERSION_NO;\nROLLBACK;\nQUIT;\n")).Select(x=>int.Parse(x["VERSION_NO"])).ToList();
        var report=EvaluateConnection(metadata,versions);
        // This row is always OK, so it never affects the error check that follows.
        report.Rows.Add("OK","CONEXIUNE","DESTINATIE",boDatabase);
        // The deeper probes run only on a structurally valid database, because they name tables
        // and columns the checks above may have found missing.
        if(!report.Rows.Cast<DataRow>().Any(x=>(string)x["Nivel"]=="EROARE"))
        {
            // Each statement selects every required column with WHERE 1=0, so no data is returned;
            // it only checks that the columns resolve for the whole script.
            var cols=string.Join("\n",BoContract.Concat(OwnContract).Select(x=>$"SELECT FIRST 1 {string.Join(",",x.Value)} FROM {x.Key} WHERE 1=0;"));
            await Run(ReadStart+cols+"\nROLLBACK;\nQUIT;\n");
            var checks=await Run("SET BAIL ON;\nSET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;\nSELECT COUNT(*) AS CNT FROM PLATI_LOCKS WHERE ID=1;\nSELECT ID AS TIP FROM PLATI_TIP_ACT ORDER BY ID;\nROLLBACK;\nQUIT;\n");
            // Single throws unless exactly one CNT row comes back. The seed data is complete only
            // if lock row ID 1 exists and the act types are exactly IDs 1 through 7 in order.
            var ok=checks.Single(x=>x.ContainsKey("CNT"))["CNT"]=="1"&&checks.Where(x=>x.ContainsKey("TIP")).Select(x=>int.Parse(x["TIP"])).SequenceEqual(Enumerable.Range(1,7));
            report.Rows.Add(ok?"OK":"EROARE","PLATI_DATE_INITIALE",ok?"COMPLETE":"INCOMPLETE","Rand serializare si tipuri de acte 1-7.");
        }
        return report;
    }

    /// <summary>
    /// Self-check: a contract built from the expected lists must pass fully, and removing one field
    /// while dropping version 7 must yield exactly two errors, one naming that field.
    /// </summary>
    internal static void TestConnectionContract()
    {
        var valid=BoContract.Concat(OwnContract).ToDictionary(x=>x.Key,x=>x.Value.ToHashSet());
        if(EvaluateConnection(valid,Enumerable.Range(1,7)).Rows.Cast<DataRow>().Any(x=>(string)x["Nivel"]!="OK")) throw new Exception("Valid BO contract rejected.");
        valid["INTRARI_GEN"].Remove("TVA_PINT_TOT");
        var bad=EvaluateConnection(valid,Enumerable.Range(1,6));
        if(bad.Rows.Cast<DataRow>().Count(x=>(string)x["Nivel"]=="EROARE")!=2||!bad.Rows.Cast<DataRow>().Any(x=>(string)x["Obiect"]=="INTRARI_GEN"&&((string)x["Mesaj"]).Contains("TVA_PINT_TOT"))) throw new Exception("BO missing field/version not identified.");
        Console.WriteLine("PASS live BO preflight contract; missing field/version rejected; no automatic schema change");
    }

    /// <summary>
    /// Delivery-note and request reports go to AvizReport before the date-range check. For the
    /// other kinds the period filters different columns: invoice date, act date, due date or order
    /// date.
    /// </summary>
    public async Task<ReportSnapshot> DetailedReport(DetailedReportKind kind,string direction,DateTime start,DateTime end,bool history=false,bool archived=false,string currency="RON",int? partner=null)
    {
        CurrencyRules.Require(currency);
        if(kind==DetailedReportKind.Avizes||kind==DetailedReportKind.AvizInvoices)return await AvizReport(kind,start,end,direction,currency);
        var _=DirectionSql(direction); if(start.Date>end.Date)throw new Exception("Interval invalid.");
        var master=new DataTable();var details=new DataTable();
        // Both tables share the long Cheie column, which links each detail row to its master row.
        foreach(var t in new[]{master,details})t.Columns.Add("Cheie",typeof(long));
        foreach(var c in new[]{"Partener","Sens","Tip","Serie","Numar"})master.Columns.Add(c,typeof(string));
        master.Columns.Add("Data",typeof(DateTime));master.Columns.Add("Scadenta",typeof(DateTime));
        foreach(var c in new[]{"Valoare","BO_rendezett","PLATI_rendezett","Rest"})master.Columns.Add(c,typeof(decimal));
        master.Columns.Add("Stare",typeof(string));master.Columns.Add("Moneda",typeof(string));
        foreach(var c in new[]{"Referinta","Tip","Serie","Numar"})details.Columns.Add(c,typeof(string));
        details.Columns.Add("Data",typeof(DateTime));details.Columns.Add("Valoare",typeof(decimal));details.Columns.Add("Stare",typeof(string));
        string q,idCol,linkCol,sumExpr,boPaidExpr,ownPaidExpr,scope;
        // Document report: BO invoices use their own IDs as keys, and manual PLATI documents use
        // negated IDs, so both kinds can sit in one master table without key clashes.
        if(kind==DetailedReportKind.Documents)
        {
            // INCASARE reads sales invoices (IESIRI_GEN); every other direction reads purchase
            // invoices (INTRARI_GEN) with net plus VAT as the value.
            bool outDir=direction=="INCASARE"; string table=outDir?"IESIRI_GEN":"INTRARI_GEN"; idCol=outDir?"ID_IESGEN":"ID_INTRGEN"; linkCol=outDir?"BO_IESGEN_ID":"BO_INTRGEN_ID";
            sumExpr=outDir?"I.VALOARE_PIES_TOT":"I.VALOARE_PINT_TOT+I.TVA_PINT_TOT";
            // Only sales invoices have BO receipts (CHITANTE) counted as already paid; purchases
            // get zero for that column.
            boPaidExpr=outDir?$"COALESCE((SELECT SUM(C.VALOARE) FROM CHITANTE C WHERE C.ID_IESGEN=I.{idCol}),0)":"CAST(0 AS DECIMAL(18,2))";
            // Only confirmed PLATI acts in the same direction count toward the paid amount, even
            // when history shows other states in the details.
            ownPaidExpr=$"COALESCE((SELECT SUM(A.VALOARE) FROM PLATI_ALOCARI A JOIN PLATI_DOCUMENTE D ON D.ID=A.DOCUMENT_ID JOIN PLATI_ACTE G ON G.ID=A.ACT_ID WHERE D.{linkCol}=I.{idCol} AND G.SENS='{direction}' AND G.STARE='CONFIRMAT'),0)";
            // For EUR the leading 1=0 excludes all BO invoices, so only manual EUR documents
            // appear. Unless archived is set, invoices whose PLATI document is archived are
            // hidden.
            scope=$"{(currency=="EUR"?"1=0 AND ":"")}I.IS_VALID='da' AND T.SUBTIP='factura' AND T.TIP IN ({(outDir?"'iesire','storno'":"'intrare','retur'")}) AND {BetweenDates("I.DATA_DOC",ref start,ref end)}"+(archived?"":$" AND NOT EXISTS(SELECT 1 FROM PLATI_DOCUMENTE D WHERE D.{linkCol}=I.{idCol} AND D.ARHIVAT=1)");
            if(partner!=null)scope+=$" AND I.ID_PARTENER={partner.Value}";
            // Purchase invoices are kept only when they have no currency or their currency is RON.
            if(!outDir)scope+=" AND (I.ID_VALUTA IS NULL OR EXISTS(SELECT 1 FROM VALUTE V WHERE V.ID_VALUTA=I.ID_VALUTA AND V.PRESCURTARE='RON'))";
            q=$"SELECT 'M' AS RAND,I.{idCol} AS CHEIE,P.NUME AS PARTENER,'{direction}' AS SENS,T.TIP AS TIP,I.SERIE_DOC AS SERIE,I.NUMAR_DOC AS NR,I.DATA_DOC AS DATA,I.SCADENTA_DOC AS SCADENTA,{sumExpr} AS VALOARE,{boPaidExpr} AS BO_PAID,{ownPaidExpr} AS OWN_PAID FROM {table} I LEFT JOIN PARTENERI P ON P.ID_PARTENER=I.ID_PARTENER JOIN TIPURI_DOCUMENT T ON T.ID_TIPDOC=I.ID_TIPDOC WHERE {scope} ORDER BY I.DATA_DOC,I.{idCol};\n";
            q+=$"SELECT 'D' AS RAND,I.{idCol} AS CHEIE,CAST(G.ID AS VARCHAR(30)) AS REF,CASE WHEN G.SERIE='SOLD_INITIAL' AND G.TIP_ACT=7 THEN CAST('SOLD INITIAL' AS VARCHAR(100) CHARACTER SET UTF8) ELSE CAST(TA.DENUMIRE AS VARCHAR(100) CHARACTER SET UTF8) END AS TIP,G.SERIE,G.NUMAR AS NR,G.DATA_ACT AS DATA,A.VALOARE,G.STARE FROM PLATI_ALOCARI A JOIN PLATI_DOCUMENTE D ON D.ID=A.DOCUMENT_ID JOIN PLATI_ACTE G ON G.ID=A.ACT_ID JOIN PLATI_TIP_ACT TA ON TA.ID=G.TIP_ACT JOIN {table} I ON I.{idCol}=D.{linkCol} JOIN TIPURI_DOCUMENT T ON T.ID_TIPDOC=I.ID_TIPDOC WHERE {scope} AND G.SENS='{direction}'"+(history?"":" AND G.STARE='CONFIRMAT'")+$" ORDER BY I.{idCol},G.DATA_ACT,G.ID;\n";
            // BO receipt lines are tagged B; the loop below prefixes their reference with CH BO.
            if(outDir)q+=$"SELECT 'B' AS RAND,I.{idCol} AS CHEIE,CAST(C.ID_CHITANTA AS VARCHAR(30)) AS REF,'CH BO' AS TIP,C.SERIE,C.NUMAR AS NR,C.DATA,C.VALOARE,'BO' AS STARE FROM CHITANTE C JOIN {table} I ON I.{idCol}=C.ID_IESGEN JOIN TIPURI_DOCUMENT T ON T.ID_TIPDOC=I.ID_TIPDOC WHERE {scope} ORDER BY I.{idCol},C.DATA,C.ID_CHITANTA;\n";
            // Manual documents filter on their own currency. Excluded ones appear only with
            // history, and then get the ANULAT state.
            string dscope=$"D.MONEDA={Q(currency)} AND D.SURSA='MANUAL' AND D.TIP IN ({(outDir?"'iesire','storno'":"'intrare','retur'")}) AND {BetweenDates("D.DATA_DOC",ref start,ref end)}"+(history?"":" AND D.EXCLUS=0")+(archived?"":" AND D.ARHIVAT=0");
            if(partner!=null)dscope+=$" AND D.BO_PARTENER_ID={partner.Value}";
            q+=$"SELECT 'M' AS RAND,-D.ID AS CHEIE,P.NUME AS PARTENER,'{direction}' AS SENS,D.TIP,D.SERIE,D.NUMAR AS NR,D.DATA_DOC AS DATA,D.DATA_SCAD AS SCADENTA,D.VALOARE_SNAPSHOT AS VALOARE,CAST(0 AS DECIMAL(18,2)) AS BO_PAID,COALESCE((SELECT SUM(A.VALOARE) FROM PLATI_ALOCARI A JOIN PLATI_ACTE G ON G.ID=A.ACT_ID WHERE A.DOCUMENT_ID=D.ID AND G.SENS='{direction}' AND G.STARE='CONFIRMAT'),0) AS OWN_PAID,D.EXCLUS FROM PLATI_DOCUMENTE D JOIN PARTENERI P ON P.ID_PARTENER=D.BO_PARTENER_ID WHERE {dscope};\n";
            q+=$"SELECT 'D' AS RAND,-D.ID AS CHEIE,CAST(G.ID AS VARCHAR(30)) AS REF,CASE WHEN G.SERIE='SOLD_INITIAL' AND G.TIP_ACT=7 THEN CAST('SOLD INITIAL' AS VARCHAR(100) CHARACTER SET UTF8) ELSE CAST(TA.DENUMIRE AS VARCHAR(100) CHARACTER SET UTF8) END AS TIP,G.SERIE,G.NUMAR AS NR,G.DATA_ACT AS DATA,A.VALOARE,G.STARE FROM PLATI_DOCUMENTE D JOIN PLATI_ALOCARI A ON A.DOCUMENT_ID=D.ID JOIN PLATI_ACTE G ON G.ID=A.ACT_ID JOIN PLATI_TIP_ACT TA ON TA.ID=G.TIP_ACT WHERE {dscope} AND G.SENS='{direction}'"+(history?"":" AND G.STARE='CONFIRMAT'")+";\n";
        }
        else
        {
            // Payments, due instruments and advances are all PLATI acts; anything else reaches the
            // orders branch.
            var docs=kind==DetailedReportKind.Payments||kind==DetailedReportKind.DueInstruments||kind==DetailedReportKind.Advances;
            if(docs)
            {
                string dateCol=kind==DetailedReportKind.DueInstruments?"G.DATA_SCAD":"G.DATA_ACT";
                scope=$"G.MONEDA={Q(currency)} AND G.SENS='{direction}' AND {BetweenDates(dateCol,ref start,ref end)}"+(kind==DetailedReportKind.DueInstruments?" AND G.TIP_ACT IN(3,4)":"")+(history?"":" AND G.STARE='CONFIRMAT'")+(archived?"":" AND G.ARHIVAT=0");
                // Advances are confirmed acts whose value differs from the allocated sum, using
                // VALOARE_ACT where set. An act of 1000 with 600 allocated shows Rest 400.
                if(kind==DetailedReportKind.Advances)scope+=" AND G.STARE='CONFIRMAT' AND G.VALOARE<>COALESCE((SELECT SUM(COALESCE(X.VALOARE_ACT,X.VALOARE)) FROM PLATI_ALOCARI X WHERE X.ACT_ID=G.ID),0)";
                q=$"SELECT 'M' AS RAND,G.ID AS CHEIE,P.NUME AS PARTENER,G.SENS,CASE WHEN G.SERIE='SOLD_INITIAL' AND G.TIP_ACT=7 THEN CAST('SOLD INITIAL' AS VARCHAR(100) CHARACTER SET UTF8) ELSE CAST(TA.DENUMIRE AS VARCHAR(100) CHARACTER SET UTF8) END AS TIP,G.SERIE,G.NUMAR AS NR,G.DATA_ACT AS DATA,G.DATA_SCAD AS SCADENTA,G.VALOARE,CAST(0 AS DECIMAL(18,2)) AS BO_PAID,COALESCE((SELECT SUM(COALESCE(VALOARE_ACT,VALOARE)) FROM PLATI_ALOCARI WHERE ACT_ID=G.ID),0) AS OWN_PAID,G.STARE FROM PLATI_ACTE G JOIN PLATI_TIP_ACT TA ON TA.ID=G.TIP_ACT LEFT JOIN PARTENERI P ON P.ID_PARTENER=G.BO_PARTENER_ID WHERE {scope} ORDER BY {dateCol},G.ID;\n"
                    +"SELECT 'D' AS RAND,G.ID AS CHEIE,CAST(CASE WHEN D.SURSA='MANUAL' THEN -D.ID ELSE COALESCE(D.BO_INTRGEN_ID,D.BO_IESGEN_ID) END AS VARCHAR(30)) AS REF,D.TIP,D.SERIE,D.NUMAR AS NR,D.DATA_DOC AS DATA,COALESCE(A.VALOARE_ACT,A.VALOARE) AS VALOARE,G.STARE FROM PLATI_ALOCARI A JOIN PLATI_DOCUMENTE D ON D.ID=A.DOCUMENT_ID JOIN PLATI_ACTE G ON G.ID=A.ACT_ID WHERE "+scope+" ORDER BY G.ID,D.DATA_DOC,D.ID;\n";
            }
            else
            {
                // Orders without an account (C.ID null) are counted as RON only. Cancelled orders
                // appear only with history.
                q=$"SELECT 'M' AS RAND,D.ID AS CHEIE,D.NUME_PERSOANA AS PARTENER,D.SENS,C.TIP_CONT AS TIP,CAST('' AS VARCHAR(1)) AS SERIE,D.NUMAR AS NR,D.DATA_ACT AS DATA,D.VALOARE,CAST(0 AS DECIMAL(18,2)) AS BO_PAID,CAST(0 AS DECIMAL(18,2)) AS OWN_PAID,D.ANULAT FROM PLATI_DISPOZITII D LEFT JOIN PLATI_CONTURI C ON C.ID=D.CONT_ID WHERE {BetweenDates("D.DATA_ACT",ref start,ref end)} AND (C.MONEDA={Q(currency)} OR (C.ID IS NULL AND {Q(currency)}='RON')) AND D.SENS='{direction}'"+(history?"":" AND D.ANULAT=0")+" ORDER BY D.DATA_ACT,D.ID;\n";
            }
        }
        // Snapshot isolation makes all the SELECTs in the script read one consistent state, so
        // master totals and detail rows agree.
        var rows=await Run(ReadStart.Replace("READ ONLY;","READ ONLY ISOLATION LEVEL SNAPSHOT;")+q+"ROLLBACK;\nQUIT;\n");
        // Rows without a RAND value are skipped.
        foreach(var r in rows){if(!r.TryGetValue("RAND",out var tag))continue; long key=long.Parse(r["CHEIE"]);
            // Rest is value minus BO paid minus PLATI paid: 1000 − 300 − 200 gives 500. Orders
            // always get 0. In the document report, a negative key marks a manual document.
            if(tag=="M"){decimal val=DecimalValue(r,"VALOARE"),boPaid=DecimalValue(r,"BO_PAID"),ownPaid=DecimalValue(r,"OWN_PAID"); master.Rows.Add(key,Value(r,"PARTENER"),Value(r,"SENS"),Value(r,"TIP"),Value(r,"SERIE"),Value(r,"NR"),Date(r,"DATA"),Date(r,"SCADENTA"),val,boPaid,ownPaid,kind==DetailedReportKind.Orders?0m:val-boPaid-ownPaid,kind==DetailedReportKind.Documents?(key<0?(Value(r,"EXCLUS")=="1"?"ANULAT":"MANUAL"):"BO"):kind==DetailedReportKind.Orders?(Value(r,"ANULAT")=="1"?"ANULAT":"ACTIV"):Value(r,"STARE"),currency);}
            else details.Rows.Add(key,(tag=="B"?"CH BO ":"")+Value(r,"REF"),Value(r,"TIP"),Value(r,"SERIE"),Value(r,"NR"),Date(r,"DATA"),DecimalValue(r,"VALOARE"),Value(r,"STARE"));
        }
        string note=kind==DetailedReportKind.Documents?"Perioada dupa data facturii; detaliile includ toate datele actelor asociate. BO si PLATI confirmat sunt separate.":kind==DetailedReportKind.DueInstruments?"Perioada dupa scadenta CEC/BO. Suma actului se totalizeaza o singura data.":kind==DetailedReportKind.Payments||kind==DetailedReportKind.Advances?"Perioada dupa data actului. Rest reprezinta suma nealocata, nu o a doua plata.":"Perioada dupa data dispozitiei. Incasare si plata sunt selectabile separat.";
        return new ReportSnapshot(master,details,"Moneda: "+currency+". "+note);
    }

    public async Task TestReportQueries()
    {
        // Runs every kind in both currencies and both directions over a very wide period, with
        // history and archive on. Each result must have unique master keys and no detail whose key
        // lacks a master.
        foreach(var code in new[]{"RON","EUR"})foreach(DetailedReportKind kind in Enum.GetValues<DetailedReportKind>())
            foreach(var dir in new[]{"PLATA","INCASARE"}){var report=await DetailedReport(kind,dir,new DateTime(1900,1,1),new DateTime(2100,12,31),true,true,code);var ids=report.Master.Rows.Cast<DataRow>().Select(x=>(long)x["Cheie"]).ToHashSet();if(ids.Count!=report.Master.Rows.Count||report.Details.Rows.Cast<DataRow>().Any(x=>!ids.Contains((long)x["Cheie"])))throw new Exception("Report duplicate master or orphan detail.");}
        Console.WriteLine("PASS detailed document/payment/due/disposition report queries in both directions");
    }

    /// <summary>
    /// Lists non-archived draft (CIORNA) acts for one direction, oldest first, with the allocated
    /// total using VALOARE_ACT where set.
    /// </summary>
    public Task<List<Dictionary<string,string>>> PendingDrafts(string direction)=>Run("SET BAIL ON;\nSET LIST ON;\nROLLBACK;\nSET TRANSACTION READ ONLY;\n"
        +"SELECT G.ID,G.BO_PARTENER_ID,(SELECT P.NUME FROM PARTENERI P WHERE P.ID_PARTENER=G.BO_PARTENER_ID) AS PARTENER,G.TIP_ACT,"
        +"G.SERIE,G.NUMAR,G.DATA_ACT,G.VALOARE,G.MONEDA,G.STARE,G.REVIZIE,G.ARHIVAT,"
        +"COALESCE((SELECT SUM(COALESCE(A.VALOARE_ACT,A.VALOARE)) FROM PLATI_ALOCARI A WHERE A.ACT_ID=G.ID),0) AS ALOCAT "
        +"FROM PLATI_ACTE G WHERE G.SENS='"+DirectionSql(direction)+"' AND G.STARE='CIORNA' AND G.ARHIVAT=0 ORDER BY G.DATA_ACT,G.ID;\n"+"ROLLBACK;\nQUIT;\n");
}

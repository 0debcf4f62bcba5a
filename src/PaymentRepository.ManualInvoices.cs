/*
 * Runs database consistency checks, lists, validates and excludes manual invoices, reads the
 * operating start date, and self-tests the archive and restore path on a synthetic database. Every
 * database access goes through Run as a script that returns rows as dictionaries of strings.
 * Read-only scripts begin with ReadStart and end with ROLLBACK; changes are committed. The
 * integrity check first confirms that migrations 1 to 7 are installed. It then runs every check in
 * one snapshot, and IntegrityTable drops the exchange-rate candidates whose amounts match. Manual
 * invoice changes carry the revision the user last read, so a stale edit is rejected.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Plati;

sealed partial class PaymentRepository
{
    /// <summary>
    /// Builds one script of SELECT statements, one per check, separated by newlines. Each check's
    /// inner query must return a column named ID holding the offending row's key. That query
    /// becomes the derived table X, and the code, level, object and message constants are projected
    /// beside each ID through Q. A check with no offending rows returns nothing, so the result
    /// holds only problems.
    /// </summary>
    internal static string IntegritySql()
    {
        // TOTAL_ACT sums each allocation in the act's currency, using VALOARE where VALOARE_ACT is
        // null. For a positive act that sum must lie between 0 and the act's value: an act of 100
        // with allocations of 60 and 50 gives 110 and is flagged. Negative acts follow the
        // mirrored bounds. DOC_TOTAL counts only confirmed acts, and for BO_IES documents it also
        // adds receipts from CHITANTE; an archived invoice must be settled exactly to its snapshot
        // value.
        var checks = new (string Code, string Level, string Object, string Sql, string Message)[]
        {("LOCK","EROARE","SCHEMA","SELECT CAST(1 AS BIGINT) AS ID FROM RDB$DATABASE WHERE NOT EXISTS(SELECT 1 FROM PLATI_LOCKS WHERE ID=1)","Lipseste randul de serializare PLATI_LOCKS."),
        ("MANUAL_TOTAL","EROARE","DOCUMENT","SELECT ID FROM PLATI_DOCUMENTE WHERE SURSA='MANUAL' AND (BAZA IS NULL OR TVA IS NULL OR BAZA+TVA<>VALOARE_SNAPSHOT)","Factura manuala nu are baza/TVA si total coerent."),
        ("SCHEMA","EROARE","SCHEMA","SELECT VERSION_NO AS ID FROM PLATI_SCHEMA_VERSION WHERE VERSION_NO>7","Versiune de schema mai noua decat aplicatia."),
        ("PARTENER_DOC","EROARE","DOCUMENT","SELECT D.ID FROM PLATI_DOCUMENTE D WHERE NOT EXISTS(SELECT 1 FROM PARTENERI P WHERE P.ID_PARTENER=D.BO_PARTENER_ID)","Partenerul documentului nu mai exista in BO."),
        ("PARTENER_ACT","EROARE","ACT","SELECT G.ID FROM PLATI_ACTE G WHERE NOT EXISTS(SELECT 1 FROM PARTENERI P WHERE P.ID_PARTENER=G.BO_PARTENER_ID)","Partenerul actului nu mai exista in BO."),
        ("MONEDA_DOC","EROARE","DOCUMENT","SELECT ID FROM PLATI_DOCUMENTE WHERE MONEDA NOT IN('RON','EUR')","Moneda documentului nu este acceptata."),
        ("MONEDA_ACT","EROARE","ACT","SELECT ID FROM PLATI_ACTE WHERE MONEDA NOT IN('RON','EUR')","Moneda actului nu este acceptata."),
        ("CONT_ACT","EROARE","ACT","SELECT G.ID FROM PLATI_ACTE G JOIN PLATI_CONTURI C ON C.ID=G.CONT_FIRMA_ID WHERE C.ESTE_FIRMA<>1 OR C.MONEDA<>G.MONEDA OR (C.DATA_SOLD IS NOT NULL AND C.DATA_SOLD>CASE WHEN G.TIP_ACT IN(3,4) AND C.TIP_CONT='BANCA' THEN G.DATA_SCAD ELSE G.DATA_ACT END)","Cont propriu, moneda sau data de inceput incompatibila."),
        ("CONT_PART","EROARE","ACT","SELECT G.ID FROM PLATI_ACTE G JOIN PLATI_CONTURI C ON C.ID=G.CONT_PART_ID WHERE C.ESTE_FIRMA<>0 OR C.MONEDA<>G.MONEDA OR C.BO_PARTENER_ID IS DISTINCT FROM G.BO_PARTENER_ID","Contul partenerului este incompatibil."),
        ("FARA_CONT","AVERTISMENT","ACT","SELECT ID FROM PLATI_ACTE WHERE STARE='CONFIRMAT' AND CONT_FIRMA_ID IS NULL AND NOT(TIP_ACT=7 AND SERIE='SOLD_INITIAL') AND NOT EXISTS(SELECT 1 FROM PLATI_CONTURI BC WHERE " + InferredBoAccount("PLATI_ACTE", "BC") + ")","Act confirmat fara cont propriu; lipseste din registrul pe cont."),
        ("SENS_ALOCARE","EROARE","ALOCARE","SELECT A.ID FROM PLATI_ALOCARI A JOIN PLATI_DOCUMENTE D ON D.ID=A.DOCUMENT_ID JOIN PLATI_ACTE G ON G.ID=A.ACT_ID WHERE D.BO_PARTENER_ID<>G.BO_PARTENER_ID OR (G.SENS='PLATA' AND D.TIP NOT IN('intrare','retur')) OR (G.SENS='INCASARE' AND D.TIP NOT IN('iesire','storno'))","Partenerul sau sensul alocarii nu corespunde documentului."),
        ("CURS_ALOCARE","EROARE","ALOCARE","SELECT A.ID FROM PLATI_ALOCARI A JOIN PLATI_DOCUMENTE D ON D.ID=A.DOCUMENT_ID JOIN PLATI_ACTE G ON G.ID=A.ACT_ID WHERE (D.MONEDA<>G.MONEDA AND NOT(D.MONEDA='EUR' AND G.MONEDA='RON' AND G.CURS IS NOT NULL AND G.CURS>0)) OR (D.MONEDA=G.MONEDA AND A.VALOARE_ACT IS NOT NULL AND A.VALOARE_ACT<>A.VALOARE)","Moneda/curs sau suma in moneda actului este incompatibila."),
        ("TOTAL_ACT","EROARE","ACT","SELECT G.ID FROM PLATI_ACTE G WHERE G.STARE='CONFIRMAT' AND ((G.VALOARE>=0 AND (COALESCE((SELECT SUM(COALESCE(A.VALOARE_ACT,A.VALOARE)) FROM PLATI_ALOCARI A WHERE A.ACT_ID=G.ID),0)>G.VALOARE OR COALESCE((SELECT SUM(COALESCE(A.VALOARE_ACT,A.VALOARE)) FROM PLATI_ALOCARI A WHERE A.ACT_ID=G.ID),0)<0)) OR (G.VALOARE<0 AND (COALESCE((SELECT SUM(COALESCE(A.VALOARE_ACT,A.VALOARE)) FROM PLATI_ALOCARI A WHERE A.ACT_ID=G.ID),0)<G.VALOARE OR COALESCE((SELECT SUM(COALESCE(A.VALOARE_ACT,A.VALOARE)) FROM PLATI_ALOCARI A WHERE A.ACT_ID=G.ID),0)>0)))","Alocarile depasesc valoarea actului sau au semn incompatibil."),
        ("DOC_TOTAL","EROARE","DOCUMENT","SELECT X.ID FROM (SELECT D.ID,D.ARHIVAT,D.VALOARE_SNAPSHOT AS V,COALESCE((SELECT SUM(A.VALOARE) FROM PLATI_ALOCARI A JOIN PLATI_ACTE G ON G.ID=A.ACT_ID WHERE A.DOCUMENT_ID=D.ID AND G.STARE='CONFIRMAT'),0)+CASE WHEN D.SURSA='BO_IES' THEN COALESCE((SELECT SUM(C.VALOARE) FROM CHITANTE C WHERE C.ID_IESGEN=D.BO_IESGEN_ID),0) ELSE 0 END AS P FROM PLATI_DOCUMENTE D WHERE D.SUBTIP='factura' AND D.EXCLUS=0) X WHERE (X.V>=0 AND (X.P>X.V OR X.P<0)) OR (X.V<0 AND (X.P<X.V OR X.P>0)) OR (X.ARHIVAT=1 AND X.P<>X.V)","Factura supra-alocata, semn incompatibil sau arhivata cu sold restant."),
        ("AVIZ_PARTENER","EROARE","ASOCIERE","SELECT A.ID FROM PLATI_AVIZ_FACTURA A JOIN PLATI_DOCUMENTE V ON V.ID=A.AVIZ_ID JOIN PLATI_DOCUMENTE F ON F.ID=A.FACTURA_ID WHERE V.BO_PARTENER_ID<>F.BO_PARTENER_ID OR V.MONEDA<>F.MONEDA OR V.SUBTIP<>'aviz' OR F.SUBTIP<>'factura' OR A.VALOARE<=0","Asociere aviz-factura incompatibila."),
        ("AVIZ_TOTAL","EROARE","DOCUMENT","SELECT D.ID FROM PLATI_DOCUMENTE D WHERE (EXISTS(SELECT 1 FROM PLATI_AVIZ_FACTURA A WHERE A.AVIZ_ID=D.ID) AND COALESCE((SELECT SUM(A.VALOARE) FROM PLATI_AVIZ_FACTURA A WHERE A.AVIZ_ID=D.ID),0)>D.VALOARE_SNAPSHOT) OR COALESCE((SELECT SUM(A.VALOARE) FROM PLATI_AVIZ_FACTURA A WHERE A.FACTURA_ID=D.ID),0)>D.VALOARE_SNAPSHOT AND EXISTS(SELECT 1 FROM PLATI_AVIZ_FACTURA A WHERE A.FACTURA_ID=D.ID)","Asocierile depasesc valoarea documentului."),
        ("BO_INTRARE","AVERTISMENT","DOCUMENT","SELECT D.ID FROM PLATI_DOCUMENTE D LEFT JOIN INTRARI_GEN I ON I.ID_INTRGEN=D.BO_INTRGEN_ID WHERE D.SURSA='BO' AND (I.ID_INTRGEN IS NULL OR I.IS_VALID<>'da' OR I.ID_PARTENER<>D.BO_PARTENER_ID OR I.VALOARE_PINT_TOT+I.TVA_PINT_TOT<>D.VALOARE_SNAPSHOT OR (I.ID_VALUTA IS NOT NULL AND NOT EXISTS(SELECT 1 FROM VALUTE V WHERE V.ID_VALUTA=I.ID_VALUTA AND V.PRESCURTARE='RON')))","Sursa BO a fost eliminata, invalidata sau modificata fata de copia PLATI."),
        ("BO_IESIRE","AVERTISMENT","DOCUMENT","SELECT D.ID FROM PLATI_DOCUMENTE D LEFT JOIN IESIRI_GEN I ON I.ID_IESGEN=D.BO_IESGEN_ID WHERE D.SURSA='BO_IES' AND (I.ID_IESGEN IS NULL OR I.IS_VALID<>'da' OR I.ID_PARTENER<>D.BO_PARTENER_ID OR I.VALOARE_PIES_TOT<>D.VALOARE_SNAPSHOT)","Sursa BO de iesire a fost eliminata, invalidata sau modificata."),
        ("DISPOZITIE_CONT","EROARE","DISPOZITIE","SELECT D.ID FROM PLATI_DISPOZITII D LEFT JOIN PLATI_CONTURI C ON C.ID=D.CONT_ID WHERE C.ID IS NULL OR C.ESTE_FIRMA<>1 OR C.MONEDA NOT IN('RON','EUR') OR D.VALOARE<=0 OR (C.DATA_SOLD IS NOT NULL AND D.DATA_ACT<C.DATA_SOLD)","Dispozitie fara cont propriu valid, suma sau data incompatibila.")};
        // Each statement ends with a semicolon, so the joined text can be placed directly inside a
        // larger script.
        return string.Join("\n", checks.Select(c => $"SELECT {Q(c.Code)} AS COD,{Q(c.Level)} AS NIVEL,{Q(c.Object)} AS OBIECT,X.ID,{Q(c.Message)} AS MESAJ FROM ({c.Sql}) X;"));
    }
    public async Task<DataTable> Integrity()
    {
        // The count must be exactly 7, one row for each migration from 1 to 7. Single throws if
        // the script returns other than one row, and the value is compared as the string "7"
        // because Run returns text.
        var version = await Run(ReadStart + "SELECT COUNT(*) AS CNT FROM PLATI_SCHEMA_VERSION WHERE VERSION_NO BETWEEN 1 AND 7;\nROLLBACK;\nQUIT;\n");
        if (version.Single()["CNT"] != "7") throw new Exception("Instalati toate migrarile PLATI 001-007 inainte de verificare.");
        // Snapshot isolation makes every check read the same committed state. The FX_AMOUNT query
        // adds VALOARE, VALOARE_ACT and CURS for every EUR document paid by a RON act, so it
        // returns candidates rather than confirmed faults; the comparison with the rate is done in
        // IntegrityTable.
        var rows = await Run(ReadStart.Replace("READ ONLY;", "READ ONLY ISOLATION LEVEL SNAPSHOT;") + IntegritySql() + "SELECT 'FX_AMOUNT' AS COD,'EROARE' AS NIVEL,'ALOCARE' AS OBIECT,A.ID,A.VALOARE,A.VALOARE_ACT,G.CURS,'Suma in moneda actului nu corespunde cursului manual.' AS MESAJ FROM PLATI_ALOCARI A JOIN PLATI_DOCUMENTE D ON D.ID=A.DOCUMENT_ID JOIN PLATI_ACTE G ON G.ID=A.ACT_ID WHERE D.MONEDA='EUR' AND G.MONEDA='RON' AND G.CURS IS NOT NULL AND G.CURS>0;\n" +
            "\nROLLBACK;\nQUIT;\n");
        return IntegrityTable(rows);
    }
    /// <summary>
    /// Columns are created in the same order that Rows.Add fills them: NIVEL, COD, OBIECT, ID,
    /// MESAJ. ID is parsed as long, so a check returning a non-numeric ID throws here.
    /// </summary>
    static DataTable IntegrityTable(List<Dictionary<string, string>> rows)
    {
        var t = new DataTable(); foreach (var c in new[] { "NIVEL", "COD", "OBIECT" }) t.Columns.Add(c);
        t.Columns.Add("ID", typeof(long)); t.Columns.Add("MESAJ");
        // Every non-FX_AMOUNT row is kept. An FX_AMOUNT row is dropped only when VALOARE_ACT
        // parses and equals VALOARE times CURS, rounded to 2 decimals away from zero. For example,
        // 100 at 4.97535 gives 497.535, which rounds to 497.54. A stored 497.54 is dropped and
        // 497.53 is reported. A missing VALOARE_ACT fails TryParse, so the row is kept as an
        // error.
        foreach (var r in rows) if (r["COD"] != "FX_AMOUNT" || !decimal.TryParse(r.GetValueOrDefault("VALOARE_ACT"), NumberStyles.Number, CultureInfo.InvariantCulture, out var actual) || decimal.Round(decimal.Parse(r["VALOARE"], CultureInfo.InvariantCulture) * decimal.Parse(r["CURS"], CultureInfo.InvariantCulture), 2, MidpointRounding.AwayFromZero) != actual)
            t.Rows.Add(r["NIVEL"], r["COD"], r["OBIECT"], long.Parse(r["ID"]), r["MESAJ"]);
        return t;
    }
    public async Task TestManualArchive()
    {
        // The test inserts and then deletes data, so it refuses to run unless the configured
        // database path ends with the test database file.
        if (!boDatabase.EndsWith(@"\Tests\AvizFixture.fdb", StringComparison.OrdinalIgnoreCase)) throw new Exception("Manual archive test requires synthetic fixture.");
        var docs = new List<long>(); var acts = new List<long>();
        var actScope = new ActScope { Repository = this, acts = acts };
        Task<long> SaveAct(PaymentRequest r) => actScope.SaveTrackedAsync(r); Task CancelAct(long id, string direction) => actScope.CancelAsync(id, direction);
        Task<ArchiveDocument> FindArchived(long id) => actScope.FindArchivedAsync(id); Task<bool> IsListed(long id, bool incoming) => actScope.IsPendingAsync(id, incoming);
        try
        {
            // Incoming types (intrare, retur) are settled by PLATA acts and outgoing types by
            // INCASARE. Retur and storno use negative amounts.
            foreach (var type in new[] { "intrare", "retur", "iesire", "storno" })
            {
                bool incoming = type is "intrare" or "retur";
                string direction = incoming ? "PLATA" : "INCASARE";
                decimal sign = type is "retur" or "storno" ? -1 : 1;
                // Base 100 and VAT 21 give a total of 121 times the sign. A GUID number keeps
                // repeated runs from colliding with earlier invoices.
                var d = new ManualInvoice(0, 1, 1, "TEST", type, "TEST", Guid.NewGuid().ToString("N"), DateTime.Today, DateTime.Today, DateTime.Today, 100 * sign, 21 * sign, "Archive test", false, false, "RON");
                long doc = await SaveManual(d); docs.Add(doc); var scope = new DocumentScope { Acts = actScope, doc = doc, d = d };
                await Expect(scope.ArchiveDocumentAsync, "fully settled");
                var payment = new List<PaymentLine> { new(-doc, 121 * sign, 121 * sign, "RON") };
                decimal paymentSum = 121 * sign; int paymentType = 1;
                // A retur of -121 is paired with a new positive intrare of 121 in the same act.
                // The act's sum therefore becomes 0 and it is saved with type 7. Its series is
                // TEST, so IsOpening treats it as an ordinary act.
                if (type == "retur")
                {
                    long storno = await SaveManual(d with { Type = "intrare", Number = Guid.NewGuid().ToString("N"), Base = 100, Vat = 21 });
                    docs.Add(storno);
                    payment.Add(new(-storno, 121, 121, "RON")); paymentSum = 0; paymentType = 7;
                }
                var request = new PaymentRequest(1, paymentType, "TEST", Guid.NewGuid().ToString("N"), DateTime.Today, DateTime.Today, paymentSum, "Archive test", "", "", "", "", false, payment, null, direction, null, "RON", null);
                // The same request is saved twice: first as a draft, then confirmed under a new
                // number. Archiving must still be refused while the draft references the document.
                long draft = await SaveAct(request);
                long confirmed = await SaveAct(request with { Number = Guid.NewGuid().ToString("N"), Confirm = true });
                scope.confirmed = confirmed; await Expect(scope.ArchiveDocumentAgainAsync, "draft");
                // The draft is excluded before archiving, so only the confirmed act still
                // references the document.
                await CancelAct(draft, direction);
                // FindArchived reads the document's current state, and SetArchived applies the
                // archive flag using that state.
                var before = await FindArchived(doc); await SetArchived(before, true); scope.before = before;
                // Once archived, the invoice must be missing from the manual list and from the
                // active report but present when the archive flag of DetailedReport is true.
                if (await IsListed(doc, incoming)) throw new Exception("Archived manual invoice visible.");
                await Expect(scope.ArchiveBefore, "Document changed");
                if ((await DetailedReport(DetailedReportKind.Documents, direction, DateTime.Today, DateTime.Today, false, false)).Master.Rows.Cast<DataRow>().Any(scope.IsPendingRow)) throw new Exception("Archived manual invoice in active report.");
                if (!(await DetailedReport(DetailedReportKind.Documents, direction, DateTime.Today, DateTime.Today, false, true)).Master.Rows.Cast<DataRow>().Any(scope.IsPendingRowAgain)) throw new Exception("Archive report omitted manual invoice.");
                var paymentRow = (await List(1, direction)).Single(scope.IsConfirmedPayment); scope.payment = paymentRow;
                // While the document is archived, cancelling its act and editing it are refused.
                await Expect(scope.CancelConfirmed, type == "retur" ? "Restore linked" : "Payment changed");
                await Expect(scope.UpdateInvoiceAsync, "changed");
                // The state is read again instead of reusing before, because the earlier
                // SetArchived changed the document.
                var refreshed = await FindArchived(doc); await SetArchived(refreshed, false);
                if (!await IsListed(doc, incoming)) throw new Exception("Restored manual invoice absent.");
                await Expect(scope.ArchiveBeforeAgain, "Document changed");
                // Once the confirmed act is cancelled the invoice is unpaid again, so archiving is refused;
                // the cleanup below can delete it.
                await CancelAct(confirmed, direction);
                await Expect(scope.ArchiveDocumentFinalAsync, "fully settled");
            }
            Console.WriteLine("PASS manual archive/restore in four invoice types; draft/unpaid/stale protection; mixed-act cancellation protection; active/archive reports");
        }
        finally
        {
            // DefaultIfEmpty(0) keeps each IN list non-empty, so the cleanup SQL stays valid when
            // nothing was created.
            var ids = string.Join(",", docs.DefaultIfEmpty(0));
            var actIds = string.Join(",", acts.DefaultIfEmpty(0));
            // ROLLBACK first ends any transaction already open. The PLATI_LOCKS revision is then
            // incremented on the row that the LOCK check requires. Rows are deleted children
            // first: audit, allocations, acts, then documents. Only documents with SURSA='MANUAL'
            // are removed.
            await Run("SET BAIL ON;\nSET AUTODDL OFF;\nROLLBACK;\nSET TRANSACTION READ WRITE WAIT ISOLATION LEVEL SNAPSHOT;\nUPDATE PLATI_LOCKS SET REVIZIE=REVIZIE+1 WHERE ID=1;\n" + $"DELETE FROM PLATI_AUDIT WHERE (OBIECT='PLATI_ACTE' AND OBIECT_ID IN({actIds})) OR (OBIECT='PLATI_DOCUMENTE' AND OBIECT_ID IN({ids}));\nDELETE FROM PLATI_ALOCARI WHERE ACT_ID IN({actIds});\nDELETE FROM PLATI_ACTE WHERE ID IN({actIds});\nDELETE FROM PLATI_DOCUMENTE WHERE ID IN({ids}) AND SURSA='MANUAL';\nCOMMIT;\nQUIT;\n");
        }
    }

    /// <summary>
    /// Lists all partners ordered by name; IDs are parsed as int.
    /// </summary>
    public async Task<List<CustomerChoice>> ManualPartners()
    {
        return (await Run(ReadStart + "SELECT ID_PARTENER AS ID,NUME FROM PARTENERI ORDER BY NUME;\nROLLBACK;\nQUIT;\n"))
            .Select(x => new CustomerChoice(int.Parse(x["ID"]), x["NUME"])).ToList();
    }

    /// <summary>
    /// Returns every manual invoice, including excluded and archived ones, newest document date
    /// first, with ID breaking ties. Nullable text columns are read through Value, and dates are
    /// parsed with the invariant culture.
    /// </summary>
    public async Task<List<ManualInvoice>> ManualInvoices()
    {
        return (await Run(ReadStart + "SELECT D.ID,D.REVIZIE,D.BO_PARTENER_ID,P.NUME,D.TIP,D.SERIE,D.NUMAR,D.DATA_DOC,D.DATA_REC,D.DATA_SCAD,D.BAZA,D.TVA,D.OBS,D.EXCLUS,D.ARHIVAT,D.MONEDA FROM PLATI_DOCUMENTE D JOIN PARTENERI P ON P.ID_PARTENER=D.BO_PARTENER_ID WHERE D.SURSA='MANUAL' ORDER BY D.DATA_DOC DESC,D.ID DESC;\nROLLBACK;\nQUIT;\n"))
            .Select(x => new ManualInvoice(long.Parse(x["ID"]), int.Parse(x["REVIZIE"]), int.Parse(x["BO_PARTENER_ID"]), Value(x, "NUME"), x["TIP"], Value(x, "SERIE"), Value(x, "NUMAR"), DateTime.Parse(x["DATA_DOC"], CultureInfo.InvariantCulture), DateTime.Parse(x["DATA_REC"], CultureInfo.InvariantCulture), DateTime.Parse(x["DATA_SCAD"], CultureInfo.InvariantCulture), decimal.Parse(x["BAZA"], CultureInfo.InvariantCulture), decimal.Parse(x["TVA"], CultureInfo.InvariantCulture), Value(x, "OBS"), x["EXCLUS"] == "1", x["ARHIVAT"] == "1", x["MONEDA"])).ToList();
    }

    /// <summary>
    /// Rejects a negative Id, a partner that is not positive, an unknown type, a blank number, or
    /// texts longer than 40, 25 and 1000 characters.
    /// </summary>
    static void ValidateManual(ManualInvoice d)
    {
        CurrencyRules.Require(d.Currency);
        if (d.Id < 0 || d.Partner <= 0 || d.Type is not ("intrare" or "retur" or "iesire" or "storno") || string.IsNullOrWhiteSpace(d.Number) || d.Number.Length > 40 || d.Series.Length > 25 || d.Note.Length > 1000)
            throw new Exception("Partener, tip sau numar invalid; verificati lungimea textelor.");
        // Amounts must be nonzero in total, have at most 2 decimals, and stay within the magnitude
        // bound. Retur and storno need Base and Vat of zero or below, and the other types zero or
        // above. For example, a storno with Base -100 and Vat -21 passes, while Base 100.005 fails
        // the rounding test.
        if (d.Total == 0 || new[] { d.Base, d.Vat, d.Total }.Any(x => decimal.Round(x, 2) != x || Math.Abs(x) > 9999999999999999.99m)
            || (d.Type is "retur" or "storno" ? d.Base > 0 || d.Vat > 0 : d.Base < 0 || d.Vat < 0) || d.Due.Date < d.Date.Date)
            throw new Exception("Baza / TVA invalida. Retururile si storno au valori negative; scadenta nu poate preceda factura.");
    }

    /// <summary>
    /// Returns a PSQL IF statement for inclusion in an EXECUTE BLOCK. It raises PLATI_VALIDATION if
    /// the document has any allocation. By default allocations on ANULAT acts are ignored, while
    /// includeCancelled makes those block as well.
    /// </summary>
    static string ManualUnused(long id, bool includeCancelled = false) => $"IF(EXISTS(SELECT 1 FROM PLATI_ALOCARI A JOIN PLATI_ACTE G ON G.ID=A.ACT_ID WHERE A.DOCUMENT_ID={id} {(includeCancelled ? "" : " AND G.STARE<>'ANULAT'")})) THEN EXCEPTION PLATI_VALIDATION 'Manual invoice has active allocations or protected history';";
    /// <summary>
    /// Inside one EXECUTE BLOCK, the row must still be manual, carry the caller's revision, and be
    /// neither excluded nor archived; it must also have no allocations on active acts. Only then
    /// are EXCLUS and the revision updated and an audit row written, so any failed check raises
    /// before anything changes. SET TERM ; restores the statement terminator after the block ended
    /// with ^.
    /// </summary>
    public Task ExcludeManual(ManualInvoice d) => Run(Begin + $"EXECUTE BLOCK AS BEGIN IF(NOT EXISTS(SELECT 1 FROM PLATI_DOCUMENTE WHERE ID={d.Id} AND SURSA='MANUAL' AND REVIZIE={d.Revision} AND EXCLUS=0 AND ARHIVAT=0)) THEN EXCEPTION PLATI_VALIDATION 'Manual invoice changed; refresh list'; {ManualUnused(d.Id)} UPDATE PLATI_DOCUMENTE SET EXCLUS=1,REVIZIE=REVIZIE+1 WHERE ID={d.Id}; INSERT INTO PLATI_AUDIT(UTILIZATOR,OBIECT,OBIECT_ID,ACTIUNE,DETALII) VALUES(CURRENT_USER,'PLATI_DOCUMENTE',{d.Id},'ANULARE_MANUAL','Manual invoice excluded; history retained'); END^\nSET TERM ; ^\nCOMMIT;\nQUIT;\n");

    /// <summary>
    /// An opening act is one with type 7 and the OpeningSeries series; the type alone is not
    /// enough.
    /// </summary>
    internal static bool IsOpening(PaymentRequest p) => p.Type == 7 && p.Series == OpeningSeries;
    public async Task<DateTime?> OpeningStart()
    {
        var rows = await Run(ReadStart + "SELECT VALOARE FROM PLATI_SETARI WHERE CHEIE='OPERARE.DATA_START';\nROLLBACK;\nQUIT;\n");
        // Returns null unless exactly one setting row exists and its value is a valid date in the
        // exact yyyy-MM-dd format.
        return rows.Count == 1 && DateTime.TryParseExact(rows[0]["VALOARE"], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
    }
}

/*
 * Starts the application either as a console self-check or as the normal login-then-main-window
 * session, chosen by the first command-line argument. Each recognised switch builds its own
 * PaymentRepository or BoReader, blocks on the async work, prints a result line, sets exit code 1
 * on any exception and returns before a window is opened. Most database checks take the database
 * from the second argument and the credentials from the ISC_USER and ISC_PASSWORD environment
 * variables, with fixed fallbacks. Without a recognised switch, the language is loaded,
 * connections are read from Plati.ini, the Login dialog runs and its choices open MainForm.
 */
using System.Data;
using System.Reflection;

namespace Plati;

static class Program
{
    internal static string AppVersion => typeof(Program).Assembly.GetName().Version!.ToString(3);
    /// <summary>
    /// Reads the icon embedded under "Plati.Toro.ico" and throws if the resource is absent. The
    /// clone is returned so the caller gets an Icon that does not depend on the stream and the
    /// source icon, both disposed at the end of the method; the caller owns the returned icon.
    /// </summary>
    internal static Icon LoadIcon()
    {
        using var s = typeof(Program).Assembly.GetManifestResourceStream("Plati.Toro.ico") ?? throw new InvalidOperationException("Application icon missing.");
        using var generic = new Icon(s);
        return (Icon)generic.Clone();
    }

    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread for dialogs, clipboard and
    /// COM-based controls.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // Only the first argument selects a check, and each check returns, so at most one runs per
        // start. GetAwaiter().GetResult() blocks on the task and rethrows the original exception
        // instead of an AggregateException, which keeps the printed message readable.
        if (args.FirstOrDefault() == "--check-partners")
        {
            try
            {
                // When no database argument is given, the check uses "localhost:plati-bo".
                var p = new PaymentRepository(args.ElementAtOrDefault(1) ?? "localhost:plati-bo", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "");
                var partners = p.BoPartners().GetAwaiter().GetResult();
                // A repeated ID makes the distinct count smaller than the row count, for example
                // 10 rows with 9 distinct IDs, and that throws.
                if (partners.Rows.Cast<DataRow>().Select(r => (int)r["ID_PARTENER"]).Distinct().Count() != partners.Rows.Count)
                    throw new Exception("Duplicate BO partner IDs.");
                // with_bank counts partners whose CONT column is not null, empty or whitespace.
                Console.WriteLine($"OK BO partners={partners.Rows.Count}; fields={partners.Columns.Count}; with_bank={partners.Rows.Cast<DataRow>().Count(r => !string.IsNullOrWhiteSpace((string)r["CONT"]))}");
            }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--check-bank-data")
        {
            try
            {
                var p = new PaymentRepository(args.ElementAtOrDefault(1) ?? "localhost:plati-bo", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "");
                // The third argument is parsed as a long and the fourth as an int and passed to
                // PaymentPrint. If either is missing or not a number, the exception is caught
                // below and reported as a failure.
                var data = BankPrintData.From(p.PaymentPrint(long.Parse(args[2]), int.Parse(args[3])).GetAwaiter().GetResult());
                Console.WriteLine($"Payer: {data.Payer.Name} | {data.Payer.Fiscal} | {data.Payer.Address} | {data.Payer.Iban} | {data.Payer.Bank}");
                Console.WriteLine($"Beneficiary: {data.Beneficiary.Name} | {data.Beneficiary.Fiscal} | {data.Beneficiary.Address} | {data.Beneficiary.Iban} | {data.Beneficiary.Bank}");
            }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); Environment.ExitCode = 1; }
            return;
        }
        // This check always uses "localhost:plati-bo" and ignores any database argument.
        if (args.FirstOrDefault() == "--check-opening-charset")
        {
            try { new PaymentRepository("localhost:plati-bo", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "").TestOpeningCharset().GetAwaiter().GetResult(); }
            catch (Exception ex) { Console.Error.WriteLine(ex); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--check-own-accounts")
        {
            try
            {
                var rows = new PaymentRepository(args.ElementAtOrDefault(1) ?? "localhost:plati-bo", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "").OwnAccounts().GetAwaiter().GetResult();
                // Prints the total of own accounts, how many are flagged CurrentBo and how many
                // are flagged IsDefault.
                Console.WriteLine($"Own accounts={rows.Count}; BO current={rows.Count(x => x.CurrentBo)}; default accounts={rows.Count(x => x.IsDefault)}");
            }
            catch (Exception ex) { Console.Error.WriteLine(ex); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--check-cash-source")
        {
            // The database argument is required here and has no default. Without it, the index
            // exception is caught and reported with exit code 1. The same holds for the next three
            // checks.
            try { new PaymentRepository(args[1], Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "").TestCashReadOnly().GetAwaiter().GetResult(); }
            catch (Exception ex) { Console.Error.WriteLine(ex); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--check-cash-limits")
        {
            try { new PaymentRepository(args[1], Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "").RunRepositoryTestAsync().GetAwaiter().GetResult(); }
            catch (Exception ex) { Console.Error.WriteLine(ex); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--check-bo-account")
        {
            try { new PaymentRepository(args[1], Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "").TestBoOwnAccount().GetAwaiter().GetResult(); }
            catch (Exception ex) { Console.Error.WriteLine(ex); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--check-opening")
        {
            try { new PaymentRepository(args[1], Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "").TestOpening().GetAwaiter().GetResult(); }
            catch (Exception ex) { Console.Error.WriteLine(ex); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--check-company-bo")
        {
            try
            {
                var p = new PaymentRepository(args.ElementAtOrDefault(1) ?? "localhost:plati-bo", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "");
                // Feeds MapCompany hand-built rows: a RAND "C" row keyed FIRMA.NUME with an old
                // value, and RAND "B" rows keyed by COD for name, fiscal code and a placeholder
                // account. This exercises the mapping without touching the database.
                Dictionary<string, string> mapped = PaymentRepository.MapCompany([new() { ["RAND"] = "C", ["CHEIE"] = "FIRMA.NUME", ["VALOARE"] = "OLD" }, new() { ["RAND"] = "B", ["COD"] = "SOC_NUME", ["VALOARE"] = "BO NAME" }, new() { ["RAND"] = "B", ["COD"] = "SOC_CF", ["VALOARE"] = "RO123" }, new() { ["RAND"] = "B", ["COD"] = "SOC_CONT", ["VALOARE"] = "<cont>" }]);
                // Expects the "B" name to replace the "C" value and the fiscal code to map to
                // FIRMA.COD_FISCAL. With no "B" address row, FIRMA.ADRESA must stay empty, and
                // BoCompanyAccount must return empty for the placeholder account. Any mismatch
                // throws.
                if (mapped["FIRMA.NUME"] != "BO NAME" || mapped["FIRMA.COD_FISCAL"] != "RO123" || mapped["FIRMA.ADRESA"] != "" || PaymentRepository.BoCompanyAccount(mapped) != "") throw new Exception("BO company precedence/mapping failed.");
                var actual = p.Company().GetAwaiter().GetResult();
                // For each BoCompanyMap entry, prints the entry's key with the live company value
                // stored under the entry's mapped key.
                foreach (var e in PaymentRepository.BoCompanyMap) Console.WriteLine($"{e.Key}={actual[e.Value]}");
                Console.WriteLine("PASS BO company mapping; BO overrides stale PLATI values; missing BO fields remain empty; placeholder account rejected");
            }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--check-connections")
        {
            // Reads the connection list from the file in the second argument, or from Plati.ini
            // beside the executable. It prints each option's key, description, database and Odbc
            // value, so a malformed file surfaces as a failure.
            try { foreach (var c in ConnectionSettings.Load(args.ElementAtOrDefault(1) ?? Path.Combine(AppContext.BaseDirectory, "Plati.ini"))) Console.WriteLine($"{c.Key}={c.Description}|{c.Database}|{c.Odbc}"); }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--check")
        {
            try
            {
                // Loads the documents through BoReader. Duplicate document IDs fail the check, in
                // the same way partner IDs are checked above.
                var docs = new BoReader(args.ElementAtOrDefault(1) ?? "localhost:plati-bo", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "").Load().GetAwaiter().GetResult();
                if (docs.Select(x => x.Id).Distinct().Count() != docs.Count) throw new Exception("Duplicate document IDs.");
                // Totals are formatted with the invariant culture, so the decimal separator is
                // always a dot whatever the machine's regional settings.
                Console.WriteLine($"OK documents={docs.Count}; partners={docs.Select(x => x.Partner).Distinct().Count()}; negatives={docs.Count(x => x.Value < 0)}; export_total={docs.Sum(x => x.Value).ToString(System.Globalization.CultureInfo.InvariantCulture)}; own_paid={docs.Sum(x => x.Paid).ToString(System.Globalization.CultureInfo.InvariantCulture)}");
            }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--check-statements")
        {
            try
            {
                var p = new PaymentRepository(args.ElementAtOrDefault(1) ?? "localhost:plati-bo", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "");
                // The same statement checks run once for payments (PLATA) and once for receipts
                // (INCASARE).
                foreach (var direction in new[] { "PLATA", "INCASARE" })
                {
                    // Runs the detailed document report over a range wide enough to include every
                    // date and discards the result. Only a query error can fail this step.
                    p.DetailedReport(DetailedReportKind.Documents, direction, new DateTime(1900, 1, 1), new DateTime(2100, 1, 1), false, true, "RON").GetAwaiter().GetResult();
                    // For PLATA the partner is taken from the first BoReader document; for
                    // INCASARE it comes from the first Outgoing row. First() throws when the
                    // source is empty, so an empty source fails the check.
                    var partner = direction == "PLATA" ? new BoReader(args.ElementAtOrDefault(1) ?? "localhost:plati-bo", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "").Load().GetAwaiter().GetResult().First().Partner : p.Outgoing().GetAwaiter().GetResult().First().Partner;
                    var statement = p.PartnerStatement(partner, direction, new DateTime(1900, 1, 1), new DateTime(2100, 1, 1), "RON").GetAwaiter().GetResult();
                    // The ledger is built only so that any error in StatementLedger.Build fails
                    // the check; its result is not used.
                    StatementLedger.Build(statement, new DateTime(1900, 1, 1), new DateTime(2100, 1, 1));
                    if (statement.Master.Rows.Count == 0) throw new Exception("Expected nonempty statement.");
                    // Every statement row must satisfy initial balance plus invoiced minus paid
                    // equals final balance. For example, 100 + 50 − 30 must equal 120, otherwise
                    // the check throws.
                    if (statement.Master.Rows.Cast<DataRow>().Any(r => (decimal)r["Sold_initial"] + (decimal)r["Facturat_perioada"] - (decimal)r["Achitat_perioada"] != (decimal)r["Sold_final"])) throw new Exception("Statement balance identity failed.");
                    // int.MaxValue is used as a partner ID expected to match nothing. Any row in
                    // either table means the statement leaks data from other partners.
                    var foreign = p.PartnerStatement(int.MaxValue, direction, new DateTime(1900, 1, 1), new DateTime(2100, 1, 1), "RON").GetAwaiter().GetResult();
                    if (foreign.Master.Rows.Count != 0 || foreign.Details.Rows.Count != 0) throw new Exception("Statement partner isolation failed.");
                    Console.WriteLine("PASS read-only partner statement " + direction + " invoices=" + statement.Master.Rows.Count);
                }
            }
            catch (Exception ex) { Console.Error.WriteLine(ex); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--check-drafts")
        {
            try
            {
                var p = new PaymentRepository(args.ElementAtOrDefault(1) ?? "localhost:plati-bo", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "");
                foreach (var direction in new[] { "PLATA", "INCASARE" })
                {
                    var rows = p.PendingDrafts(direction).GetAwaiter().GetResult();
                    // The pending queue for each direction may only hold rows whose STARE is
                    // "CIORNA" and whose ARHIVAT is "0".
                    if (rows.Any(r => r["STARE"] != "CIORNA" || r["ARHIVAT"] != "0")) throw new Exception("Nonpending record in queue.");
                    Console.WriteLine("PASS read-only pending draft query " + direction + ": " + rows.Count);
                }
            }
            catch (Exception ex) { Console.Error.WriteLine(ex); Environment.ExitCode = 1; }
            return;
        }

        if (args.FirstOrDefault() == "--check-payments")
        {
            try
            {
                // The database and credentials are kept in locals because both the repository and
                // BoReader need the same connection.
                var database = args.ElementAtOrDefault(1) ?? "localhost:plati-bo";
                var userName = Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA";
                var password = Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "";
                var p = new PaymentRepository(database, userName, password);
                var docs = new BoReader(database, userName, password).Load().GetAwaiter().GetResult();
                // Picks the first incoming ("intrare") document with more than 1 left to pay. For
                // example, value 100 with 98.5 paid leaves 1.5 and qualifies, so the allocations
                // of 1 below fit its balance.
                var document = docs.First(x => x.Type == "intrare" && x.Value - x.Paid > 1m);
                var partner = document.Partner;
                int type = 1; string series = "TEST";
                // A new 32-hex-digit GUID ("N" format) gives each run a payment number that cannot
                // collide with stored ones.
                var number = Guid.NewGuid().ToString("N");
                // A confirmed request for amount 1 with one line allocating 1 against the chosen
                // document, carrying the document's current value. The description includes an
                // apostrophe and accented letters.
                var payment = new PaymentRequest(partner, type, series, number, DateTime.Today, DateTime.Today, 1m, "Rollback test: O'Brien / arvíztűrő", "", "", "", "", true, [new PaymentLine(document.Id, document.Value, 1m, "RON")]);
                // Payment count for the partner before any save. The final step compares against
                // it to prove that nothing was left behind.
                var before = p.List(document.Partner).GetAwaiter().GetResult().Count;
                // Every Save in this check passes true as its second argument, and each step
                // reports its save as rolled back. The final count comparison checks that.
                p.Save(payment, true).GetAwaiter().GetResult();
                Console.WriteLine("PASS confirmed save rolled back");
                // The with expression copies the request and changes only Confirm, so the same
                // data is saved as a draft.
                p.Save(payment with { Confirm = false }, true).GetAwaiter().GetResult();
                Console.WriteLine("PASS draft save rolled back");
                bool changedRejected = false;
                // The line claims a document value 1 higher than the stored one. Save must reject
                // it, and any exception counts as the expected rejection.
                try { p.Save(payment with { Lines = [new PaymentLine(document.Id, document.Value + 1m, 1m, "RON")] }, true).GetAwaiter().GetResult(); }
                catch (Exception) { changedRejected = true; }
                if (!changedRejected) throw new Exception("Changed source was accepted.");
                Console.WriteLine("PASS changed invoice rejected");
                bool overpaymentRejected = false;
                // Allocates the document's full value plus 1, which is more than the document's
                // whole value. Only a rejection whose message has the "Sold disponibil:" text and
                // the invoice number, and no "SQL>" text, passes. A raw database error does not
                // count.
                try { p.Save(payment with { Amount = document.Value + 1m, Lines = [new PaymentLine(document.Id, document.Value, document.Value + 1m, "RON")] }, true).GetAwaiter().GetResult(); }
                catch (Exception ex) { overpaymentRejected = ex.Message.Contains("Sold disponibil:") && ex.Message.Contains(document.Number) && !ex.Message.Contains("SQL>"); }
                if (!overpaymentRejected) throw new Exception("Overpayment accepted or friendly invoice message missing.");
                Console.WriteLine("PASS overpayment rejected");
                p.TestBlockedPayment(payment).GetAwaiter().GetResult();
                var beforeSettings = p.GetPartnerSettings(document.Partner).GetAwaiter().GetResult();
                // Saves changed settings with true as the fifth argument. Records compare by
                // value, so reading the settings back must give a record equal to the one read
                // before.
                p.SavePartnerSettings(beforeSettings, true, 14, 2, "Rollback O'Brien", true).GetAwaiter().GetResult();
                if (p.GetPartnerSettings(document.Partner).GetAwaiter().GetResult() != beforeSettings) throw new Exception("Settings rollback failed.");
                Console.WriteLine("PASS partner settings save and rollback");
                bool staleSettingsRejected = false;
                // Id -999 makes the request not match the stored settings. Only an exception
                // mentioning "Settings changed" passes; any other exception escapes the filter to
                // the outer catch and fails the whole check.
                try { p.SavePartnerSettings(beforeSettings with { Id = -999 }, false, 7, 1, "stale", true).GetAwaiter().GetResult(); }
                catch (Exception ex) when (ex.Message.Contains("Settings changed")) { staleSettingsRejected = true; }
                if (!staleSettingsRejected) throw new Exception("Stale settings accepted.");
                Console.WriteLine("PASS stale partner settings rejected");
                // Finds a document with a negative remaining balance (a credit) whose partner also
                // has a document with more than 2 left to pay. First() throws when no such pair
                // exists.
                var pair = docs.Where(x=>x.Value-x.Paid<0).Select(n=>new{Negative=n,Positive=docs.FirstOrDefault(d=>d.Partner==n.Partner&&d.Value-d.Paid>2m)}).First(x=>x.Positive!=null);
                // The transfer is the smallest of 1, the credit's remaining size and half the open
                // invoice's balance, floored to cents. For example, credit −0.757 and invoice
                // balance 3 give min(1, 0.757, 1.5) = 0.757, floored to 0.75.
                decimal transfer=Math.Min(1m,Math.Min(-(pair.Negative.Value-pair.Negative.Paid),(pair.Positive.Value-pair.Positive.Paid)/2));transfer=Math.Floor(transfer*100)/100;
                // Allocates twice the transfer to the invoice and minus the transfer to the
                // credit. The lines net to the request amount: 1.50 − 0.75 = 0.75.
                var positiveRequest = payment with { Partner = pair.Positive.Partner, Amount = transfer, Number = Guid.NewGuid().ToString("N"), Lines = [new PaymentLine(pair.Positive.Id,pair.Positive.Value,transfer*2,"RON"),new PaymentLine(pair.Negative.Id,pair.Negative.Value,-transfer,"RON")] };
                p.Save(positiveRequest,true).GetAwaiter().GetResult();
                Console.WriteLine("PASS invoice plus negative credit allocation rolled back");
                // Type 7 with amount 0 and lines of +transfer and −transfer, so the credit offsets
                // the invoice with no money moved.
                p.Save(positiveRequest with { Type = 7, Amount=0, Lines = [new PaymentLine(pair.Positive.Id,pair.Positive.Value,transfer,"RON"),new PaymentLine(pair.Negative.Id,pair.Negative.Value,-transfer,"RON")] },true).GetAwaiter().GetResult();
                Console.WriteLine("PASS zero cash compensation rolled back");
                // Allocating a positive 1 against the negative document must be rejected with the
                // "Operatia nu a fost salvata" message. Any other exception fails the check
                // through the outer catch.
                PaymentRequest sameSign=payment with{Partner=pair.Negative.Partner,Lines=[new PaymentLine(pair.Negative.Id,pair.Negative.Value,1,"RON")]};var wrongSign=false;try{p.Save(sameSign,true).GetAwaiter().GetResult();}catch(Exception ex)when(ex.Message.Contains("Operatia nu a fost salvata")){wrongSign=true;}if(!wrongSign)throw new Exception("Wrong sign accepted.");Console.WriteLine("PASS wrong credit sign rejected");
                p.TestLifecycle(payment).GetAwaiter().GetResult();
                // If the partner's payment count differs from the count taken at the start, a test
                // save persisted.
                if (p.List(document.Partner).GetAwaiter().GetResult().Count != before) throw new Exception("Test left payment rows.");
                Console.WriteLine("PASS no test payments persisted");
            }
            catch (Exception ex) { Console.Error.WriteLine(ex.ToString()); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--check-avizes")
        {
            try { new PaymentRepository(args.ElementAtOrDefault(1) ?? "localhost:plati-bo", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "").TestAvizes().GetAwaiter().GetResult(); }
            catch (Exception ex) { Console.Error.WriteLine(ex.ToString()); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--check-cashbank")
        {
            try
            {
                var p = new PaymentRepository(args.ElementAtOrDefault(1) ?? "localhost:plati-bo", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "");
                // The three cash and bank checks run in order and stop at the first exception.
                p.TestManagedAccounts().GetAwaiter().GetResult();
                p.TestCashBank().GetAwaiter().GetResult();
                p.TestBankDueDates().GetAwaiter().GetResult();
            }
            catch (Exception ex) { Console.Error.WriteLine(ex.ToString()); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--check-company")
        {
            try { new PaymentRepository(args.ElementAtOrDefault(1) ?? "localhost:plati-bo", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "").TestCompany().GetAwaiter().GetResult(); }
            catch (Exception ex) { Console.Error.WriteLine(ex.ToString()); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--check-archive")
        {
            try { new PaymentRepository(args.ElementAtOrDefault(1) ?? "localhost:plati-bo", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "").TestArchive().GetAwaiter().GetResult(); }
            catch (Exception ex) { Console.Error.WriteLine(ex.ToString()); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--check-outgoing")
        {
            try { new PaymentRepository(args.ElementAtOrDefault(1) ?? "localhost:plati-bo", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "").TestOutgoing().GetAwaiter().GetResult(); }
            catch (Exception ex) { Console.Error.WriteLine(ex.ToString()); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--check-receipts")
        {
            try { new PaymentRepository(args.ElementAtOrDefault(1) ?? "localhost:plati-bo", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "").TestReceipts().GetAwaiter().GetResult(); }
            catch (Exception ex) { Console.Error.WriteLine(ex.ToString()); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--check-manual")
        {
            // This check and the orders, advanced and fx checks default the database argument to
            // an empty string instead of "localhost:plati-bo".
            try { new PaymentRepository(args.ElementAtOrDefault(1) ?? "", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "").TestManualLifecycleAsync().GetAwaiter().GetResult(); }
            catch (Exception ex) { Console.Error.WriteLine(ex.ToString()); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--check-reports")
        {
            try { new PaymentRepository(args.ElementAtOrDefault(1) ?? "localhost:plati-bo", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "").TestReportQueries().GetAwaiter().GetResult(); }
            catch (Exception ex) { Console.Error.WriteLine(ex.ToString()); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--check-orders")
        {
            try { new PaymentRepository(args.ElementAtOrDefault(1) ?? "", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "").TestCurrencyOrders().GetAwaiter().GetResult(); }
            catch (Exception ex) { Console.Error.WriteLine(ex.ToString()); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--check-connection")
        {
            try
            {
                var table = new PaymentRepository(args.ElementAtOrDefault(1) ?? "localhost:plati-bo", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "").ConnectionPreflight().GetAwaiter().GetResult();
                foreach (DataRow row in table.Rows) Console.WriteLine(string.Join(" | ", row.ItemArray));
                // The preflight table's Nivel column marks severity. Any "EROARE" row sets exit
                // code 1 even though every row is still printed.
                if (table.Rows.Cast<DataRow>().Any(x => (string)x["Nivel"] == "EROARE")) Environment.ExitCode = 1;
            }
            catch (Exception ex) { Console.Error.WriteLine(ex.ToString()); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--check-integrity")
        {
            try
            {
                var table = new PaymentRepository(args.ElementAtOrDefault(1) ?? "localhost:plati-bo", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "").Integrity().GetAwaiter().GetResult();
                foreach (DataRow row in table.Rows) Console.WriteLine(string.Join(" | ", row.ItemArray));
                Console.WriteLine($"Integrity findings: {table.Rows.Count}");
                // Integrity findings are all printed and counted. Only findings whose NIVEL is
                // "EROARE" make the run fail.
                if (table.Rows.Cast<DataRow>().Any(x => (string)x["NIVEL"] == "EROARE")) Environment.ExitCode = 1;
            }
            catch (Exception ex) { Console.Error.WriteLine(ex.ToString()); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--check-advanced")
        {
            try { new PaymentRepository(args.ElementAtOrDefault(1) ?? "", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "").TestAdvancedFeatures().GetAwaiter().GetResult(); }
            catch (Exception ex) { Console.Error.WriteLine(ex.ToString()); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--check-update")
        {
            try
            {
                // The startup update tests always run. The database script test runs only when a
                // database argument is given. The script path comes from the third argument, or
                // from Install/update.sql one folder above the executable.
                StartupUpdateTests.Run().GetAwaiter().GetResult();
                if (args.ElementAtOrDefault(1) is { } database)
                    new PaymentRepository(database, Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "")
                        .TestStartupSql(args.ElementAtOrDefault(2) ?? Path.Combine(AppContext.BaseDirectory, "..", "Install", "update.sql")).GetAwaiter().GetResult();
            }
            catch (Exception ex) { Console.Error.WriteLine(ex.ToString()); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--check-fx")
        {
            try { new PaymentRepository(args.ElementAtOrDefault(1) ?? "", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "").TestFx().GetAwaiter().GetResult(); }
            catch (Exception ex) { Console.Error.WriteLine(ex.ToString()); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--check-currency")
        {
            try { CurrencyRules.Test(); }
            catch (Exception ex) { Console.Error.WriteLine(ex.ToString()); Environment.ExitCode = 1; }
            return;
        }
        // Applies the Windows Forms startup configuration. It has to run before any form is
        // created, which is why every check above it is console-only and every check below it may
        // create windows.
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        if (args.FirstOrDefault() == "--check-navigation")
        {
            try { InputNavigation.Test(); }
            catch (Exception ex) { Console.Error.WriteLine(ex); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--check-languages")
        {
            try { LanguageTests.Run(); }
            catch (Exception ex) { Console.Error.WriteLine(ex); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--manual-capture")
        {
            try
            {
                // The second argument is the output folder and is required; the third selects the
                // language and defaults to "RO". The dictionary is initialised after the language
                // is set so that captured screens use it.
                Dictionar.SetLanguage(args.ElementAtOrDefault(2) ?? "RO");
                Dictionar.Initialize();
                ManualScreenshots.Capture(args.ElementAtOrDefault(1) ?? throw new Exception("Folder necesar."));
            }
            catch (Exception ex) { Console.Error.WriteLine(ex.ToString()); Environment.ExitCode = 1; }
            return;
        }
        if (args.FirstOrDefault() == "--check-ui")
        {
            // The language comes from the second argument and defaults to "RO". It is set before
            // Initialize, as at normal startup.
            Dictionar.SetLanguage(args.ElementAtOrDefault(1) ?? "RO");
            Dictionar.Initialize();
            try
            {
                // Two connection options whose keys are the values the Login selection is tested
                // with below.
                var options = new List<ConnectionOption>
                {
                    new("DB.Local","Local","localhost","3050","plati-bo","local"),
                    new("DB.Remote","Remote","example.invalid","3051","supermarket-bo","remote")
                };
                // Expected outcomes: no selection, "DB.Local" and a string that is not a key
                // ("localhost:plati-bo") must all fall back to the first option. Only "DB.Remote"
                // selects the second.
                foreach (string? selected in new[] { null, "DB.Local", "DB.Remote", "localhost:plati-bo" })
                {
                    // Reading Handle forces the native window to be created without showing it, so
                    // constructor and handle-creation code run and can throw.
                    using var choice = new Login(options, selected); _ = choice.Handle;
                    string expected = selected == "DB.Remote" ? options[1].Database : options[0].Database;
                    if (choice.Database != expected) throw new Exception("Incorrect selection: " + selected);
                }
                // An empty connection list must throw ArgumentException. The plain Exception
                // thrown when construction succeeds is not caught here and fails the check.
                try { using var empty = new Login([], null); throw new Exception("Empty list accepted."); }
                catch (ArgumentException) { }
                // The account manager is built once with a null argument and once with 1 to
                // exercise both layouts. "layout-test" is only a database name passed to the
                // repository.
                using (var f = new AccountManagerForm(new PaymentRepository("layout-test", "", ""), null, "Firma")) _ = f.Handle;
                using (var f = new AccountManagerForm(new PaymentRepository("layout-test", "", ""), 1, "Test")) _ = f.Handle;
                var firms = new List<CustomerChoice> { new(1, "TEST") };
                using (var f = new ManualInvoiceEditor(firms, null, "RON")) { _ = f.Handle; f.PerformLayout(); }
                using (var f = new MainForm("layout-test", "", "")) { f.ValidateLayout(); f.ValidateListBehavior(); }
                var repository = new PaymentRepository("layout-test", "", "");
                int partnerId = 1; string partnerName = "Test";
                var docs = new List<Document> { new(1, 1, "Test", "intrare", "A", "1", "2024-01-01", "2024-01-01", "2024-02-01", 100m, 0m, "RON") };
                using (var editor = new PaymentEditor(repository, partnerId, partnerName, docs)) { _ = editor.Handle; editor.PerformLayout(); }
                var document = new Document(1, 1, "Test", "intrare", "A", "1", "2024-01-01", "2024-01-01", "2024-02-01", 100m, 10m, "RON");
                int existingPartner = 1, existingType = 1; string existingSeries = "A", existingNumber = "1";
                DateTime existingDate = DateTime.Today, existingDue = DateTime.Today; decimal existingAmount = 20m;
                string existingExplanation="",existingPartnerAccount="",existingPartnerBank="",existingFirmAccount="",existingFirmBank="";
                bool existingConfirm=false;
                // A stored payment with 20 paid and one line allocating 10 against document 1. The
                // two editors below open it as a draft and as a confirmed entry.
                var existing = new PaymentRequest(existingPartner, existingType, existingSeries, existingNumber,
                    existingDate, existingDue, existingAmount, existingExplanation,
                    existingPartnerAccount,
                    existingPartnerBank, existingFirmAccount, existingFirmBank,
                    existingConfirm,
                    [new PaymentLine(1, 100m, 10m, "RON")]);
                using (var editor = new PaymentEditor(new PaymentRepository("layout-test", "", ""), 1, "Test", [document], null, new PaymentEntry(1, 1, "CIORNA", existing))) _ = editor.Handle;
                using (var editor = new PaymentEditor(new PaymentRepository("layout-test", "", ""), 1, "Test", [document], null, new PaymentEntry(1, 1, "CONFIRMAT", existing with { Confirm = true }))) _ = editor.Handle;
                // A storno receipt has a negative amount and a negative allocation against a
                // document whose value is negative. Validate must accept it, and an editor must
                // open on it.
                var storno = existing with { Direction = "INCASARE", Amount = -10m, Lines = [new PaymentLine(2, -20m, -10m, "RON")] };
                PaymentRepository.Validate(storno);
                using (var editor = new PaymentEditor(new PaymentRepository("layout-test", "", ""), 1, "Test", [new Document(2, 1, "Test", "storno", "S", "2", "2024-01-01", "2024-01-01", "2024-01-01", -20m, -5m, "RON")], null, new PaymentEntry(1, 1, "CIORNA", storno), true)) _ = editor.Handle;
                // The allocation must have the same sign as the balance and must not exceed its
                // size. (−10, −20) and (10, 20) pass; (10, −20) fails on sign and (−21, −20) fails
                // on size.
                if (!PaymentEditor.WithinBalance(-10m,-20m)||PaymentEditor.WithinBalance(10m,-20m)||PaymentEditor.WithinBalance(-21m,-20m)||!PaymentEditor.WithinBalance(10m,20m))throw new Exception("Signed allocation bounds failed.");
                using (var f = new FxWorkspace(new PaymentRepository("layout-test", "", ""))) _ = f.Handle;
                using (var f = new PartnerDirectoryForm(new PaymentRepository("layout-test", "", ""))) _ = f.Handle;
                using (var f = new PartnerSettingsForm(new PaymentRepository("layout-test", "", ""), new PartnerSettings(0, 1, false, null, null, "", "", "", 7), "Test")) _ = f.Handle;
                using (var f = new OutgoingBrowserForm(new PaymentRepository("layout-test", "", ""), false)) f.Test();
                using (var f = new OutgoingBrowserForm(new PaymentRepository("layout-test", "", ""), true)) f.Test();
                var fxDocs = new List<Document> { new(-1, 1, "EXEMPLU SRL", "intrare", "EU", "100", "2026-10-27", "2026-10-27", "2026-11-27", 121m, 0m, "EUR") };
                using (var f = new FxPaymentEditor(new PaymentRepository("layout-test", "", ""), 1, "EXEMPLU SRL", "PLATA", fxDocs)) f.TestView();
                using (var f = new OrderManagerForm(new PaymentRepository("layout-test", "", ""), "PLATA")) f.Test();
                using (var f = new CashOrderEditor(new List<OwnAccount>(), "INCASARE", "EUR")) _ = f.Handle;
                // Both the Avizes and the Advances report kinds are opened and checked through
                // TestView.
                foreach (var kind in new[] { DetailedReportKind.Avizes, DetailedReportKind.Advances }) using (var f = new DetailedReportForm(new PaymentRepository("layout-test", "", ""), kind, DateTime.Today, DateTime.Today)) f.TestView();
                // The static checks run after the forms, so a layout failure is reported before
                // them.
                PaymentRepository.TestConnectionContract();
                BankCalibration.Test();
                CurrencyRules.Test();
                BankFormTests.Run();
                PaymentPrintLayout.Test(); LedgerPrint.Test();
                DetailedReportForm.ValidateExport();
                using (var f = new DetailedReportForm(new PaymentRepository("layout-test", "", ""), DetailedReportKind.Documents, DateTime.Today.AddDays(-30), DateTime.Today)) _ = f.Handle;
                // Printed only when every step above completed without an exception.
                Console.WriteLine("OK login initialization and main layout at 950, 1250 and 1600 pixels.");
            }
            catch (Exception ex) { Console.Error.WriteLine(ex.ToString()); Environment.ExitCode = 1; }
            return;
        }
        // Normal startup: the saved language preference is applied and the dictionary initialised
        // before any window or message is shown.
        Dictionar.SetLanguage(LoginPreferences.Load().Language);
        Dictionar.Initialize();
        List<ConnectionOption> connections;
        // The connection list is read from Plati.ini beside the executable. If it cannot be read,
        // the error is shown in a message box titled Plati.ini and the application exits without
        // opening the login.
        try { connections = ConnectionSettings.Load(Path.Combine(AppContext.BaseDirectory, "Plati.ini")); }
        catch (Exception ex) { Dictionar.Show(ex.Message, "Plati.ini", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
        // The first argument, if any, is passed as the preselected connection; the UI check above
        // shows that a value which is not a key falls back to the first option.
        using var login = new Login(connections, args.FirstOrDefault());
        // Set only for the interactive login. The UI check leaves it unset.
        login.RememberChoices = true;
        // Closing or cancelling the login ends the program without opening the main window.
        if (login.ShowDialog() != DialogResult.OK) return;
        // MainForm receives the database, user and password chosen in the login, and the program
        // ends when it closes.
        Application.Run(new MainForm(login.Database, login.User, login.Password));
    }
}

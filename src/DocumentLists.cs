/*
 * Turns partner documents and raw payment rows into typed DataTables for the invoice and payment
 * views, and holds the self-tests that check them. A Document becomes a Documents row whose state
 * comes from InvoiceState, and ApplyInvoiceStates later recomputes that state using draft payment
 * acts. Links map an invoice Id to the act IDs allocated to it, each with its amount, and
 * InvoiceActs and ApplyInvoiceStates both read them. The source label is always taken from the
 * sign of Id: negative is MANUAL, anything else is BO.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
namespace Plati;

static class DocumentLists {
    /// <summary>
    /// Every whitespace-separated term must occur somewhere in the joined text, ignoring case and
    /// accents under the current culture. The text includes the partner code, "series/number" and
    /// series+number, so "serban AB/100" and "12 aruhaz" both match the Test document. An empty or
    /// blank query has no terms, so All returns true and every document matches.
    /// </summary>
    internal static bool Matches(Document x, string query) {
        var haystack = string.Join(" ", x.Name, x.Partner.ToString(CultureInfo.InvariantCulture), x.Series, x.Number, x.Series + "/" + x.Number, x.Series + x.Number);
        return query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).All(term => TextSearch.IndexOf(haystack, term) >= 0);
    }
    internal static DataTable Documents(IEnumerable<Document> source) {
        // Unparseable text becomes DBNull so the typed DateTime columns still accept the row and
        // sort as dates.
        object Date(string s) => DateTime.TryParse(s, CultureInfo.InvariantCulture, out var d) ? d : DBNull.Value;
        var t = new DataTable();
        t.Columns.Add("BO_ID", typeof(long));
        foreach (var c in new[] { "Sursa", "Partener", "Tip", "Serie", "Numar" }) t.Columns.Add(c);
        foreach (var c in new[] { "Data_doc", "Data_rec", "Scadenta" }) t.Columns.Add(c, typeof(DateTime));
        foreach (var c in new[] { "Valoare", "Achitat", "Sold" }) t.Columns.Add(c, typeof(decimal));
        t.Columns.Add("Stare");
        foreach (var x in source)
            t.Rows.Add(x.Id, x.Id < 0 ? "MANUAL" : "BO", x.Name, x.Type, x.Series, x.Number, Date(x.Date), Date(x.Received), Date(x.Due), x.Value, x.Paid, x.Value - x.Paid, InvoiceState(x));
        return t;
    }
    /// <summary>
    /// Checks run in this order: Value equal to Paid wins first, then any nonzero Paid, then the
    /// draft flag. Value 100 with Paid 20 gives "Platit partial". A document with Value 0 and Paid
    /// 0 counts as "Platit".
    /// </summary>
    internal static string InvoiceState(Document document, bool draft = false) => document.Value == document.Paid ? "Platit" : document.Paid != 0 ? "Platit partial" : draft ? "Ciorna" : "Actualizat";
    internal static void ApplyInvoiceStates(DataTable invoices, DataTable? acts, Dictionary<long, Dictionary<long, decimal>> links) {
        // A null acts table gives an empty set, so no invoice can reach the draft state.
        var drafts = acts?.Rows.Cast<DataRow>().Where(r => r["STARE"].ToString() == "CIORNA").Select(r => (long)r["ID"]).ToHashSet() ?? new();
        foreach (DataRow row in invoices.Rows) {
            var value = (decimal)row["Valoare"];
            var paid = (decimal)row["Achitat"];
            // An invoice counts as draft when any act linked to its BO_ID is a CIORNA act, even if
            // other linked acts are not drafts.
            var draft = links.TryGetValue((long)row["BO_ID"], out var linkedActs) && linkedActs.Keys.Any(drafts.Contains);
            // Repeats the InvoiceState rule on the table values, so the two must change together.
            row["Stare"] = value == paid ? "Platit" : paid != 0 ? "Platit partial" : draft ? "Ciorna" : "Actualizat";
        }
    }
    /// <summary>
    /// Returns nothing when from is after to. Only the given partner and RON documents pass, and
    /// unpaid drops fully paid ones. Either Due or Received is parsed, and a date that fails to
    /// parse excludes the document. until drops the lower bound. A sourceFilter other than "BO" or
    /// "MANUAL" keeps both sources.
    /// </summary>
    internal static IEnumerable<Document> PaymentInvoices(IEnumerable<Document> source, int partner, bool unpaid, DateTime from, DateTime to, string sourceFilter, bool useDue = false, bool until = false) =>
        from > to ? [] :
        source.Where(d => d.Partner == partner && d.Currency == "RON" && (!unpaid || d.Value != d.Paid) &&
            DateTime.TryParse(useDue ? d.Due : d.Received, CultureInfo.InvariantCulture, out var date) &&
            (until || date.Date >= from) && date.Date <= to &&
            (sourceFilter is not ("BO" or "MANUAL") || (d.Id < 0 ? "MANUAL" : "BO") == sourceFilter));
    /// <summary>
    /// With all set, every act is copied and no allocation column is added. Otherwise only acts
    /// linked to the invoice are copied, each with its allocated amount. A null or unlinked invoice
    /// gives an empty table.
    /// </summary>
    internal static DataTable InvoiceActs(DataTable source, Dictionary<long, Dictionary<long, decimal>> links, long? invoice, bool all) {
        // Clone copies the columns only, so rows are added one by one below.
        var result = source.Clone();
        if (!all) result.Columns.Add("Alocat_factura", typeof(decimal));
        var linked = invoice != null && links.TryGetValue(invoice.Value, out var value) ? value : new();
        foreach (DataRow sourceRow in source.Rows) {
            var id = (long)sourceRow["ID"];
            if (!all && !linked.ContainsKey(id)) continue;
            var row = result.NewRow();
            foreach (DataColumn column in source.Columns) row[column.ColumnName] = sourceRow[column];
            // The ContainsKey check above guarantees the lookup succeeds.
            if (!all) row["Alocat_factura"] = linked[id];
            result.Rows.Add(row);
        }
        return result;
    }
    /// <summary>
    /// Groups on the (Partner, Name) pair, so one code with two spellings of the name yields two
    /// rows. Sold is the sum of Value minus Paid.
    /// </summary>
    internal static DataTable Partners(IEnumerable<Document> source, bool totals = false) {
        var t = new DataTable();
        t.Columns.Add("Cod", typeof(int));
        t.Columns.Add("Partener");
        if (totals) { t.Columns.Add("Documente", typeof(int)); t.Columns.Add("Neachitate", typeof(int)); foreach (var c in new[] { "Valoare", "Achitat", "Sold" }) t.Columns.Add(c, typeof(decimal)); }
        foreach (var g in source.GroupBy(x => (x.Partner, x.Name)))
            if (totals) t.Rows.Add(g.Key.Partner, g.Key.Name, g.Count(), g.Count(x => x.Value != x.Paid), g.Sum(x => x.Value), g.Sum(x => x.Paid), g.Sum(x => x.Value - x.Paid));
            else t.Rows.Add(g.Key.Partner, g.Key.Name);
        return t;
    }

    /// <summary>
    /// Filters run in order: partner, opening balance, cancelled, then advance. STARE, VALOARE and
    /// ALOCAT are read by indexer, so every row must carry them.
    /// </summary>
    internal static DataTable Payments(IEnumerable<Dictionary<string, string>> rows, bool advancesOnly, bool includeCancelled = true, int? partner = null, bool includeOpening = true) {
        var table = new DataTable();
        foreach (var name in new[] { "ID", "Partener", "TIP_ACT", "SERIE", "NUMAR", "DATA_ACT", "VALOARE", "STARE", "REVIZIE", "ARHIVAT", "ALOCAT", "AVANS", "MONEDA" })
            table.Columns.Add(name, name == "ID" ? typeof(long) : name is "TIP_ACT" or "REVIZIE" or "ARHIVAT" ? typeof(int) : name is "VALOARE" or "ALOCAT" or "AVANS" ? typeof(decimal) : name == "DATA_ACT" ? typeof(DateTime) : typeof(string));
        foreach (var values in rows) {
            // With a partner given, a missing or non-numeric BO_PARTENER_ID drops the row.
            if (partner != null && (!int.TryParse(values.GetValueOrDefault("BO_PARTENER_ID"), out var id) || id != partner)) continue;
            if (!includeOpening && values.GetValueOrDefault("TIP_ACT") == "7" && values.GetValueOrDefault("SERIE") == PaymentRepository.OpeningSeries) continue;
            if (!includeCancelled && values["STARE"] == "ANULAT") continue;
            var value = decimal.Parse(values["VALOARE"], CultureInfo.InvariantCulture);
            var allocated = decimal.Parse(values["ALOCAT"], CultureInfo.InvariantCulture);
            // An advance must be CONFIRMAT with a positive unallocated rest. For example, 100.25 -
            // 0.25 = 100 is kept, while a fully allocated act is dropped.
            if (advancesOnly && (values["STARE"] != "CONFIRMAT" || value - allocated <= 0)) continue;
            var row = table.NewRow();
            foreach (DataColumn column in table.Columns) {
                // The Partener column reads the PARTENER key. Missing keys default to "", which
                // the typed parses below reject, so numeric and date fields must be present.
                var text = values.GetValueOrDefault(column.ColumnName == "Partener" ? "PARTENER" : column.ColumnName, "");
                // AVANS is always computed, never read from the row. Text "<null>" becomes an
                // empty string.
                row[column] = column.ColumnName == "AVANS" ? value - allocated : column.DataType == typeof(decimal) ? decimal.Parse(text, CultureInfo.InvariantCulture) : column.DataType == typeof(long) ? long.Parse(text, CultureInfo.InvariantCulture) : column.DataType == typeof(int) ? int.Parse(text, CultureInfo.InvariantCulture) : column.DataType == typeof(DateTime) ? DateTime.Parse(text, CultureInfo.InvariantCulture) : text == "<null>" ? "" : text;
            }
            table.Rows.Add(row);
        }
        return table;
    }
    internal static void TestInvoiceWorkspace() {
        var today = new DateTime(2026, 1, 1);
        var one = new Document(10, 1, "ONE", "intrare", "A", "10", "2026-01-01", "2026-01-02", "2026-02-01", 100, 20, "RON");
        if (InvoiceState(one) != "Platit partial" || InvoiceState(one with { Paid = 0 }) != "Actualizat" ||
            InvoiceState(one with { Paid = 0 }, true) != "Ciorna" || InvoiceState(one with { Paid = 100 }, true) != "Platit") throw new Exception("Invoice states failed.");
        var sample = new[] { one, one with { Id = 11, Paid = 100 }, one with { Id = 12, Type = "retur", Value = -20, Paid = 0 },
            one with { Id = -5, Value = 40, Paid = 10 }, one with { Id = 99, Partner = 2 }, one with { Id = -6, Currency = "EUR" } };
        // Partner 1, unpaid, RON keeps Id 10 (100/20), Id 12 (-20/0) and Id -5 (40/10). It drops
        // Id 11 as paid, Id 99 for its partner and Id -6 as EUR.
        var found = PaymentInvoices(sample, 1, true, today, today.AddYears(1), "Toate sursele").ToList();
        if (found.Count != 3 || found.Any(x => x.Partner != 1 || x.Value == x.Paid || x.Currency != "RON")) throw new Exception("Invoice workspace unpaid/partner/currency filtering failed.");
        if (PaymentInvoices(sample, 1, false, today, today.AddYears(1), "BO").Count() != 3 || PaymentInvoices(sample, 1, false, today, today.AddYears(1), "MANUAL").Single().Id != -5) throw new Exception("Invoice workspace source filter failed.");
        // Received is 2026-01-02, two months before the lower bound, so nothing matches.
        if (PaymentInvoices(sample, 1, false, today.AddMonths(2), today.AddYears(1), "").Any()) throw new Exception("Invoice workspace period filter failed.");
        if (!Documents(found).Columns.Cast<DataColumn>().Select(x => x.ColumnName).SequenceEqual(Documents(sample).Columns.Cast<DataColumn>().Select(x => x.ColumnName))) throw new Exception("Invoice workspace columns differ from main window.");
        var acts = new DataTable();
        acts.Columns.Add("ID", typeof(long)); acts.Columns.Add("NUMAR");
        acts.Rows.Add(100L, "ONE"); acts.Rows.Add(101L, "SPLIT"); acts.Rows.Add(102L, "ADVANCE");
        var links = new Dictionary<long, Dictionary<long, decimal>> { [10] = new() { [100] = 20, [101] = 30 }, [-5] = new() { [101] = 10 } };
        var linked = InvoiceActs(acts, links, 10, false);
        // Rows keep source order, so row 1 for invoice 10 is act 101 with 30.
        if (linked.Rows.Count != 2 || (decimal)linked.Rows[1]["Alocat_factura"] != 30 || InvoiceActs(acts, links, -5, false).Rows.Count != 1 ||
            InvoiceActs(acts, links, null, false).Rows.Count != 0 || InvoiceActs(acts, links, null, true).Rows.Count != 3) throw new Exception("Invoice workspace linked/all/advance payment views failed.");
        Console.WriteLine("PASS invoice workspace main columns; unpaid/source/date/partner filters; linked payments; all-partner advances");
    }
    internal static void TestPayments() {
        // set before one conversion test: row values are invariant, display culture is Romanian.
        var old = CultureInfo.CurrentCulture;
        // The finally block restores the culture even when a check throws.
        try {
            // ro-RO uses a comma decimal separator, so "100.25" only yields 100.25 if parsing
            // stays invariant.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("ro-RO");
            var row = new Dictionary<string, string> { ["ID"] = "10", ["TIP_ACT"] = "1", ["SERIE"] = "A", ["NUMAR"] = "9", ["DATA_ACT"] = "2026-10-27",
                ["VALOARE"] = "100.25", ["STARE"] = "CONFIRMAT", ["REVIZIE"] = "2", ["ARHIVAT"] = "0", ["ALOCAT"] = "0.25" };
            var table = Payments(new[] { row }, true, partner: null, includeOpening: true);
            if (table.Rows.Count != 1 || (decimal)table.Rows[0]["VALOARE"] != 100.25m || (decimal)table.Rows[0]["AVANS"] != 100m || table.Columns["DATA_ACT"].DataType != typeof(DateTime)) throw new Exception("Payment list numeric/culture conversion failed.");
            row["STARE"] = "ANULAT";
            if (Payments(new[] { row }, false, false).Rows.Count != 0 || Payments(new[] { row }, false, true).Rows.Count != 1) throw new Exception("Cancelled payment filter failed.");
            row["STARE"] = "CONFIRMAT";
            row["BO_PARTENER_ID"] = "1"; row["PARTENER"] = "ONE";
            var other = new Dictionary<string, string>(row) { ["ID"] = "11", ["BO_PARTENER_ID"] = "2", ["PARTENER"] = "TWO" };
            // Copied from row, so it matches partner 1 and is removed only by includeOpening
            // false.
            var opening = new Dictionary<string, string>(row) { ["ID"] = "12", ["TIP_ACT"] = "7", ["SERIE"] = "SOLD_INITIAL" };
            var filtered = Payments(new[] { row, other, opening }, false, includeCancelled: false, partner: 1, includeOpening: false);
            if (filtered.Rows.Count != 1 || (string)filtered.Rows[0]["Partener"] != "ONE") throw new Exception("Payment partner filter or opening settlement exclusion failed.");
            row["STARE"] = "CIORNA";
            // A CIORNA act fails the CONFIRMAT test, so it never lists as an advance.
            if (Payments(new[] { row }, true).Rows.Count != 0) throw new Exception("Draft in advance list.");
        } finally { CultureInfo.CurrentCulture = old; }
    }
    internal static void Test() {
        var a = new Document(2, 12, "Șerban Áruház SRL", "intrare", "AB", "100", "2026-01-02", "2026-01-03", "2026-02-01", 100, 20, "RON");
        if (!Matches(a, "serban AB/100") || !Matches(a, "12 aruhaz") || Matches(a, "AB 999")) throw new Exception("Multi-term/diacritic search failed.");
        var documents = new[] { a, a with { Id = -1, Number = "9", Value = 9, Paid = 0 }, a with { Id = 3, Partner = 2, Name = "ALT", Value = -5, Paid = -1 } };
        var t = Documents(documents);
        t.DefaultView.Sort = "Valoare ASC";
        // A decimal sort gives -5, 9, 100, so Ids 3 then -1. As text, "100" would come before "9".
        if ((long)t.DefaultView[0]["BO_ID"] != 3 || (long)t.DefaultView[1]["BO_ID"] != -1) throw new Exception("Amounts sorted as text.");
        if (t.Columns["Scadenta"].DataType != typeof(DateTime)) throw new Exception("Dates not typed.");
        var p = Partners(documents, true);
        p.DefaultView.Sort = "Cod ASC";
        // The two partner-12 documents share a name and form one group. Sold is (100-20) + (9-0) +
        // (-5-(-1)) = 85.
        if ((int)p.DefaultView[0]["Cod"] != 2 || p.Rows.Cast<DataRow>().Sum(r => (decimal)r["Sold"]) != 85) throw new Exception("Partner summary totals/sort incorrect.");
    }
}

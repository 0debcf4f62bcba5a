/*
 * Turns outgoing documents and BO receipts into typed DataTables for grids, filters rows by
 * multi-word search and writes the visible grid to semicolon-separated lines. Documents and
 * Receipts fill tables with typed date and decimal columns, so sorting goes by value rather than
 * by text. Csv uses Columns and Cell to pick the cells and format them, and the string overload of
 * Csv to quote each one. Test checks search, sort order and empty due dates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Plati;

/// <summary>
/// Balance is worked out on every read, e.g. Value 100, BoPaid 20, OwnPaid 5 gives 75.
/// </summary>
internal record OutgoingArchiveItem(
    int BoId, long LocalId, int Revision, int Partner, string PartnerName,
    string Type, string Series, string Number, DateTime Date,
    decimal Value, decimal BoPaid, decimal OwnPaid, bool Archived)
{ public decimal Balance => Value - BoPaid - OwnPaid; }

internal static class OutgoingLists
{
    /// <summary>
    /// Every whitespace-separated word must occur somewhere in the joined fields, ignoring case and
    /// accents, so "soim" matches "Șoim". A blank query yields no words, and All then returns true,
    /// so every row matches.
    /// </summary>
    internal static bool Search(string query, params string[] fields)
    {
        return query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).All(
            w => TextSearch.IndexOf(string.Join(" ", fields), w) >= 0);
    }
    internal static DataTable Documents(IEnumerable<OutgoingDocument> source)
    {
        var t = new DataTable();
        t.Columns.Add("Cheie", typeof(long)); t.Columns.Add("ID", typeof(long)); t.Columns.Add("Sursa"); t.Columns.Add("Cod_partener", typeof(int));
        foreach (var c in new[] { "Partener", "Tip", "Serie", "Numar" }) t.Columns.Add(c);
        foreach (var c in new[] { "Data", "Scadenta" }) t.Columns.Add(c, typeof(DateTime));
        foreach (var c in new[] { "Valoare", "Chitante_BO", "Incasat_PLATI", "Sold" }) t.Columns.Add(c, typeof(decimal));
        // Cheie keeps the sign of Id to tell rows apart, ID shows its absolute value, and a
        // negative Id marks the row MANUAL. A missing due date becomes DBNull.
        foreach (var d in source) t.Rows.Add(d.Id, Math.Abs(d.Id), d.Id < 0 ? "MANUAL" : "BO", d.Partner, d.PartnerName, d.Type, d.Series, d.Number, d.Date, d.Due ?? (object)DBNull.Value, d.Value, d.BoReceipts, d.OwnReceipts, d.Balance);
        return t;
    }
    internal static DataTable Receipts(IEnumerable<BoReceipt> source)
    {
        var t = new DataTable();
        t.Columns.Add("Cheie", typeof(long)); t.Columns.Add("BO_ID", typeof(int)); t.Columns.Add("Document_BO", typeof(int)); t.Columns.Add("Cod_partener", typeof(int));
        foreach (var c in new[] { "Partener", "Serie", "Numar" }) t.Columns.Add(c);
        t.Columns.Add("Data", typeof(DateTime)); t.Columns.Add("Valoare", typeof(decimal));
        // Id is widened to long for Cheie so the key column has the same type as in Documents.
        foreach (var r in source) t.Rows.Add((long)r.Id, r.Id, r.Document ?? (object)DBNull.Value, r.PartnerId, r.Partner, r.Series, r.Number, r.Date, r.Value);
        return t;
    }
    internal static List<DataGridViewColumn> Columns(DataGridView grid) => grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).ToList();
    /// <summary>
    /// Dates become yyyy-MM-dd and decimals use the invariant culture, so the output does not
    /// change with the user's locale.
    /// </summary>
    internal static string Cell(object? value) => value switch { DateTime d => d.ToString("yyyy-MM-dd"), decimal n => n.ToString(CultureInfo.InvariantCulture), null => "", var v => Convert.ToString(v) ?? "" };
    internal static List<string> Csv(DataGridView grid)
    {
        var cols = Columns(grid);
        // Writes a header row, then one line per grid row. Cells are read by column Index but
        // placed in DisplayIndex order.
        return new[] { string.Join(";", cols.Select(c => Csv(c.HeaderText))) }
            .Concat(grid.Rows.Cast<DataGridViewRow>().Select(r => string.Join(";", cols.Select(c => Csv(Cell(r.Cells[c.Index].Value)))))).ToList();
    }
    internal static void Test()
    {
        var d = new OutgoingDocument(1, 12, "Șoim Test SRL", "iesire", "AB", "100", DateTime.Today, null, 100, 20, 5, "RON");
        if (!Search("soim AB/100", d.PartnerName, d.Series + "/" + d.Number) || Search("alt", d.PartnerName)) throw new Exception("Outgoing search failed.");
        // The second copy has Value 9, so an ascending sort on Valoare must put its Cheie of -1
        // first.
        var t = Documents(new[] { d, d with { Id = -1, Value = 9, BoReceipts = 0, OwnReceipts = 0 } });
        t.DefaultView.Sort = "Valoare ASC";
        if (((long)t.DefaultView[0]["Cheie"] != -1) || t.Rows[0]["Scadenta"] != DBNull.Value) throw new Exception("Outgoing typed sort/null date failed.");
    }
    /// <summary>
    /// Wraps text in quotes and doubles any inner quotes, so semicolons inside a value do not split
    /// the field.
    /// </summary>
    internal static string Csv(string text) => "\"" + text.Replace("\"", "\"\"") + "\"";
}

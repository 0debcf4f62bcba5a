/*
 * Turns a payment snapshot into text lines and draws them onto printer pages. Lines builds the
 * content, Paginate wraps it to a character width, and Draw fills one page, advancing an offset
 * the caller keeps between pages. Preview holds that offset, a page counter and the cached wrapped
 * lines in locals shared by its PrintDocument handlers. CheckSnapshot compares a snapshot with
 * expected payment values, and Test checks totals, state labels and multi-page progress.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Globalization;

namespace Plati;
internal static class PaymentPrintLayout
{
    /// <summary>
    /// Null, empty and the literal "&lt;null&gt;" become "", and every control character except
    /// newline becomes a space; newlines are kept so Lines can split them later.
    /// </summary>
    static string Clean(string text) => string.IsNullOrEmpty(text) || text == "<null>" ? "" : new string(text.Select(c => char.IsControl(c) && c != '\n' ? ' ' : c).ToArray());
    /// <summary>
    /// A missing or unrecognised STARE gives the unknown-state label, and ARHIVAT is read only for
    /// a confirmed entry.
    /// </summary>
    internal static string State(PaymentPrintSnapshot s) => s.Header.GetValueOrDefault("STARE") == "CIORNA" ? "CIORNA - NU REPREZINTA O PLATA / INCASARE CONFIRMATA" : s.Header.GetValueOrDefault("STARE") == "ANULAT" ? "ANULAT - ALOCARILE NU MAI REDUC SOLDUL" : s.Header.GetValueOrDefault("STARE") == "CONFIRMAT" ? s.Header.GetValueOrDefault("ARHIVAT") == "1" ? "CONFIRMAT / ARHIVAT" : "CONFIRMAT" : "STARE NECUNOSCUTA";
    internal static string Title(PaymentPrintSnapshot s) => $"FISA ACT PLATI | {Clean(s.Header.GetValueOrDefault("SENS"))} | {Clean(s.Header.GetValueOrDefault("SERIE"))} / {Clean(s.Header.GetValueOrDefault("NUMAR"))}";
    internal static List<string> Lines(PaymentPrintSnapshot s)
    {
        // Absent keys yield "", because GetValueOrDefault returns null and Clean maps it to "".
        string H(string k) => Clean(s.Header.GetValueOrDefault(k)); string C(string k) => Clean(s.Company.GetValueOrDefault("FIRMA." + k));
        // Parses with the invariant culture and prints day.month.year, so "2026-10-27" becomes
        // "27.10.2026"; an absent date throws.
        string Date(string key) => DateTime.Parse(H(key), CultureInfo.InvariantCulture).ToString("dd.MM.yyyy");
        // Each line counts with VALOARE_ACT, falling back to VALOARE. With the test data, a total
        // of -20 and one line of -15 leave -20 - (-15) = -5 unallocated.
        decimal total = ParseAmount(s.Header, "VALOARE"), allocated = s.Lines.Sum(x => x.ContainsKey("VALOARE_ACT") ? ParseAmount(x, "VALOARE_ACT") : ParseAmount(x, "VALOARE"));
        var content = new List<string>
        {"Firma: " + (C("NUME").Length == 0 ? "[necompletata - Actualizare / Firma]" : C("NUME")), "Cod fiscal: " + C("COD_FISCAL") + " | Registrul comertului: " + C("REG_COM"), "Adresa: " + C("ADRESA"), "Telefon: " + C("TELEFON") + " | E-mail: " + C("EMAIL"), "Date firma si nume partener: valorile curente la generarea fisei.", "", "Partener: " + H("PARTENER") + " | Cod BO: " + H("BO_PARTENER_ID"), "Tip act: " + H("TIP"), "Data act: " + Date("DATA_ACT") + " | Scadenta: " + Date("DATA_SCAD"), "Valoare act: " + total.ToString("N2") + " " + H("MONEDA"), "", "Cont firma (salvat in act): " + H("CONT_FIRMA_SNAPSHOT"), "Banca firma: " + H("BANCA_FIRMA_SNAPSHOT"), "Cont partener (salvat in act): " + H("CONT_PART_SNAPSHOT"), "Banca partener: " + H("BANCA_PART_SNAPSHOT"), "", "Explicatii: " + H("EXPLICATII"), "", "DOCUMENTE ALOCATE - moneda facturii si moneda actului sunt distincte"};
        int n = 0;
        // Each document adds three lines: its identity, its saved and allocated values in
        // DOC_MONEDA (the payment currency when that is blank), and the amount taken from the
        // payment in the payment currency.
        foreach (var line in s.Lines) { string T(string k) => Clean(line.GetValueOrDefault(k)); content.Add($"{++n}. {T("SURSA")} | {T("TIP")} | {T("SERIE")} / {T("NUMAR")} | {T("DATA_DOC")}"); content.Add("   Valoare factura salvata: " + ParseAmount(line, "VALOARE_SNAPSHOT").ToString("N2") + " " + (T("DOC_MONEDA").Length == 0 ? H("MONEDA") : T("DOC_MONEDA")) + " | Alocat factura: " + ParseAmount(line, "VALOARE").ToString("N2") + " " + (T("DOC_MONEDA").Length == 0 ? H("MONEDA") : T("DOC_MONEDA"))); content.Add("   Din act: " + (line.ContainsKey("VALOARE_ACT") ? ParseAmount(line, "VALOARE_ACT") : ParseAmount(line, "VALOARE")).ToString("N2") + " " + H("MONEDA")); }
        if (H("CURS").Length > 0) content.Add("Curs manual: 1 EUR = " + H("CURS") + " RON");
        // n counts the documents written, so an empty list still prints a placeholder.
        if (n == 0) content.Add("Fara documente alocate.");
        content.AddRange(new[] { "", "Total alocat: " + allocated.ToString("N2"), "Nealocat / avans: " + (total - allocated).ToString("N2"), "", "ID act: " + H("ID") + " | Revizie: " + H("REVIZIE"), "Fisa de evidenta PLATI. Nu este formular bancar OP / CEC / BILET LA ORDIN." });
        // Splitting on newlines turns a multi-line field such as EXPLICATII into separate lines
        // before wrapping.
        return content.SelectMany(x => x.Replace("\r", "").Split('\n')).ToList();
    }
    internal static List<string> Paginate(PaymentPrintSnapshot snapshot, int width) => DetailedReportForm.WrapLines(Lines(snapshot), width);
    internal static void Draw(Graphics graphics, Rectangle bounds, PaymentPrintSnapshot snapshot, List<string> lines, ref int offset, int page)
    {
        using var font = new Font("Consolas", 9f); using var title = new Font("Arial", 11f, FontStyle.Bold);
        float y = bounds.Top; graphics.DrawString(Title(snapshot), title, Brushes.Black, new RectangleF(bounds.Left, y, bounds.Width, 40)); y += 42;
        graphics.DrawString(State(snapshot), font, Brushes.Black, new RectangleF(bounds.Left, y, bounds.Width, 35)); y += 38;
        float step = font.GetHeight(graphics) + 4;
        // Stops when the next line would enter the 30-unit band kept for the footer, leaving
        // offset at the first undrawn line.
        while (offset < lines.Count && y + step < bounds.Bottom - 30) { graphics.DrawString(lines[offset++], font, Brushes.Black, bounds.Left, y); y += step; }
        graphics.DrawString("PLATI | ID " + snapshot.Header["ID"] + " | Revizie " + snapshot.Header["REVIZIE"] + " | Pagina " + page, font, Brushes.Black, bounds.Left, bounds.Bottom - 22);
    }
    internal static void Preview(IWin32Window owner, PaymentPrintSnapshot snapshot)
    {
        using var document = new PrintDocument { DocumentName = "PLATI_" + snapshot.Header["ID"] };
        document.DefaultPageSettings.Margins = new Margins(55, 55, 55, 55);
        int offset = 0, page = 0; List<string> lines = null!;
        // Resetting at each print run makes a second run start at the first line and wrap again.
        document.BeginPrint += (_, _) => { offset = 0; page = 0; lines = null!; };
        // The width in characters is the margin width divided by the width of "M", minus two, and
        // never below 20. The lines are wrapped on the first page and reused, and another page is
        // requested while lines remain.
        document.PrintPage += (_, e) => { if (e.Graphics == null) return; using var font = new Font("Consolas", 9f); int width = Math.Max(20, (int)(e.MarginBounds.Width / e.Graphics.MeasureString("M", font, 1000, StringFormat.GenericTypographic).Width) - 2); lines ??= Paginate(snapshot, width); Draw(e.Graphics, e.MarginBounds, snapshot, lines, ref offset, ++page); e.HasMorePages = offset < lines.Count; };
        // The program's own preview: Mono's PrintPreviewDialog cannot send the pages to a printer.
        using var preview = new StatementPreviewForm(document); preview.ShowDialog(owner);
    }
    internal static void CheckSnapshot(PaymentPrintSnapshot snapshot, long id, int revision, string state, decimal value, decimal allocated)
    {
        // Uses the same VALOARE_ACT-or-VALOARE rule as Lines. VALOARE is read even when
        // VALOARE_ACT exists, so every line must have it.
        if (snapshot.Header["ID"] != id.ToString() || snapshot.Header["REVIZIE"] != revision.ToString() || snapshot.Header["STARE"] != state || decimal.Parse(snapshot.Header["VALOARE"], CultureInfo.InvariantCulture) != value || snapshot.Lines.Sum(x => decimal.Parse(x.GetValueOrDefault("VALOARE_ACT", x["VALOARE"]), CultureInfo.InvariantCulture)) != allocated) throw new Exception("Print snapshot differs from payment.");
        // Lines is called only so that a missing key or an unparsable date throws here.
        Lines(snapshot);
    }
    internal static void Test()
    {
        // A negative value, a multi-line explanation and accented text cover sign handling, line
        // splitting and Unicode.
        var header = new Dictionary<string, string> { ["ID"] = "123", ["REVIZIE"] = "2", ["SENS"] = "INCASARE", ["STARE"] = "CIORNA", ["ARHIVAT"] = "0", ["SERIE"] = "A", ["NUMAR"] = "1234", ["PARTENER"] = "Partener șț őű", ["BO_PARTENER_ID"] = "1", ["TIP"] = "CHITANTA", ["DATA_ACT"] = "2026-10-27", ["DATA_SCAD"] = "2026-11-01", ["MONEDA"] = "RON", ["VALOARE"] = "-20.00", ["EXPLICATII"] = "Explicatie\nRand nou", ["CONT_FIRMA_SNAPSHOT"] = "CONT-ISTORIC" };
        var company = new Dictionary<string, string> { ["FIRMA.NUME"] = "Firma test" }; var lines = new List<Dictionary<string, string>> { new() { ["SURSA"] = "MANUAL", ["TIP"] = "storno", ["SERIE"] = "S", ["NUMAR"] = "42", ["DATA_DOC"] = "2026-10-01", ["VALOARE_SNAPSHOT"] = "-121.00", ["VALOARE"] = "-15.00" } };
        var snapshot = new PaymentPrintSnapshot(header, company, lines);
        // Checks repeatable wrapping, the -5 unallocated rest and that the saved company account
        // is printed.
        if (!Paginate(snapshot, 80).SequenceEqual(Paginate(snapshot, 80)) || !Lines(snapshot).Contains("Nealocat / avans: " + (-5m).ToString("N2")) || !Lines(snapshot).Any(x => x.Contains("CONT-ISTORIC"))) throw new Exception("Print totals/snapshot/repeatability failed.");
        foreach (var state in new[] { "CIORNA", "ANULAT", "CONFIRMAT" }) { header["STARE"] = state; if (!State(snapshot).StartsWith(state)) throw new Exception("Print status missing."); }
        header["ARHIVAT"] = "1"; if (!State(snapshot).Contains("ARHIVAT")) throw new Exception("Archive print state missing."); header["STARE"] = "CIORNA"; header["ARHIVAT"] = "0";
        // A hundred copies of the one line make the content need more than one page.
        var large = snapshot with { Lines = Enumerable.Range(0, 100).Select(_ => new Dictionary<string, string>(snapshot.Lines[0])).ToList() };
        var pages = Paginate(large, 80); using var bitmap = new Bitmap(827, 1169); using var graphics = Graphics.FromImage(bitmap);
        // A page that draws nothing, or a run past 50 pages, fails the test.
        int offset = 0, page = 0; while (offset < pages.Count) { int before = offset; Draw(graphics, new Rectangle(55, 55, 717, 1059), large, pages, ref offset, ++page); if (offset <= before || page > 50) throw new Exception("Print pagination failed to progress."); }
        if (page < 2 || offset != pages.Count) throw new Exception("Multi-page print lost content.");
        // When PLATI_PRINT_QA is set, the first page is rendered on white and saved in that
        // directory as a PNG.
        string dump = Environment.GetEnvironmentVariable("PLATI_PRINT_QA")!; if (dump != null) { Directory.CreateDirectory(dump); using var dumpBitmap = new Bitmap(827, 1169); using var dumpGraphics = Graphics.FromImage(dumpBitmap); dumpGraphics.Clear(Color.White); int dumpOffset = 0; Draw(dumpGraphics, new Rectangle(55, 55, 717, 1059), snapshot, Paginate(snapshot, 85), ref dumpOffset, 1); dumpBitmap.Save(Path.Combine(dump, "payment-print-qa.png")); }
    }
    /// <summary>
    /// A missing key or a string that is not an invariant-culture decimal throws; no default is
    /// used.
    /// </summary>
    internal static decimal ParseAmount(Dictionary<string, string> row, string key) => decimal.Parse(row[key], CultureInfo.InvariantCulture);
}

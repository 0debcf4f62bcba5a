/*
 * Builds the text of an account ledger and shows any list of text lines in a paged print preview.
 * LedgerPrint.Lines produces a header, two or three lines per movement with a running balance, and
 * totals. PlainPrint.Preview measures how many characters fit across the page, wraps the lines
 * once and draws them page by page, keeping its position between PrintPage calls. LedgerPrint.Test
 * builds a small ledger and throws if its totals or the wrapped output are wrong.
 */
namespace Plati;

internal static class PlainPrint
{
    /// <summary>
    /// Removes carriage returns, turns tabs into single spaces and splits embedded newlines so that
    /// each entry is one physical line before DetailedReportForm.WrapLines applies the width.
    /// </summary>
    internal static List<string> Wrap(IEnumerable<string> source, int width) =>
        DetailedReportForm.WrapLines(source.SelectMany(
            x => x.Replace("\r", "").Replace("\t", " ").Split('\n')).ToList(), width);
    internal static void Preview(IWin32Window? owner, string title,
        IEnumerable<string> content, bool landscape = false)
    {
        var lines = content.ToList();
        using var document = new System.Drawing.Printing.PrintDocument {
            DocumentName = title};
        document.DefaultPageSettings.Landscape = landscape;
        document.DefaultPageSettings.Margins =
            new System.Drawing.Printing.Margins(55, 55, 55, 55);
        // The offset of the next line, the page counter and the cached wrapped lines live across
        // PrintPage calls. BeginPrint resets them so every print run, including a second render of
        // the same document, starts from line one.
        int offset = 0; int page = 0; List<string>? wrapped = null;
        document.BeginPrint += (_, _) => { offset = 0; page = 0; wrapped = null; };
        document.PrintPage += (_, e) => {
        if (e.Graphics == null) return;
        using var font = new System.Drawing.Font("Consolas", 9);
        using var heading = new System.Drawing.Font("Arial", 11,
            System.Drawing.FontStyle.Bold);
        const int minimumWidth = 20;
        // The width in characters is the margin width divided by the width of "M" in the
        // monospaced font, minus 2, and never below 20. For example, 700 divided by 7 gives 100,
        // so lines wrap at 98.
        int width = Math.Max(minimumWidth, (int)(e.MarginBounds.Width /
            e.Graphics.MeasureString("M", font, 1000,
                System.Drawing.StringFormat.GenericTypographic).Width) - 2);
        // Wrapping happens once per run, using the width measured on the first page, and later
        // pages reuse it.
        wrapped ??= Wrap(lines, width);
        float y = e.MarginBounds.Top; float step = font.GetHeight(e.Graphics) + 4;
        e.Graphics.DrawString(title, heading, System.Drawing.Brushes.Black,
            new System.Drawing.RectangleF(e.MarginBounds.Left, y,
                e.MarginBounds.Width, 42)); y += 50;
        // Stops 30 units above the bottom margin to leave room for the footer drawn at Bottom -
        // 20.
        while (offset < wrapped.Count && y + step < e.MarginBounds.Bottom - 30) {
            e.Graphics.DrawString(wrapped[offset++], font, System.Drawing.Brushes.Black,
                e.MarginBounds.Left, y); y += step; }
        // The prefix increment makes the first page show "Pagina 1".
        e.Graphics.DrawString("PLATI | Pagina " + ++page, font,
            System.Drawing.Brushes.Black, e.MarginBounds.Left,
            e.MarginBounds.Bottom - 20);
        // With no lines, a single page is printed that holds only the title and the footer.
        e.HasMorePages = offset < wrapped.Count; };
        // The program's own preview: Mono's PrintPreviewDialog cannot send the pages to a printer.
        using var dialog = new StatementPreviewForm(document);
        dialog.ShowDialog(owner);
    }
}
internal static class LedgerPrint
{
    /// <summary>
    /// The balance starts at opening and adds each Signed value in list order, so the period must
    /// already be sorted. A positive Signed value prints as a receipt and a negative one as a
    /// payment. For example, 100 followed by +20 and -5 shows 120.00 and then 115.00. The count of
    /// confirmed acts without an account goes in the header.
    /// </summary>
    internal static List<string> Lines(OwnAccount account, DateTime start,
        DateTime end, decimal opening,
        IReadOnlyList<LedgerMovement> period, int missing)
    {
        var content = new List<string> {
            "Cont: " + account.Name + " | Banca: " + account.Bank,
            "Perioada: " + start.ToString("dd.MM.yyyy") + " - " +
                end.ToString("dd.MM.yyyy"),
            "Moneda: " + account.Currency + " | Sold la inceput: " +
                opening.ToString("N2"),
            "Miscari proprii PLATI. CEC/BO bancare la scadenta; " +
            "celelalte la data actului.",
            "Acte confirmate fara cont atribuit: " + missing,
            "" };
        decimal balance = opening;
        foreach (var item in period) {
            balance += item.Signed;
            content.Add($"{item.Date:dd.MM.yyyy} | {item.Source} | Nr " +
                $"{item.Number} | ID {item.Id}");
            content.Add("  Incasare: " +
                $"{Math.Max(item.Signed, 0):N2} | Plata: " +
                $"{Math.Max(-item.Signed, 0):N2} | Sold: {balance:N2}");
            if (item.Explanation.Length > 0)
                content.Add("  " + item.Explanation);
        }
        if (period.Count == 0)
            content.Add("Fara miscari in perioada selectata.");
        // Receipts and payments are totalled separately from the positive and negative parts. The
        // final balance equals opening plus the sum of all Signed values.
        content.AddRange(new[] {
            "",
            $"Total incasari: {period.Sum(m => Math.Max(m.Signed, 0)):N2} | " +
                $"Total plati: {period.Sum(m => Math.Max(-m.Signed, 0)):N2}",
            "Sold final: " + balance.ToString("N2"),
            "Registru operational PLATI. Nu este extras bancar; nu " +
                "include istoricul BO." });
        return content;
    }
    /// <summary>
    /// Expects a final balance of 115.00, formatted in the current culture as both sides of the
    /// check are, and the missing-account count 3 in the header. It wraps the same lines twice and
    /// requires identical results.
    /// </summary>
    internal static void Test()
    {
        var account = new OwnAccount(1, "TEST", "BANK", "BANCA", 100,
            DateTime.Today, true, 1, false, "RON", false, false, false);
        var rows = new List<LedgerMovement> {
            new(DateTime.Today, "ACT", 1, "1", "Incasare", 20),
            new(DateTime.Today, "ACT", 2, "2", "Plata", -5) };
        var lines = Lines(account, DateTime.Today, DateTime.Today, 100,
            rows, 3);
        if (!lines.Contains("Sold final: " + (100 + 20M - 5).ToString("N2")) ||
            lines.All(x => !x.Contains("20") || !x.Contains("5")) ||
            lines.All(x => !x.Contains("fara cont atribuit: 3")))
            throw new Exception("Ledger print totals/warning failed.");
        var first = PlainPrint.Wrap(lines, 80);
        if (!first.SequenceEqual(PlainPrint.Wrap(lines, 80)))
            throw new Exception("Ledger print not repeatable.");
    }
}

/*
 * Renders an OP, CEC or BO bank form for one BankPrintData onto any Graphics, whether a bitmap, a
 * preview or a printer page. All positions are in a 1000-unit-wide layout that Draw translates and
 * scales onto the target rectangle. Draw lays out one set of boxes per form kind; each box goes
 * through Box, which draws the frame and caption, and DrawFit, which shrinks the value text until
 * it fits. With valuesOnly set, only the filled-in values are drawn, at the same positions as on
 * the full form. Text that cannot fit raises an exception instead of being clipped.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace Plati;

internal static class BankFormLayout
{
    /// <summary>
    /// Heights are in layout units for a width of 1000. The footnote y positions used in Draw (1005
    /// and 620, each 22 high) end inside these heights.
    /// </summary>
    internal static int Height(BankFormKind kind) => kind == BankFormKind.OP ? 1040 : 650;

    internal static void Draw(Graphics g, RectangleF target, BankPrintData d, bool valuesOnly = false)
    {
        // Validation runs before the graphics state is saved or transformed, so invalid data
        // throws before anything is drawn.
        d.Validate();
        GraphicsState state = g.Save();
        // Translation comes before scaling, so the target offset stays in the caller's units while
        // every later coordinate is scaled. For example, a target 800 wide gives scale 0.8, and
        // the box at x 690 starts 552 units right of target.X.
        g.TranslateTransform(target.X, target.Y);
        float scale = target.Width / 1000f;
        g.ScaleTransform(scale, scale);
        using var pen = new Pen(Color.Black, 1);
        using var small = new Font("Arial", 9);
        using var title = new Font("Arial", 13, FontStyle.Bold);
        using var field = new Font("Arial", 8);
        // Series and number are both read from the header and are shown together in the heading.
        string series = d.HeaderValue("SERIE") + " / " + d.HeaderValue("NUMAR");

        // The title, series and status line belong to the blank form, so they are left out when
        // only values are overprinted.
        if (!valuesOnly)
        {
            DrawFit(d.Title, new RectangleF(0, 0, 710, 42), 22, true, g);
            DrawFit("Serie / Nr. " + series, new RectangleF(650, 6, 350, 35), 12, true, g);
            DrawFit(PaymentPrintLayout.State(d.Snapshot), new RectangleF(0, 46, 1000, 30), 11, true, g);
        }
        if (d.Kind == BankFormKind.OP)
        {
            // With ro-RO and N2, 1234.5 is written as "1.234,50", so the cell shows "1.234,50
            // RON".
            Box(0, 85, 690, 75, "PLATITI (suma in cifre)", d.Amount.ToString("N2", CultureInfo.GetCultureInfo("ro-RO")) + " RON", g, pen, field, valuesOnly);
            Box(690, 85, 310, 75, "DATA EMITERII", Date("DATA_ACT", d), g, pen, field, valuesOnly);
            Box(0, 160, 1000, 90, "SUMA IN LITERE", RomanianMoney.Words(d.Amount), g, pen, field, valuesOnly);
            Box(0, 250, 1000, 65, "PLATITOR / EMITENT", d.Payer.Name, g, pen, field, valuesOnly);
            Box(0, 315, 360, 65, "COD FISCAL", d.Payer.Fiscal, g, pen, field, valuesOnly);
            Box(360, 315, 640, 65, "ADRESA PLATITOR", d.Payer.Address, g, pen, field, valuesOnly);
            Box(0, 380, 710, 65, "DIN IBAN", d.Payer.Iban, g, pen, field, valuesOnly);
            Box(710, 380, 290, 65, "COD BIC", d.Payer.Bic, g, pen, field, valuesOnly);
            Box(0, 445, 1000, 65, "DESCHIS LA / BANCA PLATITOR", d.Payer.Bank, g, pen, field, valuesOnly);
            Box(0, 510, 1000, 65, "BENEFICIAR", d.Beneficiary.Name, g, pen, field, valuesOnly);
            Box(0, 575, 360, 65, "COD FISCAL BENEFICIAR", d.Beneficiary.Fiscal, g, pen, field, valuesOnly);
            Box(360, 575, 640, 65, "ADRESA BENEFICIAR", d.Beneficiary.Address, g, pen, field, valuesOnly);
            Box(0, 640, 710, 65, "IN IBAN", d.Beneficiary.Iban, g, pen, field, valuesOnly);
            Box(710, 640, 290, 65, "COD BIC", d.Beneficiary.Bic, g, pen, field, valuesOnly);
            Box(0, 705, 1000, 65, "DESCHIS LA / BANCA BENEFICIAR", d.Beneficiary.Bank, g, pen, field, valuesOnly);
            Box(0, 770, 1000, 65, "REPREZENTAND / REFERINTA", d.Reference, g, pen, field, valuesOnly);
            Box(0, 835, 1000, 55, "NUMAR DE EVIDENTA A PLATII (TREZORERIE)", d.Evidence, g, pen, field, valuesOnly);
            // Boxes with empty text only provide a frame and caption for manual entries; in
            // valuesOnly mode they add nothing visible.
            Box(0, 890, 600, 50, "PRIMIREA / ACCEPTAREA - BANCA", "", g, pen, field, valuesOnly);
            Box(600, 890, 400, 50, "TIP TRANSFER", d.Urgent ? "URGENT" : "NORMAL", g, pen, field, valuesOnly);
            Box(0, 940, 500, 55, "SEMNATURA PLATITORULUI", "", g, pen, field, valuesOnly);
            Box(500, 940, 500, 55, "SEMNATURA / VALIDARE BANCA", "", g, pen, field, valuesOnly);
        }
        else if (d.Kind == BankFormKind.CEC)
        {
            Box(0, 85, 400, 65, "EMIS IN LOCALITATEA", d.IssuePlace, g, pen, field, valuesOnly);
            Box(400, 85, 300, 65, "DATA EMITERII", Date("DATA_ACT", d), g, pen, field, valuesOnly);
            Box(700, 85, 300, 65, "SUMA / MONEDA", d.Amount.ToString("N2", CultureInfo.GetCultureInfo("ro-RO")) + " RON", g, pen, field, valuesOnly);
            Box(0, 150, 1000, 85, "SUMA IN LITERE", RomanianMoney.Words(d.Amount), g, pen, field, valuesOnly);
            Box(0, 235, 500, 60, "STIPULAT", "LA ORDIN", g, pen, field, valuesOnly);
            Box(500, 235, 500, 60, "PLATIBIL LA", d.PayPlace, g, pen, field, valuesOnly);
            Box(0, 295, 500, 65, "LA ORDINUL / BENEFICIAR", d.Beneficiary.Name, g, pen, field, valuesOnly);
            Box(500, 295, 500, 65, "DENUMIRE TRAGATOR", d.Payer.Name, g, pen, field, valuesOnly);
            Box(0, 360, 380, 65, "COD TRAGATOR", d.Payer.Fiscal, g, pen, field, valuesOnly);
            Box(380, 360, 620, 65, "IBAN TRAGATOR", d.Payer.Iban, g, pen, field, valuesOnly);
            Box(0, 425, 250, 130, "1) GIRAT DE / CATRE / DATA / SEMNATURA", "", g, pen, field, valuesOnly);
            Box(250, 425, 250, 130, "2) GIRAT DE / CATRE / DATA / SEMNATURA", "", g, pen, field, valuesOnly);
            Box(500, 425, 500, 60, "TRAS / BANCA", d.Payer.Bank, g, pen, field, valuesOnly);
            Box(500, 485, 500, 70, "SEMNATURA TRAGATORULUI", "", g, pen, field, valuesOnly);
            Box(0, 555, 1000, 55, "IBAN POSESOR", d.HolderIban, g, pen, field, valuesOnly);
        }
        else
        {
            Box(0, 85, 220, 120, "AVALIZAT / PENTRU / SEMNATURA", "", g, pen, field, valuesOnly);
            Box(0, 205, 220, 135, "1) GIRAT DE / CATRE / DATA / SEMNATURA", "", g, pen, field, valuesOnly);
            Box(0, 340, 220, 135, "2) GIRAT DE / CATRE / DATA / SEMNATURA", "", g, pen, field, valuesOnly);
            Box(0, 475, 220, 135, "3) GIRAT DE / CATRE / DATA / SEMNATURA", "", g, pen, field, valuesOnly);
            Box(220, 85, 560, 40, "STIPULAT", "LA ORDIN", g, pen, field, valuesOnly);
            Box(220, 125, 560, 50, "SUMA / MONEDA", d.Amount.ToString("N2", CultureInfo.GetCultureInfo("ro-RO")) + " RON", g, pen, field, valuesOnly);
            Box(220, 175, 560, 70, "SUMA IN LITERE", RomanianMoney.Words(d.Amount), g, pen, field, valuesOnly);
            Box(220, 245, 560, 65, "LA ORDINUL / BENEFICIAR", d.Beneficiary.Name, g, pen, field, valuesOnly);
            Box(220, 310, 560, 65, "VALOAREA REPREZINTA", d.Reference, g, pen, field, valuesOnly);
            Box(220, 375, 560, 45, "COD EMITENT", d.Payer.Fiscal, g, pen, field, valuesOnly);
            Box(220, 420, 560, 60, "IBAN EMITENT", d.Payer.Iban, g, pen, field, valuesOnly);
            Box(220, 480, 560, 65, "DENUMIRE EMITENT", d.Payer.Name, g, pen, field, valuesOnly);
            Box(220, 545, 560, 65, "IBAN POSESOR", d.HolderIban, g, pen, field, valuesOnly);
            Box(780, 85, 220, 130, "VAZUT / DATA / SEMNATURA", "", g, pen, field, valuesOnly);
            Box(780, 215, 220, 70, "DATA EMITERII", Date("DATA_ACT", d), g, pen, field, valuesOnly);
            Box(780, 285, 220, 70, "LOCUL EMITERII", d.IssuePlace, g, pen, field, valuesOnly);
            Box(780, 355, 220, 70, "SCADENTA", Date("DATA_SCAD", d), g, pen, field, valuesOnly);
            Box(780, 425, 220, 70, "LOCUL PLATII", d.PayPlace, g, pen, field, valuesOnly);
            Box(780, 495, 220, 115, "SEMNATURA EMITENTULUI", "", g, pen, field, valuesOnly);
        }

        // The footnote sits below the last row: OP rows end at 995, CEC and BO rows end at 610.
        int footnote = d.Kind == BankFormKind.OP ? 1005 : 620;
        if (!valuesOnly)
        {
            DrawFit("MODEL PLATI - referinta bancara; nu inlocuieste fila CEC/BO emisa de banca. ID " + d.HeaderValue("ID") + " / rev. " + d.HeaderValue("REVIZIE"),
                new RectangleF(0, footnote, 1000, 22), 8, false, g);
        }
        // Restoring the saved state removes the translate and scale, so the caller's Graphics
        // returns to its earlier transform.
        g.Restore(state);
    }
    internal static void Preview(IWin32Window owner, BankPrintData d) => BankCalibration.Preview(owner, d);

    /// <summary>
    /// The text wraps at the box width. The loop lowers the size by 0.5 points, down to a floor of
    /// 7, and draws at the first size whose wrapped height fits. For example, at size 13 the loop
    /// tries 12.5, 12, and so on until 7. If no size fits, the check below throws.
    /// </summary>
    private static void DrawFit(string text, RectangleF r, float size, bool bold, Graphics g)
    {
        using var requested = new Font("Arial", size, bold ? FontStyle.Bold : FontStyle.Regular);
        while (g.MeasureString(text, requested, new SizeF(r.Width, 10000)).Height > r.Height && size > 7)
        {
            size -= 0.5f;
            using var smaller = new Font("Arial", size, bold ? FontStyle.Bold : FontStyle.Regular);
            if (g.MeasureString(text, smaller, new SizeF(r.Width, 10000)).Height <= r.Height)
            {
                g.DrawString(text, smaller, Brushes.Black, r);
                return;
            }
        }
        // This test uses the starting font. It only passes when the text fitted at the requested
        // size and the loop never ran, so after a failed shrink it always throws.
        if (g.MeasureString(text, requested, new SizeF(r.Width, 10000)).Height > r.Height)
            throw new Exception("Text prea lung pentru rubrica. Scurtati datele de listare.");
        g.DrawString(text, requested, Brushes.Black, r);
    }

    private static void Box(float x, float y, float w, float h, string caption, string text, Graphics g,
        Pen pen, Font fallbackCaption, bool valuesOnly = false)
    {
        if (!valuesOnly) g.DrawRectangle(pen, x, y, w, h);
        // Short boxes (height under 60) get an 8-point caption and a 10-point starting value size;
        // taller boxes get 9 and 13.
        using var cap = new Font("Arial", h < 60 ? 8 : 9);
        // The caption height is measured with 6 units of padding on each side, so the value area
        // starts directly below a caption that may wrap.
        float ch = g.MeasureString(caption, cap, new SizeF(w - 12, 1000)).Height;
        if (!valuesOnly) g.DrawString(caption, cap, Brushes.Black, new RectangleF(x + 6, y + 3, w - 12, ch + 2));
        // With a 65-high box and a one-line caption about 14 high, the value starts 22 units down
        // and gets 65 - 22 - 4 = 39 units. The area is never less than 10 high, even when a long
        // caption leaves no room.
        float top = ch + 8;
        // Values are always printed in upper case, invariant culture. The fitting check therefore
        // applies to the upper-cased text, which can be wider than what was typed.
        DrawFit(text.ToUpperInvariant(), new RectangleF(x + 7, y + top, w - 14, Math.Max(10, h - top - 4)),
            h < 60 ? 10 : 13, false, g);
    }

    /// <summary>
    /// The header value is parsed with the invariant culture and reformatted as day.month.year with
    /// dots. A missing or unparsable value throws from DateTime.Parse.
    /// </summary>
    private static string Date(string key, BankPrintData d) =>
        DateTime.Parse(d.HeaderValue(key), CultureInfo.InvariantCulture).ToString("dd.MM.yyyy");
}

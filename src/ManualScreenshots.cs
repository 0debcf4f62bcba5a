/*
 * Writes the user manual's screenshots into a folder (--manual-capture): the main window on its
 * sample documents (MainForm.PrepareManualView) and the advances report (DetailedReportForm.ManualCapture).
 * Under Mono DrawToBitmap paints only the window background, so the images come out blank there.
 */
namespace Plati;

static class ManualScreenshots
{
    internal static void Capture(string folder)
    {
        Directory.CreateDirectory(folder);
        using (var main = new MainForm("layout-test", "", ""))
        {
            main.PrepareManualView(); Dictionar.Refresh(main);
            main.StartPosition = FormStartPosition.Manual; main.Location = new(-30000, -30000); main.Show(); Application.DoEvents(); main.PerformLayout();
            using var image = new Bitmap(main.Width, main.Height);
            main.DrawToBitmap(image, new Rectangle(0, 0, main.Width, main.Height));
            image.Save(Path.Combine(folder, "documents-manual.png"));
        }
        var day = new DateTime(2026, 10, 28);
        using (var report = new DetailedReportForm(new PaymentRepository("layout-test", "", ""), DetailedReportKind.Advances, day, day)) report.ManualCapture(folder);
        Console.WriteLine("PASS manual screenshots in " + folder);
    }
}

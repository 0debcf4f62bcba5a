// The main window and the program's start: the console switches run Plati.exe under Mono, the rest drive MainForm's own
// self-tests in the test process.
using System.Diagnostics;
using Plati;
using Xunit;

namespace Plati.Tests;

public class MainWindowTests
{
    static (int Code, string Output) Run(params string[] args)
    {
        // The program's own build output (Plati.ini, Help/ and its binding redirects beside the exe).
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Plati.csproj"))) root = root.Parent!;
        var exe = Path.Combine(root.FullName, "bin", "Debug", "net48", "Plati.exe");
        var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(x => "\"" + x + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(exe)! };
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    [Fact]
    public void CheckUiBuildsEveryWindow()
    {
        var (code, output) = Run("--check-ui");
        Assert.True(code == 0, output);
        Assert.Contains("OK login initialization and main layout", output);
    }

    [Fact]
    public void ManualCaptureWritesTheScreens()
    {
        var folder = Path.Combine(Path.GetTempPath(), "plati-manual-" + Guid.NewGuid().ToString("N"));
        var (code, output) = Run("--manual-capture", folder, "EN");
        Assert.True(code == 0, output);
        Assert.Equal(new[] { "advances-manual.png", "documents-manual.png" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(x => x));
    }

    [Fact]
    public void PartnerPaymentsScreenJoinsItsHandlers()
    {
        using var main = new MainForm("layout-test", "", "");
        main.PrepareManualView();
        main.TestInvoicePaymentWindow();
    }

    [Fact]
    public void ExitAsksForConfirmation()
    {
        using var main = new MainForm("layout-test", "", "");
        main.CheckExitConfirmation();
    }
}

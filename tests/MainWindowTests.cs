// The main window: loaded from plati-bo, and its own self-tests of the payments screen and of the exit.
using System.Reflection;
using Plati;
using Xunit;

namespace Plati.Tests;

public class MainWindowTests
{
    [Fact]
    public void LoadDataListsThePartnersOfPlatiBo()
    {
        using var main = new MainForm("localhost:plati-bo", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "");
        _ = main.Handle;
        // The menu's "Documente de intrari" opens the workspace, which loads on the window's own message loop.
        Invoke(main, "OpenInvoiceWorkspace", "PLATA");
        var status = (Label)typeof(MainForm).GetField("status", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(main)!;
        for (var i = 0; i < 3000 && !status.Text.Contains("citite"); i++) { Application.DoEvents(); Thread.Sleep(10); }
        var partners = (DataGridView)typeof(MainForm).GetField("partners", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(main)!;
        var names = partners.Rows.Cast<DataGridViewRow>().Select(r => string.Join(" ", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))).ToList();
        Assert.Contains(names, x => x.Contains("Alfa Distributie SRL"));
        Assert.Contains(names, x => x.Contains("Brâncuși Materiale SRL"));
    }

    static void Invoke(MainForm main, string name, params object[] args) =>
        typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(main, args);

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

    [Fact]
    public void EveryMenuEntryIsTranslatedInHuAndEn()
    {
        using var main = new MainForm("layout-test", "", "");
        var entries = Entries(main.MainMenuStrip!.Items).Select(x => (Item: x, Ro: x.Text)).ToList();
        try
        {
            foreach (var language in new[] { "HU", "EN" })
            {
                Dictionar.SetLanguage(language);
                Dictionar.Refresh(main);
                Assert.Empty(entries.Where(x => x.Item.Text == x.Ro).Select(x => language + ": " + x.Ro));
            }
        }
        finally { Dictionar.SetLanguage("RO"); Dictionar.Refresh(main); }
    }

    static IEnumerable<ToolStripMenuItem> Entries(ToolStripItemCollection items) =>
        items.OfType<ToolStripMenuItem>().SelectMany(x => Entries(x.DropDownItems).Prepend(x));
}

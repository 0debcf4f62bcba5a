// The main window: loaded from plati-bo, and its own self-tests of the payments screen and of the exit.
using System.Reflection;
using Plati;
using Xunit;

namespace Plati.Tests;

public class MainWindowTests
{
    /// <summary>
    /// Each grid row's cell values are joined with spaces, so the partner names are found in
    /// whichever column they sit.
    /// </summary>
    [Fact]
    public void LoadDataListsThePartnersOfPlatiBo()
    {
        using var main = Loaded();
        var partners = Field<DataGridView>(main, "partners");
        var names = partners.Rows.Cast<DataGridViewRow>().Select(r => string.Join(" ", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))).ToList();
        Assert.Contains(names, x => x.Contains("Alfa Distributie SRL"));
        Assert.Contains(names, x => x.Contains("Brâncuși Materiale SRL"));
    }

    // A signed-in main window whose menu "Documente de intrari" has opened the workspace and loaded it on the window's
    // own message loop.
    static MainForm Loaded()
    {
        var main = new MainForm("localhost:plati-bo", Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA", Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "");
        // Reading Handle creates the window handle without showing the form, so the workspace can
        // load on its message loop.
        _ = main.Handle;
        // OpenInvoiceWorkspace is private and is called by reflection with the PLATA argument.
        Invoke(main, "OpenInvoiceWorkspace", "PLATA");
        WaitForLoad(main);
        return main;
    }

    /// <summary>
    /// Pumps messages for up to 3000 rounds of 10 ms until the status reads citite, then 50 more
    /// rounds so work queued after that update runs; it does not fail on timeout and leaves that to
    /// the caller's assertions.
    /// </summary>
    static void WaitForLoad(MainForm main)
    {
        var status = Field<Label>(main, "status");
        for (var i = 0; i < 3000 && !status.Text.Contains("citite"); i++) { Application.DoEvents(); Thread.Sleep(10); }
        for (var i = 0; i < 50; i++) { Application.DoEvents(); Thread.Sleep(10); }
    }

    static T Field<T>(MainForm main, string name) => (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(main)!;

    // Administrare > Ferestre coloane saves through Commit; the documents arrive after the window opens, and again
    // after Actualizare. BO_ID is hidden by the window's own code.
    [Fact]
    public void ColumnHiddenByPreferenceStaysHiddenWhenTheDocumentsArrive()
    {
        // The preferences file is kept as bytes and the visibility as before, both put back in
        // finally; a file that did not exist is deleted.
        var file = ColumnPreferences.FilePath;
        var saved = File.Exists(file) ? File.ReadAllBytes(file) : null;
        var before = ColumnVisibility.Current();
        var hidden = ColumnVisibility.Current();
        hidden.Visibility["incoming.documents/Scadenta"] = false;
        ColumnVisibility.Commit(hidden);
        try
        {
            using var main = Loaded();
            var documents = Field<DataGridView>(main, "documents");
            for (var pass = 0; pass < 2; pass++)
            {
                // Scadenta hidden by the preference, BO_ID hidden by the window, Valoare still
                // shown.
                Assert.Equal((false, false, true), (documents.Columns["Scadenta"]!.Visible, documents.Columns["BO_ID"]!.Visible, documents.Columns["Valoare"]!.Visible));
                // The status is cleared first, so WaitForLoad waits for the reload's citite rather
                // than the text left by the first load.
                Field<Label>(main, "status").Text = "";
                Field<Button>(main, "reload").PerformClick();
                WaitForLoad(main);
            }
        }
        finally
        {
            ColumnVisibility.Commit(before);
            if (saved is { } bytes) File.WriteAllBytes(file, bytes); else File.Delete(file);
        }
    }

    /// <summary>
    /// Calls a private MainForm method by reflection; an exception it throws arrives wrapped in
    /// TargetInvocationException.
    /// </summary>
    static void Invoke(MainForm main, string name, params object[] args) =>
        typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(main, args);

    [Fact]
    public void PartnerPaymentsScreenJoinsItsHandlers()
    {
        // Passes when MainForm's own self-tests of the payments screen return without throwing.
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
        // Each entry's Romanian text is captured before switching, so an entry still showing it
        // after Refresh in HU or EN counts as untranslated and is reported as language: text.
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

    /// <summary>
    /// Walks the menu depth first, each entry before its submenu entries, skipping separators and
    /// any other item that is not a ToolStripMenuItem.
    /// </summary>
    static IEnumerable<ToolStripMenuItem> Entries(ToolStripItemCollection items) =>
        items.OfType<ToolStripMenuItem>().SelectMany(x => Entries(x.DropDownItems).Prepend(x));
}

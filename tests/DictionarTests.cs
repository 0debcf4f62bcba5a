// Translation rules of Dictionar on a small window; needs a display (xvfb-run).
using System.Windows.Forms;
using Plati;
using Xunit;

namespace Plati.Tests;

public class DictionarTests
{
    /// <summary>
    /// Passes when LoginFailure's own self-check returns without throwing.
    /// </summary>
    [Fact]
    public void AuthenticationMessageSelfCheckPasses() => LoginFailure.Test();

    [Fact]
    public void RefreshTranslatesCaptionsBothWaysAndLeavesDataAlone()
    {
        using var form = new Form { Name = "Login", Text = "PLATI - Conectare" };
        var label = new Label { Text = "Utilizator" };
        var button = new Button { Text = "Renunta" };
        // The text box and the combo hold words that have translations, so the last assertion
        // shows that Refresh leaves entered data and list items alone.
        var input = new TextBox { Text = "Utilizator" };
        var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        combo.Items.AddRange(["Operatii", "PLATA"]);
        combo.SelectedIndex = 0;
        var number = new NumericUpDown { Value = 7 };
        var date = new DateTimePicker { Value = new DateTime(2026, 1, 2) };
        var grid = new DataGridView { AllowUserToAddRows = false };
        // Column name, header and cell all read Parola; only the header text is expected to
        // change.
        grid.Columns.Add("Parola", "Parola");
        grid.Rows.Add("Parola");
        var menu = new MenuStrip();
        var operations = new ToolStripMenuItem("Operatii") { Name = "/operatii" };
        operations.DropDownItems.Add(new ToolStripMenuItem("Plati"));
        menu.Items.Add(operations);
        form.Controls.AddRange([label, button, input, combo, number, date, grid, menu]);
        try
        {
            // Goes RO, HU, EN and back to RO, so the last pass checks that captions return to
            // Romanian after two translations; the title and submenu texts are fixed strings, the
            // rest follow Dictionar.T.
            foreach (var (code, title, payments) in new[] { ("RO", "PLATI - Conectare", "Plati"), ("HU", "PLATI - Bejelentkezés", "Kifizetések"), ("EN", "PLATI - Sign in", "Payments"), ("RO", "PLATI - Conectare", "Plati") })
            {
                Dictionar.SetLanguage(code);
                Dictionar.Refresh(form);
                Assert.Equal(title, form.Text);
                Assert.Equal(Dictionar.T("Utilizator"), label.Text);
                Assert.Equal(Dictionar.T("Renunta"), button.Text);
                Assert.Equal(Dictionar.T("Operatii"), operations.Text);
                Assert.Equal(payments, operations.DropDownItems[0].Text);
                Assert.Equal(Dictionar.T("Parola"), grid.Columns[0].HeaderText);
                // Control names and the grid cell value stay as set in every language.
                Assert.Equal(("Login", "/operatii", "Parola", "Parola"), (form.Name, operations.Name, grid.Columns[0].Name, (string)grid.Rows[0].Cells[0].Value));
                Assert.Equal(("Utilizator", "Operatii", 7m, new DateTime(2026, 1, 2)), (input.Text, (string)combo.SelectedItem, number.Value, date.Value));
            }
            // A text the program sets between passes becomes the label's new source.
            Dictionar.SetLanguage("EN");
            Dictionar.Refresh(form);
            label.Text = "Limba";
            Dictionar.Refresh(form);
            Assert.Equal("Language", label.Text);
            // Back in Romanian the label shows Limba, not its first text Utilizator.
            Dictionar.SetLanguage("RO");
            Dictionar.Refresh(form);
            Assert.Equal("Limba", label.Text);
        }
        finally { Dictionar.SetLanguage("RO"); }
    }

    /// <summary>
    /// "hu" is upper-cased to HU and the unknown DE falls back to RO; the manual's file name
    /// follows the chosen language.
    /// </summary>
    [Theory]
    [InlineData("hu", "HU")]
    [InlineData("DE", "RO")]
    public void LanguageCodesAreUpperCasedAndUnknownOnesAreRomanian(string code, string language)
    {
        // Language is shared static state, so each test sets it back to RO in finally.
        try
        {
            Dictionar.SetLanguage(code);
            Assert.Equal(language, Dictionar.Language);
            Assert.Equal("Plati_kezikonyv_" + language + ".pdf", Dictionar.ManualFileName);
            // Codes, a company name and null pass through T unchanged in either language.
            foreach (var data in new[] { "CH", "OP", "BO", "COMP", "Firma CASA MASTER", null })
                Assert.Equal(data, Dictionar.T(data!));
        }
        finally { Dictionar.SetLanguage("RO"); }
    }

    /// <summary>
    /// With ExitConfirmationForTest set, ConfirmExit returns the hook's answer, first false and
    /// then true, without a dialog; the hook is set back to null in finally.
    /// </summary>
    [Fact]
    public void ExitConfirmationHookAnswersWithoutADialog()
    {
        try
        {
            Dictionar.ExitConfirmationForTest = _ => false;
            Assert.False(Dictionar.ConfirmExit(null!));
            Dictionar.ExitConfirmationForTest = _ => true;
            Assert.True(Dictionar.ConfirmExit(null!));
        }
        finally { Dictionar.ExitConfirmationForTest = null; }
    }

    /// <summary>
    /// Initialize runs after HU is chosen; a form created and shown later, with no Refresh call,
    /// must show the Hungarian caption once DoEvents has handled its pending messages.
    /// </summary>
    [Fact]
    public void WindowsOpenedAfterInitializeComeUpTranslated()
    {
        Dictionar.SetLanguage("HU");
        Dictionar.Initialize();
        try
        {
            using var form = new Form { Text = "PLATI - Conectare" };
            form.Show();
            Application.DoEvents();
            Assert.Equal("PLATI - Bejelentkezés", form.Text);
        }
        finally { Dictionar.SetLanguage("RO"); }
    }
}

/*
 * Runs a console self-test that throws on the first failed check and prints PASS lines for the
 * groups that succeed. It checks report filtering on a three-row table, runs the component
 * self-tests, and round-trips login preferences in a unique temporary folder. Then, for each of
 * RO, HU and EN, it builds the forms against a "layout-test" repository and checks the translated
 * titles, the menu order and nesting, and that translation leaves data values unchanged. A finally
 * block restores the original language, clears the exit-confirmation hook and deletes the
 * temporary file and folder.
 */
namespace Plati;


static class LanguageTests {
 internal static void Run() {
  // One row for each of the three statuses, so each filter case can be checked by counting rows.
  var rows=new System.Data.DataTable();rows.Columns.Add("Stare");foreach(var s in new[]{"CONFIRMAT","CIORNA","ANULAT"})rows.Rows.Add(s);
  var reportData=new ReportSnapshot(rows,rows.Copy(),"test");
  // With both flags off, one of the three rows is kept; with either flag on alone, two are kept,
  // so each flag admits one more status on its own. The first-flag case is checked on Details and
  // the others on Master.
  if(DetailedReportForm.FilterHistory(reportData,false,false).Master.Rows.Count!=1||DetailedReportForm.FilterHistory(reportData,true,false).Details.Rows.Count!=2||DetailedReportForm.FilterHistory(reportData,false,true).Master.Rows.Count!=2)throw new Exception("Draft/cancelled independent report filtering failed.");
  Console.WriteLine("PASS independent draft/cancelled report filters and detail rows");
  StatementPreviewForm.Test();
  PartnerStatementData.Test();
  FxPaymentEditor.TestQueuedDraft();
  DraftQueueForm.Test();
  // The folder name includes a GUID, so parallel or repeated runs do not collide; Login.json is
  // deleted before the folder because a non-recursive Directory.Delete needs it empty.
  DocumentLists.TestInvoiceWorkspace();LoginFailure.Test();ColumnVisibility.Test();var original=Dictionar.Language;var folder=Path.Combine(Path.GetTempPath(),"PlatiLanguage-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(folder);
  // The saved file must not contain "Password", and unreadable content must load as exactly the
  // default preferences value.
  try{string settingsFile=Path.Combine(folder,"Login.json");new LoginPreferences("master","HU").Save(settingsFile);var saved=LoginPreferences.Load(settingsFile);if(saved.UserName!="master"||saved.Language!="HU"||File.ReadAllText(settingsFile).Contains("Password"))throw new Exception("Login preferences roundtrip failed.");File.WriteAllText(settingsFile,"invalid");if(LoginPreferences.Load(settingsFile)!=new LoginPreferences("SYSDBA","RO"))throw new Exception("Invalid settings fallback failed.");MenuAdministrationTests.Run();
   // Each language is set before its forms are built, so every form is created and checked under
   // that language; using disposes each form before the next.
   foreach(var code in new[]{"RO","HU","EN"}){Dictionar.SetLanguage(code);foreach(var settledDirection in new[]{"PLATA","INCASARE"})using(var settledForm=new SupplierStatementForm(new PaymentRepository("layout-test","",""),settledDirection))settledForm.TestView();
    foreach(var queueType in new[]{"PLATA","INCASARE"})using(var queueForm=new DraftQueueForm(new PaymentRepository("layout-test","",""),queueType,null))queueForm.TestView();
    using(var archiveForm=new ArchiveBrowser("Arhivare",()=>Task.FromResult(new System.Collections.Generic.List<ArchiveRow>()),(_,_)=>Task.CompletedTask,true))archiveForm.TestView();
    using(var openingForm=new OpeningSettlementForm(new PaymentRepository("layout-test","",""),true))openingForm.TestView();
    // Reading Handle creates the login window before Refresh runs. The expected language index is
    // RO 0, HU 1 and EN 2, and the top-level menu names must appear in exactly that order.
    if(Dictionar.ManualFileName!="Plati_kezikonyv_"+code+".pdf"||!File.Exists(Path.Combine(AppContext.BaseDirectory,"Help",Dictionar.ManualFileName)))throw new Exception("Language PDF missing.");using var login=new Login([new ConnectionOption("TEST","Test database","localhost","3050","plati-bo","")],null);_=login.Handle;Dictionar.Refresh(login);string title=code=="HU"?"PLATI - Bejelentkezés":code=="EN"?"PLATI - Sign in":"PLATI - Conectare";if(login.Text!=title)throw new Exception("Login title not translated: "+code);if(login.Controls.OfType<ComboBox>().Single(c=>c.Name=="language").SelectedIndex!=(code=="HU"?1:code=="EN"?2:0))throw new Exception("Language selection not restored.");using var main=new MainForm("layout-test","","");if(!main.MainMenuStrip!.Items.OfType<ToolStripMenuItem>().Select(x=>x.Name).SequenceEqual(["Administration","/operatii","ReportsMenu","ExitProgram","UserManual"]))throw new Exception("Requested main-menu order missing.");
    main.TestWorkspace();main.PrepareManualView();Dictionar.Refresh(main);main.ValidateLayout();main.PrepareManualView();Dictionar.Refresh(main);
    main.TestInvoicePaymentWindow();
    // The operations menu is located by its translated text, which fails if translation did not
    // reach the top-level item; each of its two groups must hold exactly two items.
    var operations=main.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Single(x=>x.Text==Dictionar.T("Operatii"));foreach(var group in new[]{"/operatii/plati","/operatii/incasari"})if(operations.DropDownItems.OfType<ToolStripMenuItem>().Single(x=>x.Name==group).DropDownItems.Count!=2)throw new Exception("Payment/receipt submenu hierarchy missing.");
    if(main.MainMenuStrip?.Items.Count!=5||main.MainMenuStrip.Items.OfType<ToolStripMenuItem>().All(x=>x.Name!="ExitProgram"))throw new Exception("Top-level exit menu missing.");
    var manual=main.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Single(x=>x.Name=="UserManual");if(manual?.Name!="UserManual"||manual.ShortcutKeys!=System.Windows.Forms.Keys.F1)throw new Exception("Top-level F1 manual missing.");
    // Only ToolStripMenuItem entries are counted, so separators under Registers do not affect the
    // expected two.
    if(main.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Single(x=>x.Name=="ReportsMenu").DropDownItems.OfType<ToolStripMenuItem>().Single(x=>x.Name=="Registers").DropDownItems.OfType<ToolStripMenuItem>().Count()!=2)throw new Exception("Registre submenu structure missing.");if(main.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Single(x=>x.Name=="ExitProgram").Text!=Dictionar.T("Iesire din program"))throw new Exception("Exit text missing.");
    // The save callback throws, so any save triggered during the check fails the test.
    using(var access=new MenuAdministrationForm(MenuVisibility.Capture(main.MainMenuStrip.Items,""),new MenuPreferences(),_=>throw new Exception("Unexpected test save")))access.Test();using(var columns=new ColumnAdministrationForm())columns.TestView();
    using(var limit=new CashLimitForm(new PaymentRepository("layout-test","",""),true))limit.TestView();AccountManagerForm.TestAccountBinding();PaymentEditor.TestDebtDefaults();using(var paymentForm=new PaymentEditor(new PaymentRepository("layout-test","",""),1,"TEST",new(),null,null,false))paymentForm.TestDefaultOwnSelection();
    // Apply must leave the column name, cell value, text box content and selected combo item
    // exactly as stored.
    using var grid=new DataGridView();grid.Columns.Add("STARE","STARE");grid.Rows.Add("CIORNA");Dictionar.Apply(grid);if(grid.Columns["STARE"].Name!="STARE"||Convert.ToString(grid.Rows[0].Cells[0].Value)!="CIORNA")throw new Exception("Translation modified stored grid data.");using var input=new TextBox{Text="Firma CASA MASTER"};Dictionar.Apply(input);if(input.Text!="Firma CASA MASTER")throw new Exception("Translation modified business input.");using var combo=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};combo.Items.AddRange(["PLATA","INCASARE"]);combo.SelectedIndex=0;Dictionar.Apply(combo);if(combo.SelectedItem?.ToString()!="PLATA")throw new Exception("Translation modified option key.");
    // Screenshots are taken only when PLATI_LANGUAGE_QA names a folder, one per form and language.
    string? qa=Environment.GetEnvironmentVariable("PLATI_LANGUAGE_QA");if(qa!=null){Directory.CreateDirectory(qa);Capture(login,Path.Combine(qa,"login-"+code+".png"));Capture(main,Path.Combine(qa,"main-"+code+".png"));}
   }
  // Runs once after the loop, so it uses the last language set, EN.
  using(var main=new MainForm("layout-test","",""))main.CheckExitConfirmation();
   Console.WriteLine("PASS RO/HU/EN login and menus; exit confirmation; persisted user/language without password; business data and option keys unchanged");}
  finally{Dictionar.ExitConfirmationForTest=null;Dictionar.SetLanguage(original);File.Delete(Path.Combine(folder,"Login.json"));Directory.Delete(folder);}
 }
 /// <summary>
 /// The form is moved far off the visible screen before Show, and the refresh, layout and DoEvents
 /// steps let pending painting finish before DrawToBitmap copies the whole window.
 /// </summary>
 static void Capture(Form form,string file){form.StartPosition=FormStartPosition.Manual;form.Location=new Point(-30000,-30000);form.Show();Dictionar.Refresh(form);form.PerformLayout();Application.DoEvents();using var image=new Bitmap(form.Width,form.Height);form.DrawToBitmap(image,new Rectangle(0,0,form.Width,form.Height));image.Save(file);form.Hide();}
}

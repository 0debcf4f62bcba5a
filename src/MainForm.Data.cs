/*
 * Builds the main window, where documents are listed by partner, and the modal per-partner payment
 * workspace opened from it. LoadData reads documents and the shop name, then Filter narrows `data`
 * by period, report mode, the unpaid box, the search text and the source, rebuilds the partner
 * list and shows the selected partner's documents. OpenPaymentsCore builds its own grids, tabs and
 * buttons and hands them to a PartnerPaymentsView, whose handlers call paymentRepository and
 * reload the acts. ValidateLayout and the
 * testMode path check layout and behaviour without a real connection.
 */
using System.ComponentModel;
using System.Data;
namespace Plati;
internal sealed partial class MainForm:Form{
/// <summary>
/// The shop part is added only when shopName is not blank, and it is trimmed; the user label goes
/// through Dictionar.T so it follows the current language.
/// </summary>
void UpdateMainTitle()=>Text="PLATI v"+Program.AppVersion+(string.IsNullOrWhiteSpace(shopName)?"":" - "+shopName.Trim())+" - "+Dictionar.T("Utilizator")+": "+loginUser;
/// <summary>
/// Shared grid factory: read-only, single full-row selection, navy headers and alternating row
/// colour; callers change sizing or docking afterwards.
/// </summary>
static DataGridView Grid()=>new(){Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None,AllowUserToOrderColumns=true,ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.AutoSize,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,BackgroundColor=Color.White,RowHeadersVisible=false,EnableHeadersVisualStyles=false,ColumnHeadersDefaultCellStyle=new(){BackColor=Color.Navy,ForeColor=Color.White},AlternatingRowsDefaultCellStyle=new(){BackColor=Color.FromArgb(240,240,235)}};
async Task OpenPaymentsCore(bool advancesOnly,int? customerId=null,string? customerName=null,bool testMode=false){
// The workspace is in receipt mode only when a customerId is passed. Otherwise the partner comes
// from the current main partner row, and the method returns with a message when that row's "Cod"
// is not an int.
var receipts=customerId is not null;int id;string name;if(customerId is int cid){id=cid;name=customerName??"";}else{if(partners.CurrentRow?.Cells["Cod"].Value is not int selected){Dictionar.Show("Selectati un partener din lista.");return;}id=selected;name=Convert.ToString(partners.CurrentRow.Cells["Partener"].Value)??"";}
// invoiceView holds only for plain payments: not receipts and not advances. Sort and report mode
// are copied from the main form once, at opening. bindingInvoices mutes the invoice
// SelectionChanged handler while the grid rebinds. links maps a document id to the selection saved
// for it.
var invoiceView=!receipts && !advancesOnly; var invoiceSort=documentSort; var invoiceDue=report==ReportMode.DuePeriod; var invoiceUntil=report==ReportMode.UnpaidUntil; bool bindingInvoices=false; bool showAllActs=true; var detailRequest=0; var invoiceSource=new List<Document>(); DataTable? actTable=null; Dictionary<long,Dictionary<long,decimal>> links=new();
using var form=new Form{Text=(receipts?"Incasare Facturi - ":advancesOnly?"Avansuri - ":"Plata Facturi - ")+name,Width=1250,Height=780,Icon=Program.LoadIcon(),StartPosition=FormStartPosition.CenterParent};
// Column visibility is stored under keys that carry the direction, so payment and receipt layouts
// are kept apart.
var grid=Grid(); grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill; ColumnVisibility.Register(grid,"payments."+(receipts?"INCASARE":"PLATA")); var detail=Grid(); ColumnVisibility.Register(detail,"payments.detail."+(receipts?"INCASARE":"PLATA")); detail.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill; var invoiceGrid=Grid();
if(invoiceView)ColumnVisibility.Register(invoiceGrid,"incoming.documents");
// Size is set first so that SplitterDistance fits the container when it is assigned.
var split=new SplitContainer{Dock=DockStyle.Fill,Orientation=Orientation.Horizontal,Size=new Size(1100,600),SplitterDistance=330}; TabControl? tabs=null; TabPage? invoiceActsTab=null; TabPage? allActsTab=null;
// In invoice view the same `grid` control is later moved between the first two tabs, since a
// control has only one parent; outside invoice view it sits in the upper panel.
if(invoiceView){split.Panel1.Controls.Add(invoiceGrid);tabs=new(){Dock=DockStyle.Fill};invoiceActsTab=new("Acte factura");allActsTab=new("Toate actele partenerului");var docsTab=new TabPage("Documente act");invoiceActsTab.Controls.Add(grid);docsTab.Controls.Add(detail);tabs.TabPages.AddRange(new[]{invoiceActsTab,allActsTab,docsTab});split.Panel2.Controls.Add(tabs);}else{split.Panel1.Controls.Add(grid);split.Panel2.Controls.Add(detail);}
var buttons=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Padding=new(4)};
Button add=new Button{Text="Adaugare",Width=110},cancel=new Button{Text="Anulare act",Width=120},confirm=new Button{Text="Confirma ciorna",Width=135},edit=new Button{Text="Modificare / avans",Width=145},history=new Button{Text="Istoric act",Width=100},print=new Button{Text="Listare act",Width=90},bankPrint=new Button{Text="Model bancar",Width=120};
var includeCancelled=new CheckBox{Text="Include anulate",AutoSize=true,Checked=false,Visible=!advancesOnly};
// Starts from the main form's unpaid box but is shown only in invoice view.
var includeUnpaid=new CheckBox{Text="Inclus Neplatite",AutoSize=true,Checked=unpaidOnly.Checked,Visible=invoiceView};
// The flow break puts the two check boxes on a second row under the buttons.
buttons.Controls.AddRange(new Control[]{add,edit,confirm,cancel,history,print,bankPrint});buttons.SetFlowBreak(bankPrint,true);buttons.Controls.AddRange(new Control[]{includeUnpaid,includeCancelled});
var summary=new Label{Dock=DockStyle.Bottom,Height=45,Padding=new(6)};
// The Fill control is added first, so the later docked summary and button bar take their edges
// before the split fills the rest.
form.Controls.Add(split);form.Controls.Add(summary);form.Controls.Add(buttons);
// The handlers live in PartnerPaymentsView (MainForm.Views.cs, MainForm.PartnerPayments.cs, MainForm.CancelPayment.cs), which reads these controls and locals.
var view=new PartnerPaymentsView{owner=this,receipts=receipts,id=id,name=name,advancesOnly=advancesOnly,testMode=testMode,invoiceView=invoiceView,invoiceSort=invoiceSort,invoiceDue=invoiceDue,invoiceUntil=invoiceUntil,showAllActs=showAllActs,invoiceSource=invoiceSource,links=links,form=form,grid=grid,detail=detail,invoiceGrid=invoiceGrid,tabs=tabs!,invoiceActsTab=invoiceActsTab!,allActsTab=allActsTab!,includeUnpaid=includeUnpaid,includeCancelled=includeCancelled,summary=summary,add=add,edit=edit,confirm=confirm,cancel=cancel,print=print,bankPrint=bankPrint};
invoiceGrid.Sorted+=view.InvoiceSortChanged;invoiceGrid.SelectionChanged+=view.InvoiceSelectionChanged;invoiceGrid.CellFormatting+=view.InvoiceGridCellFormatting;includeUnpaid.CheckedChanged+=view.SyncRequested;if(tabs!=null)tabs.SelectedIndexChanged+=view.TabsSelectedIndexChanged;grid.SelectionChanged+=view.LoadDetail;add.Click+=view.AddClick;edit.Click+=view.EditClick;confirm.Click+=view.ConfirmClick;cancel.Click+=view.CancelClick;history.Click+=view.HistoryClick;print.Click+=view.PrintClick;bankPrint.Click+=view.BankPrintClick;
// Setting SelectedIndex raises the tab handler above, which sets showAllActs and refreshes the
// acts; the grid is then also placed in the all-acts tab.
if(tabs!=null){tabs.SelectedIndex=1;allActsTab!.Controls.Add(grid);showAllActs=true;}
// Test mode draws once, shows the form off screen and outside the taskbar, pumps messages and
// applies translations before the checks below.
if(testMode){await view.LoadPayments();form.ShowInTaskbar=false;form.StartPosition=FormStartPosition.Manual;form.Location=new Point(-20000,-20000);form.Show();Application.DoEvents();Dictionar.Refresh(form);
 if(!invoiceView||tabs==null||!includeUnpaid.Visible)throw new Exception("Invoice workspace controls missing.");
 // The workspace invoice grid must expose the same column names, in the same order, as the main
 // documents grid.
 if(!invoiceGrid.Columns.Cast<DataGridViewColumn>().Select(c=>c.Name).SequenceEqual(documents.Columns.Cast<DataGridViewColumn>().Select(c=>c.Name)))throw new Exception("Workspace grid differs from main grid.");
 // The default view must open on the all-acts tab with exactly two rows, at least one of them in
 // state CIORNA.
 if(tabs.SelectedIndex!=1 || grid.Rows.Count!=2 || !grid.Rows.Cast<DataGridViewRow>().Any(r=>r.Cells["STARE"].Value?.ToString()=="CIORNA"))throw new Exception("Draft is not reachable in default payment view.");
 // The row count after checking the box is compared with PaymentInvoices called with includeUnpaid
 // true and without the due filters.
 includeUnpaid.Checked=true;int unpaidRows=DocumentLists.PaymentInvoices(view.invoiceSource,id,true,from.Value.Date,to.Value.Date,Convert.ToString(sourceFilter.SelectedItem)??"",false,false).Count();if(invoiceGrid.Rows.Count!=unpaidRows)throw new Exception("Native unpaid checkbox did not filter invoice rows.");
 // Switching back and forth must move the shared grid to each tab and keep both rows.
 includeUnpaid.Checked=false; tabs.SelectedIndex=1; if(grid.Parent!=allActsTab || grid.Rows.Count!=2)throw new Exception("All-partner tab lost draft/advance."); tabs.SelectedIndex=0; if(grid.Parent!=invoiceActsTab)throw new Exception("Invoice tab did not restore payments grid.");
 // A screenshot named by the current language is saved only when PLATI_INVOICE_QA names a folder.
 string? qa=Environment.GetEnvironmentVariable("PLATI_INVOICE_QA"); if(qa!=null){Directory.CreateDirectory(qa);using var bmp=new Bitmap(form.Width,form.Height);form.DrawToBitmap(bmp,new Rectangle(0,0,form.Width,form.Height));bmp.Save(Path.Combine(qa,"invoice-workspace-"+Dictionar.Language+".png"));}
// Returns before the handlers in the next line are wired and before ShowDialog.
form.Close();Console.WriteLine("PASS native invoice workspace; main columns; unpaid checkbox; linked/all tab switching");return;}
// The Shown event runs the first refresh. ShowDialog blocks until the workspace closes.
includeCancelled.CheckedChanged+=view.ReloadRequested;form.Shown+=view.ReloadRequested;form.ShowDialog(this);await Task.CompletedTask;
}
/// <summary>
/// Layout self-test: layoutTest stops LoadData on Shown, "all" must start unchecked, and one fixed
/// record is loaded in place of database data. The form is shown off screen with the workspace
/// visible, because hidden split panels have no width under Mono.
/// </summary>
internal void ValidateLayout(){layoutTest=true;ShowInTaskbar=false;StartPosition=FormStartPosition.Manual;Location=new(-20000,-20000);SetWorkspaceVisible(true);Show();if(all.Checked)throw new Exception("All partners must be unchecked at startup.");ValidateReports();data=[new(1,1,"Partener de test","intrare","AB","123","2024-06-01","2024-06-01","2024-06-15",120,20,"RON")];
#pragma warning disable CA1416
// Reading Handle creates the window handle before Filter binds the grids.
_=Handle;Filter();
#pragma warning restore CA1416
// At each of three widths the partner panel must stay at most 400 wide and the documents panel at
// least 450. No filter toolbar control may end below the toolbar. "Valoare" must be at least 100
// wide and "Cod" at most 90.
ConfigurePartnerColumns();ConfigureDocumentColumns();foreach(int w in new[]{950,1250,1600}){Width=w;PerformLayout();var split=Controls.OfType<SplitContainer>().Single();split.PerformLayout();if(split.Panel1.Width>400||split.Panel2.Width<450)throw new Exception($"Invalid panel layout at {w}: {split.Panel1.Width}/{split.Panel2.Width}");var toolbar=(FlowLayoutPanel)search.Parent!;toolbar.PerformLayout();if(toolbar.Controls.Cast<Control>().Any(c=>c.Bottom>toolbar.ClientSize.Height))throw new Exception("Filter toolbar clipped at "+w);if(documents.Columns["Valoare"]!.Width<100 || partners.Columns["Cod"]!.Width>90)throw new Exception("Invalid column widths.");}}
/// <summary>
/// The reader and paymentRepository are built from the same credentials. The minimum width matches
/// the smallest width that ValidateLayout checks.
/// </summary>
public MainForm(string db,string user,string password){Icon=Program.LoadIcon();loginUser=user;reader=new(db,user,password);paymentRepository=new(db,user,password);UpdateMainTitle();Width=1250;Height=760;MinimumSize=new Size(950,550);StartPosition=FormStartPosition.CenterScreen;BackColor=Color.FromArgb(212,208,200);
// The "all" and unpaid boxes are stacked top-down so they take one toolbar slot.
var top=new FlowLayoutPanel{Dock=DockStyle.Top,Height=42,Padding=new(6)};var boxes=new FlowLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,FlowDirection=FlowDirection.TopDown,WrapContents=false,Margin=new(0)};boxes.Controls.AddRange([all,unpaidOnly]);top.Controls.AddRange([new Label{Text="Cautare:",AutoSize=true,Padding=new(0,6,0,0)},search,periodLabel,from,to,boxes,reload]);
// Panel1 is fixed, so resizing the window widens only the documents side. Size is assigned before
// the minimum sizes and SplitterDistance so that they fit.
var split=new SplitContainer{Size=new(1200,600),Dock=DockStyle.Fill,FixedPanel=FixedPanel.Panel1,Panel1MinSize=230,Panel2MinSize=450,SplitterWidth=6,SplitterDistance=300};split.Panel1.Controls.Add(partners);split.Panel2.Controls.Add(documents);
// Docked controls are added in reverse of their on-screen order: the Fill split first and the top
// toolbar last, so the toolbar is docked outermost.
var note=new Label{Dock=DockStyle.Top,Height=38,Text="Facturi si retururi BO / manuale. Valoare de plata = baza + TVA. Achitarile sunt numai din PLATI; avizele sunt separate.",ForeColor=Color.Navy,Padding=new(8)};Controls.Add(split);Controls.Add(totals);Controls.Add(status);Controls.Add(note);Controls.Add(top);InstallListControls(top,split);
// The "layout-test" database name uses default menu preferences instead of loading saved ones.
menuPreferences=db=="layout-test"?new MenuPreferences():MenuPreferences.Load(null);InstallMenus();
// A double click on a partner leaves all-partners mode. Unchecking unpaid while an unpaid or due
// report is active, or checking it during the Paid report, resets the report to All and the period
// label to reception date.
partners.DataBindingComplete+=(_,_)=>ConfigurePartnerColumns();documents.DataBindingComplete+=(_,_)=>ConfigureDocumentColumns();partners.CellDoubleClick+=(_,e)=>{if(e.RowIndex>=0){all.Checked=false;ShowDocuments();}};search.TextChanged+=(_,_)=>Filter();from.ValueChanged+=(_,_)=>Filter();to.ValueChanged+=(_,_)=>Filter();all.CheckedChanged+=(_,_)=>ShowDocuments();unpaidOnly.CheckedChanged+=(_,_)=>{if(!unpaidOnly.Checked&&report is ReportMode.Unpaid or ReportMode.UnpaidUntil or ReportMode.DuePeriod || unpaidOnly.Checked&&report==ReportMode.Paid){report=ReportMode.All;periodLabel.Text="Data receptiei:";}Filter();};
// Partner selection changes are ignored while Filter rebinds, and nonzero "Sold" values are shown
// in red.
partners.SelectionChanged+=(_,_)=>{if(!binding)ShowDocuments();};reload.Click+=async(_,_)=>await LoadData();Shown+=async(_,_)=>{if(!layoutTest)await LoadData();};InitializeWorkspace();documents.CellFormatting+=(_,e)=>{if(e.ColumnIndex>=0&&documents.Columns[e.ColumnIndex].DataPropertyName=="Sold"&&e.Value is decimal d&&d!=0)e.CellStyle.ForeColor=Color.Red;};}
void ConfigurePartnerColumns(){if(partners.Columns.Contains("Cod")){partners.Columns["Cod"]!.HeaderText="ID BO";partners.Columns["Cod"]!.Width=75;partners.Columns["Cod"]!.MinimumWidth=55;}if(partners.Columns.Contains("Partener")){partners.Columns["Partener"]!.AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill;partners.Columns["Partener"]!.MinimumWidth=150;}}
void ConfigureDocumentColumns()=>ConfigureDocumentColumns(documents);
/// <summary>
/// Every column starts at 80 minimum and 100 wide. When "Serie" is present it holds the series, and
/// the "Numar" header changes from "Serie/Nr" back to "Numar". Value, paid and balance use two
/// decimals and right alignment.
/// </summary>
static void ConfigureDocumentColumns(DataGridView target){foreach(DataGridViewColumn c in target.Columns){c.MinimumWidth=80;c.Width=100;}if(target.Columns.Contains("BO_ID"))target.Columns["BO_ID"]!.Visible=false;Dictionary<string,string> headers=new(){["Numar"]="Serie/Nr",["Data_doc"]="Data doc.",["Data_rec"]="Data rec.",["Scadenta"]="Data scad."};foreach(var h in headers)if(target.Columns.Contains(h.Key))target.Columns[h.Key]!.HeaderText=h.Value;if(target.Columns.Contains("Partener"))target.Columns["Partener"]!.Width=190;if(target.Columns.Contains("Tip"))target.Columns["Tip"]!.Width=80;if(target.Columns.Contains("Serie")){target.Columns["Serie"]!.Width=80;target.Columns["Numar"]!.HeaderText="Numar";}foreach(string n in new[]{"Valoare","Achitat","Sold"})if(target.Columns.Contains(n))target.Columns[n]!.Width=115;foreach(string n in new[]{"Valoare","Achitat","Sold"})if(target.Columns.Contains(n))target.Columns[n]!.DefaultCellStyle.Format="N2";foreach(string n in new[]{"Valoare","Achitat","Sold"})if(target.Columns.Contains(n))target.Columns[n]!.DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleRight;}
async Task LoadData(){
// Generation and direction are captured before any await, so a reply for a workspace that changed
// in the meantime can be recognised.
var servedGeneration=workspaceGeneration;var servedDirection=workspaceDirection;
// An empty list is used while the workspace is hidden, and receipts load through ReceiptDocuments.
// If the form was disposed or the generation moved on, the results are dropped without touching
// data. A missing "FIRMA.MAG_NUME" gives an empty shop name.
reload.Enabled=false;status.Text="Se citesc documentele...";try{var loaded=workspaceVisible?servedDirection=="INCASARE"?await ReceiptDocuments():await reader.Load():[];var company=await paymentRepository.Company();if(IsDisposed||servedGeneration!=workspaceGeneration)return;shopName=company.GetValueOrDefault("FIRMA.MAG_NUME","");UpdateMainTitle();
// On failure the previous data stays on screen. The reload button is enabled again whatever the
// outcome, unless the form is disposed.
data=loaded;Filter();status.Text=$"{data.Count} facturi/retururi citite. Ultima actualizare: {DateTime.Now:HH:mm:ss}.";}catch(Exception ex){if(!IsDisposed){status.Text="Citirea a esuat. Datele afisate anterior nu sunt actualizate.";Dictionar.Show(ex.Message,"Eroare conexiune",MessageBoxButtons.OK,MessageBoxIcon.Error);}}finally{if(!IsDisposed)reload.Enabled=true;}}
/// <summary>
/// A reversed period yields nothing. A first source entry means any source; otherwise a negative Id
/// counts as "MANUAL" and others as "BO". For example, Id -7 is dropped while "BO" is selected.
/// </summary>
IEnumerable<Document> Filtered() => from.Value.Date>to.Value.Date?[]:data.Where(x=>MatchesReport(x)&&(!unpaidOnly.Checked||x.Value!=x.Paid)&&DocumentLists.Matches(x,search.Text)&&(sourceFilter.SelectedIndex<=0||(x.Id<0?"MANUAL":"BO")==Convert.ToString(sourceFilter.SelectedItem)));
/// <summary>
/// The selected partner is kept by "Cod" across the rebind. The binding flag keeps SelectionChanged
/// from redrawing per row, so ShowDocuments runs once at the end. The invalid-interval message is
/// written last, so it replaces the status text.
/// </summary>
void Filter(){SyncWorkspaceReport();var selectedPartner=partners.CurrentRow?.Cells["Cod"].Value as int?;var partnerTable=DocumentLists.Partners(Filtered());partnerTable.DefaultView.Sort=partnerOrder.SelectedIndex==1?"Cod ASC":"Partener ASC, Cod ASC";binding=true;try{partners.DataSource=partnerTable.DefaultView;if(selectedPartner!=null)foreach(DataGridViewRow row in partners.Rows)if((int)row.Cells["Cod"].Value==selectedPartner){partners.CurrentCell=row.Cells["Cod"];break;}}finally{binding=false;}ShowDocuments();if(from.Value.Date>to.Value.Date)status.Text="Interval de date invalid. Lista este goala.";}
}

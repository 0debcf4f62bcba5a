/*
 * Lists the pending draft (CIORNA) acts of one direction from PendingDrafts and edits the selected
 * draft: it loads the act at its shown revision, hands it with the partner name to the caller's
 * edit callback, then reloads the list. Errors are shown as messages. TestView lays the form out
 * on sample rows without touching the repository; Test checks the rows-to-table mapping.
 */
using System.Data;
namespace Plati;

internal sealed class DraftQueueForm:Form{
readonly PaymentRepository repo;readonly string direction;readonly Func<PaymentEntry,string,IWin32Window,Task>? edit;
/// <summary>
/// testing stops Shown from loading, and busy blocks a second action while one is awaited.
/// </summary>
bool testing,busy;
readonly DataGridView grid=new(){Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,MultiSelect=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,RowHeadersVisible=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,BackgroundColor=Color.White};
readonly Button modify=new(){Text="Modificare ciorna",Width=140},reload=new(){Text="Actualizare",Width=110};readonly Label summary=new(){AutoSize=true,Padding=new(0,7,0,0)};
/// <summary>
/// The keys of a PendingDrafts row, in its column order; Sample fills them by position.
/// </summary>
static readonly string[] RowKeys=["ID","BO_PARTENER_ID","PARTENER","TIP_ACT","SERIE","NUMAR","DATA_ACT","VALOARE","MONEDA","STARE","REVIZIE","ARHIVAT","ALOCAT"];
public DraftQueueForm(PaymentRepository repository,string sense,Func<PaymentEntry,string,IWin32Window,Task>? editDraft){
repo=repository;direction=sense;edit=editDraft;ColumnVisibility.Register(grid,"drafts."+sense);
Text=(sense=="PLATA"?"Plati":"Incasari")+" - Ciorne operate";Icon=Program.LoadIcon();Size=new(1100,600);MinimumSize=new(800,400);StartPosition=FormStartPosition.CenterParent;
var top=new FlowLayoutPanel{Dock=DockStyle.Top,Height=42,Padding=new(6)};var close=new Button{Text="Inchide",Width=100,DialogResult=DialogResult.Cancel};top.Controls.AddRange([modify,reload,close,summary]);Controls.Add(grid);Controls.Add(top);CancelButton=close;
// Without a callback there is nothing to edit with, so the button stays off.
modify.Enabled=edit!=null;Shown+=async(_,_)=>{if(!testing)await Guard(Reload);};reload.Click+=async(_,_)=>await Guard(Reload);modify.Click+=async(_,_)=>await Guard(Edit);grid.CellDoubleClick+=async(_,e)=>{if(e.RowIndex>=0)await Guard(Edit);};}
static DataTable Table(IEnumerable<Dictionary<string,string>> rows)=>DocumentLists.Payments(rows,false);
static List<Dictionary<string,string>> Sample()=>new[]{new[]{"7","1","ȘOIM EXEMPLU SRL","2","OP","101","2026-10-27","121.50","RON","CIORNA","2","0","100"},new[]{"8","2","ALT PARTENER","1","CH","5","2026-10-28","50","EUR","CIORNA","1","0","0"}}.Select(v=>RowKeys.Zip(v,(k,x)=>(k,x)).ToDictionary(p=>p.k,p=>p.x)).ToList();
/// <summary>
/// The key columns are hidden before Apply, so they never enter the column choices.
/// </summary>
void Bind(DataTable table){grid.DataSource=table;foreach(var c in new[]{"ID","TIP_ACT","REVIZIE","ARHIVAT"})grid.Columns[c]!.Visible=false;ColumnVisibility.Apply(grid);summary.Text=$"Ciorne: {table.Rows.Count}";}
async Task Reload(){var rows=await repo.PendingDrafts(direction);if(!IsDisposed)Bind(Table(rows));}
/// <summary>
/// The draft is loaded at the revision the row shows, so a draft changed meanwhile fails to load
/// instead of being edited stale.
/// </summary>
async Task Edit(){if(edit==null||grid.CurrentRow==null)return;var r=grid.CurrentRow;var entry=await repo.LoadPayment(Convert.ToInt64(r.Cells["ID"].Value),Convert.ToInt32(r.Cells["REVIZIE"].Value),"CIORNA");await edit(entry,Convert.ToString(r.Cells["Partener"].Value)??"",this);await Reload();}
async Task Guard(Func<Task> action){if(busy)return;busy=true;UseWaitCursor=true;try{await action();}catch(Exception ex){if(!IsDisposed)Dictionar.Show(ex.Message,"Ciorne operate");}finally{busy=false;if(!IsDisposed)UseWaitCursor=false;}}
/// <summary>
/// AVANS must be VALOARE - ALOCAT (121.50 - 100 = 21.50), ID and REVIZIE typed for Edit, and every
/// column of the drafts catalog present in the table.
/// </summary>
internal static void Test(){var t=Table(Sample());if(t.Rows.Count!=2||(decimal)t.Rows[0]["AVANS"]!=21.50m||(decimal)t.Rows[1]["AVANS"]!=50m||t.Columns["ID"]!.DataType!=typeof(long)||t.Columns["REVIZIE"]!.DataType!=typeof(int)||(string)t.Rows[0]["Partener"]!="ȘOIM EXEMPLU SRL"||ColumnVisibility.Catalog["drafts.PLATA"].Columns.Keys.Any(c=>!t.Columns.Contains(c)))throw new Exception("Draft queue table mapping failed.");
Console.WriteLine("PASS draft queue rows: AVANS, typed ID/REVIZIE, catalog columns");}
/// <summary>
/// Reading Handle creates the window without showing it, so Shown never loads from the repository.
/// </summary>
internal void TestView(){testing=true;_=Handle;Bind(Table(Sample()));Dictionar.Refresh(this);PerformLayout();
if(grid.Rows.Count!=2||grid.Columns["ID"]!.Visible||grid.Columns["REVIZIE"]!.Visible||(decimal)grid.Rows[0].Cells["AVANS"].Value!=21.50m||modify.Enabled!=(edit!=null))throw new Exception("Draft queue layout failed: "+direction);}
}

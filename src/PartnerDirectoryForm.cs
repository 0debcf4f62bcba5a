/*
 * Shows the back-office partner list in a read-only grid, loaded through the repository and
 * narrowed by a search term that is matched against every column. Reload stores the fetched table
 * in data and stamps loaded, then Filter rebuilds the grid from data on each reload and keystroke.
 * The two dialog buttons act on the selected partner's ID and fetch the partner's name again
 * before opening. The whole toolbar, including the search box, is disabled during each
 * asynchronous step, so a second reload or dialog cannot start while one is pending.
 */
using System.Data;
using System.Windows.Forms;
namespace Plati;

sealed class PartnerDirectoryForm:Form{
PaymentRepository repo;DataGridView grid;TextBox search;Label status;Button refresh;FlowLayoutPanel tools;DataTable data;DateTime loaded;

public PartnerDirectoryForm(PaymentRepository repository){
repo=repository;
Text="Parteneri BO - date curente";Icon=Program.LoadIcon();Width=1250;Height=700;StartPosition=FormStartPosition.CenterParent;

grid=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,MultiSelect=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None};
ColumnVisibility.Register(grid,"partners.bo");
search=new TextBox{Width=260};status=new Label{Dock=DockStyle.Bottom,Height=42};refresh=new Button{Text="Actualizare BO",Width=130};

tools=new FlowLayoutPanel{Dock=DockStyle.Top,Height=44,Padding=new Padding(5)};
Button settingsButton=new Button{Text="Setari PLATI",Width=120},accountsButton=new Button{Text="Conturi PLATI",Width=120};
tools.Controls.AddRange([new Label{Text="Cautare:",AutoSize=true,Padding=new Padding(0,6,0,0)},search,refresh,settingsButton,accountsButton]);

Controls.Add(grid);Controls.Add(status);Controls.Add(tools);
search.TextChanged+=(_,_)=>Filter();
refresh.Click+=async(_,_)=>await Reload();
Shown+=async(_,_)=>await Reload();

// Settings are read fresh from the repository for each opening. If the partner has left the back
// office, CurrentName throws and only a message is shown. The IsDisposed check covers the form
// closing while an await is still pending.
settingsButton.Click+=async(_,_)=>{if(Selected()is not{}id)return;tools.Enabled=false;try{var cfg=await repo.GetPartnerSettings(id);using var f=new PartnerSettingsForm(repo,cfg,await CurrentName(id));f.ShowDialog(this);}catch(Exception e){Dictionar.Show(e.Message,"Partener BO");}finally{if(!IsDisposed)tools.Enabled=true;}};
accountsButton.Click+=async(_,_)=>{if(Selected()is not{}id)return;tools.Enabled=false;try{using var f=new AccountManagerForm(repo,id,await CurrentName(id));f.ShowDialog(this);}catch(Exception e){Dictionar.Show(e.Message,"Partener BO");}finally{if(!IsDisposed)tools.Enabled=true;}};
}

/// <summary>
/// Gives null when there is no current row or when the ID cell does not hold an int.
/// </summary>
int? Selected()=>grid.CurrentRow?.Cells["ID_PARTENER"].Value is int v?v:null;
/// <summary>
/// Queries the partner list again instead of using the cached grid, so a partner removed since the
/// last load raises the exception. SingleOrDefault also throws if the ID appears twice.
/// </summary>
async Task<string> CurrentName(int id)=>(string)((await repo.BoPartners()).Rows.Cast<DataRow>().SingleOrDefault(x=>(int)x["ID_PARTENER"]==id)??throw new Exception("Partenerul nu mai exista in BO."))["NUME"];

/// <summary>
/// The selection is captured before data is replaced so it can be restored afterwards.
/// </summary>
async Task Reload(){tools.Enabled=false;int?selected=Selected();
try{var next=await repo.BoPartners();if(IsDisposed)return;data=next;loaded=DateTime.Now;Filter();
// If the previous partner is filtered out or gone, the grid keeps its default current row.
if(selected!=null)foreach(DataGridViewRow r in grid.Rows)if((int)r.Cells["ID_PARTENER"].Value==selected){grid.CurrentCell=r.Cells["NUME"];break;}
}
catch(Exception ex){if(!IsDisposed){data=null;grid.DataSource=null;status.Text="Citirea BO a esuat. Actualizati lista.";Dictionar.Show(ex.Message,"Parteneri BO");}}
finally{if(!IsDisposed)tools.Enabled=true;}}

/// <summary>
/// Clone copies only the schema, so view starts empty and receives only the matching rows. An empty
/// term copies all rows. For example, the term "ab" matches "ABC" in any column because the
/// comparison ignores case.
/// </summary>
void Filter(){if(data==null)return;string term=search.Text.Trim();var view=data.Clone();
foreach(DataRow r in data.Rows)if(term.Length==0||r.ItemArray.Any(v=>(Convert.ToString(v)??"").Contains(term,StringComparison.CurrentCultureIgnoreCase)))view.ImportRow(r);
grid.DataSource=view;
// Binding recreates the columns, so each filter sets the widths again: NUME, ADRESA and CONT get
// 240 pixels and every other column gets 125.
foreach(DataGridViewColumn c in grid.Columns)c.Width=c.Name is"NUME"or"ADRESA"or"CONT"?240:125;
status.Text=$"{view.Rows.Count} / {data.Rows.Count} parteneri BO | Citit: {loaded:dd.MM.yyyy HH:mm:ss}\nLista completa, inclusiv parteneri fara facturi. Datele BO sunt numai pentru vizualizare; setarile si conturile PLATI sunt separate.";}
}

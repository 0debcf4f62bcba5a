/*
 * Loads a DataTable through an async callback and shows it in a read-only grid, reloading whenever
 * the form is first shown or Refresh is clicked. A search box narrows the rows into a new table
 * without changing the loaded data, and the summary shows the row count above the explanatory
 * note. Export and print both read the grid, so they output only the rows currently filtered.
 */
using System.Data;
using System.Text;

namespace Plati;

internal sealed class ReadOnlyTableForm : Form {
 readonly Func<Task<DataTable>> load;readonly string note;readonly DataGridView grid=new(){Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AllowUserToOrderColumns=true,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.DisplayedCells,RowHeadersVisible=false,BackgroundColor=Color.White};
 readonly FlowLayoutPanel top=new(){Dock=DockStyle.Top,Height=45};readonly TextBox search=new(){Width=240};readonly Label summary=new(){Dock=DockStyle.Bottom,Height=65};readonly Button refresh=new(){Text="Actualizare",Width=110},export=new(){Text="Export CSV",Width=110},print=new(){Text="Listare",Width=90};DataTable? data;
 /// <summary>
 /// The column-visibility key comes from the title: one exact title picks "checks.integrity",
 /// titles starting with "Firma" pick "company", and every other title picks "checks.connection".
 /// The grid is added before the docked bars so the Fill grid gets only the space left by them.
 /// </summary>
 internal ReadOnlyTableForm(string title,string explanation,Func<Task<DataTable>> loader){load=loader;note=explanation;ColumnVisibility.Register(grid,title == "Coerenta bazei de date"?"checks.integrity":title.StartsWith("Firma")?"company":"checks.connection");Text=title;Icon=Program.LoadIcon();Size=new Size(1200,700);StartPosition=FormStartPosition.CenterParent;top.Controls.AddRange([refresh,new Label(){Text="Cautare",AutoSize=true},search,export,print]);Controls.Add(grid);Controls.Add(summary);Controls.Add(top);
  // A failed file write is reported through Dictionar.Show instead of escaping the click handler;
  // the file is written as UTF-8 with a byte-order mark.
  search.TextChanged+=(_,_)=>Filter();refresh.Click+=async(_,_)=>await Reload();export.Click+=(_,_)=>{if(data==null)return;using var d=new SaveFileDialog{Filter="CSV (*.csv)|*.csv",FileName="Plati_verificare.csv"};if(d.ShowDialog(this)!=DialogResult.OK)return;try{File.WriteAllLines(d.FileName,OutgoingLists.Csv(grid),new UTF8Encoding(true));}catch(Exception e){Dictionar.Show(this,e.Message);}};
  // Export and print start disabled and stay so until a load succeeds.
  print.Click+=(_,_)=>{if(data!=null)PlainPrint.Preview(this,Text,new[]{note,""}.Concat(OutgoingLists.Csv(grid)),true);};Shown+=async(_,_)=>await Reload();export.Enabled=print.Enabled=false;}
 /// <summary>
 /// Clearing data before the await makes Filter, export and print ignore the old rows while
 /// loading; IsDisposed is checked because the form may close during the await.
 /// </summary>
 async Task Reload(){top.Enabled=false;data=null;grid.DataSource=null;try{var loaded=await load();if(IsDisposed)return;data=loaded;Filter();}catch(Exception ex){if(!IsDisposed)Dictionar.Show(this,ex.Message,Text);}finally{if(!IsDisposed){top.Enabled=true;export.Enabled=print.Enabled=data!=null;}}}
 /// <summary>
 /// Clone copies only the columns, so the grid gets a fresh table of matching rows, with null cells
 /// searched as empty text; for example 3 loaded rows with 1 match show "Randuri: 1".
 /// </summary>
 void Filter(){if(data==null)return;var copy=data.Clone();foreach(DataRow row in data.Rows)if(OutgoingLists.Search(search.Text,row.ItemArray.Select(x=>Convert.ToString(x)??"").ToArray()))copy.ImportRow(row);grid.DataSource=copy;summary.Text=$"Randuri: {copy.Rows.Count}\n{note}";}
}

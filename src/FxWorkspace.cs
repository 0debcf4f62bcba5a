/*
 * A workspace for one payment direction and one partner. It shows that partner's EUR invoices in
 * one tab and the payment acts booked against them in another, each act with its own currency and
 * manual exchange rate. Every toolbar action and reload runs through Guard, which lets only one
 * run at a time, disables the toolbar meanwhile and shows any exception as a message. Reload
 * rebuilds both grids and the totals from the repository, so each action that changes data ends by
 * calling it. The constructor only wires events; the first data load waits for the Shown event.
 */
using System.Data;

namespace Plati;

sealed class FxWorkspace:Form
{
 /// <summary>
 /// The busy flag is set only inside Guard. While it is set, further guarded actions return at once
 /// and partner changes skip their reload.
 /// </summary>
 readonly PaymentRepository repo; bool busy;
 /// <summary>
 /// Grids are read-only with single full-row selection, so CurrentRow is always the one act that
 /// the act buttons work on.
 /// </summary>
 static DataGridView Grid()=>new(){Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,RowHeadersVisible=false};
 readonly ComboBox direction=new(){Width=120,DropDownStyle=ComboBoxStyle.DropDownList};readonly ComboBox partner=new(){Width=370,DropDownStyle=ComboBoxStyle.DropDownList,AutoCompleteSource=AutoCompleteSource.ListItems,AutoCompleteMode=AutoCompleteMode.SuggestAppend};
 /// <summary>
 /// source holds the selected partner's invoices from the last Reload, and the totals label is
 /// summed from it.
 /// </summary>
 readonly DataGridView docs=Grid(),acts=Grid();readonly TabControl tabs=new(){Dock=DockStyle.Fill};readonly FlowLayoutPanel tools=new(){Dock=DockStyle.Top,Height=90,Padding=new Padding(6)};readonly Label total=new(){Dock=DockStyle.Bottom,Height=60};readonly CheckBox includeCancelled=new(){Text="Include anulate",AutoSize=true,Checked=false};List<Document> source=new();
 /// <summary>
 /// direction.SelectedIndex is set before its handler is attached further down, so this assignment
 /// does not start a reload.
 /// </summary>
 public FxWorkspace(PaymentRepository repository)
 {repo=repository;ColumnVisibility.Register(docs,"fx.docs");ColumnVisibility.Register(acts,"fx.acts");Icon=Program.LoadIcon();Text="EUR - facturi si plati / incasari EUR sau RON";Width=1250;Height=760;StartPosition=FormStartPosition.CenterParent;direction.Items.AddRange(new object[]{"PLATA","INCASARE"});direction.SelectedIndex=0;
 var newInvoice=new Button{Text="Factura EUR noua",Width=145};var newAct=new Button{Text="Act nou",Width=100};var modify=new Button{Text="Modificare / avans",Width=145};var cancel=new Button{Text="Anulare act",Width=110};var details=new Button{Text="Detalii act",Width=100};var print=new Button{Text="Listare act",Width=100};var accounts=new Button{Text="Conturi partener",Width=135};var export=new Button{Text="Export CSV",Width=110};
 // The flow break after the new-act button puts the remaining buttons on a second row of the
 // 90-pixel panel.
 tools.Controls.AddRange(new Control[]{direction,partner,newInvoice,newAct});tools.SetFlowBreak(newAct,true);tools.Controls.AddRange(new Control[]{modify,cancel,details,print,accounts,export,includeCancelled});
 // The Fill control is added first, so the Top and Bottom controls added later claim their edges
 // before the tabs take the rest.
 var docsPage=new TabPage("Facturi manuale EUR");docsPage.Controls.Add(docs);var actsPage=new TabPage("Acte EUR / RON cu curs manual");actsPage.Controls.Add(acts);tabs.TabPages.AddRange(new[]{docsPage,actsPage});Controls.Add(tabs);Controls.Add(total);Controls.Add(tools);
 // The partner list is filled inside Guard, so busy is already true when setting SelectedIndex
 // fires SelectedIndexChanged. That handler skips its reload, and the explicit Reload here does
 // the single load. With no partners nothing is selected and Reload returns without filling the
 // grids.
 includeCancelled.CheckedChanged+=async(_,_)=>await Guard(Reload);Shown+=async(_,_)=>await Guard(async()=>{var partners=await repo.ManualPartners();partner.Items.AddRange(partners.Cast<object>().ToArray());if(partners.Count>0)partner.SelectedIndex=0;await Reload();});
 direction.SelectedIndexChanged+=async(_,_)=>await Guard(Reload);partner.SelectedIndexChanged+=async(_,_)=>{if(!busy)await Guard(Reload);};
 // The editor is opened for EUR, and a result in another currency is rejected before saving by the
 // throw, which Guard shows as a message. Selecting the saved partner fires no reload because busy
 // is set, so Reload is called explicitly.
 newInvoice.Click+=async(_,_)=>await Guard(async()=>{var partners=await repo.ManualPartners();using var form=new ManualInvoiceEditor(partners,null,"EUR");if(form.ShowDialog(this)==DialogResult.OK){if(form.Result.Currency!="EUR")throw new Exception("Alegeti EUR in acest modul.");await repo.SaveManual(form.Result);var selected=partner.Items.OfType<CustomerChoice>().FirstOrDefault(x=>x.Id==form.Result.Partner);if(selected!=null)partner.SelectedItem=selected;await Reload();}});
 // Modify loads the selected act at its shown revision and state, then reuses Edit; a new act
 // passes null to Edit.
 newAct.Click+=async(_,_)=>await Guard(()=>Edit(null));modify.Click+=async(_,_)=>await Guard(async()=>{if(acts.CurrentRow==null)return;var r=acts.CurrentRow;var entry=await repo.LoadPayment(Convert.ToInt64(r.Cells["ID"].Value),Convert.ToInt32(r.Cells["REVIZIE"].Value),Convert.ToString(r.Cells["STARE"].Value));await Edit(entry);});
 cancel.Click+=async(_,_)=>await Guard(async()=>{if(acts.CurrentRow==null)return;if(Dictionar.Show("Anulati actul? Soldul EUR se redeschide, iar miscarea actului nu mai este activa.","Anulare",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;await repo.Cancel(Convert.ToInt64(acts.CurrentRow.Cells["ID"].Value),Convert.ToInt32(acts.CurrentRow.Cells["REVIZIE"].Value));await Reload();});
 // The details table has fixed string columns, and a key missing from an allocation row becomes an
 // empty cell.
 details.Click+=async(_,_)=>await Guard(async()=>{if(acts.CurrentRow==null)return;var rows=await repo.Details(Convert.ToInt64(acts.CurrentRow.Cells["ID"].Value));var table=new DataTable();foreach(var c in new[]{"BO_DOCUMENT_ID","SERIE","NUMAR","MONEDA","VALOARE_SNAPSHOT","VALOARE","VALOARE_ACT"})table.Columns.Add(c);foreach(var d in rows)table.Rows.Add(table.Columns.Cast<DataColumn>().Select(c=>d.GetValueOrDefault(c.ColumnName,"")).ToArray());using var f=new Form{Text="Alocari - VALOARE in moneda facturii; VALOARE_ACT in moneda actului",Width=1100,Height=550,Icon=Program.LoadIcon()};var g=Grid();g.DataSource=table;f.Controls.Add(g);f.ShowDialog(this);});
 print.Click+=async(_,_)=>await Guard(async()=>{if(acts.CurrentRow==null)return;var r=acts.CurrentRow;PaymentPrintLayout.Preview(this,await repo.PaymentPrint(Convert.ToInt64(r.Cells["ID"].Value),Convert.ToInt32(r.Cells["REVIZIE"].Value)));});
 accounts.Click+=(_,_)=>{if(partner.SelectedItem is CustomerChoice c){using var f=new AccountManagerForm(repo,c.Id,c.Name);f.ShowDialog(this);}};
 // Exports the grid of the active tab. UTF8Encoding(true) writes a byte-order mark at the start of
 // the file.
 export.Click+=(_,_)=>{var grid=tabs.SelectedIndex==0?docs:acts;using var d=new SaveFileDialog{Filter="CSV (*.csv)|*.csv",FileName=tabs.SelectedIndex==0?"Facturi_EUR.csv":"Acte_EUR_RON.csv"};if(d.ShowDialog(this)==DialogResult.OK)File.WriteAllLines(d.FileName,OutgoingLists.Csv(grid),new System.Text.UTF8Encoding(true));};
 }
 async Task Guard(Func<Task> action){if(busy)return;busy=true;tools.Enabled=false;try{await action();}catch(Exception ex){if(!IsDisposed)Dictionar.Show(ex.Message,"EUR");}finally{busy=false;if(!IsDisposed)tools.Enabled=true;}}
 /// <summary>
 /// Returns with grids unchanged when no partner is selected. Invoices for the whole flow are
 /// fetched and then filtered here by partner id, and every row is labelled EUR.
 /// </summary>
 async Task Reload()
 {if(partner.SelectedItem is not CustomerChoice p)return;string flow=Convert.ToString(direction.SelectedItem)!;var all=await repo.FxInvoices(flow);source=all.Where(x=>x.Partner==p.Id).ToList();var invoices=DocumentLists.Documents(source);invoices.Columns.Add("Moneda");foreach(DataRow r in invoices.Rows)r["Moneda"]="EUR";docs.DataSource=invoices.DefaultView;if(docs.Columns.Contains("BO_ID"))docs.Columns["BO_ID"].Visible=false;
  // The form may have closed during the awaits. Cancelled acts (STARE 'ANULAT') are hidden unless
  // the checkbox is ticked.
  var actTable=await repo.FxActs(p.Id,flow);if(IsDisposed)return;actTable.DefaultView.RowFilter=includeCancelled.Checked?"":"STARE <> 'ANULAT'";acts.DataSource=actTable.DefaultView;
  // The exchange-rate column shows six decimals, for example 4.976543, and other decimals show
  // two.
  foreach(var grid in new[]{docs,acts})foreach(DataGridViewColumn c in grid.Columns){if(c.ValueType==typeof(decimal))c.DefaultCellStyle.Format=c.Name=="Curs_RON_EUR"?"N6":"N2";if(c.ValueType==typeof(DateTime))c.DefaultCellStyle.Format="dd.MM.yyyy";}
  // Totals cover only EUR invoices. For example, a value of 1000 with 400 paid gives a balance of
  // 600.
  total.Text=$"Facturi: {source.Count} | Valoare: {source.Sum(x=>x.Value):N2} EUR | Achitat: {source.Sum(x=>x.Paid):N2} EUR | Sold: {source.Sum(x=>x.Value-x.Paid):N2} EUR\nActele se pastreaza in moneda proprie; sumele EUR si RON nu se aduna. Pentru conturi EUR folositi Actualizare / Conturi proprii.";}
 async Task Edit(PaymentEntry? entry)
 {if(partner.SelectedItem is not CustomerChoice p)return;var invoices=await repo.FxInvoices(Convert.ToString(direction.SelectedItem)!);using var form=new FxPaymentEditor(repo,p.Id,p.Name,Convert.ToString(direction.SelectedItem)!,invoices,entry,false);await form.LoadAccounts();if(form.ShowDialog(this)==DialogResult.OK)await Reload();}
}

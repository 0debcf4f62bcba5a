/*
 * Shows a read-only, filterable grid of either outgoing documents or receipts from
 * PaymentRepository, with a second grid of settlement details for the selected document. Reload
 * fetches the whole list once, and every filter change calls Render, which filters that list in
 * memory, rebuilds a table through OutgoingLists, and then reapplies the saved sort and selection.
 * Render then starts LoadDetails. The current flag gates rendering, export and print. The binding
 * flag mutes grid events during a rebind, and the detailRequest counter lets stale detail loads
 * discard their results.
 */
using System.ComponentModel;
using System.Data;
namespace Plati;

sealed class OutgoingBrowserForm:Form{
  /// <summary>
  /// Both grids share this setup: read-only, single full-row selection, and columns the user can
  /// reorder.
  /// </summary>
  private static DataGridView Grid()=>new(){Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AllowUserToOrderColumns=true,RowHeadersVisible=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None,EnableHeadersVisualStyles=false,ColumnHeadersDefaultCellStyle=new(){BackColor=Color.Navy,ForeColor=Color.White},BackgroundColor=Color.White};
  public OutgoingBrowserForm(PaymentRepository repository,bool receiptsMode){
    repo=repository;receiptsOnly=receiptsMode;
    // Each mode registers under its own key, so documents and receipts keep separate
    // registrations.
    ColumnVisibility.Register(grid,receiptsMode?"outgoing.receipts":"outgoing.docs");
    ColumnVisibility.Register(details,"outgoing.details");
    Text=receiptsMode?"Chitante BO - vizualizare":"Documente de iesiri - BO / manuale";Icon=Program.LoadIcon();Width=1250;Height=760;MinimumSize=new(950,600);StartPosition=FormStartPosition.CenterParent;
    // All three filters start at index 0. In receipts mode they are disabled, and Render ignores
    // them anyway.
    source.Items.AddRange(["Toate sursele","BO","MANUAL"]);state.Items.AddRange(["Toate","Neachitate","Achitate","Scadente"]);period.Items.AddRange(["Data document","Scadenta"]);source.SelectedIndex=state.SelectedIndex=period.SelectedIndex=0;state.Enabled=period.Enabled=source.Enabled=!receiptsMode;
    var top=new FlowLayoutPanel{Dock=DockStyle.Top,Height=80,Padding=new(6)};
    top.Controls.AddRange([new Label{Text="Cautare",AutoSize=true},search,period,from,to,reload]);top.SetFlowBreak(reload,true);
    top.Controls.AddRange([source,state,export,print]);
    var split=new SplitContainer{Dock=DockStyle.Fill,Orientation=Orientation.Horizontal,Size=new(1200,580),SplitterDistance=350};
    // The details panel is collapsed for receipts. The fill-docked split is added before the
    // bottom summary and the top panel, so it takes only the space they leave.
    split.Panel1.Controls.Add(grid);split.Panel2.Controls.Add(details);split.Panel2.Controls.Add(detailNote);split.Panel2Collapsed=receiptsMode;Controls.Add(split);Controls.Add(summary);Controls.Add(top);
    export.Enabled=print.Enabled=false;
    search.TextChanged+=(_,_)=>Render();from.ValueChanged+=(_,_)=>Render();to.ValueChanged+=(_,_)=>Render();source.SelectedIndexChanged+=(_,_)=>Render();state.SelectedIndexChanged+=(_,_)=>Render();period.SelectedIndexChanged+=(_,_)=>Render();
    // Saves the user's sort so the next Render can reapply it to the new table. Sort events raised
    // while Render is rebinding are ignored.
    grid.Sorted+=(_,_)=>{if(!binding&&grid.DataSource is DataView view)sort=view.Sort;};
    // A selection change during a rebind starts no detail load; Render starts one after binding.
    grid.SelectionChanged+=async(_,_)=>{if(!binding)await LoadDetails();};reload.Click+=async(_,_)=>await Reload();
    // On first show, outside tests, if the repository reports an opening start, documents mode
    // switches to the state filter at index 1 (nonzero balance) and moves the start date back to
    // 1900. Errors from either call appear in a message box.
    Shown+=async(_,_)=>{if(!testing){try{if(!receiptsOnly&&await repo.OpeningStart()!=null){state.SelectedIndex=1;from.Value=new(1900,01,01);}await Reload();}catch(Exception ex){Dictionar.Show(ex.Message,"Sold initial");}}};export.Click+=(_,_)=>Export();print.Click+=(_,_)=>Print();KeyPreview=true;KeyDown+=(_,e)=>{if(e.KeyCode==Keys.F5){reload.PerformClick();e.SuppressKeyPress=true;}else if(e.Control&&e.KeyCode==Keys.F){search.Focus();search.SelectAll();e.SuppressKeyPress=true;}};
  }
  /// <summary>
  /// A disabled button means a load is already running, so the method returns. Clearing current and
  /// bumping detailRequest before the await keeps export and print off and makes pending detail
  /// loads drop their results. Only a successful read sets current, so after a failure the old list
  /// cannot be rendered or exported.
  /// </summary>
  async Task Reload(){if(!reload.Enabled)return;reload.Enabled=false;current=false;++detailRequest;details.DataSource=null;export.Enabled=print.Enabled=false;summary.Text="Se citesc datele...";try{if(receiptsOnly)receipts=await repo.BoReceipts();else documents=await repo.Outgoing();if(IsDisposed)return;current=true;Render();}catch(Exception ex){if(!IsDisposed){summary.Text="Citirea a esuat. Lista veche nu poate fi exportata/listata.";Dictionar.Show(ex.Message,"Actualizare");}}finally{if(!IsDisposed)reload.Enabled=true;}}
  /// <summary>
  /// Filtering happens in memory. Documents filter on Due when period is 1, otherwise on Date. A
  /// negative Id counts as MANUAL, otherwise BO. State 1 keeps nonzero balances, 2 keeps zero
  /// balances, and 3 keeps nonzero balances with a due date on or before today. For example,
  /// balance 5 due yesterday shows under states 1 and 3. Every predicate requires valid, so a
  /// reversed interval yields no rows.
  /// </summary>
  private void Render(){if(!current)return;long?selectedKey=grid.CurrentRow?.Cells["Cheie"].Value as long?;DataTable table;var valid=from.Value.Date<=to.Value.Date;
    // A missing Document counts as empty text in the search.
    if(receiptsOnly){var rows=receipts.Where(x=>valid&&x.Date>=from.Value.Date&&x.Date<=to.Value.Date&&OutgoingLists.Search(search.Text,[x.Partner,x.PartnerId.ToString(),x.Series,x.Number,$"{x.Series}/{x.Number}",x.Document?.ToString()??""])).ToList();table=OutgoingLists.Receipts(rows);
      summary.Text=$"Chitante BO: {rows.Count} | Valoare: {rows.Sum(x=>x.Value):N2}\nCHITANTE, numai citire. Restituirile raman negative; nu sunt copiate in registrele PLATI.";
    }else{var rows=documents.Where(x=>{var when=period.SelectedIndex==1?x.Due:x.Date;return valid&&when>=from.Value.Date&&when<=to.Value.Date&&(source.SelectedIndex==0||(x.Id<0?"MANUAL":"BO")==source.SelectedItem?.ToString())&&(state.SelectedIndex==0||(state.SelectedIndex==1&&x.Balance!=0)||(state.SelectedIndex==2&&x.Balance==0)||(state.SelectedIndex==3&&x.Balance!=0&&x.Due is{}d&&d.Date<=DateTime.Today))&&OutgoingLists.Search(search.Text,[x.PartnerName,x.Partner.ToString(),x.Series,x.Number,$"{x.Series}/{x.Number}"]);}).ToList();table=OutgoingLists.Documents(rows);
      // The totals cover only the filtered rows.
      summary.Text=$"Documente: {rows.Count} | Valoare: {rows.Sum(x=>x.Value):N2} | Chitante BO: {rows.Sum(x=>x.BoReceipts):N2} | Incasat PLATI: {rows.Sum(x=>x.OwnReceipts):N2} | Sold: {rows.Sum(x=>x.Balance):N2}\nBO = VALOARE_PIES_TOT, fara TVA adaugat din nou. Manual = baza + TVA. Intervalul filtreaza {period.SelectedItem}.";
    }
    // This replaces the totals text.
    if(!valid)summary.Text="Interval invalid. Lista este goala.";
    // The binding flag keeps the Sorted and SelectionChanged handlers from saving a sort or
    // loading details mid-bind. The previous row is found again by its hidden Cheie key. The
    // finally block clears the flag even if binding throws.
    binding=true;try{table.DefaultView.Sort=sort;grid.DataSource=table.DefaultView;Configure(grid);if(selectedKey is{} key)foreach(DataGridViewRow row in grid.Rows)if((long)row.Cells["Cheie"].Value==key){grid.CurrentCell=row.Cells["Numar"];break;}}finally{binding=false;}
    // An invalid interval leaves export and print disabled. Details load once, without awaiting,
    // after binding.
    export.Enabled=print.Enabled=valid;_=LoadDetails();}
  /// <summary>
  /// This runs after every bind of either grid. Partener is 230 wide and other columns are 115,
  /// Cheie is hidden, decimals show as N2 aligned right, and dates show as dd.MM.yyyy.
  /// </summary>
  private static void Configure(DataGridView view){foreach(DataGridViewColumn column in view.Columns){column.Width=column.Name=="Partener"?230:115;if(column.Name=="Cheie")column.Visible=false;if(column.ValueType==typeof(decimal)){column.DefaultCellStyle.Format="N2";column.DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleRight;}if(column.ValueType==typeof(DateTime))column.DefaultCellStyle.Format="dd.MM.yyyy";}}
  /// <summary>
  /// The counter is bumped before anything else so that earlier pending loads see a mismatch.
  /// Results are shown only if this is still the newest request and the same key is still selected.
  /// Errors are reported only for the newest request.
  /// </summary>
  private async Task LoadDetails(){int request=++detailRequest;if(receiptsOnly)return;details.DataSource=null;if(!current||grid.CurrentRow?.Cells["Cheie"].Value is not long key||testing)return;try{var rows=await repo.OutgoingSettlementDetails(key);if(IsDisposed||request!=detailRequest||grid.CurrentRow?.Cells["Cheie"].Value is not long selectedKey||selectedKey!=key)return;details.DataSource=rows.DefaultView;Configure(details);detailNote.Text="BO + PLATI; numai CONFIRMAT reduce soldul PLATI. Ciornele/anulate sunt istoric.";}catch(Exception ex){if(!IsDisposed&&request==detailRequest)detailNote.Text="Detaliile nu au fost incarcate: "+ex.Message;}}
  /// <summary>
  /// The CSV is built from the grid, so it follows the visible order. UTF8Encoding(true) writes a
  /// byte-order mark.
  /// </summary>
  private void Export(){if(!current||!export.Enabled)return;using var dialog=new SaveFileDialog{Filter="CSV (*.csv)|*.csv",FileName=receiptsOnly?"Chitante_BO.csv":"Iesiri.csv"};if(dialog.ShowDialog(this)!=DialogResult.OK)return;try{File.WriteAllLines(dialog.FileName,OutgoingLists.Csv(grid),new System.Text.UTF8Encoding(true));}catch(Exception ex){Dictionar.Show(ex.Message,"Export");}}
  /// <summary>
  /// The preview starts with the summary and a blank line, then prints one line per grid row of
  /// Header: value pairs joined by " | ".
  /// </summary>
  private void Print(){if(!current||!print.Enabled)return;var cells=OutgoingLists.Columns(grid);var rows=new List<string>{summary.Text,""};foreach(DataGridViewRow row in grid.Rows)rows.Add(string.Join(" | ",cells.Select(c=>$"{c.HeaderText}: {OutgoingLists.Cell(row.Cells[c.Index].Value)}")));try{PlainPrint.Preview(this,Text,rows,true);}catch(Exception ex){Dictionar.Show(ex.Message,"Listare");}}
  /// <summary>
  /// Setting testing blocks the startup load and detail queries. Creating the handle lets binding
  /// happen without showing the form. The data has one base document, a manual copy with Id -1, and
  /// a copy with value -5. After sorting Valoare ascending, the second CSV line must contain -5.
  /// </summary>
  internal void Test(){testing=true;OutgoingLists.Test();current=true;from.Value=DateTime.Today.AddDays(-10);to.Value=DateTime.Today.AddDays(10);var doc=new OutgoingDocument(1,12,"Șantier Nord SRL","iesire","AB","100",DateTime.Today,DateTime.Today.AddDays(-1),100,20,5,"RON");documents=[doc,doc with{Id=-1,Number="200",Value=9,BoReceipts=0,OwnReceipts=0},doc with{Id=2,Number="300",Value=-5,BoReceipts=-5,OwnReceipts=0}];receipts=[new BoReceipt(1,1,"Șantier Nord SRL","CH","1",DateTime.Today,-5,12),new BoReceipt(2,null,"ALT","CH","2",DateTime.Today,9,2)];_=Handle;Render();grid.Sort(grid.Columns["Valoare"],ListSortDirection.Ascending);if(!OutgoingLists.Csv(grid)[1].Contains(receiptsOnly?"-5":"-5"))throw new("CSV not following grid order.");
    // The manual source filter must leave only the Id -1 copy. A reversed interval must empty the
    // grid and disable export and print.
    if(!receiptsOnly){source.SelectedIndex=2;if(grid.Rows.Count!=1)throw new("Outgoing manual filter failed.");source.SelectedIndex=0;state.SelectedIndex=2;if(grid.Rows.Count!=1)throw new("Settled filter failed.");state.SelectedIndex=0;search.Text="santier AB/100";if(grid.Rows.Count!=1)throw new("Outgoing combined search failed.");search.Clear();}from.Value=DateTime.Today.AddDays(10);to.Value=DateTime.Today.AddDays(-10);if(grid.Rows.Count!=0||export.Enabled||print.Enabled)throw new("Invalid outgoing period exportable.");from.Value=DateTime.Today.AddDays(-10);to.Value=DateTime.Today.AddDays(10);        string? qaPrint=Environment.GetEnvironmentVariable("PLATI_PRINT_QA");
    // When PLATI_PRINT_QA is set, the form is shown off-screen and saved as a PNG in that
    // directory.
    if(qaPrint is not null){Directory.CreateDirectory(qaPrint);StartPosition=FormStartPosition.Manual;Location=new(-30000,-30000);Show();Application.DoEvents();PerformLayout();using var image=new Bitmap(Width,Height);DrawToBitmap(image,new(0,0,Width,Height));image.Save(Path.Combine(qaPrint,receiptsOnly?"bo-receipts-list.png":"outgoing-list.png"));Hide();}
    Console.WriteLine("PASS "+(receiptsOnly?"BO receipt":"Outgoing invoice")+" list; search/filter/typed sort/CSV order/invalid-period protection");}

  /// <summary>
  /// The default sort "Data ASC, Cheie ASC" fixes the row order until the user sorts, and Render
  /// reapplies it on every rebind.
  /// </summary>
  private readonly PaymentRepository repo;private readonly bool receiptsOnly;private readonly DataGridView grid=Grid(),details=Grid();private readonly TextBox search=new(){Width=225,PlaceholderText="Partener, cod, serie, numar"};private readonly DateTimePicker from=new(){Width=110,Format=DateTimePickerFormat.Short,Value=new(2024,01,01)},to=new(){Width=110,Format=DateTimePickerFormat.Short};private readonly ComboBox source=new(){Width=135,DropDownStyle=ComboBoxStyle.DropDownList},state=new(){Width=125,DropDownStyle=ComboBoxStyle.DropDownList},period=new(){Width=130,DropDownStyle=ComboBoxStyle.DropDownList};private readonly Button reload=new(){Text="Actualizare",Width=105},export=new(){Text="Export CSV",Width=105},print=new(){Text="Listare",Width=90};private readonly Label summary=new(){Dock=DockStyle.Bottom,Height=68},detailNote=new(){Dock=DockStyle.Top,Height=26,Text="Detalii: BO + PLATI; ciornele/anulate sunt istoric si nu reduc soldul."};private List<OutgoingDocument> documents=[];private List<BoReceipt> receipts=[];private bool current,binding,testing;private string sort="Data ASC, Cheie ASC";private int detailRequest;
}

/*
 * Previews open invoices before a cutoff date, settles them one at a time as opening balances, and
 * lets the user cancel or reduce the stored entries. One grid serves two modes, preview and
 * history, tracked by the history flag. Apply needs a preview loaded for the current picker date,
 * and correction works only in history mode. Every action runs through Guard, so only one
 * repository operation runs at a time.
 */
namespace Plati;
internal sealed class OpeningSettlementForm : Form
{ readonly PaymentRepository repo;readonly DateTimePicker start=new(){Format=DateTimePickerFormat.Short,Value=new(2026,11,1),Width=120};readonly FlowLayoutPanel tools=new(){Dock=DockStyle.Top,Height=75,AutoScroll=true};
 readonly DataGridView grid=new(){Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.AllCells};readonly Label status=new(){Dock=DockStyle.Bottom,Height=65};readonly Button apply=new(){Text="Aplica sold initial",AutoSize=true};
 /// <summary>
 /// previewDate is the cutoff the current preview was loaded for, and apply compares it with the
 /// picker so stale rows are never applied. busy, set by Guard, blocks re-entry and closing.
 /// </summary>
 readonly CheckBox includeCancelled=new(){Text="Include anulate",AutoSize=true,Checked=false}; List<OpeningCandidate> preview=[];List<OpeningEntry> entries=[];bool history,busy;readonly bool layoutTest;DateTime previewDate;
 public OpeningSettlementForm(PaymentRepository repository,bool forTest=false){layoutTest=forTest;repo=repository;ColumnVisibility.Register(grid,"opening");Text="Sold initial - clienti / furnizori";Icon=Program.LoadIcon();Width=1250;Height=750;StartPosition=FormStartPosition.CenterParent;
  var previewButton=new Button{Text="Previzualizare",AutoSize=true};var historyButton=new Button{Text="Solduri initiale / exceptii",AutoSize=true};var cancelButton=new Button{Text="Anuleaza soldul initial",AutoSize=true};var partial=new Button{Text="Corectare partiala",AutoSize=true};tools.Controls.AddRange([new Label{Text="Data inceperii utilizarii",AutoSize=true},start,previewButton,apply,historyButton,cancelButton,partial,includeCancelled]);Controls.Add(grid);Controls.Add(status);Controls.Add(tools);
  // Columns come from anonymous projections, so formats are set after each binding by value type
  // rather than by column name. Closing is refused while busy so an apply loop is not cut off.
  grid.DataBindingComplete+=(_,_)=>{foreach(DataGridViewColumn c in grid.Columns){if(c.ValueType==typeof(decimal))c.DefaultCellStyle.Format="N2";if(c.ValueType==typeof(DateTime))c.DefaultCellStyle.Format="dd.MM.yyyy";}};apply.Enabled=false;FormClosing+=(_,e)=>{if(busy)e.Cancel=true;};status.Text="Intrari: data receptiei. Iesiri: data facturii. Sunt procesate numai datele anterioare inceperii. Fara miscare in casa / banca. Operatiile se salveaza pe factura si pot fi reluate dupa intrerupere.";
  // Skipped in layout tests so no repository call runs; a stored start date locks the picker,
  // keeping later previews on that cutoff.
  Shown+=async(_,_)=>{if(layoutTest)return;await Guard(async()=>{var stored=await repo.OpeningStart();if(stored!=null){start.Value=stored.Value;start.Enabled=false;}await Preview();});};
  // A date change drops the preview and disables apply.
  start.ValueChanged+=(_,_)=>{apply.Enabled=false;preview=[];grid.DataSource=null;};previewButton.Click+=async(_,_)=>await Guard(Preview);historyButton.Click+=async(_,_)=>await Guard(History);
  // done grows only after a successful call, so preview[done] is the failing invoice: if the third
  // throws, done is 2 and preview[2] is named. Apply is disabled either way, and history loads
  // only when the whole loop succeeds, since the rethrown error goes to Guard.
  apply.Click+=async(_,_)=>await Guard(async()=>{if(history||preview.Count==0||previewDate!=start.Value.Date)return;if(Dictionar.Show(this,"Se marcheaza drept decontate facturile afisate, fara miscare de numerar. Continuati?","Sold initial",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;var done=0;try{foreach(var candidate in preview){await repo.ApplyOpening(candidate,previewDate);done++;status.Text=$"Sold initial: {done} / {preview.Count}";}}catch(Exception ex){var failed=preview[done];throw new Exception($"{done} facturi procesate. Operatia s-a oprit; puteti relua dupa actualizare.\nFactura: {failed.Invoice.Series} {failed.Invoice.Number}; ID {failed.Invoice.Id}; partener {failed.Invoice.Name}; {failed.Balance:N2} {failed.Invoice.Currency}\n"+ex.Message);}finally{apply.Enabled=false;}await History();});
  // The checkbox reloads only in history mode; cancel passes true, partial correction false.
  includeCancelled.CheckedChanged+=async(_,_)=>{if(history)await Guard(History);};cancelButton.Click+=async(_,_)=>await Guard(()=>Correct(true));partial.Click+=async(_,_)=>await Guard(()=>Correct(false));}
 /// <summary>
 /// Returns at once while another action runs instead of queueing it. Any failure disables apply,
 /// forcing a new preview before the next apply.
 /// </summary>
 async Task Guard(Func<Task> action){if(busy)return;busy=true;tools.Enabled=false;try{await action();}catch(Exception ex){apply.Enabled=false;Dictionar.Show(ex.Message,"Sold initial");}finally{busy=false;if(!IsDisposed)tools.Enabled=true;}}
 /// <summary>
 /// Totals are grouped by direction and currency, e.g. two PLATA invoices in RON with balances 100
 /// and 11 give one part "PLATA / RON: 111" in N2 format.
 /// </summary>
 async Task Preview(){history=false;previewDate=start.Value.Date;preview=await repo.OpeningPreview(previewDate);grid.DataSource=preview.Select(x=>new{Sens=x.Direction,ID=x.Invoice.Id,Partener=x.Invoice.Name,Serie=x.Invoice.Series,Numar=x.Invoice.Number,Data_referinta=x.ReferenceDate,Moneda=x.Invoice.Currency,Valoare=x.Invoice.Value,Achitat=x.Invoice.Paid,Decontare_initiala=x.Balance}).ToList();apply.Enabled=preview.Count>0;status.Text="Previzualizare: "+preview.Count+" facturi. "+string.Join("; ",preview.GroupBy(x=>new{x.Direction,x.Invoice.Currency}).Select(g=>g.Key.Direction+" / "+g.Key.Currency+": "+g.Sum(x=>x.Balance).ToString("N2")))+"\nIntrari: receptie; iesiri: data facturii. Soldurile deja procesate, inclusiv exceptiile anulate, nu se inchid din nou.";}
 async Task History(){history=true;apply.Enabled=false;entries=await repo.OpeningEntries();
  // Entries in state "ANULAT" are hidden unless the checkbox is ticked; the ID column carries the
  // Id that Correct reads back.
  grid.DataSource=entries.Where(x=>includeCancelled.Checked||x.State!="ANULAT").Select(x=>new{ID=x.Id,Revizie=x.Revision,Sens=x.Direction,Document=x.DocumentId,Partener=x.Name,Serie=x.Series,Numar=x.Number,Moneda=x.Currency,Decontare_initiala=x.Amount,Stare=x.State,Arhivat=x.Archived}).ToList();
  status.Text="Selectati un sold initial pentru anulare sau reducere. Anularea redeschide factura; istoricul ramane. Anularea nu anuleaza factura BO.";}
 /// <summary>
 /// Reading Handle forces the window handle to exist, then the date change must clear the grid and
 /// disable apply or it throws. Resetting the date clears the grid again, so the sample row is
 /// rebound.
 /// </summary>
 internal void TestView(){grid.DataSource=new[]{new{Sens="PLATA",ID=101L,Partener="EXEMPLU SRL",Serie="FA",Numar="100",Data_referinta=new DateTime(2026,10,31),Moneda="RON",Valoare=121m,Achitat=10m,Decontare_initiala=111m}};_=Handle;apply.Enabled=true;start.Value=start.Value.AddDays(1);if(apply.Enabled||grid.DataSource!=null)throw new Exception("Opening preview not invalidated after cutoff change.");grid.DataSource=new[]{new{Sens="PLATA",ID=101L,Partener="EXEMPLU SRL",Serie="FA",Numar="100",Data_referinta=new DateTime(2026,10,31),Moneda="RON",Valoare=121m,Achitat=10m,Decontare_initiala=111m}};start.Value=new(2026,11,1);grid.DataSource=new[]{new{Sens="PLATA",ID=101L,Partener="EXEMPLU SRL",Serie="FA",Numar="100",Data_referinta=new DateTime(2026,10,31),Moneda="RON",Valoare=121m,Achitat=10m,Decontare_initiala=111m}};Dictionar.Refresh(this);
  // When PLATI_LANGUAGE_QA names a folder, the form is drawn off screen and saved as a PNG named
  // after Dictionar.Language.
  var qa=Environment.GetEnvironmentVariable("PLATI_LANGUAGE_QA");if(qa!=null){Directory.CreateDirectory(qa);StartPosition=FormStartPosition.Manual;Location=new(-30000,-30000);Show();Application.DoEvents();Dictionar.Refresh(this);PerformLayout();using(var bitmap=new Bitmap(Width,Height)){DrawToBitmap(bitmap,new(0,0,Width,Height));bitmap.Save(Path.Combine(qa,"opening-"+Dictionar.Language+".png"));Hide();}}}
 /// <summary>
 /// Needs history mode and a row whose ID cell holds a long; Single throws unless exactly one entry
 /// matches, and Guard shows that error. remaining stays zero for a full cancel.
 /// </summary>
 async Task Correct(bool cancel)
 {if(!history||grid.CurrentRow?.Cells["ID"].Value is not long id)return;var entry=entries.Single(x=>x.Id==id);decimal remaining=default;
  // The value starts at the current amount and is bounded by its absolute value, e.g. 111 allows
  // -111 to 111; closing without Accept changes nothing.
  if(!cancel){using var dialog=new Form{Text="Corectare partiala",ClientSize=new(470,145),StartPosition=FormStartPosition.CenterParent};var input=new NumericUpDown{DecimalPlaces=2,Minimum=-Math.Abs(entry.Amount),Maximum=Math.Abs(entry.Amount),Value=entry.Amount,Left=20,Top=45,Width=250};dialog.Controls.Add(new Label{Text="Suma care ramane decontata",AutoSize=true,Left=20,Top=15});dialog.Controls.Add(input);dialog.Controls.Add(new Button{Text="Accepta",DialogResult=DialogResult.OK,Left=300,Top=85,Width=120});if(dialog.ShowDialog(this)!=DialogResult.OK)return;remaining=input.Value;}
  if(Dictionar.Show(this,"Corectati soldul initial pentru factura selectata?","Sold initial",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
  await repo.ReduceOpening(entry,remaining);await History();}
}

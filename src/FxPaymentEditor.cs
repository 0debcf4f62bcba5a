/*
 * Shows a dialog for entering or editing a payment or receipt in EUR or RON against one partner's
 * invoices, with every allocation kept in EUR. The constructor checks the entry, builds the form
 * and loads any existing entry into the fields. Every change to currency, rate, amount or the grid
 * goes through Request and UpdateTotal. LoadAccounts must run after construction, because the
 * constructor attaches its handlers only after setting currency and type, so the account lists
 * stay empty until then. Fill spreads the amount across the invoices, and Save checks the request
 * and writes it through the repository.
 */
using System.Globalization;
namespace Plati;
internal sealed class FxPaymentEditor:Form{
/// <summary>
/// invoices holds only this partner's documents, and Lines and Fill look up allocations in it.
/// </summary>
readonly bool draftOnly;readonly PaymentRepository repo;readonly int partner;readonly string direction;readonly PaymentEntry? entry;readonly List<Document> invoices;
readonly DataGridView grid=new(){Dock=DockStyle.Fill,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill};
readonly ComboBox currency=new(){Width=80,DropDownStyle=ComboBoxStyle.DropDownList},type=new(){Width=155,DropDownStyle=ComboBoxStyle.DropDownList},own=new(){Width=235,DropDownStyle=ComboBoxStyle.DropDownList},other=new(){Width=235,DropDownStyle=ComboBoxStyle.DropDownList};
/// <summary>
/// amount starts with a minimum of zero; only the INCASARE flow lowers it so that negative receipts
/// are allowed.
/// </summary>
readonly NumericUpDown rate=new(){Width=130,DecimalPlaces=6,Minimum=0,Maximum=999999999999,Value=0},amount=new(){Width=150,DecimalPlaces=2,Maximum=9999999999999999.99M,ThousandsSeparator=true};readonly TextBox series=new(){Width=65,MaxLength=25},number=new(){Width=130,MaxLength=40},note=new(){Width=380,MaxLength=1000};
readonly DateTimePicker date=new(){Width=110,Format=DateTimePickerFormat.Short},due=new(){Width=110,Format=DateTimePickerFormat.Short};readonly CheckBox confirm=new(){Text="Confirmat",AutoSize=true},accepted=new(){Text="Am verificat EUR alocat, cursul si suma platita.",AutoSize=true};readonly Label total=new(){AutoSize=true};readonly Button save=new(){Text="Salvare",Width=110};
/// <summary>
/// Both lists are empty until LoadAccounts runs; partner accounts are also held as OwnAccount.
/// </summary>
List<OwnAccount> ownChoices=[],otherChoices=[];
public FxPaymentEditor(PaymentRepository repository,int partnerId,string name,string flow,List<Document> documents,PaymentEntry? existing=null,bool keepDraft=false){
// A draft-only editor needs an existing entry in state CIORNA, and opening-balance entries are
// refused before any control is built.
draftOnly=keepDraft;if(keepDraft&&(existing is null or not {State:"CIORNA"}))throw new Exception("Selectati o ciorna.");if(existing!=null&&PaymentRepository.IsOpening(existing.Request))throw new Exception("Folositi Actualizare / Sold initial pentru corectare.");
repo=repository;partner=partnerId;direction=flow;ColumnVisibility.Register(grid,"fx.editor");entry=existing;if(flow=="INCASARE")amount.Minimum=-9999999999999999.99M;invoices=documents.Where(x=>x.Partner==partner).ToList();
// A confirmed entry's own allocation is already counted in Paid, so it is subtracted back: an
// invoice of 100 with 70 paid, 30 of it from this entry, shows 40 paid and a balance of 60, so
// saving 30 again still fits the balance.
if(existing?.State=="CONFIRMAT")invoices=invoices.Select(x=>x with{Paid=x.Paid-(existing.Request.Lines.FirstOrDefault(l=>l.DocumentId==x.Id)?.Amount??0)}).ToList();
// Every stored line must still match an active invoice, or the entry cannot be edited.
if(existing!=null&&existing.Request.Lines.Any(l=>!invoices.Any(d=>d.Id==l.DocumentId)))throw new Exception("Un document nu mai este activ. Restaurati factura arhivata inainte de modificare.");
Text=$"EUR - {flow} - {name}";Icon=Program.LoadIcon();Width=1200;Height=760;MinimumSize=new(1050,650);StartPosition=FormStartPosition.CenterParent;
// Type is stored 1-based, so a new entry defaults to index 1, ORDIN DE PLATA, and Request adds 1
// back.
currency.Items.AddRange(["EUR","RON"]);currency.SelectedItem=existing?.Request.Currency??"EUR";type.Items.AddRange(["CHITANTA","ORDIN DE PLATA","CEC","BILET LA ORDIN","RIDICARE NUMERAR","FOAIE VARSAMANT","COMPENSARE"]);type.SelectedIndex=(existing?.Request.Type??2)-1;
var top=new FlowLayoutPanel{Dock=DockStyle.Top,Height=220,Padding=new(8),AutoScroll=true};
void Add(string label,Control c){top.Controls.Add(new Label{Text=label,AutoSize=true,Padding=new(0,5,0,0)});top.Controls.Add(c);}
Add("Moneda act",currency);Add("1 EUR = RON",rate);Add("Valoare act",amount);Add("Tip",type);top.SetFlowBreak(type,true);Add("Serie",series);Add("Numar",number);Add("Data",date);Add("Scadenta",due);top.SetFlowBreak(due,true);Add("Cont firma",own);Add("Cont partener",other);top.SetFlowBreak(other,true);Add("Explicatii",note);top.SetFlowBreak(note,true);top.Controls.AddRange([confirm,accepted]);
// The hidden ID column links a row back to its invoice, and only the allocation column can be
// edited.
grid.Columns.Add(new DataGridViewTextBoxColumn{Name="ID",Visible=false});foreach(var c in new[]{"Serie_Numar","Valoare_EUR","Achitat_EUR","Sold_EUR","Alocare_EUR"})grid.Columns.Add(new DataGridViewTextBoxColumn{Name=c,ReadOnly=c!="Alocare_EUR"});
foreach(var d in invoices)grid.Rows.Add(d.Id,$"{d.Series}/{d.Number}",d.Value,d.Paid,d.Value-d.Paid,existing?.Request.Lines.FirstOrDefault(l=>l.DocumentId==d.Id)?.Amount??0);
foreach(DataGridViewColumn c in grid.Columns)if(c.Name.EndsWith("EUR"))c.DefaultCellStyle.Format="N2";
var bottom=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=100,Padding=new(8)};var fill=new Button{Text="Aloca automat",Width=130};var cancel=new Button{Text="Renunta",DialogResult=DialogResult.Cancel,Width=100};bottom.Controls.AddRange([fill,save,cancel,total]);
Controls.Add(grid);Controls.Add(top);Controls.Add(bottom);CancelButton=cancel;
if(existing!=null){var r=existing.Request;rate.Value=r.ExchangeRate??0;amount.Value=r.Amount;series.Text=r.Series;number.Text=r.Number;date.Value=r.Date;due.Value=r.Due;note.Text=r.Explanation;confirm.Checked=r.Confirm;}
// Only for new entries: CHITANTA needs a CASA account, the five bank documents need BANCA, and
// COMPENSARE clears the firm account. A mismatched account is reset and rebound, which picks that
// kind's default.
type.SelectedIndexChanged+=(_,_)=>{if(entry is not null)return;var kind=type.SelectedIndex switch{0=>"CASA",>=1 and <=5=>"BANCA",_=>null};if(kind is null){own.SelectedIndex=0;return;}if(own.SelectedItem is not OwnAccount account||account.Kind!=kind){own.SelectedIndex=0;BindAccounts();}};
// The rate applies only to RON; EUR leaves it disabled, and Request then sends no rate. Bad
// numeric input in the grid shows a message instead of throwing.
currency.SelectedIndexChanged+=(_,_)=>{rate.Enabled=Convert.ToString(currency.SelectedItem)=="RON";BindAccounts();UpdateTotal();};rate.Enabled=Convert.ToString(currency.SelectedItem)=="RON";rate.ValueChanged+=(_,_)=>UpdateTotal();amount.ValueChanged+=(_,_)=>UpdateTotal();grid.CellEndEdit+=(_,_)=>UpdateTotal();grid.DataError+=(_,e)=>{e.ThrowException=false;Dictionar.Show("Introduceti o valoare numerica.");};
// A draft-only editor can never confirm, whatever the checkbox later says.
fill.Click+=(_,_)=>Fill();save.Click+=async(_,_)=>await Save();if(draftOnly){confirm.Checked=false;confirm.Enabled=false;save.Text="Accepta";}
if(existing?.State=="CONFIRMAT")foreach(var c in new Control[]{currency,rate,amount,type,series,number,date,due,note,own,other,confirm})c.Enabled=false;
UpdateTotal();}
/// <summary>
/// IsDisposed is checked because the form may have closed while the account lists were loading.
/// </summary>
public async Task LoadAccounts(){ownChoices=await repo.OwnAccounts();otherChoices=await repo.ManagedAccounts(partner);if(!IsDisposed)BindAccounts();}
/// <summary>
/// The current selection is remembered by id before the lists are rebuilt. Until the user picks an
/// account, the ids stored on the entry are used.
/// </summary>
void BindAccounts(){var code=Convert.ToString(currency.SelectedItem);var ownId=own.SelectedItem is OwnAccount o?o.Id:entry?.Request.FirmAccountId;var otherId=other.SelectedItem is OwnAccount selected?selected.Id:entry?.Request.PartnerAccountId;
own.Items.Clear();other.Items.Clear();own.Items.Add("Fara cont atribuit");other.Items.Add("Fara cont atribuit");
// Only accounts in the chosen currency are listed. An inactive account stays listed only while it
// is the one selected, so old entries keep their account.
foreach(var a in ownChoices.Where(x=>x.Currency==code&&(x.Active||x.Id==ownId)))own.Items.Add(a);
foreach(var a in otherChoices.Where(x=>x.Currency==code&&(x.Active||x.Id==otherId)))other.Items.Add(a);own.SelectedIndex=other.SelectedIndex=0;
var ownSelected=own.Items.OfType<OwnAccount>().FirstOrDefault(x=>x.Id==ownId);var otherSelected=other.Items.OfType<OwnAccount>().FirstOrDefault(x=>x.Id==otherId);
// A new entry with no kept account gets the active default account whose kind matches the type.
if(ownSelected is null&&entry is null)ownSelected=own.Items.OfType<OwnAccount>().FirstOrDefault(x=>x.Kind==(type.SelectedIndex==0?"CASA":type.SelectedIndex is >= 1 and <= 5?"BANCA":"")&&x.IsDefault&&x.Active);
if(ownSelected is not null)own.SelectedItem=ownSelected;if(otherSelected is not null)other.SelectedItem=otherSelected;}
/// <summary>
/// Reads each allocation using the current culture. Zero rows are skipped. Any other value must fit
/// the invoice's balance, carry the sign WithinBalance allows, and have at most two decimals, or
/// the whole read throws.
/// </summary>
List<PaymentLine> Lines(){var result=new List<PaymentLine>();foreach(DataGridViewRow row in grid.Rows){if(!decimal.TryParse(Convert.ToString(row.Cells["Alocare_EUR"].Value),NumberStyles.Number,CultureInfo.CurrentCulture,out var allocation))throw new Exception("Alocare EUR invalida.");if(allocation==0)continue;var d=invoices.Single(x=>x.Id==Convert.ToInt64(row.Cells["ID"].Value));if(!PaymentEditor.WithinBalance(allocation,d.Value-d.Paid)||decimal.Round(allocation,2)!=allocation)throw new Exception("Alocarea EUR depaseste soldul sau are semnul gresit.");result.Add(new(d.Id,d.Value,allocation,"EUR"));}return result;}
/// <summary>
/// The entry's stored account names and banks are reused only while the currency is unchanged;
/// otherwise an unselected account becomes empty text.
/// </summary>
PaymentRequest Request(){var ownAccount=own.SelectedItem as OwnAccount;var otherAccount=other.SelectedItem as OwnAccount;var stored=entry?.Request.Currency==Convert.ToString(currency.SelectedItem)?entry?.Request:null;return new PaymentRequest(partner,type.SelectedIndex+1,series.Text.Trim(),number.Text.Trim(),date.Value.Date,due.Value.Date,amount.Value,note.Text,otherAccount?.Name??(stored?.PartnerAccount??""),otherAccount?.Bank??(stored?.PartnerBank??""),ownAccount?.Name??(stored?.FirmAccount??""),ownAccount?.Bank??(stored?.FirmBank??""),!draftOnly&&confirm.Checked,Lines(),ownAccount?.Id,direction,otherAccount?.Id,Convert.ToString(currency.SelectedItem)!,Convert.ToString(currency.SelectedItem)=="RON"?rate.Value:null);}
/// <summary>
/// Request throws on invalid allocations, so the label shows that message instead of the totals.
/// Whatever the amount does not cover in allocations is shown as the advance.
/// </summary>
void UpdateTotal(){try{var r=Request();var cash=r.Lines.Sum(l=>FxRules.Cash(l,r));total.Text=$"Alocat factura: {r.Lines.Sum(l=>l.Amount):N2} EUR\nAlocat act: {cash:N2} {r.Currency} | Avans: {r.Amount-cash:N2} {r.Currency}\nFiecare alocare se rotunjeste la 2 zecimale; 1 EUR = cursul indicat in RON.";}catch(Exception e){total.Text=e.Message;}}
/// <summary>
/// Fills rows in order and gives zero to any row whose balance has the opposite sign or is zero. In
/// RON each row is capped at the EUR that the remaining cash buys, floored to cents: 500 RON at
/// rate 5 gives 60 EUR to a 60 balance, leaving 200 RON, then 40 EUR to an 80 balance, then 0.
/// </summary>
void Fill(){try{var cash=Math.Abs(amount.Value);var sign=amount.Value<0?-1:1;foreach(DataGridViewRow row in grid.Rows){var balance=Convert.ToDecimal(row.Cells["Sold_EUR"].Value);if(Math.Sign(balance)!=sign){row.Cells["Alocare_EUR"].Value=0m;continue;}var value=Math.Abs(balance);if(Convert.ToString(currency.SelectedItem)=="RON"){if(rate.Value<=0)throw new Exception("Introduceti cursul.");value=Math.Min(value,Math.Floor(cash/rate.Value*100)/100);}else value=Math.Min(value,cash);row.Cells["Alocare_EUR"].Value=value*sign;cash-=Convert.ToString(currency.SelectedItem)=="RON"?Math.Round(value*rate.Value,2,MidpointRounding.AwayFromZero):value;}UpdateTotal();}catch(Exception e){Dictionar.Show(e.Message);}}
/// <summary>
/// Static self-test, run for both flows on one 100 EUR invoice and a draft allocating 10.
/// </summary>
internal static void TestQueuedDraft(){const int rate=5;var invoice=new Document(-1,1,"TEST","intrare","EU","1","2026-10-30","2026-10-30","2026-11-30",100,0,"EUR");
foreach(var flow in new[]{"PLATA","INCASARE"}){var request=new PaymentRequest(1,2,"EU","DRAFT",DateTime.Today,DateTime.Today,10,"","","","","",false,[new(-1,100,10,"EUR")],null,flow,null,"EUR",null);var existing=new PaymentEntry(5,2,"CIORNA",request);
// Checks routing: an EUR draft with lines and a RON draft with a rate count as FX drafts, while
// RON without lines or rate does not.
if(!MainForm.IsFxDraft(existing)||!MainForm.IsFxDraft(existing with{Request=request with{Currency="RON",ExchangeRate=rate}})||MainForm.IsFxDraft(existing with{Request=request with{Currency="RON",Lines=[]}}))throw new Exception("Draft editor currency routing failed.");
using var form=new FxPaymentEditor(new("layout-test","",""),1,"TEST",flow,[invoice],existing,true);if(form.confirm.Enabled||form.confirm.Checked||form.number.Text!="DRAFT")throw new Exception("Queued FX draft state not preserved.");
// Checking confirm in code must still produce an unconfirmed request, and the edit must keep the
// allocation.
form.number.Text="EDITED";form.confirm.Checked=true;var edited=form.Request();if(edited.Confirm||edited.Number!="EDITED"||edited.Direction!=flow||edited.Lines.Single().Amount!=10)throw new Exception("Queued FX draft edits changed confirmation or allocation.");
}Console.WriteLine("PASS RON/EUR draft editor routing; payment/receipt FX edits retain draft state");}
/// <summary>
/// Reading Handle creates the window so the controls behave as they would on screen. Allocating 100
/// EUR at rate 5 per row must map to 500 RON of cash.
/// </summary>
internal void TestView(){_=Handle;currency.SelectedItem="RON";rate.Value=5;amount.Value=500;series.Text="FX";number.Text="EXEMPLU";foreach(DataGridViewRow row in grid.Rows)row.Cells["Alocare_EUR"].Value=100m;var request=Request();PaymentRepository.Validate(request);if(request.Currency!="RON"||request.ExchangeRate!=5||request.Lines.Sum(l=>FxRules.Cash(l,request))!=500)throw new Exception("FX editor request mapping failed.");UpdateTotal();var path=Environment.GetEnvironmentVariable("PLATI_PRINT_QA");
// When PLATI_PRINT_QA is set, the form is drawn off-screen and saved as an image in that folder.
if(path is not null){Directory.CreateDirectory(path);Location=new(-30000,-30000);StartPosition=FormStartPosition.Manual;Show();Application.DoEvents();PerformLayout();using var bitmap=new Bitmap(Width,Height);DrawToBitmap(bitmap,new(0,0,Width,Height));bitmap.Save(Path.Combine(path,"fx-editor.png"));Hide();}}
/// <summary>
/// The button stays disabled while saving so a second click cannot save twice. EndEdit commits a
/// cell still being edited before Lines reads it. New entries pass id and revision 0, and the last
/// argument says whether the entry was already confirmed.
/// </summary>
async Task Save(){save.Enabled=false;try{if(series.Text.Trim()==PaymentRepository.OpeningSeries)throw new Exception("Folositi Actualizare / Sold initial pentru corectare.");grid.EndEdit();if(confirm.Checked&&!accepted.Checked)throw new Exception("Verificati moneda, cursul si alocarile inainte de confirmare.");var r=Request();PaymentRepository.Validate(r);await repo.Save(r,false,entry?.Id??0,entry?.Revision??0,entry?.State=="CONFIRMAT");DialogResult=DialogResult.OK;}catch(Exception e){Dictionar.Show(e.Message,"Act nesalvat");}finally{if(!IsDisposed)save.Enabled=true;}}
}

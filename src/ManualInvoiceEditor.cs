/*
 * The manual invoice dialog: partner, type (intrare, retur, iesire, storno), series, number,
 * document, reception and due dates, base, VAT, note and currency. Amounts are typed without a sign
 * and Result gives retur and storno negative values. Result is read from the controls each time and
 * keeps the edited invoice's Id and Revision, so a caller can show the same dialog again after a
 * failed save. The repository's ValidateManual checks the values when they are saved.
 */
namespace Plati;

internal sealed class ManualInvoiceEditor:Form{
readonly ComboBox partner=new(){Width=340,DropDownStyle=ComboBoxStyle.DropDownList},type=new(){Width=140,DropDownStyle=ComboBoxStyle.DropDownList},currency=new(){Width=80,DropDownStyle=ComboBoxStyle.DropDownList};
readonly TextBox series=new(){Width=140,MaxLength=25},number=new MissingDataTextBox{Width=240,MaxLength=40},note=new(){Width=340,Height=70,Multiline=true,MaxLength=1000};
readonly DateTimePicker date=new(){Width=140,Format=DateTimePickerFormat.Short},received=new(){Width=140,Format=DateTimePickerFormat.Short},due=new(){Width=140,Format=DateTimePickerFormat.Short};
readonly NumericUpDown baseValue=new(){Width=180,DecimalPlaces=2,Maximum=9999999999999999.99M,ThousandsSeparator=true},vat=new(){Width=180,DecimalPlaces=2,Maximum=9999999999999999.99M,ThousandsSeparator=true};
readonly ManualInvoice? current;
/// <summary>
/// A new invoice has Id and Revision 0. With no partner selected Partner is 0, which SaveManual
/// rejects with its own message.
/// </summary>
internal ManualInvoice Result{get{var kind=Convert.ToString(type.SelectedItem)!;var sign=kind is "retur" or "storno"?-1:1;var p=partner.SelectedItem as CustomerChoice;
return new(current?.Id??0,current?.Revision??0,p?.Id??0,p?.Name??"",kind,series.Text.Trim(),number.Text.Trim(),date.Value.Date,received.Value.Date,due.Value.Date,sign*baseValue.Value,sign*vat.Value,note.Text.Trim(),false,false,Convert.ToString(currency.SelectedItem)!);}}
internal ManualInvoiceEditor(List<CustomerChoice> partners,ManualInvoice? current,string currency){
this.current=current;Text=current==null?"Factura manuala noua":"Modificare factura manuala";Icon=Program.LoadIcon();ClientSize=new(560,520);StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=MinimizeBox=false;
// The edited invoice's partner is preselected; a new invoice starts with none. The currency comes
// from the invoice, else from the caller.
partner.Items.AddRange([..partners.Cast<object>()]);partner.SelectedItem=partners.FirstOrDefault(x=>x.Id==current?.Partner);
type.Items.AddRange(["intrare","retur","iesire","storno"]);type.SelectedItem=current?.Type??"intrare";this.currency.Items.AddRange([..CurrencyRules.Supported]);this.currency.SelectedItem=current?.Currency??currency;
// Stored retur and storno amounts are negative, so they are shown without their sign.
if(current!=null){series.Text=current.Series;number.Text=current.Number;date.Value=current.Date;received.Value=current.Received;due.Value=current.Due;baseValue.Value=Math.Abs(current.Base);vat.Value=Math.Abs(current.Vat);note.Text=current.Note;}
TableLayoutPanel fields=new(){Dock=DockStyle.Top,AutoSize=true,ColumnCount=2,Padding=new(12)};fields.ColumnStyles.Add(new(SizeType.Absolute,170));
void Row(string title,Control c){fields.Controls.Add(new Label{Text=title,AutoSize=true,Padding=new(0,5,0,0)});fields.Controls.Add(c);}
Row("Partener",partner);Row("Tip",type);Row("Serie",series);Row("Numar",number);Row("Data factura",date);Row("Data receptie",received);Row("Scadenta",due);Row("Baza",baseValue);Row("TVA",vat);Row("Moneda",this.currency);Row("Observatii",note);
Controls.Add(new Label{Dock=DockStyle.Top,Height=30,Padding=new(12,6,0,0),Text="Valori fara semn; retur si storno se salveaza negativ."});Controls.Add(fields);
FlowLayoutPanel buttons=new(){Dock=DockStyle.Bottom,Height=45,Padding=new(6)};Button save=new(){Text="Salvare",Width=110,DialogResult=DialogResult.OK},cancel=new(){Text="Renunta",Width=110,DialogResult=DialogResult.Cancel};
buttons.Controls.AddRange([save,cancel]);Controls.Add(buttons);CancelButton=cancel;}
}

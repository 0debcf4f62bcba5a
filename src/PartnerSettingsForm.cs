/*
 * Edits a partner's payment-side settings: block flag, optional own credit period, default
 * document type and notes. The original record is passed to SavePartnerSettings together with the
 * new values, and the dialog closes with OK only after the save succeeds.
 */
using System.Windows.Forms;
namespace Plati;

/// <summary>
/// Days null means no own credit period, and BoDays is the fallback shown instead. Account and Bank
/// are only displayed.
/// </summary>
record PartnerSettings(long Id,int Partner,bool Blocked,int? Days,int? Type,string Notes,string Account,string Bank,int BoDays);

sealed class PartnerSettingsForm:Form{
PartnerSettings original;PaymentRepository repository;CheckBox blocked,customDays;NumericUpDown days;ComboBox type;TextBox notes;
public PartnerSettingsForm(PaymentRepository repo,PartnerSettings cfg,string name){
repository=repo;original=cfg;Icon=Program.LoadIcon();
Text="Parteneri - setari PLATI - "+name;ClientSize=new(560,400);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;StartPosition=FormStartPosition.CenterParent;
var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(15)};
panel.Controls.Add(new Label{Text=$"Datele BO raman nemodificate. Cont: {cfg.Account} / {cfg.Bank}",Width=520,Height=35});
blocked=new CheckBox{Text="Blocat la plata in PLATI",Checked=cfg.Blocked,AutoSize=true};panel.Controls.Add(blocked);
customDays=new CheckBox{Text="Perioada credit proprie",Checked=cfg.Days!=null,AutoSize=true};
// With Days null and BoDays 45, the box shows 45 but stays disabled. Clamp keeps the value inside
// the control's 0 to 36500 range, outside which setting Value would throw.
days=new NumericUpDown{Maximum=36500,Value=Math.Clamp(cfg.Days??cfg.BoDays,0,36500),Width=100,Enabled=customDays.Checked};
customDays.CheckedChanged+=(_,_)=>days.Enabled=customDays.Checked;panel.Controls.Add(customDays);panel.Controls.Add(days);
panel.Controls.Add(new Label{Text="Tip act implicit",AutoSize=true});
type=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=235};
type.Items.AddRange(["Nespecificat (CHITANTA)","CHITANTA","ORDIN DE PLATA","CEC","BILET LA ORDIN","RIDICARE NUMERAR","FOAIE VARSAMANT","COMPENSARE"]);
// Stored types 1 to 7 map directly to list indexes, and anything else shows index 0. Index 0 and
// index 1 both mean a receipt, but only index 0 is saved as null.
type.SelectedIndex=cfg.Type is >=1 and<=7?cfg.Type.Value:0;panel.Controls.Add(type);
notes=new TextBox{Text=cfg.Notes,Multiline=true,Width=500,Height=100,MaxLength=1000};panel.Controls.Add(notes);
Button save=new Button{Text="Accepta",Width=110},cancel=new Button{Text="Renunta",DialogResult=DialogResult.Cancel,Width=110};
panel.Controls.Add(new FlowLayoutPanel{Width=500,Height=40,Controls={save,cancel}});
Controls.Add(panel);CancelButton=cancel;
// An unchecked period box saves null even though a number is shown. Save stays disabled for the
// duration of the call, and setting DialogResult closes the modal form only after success.
save.Click+=async(_,_)=>{save.Enabled=false;try{await repository.SavePartnerSettings(original,blocked.Checked,customDays.Checked?(int)days.Value:null,type.SelectedIndex!=0?type.SelectedIndex:null,notes.Text,false);DialogResult=DialogResult.OK;}catch(Exception e){Dictionar.Show(e.Message,"Setari nesalvate");}finally{if(!IsDisposed)save.Enabled=true;}};
}
}

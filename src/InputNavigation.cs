/*
 * Turns the Enter key into moving focus to the next input field in on-screen order, and
 * Shift+Enter into moving back. Initialize installs an application-wide message filter that sends
 * Enter keydowns to HandleEnter. HandleEnter maps the focused control to its field and leaves
 * Enter alone for multiline text, open dropdowns or calendars and grids. PaymentEditor handles the
 * move itself; elsewhere HandleEnter cycles through the usable stops. Configure sets TabIndex from
 * each control's position and tracks whether date-picker calendars are open. Test checks these
 * rules on a form placed off screen.
 */
using System.Runtime.CompilerServices;

namespace Plati;

static class InputNavigation
{
 /// <summary>
 /// Keyed weakly by control, so the state goes away with the control. Attached keeps handlers from
 /// being added twice, because Configure runs on every Enter.
 /// </summary>
 static readonly ConditionalWeakTable<Control,State> States=new();
 sealed class State{internal bool Attached;internal bool CalendarOpen;}
 static bool initialized;

 internal static void Initialize()
 {
  if(initialized)return;initialized=true;Application.AddMessageFilter(new EnterFilter());
 }

 internal static void Configure(Control root)
 {
  if(root is PrintPreviewDialog)return;
  if(root is TextBox t&&t.Multiline)t.AcceptsReturn=true;
  if(root is DateTimePicker picker)
  {
   var state=States.GetOrCreateValue(root);
   if(!state.Attached)
   {
    state.Attached=true;
    picker.DropDown+=(_,_)=>state.CalendarOpen=true;
    picker.CloseUp+=(_,_)=>state.CalendarOpen=false;
   }
  }
  // Editor controls and grids are not recursed into, so their inner children keep their own order.
  if(root is TextBoxBase or ComboBox or NumericUpDown or DateTimePicker or DataGridView)return;
  // Orders by row, then by column. For example, (15,15) comes before (210,15), which comes before
  // (15,50). Any existing TabIndex is overwritten.
  var ordered=root.Controls.Cast<Control>().OrderBy(c=>c.Top).ThenBy(c=>c.Left).ToArray();
  for(int i=0;i<ordered.Length;i++)
  {ordered[i].TabIndex=i;Configure(ordered[i]);}
 }

 static bool IsField(Control c)=>c is TextBoxBase or ComboBox or NumericUpDown or DateTimePicker or CheckBox or RadioButton;
 static bool Usable(Control c)=>c.Visible&&c.Enabled&&c.TabStop&&c.CanSelect&&!(c is TextBoxBase tb&&tb.ReadOnly)&&!(c is NumericUpDown n&&n.ReadOnly);

 /// <summary>
 /// Walks depth-first in TabIndex order and descends into containers. The current control is kept
 /// even when it is read-only or not a tab stop, so IndexOf can still find it and move on from it.
 /// </summary>
 static IEnumerable<Control> Stops(Control c,Control? current=null)
 {
  foreach(var child in c.Controls.Cast<Control>().OrderBy(x=>x.TabIndex))
  {
   if(child is TextBoxBase or ComboBox or NumericUpDown or DateTimePicker or CheckBox or RadioButton or ButtonBase or DataGridView)
   {if(Usable(child)||(child==current&&child.Enabled&&child.Visible&&child.CanSelect))yield return child;}
   else foreach(var grand in Stops(child,current))yield return grand;
  }
 }

 /// <summary>
 /// Walks up to the form. Controls inside a grid give null, and a NumericUpDown is returned in
 /// place of its inner edit box.
 /// </summary>
 static Control? Field(Control c)
 {
  for(var x=c;x!=null&&x is not Form;x=x.Parent)
  {
   if(x is DataGridView)return null;
   if(x is NumericUpDown)return x;
   if(IsField(x)&&x.Parent is not NumericUpDown)return x;
  }
  return null;
 }

 internal static bool HandleEnter(Control control,bool backwards=false)
 {
  var owner=Field(control);var form=owner?.FindForm();
  // Returning false lets Enter keep its normal effect, such as the default button or a new line.
  if(owner==null||form==null||form is Login||form is PrintPreviewDialog||!owner.Enabled||!owner.Visible)return false;
  Configure(form);
  for(Control? x=owner;x!=null;x=x.Parent)
   if(x is DataGridView)return false;
  if(owner is TextBox tb&&tb.Multiline)return false;
  if(owner is ComboBox cb&&cb.DroppedDown)return false;
  if(owner is DateTimePicker&&States.GetOrCreateValue(owner).CalendarOpen)return false;
  if(form is PaymentEditor editor)return editor.MoveEnter(owner,backwards);
  // Layout is forced and positions re-read so the order reflects the current layout.
  form.PerformLayout();
  Configure(form);
  var stops=Stops(form,owner).ToList();int index=stops.IndexOf(owner);
  if(index<0||stops.Count<2)return false;
  // Wraps around at both ends. For example, going back from index 0 of 5 stops gives (0-1+5)%5=4.
  int next=(index+(backwards?-1:1)+stops.Count)%stops.Count;
  var destination=stops[next];
  // Even a failed Focus consumes Enter, so the default button never fires from a field.
  if(!destination.Focus())return true;
  if(destination is TextBoxBase selectable)selectable.SelectAll();
  return true;
 }

 sealed class EnterFilter:IMessageFilter
 {
  public bool PreFilterMessage(ref Message message)
  {
   // Only this message with Enter and no Ctrl or Alt is handled; Shift selects backwards.
   // Returning true swallows the message.
   if(message.Msg!=256||message.WParam.ToInt32()!=(int)Keys.Enter||(Control.ModifierKeys&(Keys.Control|Keys.Alt))!=0)return false;
   Control? focused=Control.FromChildHandle(message.HWnd);
   return focused!=null&&HandleEnter(focused,(Control.ModifierKeys&Keys.Shift)!=0);
  }
 }

 /// <summary>
 /// Controls are added in mixed order with a conflicting TabIndex to prove Configure reorders them
 /// by position. The AcceptButton sets saved, which shows whether Enter leaked to the default
 /// action. Moving from second must skip the disabled and read-only boxes.
 /// </summary>
 internal static void Test()
 {
  using Form form=new(){ClientSize=new Size(650,460),StartPosition=FormStartPosition.Manual,Location=new Point(-30000,-30000)};
  var first=new TextBox{Left=15,Top=15,TabIndex=9};var second=new TextBox{Left=210,Top=15,TabIndex=0};var disabled=new TextBox{Left=15,Top=50,Enabled=false};
  var readOnly=new TextBox{Left=15,Top=80,ReadOnly=true};var numeric=new NumericUpDown{Left=15,Top=110};var multiline=new TextBox{Left=15,Top=150,Multiline=true,Height=60};
  var grid=new DataGridView{Left=15,Top=225,Width=250,Height=90};var save=new Button{Left=15,Top=340,Text="Save"};bool saved=false;save.Click+=(_,_)=>saved=true;
  form.AcceptButton=save;form.Controls.AddRange(new Control[]{save,multiline,numeric,second,readOnly,first,disabled,grid});form.Show();Configure(form);
  // The numeric checks use ContainsFocus because focus lands on the inner edit box of the
  // NumericUpDown.
  first.Focus();if(!HandleEnter(first)||!second.Focused||saved)throw new Exception("Enter field order or default button protection failed.");
  if(!HandleEnter(second)||!numeric.ContainsFocus)throw new Exception("Readonly/disabled field skipping failed.");
  if(!HandleEnter(numeric)||!multiline.Focused)throw new Exception("Numeric editor navigation failed.");
  if(HandleEnter(multiline)||!multiline.AcceptsReturn)throw new Exception("Multiline Enter was intercepted.");
  if(HandleEnter(grid)||HandleEnter(save))throw new Exception("Grid/button Enter was intercepted.");
  second.Focus();if(!HandleEnter(second,true)||!first.Focused)throw new Exception("Reverse Enter failed.");
  if(first.TabIndex>=second.TabIndex)throw new Exception("Visual Tab order not applied.");
  readOnly.Focus();if(!HandleEnter(readOnly)||!numeric.ContainsFocus)throw new Exception("Readonly focus triggered default action.");
  form.Hide();using var login=new Login(new List<ConnectionOption>{new ConnectionOption("TEST","Test database","localhost","3050","plati-bo","")},null);login.TestPasswordFocus();
  Console.WriteLine("PASS visual Enter/Tab order; disabled/readonly skipping; numeric editor; Shift+Enter; multiline/grid/button behavior; no automatic save");
 }
}

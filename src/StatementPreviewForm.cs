/*
 * Shows the pages of a PrintDocument as bitmaps in a window, moved through with buttons, a page
 * number box or PageUp/PageDown, and can send the same document to a printer. The public
 * constructor renders every page once through a preview controller. All navigation goes through
 * SelectPage, which clamps the index and keeps the buttons, the number box and the page count in
 * step. The form owns the page bitmaps and disposes them together with itself. Test drives
 * navigation on blank bitmaps and then renders a real three-page document.
 */
using System.Drawing.Printing;
namespace Plati;
sealed class StatementPreviewForm:Form
{
 /// <summary>
 /// selected is the zero-based page index, while page.Value is one-based.
 /// </summary>
 private readonly Image[] images;private readonly PictureBox picture=new(){Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.DimGray,TabStop=false};private readonly NumericUpDown page=new(){Minimum=1,Maximum=1,Width=65};private readonly Button previous=new(){Text="Pagina precedenta",AutoSize=true};private readonly Button next=new(){Text="Pagina urmatoare",AutoSize=true};private readonly Label count=new(){AutoSize=true,Padding=new Padding(0,5,0,0)};private int selected;
 internal StatementPreviewForm(PrintDocument document):this(Render(document),document){}
 private StatementPreviewForm(Image[] pages,PrintDocument document)
 {
  images=pages;Text="Listare - previzualizare";Icon=Program.LoadIcon();Size=new(1200,850);StartPosition=FormStartPosition.CenterParent;KeyPreview=true;
  var bar=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,Padding=new Padding(6)};
  var print=new Button{Text="Tiparire",AutoSize=true,Enabled=document!=null};var close=new Button{Text="Inchide",AutoSize=true};
  bar.Controls.AddRange(new Control[]{previous,new Label{Text="Pagina",AutoSize=true,Padding=new Padding(0,5,0,0)},page,count,next,print,close});
  // The maximum is at least 1 because the box's minimum is 1, even when no pages were rendered.
  Controls.Add(picture);Controls.Add(bar);page.Maximum=Math.Max(1,images.Length);
  // Setting page.Value inside SelectPage raises ValueChanged, which calls SelectPage with the same
  // index and stops there because the value already matches.
  previous.Click+=(_,_)=>SelectPage(selected-1);next.Click+=(_,_)=>SelectPage(selected+1);page.ValueChanged+=(_,_)=>SelectPage((int)page.Value-1);close.Click+=(_,_)=>Close();
  KeyDown+=(_,e)=>{if(e.KeyCode==Keys.PageDown){SelectPage(selected+1);e.SuppressKeyPress=true;}else if(e.KeyCode==Keys.PageUp){SelectPage(selected-1);e.SuppressKeyPress=true;}};
  // The controller is swapped for StandardPrintController only for this print and restored
  // afterwards, and a print error is shown in a message instead of leaving the form.
  print.Click+=(_,_)=>{if(document==null)return;var dialog=new PrintDialog{Document=document,UseEXDialog=true};using(dialog)if(dialog.ShowDialog(this)==DialogResult.OK){var controller=document.PrintController;try{document.PrintController=new StandardPrintController();document.Print();}catch(Exception ex){Dictionar.Show(this,ex.Message,Text);}finally{document.PrintController=controller;}}};
  Disposed+=(_,_)=>{picture.Image=null;foreach(var image in images)image.Dispose();};SelectPage(0);
 }
 /// <summary>
 /// Copies each preview image into a new Bitmap and disposes the originals, and the previous
 /// controller is restored even if printing throws.
 /// </summary>
 private static Image[] Render(PrintDocument document){var old=document.PrintController;var preview=new PreviewPrintController();try{document.PrintController=preview;document.Print();var info=preview.GetPreviewPageInfo();try{return info.Select(p=>new Bitmap(p.Image)).ToArray();}finally{foreach(var p in info)p.Image.Dispose();}}finally{document.PrintController=old;}}
 private void SelectPage(int index)
 {
  if(images.Length==0){picture.Image=null;previous.Enabled=next.Enabled=page.Enabled=false;count.Text="/ 0";return;}
  // With three pages, index 5 clamps to 2, shows the third image and sets the box to 3.
  selected=Math.Clamp(index,0,images.Length-1);picture.Image=images[selected];if(page.Value!=selected+1)page.Value=selected+1;
  previous.Enabled=selected>0;next.Enabled=selected<images.Length-1;count.Text="/ "+images.Length;
 }
 internal static void Test()
 {
  using var f=new StatementPreviewForm([new Bitmap(20,10),new Bitmap(20,10),new Bitmap(20,10)],null);f.ShowInTaskbar=false;f.StartPosition=FormStartPosition.Manual;f.Location=new Point(-20000,-20000);f.Show();Application.DoEvents();
  if(f.previous.Enabled||!f.next.Enabled)throw new Exception("Preview first-page navigation failed.");
  f.next.PerformClick();if(f.selected!=1||f.page.Value!=2)throw new Exception("Preview next-page navigation failed.");
  f.page.Value=3;if(f.next.Enabled||!f.previous.Enabled)throw new Exception("Preview last-page navigation failed.");
  f.previous.PerformClick();if(f.selected!=1)throw new Exception("Preview previous-page navigation failed.");
  using var document=new PrintDocument();int generated=0;
  document.BeginPrint+=(_,_)=>generated=0;
  // HasMorePages stays true until the third page, so exactly three pages render, and BeginPrint
  // resets the counter before each run.
  document.PrintPage+=(_,e)=>{e.Graphics.DrawString("Preview test",SystemFonts.DefaultFont,Brushes.Black,20,20);e.HasMorePages=++generated<3;};
  using var preview=new StatementPreviewForm(document);if(preview.images.Length!=3)throw new Exception("Actual multipage preview rendering failed.");preview.SelectPage(2);if(preview.page.Value!=3||preview.next.Enabled)throw new Exception("Actual preview page selection failed.");
  Console.WriteLine("PASS explicit print preview previous/next/page selection and page count");
 }
}

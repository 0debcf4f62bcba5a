/*
 * Shows one partner's account statement: a partner list filtered by search text feeds
 * LoadStatement, which fetches the statement and company details from the repository and hands
 * them to Bind. Bind builds the ledger table, shows it in the grid and turns on print and export.
 * Any change to partner, dates or currency calls InvalidateReport, which clears the snapshot, the
 * ledger and the grid and turns print and export off. Print and Export only read the ledger and
 * the loaded* strings captured by the last successful load. TestView drives the same path
 * offscreen with sample data.
 */
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Plati;
sealed class SupplierStatementForm:Form{
    readonly PaymentRepository repo;
    /// <summary>
    /// direction comes from the constructor's sense argument and is passed to the repository and
    /// used in file names.
    /// </summary>
    readonly string direction;readonly TextBox partnerSearch=new TextBox{Width=220,PlaceholderText="Nume sau cod partener"};readonly ComboBox partner=new ComboBox{Width=300,DropDownStyle=ComboBoxStyle.DropDownList};readonly ComboBox currency=new ComboBox{Width=75,DropDownStyle=ComboBoxStyle.DropDownList};readonly DateTimePicker from=new DateTimePicker{Width=115,Format=DateTimePickerFormat.Short,Value=new DateTime(DateTime.Today.Year,DateTime.Today.Month,1)};readonly DateTimePicker to=new DateTimePicker{Width=115,Format=DateTimePickerFormat.Short};readonly DataGridView master=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,MultiSelect=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,BackgroundColor=Color.White,EnableHeadersVisualStyles=false,ColumnHeadersDefaultCellStyle=new(){BackColor=Color.Navy,ForeColor=Color.White}};readonly Label summary=new Label{Dock=DockStyle.Top,Height=80,Padding=new(6)};readonly Button load=new Button{Text="Actualizare",AutoSize=true};readonly Button print=new Button{Text="Listare",AutoSize=true};readonly Button export=new Button{Text="Export CSV",AutoSize=true};
    List<CustomerChoice> choices=[];
    /// <summary>
    /// Both stay null until Bind runs. They are reset together by InvalidateReport, so print and
    /// export never use a ledger built for other criteria.
    /// </summary>
    ReportSnapshot? snapshot;DataTable? ledger;
    /// <summary>
    /// busy blocks a second load while one is running. testing stops the Shown handler from
    /// replacing the sample partners with repository data.
    /// </summary>
    bool busy,testing;
    /// <summary>
    /// These are captured when a load finishes, not read live from the controls, so the summary,
    /// CSV and printout describe the data that was actually loaded.
    /// </summary>
    string loadedTitle="",loadedPartner="",loadedPeriod="",loadedCurrency="";string[] companyLines=[];
    internal SupplierStatementForm(PaymentRepository repository,string sense="PLATA"){
        repo=repository;direction=sense;Text=sense=="PLATA"?"Fisa Furnizor":"Fisa Client";Icon=Program.LoadIcon();Size=new(1350,800);MinimumSize=new(1000,550);StartPosition=FormStartPosition.CenterScreen;
        currency.Items.AddRange(["RON","EUR"]);currency.SelectedIndex=0;
        FlowLayoutPanel controls=new(){Dock=DockStyle.Top,AutoSize=true,Padding=new(6)};
        controls.Controls.AddRange([new Label{Text="Cautare partener",AutoSize=true,Padding=new(0,5,0,0)},partnerSearch,partner,from,to,currency,load,print,export]);
        // Docking is laid out from the last added control, so the button row takes the top first,
        // the summary sits below it and the Fill grid gets the rest.
        Controls.Add(master);Controls.Add(summary);Controls.Add(controls);
        ColumnVisibility.Register(master,"statement.ledger."+sense);
        load.Click+=async(_,_)=>await LoadStatement();
        print.Click+=(_,_)=>Print();
        export.Click+=(_,_)=>Export();
        // A zero balance shows green and any other balance red, including negatives.
        master.CellFormatting+=(_,e)=>{if(e.ColumnIndex>=0&&master.Columns[e.ColumnIndex].Name=="Sold"&&e.Value is decimal d)e.CellStyle.ForeColor=d==0?Color.Green:Color.Red;};
        from.ValueChanged+=(_,_)=>InvalidateReport();
        to.ValueChanged+=(_,_)=>InvalidateReport();
        partner.SelectedIndexChanged+=(_,_)=>InvalidateReport();
        currency.SelectedIndexChanged+=(_,_)=>InvalidateReport();
        partnerSearch.TextChanged+=(_,_)=>FilterPartners();
        InvalidateReport();
        // Partners load only once the window is shown. The IsDisposed checks cover a window closed
        // while the await was pending.
        Shown+=async(_,_)=>{if(testing)return;try{choices=await repo.ManualPartners();if(!IsDisposed)FilterPartners();}catch(Exception ex){if(!IsDisposed)Dictionar.Show(this,ex.Message,Text);}};
    }
    /// <summary>
    /// Keeps the current selection if it still matches, otherwise picks the first match, and leaves
    /// nothing selected when nothing matches.
    /// </summary>
    void FilterPartners(){
        int? selected=(partner.SelectedItem as CustomerChoice)?.Id;
        // The search is split on whitespace and every term must appear in "Name Id", ignoring case
        // and accents. So "serban" matches a name spelled with Ș, and an empty search gives no
        // terms, which makes All true and lists every partner.
        var matches=choices.Where(p=>partnerSearch.Text.Split((char[]?)null,StringSplitOptions.RemoveEmptyEntries).All(term=>TextSearch.IndexOf(p.Name+" "+p.Id, term)>=0)).ToList();
        partner.BeginUpdate();try{partner.Items.Clear();partner.Items.AddRange(matches.Cast<object>().ToArray());if(matches.Count>0)partner.SelectedItem=matches.FirstOrDefault(p=>p.Id==selected)??matches[0];}finally{partner.EndUpdate();}
        // Even when the selection does not change, the shown report is dropped, and Load stays off
        // with no partner selected.
        InvalidateReport();load.Enabled=!busy&&partner.SelectedItem is CustomerChoice;
    }
    void InvalidateReport(){snapshot=null;ledger=null;master.DataSource=null;print.Enabled=export.Enabled=false;summary.Text="";}
    void Bind(ReportSnapshot result){
        // The grid shows the ledger rebuilt from the snapshot for the picker dates, so callers
        // must set from and to before Bind. Changing them afterwards clears the result.
        snapshot=result;ledger=StatementLedger.Build(result,from.Value.Date,to.Value.Date);master.DataSource=ledger;
        foreach(DataGridViewColumn c in master.Columns){c.SortMode=DataGridViewColumnSortMode.NotSortable;c.MinimumWidth=75;if(c.ValueType==typeof(decimal)){c.DefaultCellStyle.Format="N2";c.DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleRight;}else if(c.ValueType==typeof(DateTime))c.DefaultCellStyle.Format="dd.MM.yyyy";}
        ColumnVisibility.Apply(master);
        // Each total is summed over all master rows of the result, so every key must be a decimal
        // column there, otherwise the cast throws.
        summary.Text=loadedTitle+" | "+loadedPartner+" | "+loadedPeriod+" | "+loadedCurrency+"\n"+string.Join(" | ",new[]{"Sold_initial","Facturat_perioada","Achitat_perioada","Sold_final"}.Select(k=>Dictionar.T(k).Replace('_',' ')+": "+result.Master.Rows.Cast<DataRow>().Sum(r=>(decimal)r[k]).ToString("N2")))+"\n"+Dictionar.T(result.Description);
        print.Enabled=export.Enabled=true;
    }
    /// <summary>
    /// A start date after the end date is refused before any query is made.
    /// </summary>
    async Task LoadStatement(){if(busy||partner.SelectedItem is not CustomerChoice chosen)return;if(from.Value.Date>to.Value.Date){Dictionar.Show(this,"Interval invalid.",Text);return;}
        // Inputs are disabled while loading so the criteria read after the await still match the
        // query.
        busy=true;load.Enabled=false;InvalidateReport();partnerSearch.Enabled=partner.Enabled=from.Enabled=to.Enabled=currency.Enabled=false;
        // The loaded* strings are assigned before Bind because Bind writes them into the summary.
        try{var result=await repo.PartnerStatement(chosen.Id,direction,from.Value.Date,to.Value.Date,Convert.ToString(currency.SelectedItem)!);var company=await repo.Company();if(IsDisposed)return;companyLines=StatementPrint.CompanyLines(company);loadedTitle=Dictionar.T(Text);loadedPartner=chosen.Name;loadedPeriod=from.Value.ToString("dd.MM.yyyy")+" - "+to.Value.ToString("dd.MM.yyyy");loadedCurrency=Convert.ToString(currency.SelectedItem)!;Bind(result);}
        catch(Exception ex){if(!IsDisposed)Dictionar.Show(this,ex.Message,Text);}
        finally{busy=false;if(!IsDisposed){load.Enabled=partner.SelectedItem is CustomerChoice;partnerSearch.Enabled=partner.Enabled=from.Enabled=to.Enabled=currency.Enabled=true;}}
    }
    /// <summary>
    /// Every field is quoted, with inner quotes doubled, and dates use ISO form. For example ab"c
    /// becomes "ab""c", and null becomes "".
    /// </summary>
    static string Csv(object? value)=>"\""+Convert.ToString(value is DateTime d?d.ToString("yyyy-MM-dd"):value)?.Replace("\"","\"\"")+"\"";
    /// <summary>
    /// The output is a title line, translated headers, then one semicolon-separated line per ledger
    /// row, written as UTF-8 with a byte order mark.
    /// </summary>
    void Export(){if(ledger==null)return;using SaveFileDialog d=new(){Filter="CSV|*.csv",FileName=direction=="PLATA"?"FisaFurnizor.csv":"FisaClient.csv"};if(d.ShowDialog(this)!=DialogResult.OK)return;try{List<string> rows=[Csv(loadedTitle+" | "+loadedPartner+" | "+loadedPeriod+" | "+loadedCurrency),string.Join(";",ledger.Columns.Cast<DataColumn>().Select(c=>Csv(Dictionar.T(c.ColumnName))))];foreach(DataRow row in ledger.Rows)rows.Add(string.Join(";",ledger.Columns.Cast<DataColumn>().Select(c=>Csv(row[c]))));File.WriteAllLines(d.FileName,rows,new System.Text.UTF8Encoding(true));}catch(Exception ex){Dictionar.Show(this,ex.Message,Text);}}
    /// <summary>
    /// The paper size is in hundredths of an inch: A4, turned to landscape. offset and page are
    /// captured by the handlers below.
    /// </summary>
    void Print(){if(ledger==null)return;int offset=0,page=0;using PrintDocument doc=new(){DefaultPageSettings={PaperSize=new("A4",827,1169),Landscape=true,Margins=new(40,40,40,40)}};
        // The counters are reset on each print run, so printing after a preview starts again at
        // the first row and page one.
        doc.BeginPrint+=(_,_)=>offset=page=0;
        // Draw advances offset and page by reference and returns whether rows remain, which ends
        // the page loop.
        doc.PrintPage+=(_,e)=>e.HasMorePages=StatementPrint.Draw(e.Graphics!,e.MarginBounds,ledger,loadedTitle,loadedPartner,loadedPeriod,loadedCurrency,ref offset,ref page,companyLines);
        try{using StatementPreviewForm preview=new(doc);preview.ShowDialog(this);}catch(Exception ex){Dictionar.Show(this,ex.Message,Text);}}
    /// <summary>
    /// Precondition: the start picker still holds its default first-of-month value. testing is set
    /// before Show so the Shown handler skips the repository.
    /// </summary>
    internal void TestView(){
        if(from.Value.Date!=new DateTime(DateTime.Today.Year,DateTime.Today.Month,1))throw new Exception("Statement must start on current month first day.");testing=true;
        // Compositor-free executable capture: keep this test harness entirely offscreen.
        ShowInTaskbar=false;StartPosition=FormStartPosition.Manual;Location=new(-20000,-20000);Show();Application.DoEvents();choices=new List<CustomerChoice>{new(1,"ȘERBAN EXEMPLU"),new(2,"ALT CLIENT")};FilterPartners();partnerSearch.Text="serban";if(partner.Items.Count!=1||(partner.SelectedItem as CustomerChoice)?.Id!=1)throw new Exception("Statement partner accent search failed.");partnerSearch.Text="2";if((partner.SelectedItem as CustomerChoice)?.Id!=2)throw new Exception("Statement partner ID search failed.");partnerSearch.Text="missing";if(partner.Items.Count!=0||load.Enabled)throw new Exception("Statement unmatched search retained partner.");partnerSearch.Clear();loadedTitle=Dictionar.T(Text);loadedPartner="EXEMPLU SRL";loadedPeriod="01.02.2026 - 28.02.2026";loadedCurrency="RON";var result=StatementLedger.Sample();from.Value=new(2026,2,1);to.Value=new(2026,2,28);Bind(result);
        // The sample must give five rows and a final running balance of 80.
        if(ledger!.Rows.Count!=5||(decimal)ledger.Rows[^1]["Sold"]!=80)throw new Exception("Statement ledger view missing movements.");
        // The third row must keep the document date apart from the settlement date, along with its
        // document type and number.
        if((DateTime)ledger.Rows[2]["Data_doc"]!=new DateTime(2026,1,1)||(DateTime)ledger.Rows[2]["Data_achitat"]!=new DateTime(2026,2,10)||ledger.Rows[2]["Tip_doc"].ToString()!="CH"||ledger.Rows[2]["Numar_doc"].ToString()!="CH/10")throw new Exception("Invoice/settlement dates or document references were mixed.");
        // Screenshots are written only when the environment variable is set. The page bitmap is
        // landscape A4 in pixels, with 40-pixel margins leaving 1089 by 747 for drawing.
        var qa=Environment.GetEnvironmentVariable("PLATI_STATEMENT_QA");if(qa!=null){Directory.CreateDirectory(qa);using var bitmap=new Bitmap(Width,Height);DrawToBitmap(bitmap,new(0,0,Width,Height));bitmap.Save(Path.Combine(qa,"statement-"+direction+"-"+Dictionar.Language+".png"));using var page=new Bitmap(1169,827);using Graphics g=Graphics.FromImage(page);g.Clear(Color.White);int offset=0,pages=0;StatementPrint.Draw(g,new(40,40,1089,747),ledger,loadedTitle,loadedPartner,loadedPeriod,"RON",ref offset,ref pages,["EXEMPLU FIRMA SRL","CIF: RO123456 | Reg. com.: J01/100/2020","Adresa: Strada Exemplu 10"]);page.Save(Path.Combine(qa,"print-"+direction+"-"+Dictionar.Language+".png"));}
        // Changing a criterion after Bind must clear the snapshot, the grid, print and export.
        from.Value=from.Value.AddDays(1);if(snapshot!=null||master.DataSource!=null||print.Enabled||export.Enabled)throw new Exception("Statement stale export after criteria change.");Hide();Console.WriteLine("PASS statement partner name/ID/no-match search; chronological ledger; changed criteria invalidate print/export");}
}

/*
 * Runs the main window's invoice workspace, which stays hidden behind a startup illustration until
 * a payment or receipt view is opened. A report selector, the period pickers and the partner
 * action button drive filtering and the start of payment or receipt entry. The shared flag
 * changingWorkspace stops the report combo and the report field from triggering each other while
 * either is set in code. Manual invoices are edited in a dialog built in code, and every change
 * reloads the main document data. Test hooks check the startup layout, the exit confirmation and a
 * sample view.
 */
namespace Plati;

internal sealed partial class MainForm:Form{
    /// <summary>
    /// Reloads data after the queue dialog closes, whatever its result, because drafts may have
    /// been edited through the EditQueuedDraft callback.
    /// </summary>
    private async void OpenDraftQueue(string direction){
        using var form=new DraftQueueForm(paymentRepository,direction,EditQueuedDraft);
        form.ShowDialog(this);
        await LoadData();
    }

    private void OpenFx(){using var form=new FxWorkspace(paymentRepository);form.ShowDialog(this);}
    private void OpenIntegrity(){using var form=new ReadOnlyTableForm("Coerenta bazei de date",
        "Verificare logica PLATI si referinte BO, numai citire. Nu repara datele si nu reprezinta verificare fizica Firebird.",
        paymentRepository.Integrity);form.ShowDialog(this);}

    /// <summary>
    /// The control snapshot is taken before startupPicture is added, so SetWorkspaceVisible toggles
    /// the picture only through its own line and not through the list; Single throws unless exactly
    /// one SplitContainer exists.
    /// </summary>
    private void InitializeWorkspace(){
        workspaceAction.BackColor=Color.ForestGreen;
        workspaceAction.ForeColor=Color.White;
        workspaceAction.UseVisualStyleBackColor=false;
        workspaceAction.Font=new Font(Font,FontStyle.Bold);
        workspaceControls=Controls.Cast<Control>().Where(c=>c is not MenuStrip).ToArray();
        var split=Controls.OfType<SplitContainer>().Single();
        split.Panel1.Controls.Remove(partnerTotals);
        var actionPanel=new Panel{Dock=DockStyle.Top,Height=155};
        partnerTotals.Dock=DockStyle.Fill;actionPanel.Controls.Add(partnerTotals);actionPanel.Controls.Add(workspaceAction);
        split.Panel1.Controls.Add(actionPanel);
        workspaceAction.Click+=async (_,_)=>{
            // Receipts need a selected partner whose Cod cell holds an int and pass that partner's
            // code and name; payments open without a partner.
            if(partners.CurrentRow?.Cells["Cod"].Value is not int partner){Dictionar.Show("Selectati un partener din lista.");return;}
            if(workspaceDirection=="INCASARE")await OpenPaymentsCore(false,partner,Convert.ToString(partners.CurrentRow.Cells["Partener"].Value),false);
            else await OpenPaymentsCore(false);
        };
        // The order of these items must match the index mappings in the handler below and in
        // SyncWorkspaceReport, and index 1 (unpaid) is the default.
        workspaceReport.Items.AddRange(["Toate documentele","Documente neplatite","Documente platite","Scadente in perioada","Neplatite pana la data"]);
        workspaceReport.SelectedIndex=1;
        search.Parent!.Controls.Add(workspaceReport);
        workspaceReport.SelectedIndexChanged+=(_,_)=>{
            // Skips changes made in code while the flag is set, so SelectReport runs only when the
            // user picks a report.
            if(changingWorkspace)return;
            SelectReport(workspaceReport.SelectedIndex switch{1=>ReportMode.Unpaid,2=>ReportMode.Paid,3=>ReportMode.DuePeriod,4=>ReportMode.UnpaidUntil,_=>ReportMode.All},
                Convert.ToString(workspaceReport.SelectedItem)??"");
        };
        // The image is copied into a new Bitmap so the stream and the decoded original can be
        // disposed at once; the form disposes the copy when it is itself disposed.
        using var source=(typeof(Program).Assembly.GetManifestResourceStream("Plati.Startup.png")??throw new Exception("Startup image missing."));
        using var original=Image.FromStream(source);startupPicture.Image=new Bitmap(original);
        Controls.Add(startupPicture);startupPicture.BringToFront();
        Disposed+=(_,_)=>startupPicture.Image?.Dispose();
        SetWorkspaceVisible(false);
    }

    /// <summary>
    /// Applies the reverse of the combo-to-mode mapping and raises the flag so the combo handler
    /// does not call SelectReport again.
    /// </summary>
    private void SyncWorkspaceReport(){
        if(workspaceReport.Items.Count==0||changingWorkspace)return;
        changingWorkspace=true;
        try{workspaceReport.SelectedIndex=report switch{ReportMode.Unpaid=>1,ReportMode.Paid=>2,ReportMode.DuePeriod=>3,ReportMode.UnpaidUntil=>4,_=>0};}
        finally{changingWorkspace=false;}
    }

    private void SetWorkspaceVisible(bool value){
        workspaceVisible=value;startupPicture.Visible=!value;
        foreach(var control in workspaceControls)control.Visible=value;
    }

    /// <summary>
    /// Paid is the sum of BO and own receipts; for example, value 1000 with receipts 300 and 200
    /// gives paid 500, leaving 500 unpaid. The document date fills both date fields, and a missing
    /// due date becomes an empty string.
    /// </summary>
    private async Task<List<Document>> ReceiptDocuments(){
        return(await paymentRepository.Outgoing()).Select(x=>new Document(x.Id,x.Partner,x.PartnerName,x.Type,x.Series,x.Number,
            x.Date.ToString("yyyy-MM-dd"),x.Date.ToString("yyyy-MM-dd"),x.Due?.ToString("yyyy-MM-dd")??"",
            x.Value,x.BoReceipts+x.OwnReceipts,"RON")).ToList();
    }

    /// <summary>
    /// Any direction other than the two known ones is ignored, and the generation counter is
    /// incremented on each valid open.
    /// </summary>
    private async void OpenInvoiceWorkspace(string direction){
        if(direction is not("PLATA"or"INCASARE"))return;
        workspaceGeneration++;
        workspaceDirection=direction;
        SetWorkspaceVisible(true);
        workspaceAction.Text=Dictionar.T(direction=="PLATA"?"Plata Facturi":"Incasare Facturi");
        changingWorkspace=true;
        try{
            // Resets the filters to the unpaid report over a period running from a very early
            // start date to today, while the flag keeps the combo handler quiet.
            data=[];search.Clear();all.Checked=false;from.Value=new DateTime(1900,01,01);to.Value=DateTime.Today;
            sourceFilter.SelectedIndex=0;report=ReportMode.Unpaid;unpaidOnly.Checked=true;workspaceReport.SelectedIndex=1;
            periodLabel.Text=Dictionar.T("Data receptiei:");
            foreach(var label in workspaceControls.OfType<Label>().Where(l=>l!=totals&&l!=status))
                label.Text=Dictionar.T(direction=="PLATA"?"Plata Facturi":"Incasare Facturi");
            // Filtering the emptied data clears the grid before the asynchronous reload fills it.
            Filter();
        }finally{changingWorkspace=false;}
        await LoadData();
    }

    /// <summary>
    /// Shows the form off screen and checks that only the zoomed illustration is visible at start.
    /// If PLATI_START_QA is set, it saves a screenshot there per language, then checks the
    /// workspace styling and the five report items.
    /// </summary>
    internal void TestWorkspace(){
        layoutTest=true;ShowInTaskbar=false;StartPosition=FormStartPosition.Manual;Location=new(-20000,-20000);Show();Application.DoEvents();
        if(workspaceVisible||workspaceControls.Any(c=>c.Visible)||!startupPicture.Visible||startupPicture.Image is null||startupPicture.SizeMode!=PictureBoxSizeMode.Zoom)
            throw new Exception("Startup illustration missing or workspace exposed.");
        var screens=Environment.GetEnvironmentVariable("PLATI_START_QA");
        if(screens is not null){
            Directory.CreateDirectory(screens);
            using var bitmap=new Bitmap(Width,Height);DrawToBitmap(bitmap,new(0,0,Width,Height));
            bitmap.Save(Path.Combine(screens,$"startup-{Dictionar.Language}.png"));
        }
        SetWorkspaceVisible(true);
        if(startupPicture.Visible)throw new Exception("Startup illustration covers invoice workspace.");
        if(workspaceAction.BackColor!=Color.ForestGreen||!workspaceAction.Font.Bold)throw new Exception("Workspace action styling missing.");
        if(workspaceAction.Parent is not Panel||workspaceReport.Items.Count!=5)throw new Exception("Workspace action/filter missing.");
        SetWorkspaceVisible(false);Hide();
        Console.WriteLine("PASS startup illustration; proportional image; workspace replaces image; partner action button; report filters in workspace");
    }

    /// <summary>
    /// Drives OnFormClosing through the test confirmation hook, expecting a cancel when the hook
    /// returns false and none when it returns true, then clears the hook.
    /// </summary>
    internal void CheckExitConfirmation(){
        Dictionar.ExitConfirmationForTest=_=>false;
        var rejected=new FormClosingEventArgs(CloseReason.UserClosing,false);
        OnFormClosing(rejected);
        if(!rejected.Cancel)throw new Exception("Exit cancellation ignored.");
        Dictionar.ExitConfirmationForTest=_=>true;
        var confirmed=new FormClosingEventArgs(CloseReason.UserClosing,false);
        OnFormClosing(confirmed);
        if(confirmed.Cancel)throw new Exception("Confirmed exit cancelled.");
        Dictionar.ExitConfirmationForTest=null;
    }

    /// <summary>
    /// The dialog is disposed in the finally block. The list rows keeps the last loaded invoices,
    /// and the edit and cancel checks read it.
    /// </summary>
    private void OpenManualInvoices(){
        var dialog=new Form{Text="Facturi manuale PLATI",Width=1200,Height=700,Icon=Program.LoadIcon(),StartPosition=FormStartPosition.CenterParent};
        try{
        var manual=Grid();ColumnVisibility.Register(manual,"manual");manual.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
        var tools=new FlowLayoutPanel{Dock=DockStyle.Top,Height=45};
        var add=new Button{Text="Adaugare",Width=100};var edit=new Button{Text="Modificare",Width=100};var cancel=new Button{Text="Anulare",Width=100};
        var history=new CheckBox{Text="Include anulate",AutoSize=true};
        tools.Controls.AddRange([add,edit,cancel,history]);
        dialog.Controls.Add(manual);
        dialog.Controls.Add(new Label{Dock=DockStyle.Top,Height=45,Text="Facturi manuale numai in PLATI. Baza + TVA; retur/storno negativ. Facturile cu istoric de alocari nu pot fi modificate; actele active impiedica anularea.\nAchitare: Acte de plata / Acte de incasare. Arhivare / restaurare: meniul Arhivare."});
        dialog.Controls.Add(tools);
        // The handlers live in ManualInvoicesDialog (MainForm.Documents.cs, MainForm.Views.cs), which reads these controls.
        var invoicesDialog=new ManualInvoicesDialog{owner=this,form=dialog,grid=manual,history=history,top=tools,rows=[]};
        add.Click+=invoicesDialog.NewClick;edit.Click+=invoicesDialog.EditClick;cancel.Click+=invoicesDialog.CancelClick;history.CheckedChanged+=invoicesDialog.HistoryChanged;dialog.Shown+=invoicesDialog.RefreshClick;
        dialog.ShowDialog(this);
        }finally{dialog.Dispose();}
    }

    /// <summary>
    /// Loads three sample documents, including a manual one with a negative ID and a return with a
    /// negative value. The first has value 572.10 and paid 100, so 472.10 is unpaid. Reading Handle
    /// creates the window handle before Filter fills the grid.
    /// </summary>
    internal void PrepareManualView(){
        layoutTest=true;SetWorkspaceVisible(true);Width=1600;
        Height=620;Text="PLATI - Documente de intrare | exemplu";
        from.Value=new DateTime(2026,1,1);to.Value=new DateTime(2026,12,31);
        data=[new(1,1,"EXEMPLU SRL","intrare","FA","100","2026-10-01","2026-10-02","2026-11-01",572.10m,100,"RON"),
            new(-2,1,"EXEMPLU SRL","intrare","M","001","2026-10-05","2026-10-05","2026-11-05",121,0,"RON"),
            new(3,2,"ALT PARTENER SRL","retur","ST","003","2026-10-06","2026-10-06","2026-11-06",-20,0,"RON")];
        _=Handle;Filter();status.Text="3 documente in exemplul de utilizare.";
    }

    private void OpenMenuAdministration(){
        // Saving stores the settings, keeps a clone so later edits in the dialog do not change the
        // active copy, and reapplies menu visibility.
        using var dialog=new MenuAdministrationForm(menuEntries,menuPreferences,settings=>{
            settings.Save();menuPreferences=settings.Clone();MenuVisibility.Apply(menuEntries,menuPreferences,true);});
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Ordinal comparison of yyyy-MM-dd strings follows calendar order, and empty dates never match
    /// a period. A document counts as unpaid whenever Value differs from Paid, so an overpayment
    /// counts as unpaid too. UnpaidUntil checks only the end date.
    /// </summary>
    private bool MatchesReport(Document x){
        string start=from.Value.ToString("yyyy-MM-dd"),end=to.Value.ToString("yyyy-MM-dd");
        bool period(string date)=>date.Length>0&&string.CompareOrdinal(date,start)>=0&&string.CompareOrdinal(date,end)<=0;
        bool unpaid=x.Value-x.Paid!=0;
        return report switch{
            ReportMode.Unpaid=>period(x.Received)&&unpaid,
            ReportMode.Paid=>period(x.Received)&&!unpaid,
            ReportMode.DuePeriod=>period(x.Due)&&unpaid,
            ReportMode.UnpaidUntil=>x.Received.Length>0&&string.CompareOrdinal(x.Received,end)<=0&&unpaid,
            _=>period(x.Received)
        };
    }

    /// <summary>
    /// Returns nothing when the start date is after the end date. Otherwise it maps the grid rows
    /// back to documents by BO_ID in grid order and skips IDs missing from data; ToDictionary
    /// throws if data holds duplicate IDs.
    /// </summary>
    private List<Document> VisibleDocuments(){
        if(from.Value.Date>to.Value.Date)return[];
        var lookup=data.ToDictionary(x=>x.Id);
        return documents.Rows.Cast<DataGridViewRow>().Select(r=>(long)r.Cells["BO_ID"].Value).Where(lookup.ContainsKey).Select(id=>lookup[id]).ToList();
    }

    private void SelectReport(ReportMode mode,string title){
        // The unpaid-only checkbox follows the mode: checked for every report except All and Paid.
        report=mode;unpaidOnly.Checked=mode is ReportMode.Unpaid or ReportMode.DuePeriod or ReportMode.UnpaidUntil;
        periodLabel.Text=mode==ReportMode.DuePeriod?"Data scadentei:":"Data receptiei:";
        UpdateMainTitle();Filter();
        // The status is written after Filter and says whether the interval applies to the receipt
        // date, to the due date, or only as an inclusive end date.
        status.Text=title+" | Intervalul se aplica "+(mode==ReportMode.UnpaidUntil?"pana la data finala, inclusiv.":mode==ReportMode.DuePeriod?"scadentei.":"datei receptiei.");
    }

    /// <summary>
    /// Builds a disabled menu entry whose tooltip marks it as still being implemented.
    /// </summary>
    private static ToolStripMenuItem Pending(string text){var item=new ToolStripMenuItem(text){Enabled=false};item.ToolTipText="In curs de implementare";return item;}
}

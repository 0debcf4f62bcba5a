/*
 * Connects menu commands to the main form's workspaces and saves manual invoices through a
 * repeatable edit dialog. It builds a cash or bank ledger with a running balance, printing and CSV
 * export, and fills a partner view that links payment acts to invoices. LedgerView records which
 * account and period it last displayed, and print and export run only while the controls still
 * match that record. In PartnerPaymentsView, LoadPayments fills actTable, links and invoiceSource
 * first. RefreshInvoices and then RefreshActs read those fields to rebind the two grids.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Plati;

sealed partial class MainForm : Form
{
sealed partial class ManualInvoicesDialog
{
    /// <summary>
    /// When isNew is false, the current invoice is edited, and the method returns without a message
    /// if there is none or it is excluded or archived. The same editor is shown again after each
    /// failed save, so the loop ends only on a successful save or when the dialog is closed with
    /// anything other than OK.
    /// </summary>
    internal async Task EditInvoice(bool isNew)
    {
        var current=isNew?null:Selected();
        if (!isNew&&(current==null||current.Excluded||current.Archived))return;
        var columns=await owner.paymentRepository.ManualPartners();
        using var editor=new ManualInvoiceEditor(columns,current,"RON");
        while(editor.ShowDialog(form)==DialogResult.OK)
        {
            try
            {
                await owner.paymentRepository.SaveManual(editor.Result);
                // Automatic acts are reloaded before the owner's data, and only after SaveManual
                // has finished. Any exception from these three awaits is shown, and the dialog
                // then reopens.
                await Reload();
                await owner.LoadData();
                return;
            }
            catch(Exception ex) {Dictionar.Show(ex.Message,"Factura nu a fost salvata");}
        }
    }
}
sealed class MenuActions{
public MenuStrip menu;public MainForm owner;
/// <summary>
/// Appends a top-level item to menu, so menu must be assigned first. The item is returned so
/// sub-items and click handlers can be attached to it.
/// </summary>
public ToolStripMenuItem AddMenu(string name){var item=new ToolStripMenuItem(name);menu.Items.Add(item);return item;}
/// <summary>
/// Each handler forwards to the owner with the direction "PLATA" or "INCASARE", and ledger handlers
/// also pass a kind and a currency.
/// </summary>
public void OpenPaymentInvoices(){owner.OpenInvoiceWorkspace("PLATA");}
public void OpenReceiptInvoices(){owner.OpenInvoiceWorkspace("INCASARE");}
public void OpenReceiptDrafts(){owner.OpenDraftQueue("INCASARE");}
public void OpenOutgoingConsole(){owner.OpenOutgoing(true);}
public void OpenPaymentDrafts(){owner.OpenDraftQueue("PLATA");}
public void OpenSupplierStatement(){using var dialog=new SupplierStatementForm(owner.paymentRepository,"PLATA");dialog.ShowDialog(owner);}
public void OpenCustomerStatement(){using var dialog=new SupplierStatementForm(owner.paymentRepository,"INCASARE");dialog.ShowDialog(owner);}
public void OpenPaymentOrders(){owner.OpenOrders("PLATA");}
public void OpenReceiptOrders(){owner.OpenOrders("INCASARE");}
public void OpenCashRon(){owner.OpenLedger("CASA","RON");}
public void OpenCashEur(){owner.OpenLedger("CASA","EUR");}
public void OpenBankRon(){owner.OpenLedger("BANCA","RON");}
public void OpenBankEur(){owner.OpenLedger("BANCA","EUR");}
public void ReportDocuments(){owner.OpenDetailedReport(DetailedReportKind.Documents);}
public void ReportPayments(){owner.OpenDetailedReport(DetailedReportKind.Payments);}
public void ReportDueInstruments(){owner.OpenDetailedReport(DetailedReportKind.DueInstruments);}
public void ReportOrders(){owner.OpenDetailedReport(DetailedReportKind.Orders);}
public void ReportAdvances(){owner.OpenDetailedReport(DetailedReportKind.Advances);}
public void ReportAvizes(){owner.OpenDetailedReport(DetailedReportKind.Avizes);}
public void ReportAvizInvoices(){owner.OpenDetailedReport(DetailedReportKind.AvizInvoices);}
/// <summary>
/// Raises the reload button's Click handlers, so a menu reload follows the same path as a button
/// click.
/// </summary>
public void Reload(){owner.reload.PerformClick();}
public void OpenManual(object sender,EventArgs e){owner.OpenUserManual();}
public void OpenColumnAdministration(){using var dialog=new ColumnAdministrationForm();dialog.ShowDialog(owner);}

public void OpenCashLimit(){using var dialog=new CashLimitForm(owner.paymentRepository,false);dialog.ShowDialog(owner);}
public void CloseClicked(object sender,EventArgs e){owner.Close();}
/// <summary>
/// Only closes started by the user can be cancelled, and only outside layoutTest when ConfirmExit
/// returns false. Other close reasons always go through.
/// </summary>
public void ConfirmClosing(object sender,FormClosingEventArgs e){if(e.CloseReason==CloseReason.UserClosing&&!owner.layoutTest&&!Dictionar.ConfirmExit(owner))e.Cancel=true;}

}
/// <summary>
/// renderedAccount, renderedStart and renderedEnd describe what grid, csvRows and printLines
/// currently show.
/// </summary>
sealed class LedgerView{
public string kind;public string currency;public DateTimePicker begin;public DateTimePicker end;public Button update;public ComboBox accountChoice;public MainForm owner;public List<string[]> csvRows;public Form form;public DataGridView grid;public List<string> printLines;public long renderedAccount;public DateTime renderedStart;public DateTime renderedEnd;public Label total;

/// <summary>
/// An account matches on both kind and currency, for example CASA with EUR.
/// </summary>
public bool MatchesAccount(OwnAccount x)=>x.Kind==kind&&x.Currency==currency;
public async Task RefreshLedger()
{
    // A reversed range is rejected before the button is disabled, so nothing needs restoring.
    if(begin.Value.Date>end.Value.Date){Dictionar.Show("Interval invalid.");return;}
    update.Enabled=false;
    try
    {
        // If nothing is selected, the cast yields null and reading Since throws. The catch below
        // reports this.
        var account=(OwnAccount)accountChoice.SelectedItem;
        // A start date earlier than the account's opening-balance date is moved forward to that
        // date. If the end date then falls before it, the refresh stops, and the finally block
        // re-enables the button.
        if(account.Since!=DateTime.MinValue && begin.Value.Date<account.Since.Date)
        {
            begin.Value=account.Since.Date;
            if(end.Value.Date<begin.Value.Date){Dictionar.Show("Intervalul precede data soldului initial.");return;}
        }
        var periodStart=begin.Value.Date;
        var periodEnd=end.Value.Date;
        // Movements dated before Since are dropped, because account.Opening already covers them.
        var movements=(await owner.paymentRepository.Movements(account.Id))
            .Where(x=>account.Since==DateTime.MinValue || x.Date>=account.Since)
            .ToList();
        int unassigned=await owner.paymentRepository.UnassignedPayments(currency);
        // The opening balance is the account opening plus every signed movement before the period.
        // For example, 100 + 50 − 30 = 120.
        var opening=account.Opening+movements.Where(x=>x.Date<begin.Value.Date).Sum(x=>x.Signed);
        // Both ends of the period are inclusive, comparing dates against begin and end.
        var ledger=movements.Where(x=>x.Date>=begin.Value.Date && x.Date<=end.Value.Date).ToList();
        var running=opening;
        var table=new DataTable();
        table.Columns.Add("Data",typeof(DateTime));table.Columns.Add("Sursa");table.Columns.Add("Numar");table.Columns.Add("Explicatii");
        foreach(string column in new[]{"Incasare","Plata","Sold"})table.Columns.Add(column,typeof(decimal));
        csvRows=new List<string[]>();
        foreach(var row in ledger)
        {
            running+=row.Signed;
            // A positive Signed value goes to Incasare and a negative one to Plata as a positive
            // amount. For example, running 120 with a row of −40 shows Plata 40 and Sold 80.
            table.Rows.Add(row.Date,row.Source,row.Number,row.Explanation,Math.Max(row.Signed,0),Math.Max(-row.Signed,0),running);
            // CSV cells use invariant culture and ISO dates, so the file does not depend on the
            // display culture.
            csvRows.Add(new[]{currency,row.Date.ToString("yyyy-MM-dd"),row.Source,row.Number,row.Explanation,Math.Max(row.Signed,0).ToString(CultureInfo.InvariantCulture),Math.Max(-row.Signed,0).ToString(CultureInfo.InvariantCulture),running.ToString(CultureInfo.InvariantCulture)});
        }
        // The awaits may outlast a form close or a change of account or dates. Results for a
        // selection that is no longer current are not bound, and the rendered fields stay
        // unchanged.
        if(form.IsDisposed || accountChoice.SelectedItem is not OwnAccount selected || selected.Id!=account.Id || begin.Value.Date!=periodStart || end.Value.Date!=periodEnd) return;
        grid.DataSource=table;
        printLines=LedgerPrint.Lines(account,periodStart,periodEnd,opening,ledger,unassigned);
        renderedAccount=account.Id;
        renderedStart=periodStart;
        renderedEnd=periodEnd;
        // Formats are applied after binding, because setting DataSource generates the columns.
        foreach(string column in new[]{"Incasare","Plata","Sold"})grid.Columns[column].DefaultCellStyle.Format="N2";
        total.Text=$"Sold la inceput: {opening:N2} | Sold final: {running:N2}\n"
            +"Miscari PLATI: CEC/BO bancare la scadenta, restul la data actului. "
            +"Nu este extras bancar. Acte confirmate fara cont atribuit: "+unassigned+".";
        // Only cash ledgers are checked against the till settings, using the closing balance and
        // the period end. A null or empty warning adds nothing.
        if(kind=="CASA")
        {
            string warning=PaymentRepository.CashTillWarning(await owner.paymentRepository.CashSettings(),running,currency,periodEnd);
            if(!string.IsNullOrEmpty(warning))total.Text+="\n"+warning;
        }
    }
    catch(Exception ex){Dictionar.Show(ex.Message,"Registru");}
    finally{if(!form.IsDisposed)update.Enabled=true;}
}
/// <summary>
/// Printing is refused unless the selected account and dates equal the last rendered ones, so
/// printLines always match the grid.
/// </summary>
public void PrintClicked(object sender,EventArgs e){var account=accountChoice.SelectedItem as OwnAccount;if(account is null||account.Id!=renderedAccount||begin.Value.Date!=renderedStart||end.Value.Date!=renderedEnd){Dictionar.Show("Actualizati registrul inainte de listare.");return;}try{PlainPrint.Preview(form,kind=="CASA"?"PLATI - Registru de casa":"PLATI - Registru de banca",printLines,true);}catch(Exception ex){Dictionar.Show(ex.Message,"Listare registru");}}
/// <summary>
/// These async void handlers rely on RefreshLedger catching its own exceptions.
/// </summary>
public async void UpdateClicked(object sender,EventArgs e)=>await RefreshLedger();
public async void AccountChanged(object sender,EventArgs e)=>await RefreshLedger();
/// <summary>
/// Export follows the same rendered-state check as printing. It writes a header and then one
/// semicolon-separated line per row, with every cell passed through CsvCell, in UTF-8 with a byte
/// order mark.
/// </summary>
public void ExportClicked(object sender,EventArgs e){var account=accountChoice.SelectedItem as OwnAccount;if(account is null||account.Id!=renderedAccount||begin.Value.Date!=renderedStart||end.Value.Date!=renderedEnd){Dictionar.Show("Actualizati registrul inainte de export.");return;}using SaveFileDialog dialog=new(){Filter="CSV (*.csv)|*.csv",FileName="Registru_"+kind+"_"+currency+".csv"};if(dialog.ShowDialog(form)!=DialogResult.OK)return;try{File.WriteAllLines(dialog.FileName,new[]{"Moneda;Data;Sursa;Numar;Explicatii;Incasare;Plata;Sold"}.Concat(csvRows.Select(x=>string.Join(";",x.Select(MainForm.CsvCell)))),new UTF8Encoding(true));}catch(Exception ex){Dictionar.Show(ex.Message);}}
public async void PeriodChanged(object sender,EventArgs e)=>await RefreshLedger();

}
sealed partial class PartnerPaymentsView{
public bool receipts;public MainForm owner;public int detailRequest;public DataGridView detail;public DataTable actTable;public DataGridView grid;public DataGridView invoiceGrid;public Dictionary<long,Dictionary<long,decimal>> links;public bool invoiceView;public bool showAllActs;public List<Document> invoiceSource;public int id;public CheckBox includeUnpaid;public bool invoiceDue;public bool invoiceUntil;public bool bindingInvoices;public string invoiceSort;public Label summary;public string name;public bool testMode;public Form form;public bool advancesOnly;public CheckBox includeCancelled;public TabControl tabs;public TabPage allActsTab;public TabPage invoiceActsTab;public Button add;public Button edit;public Button confirm;public Button cancel;public Button bankPrint;public Button print;

/// <summary>
/// For receipts, outgoing documents are mapped into Document, with the act date used twice and an
/// empty due date when Due is null. Paid is BoReceipts plus OwnReceipts, and the currency is fixed
/// to RON. Otherwise the reader supplies the documents.
/// </summary>
public async Task<List<Document>> LoadInvoiceSource()
{
    List<Document> documents
;
    if(receipts)
    {
        var outgoing=await owner.paymentRepository.Outgoing();
        documents=outgoing.Select(x=>new Document(x.Id,x.Partner,x.PartnerName,x.Type,x.Series,x.Number,x.Date.ToString("yyyy-MM-dd"),x.Date.ToString("yyyy-MM-dd"),x.Due?.ToString("yyyy-MM-dd")??"",x.Value,x.BoReceipts+x.OwnReceipts,"RON")).ToList();
    }
    else
    {
        documents
=await owner.reader.Load();
    }
    return documents
;
}
public void RefreshActs()
{
// The counter is incremented and the detail grid is cleared on every call, even when there are no
// acts yet.
detailRequest++;
detail.DataSource=null;

if (actTable==null) return;
var selected=grid.CurrentRow?.Cells["ID"].Value;
// The selected act ID is remembered so the same act can be reselected after rebinding.
long? previous=selected==null?null:Convert.ToInt64(selected);
// The value is null when no invoice row is current or the cell does not hold a boxed long.
var selectedInvoice=invoiceGrid.CurrentRow?.Cells["BO_ID"].Value as long?;
// Every act is listed unless the invoice view is active and showAllActs is off.
var table=DocumentLists.InvoiceActs(actTable,links,selectedInvoice,!invoiceView||showAllActs);
grid.DataSource=table;
foreach(string column in new[]{"VALOARE","ALOCAT","AVANS","Alocat_factura"})if(grid.Columns.Contains(column))grid.Columns[column].DefaultCellStyle.Format="N2";
grid.Columns["DATA_ACT"].DefaultCellStyle.Format="dd.MM.yyyy";
// Reselection targets the first visible cell of the matching row, because CurrentCell must be
// visible.
if(previous.HasValue)foreach(DataGridViewRow row in grid.Rows)if(Convert.ToInt64(row.Cells["ID"].Value)==previous.Value){grid.CurrentCell=row.Cells.Cast<DataGridViewCell>().First(c=>c.Visible);break;}
}
/// <summary>
/// Outside the invoice view only the acts are refreshed. bindingInvoices stays true while
/// rebinding, so sort changes raised by binding do not overwrite the saved invoiceSort. The summary
/// totals value, paid amount and balance for the listed invoices. RefreshActs runs last so the act
/// list follows the reselected invoice.
/// </summary>
public void RefreshInvoices(){if(!invoiceView){RefreshActs();return;}var selected=invoiceGrid.CurrentRow?.Cells["BO_ID"].Value as long?;var list=DocumentLists.PaymentInvoices(invoiceSource,id,includeUnpaid.Checked,owner.from.Value.Date,owner.to.Value.Date,System.Convert.ToString(owner.sourceFilter.SelectedItem)??"",invoiceDue,invoiceUntil).ToList();bindingInvoices=true;try{var table=DocumentLists.Documents(list);DocumentLists.ApplyInvoiceStates(table,actTable,links);table.DefaultView.Sort=invoiceSort;invoiceGrid.DataSource=table.DefaultView;MainForm.ConfigureDocumentColumns(invoiceGrid);ColumnVisibility.Apply(invoiceGrid);if(selected.HasValue)foreach(DataGridViewRow row in invoiceGrid.Rows)if((long)row.Cells["BO_ID"].Value==selected.Value){invoiceGrid.CurrentCell=row.Cells.Cast<DataGridViewCell>().First(c=>c.Visible);break;}summary.Text=$"{name} | Facturi: {list.Count} | Valoare: {list.Sum(x=>x.Value):N2} | Achitat: {list.Sum(x=>x.Paid):N2} | Sold: {list.Sum(x=>x.Value-x.Paid):N2} RON\n{owner.from.Value:dd.MM.yyyy} - {owner.to.Value:dd.MM.yyyy}";}finally{bindingInvoices=false;}RefreshActs();}
/// <summary>
/// Test mode uses the owner's data and two synthetic acts, one confirmed and one draft, both linked
/// to the partner's first invoice, with no repository calls. Otherwise links are rebuilt only in
/// the invoice view, keyed DOC_ID then ACT_ID with summed VALOARE. For example, two rows for
/// document 7 and act 1001 worth 3 and 2 give links[7][1001] = 5, and rows whose DOC_ID does not
/// parse are skipped. Disposal is checked after the awaits, before any grid is touched.
/// </summary>
public async System.Threading.Tasks.Task LoadPayments(){if(testMode){invoiceSource=owner.data.ToList();var confirmed=new Dictionary<string,string>{["ID"]="1001",["BO_PARTENER_ID"]=id.ToString(),["PARTENER"]=name,["TIP_ACT"]="1",["SERIE"]="CH",["NUMAR"]="QA",["DATA_ACT"]="2026-10-29",["VALOARE"]="10",["STARE"]="CONFIRMAT",["REVIZIE"]="1",["ARHIVAT"]="0",["ALOCAT"]="10",["MONEDA"]="RON"};var draft=new Dictionary<string,string>(confirmed){["ID"]="1002",["STARE"]="CIORNA",["ALOCAT"]="0"};actTable=DocumentLists.Payments(new[]{confirmed,draft},false,false,id);var firstInvoice=invoiceSource.First(x=>x.Partner==id).Id;links=new Dictionary<long,Dictionary<long,decimal>>{[firstInvoice]=new Dictionary<long,decimal>{[1001]=10,[1002]=5}};RefreshInvoices();return;}try{var rows=await owner.paymentRepository.List(id,receipts?"INCASARE":"PLATA","RON");if(invoiceView){invoiceSource=await LoadInvoiceSource();var documentLinks=await owner.paymentRepository.PaymentDocumentLinks(id,"PLATA");links=documentLinks.Where(x=>long.TryParse(x.GetValueOrDefault("DOC_ID"),out _)).GroupBy(x=>long.Parse(x["DOC_ID"])).ToDictionary(g=>g.Key,g=>g.GroupBy(x=>long.Parse(x["ACT_ID"])).ToDictionary(a=>a.Key,a=>a.Sum(x=>decimal.Parse(x["VALOARE"],CultureInfo.InvariantCulture))));}if(form.IsDisposed)return;actTable=DocumentLists.Payments(rows,advancesOnly,includeCancelled.Checked,id);RefreshInvoices();}catch(Exception ex){if(!form.IsDisposed)Dictionar.Show(ex.Message,"Plata Facturi");}}
/// <summary>
/// Only sort changes made by the user are kept, and RefreshInvoices reapplies them on the next
/// binding.
/// </summary>
public void InvoiceSortChanged(object sender,System.EventArgs e){if(!bindingInvoices&&invoiceGrid.DataSource is DataView view)invoiceSort=view.Sort;}

}
}

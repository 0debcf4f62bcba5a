/*
 * A manual invoice kept in PLATI_DOCUMENTE (SURSA 'MANUAL'), in the column order of ManualInvoices():
 * D.ID, REVIZIE, BO_PARTENER_ID, partner name, TIP, SERIE, NUMAR, DATA_DOC, DATA_REC, DATA_SCAD, BAZA,
 * TVA, OBS, EXCLUS, ARHIVAT, MONEDA. Total is what SaveManual writes to VALOARE_SNAPSHOT.
 */
namespace Plati;

record ManualInvoice(long Id, int Revision, int Partner, string PartnerName, string Type, string Series, string Number, DateTime Date, DateTime Received, DateTime Due, decimal Base, decimal Vat, string Note, bool Excluded, bool Archived, string Currency)
{
    public long Id { get; set; } = Id;
    public int Revision { get; set; } = Revision;
    public decimal Total => Base + Vat;
}

/// <summary>
/// The detailed report kinds, in the order of ColumnVisibility.ReportCaption.
/// </summary>
enum DetailedReportKind { Documents, Payments, DueInstruments, Orders, Advances, Avizes, AvizInvoices }

/// <summary>
/// Bank forms by act type: TIP_ACT 2, 3 and 4 cast straight to these values.
/// </summary>
enum BankFormKind { OP = 2, CEC = 3, BiletLaOrdin = 4 }

/*
 * An outgoing document whose open balance subtracts both receipt totals from its value.
 */
namespace Plati;

record OutgoingDocument(long Id, int Partner, string PartnerName, string? Type, string? Series, string Number, DateTime Date, DateTime? Due, decimal Value, decimal BoReceipts, decimal OwnReceipts, string Currency = "RON") { public decimal Balance => Value - BoReceipts - OwnReceipts; }

/*
 * A receipt from a partner, optionally linked to a document id.
 */
namespace Plati;

record BoReceipt(int Id, int? Document, string Partner, string? Series, string Number, DateTime Date, decimal Value, int PartnerId = 0);

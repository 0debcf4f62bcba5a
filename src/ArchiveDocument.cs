/*
 * Record equality compares every positional parameter, defaults included, so a different Revision
 * or Source makes documents unequal.
 */
namespace Plati;

internal record ArchiveDocument(
    long Id,
    int BoId,
    int Partner,
    string Series, string Number,
    DateTime Date,
    decimal Value, decimal Paid,
    bool Archived,
    string Source = "BO",
    int Revision = 1,
    string Type = "intrare",
    string PartnerName = "",
    string Currency = "RON")
{
    /// <summary>
    /// Exact match: Paid 120 against Value 100 is not settled.
    /// </summary>
    public bool Settled => Value == Paid;
}

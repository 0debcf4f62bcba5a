/*
 * Holds one stored opening settlement revision as listed in history.
 */
namespace Plati;
internal record OpeningEntry(long Id, int Revision, string Direction, long DocumentId, int Partner, string Name, string Series, string Number, string Currency, decimal Amount, string State, bool Archived);

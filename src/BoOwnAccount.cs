/*
 * Pairs a numeric id with an account and a bank name.
 */
namespace Plati
{
    internal record BoOwnAccount(long Id, string Account, string Bank);
}

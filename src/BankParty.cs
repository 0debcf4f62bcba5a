/*
 * One payment side's name, tax code, address, account, bank and BIC.
 */
namespace Plati;

internal record BankParty(string Name, string Fiscal, string Address, string Iban, string Bank, string Bic);

/*
 * Immutable records that only carry data and share no state. OwnAccount and CashOrder each hold
 * their currency, defaulting to RON, and a cash order points at an account by its long id. An
 * account balance is the plain sum of the Signed values of its LedgerMovement rows.
 */
namespace Plati;

/// <summary>
/// Contul propriu al firmei.
/// </summary>
internal record OwnAccount(
    long Id,
    string Name,
    string Bank,
    string Kind,
    decimal Opening,
    DateTime Since,
    bool Active,
    int Revision = 1,
    // Contul e folosit pe documente ("nu se poate şterge").
    bool Used = false,
    // Valuta contului (implicit RON).
    string Currency = "RON",
    bool FromBo = false,
    bool CurrentBo = false,
    // Contul implicit al firmei.
    bool IsDefault = false)
{
    /// <summary>
    /// Builds the display label by appending suffixes in a fixed order, CurrentBo first and
    /// IsDefault second. For example, a current-BO default RON bank account named Main shows as
    /// "Main (Bank, RON) [BO] [x]", where x is whatever Dictionar.T returns for "Implicit". FromBo,
    /// Active and Used never change the text.
    /// </summary>
    public override string ToString() =>
        $"{Name} ({Kind}, {Currency}){(CurrentBo ? " [BO]" : "")}{(IsDefault ? " [" + Dictionar.T("Implicit") + "]" : "")}";
}

/// <summary>Ordin de casă.</summary>
internal record CashOrder(
    long Id,
    DateTime Date,
    string Number,
    string Direction,
    string Person,
    decimal Amount,
    long Account,
    string Explanation,
    bool Cancelled,
    int Revision,
    // Valuta liniei (implicit RON).
    string Currency = "RON");

/// <summary>Mişcare de cont: sold = SUMA(Signed).</summary>
internal record LedgerMovement(
    DateTime Date,
    string Source,      // eticheta sursei
    long Id,            // id-ul liniei sursă
    string Number,
    string Explanation,
    decimal Signed);    // + intrare, - ieşire

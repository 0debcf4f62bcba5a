/*
 * Checks that amounts are only in lei or euro, totals them per currency and converts euro lines
 * into lei for payment. CurrencyRules.Require checks currency codes, Totals sums each currency on
 * its own, and Test runs self-checks that throw on the first failure. The tests expect
 * CurrencyAmount to reject unknown codes and sub-cent amounts, and to refuse cross-currency Add.
 * FxRules.Cash works out the payable amount for a line from the request's currency and manual
 * rate.
 */
namespace Plati;

/// <summary>Native RON/EUR rules; mixed operands cannot be combined implicitly.</summary>
static class CurrencyRules
{
    internal static readonly string[] Supported = ["RON", "EUR"];
    /// <summary>
    /// Matching is exact and case-sensitive, so "eur" is rejected; the valid code is returned
    /// unchanged so callers can use it inline.
    /// </summary>
    internal static string Require(string code) => code is "RON" or "EUR"
        ? code : throw new ArgumentException("Moneda acceptata: RON sau EUR.", nameof(code));
    /// <summary>
    /// Groups are ordered ordinally by key and never merged, e.g. EUR 100 and EUR -20.50 give 79.50
    /// beside RON 100.
    /// </summary>
    internal static IReadOnlyDictionary<string, decimal> Totals(IEnumerable<CurrencyAmount> source) =>
        source.GroupBy(x => x.Currency).OrderBy(g => g.Key, StringComparer.Ordinal)
        .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));
    internal static void Test()
    {
        var totals = Totals([new CurrencyAmount("RON", 100m), new CurrencyAmount("EUR", 100m),
            new CurrencyAmount("EUR", -20.50m)]);
        if (totals.Count != 2 || totals["RON"] != 100m || totals["EUR"] != 79.50m)
            throw new Exception("Currency totals mixed.");
        var threw = false;
        try { var first = new CurrencyAmount("RON", 1m); first.Add(new CurrencyAmount("EUR", 1m)); }
        catch (InvalidOperationException) { threw = true; }
        if (!threw) throw new Exception("Cross-currency addition accepted.");
        foreach (var invalid in new[] { "USD", "", "eur" })
        {
            threw = false; try { _ = new CurrencyAmount(invalid, 1m); } catch (ArgumentException) { threw = true; }
            if (!threw) throw new Exception("Unsupported currency accepted.");
        }
        threw = false; try { _ = new CurrencyAmount("EUR", .001m); } catch (ArgumentException) { threw = true; }
        if (!threw) throw new Exception("Implicit currency rounding occurred.");
        var signed = new CurrencyAmount("EUR", -1m).Add(new CurrencyAmount("EUR", 2m));
        if (signed.Amount != 1m) throw new Exception("Signed currency sum failed.");
        Console.WriteLine("PASS native RON/EUR validation; separate totals; cross-currency addition and implicit rounding rejected");
    }
}

/// <summary>Acceptă numai RON, EUR și cursul RON pentru 1 EUR.</summary>
static class FxRules
{
    /// <summary>
    /// Null becomes the literal NULL; otherwise six decimals in invariant culture, so the separator
    /// is always a dot.
    /// </summary>
    internal static string RateSql(decimal? rate) => rate is null ? "NULL" : rate.Value.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture);

    internal static decimal Cash(PaymentLine line, PaymentRequest act)
    {
        CurrencyRules.Require(line.Currency); CurrencyRules.Require(act.Currency);
        if (line.Currency == act.Currency) return line.Amount;
        // A null rate also fails the "is not > 0" pattern, so it is rejected like zero or negative
        // rates.
        if (line.Currency != "EUR" || act.Currency != "RON" || act.ExchangeRate is not > 0)
            throw new Exception("EUR poate fi achitat in RON numai cu un curs manual pozitiv, RON pentru 1 EUR.");
        // For example, 12.35 EUR at 4.975 gives 61.44125, which rounds to 61.44.
        var value = decimal.Round(line.Amount * act.ExchangeRate.Value, 2, MidpointRounding.AwayFromZero);
        // A nonzero line can still round to zero, e.g. 0.01 EUR at 0.4 gives 0.004, which becomes
        // 0.00 and is rejected.
        if (value == 0m || System.Math.Abs(value) > 9_999_999_999_999_999.99m)
            throw new Exception("Conversia produce o suma nula sau prea mare.");
        return value;
    }
}

record ReportSnapshot(System.Data.DataTable Master, System.Data.DataTable Details, string Description);

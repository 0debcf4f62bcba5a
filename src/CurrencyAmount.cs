/*
 * Holds an immutable amount tied to a currency code that CurrencyRules.Require accepts, with at
 * most two decimals and a bounded size. Addition is allowed only between amounts in the same
 * currency.
 */
namespace Plati;

readonly record struct CurrencyAmount
{
   public string Currency { get; }
   public decimal Amount { get; }
   public CurrencyAmount(string currency, decimal amount)
   {
      Currency = CurrencyRules.Require(currency);
      // 12.345 is rejected because rounding gives 12.35, while 12.30 passes.
      if (decimal.Round(amount, 2) != amount || Math.Abs(amount) > 9_999_999_999_999_999.99m)
         throw new ArgumentException("Suma invalida: maxim doua zecimale.", nameof(amount));
      Amount = amount;
   }
   public CurrencyAmount Add(CurrencyAmount other)
   {
      if (Currency != other.Currency)
         throw new InvalidOperationException("Sumele RON si EUR nu pot fi adunate fara conversie explicita.");
      return new(Currency, Amount + other.Amount);
   }
}

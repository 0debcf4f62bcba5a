/*
 * Spells a lei-and-bani amount in Romanian words without diacritics, three digits at a time,
 * adding feminine forms and "de" where grammar needs them; Test checks fixed cases in both signs.
 */
namespace Plati;
internal static class RomanianMoney
{
    private static readonly string[] Ones = ["zero", "unu", "doi", "trei", "patru", "cinci", "sase", "sapte", "opt", "noua", "zece", "unsprezece", "doisprezece", "treisprezece", "paisprezece", "cincisprezece", "saisprezece", "saptesprezece", "optsprezece", "nouasprezece"];
    private static string Small(int n, bool feminine = false)
    {
        // Feminine forms of 1, 2 and 12 serve hundreds and thousands, e.g. "doua sute".
        if (n < 20) return n == 1 && feminine ? "una" : n == 2 && feminine ? "doua" : n == 12 && feminine ? "douasprezece" : Ones[n];
        if (n < 100) return new[] { "", "", "douazeci", "treizeci", "patruzeci", "cincizeci", "saizeci", "saptezeci", "optzeci", "nouazeci" }[n / 10] + (n % 10 == 0 ? "" : " si " + Small(n % 10, feminine));
        // E.g. 275 gives "doua sute" plus Small(75), "saptezeci si cinci".
        return (n / 100 == 1 ? "o suta" : Small(n / 100, true) + " sute") + (n % 100 == 0 ? "" : " " + Small(n % 100, feminine));
    }
    private static string Number(long n)
    {
        if (n == 0) return "zero";
        string[] singular = { "", "mie", "milion", "miliard", "bilion", "biliard" };
        string[] plural = { "", "mii", "milioane", "miliarde", "bilioane", "biliarde" };
        List<string> parts = [];
        // Takes three digits per pass and prepends their words, skipping zero groups so 1000000
        // reads "un milion".
        for (int scale = 0; n > 0; n /= 1000, scale++)
        {
            int chunk = (int)(n % 1000);
            if (chunk == 0) continue;
            // A group of one reads "o mie" or "un milion"; "de" precedes the scale when the last
            // two digits are 0 or 20 and up, e.g. "douazeci de mii", and a final 2 turns feminine,
            // e.g. "doua milioane".
            if (scale == 0) parts.Insert(0, Small(chunk));
            else parts.Insert(0, (chunk == 1 ? scale == 1 ? "o" : "un" : Small(chunk, scale == 1 || chunk % 10 == 2)) + (chunk == 1 ? " " + singular[scale] : (chunk % 100 >= 20 || chunk % 100 == 0 ? " de " : " ") + plural[scale]));
        }
        return string.Join(" ", parts);
    }
    internal static string Words(decimal value)
    {
        value = Math.Abs(value);
        // Rejects amounts with more than two decimals or above the fixed limit.
        if (decimal.Round(value, 2) != value || value > 9_999_999_999_999_999.99m) throw new Exception("Suma invalida.");
        string Count(long n, string one, string many) => n == 1 ? "un " + one : Number(n) + (n % 100 is >= 20 or 0 && n > 0 ? " de " : " ") + many;
        // E.g. 275.50 splits into 275 lei and 50 bani.
        long lei = (long)decimal.Truncate(value); int bani = (int)((value - lei) * 100);
        return Count(lei, "leu", "lei") + " si " + Count(bani, "ban", "bani");
    }
    internal static void Test()
    {
        Dictionary<decimal, string> cases = new()
        {
            [0m] = "zero lei si zero bani",
            [1.01m] = "un leu si un ban",
            [2.02m] = "doi lei si doi bani",
            [275.50m] = "doua sute saptezeci si cinci de lei si cincizeci de bani",
            [1000m] = "o mie de lei si zero bani"
        };
        // Each case is checked negated too, since Words drops the sign.
        foreach (KeyValuePair<decimal, string> item in cases)
            if (Words(item.Key) != item.Value || Words(-item.Key) != item.Value)
                throw new Exception("Romanian amount words: " + item.Key + " -> " + Words(item.Key));
    }
}

/*
 * Spells a decimal amount as currency words: the whole part with the major unit name, then, if
 * nonzero, the fractional part scaled to the currency's decimals with the minor name. Known codes
 * have fixed names; any other code is used as the major name, with Cents as the minor name.
 */
namespace GarteRio.Core;

/// <summary>Renders an amount in words for invoice footers — e.g. "UAE Dirhams Five Hundred and Fils Twenty only".</summary>
public static class MoneyWords
{
    public static string ToWords(decimal amount, string currencyCode)
    {
        var (major, minor) = CurrencyNames(currencyCode);
        var whole  = (long)decimal.Truncate(amount);
        // Minor units follow the currency's decimals, so three-decimal currencies speak thousandths.
        // Example: 500.205 KWD gives frac 205, 500.20 AED gives 20.
        var decimals = CountryProfile.All.FirstOrDefault(p => p.Currency.CurrencyCode == currencyCode)?.Currency.Decimals ?? 2;
        // decimal.Round uses banker's rounding, so digits past the currency's decimals round to
        // even: 0.205 at two decimals gives 20.
        var frac   = (int)decimal.Round((amount - whole) * (decimal)Math.Pow(10, decimals));

        var result = $"{major} {Words(whole)}";
        if (frac > 0) result += $" and {minor} {Words(frac)}";
        return result + " only";
    }

    private static (string major, string minor) CurrencyNames(string code) => code switch
    {
        "AED" => ("UAE Dirhams", "Fils"),
        "SAR" => ("Saudi Riyals", "Halalas"),
        "OMR" => ("Omani Rials", "Baisa"),
        "QAR" => ("Qatari Riyals", "Dirhams"),
        "KWD" => ("Kuwaiti Dinars", "Fils"),
        "BHD" => ("Bahraini Dinars", "Fils"),
        "PKR" => ("Pakistani Rupees", "Paisa"),
        "INR" => ("Indian Rupees", "Paise"),
        "USD" => ("US Dollars", "Cents"),
        _     => (code, "Cents"),
    };

    private static string Words(long n)
    {
        if (n == 0) return "Zero";
        if (n < 0) return "Minus " + Words(-n);

        var parts = new List<string>();
        // Chunk updates the captured n, so each scale strips its part before the next smaller one
        // runs.
        void Chunk(long value, string label)
        {
            if (n >= value)
            {
                parts.Add($"{Words(n / value)} {label}");
                n %= value;
            }
        }
        Chunk(1_000_000_000, "Billion");
        Chunk(1_000_000, "Million");
        Chunk(1_000, "Thousand");
        Chunk(100, "Hundred");

        // What remains is below 100: values under 20 index Ones directly, others join a Tens word
        // and a nonzero Ones word; for example 1234 gives One Thousand Two Hundred Thirty Four.
        if (n > 0)
        {
            if (n < 20) parts.Add(Ones[n]);
            else
            {
                var s = Tens[n / 10];
                if (n % 10 > 0) s += " " + Ones[n % 10];
                parts.Add(s);
            }
        }
        return string.Join(" ", parts);
    }

    private static readonly string[] Ones =
    {
        "", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine",
        "Ten", "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen",
        "Seventeen", "Eighteen", "Nineteen",
    };
    private static readonly string[] Tens = { "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety" };
}

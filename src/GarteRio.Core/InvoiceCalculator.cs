/*
 * Prices one line from unit price, quantity, amount discount and tax rate, then sums lines into
 * invoice totals; every rounding is away from zero at the requested decimals.
 */
namespace GarteRio.Core;

public readonly record struct InvoiceTotals(decimal Subtotal, decimal TaxTotal, decimal GrandTotal);

public static class InvoiceCalculator
{
    public static LineResult Line(decimal unitPrice, decimal qty, decimal discount,
                                  decimal taxRatePercent, bool pricesIncludeTax,
                                  int decimals = 2)
    {
        var rate = taxRatePercent / 100m;
        var gross = Round(unitPrice * qty - discount, decimals);
        if (gross < 0) gross = 0;

        decimal net, tax;
        if (pricesIncludeTax)
        {
            // Tax is the remainder, so net plus tax equals gross exactly; for example gross 105 at
            // 5% gives net 100 and tax 5.
            net = rate > 0 ? Round(gross / (1m + rate), decimals) : gross;
            tax = gross - net;
            return new LineResult(net, tax, gross);
        }
        net   = gross;
        tax   = Round(net * rate, decimals);
        return new LineResult(net, tax, net + tax);
    }

    /// <summary>
    /// Sums the already-rounded line values, so totals match the lines exactly; empty input gives
    /// zeros.
    /// </summary>
    public static InvoiceTotals Totals(IEnumerable<LineResult> lines)
    {
        var list     = lines.ToList();
        var subtotal = list.Sum(l => l.Net);
        var tax      = list.Sum(l => l.Tax);
        var grand    = list.Sum(l => l.Total);
        return new InvoiceTotals(subtotal, tax, grand);
    }

    private static decimal Round(decimal v, int d) => Math.Round(v, d, MidpointRounding.AwayFromZero);
}

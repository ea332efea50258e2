/*
 * Holds a VAT return and a corporate tax estimate as plain result objects, filled by two builders
 * that copy their arguments without checks; all netting and tax figures are computed properties,
 * so they follow any later change to the stored inputs.
 */
namespace GarteRio.Core;

/// <summary>
/// Result of the VAT return builder. Nets exclude tax.
/// Returns reduce output tax; purchase returns reduce input tax.
/// </summary>
public sealed class TaxReturnResult
{
    /// <summary>
    /// The net-of-tax sales and purchase figures are only reported; none of them enters NetPayable.
    /// </summary>
    public decimal StandardSalesNet { get; set; }
    public decimal OutputTax { get; set; }
    public decimal ZeroRatedSalesNet { get; set; }

    public decimal SalesReturnNet { get; set; }
    public decimal SalesReturnTax { get; set; }

    public decimal StandardPurchaseNet { get; set; }
    public decimal InputTax { get; set; }

    public decimal PurchaseReturnNet { get; set; }
    public decimal PurchaseReturnTax { get; set; }

    /// <summary>
    /// Worked example: output 500 less sales return tax 50 gives 450; input 200 less purchase
    /// return tax 20 gives 180; NetPayable is 270, and it goes negative when net input tax is
    /// larger.
    /// </summary>
    public decimal NetOutputTax => OutputTax - SalesReturnTax;
    public decimal NetInputTax => InputTax - PurchaseReturnTax;
    public decimal NetPayable => NetOutputTax - NetInputTax;
}

public static class TaxReturnCalculator
{
    public static TaxReturnResult Build(
        decimal standardSalesNet,
        decimal outputTax,
        decimal zeroRatedSalesNet,
        decimal salesReturnNet,
        decimal salesReturnTax,
        decimal standardPurchaseNet,
        decimal inputTax,
        decimal purchaseReturnNet,
        decimal purchaseReturnTax) => new()
    {
        StandardSalesNet = standardSalesNet,
        OutputTax = outputTax,
        ZeroRatedSalesNet = zeroRatedSalesNet,
        SalesReturnNet = salesReturnNet,
        SalesReturnTax = salesReturnTax,
        StandardPurchaseNet = standardPurchaseNet,
        InputTax = inputTax,
        PurchaseReturnNet = purchaseReturnNet,
        PurchaseReturnTax = purchaseReturnTax,
    };
}

/// <summary>
/// Corporate tax estimate: revenue less cost of sales = gross profit; gross profit less other expenses = taxable income.
/// Tax applies to the amount above the threshold only.
/// </summary>
public sealed class CorporateTaxResult
{
    public decimal Revenue { get; set; }
    public decimal Cogs { get; set; }
    public decimal OtherExpenses { get; set; }
    public decimal GrossProfit => Revenue - Cogs;
    public decimal TaxableIncome => GrossProfit - OtherExpenses;
    public decimal Threshold { get; set; }
    public decimal RatePercent { get; set; }
    /// <summary>
    /// Negative taxable income, or income under the threshold, clamps to zero, so TaxDue is never
    /// negative for a non-negative rate.
    /// </summary>
    public decimal TaxableAboveThreshold => Math.Max(0m, TaxableIncome - Threshold);
    /// <summary>
    /// Example: taxable 500000, threshold 375000 and rate 9 give 125000 above the threshold and
    /// 11250 due, rounded to two places away from zero.
    /// </summary>
    public decimal TaxDue => Math.Round(TaxableAboveThreshold * RatePercent / 100m, 2, MidpointRounding.AwayFromZero);
}

public static class CorporateTaxCalculator
{
    public static CorporateTaxResult Build(
        decimal revenue,
        decimal cogs,
        decimal otherExpenses,
        decimal threshold,
        decimal ratePercent) => new()
    {
        Revenue = revenue,
        Cogs = cogs,
        OtherExpenses = otherExpenses,
        Threshold = threshold,
        RatePercent = ratePercent,
    };
}

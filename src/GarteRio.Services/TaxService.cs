/*
 * Builds VAT and corporate tax figures for a date range from the data context. VatReturn gathers
 * output tax from sales lines, amount-only invoices and sales returns, and input tax from
 * purchase-entry lines and purchase returns, then passes the nine totals to TaxReturnCalculator.
 * CorporateTax nets invoice subtotals against return subtotals and stock-movement costs before
 * handing them to CorporateTaxCalculator. Both methods count the end date in full.
 */
namespace GarteRio.Services;
using GarteRio.Core; using GarteRio.Data;

public class TaxService
{
    private readonly GarteRioContext _ctx;
    public TaxService(GarteRioContext ctx) { _ctx = ctx; }

    /// <summary>VAT return for a date range.</summary>
    public TaxReturnResult VatReturn(DateTime from, DateTime to)
    {
        // With the strict < below, the whole end day counts: to = 31 March 00:00 gives toEnd = 1
        // April 00:00, so an invoice dated 31 March 15:00 is included.
        var toEnd = to.AddDays(1);
        var invIds = _ctx.SalesInvoices.Where(i => i.InvoiceDate >= from && i.InvoiceDate < toEnd)
                                       .Select(i => i.Id).ToList();
        // The lines of the matched invoices are loaded once, and the three sums below all reuse
        // that list.
        var lines = _ctx.SalesLines.Where(l => invIds.Contains(l.InvoiceId)).ToList();
        // A line with positive tax adds its net to outputNet and one with zero tax to zeroExempt,
        // while a negative-tax line changes outputVat but neither net sum.
        decimal outputNet = lines.Where(l => l.LineTax > 0).Select(l => l.LineNet).Sum();
        decimal outputVat = lines.Select(l => l.LineTax).Sum();
        decimal zeroExempt = lines.Where(l => l.LineTax == 0).Select(l => l.LineNet).Sum();
        // Amount-only bills have no lines, so their own net and tax are added the same way.
        var amountOnly = _ctx.SalesInvoices.Where(i => i.IsAmountOnly && i.InvoiceDate >= from && i.InvoiceDate < toEnd).ToList();
        outputNet += amountOnly.Where(i => i.TaxTotal > 0).Select(i => i.Subtotal).Sum();
        outputVat += amountOnly.Select(i => i.TaxTotal).Sum();
        zeroExempt += amountOnly.Where(i => i.TaxTotal == 0).Select(i => i.Subtotal).Sum();

        var salesReturns = _ctx.SalesReturns.Where(r => r.ReturnDate >= from && r.ReturnDate < toEnd).ToList();
        // Returns count as whole-document subtotals and tax totals, with no split into taxed and
        // zero-rated parts.
        decimal returnOutputNet = salesReturns.Select(r => r.Subtotal).Sum();
        decimal returnOutputVat = salesReturns.Select(r => r.TaxTotal).Sum();

        // Only PurchaseEntry documents count as purchases here.
        var pdIds = _ctx.PurchaseDocuments.Where(d => d.Type == DocumentType.PurchaseEntry
                                                   && d.DocumentDate >= from && d.DocumentDate < toEnd).Select(d => d.Id).ToList();
        var pdLines = _ctx.PurchaseLines.Where(l => pdIds.Contains(l.DocumentId)).ToList();
        // Zero-tax purchase lines land in no sum, since no exempt input figure is kept.
        decimal inputNet = pdLines.Where(l => l.LineTax > 0).Select(l => l.LineNet).Sum();
        decimal inputVat = pdLines.Select(l => l.LineTax).Sum();

        var purchReturns = _ctx.PurchaseReturns.Where(r => r.ReturnDate >= from && r.ReturnDate < toEnd).ToList();
        decimal returnInputNet = purchReturns.Select(r => r.Subtotal).Sum();
        decimal returnInputVat = purchReturns.Select(r => r.TaxTotal).Sum();

        return TaxReturnCalculator.Build(outputNet, outputVat, zeroExempt, returnOutputNet, returnOutputVat,
                                         inputNet, inputVat, returnInputNet, returnInputVat);
    }

    /// <summary>Corporate income tax for a date range.</summary>
    public CorporateTaxResult CorporateTax(DateTime from, DateTime to, decimal otherExpenses, decimal threshold, decimal ratePercent)
    {
        var toEnd = to.AddDays(1);
        // Turnover takes every invoice subtotal in range, taxed or not.
        decimal turnover = _ctx.SalesInvoices.Where(i => i.InvoiceDate >= from && i.InvoiceDate < toEnd).Select(i => i.Subtotal).ToList().Sum();
        decimal returns = _ctx.SalesReturns.Where(r => r.ReturnDate >= from && r.ReturnDate < toEnd).Select(r => r.Subtotal).ToList().Sum();
        decimal totalIncome = turnover - returns;

        // SaleOut quantities are negated, so a SaleOut with Quantity -3 and UnitCost 10 adds 30,
        // and ReturnIn cost is then subtracted.
        decimal cogs =
            _ctx.StockMovements.Where(m => m.Type == StockMovementType.SaleOut && m.MovementDate >= from && m.MovementDate < toEnd)
                               .Select(m => -m.Quantity * m.UnitCost).ToList().Sum()
            - _ctx.StockMovements.Where(m => m.Type == StockMovementType.ReturnIn && m.MovementDate >= from && m.MovementDate < toEnd)
                                 .Select(m => m.Quantity * m.UnitCost).ToList().Sum();

        return CorporateTaxCalculator.Build(totalIncome, cogs, otherExpenses, threshold, ratePercent);
    }
}

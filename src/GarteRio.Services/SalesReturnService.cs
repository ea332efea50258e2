/*
 * Posts sales returns: lines are priced from each product's current sale price, totalled, and
 * saved as a numbered return. Stock-tracked products are then received back at their purchase
 * price. If there is a customer and no cash refund, a credit note for the grand total is added to
 * that customer's ledger. The return is saved before the stock and ledger steps, so both can use
 * its number as their reference.
 */
using GarteRio.Core;
using GarteRio.Data;

namespace GarteRio.Services;

public class ReturnLineInput
{
    public required Product Product { get; init; }
    /// <summary>
    /// Defaults to one unit when the caller sets no quantity.
    /// </summary>
    public decimal Quantity { get; set; } = 1;
}

/// <summary>
/// Sales returns. Stock comes back in at the product's purchase price, and —
/// unless the money is refunded — the customer is credited
/// so the ledger still ties out.
/// </summary>
public class SalesReturnService
{
    private readonly GarteRioContext _ctx;
    private readonly StockService _stock;
    private readonly string _deviceId;
    private readonly NumberingService _numbering = new();

    public SalesReturnService(GarteRioContext ctx, string deviceId = "local")
    {
        _ctx = ctx;
        _deviceId = deviceId;
        _stock = new StockService(ctx, deviceId);
    }

    /// <summary>
    /// The sequence is the count of existing returns plus one, so with 4 returns saved the next is
    /// formatted from 5.
    /// </summary>
    private string NextNumber() => _numbering.Format(DocumentType.SalesReturn, _ctx.SalesReturns.Count() + 1);

    public SalesReturn Post(IEnumerable<ReturnLineInput> lines, Customer? customer,
        bool refunded, string? originalInvoiceNumber, bool pricesIncludeTax, int decimals)
    {
        var list = lines.ToList();
        // Throws on empty input before anything is numbered or saved.
        if (list.Count == 0) throw new InvalidOperationException("Nothing to return");

        var ret = new SalesReturn
        {
            Number = NextNumber(),
            CustomerId = customer?.Id,
            CustomerName = customer?.Name ?? "Cash Customer",
            OriginalInvoiceNumber = originalInvoiceNumber,
            PricesIncludeTax = pricesIncludeTax,
            Refunded = refunded,
            DeviceId = _deviceId
        };

        foreach (var l in list)
        {
            // No discount is applied, and the price is the product's current sale price, not a
            // price read from the original invoice.
            var calc = InvoiceCalculator.Line(
                l.Product.SalePrice, l.Quantity, 0, l.Product.TaxRate, pricesIncludeTax, decimals);
            ret.Lines.Add(new SalesReturnLine
            {
                ProductId = l.Product.Id,
                Sku = l.Product.Sku,
                Name = l.Product.Name,
                Quantity = l.Quantity,
                UnitPrice = l.Product.SalePrice,
                TaxRate = l.Product.TaxRate,
                LineNet = calc.Net,
                LineTax = calc.Tax,
                LineTotal = calc.Total,
                DeviceId = _deviceId
            });
        }

        var totals = InvoiceCalculator.Totals(ret.Lines.Select(l =>
            new LineResult(l.LineNet, l.LineTax, l.LineTotal)));
        ret.Subtotal = totals.Subtotal;
        ret.TaxTotal = totals.TaxTotal;
        ret.GrandTotal = totals.GrandTotal;

        _ctx.SalesReturns.Add(ret);
        // Saving here fixes the return and its number before stock movements reference it.
        _ctx.SaveChanges();

        // Back into stock at the product's purchase price.
        foreach (var l in list.Where(l => l.Product.TrackStock))
            _stock.Receive(l.Product.Id, l.Quantity,
                l.Product.PurchasePrice ?? 0, ret.Number, StockMovementType.ReturnIn);

        // Give the customer a credit unless it's a cash refund.
        if (customer is not null && !refunded)
        {
            // The credit is the grand total including tax, so the customer's balance drops by the
            // full returned amount.
            _ctx.CustomerLedger.Add(new CustomerLedgerEntry
            {
                CustomerId = customer.Id,
                Type = LedgerEntryType.CreditNote,
                Credit = ret.GrandTotal,
                Reference = ret.Number,
                DeviceId = _deviceId
            });
            _ctx.SaveChanges();
        }

        return ret;
    }

    /// <summary>
    /// Newest first by return date, 50 by default.
    /// </summary>
    public List<SalesReturn> Recent(int take = 50) =>
        _ctx.SalesReturns.OrderByDescending(r => r.ReturnDate).Take(take).ToList();
}

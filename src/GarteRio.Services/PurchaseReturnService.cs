/*
 * Records goods sent back to a supplier. Post prices each line, saves the return with its totals,
 * issues stock out for products that track stock, and books a credit note on the supplier ledger
 * unless the return was refunded or has no supplier. The stock and ledger steps run after the
 * first save, so the return row already exists when they reference its number.
 */
using GarteRio.Core;
using GarteRio.Data;

namespace GarteRio.Services;

/// <summary>
/// Back-to-supplier returns (Purchase Return Direct). Mirrored: stock-out,
/// credit note (or refund). A refunded return leaves no ledger debit on the supplier.
/// </summary>
public class PurchaseReturnService
{
    private readonly GarteRioContext _ctx;
    private readonly StockService _stock;
    private readonly string _deviceId;
    private readonly NumberingService _numbering = new();

    public PurchaseReturnService(GarteRioContext ctx, string deviceId = "local")
    {
        _ctx = ctx; _deviceId = deviceId; _stock = new StockService(ctx, deviceId);
    }

    /// <summary>
    /// The number is the count of saved returns plus one, the same scheme the other document
    /// services use.
    /// </summary>
    private string NextNumber() => _numbering.Format(DocumentType.PurchaseReturn,
        _ctx.PurchaseReturns.Count() + 1);

    public PurchaseReturn Post(IEnumerable<PurchaseReturnInput> lines, Supplier? supplier,
                               bool refunded, bool inclusive, int decimals)
    {
        var list = lines.ToList();
        // An empty input throws before anything is numbered or saved.
        if (list.Count == 0) throw new InvalidOperationException("Nothing to return");

        var ret = new PurchaseReturn
        {
            Number = NextNumber(), SupplierId = supplier?.Id,
            SupplierName = supplier?.Name ?? "Cash Supplier",
            PricesIncludeTax = inclusive, Refunded = refunded, DeviceId = _deviceId,
        };

        foreach (var l in list)
        {
            // Returns carry no discount, so 0 is passed. Net, tax and total come from the same
            // calculator that purchases use.
            var calc = InvoiceCalculator.Line(l.UnitCost, l.Quantity,
                0, l.Product.TaxRate, inclusive, decimals);
            ret.Lines.Add(new PurchaseReturnLine
            {
                ProductId = l.Product.Id, Sku = l.Product.Sku, Name = l.Product.Name,
                Quantity = l.Quantity, UnitCost = l.UnitCost, TaxRate = l.Product.TaxRate,
                LineNet = calc.Net, LineTax = calc.Tax, LineTotal = calc.Total,
                DeviceId = _deviceId,
            });
        }
        var totals = InvoiceCalculator.Totals(ret.Lines.Select(l =>
            new LineResult(l.LineNet, l.LineTax, l.LineTotal)));
        ret.Subtotal = totals.Subtotal; ret.TaxTotal = totals.TaxTotal;
        ret.GrandTotal = totals.GrandTotal;

        _ctx.PurchaseReturns.Add(ret);
        _ctx.SaveChanges();

        foreach (var l in list.Where(l => l.Product.TrackStock))
            _stock.Issue(l.Product.Id, l.Quantity, ret.Number, StockMovementType.ReturnOut);

        // The entry is a Debit of the grand total, which lowers the supplier balance read by the
        // ageing and outstanding reports. A null (cash) supplier skips it as well.
        if (supplier != null && !refunded)
        {
            _ctx.SupplierLedger.Add(new SupplierLedgerEntry
            {
                SupplierId = supplier.Id, Type = LedgerEntryType.CreditNote,
                Debit = ret.GrandTotal, Reference = ret.Number, DeviceId = _deviceId,
            });
            _ctx.SaveChanges();
        }

        return ret;
    }
}

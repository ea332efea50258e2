/*
 * Prices supplier purchases and saves them as numbered documents. Orders only record lines and
 * totals. Entries can also receive stock, book the unpaid balance on the supplier ledger and log a
 * payment made up front. Build turns cart lines into priced lines and totals; CreateOrder and
 * PostEntry save its result, and ConvertOrderToEntry replays a saved order through PostEntry
 * before marking the order converted.
 */
using Microsoft.EntityFrameworkCore;
using GarteRio.Core;
using GarteRio.Data;

namespace GarteRio.Services;

/// <summary>
/// Purchases: orders (no stock) and recorded entries (stock in).
/// Entry can be paid immediately; the unpaid balance becomes a supplier credit.
/// </summary>
public class PurchaseCartLine
{
    /// <summary>
    /// Required, so every cart line carries the product whose id, SKU, name, tax rate and stock
    /// flag are copied when the document is built.
    /// </summary>
    public required Product Product { get; init; }
    public decimal Quantity { get; set; } = 1;
    public decimal UnitCost { get; set; }
    public decimal Discount { get; set; }
}

public class PurchaseService
{
    private readonly GarteRioContext _ctx;
    private readonly StockService _stock;
    private readonly string _deviceId;
    private readonly NumberingService _numbering = new();

    public PurchaseService(GarteRioContext ctx, string deviceId = "local")
    {
        _ctx = ctx; _deviceId = deviceId;
        _stock = new StockService(ctx, deviceId);
    }

    /// <summary>
    /// Each document type has its own sequence, so the third entry gets 3 even if ten orders exist.
    /// </summary>
    private string NextNumber(DocumentType type) =>
        _numbering.Format(type, _ctx.PurchaseDocuments.Count(d => d.Type == type) + 1);

    public List<PurchaseDocument> List(DocumentType type) =>
        _ctx.PurchaseDocuments.Where(d => d.Type == type).OrderByDescending(d => d.DocumentDate).ToList();

    /// <summary>
    /// Uses the same per-line calculation as Build, so the totals shown before posting match the
    /// saved totals for the same inputs.
    /// </summary>
    public InvoiceTotals Preview(IEnumerable<PurchaseCartLine> cart, bool inclusive, int decimals)
    {
        var lines = cart.Select(c => InvoiceCalculator.Line(
            c.UnitCost, c.Quantity, c.Discount, c.Product.TaxRate, inclusive, decimals));
        return InvoiceCalculator.Totals(lines);
    }

    /// <summary>
    /// Builds the document in memory only; callers add and save it. Totals are summed from the
    /// values stored on the lines, so header and lines agree exactly.
    /// </summary>
    private PurchaseDocument Build(DocumentType type, Supplier? supplier,
        IEnumerable<PurchaseCartLine> cart, bool inclusive, int decimals, string? supplierInvoiceNo)
    {
        var doc = new PurchaseDocument
        {
            Number = NextNumber(type), Type = type, SupplierId = supplier?.Id,
            SupplierName = supplier?.Name ?? "Cash Supplier",
            PricesIncludeTax = inclusive, SupplierInvoiceNo = supplierInvoiceNo,
            DeviceId = _deviceId,
        };
        foreach (var c in cart)
        {
            var calc = InvoiceCalculator.Line(c.UnitCost, c.Quantity, c.Discount,
                                              c.Product.TaxRate, inclusive, decimals);
            doc.Lines.Add(new PurchaseLine
            {
                ProductId = c.Product.Id, Sku = c.Product.Sku, Name = c.Product.Name,
                Quantity = c.Quantity, UnitCost = c.UnitCost, Discount = c.Discount,
                TaxRate = c.Product.TaxRate,
                LineNet = calc.Net, LineTax = calc.Tax, LineTotal = calc.Total,
                DeviceId = _deviceId,
            });
        }
        var totals = InvoiceCalculator.Totals(doc.Lines.Select(l =>
            new LineResult(l.LineNet, l.LineTax, l.LineTotal)));
        doc.Subtotal = totals.Subtotal; doc.TaxTotal = totals.TaxTotal; doc.GrandTotal = totals.GrandTotal;
        return doc;
    }

    public PurchaseDocument CreateOrder(Supplier supplier, IEnumerable<PurchaseCartLine> cart,
                                        bool inclusive, int decimals)
    {
        var list = cart.ToList();
        // An order with no lines throws before a number is taken. Saving an order touches neither
        // stock nor the ledger.
        if (list.Count == 0) throw new InvalidOperationException("Order has no lines");
        var doc = Build(DocumentType.PurchaseOrder, supplier, list, inclusive, decimals, null);
        _ctx.PurchaseDocuments.Add(doc);
        _ctx.SaveChanges();
        return doc;
    }

    public PurchaseDocument PostEntry(Supplier? supplier, IEnumerable<PurchaseCartLine> cart,
                                      decimal amountPaid, PaymentMethod method, bool inclusive,
                                      int decimals, string? supplierInvoiceNo = null, bool receiveStock = true)
    {
        var list = cart.ToList();
        if (list.Count == 0) throw new InvalidOperationException("Entry has no lines");
        var doc = Build(DocumentType.PurchaseEntry, supplier, list, inclusive, decimals, supplierInvoiceNo);
        doc.AmountPaid = amountPaid;
        doc.PaymentMethod = method;
        doc.Status = SalesDocStatus.Open;

        _ctx.PurchaseDocuments.Add(doc);
        _ctx.SaveChanges();

        // One-time opening-balance entry: the stock is already on the shelf, so
        // record the invoice for records only — don't bump stock a second time.
        if (receiveStock)
        {
            foreach (var l in doc.Lines)
            {
                // Each product is reloaded by id. A product that no longer exists, or that does
                // not track stock, is skipped without error.
                var product = _ctx.Products.FirstOrDefault(x => x.Id == l.ProductId);
                if (product == null || !product.TrackStock) continue;
                // Net divided by quantity gives a cost after discount and before tax, e.g. net 90
                // over 3 units gives 30. A zero quantity yields 0 instead of a division by zero.
                decimal unitCost = l.Quantity > 0 ? l.LineNet / l.Quantity : 0; // tax-exclusive unit cost
                _stock.Receive(l.ProductId, l.Quantity, unitCost, doc.Number, StockMovementType.PurchaseIn);
            }
        }
        doc.StockReceived = receiveStock;

        // Unpaid balance is owed to the supplier
        if (supplier != null && doc.Balance > 0)
        {
            // Only the unpaid part becomes an Invoice credit, so the amount paid never reaches the
            // ledger and no Payment debit is written for it, unlike PaymentOutService.Pay. A null
            // supplier gets no ledger line.
            _ctx.SupplierLedger.Add(new SupplierLedgerEntry
            {
                SupplierId = supplier.Id, Type = LedgerEntryType.Invoice, Credit = doc.Balance,
                Reference = doc.Number, DeviceId = _deviceId,
            });
        }
        if (amountPaid > 0)
        {
            // A payment record is logged even for a cash supplier. Its number counts saved
            // PaymentsOut, and this method adds at most one. The final SaveChanges commits it
            // together with the ledger entry.
            _ctx.PaymentsOut.Add(new PaymentOut
            {
                Number = _numbering.Format(DocumentType.PaymentOut, _ctx.PaymentsOut.Count() + 1),
                SupplierId = supplier?.Id, SupplierName = doc.SupplierName, Amount = amountPaid,
                Method = method, Note = "Paid at entry", DeviceId = _deviceId,
            });
        }
        _ctx.SaveChanges();
        return doc;
    }

    /// <summary>Convert an open purchase order into a stock entry.</summary>
    public PurchaseDocument ConvertOrderToEntry(PurchaseDocument order, Supplier? supplier,
        decimal amountPaid, PaymentMethod method, int decimals)
    {
        // Only open purchase orders convert; any other status throws, naming that status.
        if (order.Type != DocumentType.PurchaseOrder) throw new InvalidOperationException("Not a purchase order");
        if (order.Status != SalesDocStatus.Open) throw new InvalidOperationException($"Order is {order.Status}");

        // Lines are loaded into memory first, and each product is fetched with First, which throws
        // if the product is gone. The tax rate comes from the product as it is now, not from the
        // rate stored on the order line.
        var cart = _ctx.PurchaseLines.Where(l => l.DocumentId == order.Id).ToList()
            .Select(l =>
            {
                var p = _ctx.Products.First(x => x.Id == l.ProductId);
                return new PurchaseCartLine { Product = p, Quantity = l.Quantity, UnitCost = l.UnitCost, Discount = l.Discount };
            }).ToList();
        // PostEntry receives stock here and assigns a new entry number. The order's tax-inclusive
        // flag and its supplier invoice number carry over.
        var entry = PostEntry(supplier, cart, amountPaid, method, order.PricesIncludeTax, decimals,
                              order.SupplierInvoiceNo);
        // The order is marked only after PostEntry has saved the entry, so an exception there
        // leaves the order open. It is then linked to the entry through ConvertedToId and saved
        // again.
        order.Status = SalesDocStatus.Converted;
        order.ConvertedToId = entry.Id;
        order.Touch(_deviceId);
        _ctx.SaveChanges();
        return entry;
    }
}

using Microsoft.EntityFrameworkCore;
using GarteRio.Core;
using GarteRio.Data;

namespace GarteRio.Services;

/// <summary>
/// Sales workflow — quotation → order → delivery → invoice.
/// A converted document chains back to its source; document numbers are issued
/// per document type.
/// </summary>
public class SalesDocumentService
{
    private readonly GarteRioContext _ctx;
    private readonly StockService _stock;
    private readonly SalesService _sales;
    private readonly string _deviceId;
    private readonly NumberingService _numbering = new();

    public SalesDocumentService(GarteRioContext ctx, string deviceId = "local")
    {
        _ctx = ctx;
        _deviceId = deviceId;
        _stock = new StockService(ctx, deviceId);
        _sales = new SalesService(ctx, deviceId);
    }

    /// <summary>
    /// Numbers come from a count of existing documents of this type plus one, so with 12 orders the
    /// next order gets sequence 13; a deleted document lets a number repeat.
    /// </summary>
    private string NextNumber(DocumentType type) =>
        _numbering.Format(type, _ctx.SalesDocuments.Count(d => d.Type == type) + 1);

    public List<SalesDocument> List(DocumentType type) =>
        _ctx.SalesDocuments.Where(d => d.Type == type)
            .OrderByDescending(d => d.DocumentDate).ToList();

    public SalesDocument Get(Guid id) =>
        _ctx.SalesDocuments.Include(d => d.Lines).First(d => d.Id == id);

    /// <summary>Create a quotation / order / delivery note straight from the cart.</summary>
    public SalesDocument Create(DocumentType type, Customer? customer,
        IEnumerable<CartLine> cart, bool pricesIncludeTax, int decimals)
    {
        var lines = cart.ToList();
        // An empty cart throws before a number is used or anything is saved.
        if (lines.Count == 0) throw new InvalidOperationException("Document has no lines");

        var doc = new SalesDocument
        {
            Number = NextNumber(type),
            Type = type,
            CustomerId = customer?.Id,
            CustomerName = customer?.Name ?? "Cash Customer",
            PricesIncludeTax = pricesIncludeTax,
            DeviceId = _deviceId,
        };

        foreach (var l in lines)
        {
            var calc = InvoiceCalculator.Line(
                l.Product.SalePrice, l.Quantity, l.Discount, l.Product.TaxRate, pricesIncludeTax, decimals);
            doc.Lines.Add(new SalesDocLine
            {
                ProductId = l.Product.Id, Sku = l.Product.Sku, Name = l.Product.Name,
                Quantity = l.Quantity, UnitPrice = l.Product.SalePrice, Discount = l.Discount,
                TaxRate = l.Product.TaxRate, LineNet = calc.Net, LineTax = calc.Tax,
                LineTotal = calc.Total, DeviceId = _deviceId
            });
        }

        ApplyTotals(doc);
        _ctx.SalesDocuments.Add(doc);
        _ctx.SaveChanges();

        // Stock is issued only after the first save, so the movements reference a document that
        // already exists under its number.
        if (DocumentFlow.TargetIssuesStock(type))
        {
            IssueStockFor(doc);
            doc.StockIssued = true;
            _ctx.SaveChanges();
        }

        return doc;
    }

    /// <summary>
    /// Convert a document to the next stage. Converting to an invoice posts a real
    /// sale; any other target creates another sales document carrying the source
    /// reference.
    /// </summary>
    public object Convert(SalesDocument source, DocumentType target, Customer? customer,
        decimal amountPaid, PaymentMethod method, int decimals)
    {
        if (!DocumentFlow.CanConvert(source.Status))
            throw new InvalidOperationException($"Document is {source.Status}, cannot convert");
        if (!DocumentFlow.IsValidConversion(source.Type, target))
            throw new InvalidOperationException($"Cannot convert {source.Type} to {target}");

        var srcLines = _ctx.SalesDocLines.Where(l => l.DocumentId == source.Id).ToList();

        // Invoice: post a real sale and mark the source converted.
        if (target == DocumentType.SalesInvoice)
        {
            // Carry the source lines over as a cart.
            var cart = BuildCart(srcLines);
            // Stock for the lines only when this document never
            // issued it itself (a quote→order→DN→invoice chain issues once).
            var issueStock = !source.StockIssued;
            // The invoice is priced the way the source was, and stock is issued here only when no
            // earlier stage issued it.
            var invoice = _sales.PostSale(cart, customer, amountPaid, method,
                source.PricesIncludeTax, decimals, issueStock: issueStock);
            // Marking the source converted makes CanConvert reject a second conversion of the same
            // document.
            MarkConverted(source, target, invoice.Id);
            return invoice;
        }

        // Another sales document at the next stage (e.g. Quote → Order).
        var next = new SalesDocument
        {
            Number = NextNumber(target),
            Type = target,
            CustomerId = source.CustomerId,
            CustomerName = source.CustomerName,
            PricesIncludeTax = source.PricesIncludeTax,
            SourceDocumentId = source.Id,
            StockIssued = source.StockIssued,
            DeviceId = _deviceId,
        };
        // Lines are copied with their stored amounts, not recalculated, so the new document keeps
        // the source's prices and tax.
        foreach (var l in srcLines)
            next.Lines.Add(new SalesDocLine
            {
                ProductId = l.ProductId, Sku = l.Sku, Name = l.Name, Quantity = l.Quantity,
                UnitPrice = l.UnitPrice, Discount = l.Discount, TaxRate = l.TaxRate,
                LineNet = l.LineNet, LineTax = l.LineTax, LineTotal = l.LineTotal,
                DeviceId = _deviceId
            });

        ApplyTotals(next);
        _ctx.SalesDocuments.Add(next);
        _ctx.SaveChanges();

        // Checking the source's flag keeps a chain from issuing stock twice; if the source already
        // issued, the new document carries its StockIssued flag on.
        if (DocumentFlow.TargetIssuesStock(target) && !source.StockIssued)
        {
            IssueStockFor(next);
            next.StockIssued = true;
        }

        // MarkConverted calls SaveChanges, so this also saves the StockIssued flag set on the new
        // document just above.
        MarkConverted(source, target, next.Id);
        return next;
    }

    private List<CartLine> BuildCart(List<SalesDocLine> lines)
    {
        var cart = new List<CartLine>();
        foreach (var l in lines)
        {
            // Lines whose product no longer exists are dropped, so the invoice can hold fewer
            // lines than the source.
            var p = _ctx.Products.FirstOrDefault(x => x.Id == l.ProductId);
            if (p is not null) cart.Add(new CartLine { Product = p, Quantity = l.Quantity, Discount = l.Discount });
        }
        return cart;
    }

    private void IssueStockFor(SalesDocument doc)
    {
        foreach (var l in doc.Lines)
        {
            var p = _ctx.Products.FirstOrDefault(x => x.Id == l.ProductId);
            // Products that are missing or have TrackStock off are skipped and get no stock
            // movement.
            if (p is null || !p.TrackStock) continue;
            _stock.Issue(l.ProductId, l.Quantity, doc.Number, StockMovementType.SaleOut);
        }
    }

    private void MarkConverted(SalesDocument source, DocumentType target, Guid newId)
    {
        source.Status = SalesDocStatus.Converted;
        source.ConvertedToId = newId;
        source.ConvertedToType = target;
        source.Touch(_deviceId);
        _ctx.SaveChanges();
    }

    private static void ApplyTotals(SalesDocument doc)
    {
        var t = InvoiceCalculator.Totals(doc.Lines.Select(l =>
            new LineResult(l.LineNet, l.LineTax, l.LineTotal)));
        doc.Subtotal = t.Subtotal; doc.TaxTotal = t.TaxTotal; doc.GrandTotal = t.GrandTotal;
    }
}

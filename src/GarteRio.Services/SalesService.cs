using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using GarteRio.Core;
using GarteRio.Data;

namespace GarteRio.Services;

/// <summary>
/// POS sale posting — one transaction: invoice + items + stock issue + customer
/// balance + payment record. This is the heart of the app.
/// </summary>
public class SalesService
{
    private readonly GarteRioContext _ctx;
    private readonly StockService _stock;
    private readonly NumberingService _numbering = new();
    private readonly string _deviceId;

    public SalesService(GarteRioContext ctx, string deviceId = "local")
    {
        _ctx = ctx; _deviceId = deviceId; _stock = new StockService(ctx, deviceId);
    }

    private string NextNumber(DocumentType type)
    {
        // The next number follows the current row count; a number already taken, such as a typed
        // or deleted one, is skipped. Two devices posting at once before a sync can still clash.
        int count = type == DocumentType.SalesInvoice
            ? _ctx.SalesInvoices.Count() + 1
            : _ctx.Payments.Count() + 1;
        var number = _numbering.Format(type, count);
        while (type == DocumentType.SalesInvoice
            ? _ctx.SalesInvoices.IgnoreQueryFilters().Any(i => i.Number == number)
            : _ctx.Payments.IgnoreQueryFilters().Any(p => p.Number == number))
            number = _numbering.Format(type, ++count);
        return number;
    }

    /// <summary>Preview totals for the in-progress cart (no DB write).</summary>
    public InvoiceTotals Preview(IEnumerable<CartLine> cart, bool pricesIncludeTax, int decimals)
        => InvoiceCalculator.Totals(cart.Select(c => InvoiceCalculator.Line(
            c.EffectivePrice, c.Quantity, c.Discount,
            c.Product.TaxRate, pricesIncludeTax, decimals)));

    /// <summary>
    /// Post a sale. <paramref name="amountPaid"/> ≤ total; the difference becomes
    /// customer balance (credit sale). Cash sales pass amountPaid == total.
    /// </summary>
    public SalesInvoice PostSale(IEnumerable<CartLine> cart, Customer? customer,
        decimal amountPaid, PaymentMethod method, bool pricesIncludeTax, int decimals,
        bool issueStock = true, int termDays = 0, DateTime? invoiceDate = null,
        string? number = null, string? salesperson = null,
        decimal? amountOnlyTotal = null, decimal amountOnlyTaxRate = 0m,
        decimal billDiscount = 0m)
    {
        // The cart is copied once here, so the bill discount below is added to the copies and the
        // caller's cart can be posted again unchanged.
        var lines = cart.Select(c => new CartLine { Product = c.Product, Quantity = c.Quantity,
            Discount = c.Discount, PriceOverride = c.PriceOverride }).ToList();
        bool amountOnly = lines.Count == 0;
        // An empty cart is only allowed as an amount-only bill, and then the entered total must be
        // positive; a null or zero total throws.
        if (amountOnly && amountOnlyTotal is not > 0)
            throw new InvalidOperationException("Add at least one item, or enter a total amount.");

        // "On the whole amount" discount: spread it across the line discounts
        // (pro-rata, with the rounding remainder on the last line) so stock,
        // VAT and reports stay consistent — and it prints on each line.
        if (billDiscount < 0) billDiscount = 0;
        // Amount-only bills have no lines to spread the discount over, so it is capped at the
        // total and simply subtracted.
        if (billDiscount > 0 && amountOnly)
        {
            // Amount-only bill: just reduces the total.
            if (billDiscount > amountOnlyTotal!.Value) billDiscount = amountOnlyTotal.Value;
            amountOnlyTotal -= billDiscount;
        }
        else if (billDiscount > 0)
        {
            var pre = lines.Select(c => InvoiceCalculator.Line(
                c.EffectivePrice, c.Quantity, c.Discount, c.Product.TaxRate,
                pricesIncludeTax, decimals)).ToList();
            decimal basisTotal = pre.Sum(x => x.Total);
            // The discount is capped at the pre-discount total, so it can never make the bill
            // negative.
            if (billDiscount > basisTotal) billDiscount = basisTotal;
            // If every line totals zero there is no basis to share by, so no line discount is
            // added.
            if (basisTotal > 0)
            {
                decimal distributed = 0;
                // The last line takes billDiscount minus what was already handed out, so the
                // rounded shares always add up to exactly billDiscount.
                int last = lines.Count - 1;
                for (int i = 0; i < lines.Count; i++)
                {
                    // Share example: discount 10 over line totals 30 and 70 at 2 decimals gives
                    // 3.00 on the first line and 7.00 on the second.
                    decimal share = i == last
                        ? billDiscount - distributed
                        : Math.Round(billDiscount * pre[i].Total / basisTotal, decimals,
                            MidpointRounding.AwayFromZero);
                    distributed += share;
                    // Fold the portion that belongs off the tax base (discount
                    // is taken BEFORE tax) into the line's own Discount field
                    // so the receipt shows it explicitly.
                    decimal r = lines[i].Product.TaxRate / 100m;
                    // With tax-exclusive prices the share is gross, so it is divided by (1 + rate)
                    // to get a pre-tax discount: 10.50 at 5% becomes 10.00.
                    lines[i].Discount += pricesIncludeTax || r == 0
                        ? share
                        : Math.Round(share / (1m + r), decimals, MidpointRounding.AwayFromZero);
                }
            }
        }

        // Without a date the invoice is stamped in UTC, and the due date is that date plus the
        // term days.
        var date = invoiceDate ?? DateTime.UtcNow;
        var s = new SalesInvoice
        {
            Number = string.IsNullOrWhiteSpace(number)
                ? NextNumber(DocumentType.SalesInvoice)
                : number.Trim(),
            CustomerId = customer?.Id,
            CustomerName = customer?.Name ?? "Cash Customer",
            InvoiceDate = date,
            PaymentTermDays = termDays < 0 ? 0 : termDays,
            DueDate = date.AddDays(termDays < 0 ? 0 : termDays),
            Salesperson = string.IsNullOrWhiteSpace(salesperson) ? null : salesperson.Trim(),
            IsAmountOnly = amountOnly,
            BillDiscount = billDiscount,
            PricesIncludeTax = pricesIncludeTax,
            PaymentMethod = method,
            Status = DocumentStatus.Posted,
            DeviceId = _deviceId,
        };
        foreach (var c in lines)
        {
            var r = InvoiceCalculator.Line(c.EffectivePrice, c.Quantity, c.Discount,
                c.Product.TaxRate, pricesIncludeTax, decimals);
            s.Lines.Add(new SalesLine
            {
                ProductId = c.Product.Id, Sku = c.Product.Sku, Name = c.Product.Name,
                Unit = string.IsNullOrWhiteSpace(c.Product.Unit) ? "PCS" : c.Product.Unit,
                Quantity = c.Quantity, UnitPrice = c.EffectivePrice, Discount = c.Discount,
                TaxRate = c.Product.TaxRate,
                LineNet = r.Net, LineTax = r.Tax, LineTotal = r.Total, DeviceId = _deviceId
            });
        }

        if (amountOnly)
        {
            var r = InvoiceCalculator.Line(amountOnlyTotal!.Value, 1, 0,
                amountOnlyTaxRate, pricesIncludeTax, decimals);
            s.Subtotal = r.Net; s.TaxTotal = r.Tax; s.GrandTotal = r.Total;
        }
        else
        {
            var totals = InvoiceCalculator.Totals(s.Lines.Select(l =>
                new LineResult(l.LineNet, l.LineTax, l.LineTotal)));
            s.Subtotal = totals.Subtotal; s.TaxTotal = totals.TaxTotal; s.GrandTotal = totals.GrandTotal;
        }
        s.AmountPaid = amountPaid;
        // One transaction holds the invoice, its stock issue, ledger debit and payment.
        using var tx = _ctx.Database.BeginTransaction();
        try
        {
            _ctx.SalesInvoices.Add(s);
            // The first save runs before stock issue and payment, inside the transaction, so a later
            // step that throws takes the invoice back out with it.
            _ctx.SaveChanges();

            // Issue stock only for lines that track stock (services don't), and
            // never for amount-only bills (no items).
            if (issueStock)
                foreach (var c in lines.Where(c => c.Product.TrackStock))
                    _stock.Issue(c.Product.Id, c.Quantity, s.Number, StockMovementType.SaleOut);

            // Only named customers get a ledger debit; an unpaid balance on a cash-customer sale is
            // left only on the invoice.
            if (customer is not null && s.Balance > 0)
            {
                _ctx.CustomerLedger.Add(new CustomerLedgerEntry
                {
                    CustomerId = customer.Id, Type = LedgerEntryType.Invoice,
                    Debit = s.Balance, Reference = s.Number, DeviceId = _deviceId
                });
            }
            // The receipt number is worked out before the new Payment is saved, so it counts only
            // payments already stored.
            if (amountPaid > 0)
            {
                _ctx.Payments.Add(new Payment
                {
                    Number = NextNumber(DocumentType.PaymentIn),
                    CustomerId = customer?.Id, CustomerName = s.CustomerName,
                    Amount = amountPaid, Method = method, AllocatedInvoiceId = s.Id,
                    Note = "POS payment", DeviceId = _deviceId
                });
            }
            _ctx.SaveChanges();
            tx.Commit();
        }
        catch
        {
            // Roll the file back, then reload so the shared context forgets the same writes.
            tx.Rollback();
            foreach (var entry in _ctx.ChangeTracker.Entries().ToList()) entry.Reload();
            throw;
        }
        return s;
    }

    public List<SalesInvoice> Recent(int take = 50)
        => _ctx.SalesInvoices.OrderByDescending(i => i.InvoiceDate).Take(take).ToList();

    public List<SalesInvoice> Search(string? term = null, int take = 100)
    {
        var q = _ctx.SalesInvoices.AsQueryable();
        if (!string.IsNullOrWhiteSpace(term))
        {
            var t = term.Trim();
            q = q.Where(i => (i.Number != null && i.Number.Contains(t))
                          || (i.CustomerName != null && i.CustomerName.Contains(t)));
        }
        return q.OrderByDescending(i => i.InvoiceDate).Take(take).ToList();
    }

    /// <summary>Standard payment-terms presets (label, days).</summary>
    public static readonly (string Label, int Days)[] TermOptions =
    {
        ("Due on Receipt", 0), ("Net 15", 15), ("Net 30", 30),
        ("Net 45", 45), ("Net 60", 60), ("Net 90", 90),
    };

    /// <summary>Most recent unit price this customer was billed for this product —
    /// shown on the POS like ERP's "Last rate" (catches a mis-keyed offer price).
    /// Null when the customer never bought it.</summary>
    public (decimal UnitPrice, DateTime InvoiceDate)? LastPriceFor(Guid customerId, Guid productId)
    {
        // Invoice ids are loaded first, newest first; the lines are then matched in memory to get
        // each one's invoice date.
        var ids = _ctx.SalesInvoices.Where(i => i.CustomerId == customerId)
            .OrderByDescending(i => i.InvoiceDate)
            .Select(i => new { i.Id, i.InvoiceDate }).ToList();
        if (ids.Count == 0) return null;

        var last = _ctx.SalesLines
            .Where(l => l.ProductId == productId && ids.Select(i => i.Id).Contains(l.InvoiceId))
            .ToList()
            .Join(ids, l => l.InvoiceId, i => i.Id,
                (l, i) => new { l.UnitPrice, i.InvoiceDate })
            .OrderByDescending(x => x.InvoiceDate)
            .FirstOrDefault();

        // Null means either no invoices for this customer or none holding this product.
        return last is null ? null : (last.UnitPrice, last.InvoiceDate);
    }

    /// <summary>Load one posted invoice with its lines for printing or view.</summary>
    public SalesInvoice? WithLines(Guid id)
    {
        var inv = _ctx.SalesInvoices.FirstOrDefault(i => i.Id == id);
        if (inv is null) return null;
        // Lines are loaded in a separate query and assigned here, not loaded with Include.
        inv.Lines = _ctx.SalesLines.Where(l => l.InvoiceId == id).ToList();
        return inv;
    }

    /// <summary>Sum of unpaid balances across all invoices — the amount customers
    /// still owe (AR). Approximate: derived from AmountPaid per invoice.</summary>
    public decimal OutstandingTotal()
        => _ctx.SalesInvoices.AsEnumerable().Sum(i => i.GrandTotal - i.AmountPaid);

    /// <summary>Unpaid invoices whose due date has passed, oldest first.
    /// Filtered in memory: Balance/IsOverdue are model members the SQL provider can't translate.</summary>
    public List<SalesInvoice> Overdue(int take = 100)
        => _ctx.SalesInvoices.ToList()
            .Where(i => i.IsOverdue)
            .OrderBy(i => i.DueDate)
            .Take(take)
            .ToList();

    /// <summary>Sum of overdue unpaid balances (same basis as <see cref="OutstandingTotal"/>).</summary>
    public decimal OverdueTotal()
        => _ctx.SalesInvoices.ToList()
            .Where(i => i.IsOverdue)
            .Sum(i => i.GrandTotal - i.AmountPaid);
}

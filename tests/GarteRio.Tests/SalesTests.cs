/*
 * Exercises the sales services against a real SQLite book from TestBook. Each test sets up
 * products, customers and stock through the services, then posts sales, documents, returns or
 * payments. Most tests then reopen the file with book.Open() so the assertions read what was
 * saved. Stock costing is checked through cost layers and movements, and money through invoice
 * totals and the customer ledger balance. Each document type numbers from 000001 in a fresh book.
 */
using GarteRio.Core;
using GarteRio.Services;

namespace GarteRio.Tests;

/// <summary>Sales → New Sale, quotations/orders/delivery notes, returns, receipts and statements.</summary>
public class SalesTests
{
    [Fact]
    public void CashSale_IssuesStockFifo_RecordsThePayment_AndLeavesTheCustomerOwingNothing()
    {
        using var book = new TestBook();
        var stock = new StockService(book.Ctx);
        var p = book.Product("W1", 10.5m);
        // Two layers, 3 at 2 and 5 at 3, so 8 are on hand before the sale.
        stock.Receive(p.Id, 3, 2m, "batch 1");
        stock.Receive(p.Id, 5, 3m, "batch 2");
        var c = book.Customer("Acme");
        var sales = new SalesService(book.Ctx);
        var cart = new List<CartLine> { new() { Product = p, Quantity = 4 } };

        // Four units at 10.5, tax-inclusive at the product's default 5%, give 42 gross, 40 net and
        // 2 tax; paying 42 settles it.
        var inv = sales.PostSale(cart, c, 42m, PaymentMethod.Cash, pricesIncludeTax: true, decimals: 2);

        Assert.Equal(("INV-000001", DocumentStatus.Posted), (inv.Number, inv.Status));
        Assert.Equal((40m, 2m, 42m), (inv.Subtotal, inv.TaxTotal, inv.GrandTotal));
        using var read = book.Open();
        Assert.Equal(4m, new StockService(read).GetOnHand(p.Id));
        // FIFO empties the 3-unit layer at 2 first and takes 1 from the layer at 3, leaving 0 and
        // 4.
        Assert.Equal(new[] { 0m, 4m }, read.CostLayers.OrderBy(l => l.UnitCost).Select(l => l.RemainingQty).ToList());
        var issue = read.StockMovements.Single(m => m.Type == StockMovementType.SaleOut);
        // The issue cost is the blend (3×2 + 1×3) / 4 = 2.25, and the quantity is stored as
        // negative against the invoice number.
        Assert.Equal((-4m, 2.25m, inv.Number), (issue.Quantity, issue.UnitCost, issue.Reference));
        var pay = read.Payments.Single();
        Assert.Equal(("RCV-000001", 42m, inv.Id), (pay.Number, pay.Amount, pay.AllocatedInvoiceId));
        Assert.Equal(0m, new CustomerService(read).Balance(c.Id));
        Assert.Single(read.SalesLines.Where(l => l.InvoiceId == inv.Id));
    }

    [Fact]
    public void AFailedSale_WritesNothing_AndAutoNumbersSkipATypedNumber()
    {
        using var book = new TestBook();
        var p = book.Product("W1", 10.5m);
        new StockService(book.Ctx).Receive(p.Id, 5, 2m);
        var sales = new SalesService(book.Ctx);
        // The second line has quantity 0, which rejects the whole sale.
        var cart = new List<CartLine> { new() { Product = p, Quantity = 2 }, new() { Product = book.Product("W2", 5m), Quantity = 0 } };

        Assert.Throws<ArgumentException>(() => sales.PostSale(cart, null, 21m, PaymentMethod.Cash, true, 2));
        // Nothing from the rejected attempt persists: there is no invoice and stock is still 5, so
        // the valid first line was not half-posted.
        using (var read = book.Open())
            Assert.Equal((0, 5m), (read.SalesInvoices.Count(), new StockService(read).GetOnHand(p.Id)));

        cart.RemoveAt(1);
        // A typed number one ahead of the counter.
        sales.PostSale(cart, null, 21m, PaymentMethod.Cash, true, 2, number: "INV-000002");
        var next = sales.PostSale(cart, null, 21m, PaymentMethod.Cash, true, 2);

        // The next automatic number steps past the typed one instead of colliding with it.
        Assert.Equal("INV-000003", next.Number);
        using var after = book.Open();
        // Two sales of 2 leave 1 of the 5 received, all in the single layer.
        Assert.Equal((1m, 1m), (new StockService(after).GetOnHand(p.Id), after.CostLayers.Single().RemainingQty));
    }

    [Fact]
    public void CreditSale_DebitsTheUnpaidPart_AndDatesItsDueDayByTheTerms()
    {
        using var book = new TestBook();
        var p = book.Product("W1", 10.5m, track: false);
        var c = book.Customer("Acme");
        var date = new DateTime(2026, 3, 1);

        // Two units at 10.5 total 21, and only 5 is paid.
        var inv = new SalesService(book.Ctx).PostSale(new[] { new CartLine { Product = p, Quantity = 2 } }, c, 5m,
            PaymentMethod.Cash, true, 2, termDays: 30, invoiceDate: date);

        // The due date is the invoice date plus the 30 term days.
        Assert.Equal(new DateTime(2026, 3, 31), inv.DueDate);
        var debit = book.Ctx.CustomerLedger.Single();
        // Only the unpaid 16 reaches the ledger, as an invoice debit.
        Assert.Equal((LedgerEntryType.Invoice, 16m, inv.Number), (debit.Type, debit.Debit, debit.Reference));
        Assert.Equal(16m, new CustomerService(book.Ctx).Balance(c.Id));
        // The product was made with track: false, so no stock movement is written.
        Assert.Empty(book.Ctx.StockMovements);
        Assert.Equal(16m, new SalesService(book.Ctx).OverdueTotal());
    }

    [Fact]
    public void BillDiscount_IsSpreadOverTheLinesBeforeTax()
    {
        using var book = new TestBook();
        var a = book.Product("A", 30m, tax: 0, track: false);
        var b = book.Product("B", 70m, tax: 0, track: false);
        var sales = new SalesService(book.Ctx);

        // The 10 off a 100 bill is split by line value: 30/100 × 10 = 3 and 70/100 × 10 = 7.
        var inv = sales.PostSale(new[] { new CartLine { Product = a }, new CartLine { Product = b } }, null, 90m,
            PaymentMethod.Cash, true, 2, billDiscount: 10m);

        Assert.Equal(new[] { 3m, 7m }, inv.Lines.Select(l => l.Discount));
        Assert.Equal((90m, 10m), (inv.GrandTotal, inv.BillDiscount));

        var taxed = book.Product("T", 100m, tax: 5, track: false);
        // With tax-exclusive prices the 10.5 bill discount lands as 10 on the line (10.5 / 1.05),
        // and tax is then 5% of the 90 left.
        var excl = sales.PostSale(new[] { new CartLine { Product = taxed } }, null, 94.5m,
            PaymentMethod.Cash, pricesIncludeTax: false, 2, billDiscount: 10.5m);
        Assert.Equal(10m, excl.Lines[0].Discount);
        Assert.Equal((90m, 4.5m, 94.5m), (excl.Subtotal, excl.TaxTotal, excl.GrandTotal));
    }

    [Fact]
    public void AmountOnlyBill_TaxesTheTypedTotal_AndAnEmptyCartWithoutOneIsRefused()
    {
        using var book = new TestBook();
        var sales = new SalesService(book.Ctx);

        // With no lines, the typed 105 less the 5 discount leaves 100 gross, which splits at 5%
        // into 100 / 1.05 = 95.24 net and 4.76 tax.
        var inv = sales.PostSale(new List<CartLine>(), null, 100m, PaymentMethod.Cash, true, 2,
            amountOnlyTotal: 105m, amountOnlyTaxRate: 5m, billDiscount: 5m);

        Assert.True(inv.IsAmountOnly);
        Assert.Equal((95.24m, 4.76m, 100m), (inv.Subtotal, inv.TaxTotal, inv.GrandTotal));
        Assert.Empty(book.Ctx.SalesLines);
        // An empty cart without an amount-only total has nothing to post.
        Assert.Throws<InvalidOperationException>(() =>
            sales.PostSale(new List<CartLine>(), null, 0m, PaymentMethod.Cash, true, 2));
    }

    [Fact]
    public void LastPrice_IsTheNewestPriceThisCustomerPaidForTheProduct()
    {
        using var book = new TestBook();
        var p = book.Product("W1", 10m, track: false);
        var c = book.Customer("Acme");
        var sales = new SalesService(book.Ctx);
        // PriceOverride replaces the product's sale price of 10 on the line.
        sales.PostSale(new[] { new CartLine { Product = p, PriceOverride = 9m } }, c, 9m, PaymentMethod.Cash, true, 2,
            invoiceDate: new DateTime(2026, 1, 5));
        sales.PostSale(new[] { new CartLine { Product = p, PriceOverride = 8m } }, c, 8m, PaymentMethod.Cash, true, 2,
            invoiceDate: new DateTime(2026, 2, 5));

        // The February sale at 8 is the newer of the two.
        Assert.Equal((8m, new DateTime(2026, 2, 5)), sales.LastPriceFor(c.Id, p.Id));
        // A customer with no sales of the product gets null, not zero.
        Assert.Null(sales.LastPriceFor(book.Customer("Other").Id, p.Id));
    }

    [Fact]
    public void QuoteToOrderToDeliveryToInvoice_IssuesStockOnce_AndRefusesASecondConversion()
    {
        using var book = new TestBook();
        var p = book.Product("W1", 10.5m);
        var stock = new StockService(book.Ctx);
        stock.Receive(p.Id, 10, 4m);
        var c = book.Customer("Acme");
        var docs = new SalesDocumentService(book.Ctx);

        var quote = docs.Create(DocumentType.Quote, c, new[] { new CartLine { Product = p, Quantity = 2 } }, true, 2);
        var order = (SalesDocument)docs.Convert(quote, DocumentType.SalesOrder, c, 0m, PaymentMethod.Cash, 2);
        // The delivery note is where the 2 units leave stock: 10 becomes 8.
        var note = (SalesDocument)docs.Convert(order, DocumentType.DeliveryNote, c, 0m, PaymentMethod.Cash, 2);
        Assert.Equal(8m, stock.GetOnHand(p.Id));
        // Invoicing from the note passes its GrandTotal as the amount paid.
        var inv = (SalesInvoice)docs.Convert(note, DocumentType.SalesInvoice, c, note.GrandTotal, PaymentMethod.Cash, 2);

        Assert.Equal(("QT-000001", "SO-000001", "DN-000001"), (quote.Number, order.Number, note.Number));
        // Still 8, because the invoice does not issue stock the note already issued.
        Assert.Equal(8m, stock.GetOnHand(p.Id));
        Assert.Equal(21m, inv.GrandTotal);
        Assert.Equal((SalesDocStatus.Converted, inv.Id), (note.Status, note.ConvertedToId));
        // The quote was already converted into the order, so a second conversion throws.
        Assert.Throws<InvalidOperationException>(() => docs.Convert(quote, DocumentType.SalesInvoice, c, 0m, PaymentMethod.Cash, 2));

        var direct = docs.Create(DocumentType.Quote, c, new[] { new CartLine { Product = p, Quantity = 3 } }, true, 2);
        // A quote that skips the delivery note issues its 3 units when invoiced, leaving 5.
        docs.Convert(direct, DocumentType.SalesInvoice, c, 0m, PaymentMethod.Cash, 2);
        Assert.Equal(5m, stock.GetOnHand(p.Id));
    }

    [Fact]
    public void SalesReturn_RestocksAtCost_CreditsTheCustomer_UnlessRefunded()
    {
        using var book = new TestBook();
        var p = book.Product("W1", 10.5m, cost: 4m);
        var c = book.Customer("Acme", opening: 50m);
        var returns = new SalesReturnService(book.Ctx);

        // The first return is a credit of 2 at 10.5 = 21 with an invoice reference; the second is
        // a refund of 1 with no reference.
        var credit = returns.Post(new[] { new ReturnLineInput { Product = p, Quantity = 2 } }, c, false, "INV-000009", true, 2);
        var refund = returns.Post(new[] { new ReturnLineInput { Product = p, Quantity = 1 } }, c, true, null, true, 2);

        Assert.Equal(("SR-000001", 21m), (credit.Number, credit.GrandTotal));
        Assert.Equal("SR-000002", refund.Number);
        // Both returns restock: 2 + 1 = 3.
        Assert.Equal(3m, new StockService(book.Ctx).GetOnHand(p.Id));
        // Returned units go back at the product's purchase price of 4.
        Assert.All(book.Ctx.CostLayers, l => Assert.Equal(4m, l.UnitCost));
        var note = book.Ctx.CustomerLedger.Single(e => e.Type == LedgerEntryType.CreditNote);
        Assert.Equal((21m, credit.Number), (note.Credit, note.Reference));
        // Opening 50 less the 21 credit note; the refunded return writes no credit entry.
        Assert.Equal(29m, new CustomerService(book.Ctx).Balance(c.Id));
        // A return with no lines is refused.
        Assert.Throws<InvalidOperationException>(() => returns.Post(Array.Empty<ReturnLineInput>(), c, false, null, true, 2));
    }

    [Fact]
    public void ReceivePayment_CreditsTheCustomer_AndRefusesZero()
    {
        using var book = new TestBook();
        var c = book.Customer("Acme", opening: 100m);
        var customers = new CustomerService(book.Ctx);
        var payments = new PaymentService(book.Ctx);

        var pay = payments.Receive(c, 40m, PaymentMethod.Mobile, note: "part");

        // Opening 100 less the 40 received.
        Assert.Equal(("RCV-000001", 60m), (pay.Number, customers.Balance(c.Id)));
        Assert.Equal(40m, book.Ctx.CustomerLedger.Single(e => e.Type == LedgerEntryType.Payment).Credit);
        // Zero is rejected, and the balance stays at 60.
        Assert.Throws<ArgumentException>(() => payments.Receive(c, 0m, PaymentMethod.Cash));
        Assert.Equal(60m, customers.Balance(c.Id));
    }

    [Fact]
    public void Statement_OpensWithEarlierEntries_RunsTheBalance_AndCloses()
    {
        using var book = new TestBook();
        var c = book.Customer("Acme", opening: 100m);
        var today = DateTime.UtcNow.Date;
        // Moves the opening-balance entry 10 days back so it falls before the 5-day window and
        // becomes the statement's opening figure.
        book.Ctx.CustomerLedger.Single().EntryDate = today.AddDays(-10);
        book.Ctx.SaveChanges();
        var p = book.Product("W1", 50m, tax: 0, track: false);
        // A 50 sale, tax 0 and nothing paid, goes wholly on account.
        new SalesService(book.Ctx).PostSale(new[] { new CartLine { Product = p } }, c, 0m, PaymentMethod.Credit, true, 2);
        new PaymentService(book.Ctx).Receive(c, 30m, PaymentMethod.Cash);

        var st = new CustomerService(book.Ctx).Statement(c.Id, today.AddDays(-5), today);

        Assert.Equal(100m, st.Opening);
        // Running balance: 100 + 50 = 150, then 150 − 30 = 120.
        Assert.Equal(new[] { 150m, 120m }, st.Rows.Select(r => r.Balance));
        Assert.Equal((120m, 50m, 30m), (st.Closing, st.TotalDebit, st.TotalCredit));
    }
}

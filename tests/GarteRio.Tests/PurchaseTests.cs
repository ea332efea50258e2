/*
 * Posts purchase documents through the services on a new TestBook and checks document numbers,
 * stock, cost layers and the supplier balance. Entries receive stock and credit the supplier for
 * the unpaid part, orders hold no stock until converted once into an entry, returns take stock out
 * and debit the supplier unless refunded, and payments debit it.
 */
using GarteRio.Core;
using GarteRio.Services;

namespace GarteRio.Tests;

/// <summary>Purchase → entry, order, return, payment out and suppliers.</summary>
public class PurchaseTests
{
    [Fact]
    public void PurchaseEntry_ReceivesStockAtTaxExclusiveCost_AndCreditsTheSupplierForTheUnpaidPart()
    {
        using var book = new TestBook();
        var p = book.Product("W1", 15m);
        var s = book.Supplier("Gulf");
        var cart = new[] { new PurchaseCartLine { Product = p, Quantity = 10, UnitCost = 10.5m } };

        var doc = new PurchaseService(book.Ctx).PostEntry(s, cart, 50m, PaymentMethod.Cash, true, 2, "SUP-77");

        // Entry numbers are PE- plus six digits; 10 × 10.5 = 105.
        Assert.Equal(("PE-000001", 105m, true), (doc.Number, doc.GrandTotal, doc.StockReceived));
        Assert.Equal(10m, new StockService(book.Ctx).GetOnHand(p.Id));
        // The layer cost is 10, which is the 10.5 price with its 0.5 of tax removed.
        Assert.Equal(10m, book.Ctx.CostLayers.Single().UnitCost);
        var credit = book.Ctx.SupplierLedger.Single();
        // Only the unpaid 105 − 50 = 55 is credited; the 50 paid is recorded as a payment out.
        Assert.Equal((LedgerEntryType.Invoice, 55m), (credit.Type, credit.Credit));
        Assert.Equal(("PAY-000001", 50m), (book.Ctx.PaymentsOut.Single().Number, book.Ctx.PaymentsOut.Single().Amount));
        Assert.Equal(55m, new SupplierService(book.Ctx).Balance(s.Id));
    }

    [Fact]
    public void PurchaseOrder_HoldsNoStock_UntilConvertedOnce_IntoAnEntry()
    {
        using var book = new TestBook();
        var p = book.Product("W1", 15m);
        var s = book.Supplier("Gulf");
        var purchases = new PurchaseService(book.Ctx);

        var order = purchases.CreateOrder(s, new[] { new PurchaseCartLine { Product = p, Quantity = 4, UnitCost = 10.5m } }, true, 2);
        // The order gets a PO- number but moves no stock.
        Assert.Equal(("PO-000001", 0m), (order.Number, new StockService(book.Ctx).GetOnHand(p.Id)));

        var entry = purchases.ConvertOrderToEntry(order, s, 0m, PaymentMethod.Credit, 2);

        // Conversion posts an entry of 4 × 10.5 = 42 that receives the stock and, with nothing
        // paid, credits all 42.
        Assert.Equal(("PE-000001", 42m), (entry.Number, entry.GrandTotal));
        Assert.Equal(4m, new StockService(book.Ctx).GetOnHand(p.Id));
        Assert.Equal((SalesDocStatus.Converted, entry.Id), (order.Status, order.ConvertedToId));
        Assert.Equal(42m, new SupplierService(book.Ctx).Balance(s.Id));
        // A converted order cannot be converted again, and an entry is not an order; only one
        // entry exists.
        Assert.Throws<InvalidOperationException>(() => purchases.ConvertOrderToEntry(order, s, 0m, PaymentMethod.Credit, 2));
        Assert.Throws<InvalidOperationException>(() => purchases.ConvertOrderToEntry(entry, s, 0m, PaymentMethod.Credit, 2));
        Assert.Single(purchases.List(DocumentType.PurchaseEntry));
    }

    [Fact]
    public void PurchaseReturn_TakesStockOut_AndDebitsTheSupplier_UnlessRefunded()
    {
        using var book = new TestBook();
        var p = book.Product("W1", 15m);
        var s = book.Supplier("Gulf", opening: 100m);
        // Receiving five at 10 gives the returns stock to take.
        new StockService(book.Ctx).Receive(p.Id, 5, 10m);
        var returns = new PurchaseReturnService(book.Ctx);

        // Two are returned without a refund, then one with a refund.
        var note = returns.Post(new[] { new PurchaseReturnInput { Product = p, Quantity = 2, UnitCost = 10.5m } }, s, false, true, 2);
        returns.Post(new[] { new PurchaseReturnInput { Product = p, Quantity = 1, UnitCost = 10.5m } }, s, true, true, 2);

        Assert.Equal(("PR-000001", 21m), (note.Number, note.GrandTotal));
        // 5 − 2 − 1 = 2 remain, taken out as ReturnOut movements.
        Assert.Equal(2m, new StockService(book.Ctx).GetOnHand(p.Id));
        Assert.Equal(StockMovementType.ReturnOut, book.Ctx.StockMovements.First(m => m.Quantity < 0).Type);
        // Only the unrefunded 2 × 10.5 = 21 is debited: 100 − 21 = 79.
        Assert.Equal(79m, new SupplierService(book.Ctx).Balance(s.Id));
        // A return with no lines is refused.
        Assert.Throws<InvalidOperationException>(() => returns.Post(Array.Empty<PurchaseReturnInput>(), s, false, true, 2));
    }

    [Fact]
    public void PaymentOut_DebitsTheSupplier_AndRefusesZero()
    {
        using var book = new TestBook();
        var s = book.Supplier("Gulf", opening: 500m);
        var payments = new PaymentOutService(book.Ctx);

        var pay = payments.Pay(s, 200m, PaymentMethod.BankTransfer, "May");

        // 500 − 200 = 300.
        Assert.Equal(("PAY-000001", 300m), (pay.Number, new SupplierService(book.Ctx).Balance(s.Id)));
        Assert.Throws<ArgumentException>(() => payments.Pay(s, 0m, PaymentMethod.Cash));
    }

    [Fact]
    public void SupplierOpeningBalance_PostsOwedAsCreditAndAdvanceAsDebit()
    {
        using var book = new TestBook();
        var suppliers = new SupplierService(book.Ctx);

        var owed = book.Supplier("Gulf", opening: 500m);
        var advance = book.Supplier("Alpha", opening: -200m);
        book.Supplier("Zero");

        // The 500 owed posts as a credit and the −200 as a debit; a zero opening posts nothing,
        // hence two opening entries.
        Assert.Equal(500m, suppliers.Balance(owed.Id));
        Assert.Equal(-200m, suppliers.Balance(advance.Id));
        Assert.Equal(2, book.Ctx.SupplierLedger.Count(e => e.Type == LedgerEntryType.OpeningBalance));
        // All lists suppliers by name, including the one with a zero balance.
        Assert.Equal(new[] { "Alpha", "Gulf", "Zero" }, suppliers.All(activeOnly: true).Select(x => x.Name));
    }
}

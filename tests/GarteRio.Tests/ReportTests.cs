/*
 * Seeds one small book through the posting services, then checks each report, the CSV export, the
 * VAT and corporate-tax figures and profit and loss against numbers traced from those postings
 * over a yesterday-to-today period.
 */
using GarteRio.Core;
using GarteRio.Services;

namespace GarteRio.Tests;

/// <summary>Reports, tax returns and P&amp;L over one small book posted through the services.</summary>
public class ReportTests
{
    /// <summary>
    /// Computed once when the class loads, on the UTC calendar.
    /// </summary>
    private static readonly DateTime From = DateTime.UtcNow.Date.AddDays(-1), To = DateTime.UtcNow.Date;

    /// <summary>
    /// A purchase of 10 A on credit (63), a credit sale of 2 A + 1 zero-rated Z to Acme (41), a cash
    /// sale of 1 A (10.50), a credit-note return of 1 A from Acme, a refunded purchase return of 1 A,
    /// rent of 100 + 5 tax and 20 received from Acme.
    /// </summary>
    private static TestBook Seed()
    {
        var book = new TestBook();
        var a = book.Product("A", 10.5m, cost: 6m);
        // Saved so that A, left at 7 on hand, falls under its reorder level.
        a.ReorderLevel = 10;
        new ProductService(book.Ctx).Update(a);
        var z = book.Product("Z", 20m, tax: 0, track: false);
        var acme = book.Customer("Acme");
        var gulf = book.Supplier("Gulf");
        new PurchaseService(book.Ctx).PostEntry(gulf, new[] { new PurchaseCartLine { Product = a, Quantity = 10, UnitCost = 6.3m } },
            0m, PaymentMethod.Credit, true, 2);
        var sales = new SalesService(book.Ctx);
        sales.PostSale(new[] { new CartLine { Product = a, Quantity = 2 }, new CartLine { Product = z } }, acme, 0m, PaymentMethod.Credit, true, 2);
        sales.PostSale(new[] { new CartLine { Product = a } }, null, 10.5m, PaymentMethod.Cash, true, 2);
        new SalesReturnService(book.Ctx).Post(new[] { new ReturnLineInput { Product = a } }, acme, false, "INV-000001", true, 2);
        new PurchaseReturnService(book.Ctx).Post(new[] { new PurchaseReturnInput { Product = a, UnitCost = 6.3m } }, gulf, true, true, 2);
        new ExpenseService(book.Ctx).Add(new Expense { Category = "Rent", Amount = 100m, TaxAmount = 5m });
        new PaymentService(book.Ctx).Receive(acme, 20m, PaymentMethod.Cash);
        return book;
    }

    [Fact]
    public void EveryReport_ReadsTheBook_AndExportsAsCsv()
    {
        using var book = Seed();
        var r = new ReportService(book.Ctx);

        var sales = r.SalesReport(From, To);
        // Acme's sale of 2 × 10.5 + 20 = 41 was unpaid when posted; the cash sale's 10.5 was paid
        // in full.
        Assert.Equal(new[] { (41m, 41m), (10.5m, 0m) }, sales.Select(x => (x.Total, x.Balance)));
        Assert.Equal((63m, 63m), (r.PurchaseReport(From, To).Single().Total, r.PurchaseReport(From, To).Single().Balance));
        Assert.Equal(("Credit note", 10.5m), (r.SalesReturnReport(From, To).Single().Mode, r.SalesReturnReport(From, To).Single().Total));
        Assert.Equal("Cash refund", r.PurchaseReturnReport(From, To).Single().Mode);
        // 41 − 10.5 credit note − 20 received leaves 10.5, all of it current.
        Assert.Equal(("Acme", 10.5m), (r.ReceivablesAgeing(DateTime.UtcNow).Single().PartyName, r.ReceivablesAgeing(DateTime.UtcNow).Single().Current));
        // The refunded purchase return leaves Gulf's 63 untouched.
        Assert.Equal(63m, r.PayablesAgeing(DateTime.UtcNow).Single().Total);
        Assert.Equal(new[] { ("Acme", 41m), ("Cash Customer", 10.5m) }, r.SaleByCustomer(From, To).Select(x => (x.Name, x.Total)));
        Assert.Equal(("Gulf", 1), (r.PurchaseBySupplier(From, To).Single().Name, r.PurchaseBySupplier(From, To).Single().Count));
        // A's 3 units add up to 31.5 at the tax-inclusive price.
        Assert.Equal(new[] { (3m, 31.5m), (1m, 20m) }, r.ItemWiseSales(From, To).Select(x => (x.Quantity, x.Amount)));
        // 31.5 − 3 × 6 = 13.5; Z's 20 has no cost set against it.
        Assert.Equal(new[] { ("Item Z", 20m), ("Item A", 13.5m) }, r.ItemWiseProfit(From, To).Select(x => (x.Name, x.Profit)));
        Assert.Equal(new[] { ("Supplier", 63m), ("Customer", 10.5m) }, r.AllPartiesOutstanding().Select(x => (x.Kind, x.Amount)));
        Assert.Equal(("Rent", 105m), (r.ExpenseByCategory(From, To).Single().Name, r.ExpenseByCategory(From, To).Single().Total));
        Assert.Equal("EXP-00001", r.ExpenseTransactions(From, To).Single().Ref);
        var cash = r.Cashflow(From, To);
        // Money in is the 10.5 cash sale plus the 20 received, with the purchase-return refund not
        // counted; the expense goes out with its tax, so 30.5 − 105 = −74.5.
        Assert.Equal((30.5m, 0m, 105m, -74.5m), (cash.MoneyIn, cash.SupplierOut, cash.ExpenseOut, cash.Net));
        // 10 bought − 3 sold + 1 returned in − 1 returned out = 7, and 7 × 6 = 42.
        Assert.Equal((7m, 42m), (r.StockValuation().Single().OnHand, r.TotalStockValue()));
        Assert.Equal(2, r.StockLevel().Count);
        Assert.Equal("A", r.LowStock().Single().Sku);

        var csv = ReportExporter.ToCsv(sales).Split(Environment.NewLine);
        Assert.Equal("Date,Number,Customer,Subtotal,Tax,Total,Paid,Balance", csv[0]);
        Assert.EndsWith(",INV-000001,Acme,40,1,41,0,41", csv[1]);
        // A field with a comma or quote is wrapped in quotes with inner quotes doubled; an empty
        // list gives an empty string with no header.
        Assert.Equal("Line,Amount\r\n\"a,\"\"b\"\"\",1.5\r\n".ReplaceLineEndings(), ReportExporter.ToCsv(new[] { new { Line = "a,\"b\"", Amount = 1.5m } }));
        Assert.Equal("", ReportExporter.ToCsv(Array.Empty<object>()));
    }

    [Fact]
    public void VatReturn_AndCorporateTax_ComeFromThePostedDocuments()
    {
        using var book = Seed();
        var tax = new TaxService(book.Ctx);

        var vat = tax.VatReturn(From, To);

        // Standard-rated sales are A's 20 + 10 net with 1.5 tax; Z's 20 is zero-rated.
        Assert.Equal((30m, 1.5m, 20m), (vat.StandardSalesNet, vat.OutputTax, vat.ZeroRatedSalesNet));
        Assert.Equal((10m, 0.5m), (vat.SalesReturnNet, vat.SalesReturnTax));
        Assert.Equal((60m, 3m, 6m, 0.3m), (vat.StandardPurchaseNet, vat.InputTax, vat.PurchaseReturnNet, vat.PurchaseReturnTax));
        // (1.5 − 0.5) − (3 − 0.3) = −1.7.
        Assert.Equal(-1.7m, vat.NetPayable);

        var ct = tax.CorporateTax(From, To, otherExpenses: 10m, threshold: 0m, ratePercent: 9m);
        // Revenue is 50 − 10 returned = 40, and cost is 3 × 6 − 6 returned = 12; only the 10
        // passed as other expenses is deducted, leaving 18, and 9% of that is 1.62.
        Assert.Equal((40m, 12m, 18m, 1.62m), (ct.Revenue, ct.Cogs, ct.TaxableIncome, ct.TaxDue));

        // An amount-only bill of 21 at 5% adds 20 net and 1 of tax.
        new SalesService(book.Ctx).PostSale(new List<CartLine>(), null, 21m, PaymentMethod.Cash, true, 2, amountOnlyTotal: 21m, amountOnlyTaxRate: 5m);
        var withBill = tax.VatReturn(From, To);
        Assert.Equal((50m, 2.5m), (withBill.StandardSalesNet, withBill.OutputTax));
    }

    [Fact]
    public void ProfitLoss_NetsReturnsAndExpensesForThePeriodOnly()
    {
        using var book = Seed();
        var r = new ReportService(book.Ctx);

        var pl = r.ProfitLoss(From, To);

        // Cost here is 54, which equals net purchases of 60 − 6; expenses are 100 without their
        // tax, so −14 − 100 = −114.
        Assert.Equal((40m, 54m, -14m, 100m, -114m), (pl.Revenue, pl.Cogs, pl.GrossProfit, pl.Expenses, pl.NetProfit));
        Assert.Equal(new[] { ("Rent", 100m) }, pl.ExpenseByCategory);
        // A period a year earlier holds none of the postings.
        Assert.Equal(0m, r.ProfitLoss(From.AddYears(-1), To.AddYears(-1)).Revenue);
    }
}

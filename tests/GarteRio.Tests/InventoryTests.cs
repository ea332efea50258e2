/*
 * Runs the inventory, expense and cheque services against a new TestBook in each test and checks
 * what they store: SKU rules and soft deletes, stock movements, on-hand quantity and valuation,
 * expense numbers and category totals, and the ledger effects of cheque status changes.
 */
using GarteRio.Core;
using GarteRio.Services;

namespace GarteRio.Tests;

/// <summary>Inventory → products, categories, stock, adjustments; Expenses; Cheques.</summary>
public class InventoryTests
{
    [Fact]
    public void Products_NeedAUniqueSku_AndDeletingHidesButKeepsTheSku()
    {
        using var book = new TestBook();
        var products = new ProductService(book.Ctx);
        var p = products.Add(new Product { Sku = "A1", Name = "Pen", Barcode = "629100" });
        var q = products.Add(new Product { Sku = "B1", Name = "Ink" });

        // A whitespace-only SKU is an argument error; a duplicate SKU, on add or on update, is an
        // invalid operation.
        Assert.Throws<ArgumentException>(() => products.Add(new Product { Sku = " ", Name = "Blank" }));
        Assert.Throws<InvalidOperationException>(() => products.Add(new Product { Sku = "A1", Name = "Copy" }));
        q.Sku = "A1";
        Assert.Throws<InvalidOperationException>(() => products.Update(q));
        Assert.Equal(p.Id, products.FindByBarcode("629100")?.Id);

        // Delete hides the product from All, yet SkuExists still finds A1, so the SKU stays taken.
        products.Delete(p);

        Assert.DoesNotContain(products.All(), x => x.Id == p.Id);
        Assert.True(products.SkuExists("A1"));
    }

    [Fact]
    public void Categories_ListByName_AndDeleteSoftly()
    {
        using var book = new TestBook();
        var categories = new CategoryService(book.Ctx);
        // The name is stored trimmed, and All lists categories sorted by name.
        categories.Add(" Stationery ");
        var drinks = categories.Add("Drinks", "مشروبات");

        Assert.Equal(new[] { "Drinks", "Stationery" }, categories.All().Select(c => c.Name));
        categories.Delete(drinks);
        Assert.Equal(new[] { "Stationery" }, categories.All().Select(c => c.Name));
    }

    [Fact]
    public void StockAdjustment_InOutAndOpening_AndTheRegisterFlagsLowStock()
    {
        using var book = new TestBook();
        var stock = new StockService(book.Ctx);
        var p = book.Product("A1", 5m);
        p.ReorderLevel = 10;
        new ProductService(book.Ctx).Update(p);
        book.Product("S1", 5m, track: false);

        stock.Adjust(p.Id, 5, 2m, "count");
        stock.Adjust(p.Id, -2, 0m, "damaged");
        // A zero adjustment records no movement, as the list of three movement types below shows.
        stock.Adjust(p.Id, 0, 0m, "nothing");
        stock.SetOpeningBalance(p.Id, 4, 3m);

        // 5 − 2 + 4 = 7.
        Assert.Equal(7m, stock.GetOnHand(p.Id));
        Assert.Equal(new[] { StockMovementType.AdjustIn, StockMovementType.AdjustOut, StockMovementType.OpeningBalance },
            book.Ctx.StockMovements.AsEnumerable().OrderBy(m => m.CreatedUtc).Select(m => m.Type));
        // 18 is the 3 left of the first 5 at cost 2, which is 6, plus the opening 4 × 3 = 12.
        Assert.Equal(18m, stock.GetStockValue(p.Id));
        // 7 is under A1's reorder level of 10; the untracked S1 is neither listed nor valued.
        Assert.Equal(new[] { "A1" }, stock.GetLowStock().Select(r => r.Sku));
        Assert.Equal(18m, stock.GetTotalStockValue());
        Assert.Throws<ArgumentException>(() => stock.Receive(p.Id, 0, 1m));
    }

    [Fact]
    public void Expenses_AreNumbered_GroupedByCategory_AndDeleted()
    {
        using var book = new TestBook();
        var expenses = new ExpenseService(book.Ctx);
        var day = new DateTime(2026, 4, 10);
        var rent = expenses.Add(new Expense { ExpenseDate = day, Category = "Rent", Amount = 1000m, TaxAmount = 50m });
        expenses.Add(new Expense { ExpenseDate = day, Category = "Fuel / Transport", Amount = 100m, Method = PaymentMethod.Other });
        expenses.Add(new Expense { ExpenseDate = day, Category = "Fuel / Transport", Amount = 60m });

        Assert.Equal("EXP-00001", rent.Number);
        // Category totals include tax: Rent is 1000 + 50 = 1050, and the two fuel expenses are 100
        // + 60 = 160.
        Assert.Equal(new[] { ("Rent", 1050m), ("Fuel / Transport", 160m) },
            expenses.ByCategory(day.AddDays(-1), day.AddDays(1)));

        expenses.Delete(rent.Id);

        Assert.Equal(160m, expenses.Total(day.AddDays(-1), day.AddDays(1)));
        Assert.Equal(2, expenses.Recent().Count);
        // Numbers are not reused after a delete: the fourth expense gets 00004 although only two
        // remain.
        Assert.Equal("EXP-00004", expenses.Add(new Expense { ExpenseDate = day, Amount = 5m }).Number);
    }

    [Fact]
    public void ClearingACheque_PostsToThePartyLedger_BouncingReversesIt_AndDisallowedMovesAreRefused()
    {
        using var book = new TestBook();
        var c = book.Customer("Acme", opening: 500m);
        var s = book.Supplier("Gulf", opening: 300m);
        var cheques = new ChequeService(book.Ctx);
        var customers = new CustomerService(book.Ctx);
        var received = cheques.Add(new Cheque { Direction = ChequeDirection.Receivable, PartyId = c.Id, ChequeNumber = "100", Amount = 500m });
        var issued = cheques.Add(new Cheque { Direction = ChequeDirection.Payable, PartyId = s.Id, ChequeNumber = "200", Amount = 300m });

        // Clearing applies the 500 against Acme's 500 opening, so the balance becomes 0 and
        // LedgerPosted is set.
        cheques.ChangeStatus(received, ChequeStatus.Deposited);
        cheques.ChangeStatus(received, ChequeStatus.Cleared);
        Assert.Equal((0m, true), (customers.Balance(c.Id), received.LedgerPosted));
        // Bouncing from Cleared restores the 500 and clears the flag.
        cheques.ChangeStatus(received, ChequeStatus.Bounced);
        Assert.Equal((500m, false), (customers.Balance(c.Id), received.LedgerPosted));
        // A payable cheque may go straight from Pending to Cleared, which pays Gulf's 300 down to
        // 0.
        cheques.ChangeStatus(issued, ChequeStatus.Cleared);
        Assert.Equal(0m, new SupplierService(book.Ctx).Balance(s.Id));

        // Bounced to Cancelled is refused, and the status stays as it was.
        Assert.Throws<InvalidOperationException>(() => cheques.ChangeStatus(received, ChequeStatus.Cancelled));
        Assert.Equal(ChequeStatus.Bounced, received.Status);
    }

    [Fact]
    public void PdcRegister_ListsPendingAndDepositedChequesByDueDate()
    {
        using var book = new TestBook();
        var cheques = new ChequeService(book.Ctx);
        var today = DateTime.Today;
        Cheque Add(string no, int dueIn) => cheques.Add(new Cheque { ChequeNumber = no, Amount = 10m, DueDate = today.AddDays(dueIn) });
        Add("late", -3);
        cheques.ChangeStatus(Add("deposited", 2), ChequeStatus.Deposited);
        cheques.ChangeStatus(Add("cleared", 1), ChequeStatus.Cleared);
        cheques.ChangeStatus(Add("cancelled", 1), ChequeStatus.Cancelled);
        Add("later", 30);

        // Cleared and cancelled cheques drop out; the rest come back ordered by due date: −3, +2,
        // +30.
        var due = cheques.DueRegister();

        Assert.Equal(new[] { "late", "deposited", "later" }, due.Select(c => c.ChequeNumber));
        // Only the cheque 3 days past due is overdue.
        Assert.Equal(new[] { true, false, false }, due.Select(c => ChequeRules.IsOverdue(c.DueDate, c.Status, today)));
    }
}

/*
 * Runs two test books as two devices against an in-process sync server, each syncing through
 * HttpSyncTransport with a shared tenant and its own cursor file. Rows posted on one device are
 * pushed, then pulled by the other. Later steps check that an edit, stock costing and a deletion
 * carry across.
 */
using GarteRio.Core;
using GarteRio.Services;
using GarteRio.Sync;

namespace GarteRio.Tests;

/// <summary>Settings → Sync now on two devices, through HttpSyncTransport and the sync server stand-in.</summary>
public class SyncTests
{
    [Fact]
    public async Task TwoDevices_ExchangeRowsThroughTheServer_AndTheNewerEditWins()
    {
        // Port 0 lets the OS choose a free port, and the real address is read from server.Urls
        // after the start.
        await using var server = SyncServer.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await server.StartAsync();
        var url = server.Urls.Single();
        var tenant = Guid.NewGuid();
        using var a = new TestBook();
        using var b = new TestBook();
        // Builds a fresh SyncService on each call, so anything carried between syncs comes from
        // the book or the cursor file.
        SyncService Device(TestBook book, string id) =>
            new(book.Ctx, new HttpSyncTransport(url, tenant, "DEMO-KEY-123"), Path.Combine(book.Dir, "garterio.sync.cursor"), id);

        var p = a.Product("W1", 10.5m, track: false);
        new SalesService(a.Ctx, "A").PostSale(new[] { new CartLine { Product = p, Quantity = 2 } }, null, 21m, PaymentMethod.Cash, true, 2);
        var pushedA = await Device(a, "A").SyncAsync();
        // A page size of 3 makes B fetch the four rows over more than one page.
        var pulledB = await Device(b, "B").SyncAsync(pageSize: 3);

        Assert.Equal(4, pushedA.Pushed);
        Assert.Equal(4, pulledB.Pulled);
        Assert.Equal("W1", b.Ctx.Products.Single().Sku);
        Assert.Equal(21m, b.Ctx.SalesInvoices.Single().GrandTotal);
        Assert.Single(b.Ctx.SalesLines);
        // The watermark reached is stored in the cursor file as text.
        Assert.Equal(pulledB.Watermark.ToString(), File.ReadAllText(Path.Combine(b.Dir, "garterio.sync.cursor")));

        p.Name = "Water 1L";
        new ProductService(a.Ctx, "A").Update(p);
        await Device(a, "A").SyncAsync();
        var again = await Device(b, "B").SyncAsync();

        // Only the renamed product travels, and B has nothing new to push.
        Assert.Equal((0, 1), (again.Pushed, again.Pulled));
        Assert.True(again.Watermark > pulledB.Watermark);
        using (var readB = b.Open()) Assert.Equal("Water 1L", readB.Products.Single().Name);
        var idle = await Device(b, "B").SyncAsync();
        // A sync with nothing new leaves the watermark where it was.
        Assert.Equal((0, 0, again.Watermark), (idle.Pushed, idle.Pulled, idle.Watermark));

        var q = a.Product("W2", 10.5m);
        new StockService(a.Ctx, "A").Receive(q.Id, 5, 4m);
        await Device(a, "A").SyncAsync();
        await Device(b, "B").SyncAsync();
        new SalesService(b.Ctx, "B").PostSale(new[] { new CartLine { Product = b.Ctx.Products.Single(x => x.Sku == "W2"), Quantity = 2 } },
            null, 21m, PaymentMethod.Cash, true, 2);
        // B costs its sale from the layer received on A at 4.
        Assert.Equal(4m, b.Ctx.StockMovements.Single(m => m.Type == StockMovementType.SaleOut).UnitCost);
        await Device(b, "B").SyncAsync();
        await Device(a, "A").SyncAsync();
        // On A, the 5 received less the 2 sold on B leave 3 at 4 = 12.
        using (var readA = a.Open()) Assert.Equal(12m, new StockService(readA).GetStockValue(q.Id));

        var rent = new ExpenseService(a.Ctx, "A").Add(new Expense { Category = "Rent", Amount = 100m });
        await Device(a, "A").SyncAsync();
        await Device(b, "B").SyncAsync();
        new ExpenseService(a.Ctx, "A").Delete(rent.Id);
        await Device(a, "A").SyncAsync();
        await Device(b, "B").SyncAsync();
        // The delete made on A also removes the expense on B.
        Assert.Empty(new ExpenseService(b.Ctx).Recent());
    }
}

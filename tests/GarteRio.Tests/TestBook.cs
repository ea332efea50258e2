using GarteRio.Core;
using GarteRio.Data;
using GarteRio.Services;
using Microsoft.Data.Sqlite;

namespace GarteRio.Tests;

/// <summary>A real SQLite file in its own temp folder, prepared the way App.OnStartup prepares garterio.db.</summary>
internal sealed class TestBook : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("garterio-").FullName;
    public string DbPath => Path.Combine(Dir, "garterio.db");
    public GarteRioContext Ctx { get; }

    public TestBook() => Ctx = Open();

    /// <summary>A second context on the same file, to read back what was saved.</summary>
    public GarteRioContext Open()
    {
        var ctx = new GarteRioContext(DbPath);
        SchemaManager.EnsureReady(ctx);
        return ctx;
    }

    public Product Product(string sku, decimal price, decimal tax = 5m, decimal? cost = null, bool track = true) =>
        new ProductService(Ctx).Add(new Product { Sku = sku, Name = "Item " + sku, SalePrice = price, TaxRate = tax, PurchasePrice = cost, TrackStock = track });

    public Customer Customer(string name, decimal opening = 0m) =>
        new CustomerService(Ctx).Add(new Customer { Name = name, OpeningBalance = opening });

    public Supplier Supplier(string name, decimal opening = 0m) =>
        new SupplierService(Ctx).Add(new Supplier { Name = name, OpeningBalance = opening });

    public void Dispose()
    {
        Ctx.Dispose();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, recursive: true); } catch (IOException) { }
    }
}

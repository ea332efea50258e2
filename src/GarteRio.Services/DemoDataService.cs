/*
 * Seeds a small demo catalog (two categories, two products), one customer and one supplier through
 * the shared context, only when the Products table is empty. Every row is added first and written
 * by one final save.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using GarteRio.Core;
using GarteRio.Data;

namespace GarteRio.Services;

/// <summary>Seeds a small demo catalog and customers when the DB is empty.</summary>
public class DemoDataService
{
    private readonly GarteRioContext _ctx;
    public DemoDataService(GarteRioContext ctx) => _ctx = ctx;

    public void Load()
    {
        // Only Products is checked, so seeding runs whenever it has no rows, whatever the other
        // tables hold.
        if (_ctx.Products.Any()) return;

        var general = new Category { Name = "General", NameAr = "عام" };
        var beverages = new Category { Name = "Beverages", NameAr = "مشروبات" };
        _ctx.Categories.AddRange(general, beverages);

        _ctx.Products.AddRange(
            new Product
            {
                Sku = "P-1001", Name = "Water 500ml", NameAr = "ماء",
                CategoryId = beverages.Id,
                SalePrice = 1.50m, PurchasePrice = 0.80m, TaxRate = 5, ReorderLevel = 24
            },
            new Product
            {
                Sku = "P-1002", Name = "Notebook A5", NameAr = "دفتر",
                CategoryId = general.Id,
                SalePrice = 6.00m, PurchasePrice = 3.20m, TaxRate = 5, ReorderLevel = 10
            });

        _ctx.Customers.Add(new Customer
        {
            Name = "Walk-in Trade Co", Phone = "050-0000000", CreditLimit = 5000m
        });
        _ctx.Suppliers.Add(new Supplier { Name = "Gulf Wholesale LLC", Phone = "04-0000000" });

        // Nothing reaches the database before this call, which writes all the added rows together.
        _ctx.SaveChanges();
    }
}

/*
 * Manages the product catalog and checks that the SKU is unique before each add or update. Lookup
 * by barcode returns only active products, while lookup by SKU returns any product. Delete sets
 * the deleted flag and calls Touch rather than removing the row.
 */
using Microsoft.EntityFrameworkCore;
using GarteRio.Core;
using GarteRio.Data;

namespace GarteRio.Services;

public class ProductService
{
    private readonly GarteRioContext _ctx;
    private readonly string _deviceId;

    public ProductService(GarteRioContext ctx, string deviceId = "local") { _ctx = ctx; _deviceId = deviceId; }

    public List<Product> All(bool activeOnly = false) =>
        _ctx.Products.Where(p => !activeOnly || p.IsActive).OrderBy(p => p.Name).ToList();

    /// <summary>
    /// When several active products share a barcode, which one is returned depends on the query.
    /// </summary>
    public Product? FindByBarcode(string barcode) =>
        _ctx.Products.FirstOrDefault(p => p.Barcode == barcode && p.IsActive);

    public Product? FindBySku(string sku) => _ctx.Products.FirstOrDefault(p => p.Sku == sku);

    /// <summary>
    /// excludeId lets Update skip the product's own row, so keeping the same SKU is not counted as
    /// a clash.
    /// </summary>
    public bool SkuExists(string sku, Guid? excludeId = null) =>
        _ctx.Products.Any(p => p.Sku == sku && (excludeId == null || p.Id != excludeId));

    public Product Add(Product p)
    {
        // A null, empty or whitespace SKU is rejected; the SKU is compared as given, without
        // trimming.
        if (string.IsNullOrWhiteSpace(p.Sku)) throw new ArgumentException("SKU is required");
        if (SkuExists(p.Sku)) throw new InvalidOperationException($"SKU '{p.Sku}' already exists");
        p.DeviceId = _deviceId;
        _ctx.Products.Add(p);
        _ctx.SaveChanges();
        return p;
    }

    public void Update(Product p)
    {
        // Update checks only for a clash with another product's SKU.
        if (SkuExists(p.Sku, p.Id)) throw new InvalidOperationException($"SKU '{p.Sku}' already exists");
        p.Touch(_deviceId);
        _ctx.SaveChanges();
    }

    public void Delete(Product p)
    {
        p.IsDeleted = true;
        p.Touch(_deviceId);
        _ctx.SaveChanges();
    }
}

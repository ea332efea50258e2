namespace GarteRio.Core;

/// <summary>
/// A sellable/purchasable item. Stock on hand and value are derived elsewhere
/// (sum of <see cref="StockMovement"/>, sum of open <see cref="CostLayer"/> value)
/// via <see cref="InventoryCalculator"/> — the product row itself is never
/// overwritten with a stored stock number.
/// </summary>
public class Product : SyncEntity
{
    /// <summary>Unique SKU.</summary>
    public string Sku { get; set; } = "";
    public string? Barcode { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Secondary-language (Urdu/Arabic) name.</summary>
    public string? NameAr { get; set; }
    public Guid? CategoryId { get; set; }
    public string Unit { get; set; } = "PCS";
    /// <summary>Tax-inclusive or exclusive per <c>CompanySettings.PricesIncludeTax</c>.</summary>
    public decimal SalePrice { get; set; }
    /// <summary>
    /// This is optional. Realised cost comes from CostLayer unit costs, not from this field.
    /// </summary>
    public decimal? PurchasePrice { get; set; }
    /// <summary>Per-product VAT/sales-tax rate (e.g. 5, 15, 18, or 0 for
    /// exempt/nil-rated). Defaults to 5.</summary>
    public decimal TaxRate { get; set; } = 5m;
    /// <summary>Authority-issued tax code (e.g. India HSN/SAC, Pakistan PCT),
    /// free text and optional.</summary>
    public string? HsnSacCode { get; set; }
    /// <summary>False = service/non-stock item (no stock tracking).</summary>
    public bool TrackStock { get; set; } = true;
    /// <summary>
    /// A product counts as low stock when OnHand is at or below this value, so the default of 0
    /// flags products with zero or negative stock.
    /// </summary>
    public decimal ReorderLevel { get; set; }
    public bool IsActive { get; set; } = true;
}

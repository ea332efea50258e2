namespace GarteRio.Core;

/// <summary>
/// A derived snapshot of one product's stock position — never persisted back
/// to the products table; stock-on-hand is always derived from movements, not
/// stored as a field.
/// </summary>
public sealed class StockRow
{
    public Guid ProductId { get; init; }
    /// <summary>Natural identifier shown in stock/product lists and search — not to be confused with <see cref="ProductId"/>, the database identity this row is keyed by.</summary>
    public string Sku { get; init; } = "";
    public string Name { get; init; } = "";
    public string Unit { get; init; } = "PCS";
    public decimal OnHand { get; init; }
    public decimal ReorderLevel { get; init; }
    /// <summary>Value of this product's OPEN FIFO cost layers (<c>RemainingQty</c> &gt; 0), at each layer's own unit cost. 0 for a product with no open layers.</summary>
    public decimal StockValue { get; init; }
    /// <summary>True when <see cref="OnHand"/> is at or below <see cref="ReorderLevel"/>. Always false when <see cref="TracksStock"/> is false.</summary>
    public bool IsLowStock { get; init; }
    public bool TracksStock { get; init; }
}

/// <summary>
/// Stock positions and totals — <b>derived, never stored</b>. Stock on hand =
/// sum of <c>StockMovement.Quantity</c> over that product's non-deleted movements
/// (which already carry their correct sign); stock value = sum of
/// <c>RemainingQty * UnitCost</c> over that product's open (not-deleted,
/// <c>RemainingQty</c> &gt; 0) FIFO cost layers.
/// </summary>
public static class InventoryCalculator
{
    /// <summary>Stock on hand for one product: signed sum of that product's non-deleted movements. Negative is allowed (oversell) — it is not clamped to zero.</summary>
    public static decimal OnHand(IEnumerable<StockMovement> movementsForProduct) =>
        movementsForProduct.Where(m => !m.IsDeleted).Sum(m => m.Quantity);

    /// <summary>Stock value for one product: sum of <c>RemainingQty * UnitCost</c> over its open (<c>RemainingQty</c> &gt; 0, not-deleted) FIFO cost layers. 0 for a product with no open layers.</summary>
    public static decimal StockValue(IEnumerable<CostLayer> layersForProduct) =>
        layersForProduct.Where(l => !l.IsDeleted && l.RemainingQty > 0m)
            .Sum(l => l.RemainingQty * l.UnitCost);

    /// <summary>
    /// One <see cref="StockRow"/> per product (including non-stock/service
    /// items, flagged via <see cref="StockRow.TracksStock"/>).
    /// </summary>
    public static List<StockRow> BuildRows(IEnumerable<Product> products, IEnumerable<StockMovement> allMovements, IEnumerable<CostLayer> allLayers)
    {
        // Deleted rows are filtered here and again inside OnHand and StockValue; both filters are
        // harmless. A product with no movements or layers gets an empty lookup group, which gives
        // 0.
        var movementsByProduct = allMovements.Where(m => !m.IsDeleted).ToLookup(m => m.ProductId);
        var layersByProduct = allLayers.Where(l => !l.IsDeleted).ToLookup(l => l.ProductId);
        var rows = new List<StockRow>();
        // Deleted products get no row, even if they still have movements.
        foreach (var product in products.Where(p => !p.IsDeleted))
        {
            var onHand = OnHand(movementsByProduct[product.Id]);
            var stockValue = StockValue(layersByProduct[product.Id]);
            rows.Add(new StockRow
            {
                ProductId = product.Id,
                Sku = product.Sku, Name = product.Name, Unit = product.Unit,
                OnHand = onHand, ReorderLevel = product.ReorderLevel,
                StockValue = stockValue,
                TracksStock = product.TrackStock,
                IsLowStock = product.TrackStock && onHand <= product.ReorderLevel,
            });
        }
        return rows;
    }

    /// <returns><see cref="StockRow"/>s currently flagged <see cref="StockRow.IsLowStock"/> — taken from <see cref="BuildRows"/>' output rather than recomputed.</returns>
    public static List<StockRow> LowStock(IEnumerable<StockRow> rows) => rows.Where(r => r.IsLowStock).ToList();

    /// <returns>Sum of every row's <see cref="StockRow.StockValue"/>.</returns>
    public static decimal TotalStockValue(IEnumerable<StockRow> rows) =>
        rows.Sum(r => r.StockValue);
}

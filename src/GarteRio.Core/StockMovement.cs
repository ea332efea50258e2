namespace GarteRio.Core;

/// <summary>Append-only inventory movement. Stock on hand = sum of <see cref="Quantity"/> over all of a product's (not-deleted) movements.</summary>
public class StockMovement : SyncEntity
{
    public Guid ProductId { get; set; }
    /// <summary>
    /// The sign of Quantity alone decides the direction; this Type is not read by
    /// InventoryCalculator.
    /// </summary>
    public StockMovementType Type { get; set; }
    /// <summary>Signed quantity: positive adds to stock, negative takes it out; <see cref="InventoryCalculator"/> sums it as is.</summary>
    public decimal Quantity { get; set; }
    /// <summary>Unit cost for this movement.</summary>
    public decimal UnitCost { get; set; }
    public DateTime MovementDate { get; set; } = DateTime.UtcNow;
    /// <summary>Human-readable reference to the source document, e.g. "Sale #000012 / line 3", "Opening stock".</summary>
    public string? Reference { get; set; }
    /// <summary>Free-text note, e.g. the reason an adjustment/damage/theft was taken.</summary>
    public string? Reason { get; set; }
}

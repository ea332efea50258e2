namespace GarteRio.Core;

/// <summary>
/// One purchase batch of a product, for FIFO costing. <see cref="OriginalQty"/>
/// is what was bought; <see cref="RemainingQty"/> is what hasn't been sold yet
/// (or written off). See <see cref="FifoCalculator"/> for the allocation logic.
/// </summary>
public class CostLayer : SyncEntity
{
    public Guid ProductId { get; set; }
    public decimal OriginalQty { get; set; }
    /// <summary>
    /// This should stay between 0 and OriginalQty. Layers at 0 are skipped by both FifoCalculator
    /// and StockValue.
    /// </summary>
    public decimal RemainingQty { get; set; }
    /// <summary>
    /// Stock value for the layer is RemainingQty multiplied by UnitCost. Example: 4 left at 2.50 is
    /// worth 10.00.
    /// </summary>
    public decimal UnitCost { get; set; }
    public DateTime PurchasedUtc { get; set; } = DateTime.UtcNow;
    /// <summary>Free-text pointer back to the source of this layer.</summary>
    public string? SourceReference { get; set; }
}

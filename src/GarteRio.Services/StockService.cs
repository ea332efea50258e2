/*
 * Tracks stock per product: quantity on hand is the sum of signed movement quantities, and stock
 * value comes from the cost layers that still hold stock. Receive adds a positive movement and a
 * new cost layer. Issue draws layers down oldest first and posts a negative movement priced at the
 * average unit cost. Adjust and SetOpeningBalance go through Receive or Issue with their own
 * movement types. Each posting saves straight away.
 */
using GarteRio.Core;
using GarteRio.Data;

namespace GarteRio.Services;

public class StockService
{
    private readonly GarteRioContext _ctx;
    private readonly string _deviceId;
    public StockService(GarteRioContext ctx, string deviceId = "local") { _ctx = ctx; _deviceId = deviceId; }

    /// <summary>
    /// ToList pulls the quantities into memory before Sum, so the total is taken client-side, and a
    /// product with no movements gives 0.
    /// </summary>
    public decimal GetOnHand(Guid productId)
        => _ctx.StockMovements.Where(m => m.ProductId == productId).Select(m => m.Quantity).ToList().Sum();

    /// <summary>
    /// Layers 3 @ 10 and 2 @ 12 give 30 + 24 = 54; layers already used up are left out.
    /// </summary>
    public decimal GetStockValue(Guid productId)
        => _ctx.CostLayers.Where(c => c.ProductId == productId && c.RemainingQty > 0)
              .Select(c => c.RemainingQty * c.UnitCost).ToList().Sum();

    /// <summary>
    /// A product that does not track stock is never low, and stock exactly at the reorder level
    /// counts as low.
    /// </summary>
    public bool IsLowStock(Product p) => p.TrackStock && GetOnHand(p.Id) <= p.ReorderLevel;

    /// <summary>Post a stock receipt (opening balance / purchase / return).</summary>
    public void Receive(Guid productId, decimal qty, decimal unitCost, string? reference = null,
        StockMovementType type = StockMovementType.PurchaseIn)
    {
        // Zero or negative quantities are rejected before anything is added.
        if (qty <= 0) throw new ArgumentException("Quantity must be positive", nameof(qty));
        // The movement and its matching layer carry the same quantity and cost, and the single
        // SaveChanges below stores both together.
        _ctx.StockMovements.Add(new StockMovement { ProductId = productId, Type = type, Quantity = qty, UnitCost = unitCost, Reference = reference, DeviceId = _deviceId });
        _ctx.CostLayers.Add(new CostLayer { ProductId = productId, OriginalQty = qty, RemainingQty = qty, UnitCost = unitCost, SourceReference = reference, DeviceId = _deviceId });
        _ctx.SaveChanges();
    }

    /// <summary>Issue (sell) stock FIFO. Returns total cost of goods sold.</summary>
    public decimal Issue(Guid productId, decimal qty, string? reference = null, StockMovementType type = StockMovementType.SaleOut)
    {
        if (qty <= 0) throw new ArgumentException("Quantity must be positive", nameof(qty));
        // Only layers with stock left are read, oldest purchase first, with creation time breaking
        // ties between layers bought at the same moment.
        var layers = _ctx.CostLayers.Where(c => c.ProductId == productId && c.RemainingQty > 0)
                         .OrderBy(c => c.PurchasedUtc).ThenBy(c => c.CreatedUtc).ToList();
        var consumption = FifoCalculator.Consume(layers, qty);
        var cost = FifoCalculator.TotalCost(consumption);
        foreach (var t in consumption)
        {
            // The layer is changed through the loaded list, so SaveChanges writes the new
            // remaining quantity.
            var layer = layers.First(l => l.Id == t.LayerId);
            layer.RemainingQty -= t.QtyTaken;
            layer.Touch(_deviceId);
        }
        // The movement stores the average unit cost: taking 3 @ 10 and 2 @ 12 costs 54 for 5
        // units, so UnitCost is 10.8.
        _ctx.StockMovements.Add(new StockMovement { ProductId = productId, Type = type, Quantity = -qty,
            UnitCost = qty > 0 ? cost / qty : 0, Reference = reference, DeviceId = _deviceId });
        _ctx.SaveChanges();
        return cost;
    }

    /// <summary>Quantity adjustment (stock take). Positive adds at the given cost; negative issues FIFO.</summary>
    public void Adjust(Guid productId, decimal signedQty, decimal unitCost, string reason)
    {
        // A zero difference records nothing.
        if (signedQty == 0) return;
        // A negative count is flipped before issuing, so -4 issues 4 units under AdjustOut.
        if (signedQty > 0) Receive(productId, signedQty, unitCost, reason, StockMovementType.AdjustIn);
        else Issue(productId, -signedQty, reason, StockMovementType.AdjustOut);
    }

    /// <summary>Set opening balance.</summary>
    public void SetOpeningBalance(Guid productId, decimal qty, decimal unitCost)
        => Receive(productId, qty, unitCost, "Opening Balance", StockMovementType.OpeningBalance);

    /// <summary>
    /// Loads every product, movement and layer into memory and builds the rows from them there.
    /// </summary>
    public List<StockRow> GetStockRows()
    {
        var products = _ctx.Products.ToList();
        var moves = _ctx.StockMovements.ToList();
        var layers = _ctx.CostLayers.ToList();
        return InventoryCalculator.BuildRows(products, moves, layers);
    }

    /// <summary>
    /// Each of these calls loads every row again through GetStockRows.
    /// </summary>
    public List<StockRow> GetLowStock() => InventoryCalculator.LowStock(GetStockRows());
    public decimal GetTotalStockValue() => InventoryCalculator.TotalStockValue(GetStockRows());
}

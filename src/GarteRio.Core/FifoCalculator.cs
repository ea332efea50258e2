namespace GarteRio.Core;

/// <summary>
/// FIFO costing, pure: given a product's open <see cref="CostLayer"/>s (oldest
/// first) and a quantity that needs to leave stock, work out how much to take
/// from each layer and the resulting total cost.
///
/// FIFO ("first in, first out") sells the oldest purchase batches off stock
/// first — the realised cost of a sale is the cost of the batches that left,
/// not the current weighted average.
/// </summary>
public static class FifoCalculator
{
    /// <summary>One consumption step: how much to take from a specific layer.</summary>
    /// <param name="LayerId">The <see cref="CostLayer"/> this step draws from.</param>
    /// <param name="QtyTaken">How much of that layer's remaining quantity this step uses. Always &gt; 0.</param>
    /// <param name="UnitCost">The layer's unit cost — kept per-step so a single consumption that spans multiple layers can record each layer's own cost.</param>
    public readonly record struct Consumption(Guid LayerId, decimal QtyTaken, decimal UnitCost)
    {
        /// <summary>Extended cost of this step: <see cref="QtyTaken"/> × <see cref="UnitCost"/>.</summary>
        public decimal Cost => QtyTaken * UnitCost;
    }

    /// <summary>
    /// Allocates <paramref name="qty"/> against the given layers, oldest first
    /// (the caller is responsible for sorting — this takes any enumerable in
    /// whatever order it's given, but only honours FIFO's meaning if that order
    /// is oldest-first). Layers with nothing remaining are skipped without
    /// emitting a zero-quantity <see cref="Consumption"/>, so the returned list
    /// contains only real, actionable steps.
    /// </summary>
    /// <param name="openLayersOldestFirst">This product's open (<c>RemainingQty &gt; 0</c>) layers, already ordered oldest-first by the caller.</param>
    /// <param name="qty">How much stock needs to leave — must be &gt; 0.</param>
    /// <returns>One <see cref="Consumption"/> per layer actually drawn from, in drawn order.</returns>
    /// <exception cref="ArgumentException"><paramref name="qty"/> is zero/negative — a consumption always moves stock out.</exception>
    public static IReadOnlyList<Consumption> Consume(IEnumerable<CostLayer> openLayersOldestFirst, decimal qty)
    {
        // The check runs before anything is enumerated, so a bad qty throws even when there are no
        // layers.
        if (qty <= 0m) throw new ArgumentException("Quantity must be positive", nameof(qty));
        var steps = new List<Consumption>();
        var remainingQty = qty;
        foreach (var layer in openLayersOldestFirst)
        {
            // Stops early so that layers beyond the one that satisfies the request are never
            // touched.
            if (remainingQty <= 0m) break;
            // Layers that are deleted are not filtered here, so the caller must pass open, live
            // layers only.
            if (layer.RemainingQty <= 0m) continue;
            // Example: layers of 3 @10 and 5 @12 with qty 4 give two steps, 3 @10 and 1 @12, for a
            // total cost of 42.
            var take = Math.Min(layer.RemainingQty, remainingQty);
            steps.Add(new Consumption(layer.Id, take, layer.UnitCost));
            // If the layers run out first, remainingQty stays above zero and the step quantities
            // sum to less than qty. This method does not write back to the layers' RemainingQty.
            remainingQty -= take;
        }
        return steps;
    }

    /// <summary>Sum of every step's <see cref="Consumption.Cost"/> — the total realised cost of the sale this describes. A shortfall (more requested than the layers could supply) is left for the caller to handle.</summary>
    public static decimal TotalCost(IEnumerable<Consumption> consumptions) =>
        consumptions.Sum(c => c.Cost);
}

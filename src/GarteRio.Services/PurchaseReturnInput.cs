/*
 * Holds one product line of a purchase return: the product, a quantity that defaults to 1, and a
 * unit cost.
 */
using GarteRio.Core;

namespace GarteRio.Services;

public class PurchaseReturnInput
{
    public Product Product { get; init; } = null!;
    public decimal Quantity { get; set; } = 1m;
    public decimal UnitCost { get; set; }
}

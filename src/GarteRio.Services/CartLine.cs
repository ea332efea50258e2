namespace GarteRio.Services;

/// <summary>A line on the POS screen.</summary>
public class CartLine
{
    public required GarteRio.Core.Product Product { get; init; }
    public decimal Quantity { get; set; } = 1;
    /// <summary>Per-line discount amount.</summary>
    public decimal Discount { get; set; }
    /// <summary>
    /// The cashier's override wins when set; otherwise the product's sale price is used.
    /// </summary>
    public decimal EffectivePrice => PriceOverride ?? Product.SalePrice;
    /// <summary>
    /// Setting Price always creates an override, even when it equals the sale price.
    /// </summary>
    public decimal Price { get => EffectivePrice; set => PriceOverride = value; }

    /// <summary>Set when the cashier edits the price on the cart — kept with the line.</summary>
    public decimal? PriceOverride { get; set; }
}

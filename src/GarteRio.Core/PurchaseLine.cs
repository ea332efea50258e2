namespace GarteRio.Core;

/// <summary>One item on a purchase order or entry, at the supplier's unit cost.</summary>
public class PurchaseLine : SyncEntity
{
    public Guid DocumentId { get; set; }
    public Guid ProductId { get; set; }
    public string Sku { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal UnitCost { get; set; }
    /// <summary>Whole-line discount amount, not per unit.</summary>
    public decimal Discount { get; set; }
    public decimal TaxRate { get; set; }
    public decimal LineNet { get; set; }
    public decimal LineTax { get; set; }
    public decimal LineTotal { get; set; }
}

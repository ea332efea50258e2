/*
 * One item sent back on a supplier return, tied to that return by ReturnId, carrying the unit cost
 * and tax rate along with the net, tax and total stored for the line.
 */
namespace GarteRio.Core;

/// <summary>One item going back on a <see cref="PurchaseReturn"/>.</summary>
public class PurchaseReturnLine : SyncEntity
{
    public Guid ReturnId { get; set; }
    public Guid ProductId { get; set; }
    public string Sku { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public decimal TaxRate { get; set; }
    public decimal LineNet { get; set; }
    public decimal LineTax { get; set; }
    public decimal LineTotal { get; set; }
}

namespace GarteRio.Core;

/// <summary>One item on a <see cref="SalesInvoice"/>, priced as it was posted.</summary>
public class SalesLine : SyncEntity
{
    public Guid InvoiceId { get; set; }
    public Guid ProductId { get; set; }
    public string Sku { get; set; } = "";
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "PCS";
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>Whole-line discount amount, not per unit.</summary>
    public decimal Discount { get; set; }
    public decimal TaxRate { get; set; }
    public decimal LineNet { get; set; }
    public decimal LineTax { get; set; }
    public decimal LineTotal { get; set; }
}

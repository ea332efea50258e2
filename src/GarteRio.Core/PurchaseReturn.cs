using System.Text.Json.Serialization;

namespace GarteRio.Core;

/// <summary>Return to a supplier — goods out of stock, debit against the supplier ledger.</summary>
public class PurchaseReturn : SyncEntity
{
    public string Number { get; set; } = "";
    public Guid? SupplierId { get; set; }
    public string SupplierName { get; set; } = "";
    public DateTime ReturnDate { get; set; } = DateTime.UtcNow;
    public bool PricesIncludeTax { get; set; } = true;
    public decimal Subtotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrandTotal { get; set; }
    public bool Refunded { get; set; }

    /// <summary>
    /// Excluded from JSON; lines are stored apart from the header.
    /// </summary>
    [JsonIgnore] public List<PurchaseReturnLine> Lines { get; set; } = new();
}

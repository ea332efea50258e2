/*
 * Customer return header with totals and a refunded flag; it refers to the sold invoice by number
 * as text rather than by id.
 */
using System.Text.Json.Serialization;

namespace GarteRio.Core;

/// <summary>Customer return — goods back into stock, credit against customer ledger.</summary>
public class SalesReturn : SyncEntity
{
    public string Number { get; set; } = "";
    public Guid? CustomerId { get; set; }
    public string CustomerName { get; set; } = "Cash Customer";
    public string? OriginalInvoiceNumber { get; set; }
    public DateTime ReturnDate { get; set; } = DateTime.UtcNow;
    public bool PricesIncludeTax { get; set; } = true;
    public decimal Subtotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrandTotal { get; set; }
    public bool Refunded { get; set; }

    /// <summary>
    /// Kept out of JSON, so the serialized return carries no lines.
    /// </summary>
    [JsonIgnore] public List<SalesReturnLine> Lines { get; set; } = new();
}

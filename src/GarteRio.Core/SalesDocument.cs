/*
 * Header for pre-invoice sales documents, tracking status, whether stock left, and links to the
 * source and converted-to documents; lines are kept out of JSON.
 */
using System.Text.Json.Serialization;

namespace GarteRio.Core;

/// <summary>Quote → Sales Order → Delivery Note → Invoice.</summary>
public class SalesDocument : SyncEntity
{
    public DocumentType Type { get; set; }           // Quote | SalesOrder | DeliveryNote
    public string Number { get; set; } = "";
    public Guid? CustomerId { get; set; }
    public string CustomerName { get; set; } = "Cash Customer";
    public DateTime DocumentDate { get; set; } = DateTime.UtcNow;
    public bool PricesIncludeTax { get; set; } = true;
    public decimal Subtotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrandTotal { get; set; }
    public SalesDocStatus Status { get; set; } = SalesDocStatus.Open;
    public bool StockIssued { get; set; }
    public Guid? SourceDocumentId { get; set; }      // what this doc converted from (Order from Quote, etc.)
    public Guid? ConvertedToId { get; set; }
    /// <summary>
    /// Null by default; with ConvertedToId it names both the type and the id of the document this
    /// one became.
    /// </summary>
    public DocumentType? ConvertedToType { get; set; }

    [JsonIgnore] public List<SalesDocLine> Lines { get; set; } = new();
}

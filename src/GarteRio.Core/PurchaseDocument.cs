/*
 * Purchase order, entry or return header with totals, amount paid, and links to the document it
 * came from or became.
 */
using System.Text.Json.Serialization;

namespace GarteRio.Core;

public class PurchaseDocument : SyncEntity
{
    public DocumentType Type { get; set; }          // PurchaseOrder | PurchaseEntry | PurchaseReturn
    public string Number { get; set; } = "";
    public Guid? SupplierId { get; set; }
    public string SupplierName { get; set; } = "";
    public string? SupplierInvoiceNo { get; set; }
    public DateTime DocumentDate { get; set; } = DateTime.UtcNow;
    public bool PricesIncludeTax { get; set; } = true;
    public decimal Subtotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrandTotal { get; set; }
    public decimal AmountPaid { get; set; }
    /// <summary>
    /// Derived, not stored: GrandTotal 1050 with AmountPaid 400 leaves 650.
    /// </summary>
    public decimal Balance => GrandTotal - AmountPaid;
    public PaymentMethod PaymentMethod { get; set; }
    public SalesDocStatus Status { get; set; } = SalesDocStatus.Open;
    public bool StockReceived { get; set; }
    /// <summary>
    /// Together with ConvertedToId, links a document to its source and to its conversion target.
    /// </summary>
    public Guid? SourceDocumentId { get; set; }      // PO → PE
    public Guid? ConvertedToId { get; set; }

    /// <summary>
    /// Excluded from JSON, so the serialized header carries no lines.
    /// </summary>
    [JsonIgnore] public List<PurchaseLine> Lines { get; set; } = new();
}

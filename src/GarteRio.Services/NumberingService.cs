using System.Collections.Generic;
using GarteRio.Core;

namespace GarteRio.Services;

/// <summary>
/// Document numbering: a simple local series with a prefix per document type.
/// </summary>
public class NumberingService
{
    private static readonly Dictionary<DocumentType, string> Prefix = new()
    {
        [DocumentType.Quote] = "QT",
        [DocumentType.SalesOrder] = "SO",
        [DocumentType.DeliveryNote] = "DN",
        [DocumentType.SalesInvoice] = "INV",
        [DocumentType.SalesReturn] = "SR",
        [DocumentType.PurchaseOrder] = "PO",
        [DocumentType.PurchaseEntry] = "PE",
        [DocumentType.PurchaseReturn] = "PR",
        [DocumentType.PaymentIn] = "RCV",
        [DocumentType.PaymentOut] = "PAY",
    };

    /// <summary>Format a sequence number into the final document number.</summary>
    public string Format(DocumentType type, int seq) => $"{Prefix[type]}-{seq:D6}";
}

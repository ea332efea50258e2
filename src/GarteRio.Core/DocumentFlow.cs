/*
 * Encodes the sales conversion chain: which target types a document type may become, that only
 * open documents convert, and that only a delivery-note target issues stock.
 */
namespace GarteRio.Core;

/// <summary>Which conversions between document types are valid.</summary>
public static class DocumentFlow
{
    /// <summary>
    /// Types without an arm, such as SalesInvoice or any purchase type, get an empty list, so
    /// nothing converts from them.
    /// </summary>
    public static IReadOnlyList<DocumentType> AllowedNext(DocumentType from) => from switch
    {
        DocumentType.Quote         => new[] { DocumentType.SalesOrder, DocumentType.DeliveryNote, DocumentType.SalesInvoice },
        DocumentType.SalesOrder    => new[] { DocumentType.DeliveryNote, DocumentType.SalesInvoice },
        DocumentType.DeliveryNote  => new[] { DocumentType.SalesInvoice },
        _                          => Array.Empty<DocumentType>(),
    };

    public static bool CanConvert(SalesDocStatus status) => status == SalesDocStatus.Open;

    public static bool IsValidConversion(DocumentType from, DocumentType to)
        => AllowedNext(from).Contains(to);

    /// <summary>When converting, should stock be issued? Only Delivery Note does.</summary>
    public static bool TargetIssuesStock(DocumentType to) => to == DocumentType.DeliveryNote;
}

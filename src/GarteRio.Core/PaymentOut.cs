/*
 * Record of one payment made to a supplier, with its number, date, amount and method; the supplier
 * may be linked by id or only named.
 */
namespace GarteRio.Core;

/// <summary>Money paid to a supplier.</summary>
public class PaymentOut : SyncEntity
{
    public string Number { get; set; } = "";
    public Guid? SupplierId { get; set; }
    public string SupplierName { get; set; } = "";
    public DateTime PaymentDate { get; set; } = DateTime.UtcNow;
    public decimal Amount { get; set; }
    public PaymentMethod Method { get; set; }
    public string? Note { get; set; }
}

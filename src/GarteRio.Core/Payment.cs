namespace GarteRio.Core;

/// <summary>Money received from a customer (on an invoice, on account, or as advance).</summary>
public class Payment : SyncEntity
{
    public string Number { get; set; } = "";
    public Guid? CustomerId { get; set; }
    public string CustomerName { get; set; } = "";
    public DateTime PaymentDate { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// The amount is recorded as given; this class does not check it against the allocated invoice
    /// balance.
    /// </summary>
    public decimal Amount { get; set; }
    public PaymentMethod Method { get; set; }
    public Guid? AllocatedInvoiceId { get; set; }   // null ⇒ on account / advance
    public string? Note { get; set; }
}

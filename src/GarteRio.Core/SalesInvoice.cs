/*
 * Sales invoice header: totals, payment state, a due date with derived overdue figures, and an
 * amount-only mode without line items.
 */
using System.Text.Json.Serialization;

namespace GarteRio.Core;

public class SalesInvoice : SyncEntity
{
    public string Number { get; set; } = "";
    public Guid? CustomerId { get; set; }                 // null ⇒ walk-in customer
    public string CustomerName { get; set; } = "Cash Customer";
    public DateTime InvoiceDate { get; set; } = DateTime.UtcNow;
    public bool PricesIncludeTax { get; set; } = true;    // GCC retail default
    public decimal Subtotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrandTotal { get; set; }
    public decimal BillDiscount { get; set; }
    public decimal AmountPaid { get; set; }
    public decimal Balance => GrandTotal - AmountPaid;
    public PaymentMethod PaymentMethod { get; set; }
    public DocumentStatus Status { get; set; }

    public int PaymentTermDays { get; set; } = 0;        // e.g. 30 for "Net 30"
    /// <summary>
    /// Defaults to the creation moment, not to InvoiceDate plus PaymentTermDays; nothing here links
    /// the two.
    /// </summary>
    public DateTime DueDate { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Compares dates only, so an invoice due today is not overdue, and one with a zero or negative
    /// balance never is.
    /// </summary>
    public bool IsOverdue =>
        Balance > 0m && DueDate.Date < DateTime.UtcNow.Date;
    /// <summary>
    /// Whole days past due: due on the 1st and checked on the 11th gives 10.
    /// </summary>
    public int DaysOverdue =>
        IsOverdue ? (DateTime.UtcNow.Date - DueDate.Date).Days : 0;

    public string? Salesperson { get; set; }
    public bool IsAmountOnly { get; set; }                // amount-only mode: no line items, just customer + total

    [JsonIgnore] public List<SalesLine> Lines { get; set; } = new();
}

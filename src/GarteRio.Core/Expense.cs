namespace GarteRio.Core;

/// <summary>
/// A general business expense — rent, salary, utilities, petrol, etc — that is
/// NOT inventory purchased to resell.
/// </summary>
public class Expense : SyncEntity
{
    public string Number { get; set; } = "";
    public DateTime ExpenseDate { get; set; } = DateTime.UtcNow;
    public string Category { get; set; } = "General";
    public string? Note { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// This is stored separately and not derived from a rate.
    /// </summary>
    public decimal TaxAmount { get; set; }
    /// <summary>Read-only convenience for callers that don't care about the
    /// net/tax split: what was actually paid out.</summary>
    public decimal Total => Amount + TaxAmount;
    public PaymentMethod Method { get; set; }
    /// <summary>Optional link to an existing supplier party; <see cref="SupplierName"/>
    /// holds the supplier's name, or a free-text payee when no party is linked.</summary>
    public Guid? SupplierId { get; set; }
    /// <summary>
    /// This can hold a payee name even when SupplierId is null.
    /// </summary>
    public string? SupplierName { get; set; }
}

namespace GarteRio.Core;

/// <summary>A party the business buys from; what is owed is the sum of their <see cref="SupplierLedgerEntry"/> rows.</summary>
public class Supplier : SyncEntity
{
    public string Name { get; set; } = "";
    /// <summary>Secondary-language (Urdu/Arabic) name.</summary>
    public string? NameAr { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? TaxRegistrationNumber { get; set; }
    public string? Address { get; set; }
    /// <summary>Posted once as an opening ledger entry when the supplier is added.</summary>
    public decimal OpeningBalance { get; set; }
    public bool IsActive { get; set; } = true;
}

namespace GarteRio.Core;

/// <summary>A party the business sells to; what they owe is the sum of their <see cref="CustomerLedgerEntry"/> rows.</summary>
public class Customer : SyncEntity
{
    public string Name { get; set; } = "";
    /// <summary>Secondary-language (Urdu/Arabic) name.</summary>
    public string? NameAr { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? TaxRegistrationNumber { get; set; }
    public string? Address { get; set; }
    /// <summary>Posted once as an opening ledger entry when the customer is added.</summary>
    public decimal OpeningBalance { get; set; }
    public decimal CreditLimit { get; set; }
    public bool IsActive { get; set; } = true;
}

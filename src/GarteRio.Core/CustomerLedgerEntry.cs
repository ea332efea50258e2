namespace GarteRio.Core;

/// <summary>One posting on a customer's account: debit raises what they owe, credit lowers it.</summary>
public class CustomerLedgerEntry : SyncEntity
{
    public Guid CustomerId { get; set; }
    public DateTime EntryDate { get; set; } = DateTime.UtcNow;
    public LedgerEntryType Type { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    /// <summary>Number of the document behind the posting, e.g. an invoice or receipt number.</summary>
    public string? Reference { get; set; }
}

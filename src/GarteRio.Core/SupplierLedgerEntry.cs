namespace GarteRio.Core;

/// <summary>One posting on a supplier's account: credit raises what is owed, debit lowers it.</summary>
public class SupplierLedgerEntry : SyncEntity
{
    public Guid SupplierId { get; set; }
    public DateTime EntryDate { get; set; } = DateTime.UtcNow;
    public LedgerEntryType Type { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    /// <summary>Number of the document behind the posting, e.g. an entry or payment number.</summary>
    public string? Reference { get; set; }
}

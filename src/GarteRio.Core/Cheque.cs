namespace GarteRio.Core;

/// <summary>
/// A post-dated cheque held against a party — received from a customer, or
/// issued to a supplier. It moves through <see cref="ChequeStatus"/>; see
/// <see cref="ChequeRules"/> for the allowed moves and which of them post to
/// or reverse from the ledger.
/// </summary>
public class Cheque : SyncEntity
{
    public ChequeDirection Direction { get; set; }
    public Guid? PartyId { get; set; }
    public string PartyName { get; set; } = "";
    public string ChequeNumber { get; set; } = "";
    public string? BankName { get; set; }
    /// <summary>Date written on the cheque itself (often postdated — the date it
    /// should be presented, not the date it was physically handed over).</summary>
    public DateTime ChequeDate { get; set; } = DateTime.UtcNow;
    /// <summary>Date the cheque falls due for deposit/presentation.</summary>
    public DateTime DueDate { get; set; } = DateTime.UtcNow;
    public decimal Amount { get; set; }
    public ChequeStatus Status { get; set; }
    /// <summary>True once the ledger posting for this cheque has been written.</summary>
    public bool LedgerPosted { get; set; }
    public string? Reference { get; set; }
    public string? Note { get; set; }

    /// <summary>True if <see cref="ChequeDate"/> is still in the future relative
    /// to <paramref name="today"/>.</summary>
    public bool IsPostDated(DateTime today) => ChequeDate.Date > today.Date;
}

namespace GarteRio.Core;

/// <summary>
/// Rules for a cheque's status lifecycle.
///
/// Pending may move to Deposited, Cleared, Bounced or Cancelled; Deposited to
/// Cleared or Bounced; Cleared only to Bounced; a Bounced cheque may be
/// deposited again or cleared; Cancelled has no further moves. Only a move
/// INTO Cleared posts to the ledger (<see cref="CausesLedgerPost"/>), and only
/// a move OUT of Cleared reverses it (<see cref="CausesLedgerReversal"/>).
/// </summary>
public static class ChequeRules
{
    /// <summary>
    /// Every status a cheque may move INTO from its current status.
    /// </summary>
    public static IReadOnlyList<ChequeStatus> AllowedNext(ChequeStatus status) => status switch
    {
        ChequeStatus.Pending =>
        [
            ChequeStatus.Deposited,
            ChequeStatus.Cleared,
            ChequeStatus.Bounced,
            ChequeStatus.Cancelled,
        ],
        ChequeStatus.Deposited => [ChequeStatus.Cleared, ChequeStatus.Bounced],
        ChequeStatus.Cleared => [ChequeStatus.Bounced],
        ChequeStatus.Bounced => [ChequeStatus.Deposited, ChequeStatus.Cleared],
        _ => Array.Empty<ChequeStatus>(),
    };

    /// <summary>
    /// Cancelled and any unlisted status get an empty list, so every move from them is refused.
    /// Moving a cheque to its own status is never allowed.
    /// </summary>
    public static bool CanTransition(ChequeStatus from, ChequeStatus to)
        => AllowedNext(from).Contains(to);

    /// <summary>
    /// True when the ledger posting must be applied by this transition (a
    /// cheque moving into Cleared from any other status).
    /// </summary>
    public static bool CausesLedgerPost(ChequeStatus from, ChequeStatus to)
        => to == ChequeStatus.Cleared && from != ChequeStatus.Cleared;

    /// <summary>True when the ledger posting a CLEARED transition previously
    /// applied must now be reversed — the cheque is leaving Cleared.</summary>
    public static bool CausesLedgerReversal(ChequeStatus from, ChequeStatus to)
        => from == ChequeStatus.Cleared && to != ChequeStatus.Cleared;

    /// <summary>True if the cheque's due date falls on or before
    /// <paramref name="today"/> plus <paramref name="days"/> — used for
    /// "upcoming"/"overdue" cheque lists.</summary>
    public static bool IsDueWithin(DateTime dueDate, DateTime today, int days)
        => dueDate.Date <= today.AddDays(days).Date;

    /// <summary>True if the cheque is still pending or deposited and its due
    /// date has already passed as of <paramref name="today"/>.</summary>
    public static bool IsOverdue(DateTime dueDate, ChequeStatus status, DateTime today)
        => (status == ChequeStatus.Pending || status == ChequeStatus.Deposited)
            && dueDate.Date < today.Date;
}

/*
 * Credits minus debits over entries not soft-deleted, the mirror of the customer ledger; no
 * entries gives zero.
 */
namespace GarteRio.Core;

public static class SupplierLedgerCalculator
{
    /// <summary>Positive = business owes the supplier.</summary>
    public static decimal Balance(IEnumerable<SupplierLedgerEntry> entries)
    {
        var live = entries.Where(e => !e.IsDeleted).ToList();
        return live.Sum(e => e.Credit) - live.Sum(e => e.Debit);
    }
}

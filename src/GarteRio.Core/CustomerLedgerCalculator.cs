/*
 * Debits minus credits over entries not soft-deleted; positive means the customer owes, and no
 * entries gives zero.
 */
namespace GarteRio.Core;

public static class CustomerLedgerCalculator
{
    /// <summary>Positive = customer owes the business.</summary>
    public static decimal Balance(IEnumerable<CustomerLedgerEntry> entries)
    {
        var live = entries.Where(e => !e.IsDeleted).ToList();
        return live.Sum(e => e.Debit) - live.Sum(e => e.Credit);
    }
}

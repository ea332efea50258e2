namespace GarteRio.Core;

/// <summary>
/// One unsettled charge (an invoice's total or a debit-note's total), dated.
/// A party's charges are FIFO-allocated against their payments and adjustments
/// to work out which portion is still in each aging bucket.
/// </summary>
public readonly record struct Charge(DateTime Date, decimal Amount);

/// <summary>Aged balance, split across the standard 0-30 / 31-60 / 61-90 / 90+ buckets.</summary>
public sealed class AgeingResult
{
    public decimal Days0_30 { get; set; }
    public decimal Days31_60 { get; set; }
    public decimal Days61_90 { get; set; }
    public decimal Days90Plus { get; set; }
    public decimal Total => Days0_30 + Days31_60 + Days61_90 + Days90Plus;
}

/// <summary>One party's position in an aging report.</summary>
public sealed class AgeingRow
{
    public string PartyName { get; set; } = "";
    public decimal Current { get; set; }
    public decimal Days31_60 { get; set; }
    public decimal Days61_90 { get; set; }
    public decimal Days90Plus { get; set; }
    public decimal Total { get; set; }
}

/// <summary>
/// AR/AP aging — decides how much of each party's outstanding is current, 31-60,
/// 61-90, or 90+ days old.
///
/// Aging is an approximation: settlements are allocated FIFO against the
/// party's charges, oldest first, rather than matched to specific invoices.
/// </summary>
public static class AgeingCalculator
{
    /// <summary>
    /// FIFO-allocates <paramref name="totalSettlement"/> (all payments received/made
    /// plus credit/debit adjustments, net) oldest-charge-first, then buckets what
    /// is left by how long each remaining portion has been outstanding.
    /// </summary>
    public static AgeingResult Age(IEnumerable<Charge> charges, decimal totalSettlement, DateTime asOf)
    {
        // Charges of zero or less are dropped before allocation, so a credit entry can never eat
        // into the settlement. The sort is by date, so charges on the same day keep their input
        // order.
        var ordered = charges.Where(c => c.Amount > 0m).OrderBy(c => c.Date).ToList();
        var remainingSettlement = totalSettlement;
        var result = new AgeingResult();

        foreach (var charge in ordered)
        {
            // A settlement of zero or less never reduces a charge. Example: charges of 100 and 50
            // with a settlement of 120 leave the first fully paid and 30 unpaid on the second.
            var applied = Math.Min(charge.Amount, remainingSettlement);
            // Anything left over once every charge is paid is dropped; overpayment does not show
            // as a negative bucket.
            remainingSettlement -= applied;
            var unpaid = charge.Amount - applied;
            if (unpaid <= 0m) continue;

            // Time of day is ignored on both sides. A charge dated after asOf gives negative days
            // and lands in the 0-30 bucket.
            var days = (asOf.Date - charge.Date.Date).Days;
            // The bounds are inclusive: 30 days is still current, 31 goes to 31-60, and 91 or more
            // goes to 90+.
            if (days <= 30) result.Days0_30 += unpaid;
            else if (days <= 60) result.Days31_60 += unpaid;
            else if (days <= 90) result.Days61_90 += unpaid;
            else result.Days90Plus += unpaid;
        }

        return result;
    }

    /// <summary>
    /// Total is copied from the computed sum, so the row's buckets and Total agree when the row is
    /// built.
    /// </summary>
    public static AgeingRow ToRow(string partyName, AgeingResult a) => new()
    {
        PartyName = partyName,
        Current = a.Days0_30,
        Days31_60 = a.Days31_60,
        Days61_90 = a.Days61_90,
        Days90Plus = a.Days90Plus,
        Total = a.Total
    };
}

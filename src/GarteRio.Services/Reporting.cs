/*
 * Plain data holders for report results: a profit-and-loss summary with a per-category expense
 * list, per-party and per-item totals, outstanding amounts, expense transactions and a cashflow
 * summary. They carry no logic, so derived figures such as GrossProfit, NetProfit and Net are
 * stored exactly as whatever code fills them sets them.
 */
namespace GarteRio.Services;

public sealed class ProfitAndLoss
{
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public decimal Revenue { get; set; }
    public decimal Cogs { get; set; }
    public decimal GrossProfit { get; set; }
    public decimal Expenses { get; set; }
    public decimal NetProfit { get; set; }
    /// <summary>
    /// Starts as an empty list, so a report with no expenses has no category rows rather than a
    /// null list.
    /// </summary>
    public List<(string Category, decimal Amount)> ExpenseByCategory { get; set; } = new();
}

public sealed class PartyTotalRow
{
    public string Name { get; set; } = "";
    public int Count { get; set; }
    public decimal Total { get; set; }
    public decimal Balance { get; set; }
}

public sealed class ItemSalesRow
{
    public string Name { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal Amount { get; set; }
}

public sealed class ItemProfitRow
{
    public string Name { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal Revenue { get; set; }
    public decimal Cost { get; set; }
    public decimal Profit { get; set; }
}

public sealed class OutstandingRow
{
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public decimal Amount { get; set; }
}

public sealed class ExpenseTxnRow
{
    public DateTime Date { get; set; }
    public string Ref { get; set; } = "";
    public string Category { get; set; } = "";
    public decimal Amount { get; set; }
}

public sealed class CashflowSummary
{
    public decimal MoneyIn { get; set; }
    public decimal SupplierOut { get; set; }
    public decimal ExpenseOut { get; set; }
    /// <summary>
    /// Stored, not computed here from MoneyIn, SupplierOut and ExpenseOut.
    /// </summary>
    public decimal Net { get; set; }
}

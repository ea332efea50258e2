/*
 * Records expenses, gives them numbers and reports on them by date range. Add takes a number from
 * NextNumber when none is given, Delete soft-deletes, and Total and ByCategory both build on the
 * query in Between.
 */
using Microsoft.EntityFrameworkCore;
using GarteRio.Core;
using GarteRio.Data;

namespace GarteRio.Services;

public class ExpenseService
{
    /// <summary>
    /// A fixed list of category names; Add does not check an expense's Category against it.
    /// </summary>
    public static readonly string[] Categories = new[]
    {
        "Rent", "Salary", "Fuel / Transport", "Courier / Delivery", "Utilities",
        "Telephone / Internet", "Purchases (non-stock)", "Repairs & Maintenance",
        "Marketing", "Government Fees", "Bank Charges", "Other",
    };

    private readonly GarteRioContext _ctx;
    private readonly string _deviceId;

    public ExpenseService(GarteRioContext ctx, string deviceId = "local") { _ctx = ctx; _deviceId = deviceId; }

    public Expense Add(Expense e)
    {
        if (string.IsNullOrWhiteSpace(e.Number)) e.Number = NextNumber();
        e.Touch(_deviceId);
        _ctx.Expenses.Add(e);
        _ctx.SaveChanges();
        return e;
    }

    public void Delete(Guid id)
    {
        var e = _ctx.Expenses.FirstOrDefault(x => x.Id == id);
        // Soft delete, so the next sync carries the delete to the other devices.
        if (e != null) { e.IsDeleted = true; e.Touch(_deviceId); _ctx.SaveChanges(); }
    }

    /// <summary>
    /// Both bounds are inclusive and compared with the time of day, so a to value at midnight
    /// leaves out expenses later that day.
    /// </summary>
    public List<Expense> Between(DateTime from, DateTime to) =>
        _ctx.Expenses.Where(e => e.ExpenseDate >= from && e.ExpenseDate <= to).OrderByDescending(e => e.ExpenseDate).ToList();

    public List<Expense> Recent(int take = 100) =>
        _ctx.Expenses.OrderByDescending(e => e.ExpenseDate).Take(take).ToList();

    /// <summary>
    /// Loads the rows, then sums their totals in memory.
    /// </summary>
    public decimal Total(DateTime from, DateTime to) => Between(from, to).Select(e => e.Total).Sum();

    /// <summary>
    /// Groups by the stored category string, with the largest total first.
    /// </summary>
    public List<(string Category, decimal Total)> ByCategory(DateTime from, DateTime to) =>
        Between(from, to).GroupBy(e => e.Category)
            .Select(g => (g.Key, g.Sum(e => e.Total)))
            .OrderByDescending(x => x.Item2).ToList();

    private string NextNumber()
    {
        // Numbers come from the row count plus one, e.g. 41 expenses give EXP-00042; a number
        // already taken, a deleted expense's included, is skipped.
        var n = _ctx.Expenses.Count() + 1;
        // D5 pads to five digits; past 99999 the number simply grows longer.
        var number = $"EXP-{n:D5}";
        while (_ctx.Expenses.IgnoreQueryFilters().Any(e => e.Number == number)) number = $"EXP-{++n:D5}";
        return number;
    }
}

/*
 * Manages customers and their ledger. Adding a customer can write an opening-balance entry, and
 * balances and statements are read back from the ledger entries. Balance hands a customer's
 * entries to CustomerLedgerCalculator. Statement folds debits minus credits itself into an opening
 * figure and a running balance over a date range, returning them as a StatementResult with
 * StatementRow lines.
 */
using Microsoft.EntityFrameworkCore;
using GarteRio.Core;
using GarteRio.Data;

namespace GarteRio.Services;

public class CustomerService
{
    private readonly GarteRioContext _ctx;
    private readonly string _deviceId;

    public CustomerService(GarteRioContext ctx, string deviceId = "local") { _ctx = ctx; _deviceId = deviceId; }

    public List<Customer> All(bool activeOnly = false) =>
        _ctx.Customers.Where(c => !activeOnly || c.IsActive).OrderBy(c => c.Name).ToList();

    public Customer Add(Customer c)
    {
        c.DeviceId = _deviceId;
        _ctx.Customers.Add(c);
        _ctx.SaveChanges();
        // The customer is saved before the opening entry is added, in a separate SaveChanges. A
        // positive balance becomes a debit and a negative one a credit of its absolute value, so
        // -250 gives Credit 250; zero writes no entry.
        if (c.OpeningBalance != 0)
        {
            _ctx.CustomerLedger.Add(new CustomerLedgerEntry
            {
                CustomerId = c.Id,
                Type = LedgerEntryType.OpeningBalance,
                Debit = c.OpeningBalance > 0 ? c.OpeningBalance : 0,
                Credit = c.OpeningBalance < 0 ? -c.OpeningBalance : 0,
                Reference = "Opening",
                DeviceId = _deviceId
            });
            _ctx.SaveChanges();
        }
        return c;
    }

    public void Update(Customer c)
    {
        c.Touch(_deviceId);
        _ctx.SaveChanges();
    }

    public decimal Balance(Guid customerId) =>
        CustomerLedgerCalculator.Balance(_ctx.CustomerLedger.Where(e => e.CustomerId == customerId).ToList());

    public StatementResult Statement(Guid customerId, DateTime from, DateTime to)
    {
        // Ordering by date and then Id keeps the running balance stable for entries on the same
        // date.
        var entries = _ctx.CustomerLedger.Where(e => e.CustomerId == customerId)
                          .OrderBy(e => e.EntryDate).ThenBy(e => e.Id).ToList();

        // Only date parts are compared, so any time of day on from or to still counts. Entries
        // dated before from sum into the opening: for example, debits of 300 and a credit of 100
        // give an opening of 200.
        decimal opening = entries.Where(e => e.EntryDate.Date < from.Date).Sum(e => e.Debit - e.Credit);
        var rows = new List<StatementRow>();
        decimal running = opening;
        foreach (var e in entries.Where(e => e.EntryDate.Date >= from.Date && e.EntryDate.Date <= to.Date))
        {
            // Each row carries the balance after its entry, so an opening of 200 followed by a
            // debit of 50 shows 250.
            running += e.Debit - e.Credit;
            rows.Add(new StatementRow(e.EntryDate, e.Type.ToString(), e.Reference ?? "", e.Debit, e.Credit, running));
        }

        return new StatementResult
        {
            Opening = opening,
            Closing = running,
            Rows = rows,
            TotalDebit = rows.Sum(r => r.Debit),
            TotalCredit = rows.Sum(r => r.Credit)
        };
    }
}

/// <summary>
/// When no entries fall in the range, Closing equals Opening and both totals are zero. The totals
/// cover only the rows in range.
/// </summary>
public sealed class StatementResult
{
    public decimal Opening { get; set; }
    public decimal Closing { get; set; }
    public List<StatementRow> Rows { get; set; } = new();
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }
}

/// <summary>
/// Balance is the running debit-minus-credit figure after this row.
/// </summary>
public readonly record struct StatementRow(DateTime Date, string Type, string Reference, decimal Debit, decimal Credit, decimal Balance);

/*
 * Builds read-only business reports from the local database and exports them as CSV. Register
 * methods filter by a day range that includes the whole to day, load the rows and project them
 * into a row class for each page; summaries group and total in memory after loading. Ageing and
 * outstanding figures come from the customer and supplier ledgers, while cashflow, stock and
 * profit-and-loss combine payments, expenses, StockService results and document subtotals.
 * ReportExporter turns any of these lists into CSV by reflecting over the first row's properties.
 */
using System.Collections;
using System.Text;
using Microsoft.EntityFrameworkCore;
using GarteRio.Core;
using GarteRio.Data;

namespace GarteRio.Services;

/// <summary>
/// Report rows. Every page has its own small model, not a shared shape — a sales
/// vs purchases row do not have the same columns.
/// </summary>
public sealed class SalesReportRow
{
    public DateTime Date { get; set; }
    public string Number { get; set; } = "";
    public string Customer { get; set; } = "";
    public decimal Subtotal { get; set; }
    public decimal Tax { get; set; }
    public decimal Total { get; set; }
    public decimal Paid { get; set; }
    /// <summary>
    /// Not stored; the reports fill it with GrandTotal minus AmountPaid.
    /// </summary>
    public decimal Balance { get; set; }
}

public sealed class PurchaseReportRow
{
    public DateTime Date { get; set; }
    public string Number { get; set; } = "";
    public string Supplier { get; set; } = "";
    public decimal Subtotal { get; set; }
    public decimal Tax { get; set; }
    public decimal Total { get; set; }
    public decimal Paid { get; set; }
    public decimal Balance { get; set; }
}

public sealed class ReturnReportRow
{
    public DateTime Date { get; set; }
    public string Number { get; set; } = "";
    public string Party { get; set; } = "";   // customer / supplier
    public decimal Subtotal { get; set; }
    public decimal Tax { get; set; }
    public decimal Total { get; set; }
    /// <summary>
    /// The returns reports write Cash refund, Credit note or Debit note here.
    /// </summary>
    public string Mode { get; set; } = "";    // cash / credit / refund
}

/// <summary>
/// Turns any row set into CSV, one column per public property.
/// </summary>
public static class ReportExporter
{
    /// <summary>
    /// Columns come from the first row's runtime type, so the list is read as rows of a single
    /// type. An empty list gives an empty string with no header.
    /// </summary>
    public static string ToCsv(IEnumerable rows)
    {
        var list = rows.Cast<object>().ToList();
        if (list.Count == 0) return "";

        // Indexers are excluded because GetValue on them needs an index argument.
        var props = list[0].GetType().GetProperties()
            .Where(p => p.GetIndexParameters().Length == 0).ToArray();

        var sb = new StringBuilder();
        // Header = property names, so column order can never drift from the data
        sb.AppendLine(string.Join(",", props.Select(p => Escape(p.Name))));
        foreach (var row in list)
        {
            sb.AppendLine(string.Join(",", props.Select(p => Escape(Format(p.GetValue(row))))));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Dates drop their time part, and decimals show at most two places: 12.50 becomes 12.5 and
    /// 7.00 becomes 7. Formatting follows the current culture, so a comma decimal separator makes
    /// Escape quote the field.
    /// </summary>
    private static string Format(object? v) => v switch
    {
        null => "",
        DateTime d => d.ToString("yyyy-MM-dd"),
        decimal m => m.ToString("0.##"),
        _ => v.ToString() ?? "",
    };

    /// <summary>
    /// Quotes any field that holds a comma, a double quote or a line feed, and doubles each inner
    /// quote, so a,b"c becomes "a,b""c".
    /// </summary>
    private static string Escape(string s) =>
        s.Contains(',') || s.Contains('"') || s.Contains('\n') ? $"\"{s.Replace("\"", "\"\"")}\"" : s;
}

/// <summary>
/// Read-only business reports over the local database: sales/purchase registers,
/// returns, ageing, party and item summaries, outstanding, expenses, cashflow,
/// stock and P&amp;L.
/// </summary>
public class ReportService
{
    private readonly GarteRioContext _ctx;
    private readonly StockService _stock;

    public ReportService(GarteRioContext ctx)
    {
        _ctx = ctx;
        // Stock reports go through this StockService, built with the device id local.
        _stock = new StockService(ctx, "local");
    }

    /// <summary>
    /// The upper bound is the day after to and is exclusive, so the whole to day counts when to is
    /// a midnight date. From 1 March to 31 March includes an invoice at 31 March 18:00 but not one
    /// at 1 April 00:00. Rows are sorted and loaded before the projection.
    /// </summary>
    public List<SalesReportRow> SalesReport(DateTime from, DateTime to) =>
        _ctx.SalesInvoices.Where(i => i.InvoiceDate >= from && i.InvoiceDate < to.AddDays(1))
            .OrderBy(i => i.InvoiceDate).ToList()
            .Select(i => new SalesReportRow
            {
                Number = i.Number, Date = i.InvoiceDate, Customer = i.CustomerName,
                Subtotal = i.Subtotal, Tax = i.TaxTotal, Total = i.GrandTotal,
                Paid = i.AmountPaid, Balance = i.GrandTotal - i.AmountPaid
            }).ToList();

    /// <summary>
    /// Only documents of type PurchaseEntry count; other purchase document types are left out of
    /// the register.
    /// </summary>
    public List<PurchaseReportRow> PurchaseReport(DateTime from, DateTime to) =>
        _ctx.PurchaseDocuments.Where(d => d.Type == DocumentType.PurchaseEntry && d.DocumentDate >= from && d.DocumentDate < to.AddDays(1))
            .OrderBy(d => d.DocumentDate).ToList()
            .Select(d => new PurchaseReportRow
            {
                Number = d.Number, Date = d.DocumentDate, Supplier = d.SupplierName,
                Subtotal = d.Subtotal, Tax = d.TaxTotal, Total = d.GrandTotal,
                Paid = d.AmountPaid, Balance = d.GrandTotal - d.AmountPaid
            }).ToList();

    /// <summary>
    /// A refunded return shows as Cash refund and any other as Credit note; Party is the stored
    /// customer name.
    /// </summary>
    public List<ReturnReportRow> SalesReturnReport(DateTime from, DateTime to) =>
        _ctx.SalesReturns.Where(r => r.ReturnDate >= from && r.ReturnDate < to.AddDays(1))
            .OrderBy(r => r.ReturnDate).ToList()
            .Select(r => new ReturnReportRow
            {
                Number = r.Number, Date = r.ReturnDate, Party = r.CustomerName,
                Subtotal = r.Subtotal, Tax = r.TaxTotal, Total = r.GrandTotal,
                Mode = r.Refunded ? "Cash refund" : "Credit note"
            }).ToList();

    /// <summary>
    /// Same shape as the sales returns report, using the supplier name and Debit note for returns
    /// that were not refunded.
    /// </summary>
    public List<ReturnReportRow> PurchaseReturnReport(DateTime from, DateTime to) =>
        _ctx.PurchaseReturns.Where(r => r.ReturnDate >= from && r.ReturnDate < to.AddDays(1))
            .OrderBy(r => r.ReturnDate).ToList()
            .Select(r => new ReturnReportRow
            {
                Number = r.Number, Date = r.ReturnDate, Party = r.SupplierName,
                Subtotal = r.Subtotal, Tax = r.TaxTotal, Total = r.GrandTotal,
                Mode = r.Refunded ? "Cash refund" : "Debit note"
            }).ToList();

    // ---------- Ageing (receivables / payables) ----------

    public List<AgeingRow> ReceivablesAgeing(DateTime asOf)
    {
        // Customer charges are the ledger debits, and the sum of all credits counts as settled;
        // AgeingCalculator ages these as of asOf. Customers with no entries or a total that is not
        // positive are left out, and the largest totals come first.
        var rows = new List<AgeingRow>();
        foreach (var c in _ctx.Customers.ToList())
        {
            // One ledger query runs for each customer.
            var led = _ctx.CustomerLedger.Where(e => e.CustomerId == c.Id).ToList();
            if (led.Count == 0) continue;
            var charges = led.Where(e => e.Debit > 0).Select(e => new Charge(e.EntryDate, e.Debit));
            var v = AgeingCalculator.Age(charges, led.Sum(e => e.Credit), asOf);
            if (v.Total > 0) rows.Add(AgeingCalculator.ToRow(c.Name, v));
        }
        return rows.OrderByDescending(r => r.Total).ToList();
    }

    /// <summary>
    /// Mirrors ReceivablesAgeing with the sides swapped: supplier credits (invoices) are the
    /// charges, and debits (payments and credit notes) are what has been settled.
    /// </summary>
    public List<AgeingRow> PayablesAgeing(DateTime asOf)
    {
        var rows = new List<AgeingRow>();
        foreach (var s in _ctx.Suppliers.ToList())
        {
            var led = _ctx.SupplierLedger.Where(e => e.SupplierId == s.Id).ToList();
            if (led.Count == 0) continue;
            var charges = led.Where(e => e.Credit > 0).Select(e => new Charge(e.EntryDate, e.Credit));
            var v = AgeingCalculator.Age(charges, led.Sum(e => e.Debit), asOf);
            if (v.Total > 0) rows.Add(AgeingCalculator.ToRow(s.Name, v));
        }
        return rows.OrderByDescending(r => r.Total).ToList();
    }

    // ---------- Summary-by-party / summary-by-item ----------

    public List<PartyTotalRow> SaleByCustomer(DateTime from, DateTime to) =>
        _ctx.SalesInvoices.Where(i => i.InvoiceDate >= from && i.InvoiceDate < to.AddDays(1)).ToList()
            .GroupBy(i => string.IsNullOrWhiteSpace(i.CustomerName) ? "Cash Customer" : i.CustomerName)
            .Select(g => new PartyTotalRow { Name = g.Key, Count = g.Count(), Total = g.Sum(i => i.GrandTotal),
                Balance = g.Sum(i => i.GrandTotal - i.AmountPaid) })
            .OrderByDescending(r => r.Total).ToList();

    /// <summary>
    /// Groups by stored name after loading, so suppliers that share a name merge and a blank name
    /// falls under Cash Supplier. As in PurchaseReport, only entries count, not orders.
    /// </summary>
    public List<PartyTotalRow> PurchaseBySupplier(DateTime from, DateTime to) =>
        _ctx.PurchaseDocuments.Where(d => d.Type == DocumentType.PurchaseEntry && d.DocumentDate >= from && d.DocumentDate < to.AddDays(1)).ToList()
            .GroupBy(d => string.IsNullOrWhiteSpace(d.SupplierName) ? "Cash Supplier" : d.SupplierName)
            .Select(g => new PartyTotalRow { Name = g.Key, Count = g.Count(), Total = g.Sum(d => d.GrandTotal),
                Balance = g.Sum(d => d.GrandTotal - d.AmountPaid) })
            .OrderByDescending(r => r.Total).ToList();

    /// <summary>
    /// Amount is before tax: unit price times quantity minus the line discount, e.g. 3 × 10 − 2 =
    /// 28. Lines group by product id and stored name, so one product sold under two names gives two
    /// rows.
    /// </summary>
    public List<ItemSalesRow> ItemWiseSales(DateTime from, DateTime to)
    {
        // Invoice ids are fetched first, and the Contains below limits lines to those invoices.
        var invIds = _ctx.SalesInvoices.Where(i => i.InvoiceDate >= from && i.InvoiceDate < to.AddDays(1)).Select(i => i.Id).ToList();
        return _ctx.SalesLines.Where(l => invIds.Contains(l.InvoiceId)).ToList()
            .GroupBy(l => new { l.ProductId, l.Name })
            .Select(g => new ItemSalesRow { Name = g.Key.Name, Quantity = g.Sum(l => l.Quantity),
                Amount = g.Sum(l => l.UnitPrice * l.Quantity - l.Discount) })
            .OrderByDescending(r => r.Amount).ToList();
    }

    public List<ItemProfitRow> ItemWiseProfit(DateTime from, DateTime to)
    {
        var invIds = _ctx.SalesInvoices.Where(i => i.InvoiceDate >= from && i.InvoiceDate < to.AddDays(1)).Select(i => i.Id).ToList();
        // Cost uses each product's current purchase price, not its cost at the time of sale. A
        // null price, or a product that no longer exists, counts as 0.
        var purchasePrices = _ctx.Products.ToList().ToDictionary(p => p.Id, p => p.PurchasePrice ?? 0m);
        return _ctx.SalesLines.Where(l => invIds.Contains(l.InvoiceId)).ToList()
            .GroupBy(l => new { l.ProductId, l.Name })
            .Select(g =>
            {
                var qty = g.Sum(l => l.Quantity);
                var rev = g.Sum(l => l.UnitPrice * l.Quantity - l.Discount);
                var unitCost = purchasePrices.TryGetValue(g.Key.ProductId, out var c) ? c : 0m;
                // E.g. 5 sold for 48 with purchase price 6 gives cost 30 and profit 18.
                var cost = unitCost * qty;
                return new ItemProfitRow { Name = g.Key.Name, Quantity = qty, Revenue = rev, Cost = cost, Profit = rev - cost };
            })
            .OrderByDescending(r => r.Profit).ToList();
    }

    // ---------- All-parties outstanding ----------

    public List<OutstandingRow> AllPartiesOutstanding()
    {
        var rows = new List<OutstandingRow>();
        foreach (var c in _ctx.Customers.ToList())
        {
            var led = _ctx.CustomerLedger.Where(e => e.CustomerId == c.Id).ToList();
            // A customer balance is debit minus credit and a supplier balance is credit minus
            // debit, so a positive value means owed to the business and owed by the business
            // respectively. Any non-zero balance is kept, negatives included.
            var bal = led.Sum(e => e.Debit) - led.Sum(e => e.Credit);
            if (bal != 0) rows.Add(new OutstandingRow { Name = c.Name, Kind = "Customer", Amount = bal });
        }
        foreach (var s in _ctx.Suppliers.ToList())
        {
            var led = _ctx.SupplierLedger.Where(e => e.SupplierId == s.Id).ToList();
            var bal = led.Sum(e => e.Credit) - led.Sum(e => e.Debit);
            if (bal != 0) rows.Add(new OutstandingRow { Name = s.Name, Kind = "Supplier", Amount = bal });
        }
        // Sorted by size whatever the sign, so −300 ranks above 200.
        return rows.OrderByDescending(r => Math.Abs(r.Amount)).ToList();
    }

    // ---------- Expenses ----------

    public List<PartyTotalRow> ExpenseByCategory(DateTime from, DateTime to) =>
        _ctx.Expenses.Where(e => e.ExpenseDate >= from && e.ExpenseDate < to.AddDays(1)).ToList()
            .GroupBy(e => string.IsNullOrWhiteSpace(e.Category) ? "General" : e.Category)
            .Select(g => new PartyTotalRow { Name = g.Key, Count = g.Count(), Total = g.Sum(e => e.Total) })
            .OrderByDescending(r => r.Total).ToList();

    /// <summary>
    /// Newest first. An expense without a number is referenced by its date, such as 05 Mar, and a
    /// blank category reads General.
    /// </summary>
    public List<ExpenseTxnRow> ExpenseTransactions(DateTime from, DateTime to) =>
        _ctx.Expenses.Where(e => e.ExpenseDate >= from && e.ExpenseDate < to.AddDays(1)).ToList().OrderByDescending(e => e.ExpenseDate)
            .Select(e => new ExpenseTxnRow { Date = e.ExpenseDate,
                Ref = string.IsNullOrWhiteSpace(e.Number) ? e.ExpenseDate.ToString("dd MMM") : e.Number,
                Category = string.IsNullOrWhiteSpace(e.Category) ? "General" : e.Category, Amount = e.Total }).ToList();

    // ---------- Cashflow ----------

    public CashflowSummary Cashflow(DateTime from, DateTime to)
    {
        // Money in is customer payments only; money out is supplier payments plus expense totals,
        // all within the day range. E.g. 1000 in, 400 to suppliers and 150 in expenses gives a net
        // of 450.
        var moneyIn = _ctx.Payments.Where(p => p.PaymentDate >= from && p.PaymentDate < to.AddDays(1)).ToList().Sum(p => p.Amount);
        var supOut = _ctx.PaymentsOut.Where(p => p.PaymentDate >= from && p.PaymentDate < to.AddDays(1)).ToList().Sum(p => p.Amount);
        var expOut = _ctx.Expenses.Where(e => e.ExpenseDate >= from && e.ExpenseDate < to.AddDays(1)).ToList().Sum(e => e.Total);
        return new CashflowSummary { MoneyIn = moneyIn, SupplierOut = supOut, ExpenseOut = expOut,
            Net = moneyIn - supOut - expOut };
    }

    // ---------- Stock ----------

    /// <summary>Stock valuation = stock rows of items that track stock.</summary>
    public List<StockRow> StockValuation() => _stock.GetStockRows().Where(r => r.TracksStock).ToList();

    /// <summary>Full stock level — all stock rows.</summary>
    public List<StockRow> StockLevel() => _stock.GetStockRows();

    /// <summary>Low-stock items.</summary>
    public List<StockRow> LowStock() => _stock.GetLowStock();

    /// <summary>
    /// The figure is computed entirely by StockService.
    /// </summary>
    public decimal TotalStockValue() => _stock.GetTotalStockValue();

    // ---------- P&L ----------

    public ProfitAndLoss ProfitLoss(DateTime from, DateTime to)
    {
        // Each table is loaded in full and then filtered in memory. Sales and returns use
        // subtotals, so tax is left out of revenue.
        var sales = _ctx.SalesInvoices.ToList().Where(i => i.InvoiceDate >= from && i.InvoiceDate < to.AddDays(1)).Sum(i => i.Subtotal);
        var returns = _ctx.SalesReturns.ToList().Where(r => r.ReturnDate >= from && r.ReturnDate < to.AddDays(1)).Sum(r => r.Subtotal);
        // Cost of goods here is purchase entries less purchase returns in the period, not the cost
        // of the items sold.
        var pur = _ctx.PurchaseDocuments.ToList().Where(d => d.Type == DocumentType.PurchaseEntry && d.DocumentDate >= from && d.DocumentDate < to.AddDays(1)).Sum(d => d.Subtotal);
        var purRet = _ctx.PurchaseReturns.ToList().Where(r => r.ReturnDate >= from && r.ReturnDate < to.AddDays(1)).Sum(r => r.Subtotal);
        // Expenses here sum Amount and group by the category as stored, with no General fallback
        // for blank categories.
        var exp = _ctx.Expenses.ToList().Where(e => e.ExpenseDate >= from && e.ExpenseDate < to.AddDays(1)).Sum(e => e.Amount);
        var cats = _ctx.Expenses.ToList().Where(e => e.ExpenseDate >= from && e.ExpenseDate < to.AddDays(1))
            .GroupBy(e => e.Category).Select(g => (g.Key, g.Sum(e => e.Amount))).OrderByDescending(x => x.Item2).ToList();

        // E.g. sales 10000, sales returns 500, purchases 6000, purchase returns 200 and expenses
        // 1500 give revenue 9500, cost 5800, gross profit 3700 and net profit 2200.
        var revenue = sales - returns;
        var cogs = pur - purRet;
        var gross = revenue - cogs;
        return new ProfitAndLoss { From = from, To = to, Revenue = revenue, Cogs = cogs, GrossProfit = gross, Expenses = exp,
            NetProfit = gross - exp, ExpenseByCategory = cats };
    }
}

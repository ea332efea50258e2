using System.Collections;
using System.Text;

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
    public string Mode { get; set; } = "";    // cash / credit / refund
}

/// <summary>
/// Turns any row set into CSV, one column per public property.
/// </summary>
public static class ReportExporter
{
    /// <summary>
    /// Columns come from the first row's type, so every row should be of that same type.
    /// </summary>
    public static string ToCsv(IEnumerable rows)
    {
        var list = rows.Cast<object>().ToList();
        // An empty row set yields no text at all, not even a header.
        if (list.Count == 0) return "";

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

    private static string Format(object? v) => v switch
    {
        null => "",
        DateTime d => d.ToString("yyyy-MM-dd"),
        decimal m => m.ToString("0.##"),
        _ => v.ToString() ?? "",
    };

    /// <summary>
    /// Values containing a comma, quote or newline are quoted, with inner quotes doubled: a"b
    /// becomes "a""b".
    /// </summary>
    private static string Escape(string s) =>
        s.Contains(',') || s.Contains('"') || s.Contains('\n') ? $"\"{s.Replace("\"", "\"\"")}\"" : s;
}

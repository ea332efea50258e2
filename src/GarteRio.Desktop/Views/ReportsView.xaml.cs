/*
 * ReportsView is a WPF control that lists a fixed catalogue of reports in a side menu, runs the
 * selected one through ReportService, and shows the rows in a grid under a one-line summary.
 * Pinned reports are stored per PC as a comma-separated key file under LocalApplicationData.
 * Toggling a pin rewrites that file and rebuilds the whole menu. Clicking a menu row sets
 * _currentKey, restyles the selection and calls Run. Run leaves its rows, title and range in
 * fields that the CSV and Print buttons read later, so both act on the last run and not on the
 * current picker values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using GarteRio.Core;
using GarteRio.Desktop.Printing;
using GarteRio.Services;

namespace GarteRio.Desktop.Views;

public partial class ReportsView : UserControl
{
    private readonly ReportService _reports = new(App.Db);
    private readonly CompanySettings _s = App.Settings;
    /// <summary>
    /// Stays false until the constructor has finished, so any Run call made during setup returns at
    /// once.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Read once in the constructor, so every money value in this view instance is formatted with
    /// that currency.
    /// </summary>
    private readonly CurrencyConfig _cur;
    /// <summary>
    /// Holds the rows of the last run. These are either the ReportService list itself or projected
    /// anonymous rows whose money fields are already formatted strings. The grid, the CSV export
    /// and Print all read this same object.
    /// </summary>
    private IEnumerable _currentRows = Array.Empty<object>();
    private string _currentTitle = "";
    /// <summary>The range the current rows were run for; Print labels them with it.</summary>
    private string _currentRange = "";

    public ReportsView()
    {
        InitializeComponent();
        _cur = CountryProfile.Get(_s.Country).Currency;
        // The default range runs from one month back to today; Run uses the same defaults when a
        // picker is cleared.
        DpFrom.SelectedDate = DateTime.Today.AddMonths(-1);
        DpTo.SelectedDate = DateTime.Today;
        BuildMenu();
        // The flag is set only after the menu exists, so the first real Run happens here with both
        // dates already filled.
        _ready = true;
        Run();
    }

    // ---- Pinned reports (preference, per PC) ----

    private static string PinFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "GarteRio", "report_pins.txt");

    /// <summary>
    /// A missing file gives an empty list. RemoveEmptyEntries drops blanks, so "sales,,low_stock"
    /// gives two keys. Keys that match no catalog entry are kept here and filtered out later by
    /// BuildMenu.
    /// </summary>
    private List<string> Pins() =>
        File.Exists(PinFile) ? File.ReadAllText(PinFile).Split(',', StringSplitOptions.RemoveEmptyEntries).ToList() : new();

    private void SavePins(IEnumerable<string> keys)
    {
        // The folder is created first because WriteAllText throws when the directory does not
        // exist.
        Directory.CreateDirectory(Path.GetDirectoryName(PinFile)!);
        File.WriteAllText(PinFile, string.Join(",", keys));
    }

    private void TogglePin(string key)
    {
        var pins = Pins();
        // Remove returns false when the key is absent, so this one line both unpins and pins. New
        // pins go to the end, so the pinned section lists reports in the order they were pinned.
        if (!pins.Remove(key)) pins.Add(key);
        SavePins(pins);
        // The menu is rebuilt so that the star glyphs and the pinned section reflect the change.
        BuildMenu();
    }

    // ---- Report catalogue ----

    private sealed record Report(string Key, string Title, string Section, bool Dated);

    /// <summary>
    /// Key selects the case in Run, Section groups the entry in the menu, and Dated decides whether
    /// the summary shows the picked range. The first entry is Run's fallback when the current key
    /// is unknown.
    /// </summary>
    private static readonly Report[] Catalog =
    {
        new("sales",                   "Sales",                      "Sales",     true),
        new("sale_by_customer",        "Sale by Customer",           "Sales",     true),
        new("item_wise_sales",         "Item-wise Sales",            "Sales",     true),
        new("sales_returns",           "Sales Returns",              "Sales",     true),

        new("purchases",               "Purchases",                  "Purchase",  true),
        new("purchase_by_supplier",    "Purchase by Supplier",       "Purchase",  true),
        new("purchase_returns",        "Purchase Returns",           "Purchase",  true),

        new("receivables_ageing",      "Receivables Ageing",         "Party",     false),
        new("payables_ageing",         "Payables Ageing",            "Party",     false),
        new("all_parties",             "All Parties Outstanding",    "Party",     false),

        new("stock_valuation",         "Stock Valuation",            "Inventory", false),
        new("stock_level",             "Stock Level",                "Inventory", false),
        new("low_stock",               "Low Stock",                  "Inventory", false),
        new("item_wise_profit",        "Item-wise Profit",           "Inventory", true),

        new("expense_by_category",     "Expense by Category",        "Expenses",  true),
        new("expense_txns",            "Expense Transactions",       "Expenses",  true),

        new("profit_loss",             "Profit & Loss",              "Financial", true),
        new("cashflow",                "Cashflow",                   "Financial", true),
    };

    /// <summary>
    /// Only the sections named here get menu headers, shown in this order; a report whose Section
    /// is not listed appears only if it is pinned.
    /// </summary>
    private static readonly string[] SectionOrder = { "Sales", "Purchase", "Party", "Inventory", "Expenses", "Financial" };
    private static readonly Brush Gold = new SolidColorBrush(Color.FromRgb(0xF2, 0xB8, 0x07));
    private static readonly Brush Faint = new SolidColorBrush(Color.FromRgb(0xC7, 0xCD, 0xD6));
    private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(0x10, 0x18, 0x28));
    private static readonly Brush SelBg = new SolidColorBrush(Color.FromRgb(0xEC, 0xE4, 0xF5));

    /// <summary>
    /// Pinned reports appear twice: under the pinned header and again in their own section.
    /// </summary>
    private void BuildMenu()
    {
        MenuHost.Children.Clear();
        var pins = Pins();
        if (pins.Count > 0)
        {
            // Stale keys map to null and are dropped, and Cast restores the non-nullable type.
            // Order follows the pin file.
            var pinned = pins.Select(k => Catalog.FirstOrDefault(r => r.Key == k)).Where(r => r != null).Cast<Report>().ToList();
            // If every saved pin is stale, no pinned header is drawn.
            if (pinned.Count > 0) AddSection("★ Pinned", pinned);
        }
        foreach (var section in SectionOrder)
        {
            var items = Catalog.Where(r => r.Section == section).ToList();
            if (items.Count > 0) AddSection(section, items);
        }
    }

    private void AddSection(string title, List<Report> items)
    {
        MenuHost.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold, FontSize = 12, Foreground = Ink,
            Margin = new Thickness(8, 10, 0, 4) });
        foreach (var r in items) MenuHost.Children.Add(Row(r));
    }

    /// <summary>
    /// Tag carries the report key so that RefreshSelection can match rows without rebuilding the
    /// menu.
    /// </summary>
    private Border Row(Report r)
    {
        var label = new TextBlock { Text = r.Title, VerticalAlignment = VerticalAlignment.Center, Foreground = Ink };
        var star = new TextBlock
        {
            Text = Pins().Contains(r.Key) ? "★" : "☆",
            Foreground = Pins().Contains(r.Key) ? Gold : Faint, FontSize = 15,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0),
            Cursor = Cursors.Hand,
        };
        // Setting Handled stops the click from bubbling to the enclosing border, so clicking the
        // star toggles the pin without selecting or running the report.
        star.MouseLeftButtonUp += (_, e) => { e.Handled = true; TogglePin(r.Key); };

        var itemPanel = new DockPanel();
        // The star is docked right and added first, so the label, as the DockPanel's last child,
        // fills the remaining width.
        DockPanel.SetDock(star, Dock.Right);
        itemPanel.Children.Add(star);
        itemPanel.Children.Add(label);

        var border = new Border
        {
            Padding = new Thickness(8, 7, 6, 7),
            Margin = new Thickness(0, 1, 0, 1),
            CornerRadius = new CornerRadius(5),
            Cursor = Cursors.Hand,
            Background = r.Key == _currentKey ? SelBg : Brushes.Transparent,
            Child = itemPanel,
            Tag = r.Key,
        };
        border.MouseLeftButtonUp += (_, _) =>
        {
            // The key is set before Run because Run picks the report from _currentKey.
            _currentKey = r.Key;
            RefreshSelection();
            Run();
        };
        return border;
    }

    /// <summary>
    /// Only Borders with string tags are restyled, so section header TextBlocks are skipped. Both
    /// copies of a pinned report get highlighted.
    /// </summary>
    private void RefreshSelection()
    {
        foreach (var child in MenuHost.Children)
            if (child is Border b && b.Tag is string key)
                b.Background = key == _currentKey ? SelBg : Brushes.Transparent;
    }

    /// <summary>
    /// The initial selection matches the first catalog entry, so the constructor's Run shows Sales.
    /// </summary>
    private string _currentKey = "sales";

    private void BtnRun_Click(object sender, RoutedEventArgs e) => Run();

    // ---- Running ----

    private void Run()
    {
        if (!_ready) return;
        // An unknown key falls back to the first catalog entry instead of failing.
        var report = Catalog.FirstOrDefault(x => x.Key == _currentKey) ?? Catalog[0];
        // A cleared picker falls back to the same defaults the constructor set.
        var from = DpFrom.SelectedDate ?? DateTime.Today.AddMonths(-1);
        var to = DpTo.SelectedDate ?? DateTime.Today;
        _currentTitle = report.Title;

        string summary;
        // Every catalog key except "cashflow" has its own case, so the default branch serves
        // cashflow.
        switch (report.Key)
        {
            case "sales":
            {
                // The raw list is bound directly, so the grid shows the service record's own
                // properties.
                var r = _reports.SalesReport(from, to); _currentRows = r;
                summary = $"{r.Count} invoices    Net {Fmt(r.Sum(x => x.Subtotal))}    Tax {Fmt(r.Sum(x => x.Tax))}    Total {Fmt(r.Sum(x => x.Total))}    Outstanding {Fmt(r.Sum(x => x.Balance))}";
                break;
            }
            case "sale_by_customer":
            {
                var r = _reports.SaleByCustomer(from, to);
                // The projection renames the columns and preformats money. The summary still sums
                // the decimal values from r, not the formatted strings.
                _currentRows = r.Select(x => new { Customer = x.Name, x.Count, Total = Fmt(x.Total), Outstanding = Fmt(x.Balance) }).ToList();
                summary = $"{r.Count} customers    Total {Fmt(r.Sum(x => x.Total))}";
                break;
            }
            case "item_wise_sales":
            {
                var r = _reports.ItemWiseSales(from, to);
                _currentRows = r.Select(x => new { Item = x.Name, x.Quantity, Amount = Fmt(x.Amount) }).ToList();
                summary = $"{r.Count} items    Total {Fmt(r.Sum(x => x.Amount))}";
                break;
            }
            case "sales_returns":
            {
                var r = _reports.SalesReturnReport(from, to); _currentRows = r;
                summary = $"{r.Count} returns    Total credit {Fmt(r.Sum(x => x.Total))}";
                break;
            }
            case "purchases":
            {
                var r = _reports.PurchaseReport(from, to); _currentRows = r;
                summary = $"{r.Count} entries    Net {Fmt(r.Sum(x => x.Subtotal))}    Tax {Fmt(r.Sum(x => x.Tax))}    Total {Fmt(r.Sum(x => x.Total))}    Owing {Fmt(r.Sum(x => x.Balance))}";
                break;
            }
            case "purchase_by_supplier":
            {
                var r = _reports.PurchaseBySupplier(from, to);
                _currentRows = r.Select(x => new { Supplier = x.Name, x.Count, Total = Fmt(x.Total), Outstanding = Fmt(x.Balance) }).ToList();
                summary = $"{r.Count} suppliers    Total {Fmt(r.Sum(x => x.Total))}";
                break;
            }
            case "purchase_returns":
            {
                var r = _reports.PurchaseReturnReport(from, to); _currentRows = r;
                summary = $"{r.Count} returns    Total {Fmt(r.Sum(x => x.Total))}";
                break;
            }
            case "receivables_ageing":
            {
                // Ageing takes only the To date; the From picker is ignored here.
                var r = _reports.ReceivablesAgeing(to); _currentRows = r;
                summary = $"Receivable {Fmt(r.Sum(x => x.Total))}    90+ days {Fmt(r.Sum(x => x.Days90Plus))}";
                break;
            }
            case "payables_ageing":
            {
                var r = _reports.PayablesAgeing(to); _currentRows = r;
                summary = $"Payable {Fmt(r.Sum(x => x.Total))}    90+ days {Fmt(r.Sum(x => x.Days90Plus))}";
                break;
            }
            case "all_parties":
            {
                var r = _reports.AllPartiesOutstanding();
                _currentRows = r.Select(x => new { x.Name, x.Kind, Amount = Fmt(x.Amount) }).ToList();
                // Rows are split by the Kind string. A row of any other kind counts in the party
                // total but in neither sum.
                var recv = r.Where(x => x.Kind == "Customer").Sum(x => x.Amount);
                var pay = r.Where(x => x.Kind == "Supplier").Sum(x => x.Amount);
                summary = $"{r.Count} parties    Receivable {Fmt(recv)}    Payable {Fmt(pay)}";
                break;
            }
            case "stock_valuation":
            {
                var r = _reports.StockValuation(); _currentRows = r;
                summary = $"{r.Count} products    Total stock value {Fmt(r.Sum(x => x.StockValue))}";
                break;
            }
            case "stock_level":
            {
                var r = _reports.StockLevel(); _currentRows = r;
                // This is a count of units, not money, so it skips Fmt and shows up to two
                // decimals: 12.5 shows as "12.5" and 3 shows as "3".
                summary = $"{r.Count} products    Units on hand {r.Sum(x => x.OnHand):0.##}";
                break;
            }
            case "low_stock":
            {
                var r = _reports.LowStock(); _currentRows = r;
                summary = $"{r.Count} products at or below reorder level";
                break;
            }
            case "item_wise_profit":
            {
                var r = _reports.ItemWiseProfit(from, to);
                _currentRows = r.Select(x => new { Item = x.Name, x.Quantity, Revenue = Fmt(x.Revenue), Cost = Fmt(x.Cost), Profit = Fmt(x.Profit) }).ToList();
                summary = $"{r.Count} items    Profit (indicative) {Fmt(r.Sum(x => x.Profit))}";
                break;
            }
            case "expense_by_category":
            {
                var r = _reports.ExpenseByCategory(from, to);
                _currentRows = r.Select(x => new { Category = x.Name, x.Count, Total = Fmt(x.Total) }).ToList();
                summary = $"{r.Count} categories    Total {Fmt(r.Sum(x => x.Total))}";
                break;
            }
            case "expense_txns":
            {
                var r = _reports.ExpenseTransactions(from, to);
                _currentRows = r.Select(x => new { Date = x.Date.ToString("dd-MMM-yyyy"), x.Ref, x.Category, Amount = Fmt(x.Amount) }).ToList();
                summary = $"{r.Count} expenses    Total {Fmt(r.Sum(x => x.Amount))}";
                break;
            }
            case "profit_loss":
            {
                var r = _reports.ProfitLoss(from, to);
                var rows = new List<object>
                {
                    new { Line = "Revenue (net sales)", Amount = Fmt(r.Revenue) },
                    new { Line = "Cost of goods sold", Amount = Fmt(r.Cogs) },
                    new { Line = "Gross profit", Amount = Fmt(r.GrossProfit) },
                    new { Line = "Expenses", Amount = Fmt(r.Expenses) },
                };
                // Category lines are indented and sit between the Expenses total and Net profit,
                // so they read as its breakdown.
                rows.AddRange(r.ExpenseByCategory.Select(x => (object)new { Line = "   • " + x.Category, Amount = Fmt(x.Amount) }));
                rows.Add(new { Line = "Net profit", Amount = Fmt(r.NetProfit) });
                _currentRows = rows;
                summary = $"Gross {Fmt(r.GrossProfit)}    Net profit {Fmt(r.NetProfit)}";
                break;
            }
            default:
            {
                var r = _reports.Cashflow(from, to);
                _currentRows = new List<object>
                {
                    new { Line = "Money in (receipts)", Amount = Fmt(r.MoneyIn) },
                    new { Line = "Money out – suppliers", Amount = Fmt(r.SupplierOut) },
                    new { Line = "Money out – expenses", Amount = Fmt(r.ExpenseOut) },
                    new { Line = "Net cash movement", Amount = Fmt(r.Net) },
                };
                // Out adds both outflows; for example, 300 to suppliers plus 200 in expenses shows
                // as 500.
                summary = $"In {Fmt(r.MoneyIn)}    Out {Fmt(r.SupplierOut + r.ExpenseOut)}    Net {Fmt(r.Net)}";
                break;
            }
        }

        Grid.ItemsSource = _currentRows;
        // Dated reports show the picked range. The ageing reports show "as of" the To date, because
        // they take only that date. All other reports, the outstanding balances included, show as
        // a snapshot, with no date.
        var dateNote = report.Dated ? $"{from:dd-MMM-yyyy} to {to:dd-MMM-yyyy}"
                     : report.Section == "Party" && report.Key != "all_parties" ? $"as of {to:dd-MMM-yyyy}" : "current snapshot";
        _currentRange = $"{from:dd-MMM-yyyy} – {to:dd-MMM-yyyy}";
        Summary.Text = $"{report.Title} ({dateNote})   |   {summary}";
    }

    /// <summary>
    /// Formats every money value in this view through the currency chosen in the constructor.
    /// </summary>
    private string Fmt(decimal v) => _cur.Format(v);

    // ---- Export / Print ----

    private void BtnCsv_Click(object sender, RoutedEventArgs e)
    {
        var csv = ReportExporter.ToCsv(_currentRows);
        // An empty or null CSV means there are no rows, and the message takes the place of the
        // summary line.
        if (string.IsNullOrEmpty(csv)) { Summary.Text = "Nothing to export."; return; }
        var dlg = new SaveFileDialog
        {
            Filter = "CSV file|*.csv",
            FileName = _currentTitle.Replace(" ", "_") + ".csv",
        };
        // ShowDialog returns a nullable bool; only an explicit true writes the file, so cancelling
        // or closing the dialog writes nothing.
        if (dlg.ShowDialog() == true) File.WriteAllText(dlg.FileName, csv);
    }

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        // The rows printed are the ones from the last Run, and so is the range printed over them.
        ReportPrinter.Print(_s.CompanyName, _currentTitle, _currentRange, _currentRows);
    }
}

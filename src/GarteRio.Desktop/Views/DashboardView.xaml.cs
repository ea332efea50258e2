/*
 * Builds a dashboard of sales figures, a 14-day chart, recent invoices and overdue customers, and
 * shows a subscription banner. Refresh loads one invoice list and computes the headline figures
 * from it. It then hands the same list to BuildChart and BuildRecent, and the overdue subset to
 * BuildCollections, which each rebuild their panel from scratch. Remind buttons carry their
 * customer data in Tag for Remind_Click, which opens a WhatsApp chat. The other buttons pass a new
 * view to the navigation callback.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GarteRio.Core;
using GarteRio.Services;

namespace GarteRio.Desktop.Views;

public partial class DashboardView : UserControl
{
    /// <summary>
    /// Callback from the host that swaps in the next view; TransactionsView also receives it so it
    /// can navigate further.
    /// </summary>
    private readonly Action<UserControl> _navigate;
    private readonly SalesService _sales = new(App.Db, "local");
    private readonly ReportService _reports = new(App.Db);
    private readonly CustomerService _customers = new(App.Db, "local");
    /// <summary>
    /// Set once in the constructor from the configured country and used for every amount shown, so
    /// amounts follow the country chosen when the view was built.
    /// </summary>
    private readonly GarteRio.Core.CurrencyConfig _cur;

    public DashboardView(Action<UserControl> navigate)
    {
        InitializeComponent();
        _navigate = navigate;
        _cur = CountryProfile.Get(App.Settings.Country).Currency;
        BtnVat.Content = CountryProfile.Get(App.Settings.Country).TaxLabel + " Return";
        // Loaded can fire again when the control is re-added to the visual tree, so the figures
        // are recomputed each time the view is shown.
        Loaded += (_, _) => Refresh();
    }

    private void Refresh()
    {
        // One list of at most 1000 invoices feeds today's sales, the overdue total, the chart, the
        // recent list and the collections panel. Invoices Search leaves out are missing from all
        // of them.
        var invoices = _sales.Search(null, 1000);
        var today = DateTime.Today;
        // Invoice dates are converted to local time before taking the date, so a sale counts on
        // the local calendar day it was made.
        var todays = invoices.Where(i => i.InvoiceDate.ToLocalTime().Date == today).Sum(i => i.GrandTotal);
        KSalesToday.Text = _cur.Format(todays);
        KGet.Text = _cur.Format(_sales.OutstandingTotal());
        KGive.Text = _cur.Format(_reports.PayablesAgeing(DateTime.Now).Sum(r => r.Total));
        var overdue = invoices.Where(i => i.IsOverdue).ToList();
        // Shows the unpaid balance of overdue invoices with their count. For example, balances of
        // 100 and 50 give the formatted 150 followed by "(2)". With none overdue it shows a
        // formatted zero and no count.
        KOverdue.Text = overdue.Count > 0 ? $"{_cur.Format(overdue.Sum(i => i.GrandTotal - i.AmountPaid))} ({overdue.Count})" : _cur.Format(0);
        KStock.Text = _cur.Format(_reports.TotalStockValue());

        // Subscription banner
        var ent = App.License;
        // The grace period is checked first, so its days-left message wins over the read-only and
        // trial banners. The banner is collapsed only when none of the three cases apply.
        if (ent.State == GarteRio.Licensing.LicenseService.LicenseState.GracePeriod)
        {
            LicBanner.Visibility = Visibility.Visible;
            LicBanner.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xF4, 0xE5));
            LicText.Text = $"Your subscription has expired — {ent.DaysLeft} day(s) of grace left before the app goes read-only.";
        }
        else if (!ent.CanWrite)
        {
            LicBanner.Visibility = Visibility.Visible;
            LicBanner.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFB, 0xE3, 0xE3));
            LicText.Text = "Licence expired — the app is read-only. Renew to continue billing.";
        }
        else if (ent.Trial)
        {
            LicBanner.Visibility = Visibility.Visible;
            LicBanner.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF2, 0xEE, 0xF8));
            LicText.Text = ent.Summary;
        }
        else LicBanner.Visibility = Visibility.Collapsed;

        BuildChart(invoices);
        BuildRecent(invoices);
        BuildCollections(overdue);
    }

    /// <summary>14-day sales trend, drawn with equal-width columns sized by share of the top day.</summary>
    private void BuildChart(List<SalesInvoice> invoices)
    {
        ChartHost.Children.Clear();
        ChartHost.ColumnDefinitions.Clear();
        // The 14 days run from 13 days ago through today, oldest first, so column 0 is the oldest
        // day.
        var days = Enumerable.Range(0, 14).Select(i => DateTime.Today.AddDays(-13 + i)).ToList();
        var totals = days.Select(d => invoices.Where(i => i.InvoiceDate.ToLocalTime().Date == d).Sum(i => i.GrandTotal)).ToList();
        ChartTotal.Text = _cur.Format(totals.Sum());
        // The largest total is raised to at least 1 so the division below cannot be by zero when
        // every day is empty.
        var max = Math.Max(1m, totals.Max());
        var barBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x6B, 0x3F, 0xA0));
        var emptyBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD9, 0xCD, 0xE8));
        for (int i = 0; i < 14; i++)
        {
            ChartHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Bar height is the day's share of the top day times 105. For example, with a top day
            // of 500, a 250 day gives 52.5. The minimum of 3 keeps empty days visible as a stub.
            double h = (double)(totals[i] / max) * 105;
            var bar = new Border
            {
                Background = totals[i] > 0 ? barBrush : emptyBrush,
                CornerRadius = new CornerRadius(3, 3, 0, 0),
                Height = System.Math.Max(3, h),
                Margin = new Thickness(4, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Bottom,
                ToolTip = $"{days[i]:dd MMM} — {_cur.Format(totals[i])}"
            };
            var num = new TextBlock
            {
                Text = days[i].Day.ToString(),
                FontSize = 10,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x6E, 0x68, 0x80)),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // num goes below the bar — stack them inside a DockPanel for the column slot
            var slot = new DockPanel { LastChildFill = true };
            // LastChildFill gives the remaining space to the last child added, so the day number
            // must be docked and added before the bar. The bar's bottom alignment then places it
            // just above the number.
            DockPanel.SetDock(num, Dock.Bottom);
            slot.Children.Add(num);
            slot.Children.Add(bar);
            Grid.SetColumn(slot, i);
            ChartHost.Children.Add(slot);
        }
    }

    /// <summary>Last eight invoices — the day at a glance.</summary>
    private void BuildRecent(List<SalesInvoice> invoices)
    {
        RecentBox.Children.Clear();
        // Newest first by invoice date, capped at eight rows.
        var rows = invoices.OrderByDescending(i => i.InvoiceDate).Take(8).ToList();
        if (rows.Count == 0)
        {
            RecentBox.Children.Add(new TextBlock { Text = "No sales yet. Click + New Sale to get started.", Foreground = Brushes.Gray });
            return;
        }
        foreach (var i in rows)
        {
            // A balance of zero or less counts as paid, so an overpaid invoice also shows PAID.
            bool paid = i.GrandTotal - i.AmountPaid <= 0;
            // Checks run in order PAID, OVERDUE, PART PAID, UNPAID. An overdue invoice with a part
            // payment shows as OVERDUE. Keep the colour line below in the same order, so each label
            // keeps its colour.
            string status = paid ? "PAID" : i.IsOverdue ? $"OVERDUE {i.DaysOverdue}d" : i.AmountPaid > 0 ? "PART PAID" : "UNPAID";
            string color = paid ? "#2E7D32" : i.IsOverdue ? "#C0392B" : i.AmountPaid > 0 ? "#B26A00" : "#5B5470";
            var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            // The fixed widths of the date, status and amount columns keep the four columns
            // aligned from row to row. The customer column takes the remaining width and is
            // trimmed with an ellipsis.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(95) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(105) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(100) });
            var a = new TextBlock { Text = i.InvoiceDate.ToLocalTime().ToString("dd MMM HH:mm"), FontSize = 12, Foreground = Brushes.Gray };
            var b = new TextBlock { Text = i.Number + " · " + (string.IsNullOrWhiteSpace(i.CustomerName) ? "Cash Customer" : i.CustomerName), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
            var c = new TextBlock { Text = status, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = (Brush)new BrushConverter().ConvertFromString(color)! };
            var d = new TextBlock { Text = _cur.Format(i.GrandTotal), FontSize = 12, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(a, 0); Grid.SetColumn(b, 1); Grid.SetColumn(c, 2); Grid.SetColumn(d, 3);
            grid.Children.Add(a); grid.Children.Add(b); grid.Children.Add(c); grid.Children.Add(d);
            RecentBox.Children.Add(grid);
        }
    }

    /// <summary>Who to chase today, most overdue first, with a one-tap WhatsApp reminder.</summary>
    private void BuildCollections(List<SalesInvoice> overdue)
    {
        CollectBox.Children.Clear();
        if (overdue.Count == 0)
        {
            CollectBox.Children.Add(new TextBlock { Text = "Nothing overdue. Well done!", Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2E, 0x7D, 0x32)) });
            return;
        }
        // Customer phones keyed by Id, with a missing phone stored as an empty string.
        var phones = _customers.All(false).ToDictionary(c => c.Id, c => c.Phone ?? "");
        // Invoices are grouped by customer Id and display name, so invoices with no customer and a
        // blank name merge into one "Cash Customer" row. Each row sums the balances and keeps the
        // worst lateness. Rows are sorted by that lateness and cut to eight.
        var top = overdue
            .GroupBy(i => new { i.CustomerId, Name = string.IsNullOrWhiteSpace(i.CustomerName) ? "Cash Customer" : i.CustomerName })
            .Select(g => new { Name = g.Key.Name, g.Key.CustomerId, Amount = g.Sum(i => i.GrandTotal - i.AmountPaid), Days = g.Max(i => i.DaysOverdue), Bills = g.Count() })
            .OrderByDescending(x => x.Days)
            .Take(8)
            .ToList();
        foreach (var t in top)
        {
            var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = new StackPanel();
            left.Children.Add(new TextBlock { Text = t.Name, FontWeight = FontWeights.SemiBold, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis });
            left.Children.Add(new TextBlock { Text = $"{_cur.Format(t.Amount)} · {t.Days}d late · {t.Bills} bill(s)", FontSize = 11, Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC0, 0x39, 0x2B)) });
            // A row with no customer Id, or with an Id missing from the dictionary, gets an empty
            // phone.
            string phone = t.CustomerId != null && phones.TryGetValue(t.CustomerId.Value, out var p) ? p : "";
            var btn = new Button
            {
                Content = "Remind", Width = 64, Height = 26, FontSize = 11,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x25, 0xD3, 0x66)), Foreground = Brushes.White,
                BorderThickness = new Thickness(0), VerticalAlignment = VerticalAlignment.Center,
                Tag = (t.Name, t.Amount, phone)
            };
            btn.Click += Remind_Click;
            Grid.SetColumn(left, 0); Grid.SetColumn(btn, 1);
            row.Children.Add(left); row.Children.Add(btn);
            CollectBox.Children.Add(row);
            CollectBox.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEF, 0xEC, 0xF5)) });
        }
    }

    private void Remind_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not (string name, decimal amount, string phone)) return;
        // WhatsApp needs digits only; if no phone is on file, open chat picker with the message
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        string msg = $"Dear {name},\n" +
                     $"This is a friendly reminder from {App.Settings.CompanyName}. " +
                     $"Your outstanding balance is {_cur.Format(amount)}. " +
                     "Kindly arrange payment at your convenience. Thank you.";
        // EscapeDataString encodes the newline, spaces and punctuation so the whole message
        // survives as one query value.
        var url = $"https://wa.me/{digits}?text={Uri.EscapeDataString(msg)}";
        // With UseShellExecute set, the link opens in the system's default handler for web
        // addresses.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    private void BtnNewSale_Click(object sender, RoutedEventArgs e) => _navigate(new POSView());
    private void BtnReceive_Click(object sender, RoutedEventArgs e) => _navigate(new ReceivePaymentView());
    private void BtnExpense_Click(object sender, RoutedEventArgs e) => _navigate(new ExpensesView());
    private void BtnTxns_Click(object sender, RoutedEventArgs e) => _navigate(new TransactionsView(_navigate));
    private void RptReports_Click(object sender, RoutedEventArgs e) => _navigate(new ReportsView());
    private void RptVat_Click(object sender, RoutedEventArgs e) => _navigate(new VatReturnView());
    private void RptPnl_Click(object sender, RoutedEventArgs e) => _navigate(new ProfitLossView());
    private void RptCustomers_Click(object sender, RoutedEventArgs e) => _navigate(new CustomersView());

    private void BtnRenew_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until the activation window closes. The licence is then reloaded
        // before Refresh, so the banner reflects the new state.
        new ActivationWindow(false).ShowDialog();
        App.RefreshLicense();
        Refresh();
    }

    private void LnkSupport_Click(object sender, RoutedEventArgs e)
    {
        const string number = "15555550100";
        // Opens a chat with a fixed support number and a prefilled help message, in the same way
        // as the reminder.
        var url = $"https://wa.me/{number}?text={Uri.EscapeDataString("Hello BELRINOR, I need help with Mizan.")}";
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }
}

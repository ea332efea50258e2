/*
 * Shows a profit and loss statement for a date range. The constructor takes the currency
 * formatting from the country in the app settings, sets the range from 1 January to today, and
 * renders. Each render asks ReportService.ProfitLoss for the figures and rebuilds Body from
 * scratch, using Line for label-and-amount rows and Divider for separators. The month and year
 * buttons reset the range and render again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GarteRio.Core;
using GarteRio.Services;

namespace GarteRio.Desktop.Views;

public partial class ProfitLossView : System.Windows.Controls.UserControl
{
    private readonly ReportService _reports = new(App.Db);
    /// <summary>
    /// Read once in the constructor, so a later change to the country setting only affects views
    /// created afterwards.
    /// </summary>
    private readonly CurrencyConfig _cur;

    public ProfitLossView()
    {
        InitializeComponent();
        _cur = CountryProfile.Get(App.Settings.Country).Currency;
        var now = DateTime.Today;
        DateFrom.SelectedDate = new DateTime(now.Year, 1, 1);
        DateTo.SelectedDate = now;
        Render();
    }

    private void BtnRun_Click(object sender, RoutedEventArgs e) => Render();

    private void BtnMonth_Click(object sender, RoutedEventArgs e)
    {
        var now = DateTime.Today;
        DateFrom.SelectedDate = new DateTime(now.Year, now.Month, 1);
        DateTo.SelectedDate = now; Render();
    }

    private void BtnYear_Click(object sender, RoutedEventArgs e)
    {
        var now = DateTime.Today;
        DateFrom.SelectedDate = new DateTime(now.Year, 1, 1);
        DateTo.SelectedDate = now; Render();
    }

    private void Render()
    {
        // If a picker is cleared, the start falls back to twelve months before today and the end
        // to today.
        var from = DateFrom.SelectedDate ?? DateTime.Today.AddMonths(-12);
        var to = DateTo.SelectedDate ?? DateTime.Today;
        var r = _reports.ProfitLoss(from, to);

        // Without clearing, each run would add a second statement below the first.
        Body.Children.Clear();

        // title
        Body.Children.Add(new TextBlock
        {
            Text = $"Profit & Loss   {from:dd MMM yyyy} – {to:dd MMM yyyy}",
            FontSize = 16, FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 12)
        });

        // Revenue
        Body.Children.Add(Line("Revenue (sales, net)", r.Revenue));
        // Costs are passed negated so Line shows them with a trailing minus: Cogs of 400 appears
        // as the formatted 400 followed by "  -".
        Body.Children.Add(Line("Less: Cost of goods (purchases)", -r.Cogs));
        Body.Children.Add(Divider());
        Body.Children.Add(Line("Gross profit", r.GrossProfit, bold: true));

        Body.Children.Add(Divider());

        // Expenses by category
        if (r.ExpenseByCategory.Count > 0)
        {
            Body.Children.Add(new TextBlock
            {
                Text = "Expenses", FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 8, 0, 2)
            });
            // Each category's amount is negated in the same way as the totals.
            foreach (var (k, v) in r.ExpenseByCategory)
                Body.Children.Add(Line("    " + k, -v));
        }
        // Shown even when there are no expense categories, in which case it is the only expense
        // row.
        Body.Children.Add(Line("Total expenses", -r.Expenses));

        Body.Children.Add(Divider());

        // Net
        Body.Children.Add(Line("NET PROFIT", r.NetProfit, bold: true, big: true));

        // hint
        Body.Children.Add(new TextBlock
        {
            Text = r.NetProfit >= 0
                ? "Profit before corporate tax. UAE CT is 9% on taxable profit above AED 375,000."
                : "Loss for the period.",
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(110, 104, 128)),
            Margin = new Thickness(0, 12, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
    }

    /// <summary>
    /// The label column takes the remaining width and the amount sits right-aligned in an
    /// auto-sized column. The sign is shown as a suffix: -250 becomes Format(250) + "  -". Only big
    /// rows are coloured, green for zero or more and red below zero; other rows stay black.
    /// </summary>
    private UIElement Line(string label, decimal value, bool bold = false, bool big = false)
    {
        var grid = new System.Windows.Controls.Grid { Margin = new Thickness(0, big ? 6 : 3, 0, big ? 6 : 3) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var l = new TextBlock
        {
            Text = label,
            FontSize = big ? 15 : 13,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal
        };
        var v = new TextBlock
        {
            Text = _cur.Format(Math.Abs(value)) + (value < 0 ? "  -" : ""),
            FontSize = big ? 16 : 13,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Foreground = big
                ? new SolidColorBrush(value >= 0 ? Color.FromRgb(46, 125, 50) : Color.FromRgb(192, 57, 43))
                : Brushes.Black
        };
        // The label stays in the default column 0, and this moves the amount into the auto-sized
        // column.
        System.Windows.Controls.Grid.SetColumn(v, 1);
        grid.Children.Add(l); grid.Children.Add(v);
        return grid;
    }

    /// <summary>
    /// A 1-pixel band with 4 units of margin above and below, used between sections.
    /// </summary>
    private UIElement Divider() => new System.Windows.Controls.Border
    {
        Height = 1,
        Background = new SolidColorBrush(Color.FromRgb(228, 224, 238)),
        Margin = new Thickness(0, 4, 0, 4)
    };
}

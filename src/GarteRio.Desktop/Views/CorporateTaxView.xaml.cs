/*
 * Estimates corporate tax for a date range by calling `TaxService.CorporateTax` and shows the
 * breakdown as label and value rows. The constructor sets the range to the current calendar year
 * and computes at once. Each compute stores its result and period text, so printing uses the
 * figures on screen even if the inputs have been edited since. Amounts are formatted in the
 * currency of the country set in company settings.
 */
using System.Windows;
using System.Windows.Controls;
using GarteRio.Core;
using GarteRio.Services;
using GarteRio.Desktop.Printing;

namespace GarteRio.Desktop.Views;

public partial class CorporateTaxView : UserControl
{
    readonly TaxService _tax = new(App.Db);
    readonly CurrencyConfig _cur;
    readonly CompanySettings _s = App.Settings;
    /// <summary>
    /// Null until the first Compute, which the constructor runs.
    /// </summary>
    CorporateTaxResult? _last;
    string _lastPeriod = "";

    public CorporateTaxView()
    {
        InitializeComponent();
        _cur = CountryProfile.Get(_s.Country).Currency;
        int y = DateTime.Today.Year;
        DpFrom.SelectedDate = new DateTime(y, 1, 1);
        DpTo.SelectedDate = new DateTime(y, 12, 31);
        Compute();
    }

    void BtnCompute_Click(object sender, RoutedEventArgs e) => Compute();

    void Compute()
    {
        // An empty From date falls back to 1 January of this year. An empty To date falls back to
        // today, not 31 December.
        DateTime from = DpFrom.SelectedDate ?? new DateTime(DateTime.Today.Year, 1, 1);
        DateTime to = DpTo.SelectedDate ?? DateTime.Today;
        // The parse results are ignored, so blank or invalid text goes to the service as 0. For
        // example, "abc" in the rate box gives a rate of 0.
        decimal.TryParse(TxtThreshold.Text, out decimal thr);
        decimal.TryParse(TxtRate.Text, out decimal rate);
        decimal.TryParse(TxtExpenses.Text, out decimal exp);

        var r = _tax.CorporateTax(from, to, exp, thr, rate);
        _last = r;
        _lastPeriod = $"{from:dd-MMM-yyyy} – {to:dd-MMM-yyyy}";
        // Clearing first makes each compute replace the rows rather than add to them.
        ResultPanel.Children.Clear();
        AddRow("Revenue (net of VAT)", Fmt(r.Revenue));
        AddRow("Cost of goods sold (COGS)", Fmt(r.Cogs));
        AddRow("Gross profit", Fmt(r.GrossProfit));
        AddRow("Less: other deductible expenses", Fmt(r.OtherExpenses));
        AddRow("Taxable income", Fmt(r.TaxableIncome), true);
        AddRow("0% threshold", Fmt(r.Threshold));
        // The rate shows at most two decimals, so 9 shows as "9" and 12.5 as "12.5".
        AddRow($"Taxable above threshold @ {r.RatePercent:0.##}%", Fmt(r.TaxableAboveThreshold));
        AddRow("ESTIMATED CORPORATE TAX DUE", Fmt(r.TaxDue), true);
    }

    void AddRow(string label, string value, bool bold = false)
    {
        var g = new DockPanel { Margin = new System.Windows.Thickness(0, 4, 0, 4) };
        g.Children.Add(new TextBlock { Text = label, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, FontSize = bold ? 14 : 13 });
        var v = new TextBlock { Text = value, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, FontSize = bold ? 14 : 13 };
        DockPanel.SetDock(v, Dock.Right);
        g.Children.Add(v);
        ResultPanel.Children.Add(g);
    }

    void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is printed until a result exists.
        if (_last is not { } r) return;
        // The values here are raw decimals, not the currency-formatted strings used on screen.
        var rows = new List<object>
        {
            new { L = "Revenue (net of VAT)", V = r.Revenue }, new { L = "Cost of goods sold", V = r.Cogs },
            new { L = "Gross profit", V = r.GrossProfit }, new { L = "Other deductible expenses", V = r.OtherExpenses },
            new { L = "Taxable income", V = r.TaxableIncome }, new { L = "0% threshold", V = r.Threshold },
            new { L = $"Taxable above threshold @ {r.RatePercent:0.##}%", V = r.TaxableAboveThreshold },
            new { L = "Estimated Corporate Tax due", V = r.TaxDue }
        };
        // The period shown here is the one Compute ran for, like the figures.
        ReportPrinter.Print(_s.CompanyName, "Corporate Tax (estimate)", _lastPeriod, rows);
    }

    /// <summary>
    /// Uses the currency looked up once in the constructor, so a later change to the country
    /// setting is not picked up by this view.
    /// </summary>
    string Fmt(decimal v) => _cur.Format(v);
}

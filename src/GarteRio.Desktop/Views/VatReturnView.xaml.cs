using System.Windows;
using System.Windows.Controls;
using GarteRio.Core;
using GarteRio.Services;

namespace GarteRio.Desktop.Views;

/// <summary>
/// Tax return — country-aware (VAT / GST / SST / Tax), Form-shaped. Shows the output tax on
/// sales, the input tax that can be recovered, and the NET payable — the number the authority's
/// return wants. Labels and terminology come from the configured country.
/// </summary>
public partial class VatReturnView : UserControl
{
    private readonly TaxService _tax    = new(App.Db);
    private readonly CompanySettings _s = App.Settings;
    private readonly CurrencyConfig _cur;
    private readonly string _label;                       // VAT / GST / SST / Tax

    public VatReturnView()
    {
        InitializeComponent();
        var profile = CountryProfile.Get(_s.Country);
        _cur = profile.Currency;
        _label = profile.TaxLabel;
        Title.Text = _label + " Return";
        LblNetCaption.Text = "Net " + _label + " Payable";
        // The default start is the first day of the current calendar quarter. In August,
        // (8-1)/3*3+1 = 7, so 1 July.
        DpFrom.SelectedDate = new DateTime(DateTime.Today.Year, ((DateTime.Today.Month - 1) / 3) * 3 + 1, 1);
        DpTo.SelectedDate   = DateTime.Today;
        Run();
    }

    private void BtnRun_Click(object sender, RoutedEventArgs e) => Run();

    /// <summary>One taxReturn line — the row the display, the print and the export all read from.</summary>
    public class TaxLine
    {
        public string Box { get; set; } = "";
        public string Description { get; set; } = "";
        public decimal Amount { get; set; }
        public string AmountText { get; set; } = "";
    }
    private List<TaxLine> _lines = new();
    /// <summary>The period the lines were computed for, so a print labels them rightly.</summary>
    private string _period = "";

    private void Run()
    {
        // A cleared From date falls back to three months ago, and a cleared To date to today.
        var from = DpFrom.SelectedDate ?? DateTime.Today.AddMonths(-3);
        var to = DpTo.SelectedDate ?? DateTime.Today;
        var r = _tax.VatReturn(from, to);
        _period = $"{from:dd-MMM-yyyy} – {to:dd-MMM-yyyy}";

        _lines = new()
        {
            Row("1", "Standard-rated sales (net)", r.StandardSalesNet),
            Row("1", "Output " + _label + " on sales", r.OutputTax),
            Row("2", "Zero-rated sales (net)", r.ZeroRatedSalesNet),
            Row("3", "Sales returns (net)", -r.SalesReturnNet),
            Row("3", "Output " + _label + " reversed (returns)", -r.SalesReturnTax),
            Row("8", "Net output " + _label, r.NetOutputTax),
            Row("9", "Standard-rated purchases / expenses (net)", r.StandardPurchaseNet),
            Row("9", "Recoverable input " + _label, r.InputTax),
            Row("10", "Purchase returns (net)", -r.PurchaseReturnNet),
            Row("10", "Input " + _label + " reversed (returns)", -r.PurchaseReturnTax),
            Row("11", "Net recoverable input " + _label, r.NetInputTax),
            Row("14", "NET " + _label + " PAYABLE (refund if negative)", r.NetPayable)
        };

        // AmountText is filled after the list is built, so every line is formatted with the same
        // currency.
        foreach (var l in _lines) l.AmountText = Format(l.Amount);
        Grid.ItemsSource = _lines;
        LblNet.Text = Format(r.NetPayable);
        // A negative net shows as refundable. LblNet still shows the signed figure.
        LblNetCaption.Text = r.NetPayable >= 0 ? "Net " + _label + " Payable" : "Net " + _label + " Refundable";
    }

    private static TaxLine Row(string box, string desc, decimal amt) =>
        new() { Box = box, Description = desc, Amount = amt };

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        // The print gets Box, Description and the raw Amount. It does not get AmountText.
        var rows = _lines.Select(l => new { Box = l.Box, l.Description, l.Amount }).Cast<object>().ToList();
        Printing.ReportPrinter.Print(_s.CompanyName, _label + " Return", _period, rows);
    }

    private string Format(decimal v) => _cur.Format(v);
}

/*
 * Builds a purchase cart from the product list and posts it through PurchaseService as a purchase
 * entry with an optional payment. Each change to the cart ends in Recalc, which gets totals from
 * Preview using the company's tax-inclusive flag and decimal count. Recalc fills the total labels
 * and may also fill the paid box. Posting recomputes the total the same way and refuses an
 * underpaid cash-supplier purchase before calling PostEntry.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GarteRio.Core;
using GarteRio.Services;

namespace GarteRio.Desktop.Views;

/// <summary>
/// Purchase entry — receive stock, post a supplier bill, optionally pay.
/// </summary>
public partial class PurchaseEntryView : UserControl
{
    private readonly ProductService _products = new(App.Db, "local");
    private readonly SupplierService _suppliers = new(App.Db, "local");
    private readonly PurchaseService _purchase = new(App.Db, "local");
    private readonly ObservableCollection<PurchaseCartLine> _cart = new();
    private readonly CompanySettings _s = App.Settings;
    private readonly CurrencyConfig _cur;
    /// <summary>
    /// False until the constructor ends, so TxtSearch_TextChanged ignores text changes raised while
    /// the XAML loads.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Last value Recalc wrote into TxtPaid. For example, a total of 150 writes "150", and the user
    /// then types "100". Adding a line that makes the total 200 keeps "100", because "100" no
    /// longer equals "150".
    /// </summary>
    private string _lastAutoPaid = "";

    public PurchaseEntryView()
    {
        InitializeComponent();
        _cur = CountryProfile.Get(_s.Country).Currency;
        LblTaxName.Text = CountryProfile.Get(_s.Country).TaxLabel;
        CartGrid.ItemsSource = _cart;
        ProductGrid.ItemsSource = _products.All(true);
        // The first item is the cash supplier, whose null Tag is read later as having no supplier
        // account.
        CmbSupplier.Items.Add(new ComboBoxItem { Content = "Cash Supplier", Tag = null, IsSelected = true });
        foreach (var s in _suppliers.All(true)) CmbSupplier.Items.Add(new ComboBoxItem { Content = s.Name, Tag = s });
        Recalc();
        _ready = true;
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_ready) return;
        var t = TxtSearch.Text.Trim().ToLowerInvariant();
        var all = _products.All(true);
        // Empty search shows every product; otherwise the list keeps those whose name or SKU
        // contains the text, ignoring case.
        ProductGrid.ItemsSource = string.IsNullOrEmpty(t) ? all
            : all.Where(p => p.Name.ToLowerInvariant().Contains(t) || p.Sku.ToLowerInvariant().Contains(t)).ToList();
    }

    private void ProductGrid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (ProductGrid.SelectedItem is Product p) AddToCart(p);
    }

    private void AddToCart(Product p)
    {
        // Lines are keyed by product Id, so adding the same product again raises its quantity by
        // one. A new line takes the purchase price as unit cost, or zero when none is set.
        var line = _cart.FirstOrDefault(c => c.Product.Id == p.Id);
        if (line != null) line.Quantity += 1;
        else _cart.Add(new PurchaseCartLine { Product = p, Quantity = 1, UnitCost = p.PurchasePrice ?? 0m });
        // ObservableCollection signals only adds and removes, so the grid is refreshed to show a
        // quantity changed on an existing line.
        CartGrid.Items.Refresh();
        Recalc();
    }

    private void RemoveLine_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is PurchaseCartLine line) { _cart.Remove(line); Recalc(); }
    }

    /// <summary>
    /// CellEditEnding fires before the edited value reaches the line, so Recalc is queued at
    /// background priority to run after the commit.
    /// </summary>
    private void CartGrid_CellEditEnding(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
        => Dispatcher.BeginInvoke(new Action(Recalc), System.Windows.Threading.DispatcherPriority.Background);

    private void Recalc()
    {
        var t = _purchase.Preview(_cart, _s.PricesIncludeTax, _s.CurrencyDecimals);
        LblSub.Text = _cur.Format(t.Subtotal);
        LblTax.Text = _cur.Format(t.TaxTotal);
        LblTotal.Text = _cur.Format(t.GrandTotal);
        // Paid follows the grand total until the user types over it, so an amount the user typed
        // is kept as the cart changes.
        if (string.IsNullOrWhiteSpace(TxtPaid.Text) || TxtPaid.Text == _lastAutoPaid)
            TxtPaid.Text = _lastAutoPaid = t.GrandTotal.ToString();
    }

    private void BtnPost_Click(object sender, RoutedEventArgs e)
    {
        if (_cart.Count == 0) { Fail("Add at least one line."); return; }
        // Indexes 0 to 2 map to cash, card and bank transfer; any other index, including -1 for no
        // selection, becomes credit.
        var method = CmbMethod.SelectedIndex switch
        { 0 => PaymentMethod.Cash, 1 => PaymentMethod.Card, 2 => PaymentMethod.BankTransfer, _ => PaymentMethod.Credit };
        var supplier = (CmbSupplier.SelectedItem as ComboBoxItem)?.Tag as Supplier;
        // Unparseable text leaves paid at zero.
        decimal.TryParse(TxtPaid.Text, out var paid);
        if (method == PaymentMethod.Credit) paid = 0m;
        // Credit, or any part left unpaid, needs a supplier account to carry the balance.
        var total = _purchase.Preview(_cart, _s.PricesIncludeTax, _s.CurrencyDecimals).GrandTotal;
        // For example, with a total of 150 and the cash supplier, paying 100 is refused, while
        // paying 150 or more passes.
        if (supplier == null && (method == PaymentMethod.Credit || paid < total))
        { Fail("Credit purchase needs a named supplier; a cash supplier is paid in full."); return; }
        try
        {
            var doc = _purchase.PostEntry(supplier, _cart, paid, method, _s.PricesIncludeTax,
                _s.CurrencyDecimals, string.IsNullOrWhiteSpace(TxtSupInv.Text) ? null : TxtSupInv.Text.Trim(), true);
            // TxtPaid is emptied before Recalc, so the empty cart's total is written back as the
            // new automatic value.
            _cart.Clear(); TxtPaid.Text = ""; TxtSupInv.Text = ""; Recalc();
            ProductGrid.ItemsSource = _products.All(true);
            Status.Foreground = System.Windows.Media.Brushes.Green;
            Status.Text = $"✓ {doc.Number} posted. Stock received. Total {_cur.Format(doc.GrandTotal)}.";
        }
        catch (Exception ex) { Fail(ex.Message); }
    }

    private void Fail(string m)
    { Status.Foreground = System.Windows.Media.Brushes.Red; Status.Text = m; }
}

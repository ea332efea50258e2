/*
 * Screen for posting a sales return. Products are searched and double-clicked into a cart of
 * return lines, and InvoiceCalculator works out the totals locally on each change. Posting passes
 * the cart, the chosen customer, the refund checkbox and an optional original invoice number to
 * SalesReturnService.Post. After a successful post, the cart and invoice box are cleared and the
 * product list is reloaded. The _ready flag keeps the search handler idle until the constructor
 * has filled the grids.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.ObjectModel;
using GarteRio.Core;
using GarteRio.Services;

namespace GarteRio.Desktop.Views;

public partial class SalesReturnView : UserControl
{
    private bool _ready;
    private readonly ObservableCollection<ReturnLineInput> _cart = new();
    private readonly ProductService _products = new(App.Db, "local");
    private readonly CustomerService _customers = new(App.Db, "local");
    private readonly SalesReturnService _returns = new(App.Db, "local");
    private readonly CompanySettings _s = App.Settings;
    private readonly CurrencyConfig _cur;

    public SalesReturnView()
    {
        InitializeComponent();
        _cur = CountryProfile.Get(_s.Country).Currency;
        LblTaxName.Text = CountryProfile.Get(_s.Country).TaxLabel;
        CartGrid.ItemsSource = _cart;
        ProductGrid.ItemsSource = _products.All();
        // The null Tag on this entry means no customer is passed to Post.
        CmbCustomer.Items.Add(new ComboBoxItem { Content = "Cash Customer", Tag = null, IsSelected = true });
        foreach (var c in _customers.All()) CmbCustomer.Items.Add(new ComboBoxItem { Content = c.Name, Tag = c });
        Recalc();
        _ready = true;
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_ready) return;
        var q = TxtSearch.Text.Trim().ToLowerInvariant();
        var all = _products.All();
        ProductGrid.ItemsSource = string.IsNullOrEmpty(q) ? all
            : all.Where(p => p.Name.ToLowerInvariant().Contains(q) || p.Sku.ToLowerInvariant().Contains(q)).ToList();
    }

    private void ProductGrid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (ProductGrid.SelectedItem is Product p) AddToCart(p);
    }

    private void AddToCart(Product p)
    {
        // Adding the same product again raises its quantity instead of adding a line.
        var line = _cart.FirstOrDefault(c => c.Product.Id == p.Id);
        if (line != null) line.Quantity += 1;
        else _cart.Add(new ReturnLineInput { Product = p, Quantity = 1 });
        CartGrid.Items.Refresh();
        Recalc();
    }

    private void RemoveLine_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is ReturnLineInput line) { _cart.Remove(line); Recalc(); }
    }

    /// <summary>
    /// Deferred so the edited quantity is committed before totals are read.
    /// </summary>
    private void CartGrid_CellEditEnding(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
        => Dispatcher.BeginInvoke(new Action(Recalc), System.Windows.Threading.DispatcherPriority.Background);

    private void Recalc()
    {
        // Each line is priced from the product's SalePrice and TaxRate, with the third Line
        // argument fixed at 0, then summed using the same tax-inclusive and decimal settings that
        // are later passed to Post.
        var t = InvoiceCalculator.Totals(_cart
            .Select(c => InvoiceCalculator.Line(c.Product.SalePrice, c.Quantity, 0, c.Product.TaxRate,
                _s.PricesIncludeTax, _s.CurrencyDecimals)));
        LblSub.Text = _cur.Format(t.Subtotal);
        LblTax.Text = _cur.Format(t.TaxTotal);
        LblTotal.Text = _cur.Format(t.GrandTotal);
    }

    private void BtnPost_Click(object sender, RoutedEventArgs e)
    {
        // An empty cart is refused before anything is posted.
        if (_cart.Count == 0) { Fail("Add at least one item to return."); return; }
        var customer = (CmbCustomer.SelectedItem as ComboBoxItem)?.Tag as Customer;
        try
        {
            // A blank or whitespace invoice box is sent as null, otherwise trimmed; the refund
            // flag is true only when the checkbox is checked, not when it is unchecked or
            // indeterminate.
            var ret = _returns.Post(_cart, customer, ChkRefund.IsChecked == true,
                string.IsNullOrWhiteSpace(TxtOrigInv.Text) ? null : TxtOrigInv.Text.Trim(),
                _s.PricesIncludeTax, _s.CurrencyDecimals);
            _cart.Clear(); Recalc(); TxtOrigInv.Text = "";
            // Reloaded so the grid shows products as stored after the return was posted.
            ProductGrid.ItemsSource = _products.All();
            Status.Foreground = Brushes.Green;
            // The returned Refunded flag, not the checkbox, decides the wording.
            var kind = ret.Refunded ? "cash refund" : "credit to account";
            Status.Text = $"✓ {ret.Number} posted ({kind}). Stock restocked. Credit {_cur.Format(ret.GrandTotal)}.";
        }
        catch (Exception ex) { Fail(ex.Message); }
    }

    /// <summary>
    /// Shared error path, showing the message in red.
    /// </summary>
    private void Fail(string m) { Status.Foreground = Brushes.Red; Status.Text = m; }
}

/*
 * Builds a purchase cart the same way as the entry view, but saves it through
 * PurchaseService.CreateOrder as a purchase order with no paid amount. After saving, it reloads
 * the order list shown in DocGrid. Only an order selected there whose status is Open can be
 * converted with ConvertOrderToEntry, and the list is reloaded afterwards. Recalc here fills only
 * the subtotal, tax and total labels from Preview.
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
/// Purchase orders — commitments to suppliers that don't touch stock or money
/// until received. Convert to a full entry to receive goods.
/// </summary>
public partial class PurchaseOrderView : UserControl
{
    private readonly ProductService _products = new(App.Db, "local");
    private readonly SupplierService _suppliers = new(App.Db, "local");
    private readonly PurchaseService _purchase = new(App.Db, "local");
    private readonly ObservableCollection<PurchaseCartLine> _cart = new();
    private readonly CompanySettings _s = App.Settings;
    private readonly CurrencyConfig _cur;
    /// <summary>
    /// False until the constructor ends, so search text changes raised during XAML loading are
    /// ignored.
    /// </summary>
    private bool _ready;

    public PurchaseOrderView()
    {
        InitializeComponent();
        _cur = CountryProfile.Get(_s.Country).Currency;
        LblTaxName.Text = CountryProfile.Get(_s.Country).TaxLabel;
        CartGrid.ItemsSource = _cart;
        ProductGrid.ItemsSource = _products.All(true);
        // The null-Tag first item stands for the cash supplier; BtnSave passes it on as a null
        // supplier.
        CmbSupplier.Items.Add(new ComboBoxItem { Content = "Cash Supplier", Tag = null, IsSelected = true });
        foreach (var s in _suppliers.All(true)) CmbSupplier.Items.Add(new ComboBoxItem { Content = s.Name, Tag = s });
        LoadOrders();
        Recalc();
        _ready = true;
    }

    /// <summary>
    /// Re-reads orders of type PurchaseOrder from the service; it is called at construction, after
    /// each save and after each conversion.
    /// </summary>
    private void LoadOrders() => DocGrid.ItemsSource = _purchase.List(DocumentType.PurchaseOrder);

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_ready) return;
        var t = TxtSearch.Text.Trim().ToLowerInvariant();
        var all = _products.All(true);
        // Empty text shows all products; otherwise the list keeps those whose name or SKU contains
        // the text, ignoring case.
        ProductGrid.ItemsSource = string.IsNullOrEmpty(t) ? all
            : all.Where(p => p.Name.ToLowerInvariant().Contains(t) || p.Sku.ToLowerInvariant().Contains(t)).ToList();
    }

    private void ProductGrid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (ProductGrid.SelectedItem is Product p) AddToCart(p);
    }

    private void AddToCart(Product p)
    {
        // Lines merge by product Id, so adding a product again adds one to its quantity. A new
        // line starts at the product's purchase price, or zero if none is set.
        var line = _cart.FirstOrDefault(c => c.Product.Id == p.Id);
        if (line != null) line.Quantity += 1;
        else _cart.Add(new PurchaseCartLine { Product = p, Quantity = 1, UnitCost = p.PurchasePrice ?? 0m });
        // Needed because ObservableCollection raises no event when an existing line's quantity
        // changes.
        CartGrid.Items.Refresh();
        Recalc();
    }

    private void RemoveLine_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is PurchaseCartLine line) { _cart.Remove(line); Recalc(); }
    }

    /// <summary>
    /// CellEditEnding runs before the edit reaches the line, so Recalc is deferred to background
    /// priority to read the committed value.
    /// </summary>
    private void CartGrid_CellEditEnding(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
        => Dispatcher.BeginInvoke(new Action(Recalc), System.Windows.Threading.DispatcherPriority.Background);

    private void Recalc()
    {
        // Preview receives the same tax-inclusive flag and decimal count that BtnSave later passes
        // to CreateOrder.
        var t = _purchase.Preview(_cart, _s.PricesIncludeTax, _s.CurrencyDecimals);
        LblSub.Text = _cur.Format(t.Subtotal);
        LblTax.Text = _cur.Format(t.TaxTotal);
        LblTotal.Text = _cur.Format(t.GrandTotal);
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        if (_cart.Count == 0) { Fail("Add at least one line."); return; }
        // A null supplier from the cash supplier item goes to CreateOrder unchanged; there is no
        // paid amount here, so no underpayment check is made.
        var supplier = (CmbSupplier.SelectedItem as ComboBoxItem)?.Tag as Supplier;
        try
        {
            var doc = _purchase.CreateOrder(supplier, _cart, _s.PricesIncludeTax, _s.CurrencyDecimals);
            // Clearing the cart before Recalc resets the labels to the empty cart's totals.
            _cart.Clear(); Recalc(); LoadOrders();
            Status.Foreground = System.Windows.Media.Brushes.Green;
            Status.Text = $"✓ {doc.Number} saved (no stock yet).";
        }
        catch (Exception ex) { Fail(ex.Message); }
    }

    private void BtnConvert_Click(object sender, RoutedEventArgs e)
    {
        if (DocGrid.SelectedItem is not PurchaseDocument order) { Fail("Select a purchase order to convert."); return; }
        // Only Open orders convert; any other status is named in the failure message.
        if (order.Status != SalesDocStatus.Open) { Fail($"Order is {order.Status}."); return; }
        try
        {
            // Convert receives goods and leaves the amount on the supplier account.
            var supplier = order.SupplierId.HasValue
                ? _suppliers.All(false).FirstOrDefault(s => s.Id == order.SupplierId) : null;
            // Nothing is paid on conversion: paid is zero and the method is on account, leaving
            // the full total owed to the supplier. A cash-supplier order has no account to carry
            // it, so, as on Purchase Entry, it is paid in full in cash.
            var doc = supplier is null
                ? _purchase.ConvertOrderToEntry(order, null, order.GrandTotal, PaymentMethod.Cash, _s.CurrencyDecimals)
                : _purchase.ConvertOrderToEntry(order, supplier, 0m, PaymentMethod.Credit, _s.CurrencyDecimals);
            // Reloaded so DocGrid shows the orders as stored after conversion.
            LoadOrders();
            Status.Foreground = System.Windows.Media.Brushes.Green;
            Status.Text = $"✓ Converted to entry {doc.Number}. Stock received; " +
                (supplier is null ? "paid in cash." : "balance on supplier account.");
        }
        catch (Exception ex) { Fail(ex.Message); }
    }

    private void Fail(string m)
    { Status.Foreground = System.Windows.Media.Brushes.Red; Status.Text = m; }
}

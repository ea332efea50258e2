/*
 * Builds a purchase return from the product list: a double-click adds a product to the cart or
 * raises its quantity, and each cart change recomputes the totals shown. Posting passes the whole
 * cart, the chosen supplier and the refund choice to the return service. On success it clears the
 * cart and reloads products so the reduced stock shows. The search handler checks _ready so text
 * events raised during setup are ignored.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GarteRio.Core;
using GarteRio.Desktop.Printing;
using GarteRio.Services;

namespace GarteRio.Desktop.Views
{
    public partial class PurchaseReturnView : UserControl
    {
        private readonly ProductService _products = new(App.Db);
        private readonly SupplierService _suppliers = new(App.Db);
        private readonly PurchaseReturnService _returns = new(App.Db);
        private readonly ObservableCollection<PurchaseReturnInput> _cart = new();
        private readonly CompanySettings _s = App.Settings;
        /// <summary>
        /// Stays false until the constructor has bound the grids, so the search handler does
        /// nothing before then.
        /// </summary>
        private bool _ready;
        private readonly CurrencyConfig _cur;

        public PurchaseReturnView()
        {
            InitializeComponent();
            _cur = CountryProfile.Get(_s.Country).Currency;
            LblTaxName.Text = CountryProfile.Get(_s.Country).TaxLabel;
            CartGrid.ItemsSource = _cart;

            ProductGrid.ItemsSource = _products.All();
            // This first entry has a null Tag, so posting while it is selected passes a null
            // supplier to the return service.
            CmbSupplier.Items.Add(new ComboBoxItem { Content = "Cash Supplier", Tag = null, IsSelected = true });
            foreach (var s in _suppliers.All()) CmbSupplier.Items.Add(new ComboBoxItem { Content = s.Name, Tag = s });

            Recalc();
            _ready = true;
        }
        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_ready) return;
            // The term is lower-cased once and matched as a substring of name or SKU; an empty or
            // whitespace-only term restores the full list.
            var t = TxtSearch.Text.Trim().ToLowerInvariant();
            var all = _products.All();
            ProductGrid.ItemsSource = string.IsNullOrEmpty(t) ? all
                : all.Where(p => p.Name.ToLowerInvariant().Contains(t) || p.Sku.ToLowerInvariant().Contains(t)).ToList();
        }

        private void ProductGrid_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ProductGrid.SelectedItem is Product p) AddToCart(p);
        }
        private void AddToCart(Product p)
        {
            var existing = _cart.FirstOrDefault(c => c.Product.Id == p.Id);
            // A repeated product only gets one more unit; a new line starts at quantity 1 at the
            // purchase price, or 0 when the product has none.
            if (existing != null) existing.Quantity += 1;
            else _cart.Add(new PurchaseReturnInput { Product = p, Quantity = 1, UnitCost = p.PurchasePrice ?? 0m });
            // Redraws the rows so a raised quantity on an existing line is shown.
            CartGrid.Items.Refresh();
            Recalc();
        }
        private void RemoveLine_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is PurchaseReturnInput c) { _cart.Remove(c); Recalc(); }
        }
        private void CartGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
            => Dispatcher.BeginInvoke(new Action(Recalc), System.Windows.Threading.DispatcherPriority.Background);

        private void Recalc()
        {
            // Each line is priced with no discount and its product's own tax rate, using the
            // company's tax-inclusive flag and rounding decimals.
            var lines = _cart.Select(c => InvoiceCalculator.Line(
                c.UnitCost, c.Quantity, 0, c.Product.TaxRate, _s.PricesIncludeTax, _s.CurrencyDecimals)).ToList();
            var t = InvoiceCalculator.Totals(lines);
            LblSub.Text = _cur.Format(t.Subtotal);
            LblTax.Text = _cur.Format(t.TaxTotal);
            LblTotal.Text = _cur.Format(t.GrandTotal);
        }

        private void BtnPost_Click(object sender, RoutedEventArgs e)
        {
            if (_cart.Count == 0) { Fail("Add at least one item."); return; }
            var supplier = (CmbSupplier.SelectedItem as ComboBoxItem)?.Tag as Supplier;
            try
            {
                // The refund box decides between a cash refund and a lower amount owed to the
                // supplier, as reported back in ret.Refunded.
                var ret = _returns.Post(_cart, supplier, ChkRefund.IsChecked == true, _s.PricesIncludeTax, _s.CurrencyDecimals);
                // The cart is cleared only after a successful post; an exception keeps it and
                // shows the message in red.
                _cart.Clear(); Recalc();
                ProductGrid.ItemsSource = _products.All();
                Status.Foreground = System.Windows.Media.Brushes.Green;
                var mode = ret.Refunded ? "cash refund" : "reduced payable";
                Status.Text = $"✓ {ret.Number} posted ({mode}). Stock reduced. {_cur.Format(ret.GrandTotal)}.";
            }
            catch (Exception ex) { Fail(ex.Message); }
        }
        private void Fail(string m) { Status.Foreground = System.Windows.Media.Brushes.Red; Status.Text = m; }
    }
}

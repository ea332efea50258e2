/*
 * Lets the user pick a product and apply a manual stock movement to it, showing the product's
 * on-hand quantity before and after. Apply validates the product, quantity and optional cost, then
 * maps the type's Tag to a StockService call. It also refreshes the on-hand label and reports the
 * outcome in Status in green or red.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using GarteRio.Core;
using GarteRio.Services;

namespace GarteRio.Desktop.Views
{
    /// <summary>
    /// Manual stock adjustment — Arabic: تسوية المخزون. Receive stock in (IN), write it off
    /// (OUT), or set an opening balance (OPEN).
    /// </summary>
    public partial class StockAdjustmentView : UserControl
    {
        /// <summary>
        /// Both services are built with the shared App.Db and the same "local" argument, so the
        /// on-hand figure read back comes from the store that was just written.
        /// </summary>
        private readonly ProductService _products = new ProductService(App.Db, "local");
        private readonly StockService _stock = new StockService(App.Db, "local");
        /// <summary>
        /// Stays false until the constructor finishes, so selection events raised while the combo
        /// is being filled do not touch the label.
        /// </summary>
        private bool _ready;

        public StockAdjustmentView()
        {
            InitializeComponent();
            CmbProduct.ItemsSource = _products.All(true);
            CmbProduct.DisplayMemberPath = "Name";
            _ready = true;
        }

        private void CmbProduct_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Without this guard, a selection raised by assigning ItemsSource would query stock
            // before setup is done.
            if (!_ready) return;
            if (CmbProduct.SelectedItem is Product p)
                LblOnHand.Text = $"Current on-hand: {_stock.GetOnHand(p.Id)} {p.Unit}";
        }

        private void BtnApply_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (CmbProduct.SelectedItem is not Product p)
            {
                Fail("Select a product.");
                return;
            }

            // Zero, negative and unparsable input are all refused here; the sign for a write-off
            // is applied later rather than typed by the user.
            if (!decimal.TryParse(TxtQty.Text, out var qty) || qty <= 0)
            {
                Fail("Enter a positive quantity.");
                return;
            }

            // With nothing selected or no Tag, the movement falls back to "IN".
            string type = (CmbType.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "IN";
            // An empty cost leaves cost at 0 and still goes through; one that does not parse is refused.
            decimal cost = 0;
            if (!string.IsNullOrWhiteSpace(TxtCost.Text) && !decimal.TryParse(TxtCost.Text, out cost))
            {
                Fail("Enter a valid cost.");
                return;
            }
            var reason = string.IsNullOrWhiteSpace(TxtReason.Text) ? "Manual adjustment" : TxtReason.Text.Trim();

            try
            {
                switch (type)
                {
                    case "IN":
                        _stock.Adjust(p.Id, qty, cost, reason); // receive
                        break;
                    case "OUT":
                        // The quantity is always positive at this point, so a write-off of 5
                        // reaches Adjust as -5.
                        _stock.Adjust(p.Id, -qty, cost, reason); // write-off
                        break;
                    case "OPEN":
                        // Unlike Adjust, this passes the quantity as the target balance rather
                        // than a change.
                        _stock.SetOpeningBalance(p.Id, qty, cost); // set absolute balance
                        break;
                }

                // On-hand is read again from the service instead of computed locally, so it
                // reflects what was actually stored.
                LblOnHand.Text = $"Current on-hand: {_stock.GetOnHand(p.Id)} {p.Unit}";
                Status.Foreground = System.Windows.Media.Brushes.Green;
                Status.Text = "✓ Adjustment applied.";
                // Only quantity and reason are cleared; product, type and cost stay set for a
                // repeat entry.
                TxtQty.Text = "";
                TxtReason.Text = "";
            }
            catch (System.Exception ex)
            {
                Fail(ex.Message);
            }
        }

        private void Fail(string msg)
        {
            Status.Foreground = System.Windows.Media.Brushes.Red;
            Status.Text = msg;
        }
    }
}

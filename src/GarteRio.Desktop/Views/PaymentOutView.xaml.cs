/*
 * A WPF panel for paying suppliers: the constructor loads suppliers and the country's currency
 * format, choosing a supplier shows its payable balance, and the pay button validates input,
 * records the payment, then refreshes that balance. Failures appear in red status text.
 */
using System.Windows.Controls;
using GarteRio.Core;
using GarteRio.Services;

namespace GarteRio.Desktop.Views
{
    public partial class PaymentOutView : UserControl
    {
        private readonly SupplierService _suppliers = new(App.Db, "local");
        private readonly PaymentOutService _payments = new(App.Db, "local");
        private readonly CurrencyConfig _cur;
        /// <summary>
        /// Stays false until the supplier list is filled, so selection events during setup skip the
        /// balance lookup.
        /// </summary>
        private bool _ready;

        public PaymentOutView()
        {
            InitializeComponent();
            _cur = CountryProfile.Get(App.Settings.Country).Currency;
            CmbSupplier.ItemsSource = _suppliers.All(true);
            CmbSupplier.DisplayMemberPath = "Name";
            _ready = true;
        }

        private void CmbSupplier_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (!_ready) return;
            if (CmbSupplier.SelectedItem is Supplier s)
                LblBalance.Text = $"Payable balance: {_cur.Format(_suppliers.Balance(s.Id))}";
        }

        private void BtnPay_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (CmbSupplier.SelectedItem is not Supplier s) { Fail("Select a supplier."); return; }
            // Rejects unparsable text and zero or negative amounts; parsing follows the current
            // culture.
            if (!decimal.TryParse(TxtAmount.Text, out var amt) || amt <= 0) { Fail("Enter a valid amount."); return; }

            // No selection (index -1) or any later list item maps to Other.
            PaymentMethod method = CmbMethod.SelectedIndex switch
            {
                0 => PaymentMethod.Cash,
                1 => PaymentMethod.Card,
                2 => PaymentMethod.BankTransfer,
                _ => PaymentMethod.Other
            };

            try
            {
                var p = _payments.Pay(s, amt, method, TxtNote.Text.Trim());
                // Balance is read again so the label reflects the payment just recorded.
                LblBalance.Text = $"Payable balance: {_cur.Format(_suppliers.Balance(s.Id))}";
                Status.Foreground = System.Windows.Media.Brushes.Green;
                Status.Text = $"✓ {p.Number} paid: {_cur.Format(amt)}.";
                TxtAmount.Text = ""; TxtNote.Text = "";
            }
            catch (System.Exception ex) { Fail(ex.Message); }
        }

        private void Fail(string m) { Status.Foreground = System.Windows.Media.Brushes.Red; Status.Text = m; }
    }
}

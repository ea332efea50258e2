/*
 * Records a payment from a customer and issues a receipt for it. Choosing a customer shows their
 * outstanding balance. Receiving validates the amount, reads the balance before and after posting,
 * and prints a receipt. It stores the payment with both balances so the share button can rebuild
 * the same receipt later and send it to the customer's phone. Validation and posting errors appear
 * in red in the status line.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GarteRio.Core;
using GarteRio.Services;

namespace GarteRio.Desktop.Views
{
    public partial class ReceivePaymentView : UserControl
    {
        private readonly CustomerService _customers = new(App.Db);
        private readonly PaymentService _payments = new(App.Db);
        private readonly CompanySettings _s = App.Settings;
        /// <summary>
        /// False while the constructor binds the customer list, so the selection handler ignores
        /// events raised then.
        /// </summary>
        private bool _ready;
        private readonly CurrencyConfig _cur;
        // Last receipt, kept so 'Share' can send it without recomputing.
        private Payment? _lastPayment;
        private Customer? _lastPaymentCustomer;
        /// <summary>
        /// Both balances are captured at posting time, so a later share shows the figures from that
        /// moment even if the account has changed since.
        /// </summary>
        private decimal _lastBalanceBefore;
        private decimal _lastBalanceAfter;

        public ReceivePaymentView()
        {
            InitializeComponent();
            _cur = CountryProfile.Get(_s.Country).Currency;
            CmbCustomer.ItemsSource = _customers.All();
            CmbCustomer.DisplayMemberPath = "Name";
            _ready = true;
        }
        private void CmbCustomer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_ready) return;
            // The balance is fetched from the service on every selection change, not cached.
            if (CmbCustomer.SelectedItem is Customer c) LblBalance.Text = "Outstanding balance: " + _cur.Format(_customers.Balance(c.Id));
        }
        private void BtnReceive_Click(object sender, RoutedEventArgs e)
        {
            if (CmbCustomer.SelectedItem is not Customer c) { Fail("Select a customer."); return; }
            // Parsing uses the current culture; zero, negative or unparsable input is refused
            // before anything is posted.
            if (!decimal.TryParse(TxtAmount.Text, out var amount) || amount <= 0) { Fail("Enter a valid amount."); return; }
            // Indexes 0 to 2 map to cash, bank transfer and mobile; any other index, including -1
            // when nothing is chosen, falls to card.
            PaymentMethod method = CmbMethod.SelectedIndex switch { 0 => PaymentMethod.Cash, 1 => PaymentMethod.BankTransfer, 2 => PaymentMethod.Mobile, _ => PaymentMethod.Card };
            try
            {
                // Balance before posting, so the receipt can show it.
                var before = _customers.Balance(c.Id);
                var pay = _payments.Receive(c, amount, method, note: TxtNote.Text.Trim());
                // Read after posting; this is the balance the label, the receipt and the share
                // caption show.
                var after = _customers.Balance(c.Id);
                // The payment is already posted, so a print failure is only reported: the receipt
                // is still kept for sharing and the form is still cleared below.
                try { Printing.DocumentPrinter.PrintPaymentReceipt(pay, c.Name, before, after, _s); }
                catch (Exception pe)
                {
                    MessageBox.Show($"Print failed: {pe.Message}\n\nThe payment is saved — use 'Share receipt' to send it.",
                        "Print", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                // Remember it so the user can send it as an image on WhatsApp.
                _lastPayment = pay;
                _lastPaymentCustomer = c;
                _lastBalanceBefore = before;
                _lastBalanceAfter = after;
                // Enabled only after a successful payment; each later payment replaces the stored
                // receipt.
                BtnShareReceipt.IsEnabled = true;

                LblBalance.Text = "Outstanding balance: " + _cur.Format(after);
                Status.Foreground = Brushes.Green;
                Status.Text = $"✓ {pay.Number} received: {_cur.Format(amount)}. Use 'Share receipt' to send it on WhatsApp.";
                // Only amount and note are cleared, so the customer stays selected for another
                // payment.
                TxtAmount.Text = ""; TxtNote.Text = "";
            }
            catch (Exception ex) { Fail(ex.Message); }
        }

        /// <summary>
        /// Send the last receipt as an image file and open WhatsApp.
        /// </summary>
        private void BtnShareReceipt_Click(object sender, RoutedEventArgs e)
        {
            // Without a payment received in this view there is nothing to share.
            if (_lastPayment == null || _lastPaymentCustomer == null) { Fail("Receive a payment first."); return; }
            var c = _lastPaymentCustomer;
            // The document is rebuilt from the stored payment and balances rather than re-reading
            // the account.
            var doc = Printing.DocumentPrinter.PaymentReceiptDocument(_lastPayment, c.Name,
                _lastBalanceBefore, _lastBalanceAfter, _s);
            string caption = $"Dear {c.Name}, thank you. Payment receipt {_lastPayment.Number} for " +
                             $"{_cur.Format(_lastPayment.Amount)} is attached. Remaining balance: {_cur.Format(_lastBalanceAfter)}.";
            try
            {
                // The file base name comes from the payment number, so number P-12 gives
                // Payment_P-12; the message returned becomes the status text.
                var msg = Printing.ReceiptShare.ShareToWhatsApp(doc, baseName: "Payment_" + _lastPayment.Number,
                    phone: c.Phone, caption: caption);
                Status.Foreground = Brushes.Green;
                Status.Text = msg;
            }
            catch (Exception ex) { Fail(ex.Message); }
        }
        private void Fail(string m) { Status.Foreground = System.Windows.Media.Brushes.Red; Status.Text = m; }
    }
}

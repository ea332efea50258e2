/*
 * Shows one sales invoice read-only. The constructor fills the header labels, a payment-status
 * pill, the totals and a line grid from the SalesInvoice passed in, formatting money in the
 * configured country's currency. The print, receipt and PDF buttons pass that same invoice and the
 * app settings to DocumentPrinter. The WhatsApp button opens a pre-filled summary message. Every
 * action reports either success or the exception message on the status line.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GarteRio.Core;

namespace GarteRio.Desktop.Views
{
    public partial class InvoiceDetailWindow : System.Windows.Window
    {
        private readonly SalesInvoice _inv;
        private readonly CurrencyConfig _cur;

        public InvoiceDetailWindow(SalesInvoice inv)
        {
            InitializeComponent();
            _inv = inv;
            _cur = CountryProfile.Get(App.Settings.Country).Currency;
            Title = "Invoice " + inv.Number;

            LblNumber.Text = inv.Number;
            // A blank customer name is shown as "Cash Customer".
            LblCustomer.Text = string.IsNullOrWhiteSpace(inv.CustomerName) ? "Cash Customer" : inv.CustomerName;
            LblMeta.Text = $"{inv.InvoiceDate.ToLocalTime():dd MMM yyyy HH:mm}   •   {inv.PaymentMethod}";

            // due date — only shown when there are payment terms
            if (inv.PaymentTermDays > 0)
            {
                LblDue.Visibility = System.Windows.Visibility.Visible;
                LblDue.Text = $"Net {inv.PaymentTermDays} — due {inv.DueDate.ToLocalTime():dd MMM yyyy}";
            }

            // status pill
            var balance = inv.GrandTotal - inv.AmountPaid;
            // The checks run in order, so a settled invoice shows PAID even when it is past due;
            // e.g. a total of 100 with 40 paid and not overdue gives PART PAID and a balance of
            // 40.
            string st, col;
            if (balance <= 0)       { st = "PAID";       col = "#2E7D32"; }
            else if (inv.IsOverdue) { st = $"OVERDUE {inv.DaysOverdue}d"; col = "#C0392B"; }
            else if (inv.AmountPaid > 0) { st = "PART PAID"; col = "#B26A00"; }
            else                    { st = "UNPAID";     col = "#5B5470"; }
            LblStatus.Text = st;
            StatusPill.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(col)!;

            LblVatCap.Text = CountryProfile.Get(App.Settings.Country).TaxLabel;
            LblSub.Text = _cur.Format(inv.Subtotal);
            LblVat.Text = _cur.Format(inv.TaxTotal);
            LblTotal.Text = _cur.Format(inv.GrandTotal);
            LblPaid.Text = _cur.Format(inv.AmountPaid);
            LblBalance.Text = _cur.Format(balance);
            // This uses the same colour as the PAID pill and is applied only when the balance is
            // settled.
            if (balance <= 0) LblBalance.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2E, 0x7D, 0x32));

            // The Select lambda captures this counter, and ToArray runs the lambda at once, so the
            // lines are numbered 1, 2, 3 in list order.
            int n = 1;
            // Amount-only invoices, or ones with no lines, show a single "As agreed" row carrying
            // the grand total. The "0.##" quantity format shows 2.5 as 2.5 and 3 as 3.
            LinesGrid.ItemsSource = inv.IsAmountOnly || inv.Lines.Count == 0
                ? new[] { new LineRow { No = 1, Name = "As agreed", Qty = "1",
                    Unit = "-", PriceText = _cur.Format(inv.GrandTotal), VatText = "-", TotalText = _cur.Format(inv.GrandTotal) } }
                : inv.Lines.Select(l => new LineRow
                {
                    No = n++, Name = l.Name, Qty = l.Quantity.ToString("0.##"), Unit = l.Unit,
                    PriceText = _cur.Format(l.UnitPrice), VatText = l.TaxRate.ToString("0.#") + "%",
                    TotalText = _cur.Format(l.LineTotal),
                }).ToArray();
        }

        private void BtnA4_Click(object sender, RoutedEventArgs e)
        {
            try { Printing.DocumentPrinter.PrintA4(_inv, App.Settings); Ok("Invoice sent to printer."); }
            catch (Exception ex) { Fail(ex.Message); }
        }

        private void BtnReceipt_Click(object sender, RoutedEventArgs e)
        {
            try { Printing.DocumentPrinter.PrintReceipt(_inv, App.Settings); Ok("Receipt sent."); }
            catch (Exception ex) { Fail(ex.Message); }
        }

        private void BtnPdf_Click(object sender, RoutedEventArgs e)
        {
            try { Printing.DocumentPrinter.SaveAsPdf(_inv, App.Settings); Ok("PDF created."); }
            catch (Exception ex) { Fail(ex.Message); }
        }

        /// <summary>
        /// This is used only to look up the invoice customer's phone for the WhatsApp message.
        /// </summary>
        readonly GarteRio.Services.CustomerService _customers = new(App.Db, "local");

        // share the invoice on WhatsApp — message pre-filled
        private void BtnWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            var phone = "";
            // Only the digits of the stored phone are kept; with no customer, or no matching
            // customer, the number stays empty.
            if (_inv.CustomerId is Guid cid)
                phone = new string((_customers.All(false).FirstOrDefault(c => c.Id == cid)?.Phone ?? "").Where(char.IsDigit).ToArray());
            var balance = _inv.GrandTotal - _inv.AmountPaid;
            // The last line depends on the balance: a positive balance adds the amount due,
            // otherwise the message thanks the customer for paying in full.
            var msg = $"{App.Settings.CompanyName}\n" +
                      $"Invoice {_inv.Number} — {_inv.InvoiceDate.ToLocalTime():dd MMM yyyy}\n" +
                      $"Total: {_cur.Format(_inv.GrandTotal)}\n" +
                      (balance > 0 ? $"Balance due: {_cur.Format(balance)}\n" : "Paid in full. Thank you!\n") +
                      "Your invoice is attached.";
            try
            {
                // The message is escaped for the query string, and UseShellExecute lets the OS
                // open the URL with its default handler. With an empty phone, no recipient is
                // filled in.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    $"https://wa.me/{phone}?text={Uri.EscapeDataString(msg)}") { UseShellExecute = true });
                // Success only means the link was opened; the PDF still has to be attached by
                // hand.
                Ok(phone.Length > 0 ? "WhatsApp opened — attach the saved PDF." : "WhatsApp opened — pick the contact manually.");
            }
            catch (Exception ex) { Fail(ex.Message); }
        }

        void Ok(string m)   { Status.Foreground = System.Windows.Media.Brushes.Green; Status.Text = m; }
        void Fail(string m) { Status.Foreground = System.Windows.Media.Brushes.Red;   Status.Text = m; }

        public sealed class LineRow
        {
            public int No { get; init; }
            public string Name { get; init; } = "";
            public string Qty { get; init; } = "";
            public string Unit { get; init; } = "";
            public string PriceText { get; init; } = "";
            public string VatText { get; init; } = "";
            public string TotalText { get; init; } = "";
        }
    }
}

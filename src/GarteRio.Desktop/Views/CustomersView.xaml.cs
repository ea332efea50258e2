/*
 * Lists customers in a filterable grid, edits one customer in a side form, and prints statements
 * or opens WhatsApp messages for the selected customer. Picking a grid row binds that customer
 * into the form and sets _current. Save then updates that customer, or adds a new one when
 * _current is null, and afterwards reloads the grid and clears the form. The statement, PDF and
 * reminder buttons all go through StatementFor, which needs a selected customer. The _ready flag
 * keeps the selection and search handlers idle until the constructor has filled the grid and
 * cleared the form.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GarteRio.Core;
using GarteRio.Desktop.Printing;
using GarteRio.Services;

namespace GarteRio.Desktop.Views
{
    /// <summary>
    /// Customers page.
    /// </summary>
    public partial class CustomersView : UserControl
    {
        private readonly CustomerService _svc = new(App.Db, "local");
        /// <summary>
        /// Stays false until the constructor finishes, so selection or text-change events raised
        /// while the grid and form are first filled do not run their handlers.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Read once in the constructor from the configured country; Bind and the reminder text
        /// both format amounts with it.
        /// </summary>
        private readonly CurrencyConfig _cur;
        /// <summary>
        /// Null means the form is in new-customer mode; otherwise Save writes the form's values
        /// into this same object.
        /// </summary>
        private Customer? _current;

        public CustomersView()
        {
            InitializeComponent();
            // Must be set before anything calls Bind, because Bind formats the outstanding balance
            // with this currency.
            _cur = CountryProfile.Get(App.Settings.Country).Currency;
            LoadGrid();
            NewCustomer();
            // Set last, after the grid load and form reset have run with the handlers still idle.
            _ready = true;
        }

        private void LoadGrid(string? filter = null)
        {
            var all = _svc.All(false);
            if (!string.IsNullOrWhiteSpace(filter))
            {
                // The name is matched without regard to case, but the phone is a raw substring
                // match on the lowered filter. For example, "Ali " becomes "ali", which matches
                // the name "ALI Stores", and "050" matches any phone that contains "050".
                var f = filter.Trim().ToLowerInvariant();
                all = all.Where(c =>
                    c.Name.ToLowerInvariant().Contains(f) ||
                    (c.Phone ?? "").Contains(f)).ToList();
            }
            // A null or blank filter leaves the full list from the service in place.
            Grid.ItemsSource = all;
        }

        private void NewCustomer()
        {
            _current = null;
            FormTitle.Text = "New Customer";
            FName.Text = FNameAr.Text = FPhone.Text = FEmail.Text = "";
            FTrn.Text = FAddress.Text = "";
            FOpening.Text = "0";
            // The opening balance can be typed only for a new customer; Bind disables the field
            // for existing ones.
            FOpening.IsEnabled = true;
            FLimit.Text = "0";
            LblBalance.Text = "Outstanding: —";
            Status.Text = "";
        }

        private void Bind(Customer c)
        {
            _current = c;
            FormTitle.Text = "Edit Customer";
            FName.Text = c.Name;
            FNameAr.Text = c.NameAr ?? "";
            FPhone.Text = c.Phone ?? "";
            FEmail.Text = c.Email ?? "";
            FTrn.Text = c.TaxRegistrationNumber ?? "";
            FAddress.Text = c.Address ?? "";
            FOpening.Text = c.OpeningBalance.ToString();
            FOpening.IsEnabled = false;   // posted when the customer was added; Save never rewrites it
            FLimit.Text = c.CreditLimit.ToString();
            // The outstanding amount is fetched from the service on every bind rather than read
            // from the customer object.
            LblBalance.Text = "Outstanding: " + _cur.Format(_svc.Balance(c.Id));
            Status.Text = "";
        }

        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_ready) return;
            if (Grid.SelectedItem is Customer c) Bind(c);
        }

        private void BtnNew_Click(object sender, RoutedEventArgs e) => NewCustomer();

        // ---------- statements / reminders ----------

        /// <summary>Statement for the selected customer over the last six
        /// months up to today.</summary>
        private (Customer Customer, StatementResult Result, DateTime From, DateTime To)?
            StatementFor()
        {
            if (_current is null)
            {
                Status.Foreground = System.Windows.Media.Brushes.Red;
                Status.Text = "Select a customer from the list first.";
                return null;
            }
            // The window runs from six calendar months back to today. AddMonths clamps to the end
            // of a shorter month.
            var from = DateTime.Today.AddMonths(-6);
            var to = DateTime.Today;
            return (_current, _svc.Statement(_current.Id, from, to), from, to);
        }

        private void BtnStatement_Click(object sender, RoutedEventArgs e)
        {
            var st = StatementFor();
            if (st is null) return;
            try
            {
                DocumentPrinter.PrintStatement(st.Value.Customer,
                    st.Value.Result, st.Value.From, st.Value.To, App.Settings);
                Ok("Statement sent to printer.");
            }
            catch (Exception ex) { Fail(ex.Message); }
        }

        private void BtnStatementPdf_Click(object sender, RoutedEventArgs e)
        {
            var st = StatementFor();
            if (st is null) return;
            try
            {
                DocumentPrinter.SaveStatementPdf(st.Value.Customer,
                    st.Value.Result, st.Value.From, st.Value.To, App.Settings);
                Ok("Statement PDF created.");
            }
            catch (Exception ex) { Fail(ex.Message); }
        }

        private void BtnRemind_Click(object sender, RoutedEventArgs e)
        {
            var st = StatementFor();
            if (st is null) return;
            // The statement's closing balance is used; zero or a negative balance means nothing is
            // owed, so no message is built.
            var balance = st.Value.Result.Closing;
            if (balance <= 0)
            {
                Ok("This account is settled — nothing to remind.");
                return;
            }
            var msg = $"Dear {st.Value.Customer.Name},\n" +
                      $"This is a friendly reminder from {App.Settings.CompanyName}. " +
                      $"Your outstanding balance is {_cur.Format(balance)}. " +
                      "Kindly arrange payment at your convenience. Thank you.";
            OpenWhatsApp(st.Value.Customer, msg);
        }

        private void BtnWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            if (_current is null) { Fail("Select a customer from the list first."); return; }
            OpenWhatsApp(_current, "Dear " + _current.Name + ", ");
        }

        /// <summary>
        /// Opens WhatsApp in the browser with the message prefilled.
        /// </summary>
        private void OpenWhatsApp(Customer c, string message)
        {
            // Only digits are kept, so "+1 (555) 010" becomes "1555010".
            var digits = new string((c.Phone ?? "")
                .Where(char.IsDigit).ToArray());
            // With no digits the link has no number, and WhatsApp asks the user to choose the
            // contact. The message is percent-encoded so spaces and newlines survive in the query
            // string.
            var url = "https://wa.me/" + digits + "?text=" +
                      Uri.EscapeDataString(message);
            try
            {
                // UseShellExecute lets the operating system open the URL in the default browser
                // instead of treating it as an executable.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(url)
                        { UseShellExecute = true });
                Ok(digits.Length > 0
                    ? "WhatsApp opened."
                    : "WhatsApp opened — no phone saved, pick the contact manually.");
            }
            catch (Exception ex) { Fail(ex.Message); }
        }

        private void Ok(string m)
        {
            Status.Foreground = System.Windows.Media.Brushes.Green;
            Status.Text = m;
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_ready) LoadGrid(TxtSearch.Text);
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var name = FName.Text.Trim();
            if (name.Length == 0)
            {
                Status.Foreground = System.Windows.Media.Brushes.Red;
                Status.Text = "Name is required.";
                return;
            }
            try
            {
                // A value that fails to parse leaves zero with no error shown. Parsing follows the
                // current culture's number format.
                decimal.TryParse(FOpening.Text, out var opening);
                decimal.TryParse(FLimit.Text, out var limit);

                // Null _current means a new customer; the opening balance is used only here.
                if (_current is null)
                {
                    var c = new Customer
                    {
                        Name = name,
                        NameAr = Null(FNameAr.Text),
                        Phone = Null(FPhone.Text),
                        Email = Null(FEmail.Text),
                        TaxRegistrationNumber = Null(FTrn.Text),
                        Address = Null(FAddress.Text),
                        OpeningBalance = opening,
                        CreditLimit = limit,
                    };
                    _svc.Add(c);
                }
                else
                {
                    _current.Name = name;
                    _current.NameAr = Null(FNameAr.Text);
                    _current.Phone = Null(FPhone.Text);
                    _current.Email = Null(FEmail.Text);
                    _current.TaxRegistrationNumber = Null(FTrn.Text);
                    _current.Address = Null(FAddress.Text);
                    // OpeningBalance is not copied back, so the parsed opening value is ignored
                    // when editing.
                    _current.CreditLimit = limit;   // opening balance locked out
                    _svc.Update(_current);
                }
                // The reload keeps the current search text, so the filtered view stays in place
                // after saving.
                LoadGrid(TxtSearch.Text);
                // Clears _current as well as the form, so the next Save adds a new customer
                // instead of editing the last one.
                NewCustomer();
                Status.Foreground = System.Windows.Media.Brushes.Green;
                Status.Text = "✓ Saved";
            }
            catch (Exception ex)
            {
                Status.Foreground = System.Windows.Media.Brushes.Red;
                Status.Text = ex.Message;
            }
        }

        /// <summary>
        /// Turns blank or whitespace-only input into null and trims everything else; for example, "
        /// " becomes null and " a@b " becomes "a@b".
        /// </summary>
        private static string? Null(string? s)
            => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        private void Fail(string m)
        {
            Status.Foreground = System.Windows.Media.Brushes.Red;
            Status.Text = m;
        }
    }
}

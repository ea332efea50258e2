/*
 * Lists active suppliers with a search box and edits one supplier in a side form. _current tells
 * which mode the form is in: null means the next save adds a supplier, otherwise it updates the
 * bound one. Selecting a row calls Bind, and New or a successful save calls NewSupplier. The grid
 * is reloaded after each save.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GarteRio.Core;
using GarteRio.Services;

namespace GarteRio.Desktop.Views
{
    public partial class SuppliersView : UserControl
    {
        private readonly SupplierService _svc = new SupplierService(App.Db, "local");
        private readonly CurrencyConfig _cur;

        /// <summary>
        /// Null while the form is for a new supplier; otherwise the grid item being edited, whose
        /// properties are changed in place on save.
        /// </summary>
        private Supplier? _current;
        /// <summary>
        /// Set last in the constructor, so the initial LoadGrid and NewSupplier do not trigger Bind
        /// or a second load through the event handlers.
        /// </summary>
        private bool _ready;

        public SuppliersView()
        {
            InitializeComponent();
            _cur = CountryProfile.Get(App.Settings.Country).Currency;
            LoadGrid();
            NewSupplier();
            _ready = true;
        }

        // ---------- grid ----------

        private void LoadGrid(string? filter = null)
        {
            List<Supplier> all = _svc.All(activeOnly: true);

            if (!string.IsNullOrWhiteSpace(filter))
            {
                // The filter is lowercased for the name match, so "AL" finds "Alpha". The phone
                // match uses the same lowercased text and is case-sensitive.
                string f = filter.Trim().ToLowerInvariant();
                all = all.Where(s => s.Name.ToLowerInvariant().Contains(f)
                                  || (s.Phone ?? "").Contains(f)).ToList();
            }

            Grid.ItemsSource = all;
        }

        private void NewSupplier()
        {
            _current = null;
            FormTitle.Text = "New Supplier";

            FName.Text = FNameAr.Text = FPhone.Text = FEmail.Text = FTrn.Text = FAddress.Text = "";
            // The opening balance can be typed only when adding; Bind disables the field.
            FOpening.Text = "0";
            FOpening.IsEnabled = true;
            LblBalance.Text = "Payable: —";
            Status.Text = "";
        }

        private void Bind(Supplier s)
        {
            _current = s;
            FormTitle.Text = "Edit Supplier";

            FName.Text = s.Name;
            FNameAr.Text = s.NameAr ?? "";
            FPhone.Text = s.Phone ?? "";
            FEmail.Text = s.Email ?? "";
            FTrn.Text = s.TaxRegistrationNumber ?? "";
            FAddress.Text = s.Address ?? "";
            // OpeningBalance is shown here but locked: it was posted to the ledger when the supplier
            // was added, and the edit path of Save never writes it back.
            FOpening.Text = s.OpeningBalance.ToString();
            FOpening.IsEnabled = false;
            // The payable figure comes from the service, not from OpeningBalance, so it includes
            // whatever has been posted since the supplier was added.
            LblBalance.Text = "Payable: " + _cur.Format(_svc.Balance(s.Id));
            Status.Text = "";
        }

        // ---------- events ----------

        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_ready) return;
            // Reloading the grid can clear the selection; a null SelectedItem fails the pattern
            // and the form is left as is.
            if (Grid.SelectedItem is Supplier s) Bind(s);
        }

        private void BtnNew_Click(object sender, RoutedEventArgs e) => NewSupplier();

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_ready) LoadGrid(TxtSearch.Text);
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            string name = FName.Text.Trim();
            if (name.Length == 0)
            {
                Status.Foreground = System.Windows.Media.Brushes.Red;
                Status.Text = "Name is required.";
                return;
            }

            try
            {
                // The result is ignored, so unparsable text saves an opening balance of 0. When
                // editing, the value is not used at all.
                decimal.TryParse(FOpening.Text, out decimal opening);

                if (_current is null)
                {
                    _svc.Add(new Supplier
                    {
                        Name = name,
                        NameAr = Null(FNameAr.Text),
                        Phone = Null(FPhone.Text),
                        Email = Null(FEmail.Text),
                        TaxRegistrationNumber = Null(FTrn.Text),
                        Address = Null(FAddress.Text),
                        OpeningBalance = opening
                    });
                }
                else
                {
                    // Edits change the object held by the grid before Update; if Update throws,
                    // the grid item keeps the new values while the form stays bound to it.
                    _current.Name = name;
                    _current.NameAr = Null(FNameAr.Text);
                    _current.Phone = Null(FPhone.Text);
                    _current.Email = Null(FEmail.Text);
                    _current.TaxRegistrationNumber = Null(FTrn.Text);
                    _current.Address = Null(FAddress.Text);
                    _svc.Update(_current);
                }

                // The current search text is reapplied, so the grid keeps its filter after a save.
                LoadGrid(TxtSearch.Text);
                NewSupplier();

                // This comes after NewSupplier because that method clears Status; the success
                // message would otherwise be wiped.
                Status.Foreground = System.Windows.Media.Brushes.Green;
                Status.Text = "✓ Saved";
            }
            catch (System.Exception ex)
            {
                Status.Foreground = System.Windows.Media.Brushes.Red;
                Status.Text = ex.Message;
            }
        }

        /// <summary>
        /// Maps blank or whitespace-only input to null, and otherwise trims it, so optional fields
        /// are stored as null rather than empty text.
        /// </summary>
        private static string? Null(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }
}

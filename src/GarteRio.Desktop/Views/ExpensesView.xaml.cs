/*
 * Records expenses and lists the most recent ones, with month-to-date and year-to-date totals. All
 * reads and writes go through one ExpenseService, and amounts are formatted in the configured
 * country's currency. The constructor prepares the form and calls Load. Saving or deleting calls
 * Load again, so the grid and totals match what is stored.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GarteRio.Core;
using GarteRio.Services;

namespace GarteRio.Desktop.Views
{
    public partial class ExpensesView : System.Windows.Controls.UserControl
    {
        readonly ExpenseService _svc = new(App.Db, "local");
        readonly CurrencyConfig _cur;

        public ExpensesView()
        {
            InitializeComponent();
            // The currency is read once here, so a later change of country setting only shows in a
            // newly built view.
            _cur = CountryProfile.Get(App.Settings.Country).Currency;
            foreach (var c in ExpenseService.Categories) FCategory.Items.Add(c);
            FCategory.SelectedIndex = 0;
            FDate.SelectedDate = DateTime.Today;
            Load();
        }

        void Load()
        {
            // Only the 100 most recent expenses are listed, while both totals come from separate
            // Total calls over date ranges.
            Grid.ItemsSource = _svc.Recent(100).Select(ToRow).ToList();
            var today = DateTime.Today;
            // The month range runs from the 1st of the current month through today, e.g. the 1st
            // to the 14th when today is the 14th.
            LblMonth.Text = _cur.Format(_svc.Total(new DateTime(today.Year, today.Month, 1), today));
            LblYear.Text  = _cur.Format(_svc.Total(new DateTime(today.Year, 1, 1), today));
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (!App.License.CanWrite) { Fail("Licence expired — activate to record new expenses."); return; }
            if (!decimal.TryParse(FAmount.Text, out var amt) || amt <= 0) { Fail("Enter a valid amount."); return; }
            // Tax is optional: blank or unparsable text leaves tax at 0, because TryParse sets its
            // out value to the default on failure.
            decimal.TryParse(FTax.Text, out var tax);

            // Indexes 1, 2 and 3 pick Card, BankTransfer and Other; 0, or -1 with nothing
            // selected, falls back to Cash.
            var method = FMethod.SelectedIndex switch { 1 => PaymentMethod.Card, 2 => PaymentMethod.BankTransfer, 3 => PaymentMethod.Other, _ => PaymentMethod.Cash };

            try
            {
                _svc.Add(new Expense
                {
                    Category = FCategory.SelectedItem?.ToString() ?? "Other",
                    Amount = amt,
                    TaxAmount = tax,
                    Method = method,
                    ExpenseDate = FDate.SelectedDate ?? DateTime.Today,
                    Note = string.IsNullOrWhiteSpace(FNote.Text) ? null : FNote.Text.Trim(),
                });
                // Inputs are cleared only after Add succeeds, so a failed save keeps the typed
                // values for correction.
                FAmount.Text = ""; FTax.Text = ""; FNote.Text = "";
                Load(); Ok("✓ Expense saved.");
            }
            catch (Exception ex) { Fail(ex.Message); }
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            // Deleting needs a selected grid row and a Yes on the confirmation; r.Id is the
            // expense Id copied in ToRow.
            if (Grid.SelectedItem is not Row r) { Fail("Select an expense to delete."); return; }
            if (MessageBox.Show("Delete this expense?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            _svc.Delete(r.Id);
            Load(); Ok("Deleted.");
        }

        void Ok(string m)   { Status.Foreground = System.Windows.Media.Brushes.Green; Status.Text = m; }
        void Fail(string m) { Status.Foreground = System.Windows.Media.Brushes.Red;   Status.Text = m; }

        Row ToRow(Expense e) => new()
        {
            Id = e.Id,
            DateText = e.ExpenseDate.ToLocalTime().ToString("dd MMM yyyy"),
            Number = e.Number, Category = e.Category, Note = e.Note ?? "",
            Method = e.Method.ToString(), TotalText = _cur.Format(e.Total),
        };

        public sealed class Row
        {
            public Guid Id { get; init; }
            public string DateText { get; init; } = "";
            public string Number { get; init; } = "";
            public string Category { get; init; } = "";
            public string Note { get; init; } = "";
            public string Method { get; init; } = "";
            public string TotalText { get; init; } = "";
        }
    }
}

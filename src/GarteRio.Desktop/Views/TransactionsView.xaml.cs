using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GarteRio.Core;
using GarteRio.Desktop.Printing;
using GarteRio.Desktop.Services;
using GarteRio.Services;

namespace GarteRio.Desktop.Views;

/// <summary>The sales book — every invoice, filterable, with the full document actions per invoice: receipt, A4, PDF, WhatsApp.</summary>
public partial class TransactionsView : UserControl
{
    private readonly CurrencyConfig _cur;
    /// <summary>
    /// Both services are bound to App.Db when the view is built, so a view created before a restore
    /// still holds the old database.
    /// </summary>
    private readonly SalesService _sales = new SalesService(App.Db, "local");
    private readonly CustomerService _customers = new CustomerService(App.Db, "local");
    private readonly System.Action<UserControl>? _navigate;

    public TransactionsView(System.Action<UserControl>? navigate = null)
    {
        InitializeComponent();
        _navigate = navigate;
        _cur = CountryProfile.Get(App.Settings.Country).Currency;
        // With no navigate callback there is nowhere to send a new sale, so the button is hidden
        // rather than left to do nothing.
        if (_navigate is null) BtnNew.Visibility = Visibility.Collapsed;
        Load();
    }

    private void BtnNew_Click(object sender, RoutedEventArgs e) => _navigate?.Invoke(new POSView());

    /// <summary>Opening a bill pulls it up so it can be PAID — the receivables workflow.</summary>
    private void BtnOpen_Click(object sender, RoutedEventArgs e) => OpenSelected();

    private void Grid_DoubleClick(object sender, MouseButtonEventArgs e) => OpenSelected();

    private void OpenSelected()
    {
        var inv = Selected();
        if (inv is null) return;
        new InvoiceDetailWindow(inv) { Owner = Window.GetWindow(this) }.ShowDialog();
        // Reload with the current search text so paying a bill does not clear the user's filter.
        Load(TxtSearch.Text);                              // the settlement updates the books and receivables
    }

    /// <summary>
    /// What the rows actually display — the customer's NAME as well as the number. A bill to a
    /// known customer always carries the customer's name; only true cash sales have none.
    /// </summary>
    public sealed class TxnRow
    {
        public Guid     Id           { get; init; }
        public string   Number       { get; init; } = "";
        public string   CustomerName { get; init; } = "";
        public string   DateText     { get; init; } = "";
        /// <summary>When payment was due — on the bill itself, so credit terms are unmistakable.</summary>
        public string   DueText      { get; init; } = "";
        public Guid?    CustomerId   { get; init; }
        public string   TotalText    { get; init; } = "";
        public string   BalanceText  { get; init; } = "";
        public string   StatusText   { get; init; } = "";
    }

    /// <summary>
    /// The grid shows the 100 matches for the term, while the two totals always come from a wider,
    /// unfiltered set.
    /// </summary>
    private void Load(string? term = null)
    {
        var rows = _sales.Search(term, 100).Select(ToRow).ToList();
        Grid.ItemsSource = rows;

        // The unsettled amount across the 500 most recent bills — the running "owed to you"
        // figure, regardless of the search term.
        var all = _sales.Search(null, 500);
        // Each bill adds GrandTotal minus AmountPaid. A 100 bill with 40 paid adds 60.
        SumBilled.Text = _cur.Format(all.Sum(i => i.GrandTotal - i.AmountPaid));
        var overdue = all.Where(i => i.IsOverdue).ToList();
        // With no overdue bills only a zero amount is shown, with no "(0 bills)" suffix.
        SumOwed.Text = overdue.Count == 0 ? _cur.Format(0m)
            : $"{_cur.Format(overdue.Sum(i => i.GrandTotal - i.AmountPaid))}  ({overdue.Count} bills)";
    }

    private TxnRow ToRow(SalesInvoice i)
    {
        var balance = i.GrandTotal - i.AmountPaid;
        // A balance of zero or less counts as settled, so an overpaid bill also reads PAID.
        var settled = balance <= 0;
        return new TxnRow
        {
            Id           = i.Id,
            Number       = i.Number,
            CustomerName = string.IsNullOrWhiteSpace(i.CustomerName) ? "Cash Customer" : i.CustomerName,
            CustomerId   = i.CustomerId,
            DateText     = i.InvoiceDate.ToLocalTime().ToString("dd MMM yyyy"),
            // A legacy invoice with no due date was a cash sale — call it out rather than inventing one.
            DueText      = i.PaymentTermDays <= 0 && !i.IsOverdue ? "On receipt"
                         : i.DueDate.ToLocalTime().ToString("dd MMM yyyy"),
            TotalText    = _cur.Format(i.GrandTotal),
            BalanceText  = _cur.Format(balance),
            StatusText   = settled ? "PAID"
                         : i.IsOverdue ? $"OVERDUE {i.DaysOverdue}d"
                         : i.AmountPaid > 0 ? "PART PAID" : "UNPAID"
        };
    }

    /// <summary>
    /// Every keystroke re-runs both searches.
    /// </summary>
    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e) => Load(TxtSearch.Text);

    private SalesInvoice? Selected()
    {
        // Without a selected row the status line explains why nothing happened, and callers get
        // null.
        if (Grid.SelectedItem is not TxnRow row) { Fail("Select an invoice from the list first."); return null; }
        // The grid holds lightweight rows, so the full invoice — its lines and payments — is
        // reloaded here, the moment it is actually needed for printing or sending.
        return _sales.WithLines(row.Id);
    }

    private void BtnReceipt_Click(object sender, RoutedEventArgs e)
    {
        var inv = Selected();
        if (inv is null) return;
        try { DocumentPrinter.PrintReceipt(inv, App.Settings); Ok($"Receipt sent for {inv.Number}."); }
        catch (Exception ex) { Fail(ex.Message); }
    }

    private void BtnA4_Click(object sender, RoutedEventArgs e)
    {
        var inv = Selected();
        if (inv is null) return;
        try { DocumentPrinter.PrintA4(inv, App.Settings); Ok($"Invoice sent for {inv.Number}."); }
        catch (Exception ex) { Fail(ex.Message); }
    }

    private void BtnPdf_Click(object sender, RoutedEventArgs e)
    {
        var inv = Selected();
        if (inv is null) return;
        try { DocumentPrinter.SaveAsPdf(inv, App.Settings); Ok($"PDF created for {inv.Number}."); }
        catch (Exception ex) { Fail(ex.Message); }
    }

    /// <summary>
    /// Sends the invoice on WhatsApp — opens a chat with the customer's number and a prefilled
    /// message. WhatsApp does not accept an attached file from a link, so the user attaches the
    /// PDF saved earlier.
    /// </summary>
    private void BtnWhatsApp_Click(object sender, RoutedEventArgs e)
    {
        var inv = Selected();
        if (inv is null) return;

        // Retail sales have no customer and so no phone number on file.
        var phone = inv.CustomerId is { } cid
            ? _customers.All(false).FirstOrDefault(c => c.Id == cid)?.Phone
            : "";
        // Only digits are kept, so "+1 555-0100" becomes "15550100", the form the wa.me link
        // takes.
        var digits = new string((phone ?? "").Where(char.IsDigit).ToArray());

        var balance = inv.GrandTotal - inv.AmountPaid;
        var text = $"{App.Settings.CompanyName}\n" +
                   $"Invoice {inv.Number} — {inv.InvoiceDate.ToLocalTime():dd MMM yyyy}\n" +
                   $"Total: {_cur.Format(inv.GrandTotal)}\n" +
                   (balance > 0 ? $"Balance due: {_cur.Format(balance)}\n" : "Paid in full. Thank you!\n") +
                   "Your invoice is attached.";

        // With no digits the link has no recipient, and WhatsApp opens with the message but no
        // chat chosen.
        var url = "https://wa.me/" + digits + "?text=" + Uri.EscapeDataString(text);
        try
        {
            // On .NET 8, UseShellExecute must be true for a URL to open in the default handler
            // instead of being run as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            Ok(digits.Length > 0
                ? "WhatsApp opened. Attach the PDF you saved, then send."
                : "WhatsApp opened — this customer has no phone number saved, so pick the contact manually.");
        }
        catch (Exception ex) { Fail(ex.Message); }
    }

    /// <summary>
    /// Ok and Fail share one status line, so each message replaces the last and only its colour
    /// marks success or failure.
    /// </summary>
    private void Ok(string m)   { Status.Foreground = System.Windows.Media.Brushes.Green; Status.Text = m; }
    private void Fail(string m) { Status.Foreground = System.Windows.Media.Brushes.Red;   Status.Text = m; }
}

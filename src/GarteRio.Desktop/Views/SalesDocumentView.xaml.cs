/*
 * Screen for creating and listing one kind of sales document, chosen by the DocumentType passed
 * in. Products are searched and double-clicked into an in-memory cart, and totals are recomputed
 * through SalesService.Preview after every cart change. Saving hands the cart to
 * SalesDocumentService.Create, then clears it and reloads the list. Selecting a listed document
 * rebuilds a bar of conversion buttons from DocumentFlow, and converting to an invoice also prints
 * a receipt. Every outcome is reported in the Status text.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.ObjectModel;
using GarteRio.Core;
using GarteRio.Desktop.Printing;
using GarteRio.Services;

namespace GarteRio.Desktop.Views;

public partial class SalesDocumentView : UserControl
{
    /// <summary>
    /// Stays false until the constructor finishes, so the search handler does nothing while the
    /// grids are still being set up.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Cart shared by AddToCart, RemoveLine_Click, Recalc and BtnSave_Click; it is cleared only
    /// after a successful save.
    /// </summary>
    private readonly ObservableCollection<CartLine> _cart = new();
    private readonly ProductService _products = new(App.Db, "local");
    private readonly CustomerService _customers = new(App.Db, "local");
    private readonly SalesDocumentService _docs = new(App.Db, "local");
    private readonly DocumentType _type;
    private readonly CompanySettings _s = App.Settings;
    private readonly CurrencyConfig _cur;

    public SalesDocumentView(DocumentType type)
    {
        InitializeComponent();
        _type = type;
        _cur = CountryProfile.Get(_s.Country).Currency;
        // For example, SalesOrder gives "New Sales Order", "Sales Orders" and "Save Sales Order".
        var label = Label(type);
        Heading.Text = $"New {label}";
        LblExisting.Text = label + "s";
        BtnSave.Content = $"Save {label}";
        LblTaxName.Text = CountryProfile.Get(_s.Country).TaxLabel;

        CartGrid.ItemsSource = _cart;
        ProductGrid.ItemsSource = _products.All();
        // The first entry has a null Tag, so saving while it stays selected passes a null
        // customer.
        CmbCustomer.Items.Add(new ComboBoxItem { Content = "Cash Customer", Tag = null, IsSelected = true });
        foreach (var c in _customers.All()) CmbCustomer.Items.Add(new ComboBoxItem { Content = c.Name, Tag = c });
        // The convert buttons depend on the selected document, so they are rebuilt on every
        // selection change.
        DocGrid.SelectionChanged += (_, _) => BuildConvertBar();
        LoadDocs();
        Recalc();
        // Set last so that search events are handled only once the grids are filled.
        _ready = true;
    }

    /// <summary>
    /// Types not listed fall back to their enum name; TargetLabel overrides this for SalesInvoice.
    /// </summary>
    private static string Label(DocumentType t) => t switch
    {
        DocumentType.Quote => "Quote",
        DocumentType.SalesOrder => "Sales Order",
        DocumentType.DeliveryNote => "Delivery Note",
        _ => t.ToString(),
    };

    private void LoadDocs() => DocGrid.ItemsSource = _docs.List(_type);

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_ready) return;
        // An empty or whitespace query shows the full list; otherwise the match is a
        // case-insensitive substring of name or SKU, so "ab" matches SKU "AB-12".
        var q = TxtSearch.Text.Trim().ToLowerInvariant();
        var all = _products.All();
        ProductGrid.ItemsSource = string.IsNullOrEmpty(q) ? all
            : all.Where(p => p.Name.ToLowerInvariant().Contains(q) || p.Sku.ToLowerInvariant().Contains(q)).ToList();
    }

    private void ProductGrid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (ProductGrid.SelectedItem is Product p) AddToCart(p);
    }

    private void AddToCart(Product p)
    {
        // A product already in the cart gets its quantity raised by one instead of a second line.
        var line = _cart.FirstOrDefault(c => c.Product.Id == p.Id);
        if (line != null) line.Quantity += 1;
        else _cart.Add(new CartLine { Product = p, Quantity = 1 });
        // Refreshes the grid so a raised quantity on an existing line is shown.
        CartGrid.Items.Refresh();
        Recalc();
    }

    private void RemoveLine_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is CartLine line) { _cart.Remove(line); Recalc(); }
    }

    /// <summary>
    /// Recalc is queued at Background priority so it runs after the edited value has been written
    /// to the line; calling it directly would read the old value.
    /// </summary>
    private void CartGrid_CellEditEnding(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
        => Dispatcher.BeginInvoke(new Action(Recalc), System.Windows.Threading.DispatcherPriority.Background);

    private void Recalc()
    {
        var t = new SalesService(App.Db, "local").Preview(_cart, _s.PricesIncludeTax, _s.CurrencyDecimals);
        LblSub.Text = _cur.Format(t.Subtotal);
        LblTax.Text = _cur.Format(t.TaxTotal);
        LblTotal.Text = _cur.Format(t.GrandTotal);
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // An empty cart is rejected before any service call.
        if (_cart.Count == 0) { Fail("Add at least one line."); return; }
        var customer = (CmbCustomer.SelectedItem as ComboBoxItem)?.Tag as Customer;
        try
        {
            // If Create throws, the cart is left intact for a retry and the message goes to
            // Status.
            var doc = _docs.Create(_type, customer, _cart, _s.PricesIncludeTax, _s.CurrencyDecimals);
            _cart.Clear(); Recalc(); LoadDocs();
            Status.Foreground = Brushes.Green;
            Status.Text = $"✓ {doc.Number} saved" + (doc.StockIssued ? " (stock issued)" : "");
        }
        catch (Exception ex) { Fail(ex.Message); }
    }

    // ── Convert the selected document to the next step of the flow ──────
    private void BuildConvertBar()
    {
        // Cleared first so buttons from a previous selection never remain, even when nothing, or a
        // document that cannot be converted, is selected.
        ConvertBar.Children.Clear();
        var doc = DocGrid.SelectedItem as SalesDocument;
        if (doc == null || !DocumentFlow.CanConvert(doc.Status)) return;
        foreach (var target in DocumentFlow.AllowedNext(doc.Type))
        {
            var btn = new Button
            {
                Content = "→ " + TargetLabel(target),
                Height = 26,
                Margin = new Thickness(4, 0, 0, 0),
                Padding = new Thickness(8, 0, 8, 0),
            };
            // Each button captures the document and its own target.
            btn.Click += (_, _) => DoConvert(doc, target);
            ConvertBar.Children.Add(btn);
        }
    }

    private static string TargetLabel(DocumentType t) => t == DocumentType.SalesInvoice ? "Invoice" : Label(t);

    private void DoConvert(SalesDocument doc, DocumentType target)
    {
        try
        {
            // activeOnly: false lets an inactive customer linked to the document still be found;
            // with no match, customer stays null.
            var customer = doc.CustomerId.HasValue
                ? _customers.All(activeOnly: false).FirstOrDefault(c => c.Id == doc.CustomerId) : null;
            // Paid in full by cash when converting to an invoice.
            decimal paid = target == DocumentType.SalesInvoice ? doc.GrandTotal : 0;
            var result = _docs.Convert(doc, target, customer, paid, PaymentMethod.Cash, _s.CurrencyDecimals);

            // The list is reloaded and the bar rebuilt so the buttons reflect the document's state
            // after conversion.
            LoadDocs();
            BuildConvertBar();
            if (result is SalesInvoice inv)
            {
                DocumentPrinter.PrintReceipt(inv, _s);
                Status.Text = $"✓ Converted to invoice {inv.Number}";
            }
            else if (result is SalesDocument d)
            {
                Status.Text = $"✓ Converted to {TargetLabel(target)} {d.Number}";
            }
            Status.Foreground = Brushes.Green;
        }
        catch (Exception ex) { Fail(ex.Message); }
    }

    /// <summary>
    /// Shared error path, showing the message in red.
    /// </summary>
    private void Fail(string m) { Status.Foreground = Brushes.Red; Status.Text = m; }
}

/*
 * A point-of-sale screen builds a cart from a searchable catalogue, a suggestion popup or category
 * tiles, keeps the bill's totals live, and posts the sale. Every pick goes through AddToCart,
 * which either raises an existing line's quantity or adds a new line, possibly priced at the named
 * customer's last price. Cart and discount changes then run Recalc, which takes totals from
 * SalesService.Preview, subtracts the whole-bill discount and refills the Paid box unless the user
 * has typed over it. Post checks the input and the licence, hands everything to PostSale,
 * optionally prints or shares the receipt, then resets the screen. The _ready flag stops handlers
 * from acting while the constructor is still filling the controls.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GarteRio.Core;
using GarteRio.Services;

namespace GarteRio.Desktop.Views;

public partial class POSView : UserControl
{
    readonly StockService _stock = new(App.Db, "local");
    readonly ProductService _products = new(App.Db, "local");
    readonly CustomerService _customers = new(App.Db, "local");
    readonly CategoryService _categories = new(App.Db, "local");
    readonly SalesService _sales = new(App.Db, "local");
    /// <summary>
    /// The grid is bound to this collection, but quantity changes happen inside existing CartLine
    /// objects, so AddToCart refreshes the grid explicitly.
    /// </summary>
    readonly ObservableCollection<GarteRio.Services.CartLine> _cart = new();
    readonly CompanySettings _s = App.Settings;
    /// <summary>
    /// Holds the text Recalc last wrote into Paid; while the box still equals it the user has not
    /// edited it, so Recalc may overwrite it. Every reset blanks it so the next Recalc refills the
    /// box.
    /// </summary>
    string _lastAutoPaid = "";
    /// <summary>
    /// _ready stays false until the constructor ends, because setting SelectedIndex and
    /// SelectedDate there raises the change handlers early.
    /// </summary>
    bool _ready, _tileView;
    Guid? _tileCategoryId;          // null = All
    readonly CurrencyConfig _cur;
    /// <summary>
    /// False means the discount box holds a currency amount, true a percentage; BtnDiscMode_Click
    /// flips it.
    /// </summary>
    bool _discPct;

    public POSView()
    {
        InitializeComponent();
        _cur = CountryProfile.Get(_s.Country).Currency;
        BtnDiscMode.Content = _cur.CurrencyCode;
        LblTaxName.Text = CountryProfile.Get(_s.Country).TaxLabel;
        CartGrid.ItemsSource = _cart;
        ProductGrid.ItemsSource = _products.All(true);

        var customers = _customers.All(true);
        // The first entry has a null Tag, and the code reads Tag as the Customer, so choosing it
        // means no named customer: no last-price lookup, and a credit sale is refused in Post.
        CmbCustomer.Items.Add(new ComboBoxItem { Content = "Cash Customer", Tag = null, IsSelected = true });
        foreach (var c in customers) CmbCustomer.Items.Add(new ComboBoxItem { Content = c.Name, Tag = c });

        // Combo positions match TermOptions positions one for one, which RecalcDue and Post rely
        // on when they index TermOptions by SelectedIndex.
        foreach (var (label, _) in SalesService.TermOptions) CmbTerms.Items.Add(label);
        CmbTerms.SelectedIndex = 0;
        DateInvoice.SelectedDate = DateTime.Today;
        DateDue.SelectedDate = DateTime.Today;

        // Runs before _ready is set so the Paid box starts with the empty bill's payable.
        Recalc();
        _ready = true;
    }

    // ----------------------------------------------------------- mode / terms
    bool Credit => RbCredit.IsChecked == true;

    void Mode_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        TermsRow.Visibility = Credit ? Visibility.Visible : Visibility.Collapsed;
        // These indices follow the mapping in Post's switch: 0 Cash, 1 bank transfer, 2 cheque,
        // anything else credit.
        CmbMethod.SelectedIndex = Credit ? 3 : 0;   // "On credit" : "Cash"
        TxtPaid.IsEnabled = !Credit;
        // Post also forces paid to zero for credit, so this only keeps the box consistent with
        // what will be saved.
        if (Credit) TxtPaid.Text = "0";
        RecalcDue();
    }

    void Terms_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_ready) RecalcDue();
    }

    void InvoiceDate_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_ready) RecalcDue();       // keep "Due" = invoice date + terms
    }

    /// <summary>Due date = invoice date + chosen terms.</summary>
    void RecalcDue()
    {
        // SelectedIndex is -1 when nothing is chosen; Math.Max falls back to the first term. For
        // example, a 30-day term gives a due date 30 days after the invoice date, or after today
        // when no invoice date is set.
        var i = Math.Max(0, CmbTerms.SelectedIndex);
        var days = SalesService.TermOptions[i].Days;
        var invoiceDate = DateInvoice.SelectedDate ?? DateTime.Today;
        DateDue.SelectedDate = invoiceDate.AddDays(days);
    }

    void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_ready) return;
        // Name and SKU match case-insensitively; the barcode is not lowercased, so it matches only
        // where the lowercased query equals its characters.
        var q = TxtSearch.Text.Trim().ToLowerInvariant();
        var all = _products.All(true);
        var matches = string.IsNullOrEmpty(q) ? all
            : all.Where(p => p.Name.ToLowerInvariant().Contains(q) ||
                             p.Sku.ToLowerInvariant().Contains(q) ||
                             (p.Barcode ?? "").Contains(q)).ToList();
        ProductGrid.ItemsSource = matches;              // the browsable catalogue

        if (_tileView) RebuildTiles();

        if (string.IsNullOrEmpty(q))
        {
            // The old suggestions go too, so Enter on the empty box adds nothing.
            SuggestPopup.IsOpen = false;
            SuggestList.ItemsSource = null;
            return;
        }
        // Each suggestion carries on-hand stock, fetched with one GetOnHand call per matching
        // product.
        SuggestList.ItemsSource = matches.Select(p => new SuggestRow(p, _stock.GetOnHand(p.Id))).ToList();
        SuggestPopup.IsOpen = matches.Count > 0;
    }

    // ---------------------------------------------------------- simple/tiles
    void BtnViewToggle_Click(object sender, RoutedEventArgs e)
    {
        _tileView = !_tileView;
        BtnViewToggle.Content = _tileView ? "List" : "Tiles";
        ProductGrid.Visibility = _tileView ? Visibility.Collapsed : Visibility.Visible;
        TilePanel.Visibility = _tileView ? Visibility.Visible : Visibility.Collapsed;
        SuggestPopup.IsOpen = false;
        if (_tileView) { LoadCategoryBar(); RebuildTiles(); }
    }

    void LoadCategoryBar()
    {
        // The "All" chip has a null Id; each chip is marked selected when its Id equals the
        // current filter.
        var chips = new System.Collections.Generic.List<CategoryChip>
        {
            new(null, "All", _tileCategoryId == null),
        };
        foreach (var c in _categories.All())
            chips.Add(new CategoryChip(c.Id, c.Name, _tileCategoryId == c.Id));
        CategoryBar.ItemsSource = chips;
    }

    void CategoryTile_Click(object sender, RoutedEventArgs e)
    {
        // A null or non-Guid Tag gives null, which means "All".
        _tileCategoryId = (sender as FrameworkElement)?.Tag as Guid?;
        LoadCategoryBar();
        RebuildTiles();
    }

    void RebuildTiles()
    {
        var q = TxtSearch.Text.Trim().ToLowerInvariant();
        // Tiles apply the category filter plus the same text match as the search box.
        var products = _products.All(true)
            .Where(p => _tileCategoryId == null || p.CategoryId == _tileCategoryId)
            .Where(p => string.IsNullOrEmpty(q)
                || p.Name.ToLowerInvariant().Contains(q)
                || p.Sku.ToLowerInvariant().Contains(q)
                || (p.Barcode ?? "").Contains(q))
            .ToList();
        ProductTiles.ItemsSource = products.Select(p => new ProductTileVM(p, _cur.Format(p.SalePrice))).ToList();
    }

    void ProductTile_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is GarteRio.Core.Product p) AddToCart(p);
    }

    void TxtSearch_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            var code = TxtSearch.Text.Trim();
            // Enter prefers an exact barcode, then an exact SKU, then the first suggestion; with
            // none of these nothing is added.
            var exact = _products.FindByBarcode(code) ?? _products.FindBySku(code);
            if (exact != null) CommitPick(exact);
            else if (SuggestList.Items.Count > 0) CommitPick(((SuggestRow)SuggestList.Items[0]).Product);
            return;
        }

        if (e.Key == Key.Down && SuggestPopup.IsOpen && SuggestList.Items.Count > 0)
        {
            // Moving focus into the list lets the arrow keys browse it.
            SuggestList.SelectedIndex = 0;
            (SuggestList.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape) SuggestPopup.IsOpen = false; // Esc dismisses the list
    }

    /// <summary>Choosing a product in the panel (Enter or a click) adds it.</summary>
    void SuggestList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a click commits at once, so the arrow keys can browse and Enter picks; CommitPick
        // clears the list so the same row isn't added twice.
        if (Mouse.LeftButton == MouseButtonState.Pressed && SuggestList.SelectedItem is SuggestRow row)
            CommitPick(row.Product);
    }

    /// <summary>Enter / Escape while browsing the list.</summary>
    void SuggestList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && SuggestList.SelectedItem is SuggestRow row)
        {
            CommitPick(row.Product);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            SuggestPopup.IsOpen = false;
            TxtSearch.Focus();
        }
    }

    /// <summary>
    /// Clearing the search box raises TextChanged with an empty query, which resets the catalogue
    /// and closes the popup.
    /// </summary>
    void CommitPick(GarteRio.Core.Product p)
    {
        SuggestPopup.IsOpen = false;
        SuggestList.ItemsSource = null;
        AddToCart(p);
        TxtSearch.Clear();
        TxtSearch.Focus();
    }

    void ProductGrid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ProductGrid.SelectedItem is GarteRio.Core.Product p) AddToCart(p);
    }

    void AddToCart(GarteRio.Core.Product p)
    {
        // One line per product: picking it again adds 1 to the quantity and keeps whatever price
        // that line already has.
        var existing = _cart.FirstOrDefault(c => c.Product.Id == p.Id);
        if (existing != null) { existing.Quantity += 1m; }
        else
        {
            var line = new GarteRio.Services.CartLine { Product = p, Quantity = 1m };

            // Same customer asking for an item again? Default to the last price
            // they paid.
            if (((CmbCustomer.SelectedItem as ComboBoxItem)?.Tag as GarteRio.Core.Customer) is { } cust)
            {
                // Only new lines with a named customer look up a previous price; when a value
                // comes back, it overrides the catalogue price and the status reports it.
                var last = _sales.LastPriceFor(cust.Id, p.Id);
                if (last is { } lp)
                {
                    line.PriceOverride = lp.UnitPrice;
                    Status.Foreground = System.Windows.Media.Brushes.DarkViolet;
                    Status.Text = $"{p.Name}: last price to {cust.Name} was {_cur.Format(lp.UnitPrice)} on {lp.InvoiceDate:dd MMM yyyy} — applied.";
                }
            }

            _cart.Add(line);
        }
        CartGrid.Items.Refresh();
        Recalc();
    }

    void RemoveLine_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is GarteRio.Services.CartLine line)
        {
            _cart.Remove(line);
            Recalc();
        }
    }

    /// <summary>
    /// CellEditEnding fires before the edited value is written into the CartLine, so the work is
    /// queued at Background priority to run after the commit.
    /// </summary>
    void CartGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        => Dispatcher.BeginInvoke(() =>
        {
            Recalc();

            // A sale below cost is allowed, but never silent — a junior making a
            // mistake must be able to see they just sold at a loss.
            var loss = _cart.FirstOrDefault(l =>
                l.Product.PurchasePrice is { } cost && cost > 0 && l.Price < cost);
            if (loss != null)
            {
                Status.Foreground = System.Windows.Media.Brushes.DarkOrange;
                Status.Text = $"⚠ {loss.Product.Name}: price {_cur.Format(loss.Price)} is below cost {_cur.Format(loss.Product.PurchasePrice!.Value)}.";
            }
        }, System.Windows.Threading.DispatcherPriority.Background);

    void Recalc()
    {
        // The discount is taken from the grand total, after tax.
        var totals = _sales.Preview(_cart, _s.PricesIncludeTax, _s.CurrencyDecimals);
        var disc = CurrentBillDiscount(totals.GrandTotal);
        var payable = totals.GrandTotal - disc;
        LblSub.Text = _cur.Format(totals.Subtotal);
        LblTax.Text = _cur.Format(totals.TaxTotal);
        LblDisc.Text = disc > 0 ? "−" + _cur.Format(disc) : "";
        LblTotal.Text = _cur.Format(payable);
        // Example: Recalc wrote "12.5", the user typed "20"; the texts differ, so later
        // recalculations leave "20" alone until a reset blanks both.
        if (string.IsNullOrWhiteSpace(TxtPaid.Text) || TxtPaid.Text == _lastAutoPaid)
        {
            // At most the currency's decimals, so at two a payable of 12.5 shows as "12.5" and 12
            // as "12", and at three 12.505 stays "12.505".
            TxtPaid.Text = payable.ToString("0." + new string('#', _s.CurrencyDecimals));
            _lastAutoPaid = TxtPaid.Text;
        }
    }

    /// <summary>
    /// The whole-bill discount as an amount, valid for a given payable, read
    /// from the box — a percentage is priced off that payable.
    /// </summary>
    decimal CurrentBillDiscount(decimal payable)
    {
        // Text that does not parse leaves raw at 0, so no discount. With a percentage of 10 on
        // 125.55 at two decimals, 12.555 rounds away from zero to 12.56; an amount of 200 on a
        // payable of 150 is capped at 150.
        decimal.TryParse(TxtDisc.Text, out var raw);
        if (raw <= 0 || payable <= 0) return 0m;
        var v = _discPct ? Math.Round(payable * raw / 100m, _s.CurrencyDecimals, MidpointRounding.AwayFromZero) : raw;
        return Math.Min(v, payable);        // a bill can be free, never negative
    }

    void Disc_Changed(object sender, TextChangedEventArgs e) { if (_ready) Recalc(); }

    /// <summary>Toggle the box between a currency amount and a percentage.</summary>
    void BtnDiscMode_Click(object sender, RoutedEventArgs e)
    {
        // The number in the box stays and is simply reread in the new unit.
        _discPct = !_discPct;
        BtnDiscMode.Content = _discPct ? "%" : _cur.CurrencyCode;
        if (_ready) Recalc();
    }

    /// <summary>
    /// Quick Add from the POS — when someone walks up holding an item that
    /// isn't yet in the system. Creates it and adds it straight to the bill.
    /// </summary>
    void BtnAddProduct_Click(object sender, RoutedEventArgs e)
    {
        // The dialog is seeded with whatever was in the search box.
        var dlg = new AddProductQuickWindow(TxtSearch.Text) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true && dlg.Saved is { } created)
        {
            TxtSearch.Text = "";
            ProductGrid.ItemsSource = _products.All(true);   // show it in the catalogue too
            AddToCart(created);
            Status.Foreground = System.Windows.Media.Brushes.Green;
            Status.Text = "✓ " + created.Name + " created and added to the bill.";
        }
    }

    void BtnClear_Click(object sender, RoutedEventArgs e)
    {
        // Blanking _lastAutoPaid lets the following Recalc refill the Paid box.
        _cart.Clear();
        TxtPaid.Text = "";
        TxtDisc.Text = "";
        _lastAutoPaid = "";
        Status.Text = "";
        Recalc();
    }

    void BtnCheckout_Click(object sender, RoutedEventArgs e) => Post(offerOutput: true);

    void BtnSaveNew_Click(object sender, RoutedEventArgs e) => Post(offerOutput: false);

    void Post(bool offerOutput)
    {
        // ---- simple mode: one amount, no items — "just record the day's takings"
        decimal.TryParse(TxtAmountOnly.Text, out var onlyAmount);
        // An empty cart switches to amount-only billing, where TxtAmountOnly is the whole bill;
        // text that does not parse reads as 0 and is rejected.
        bool amountOnly = _cart.Count == 0;

        if (amountOnly && onlyAmount <= 0)
        {
            Fail("Add an item, or enter an amount to bill.");
            return;
        }
        var method = CmbMethod.SelectedIndex switch
        {
            0 => PaymentMethod.Cash,
            1 => PaymentMethod.BankTransfer,
            2 => PaymentMethod.Cheque,
            _ => PaymentMethod.Credit,
        };
        var customer = (CmbCustomer.SelectedItem as ComboBoxItem)?.Tag as GarteRio.Core.Customer;
        decimal.TryParse(TxtPaid.Text, out var paid);
        if (Credit || method == PaymentMethod.Credit) paid = 0m;   // strict terms: a credit sale is unpaid

        if (customer == null && (Credit || method == PaymentMethod.Credit))
        {
            Fail("A credit sale needs a named customer — who owes you?");
            return;
        }

        var termIndex = Math.Max(0, CmbTerms.SelectedIndex);
        // Term days apply only in credit mode; choosing the credit method while in cash mode still
        // posts with 0 days.
        var finalDays = Credit ? SalesService.TermOptions[termIndex].Days : 0;
        var date = DateInvoice.SelectedDate ?? DateTime.Today;

        try
        {
            // Nothing has been sold yet if this trips — say so plainly, don't hide it.
            if (!App.License.CanWrite)
            {
                if (MessageBox.Show("Your trial or subscription has ended. New invoices are paused; you can still view and print existing ones.\n\nOpen the Activate window now?",
                        "Licence required", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    new ActivationWindow(false).ShowDialog();
                return;
            }

            // The discount is recomputed against the gross being posted, so in amount-only mode a
            // percentage is taken from the typed amount.
            var gross = amountOnly ? onlyAmount
                                   : _sales.Preview(_cart, _s.PricesIncludeTax, _s.CurrencyDecimals).GrandTotal;
            var disc = CurrentBillDiscount(gross);

            // In amount-only mode the cart is empty and the typed total stands in for the lines,
            // taxed at the company rate.
            var inv = _sales.PostSale(_cart, customer, paid, method, _s.PricesIncludeTax, _s.CurrencyDecimals,
                termDays: finalDays, invoiceDate: date,
                amountOnlyTotal: amountOnly ? onlyAmount : null,
                amountOnlyTaxRate: amountOnly ? _s.TaxRate : 0m,   // apply the company rate, not zero
                billDiscount: disc);

            if (offerOutput)
            {
                var ch = MessageBox.Show(
                    $"Sale {inv.Number} posted.\n\nYes = print 80mm receipt    No = share on WhatsApp    Cancel = nothing",
                    "Sale complete", MessageBoxButton.YesNoCancel, MessageBoxImage.Information);
                // Output runs in its own try block so a print or share failure cannot reach the
                // outer catch, which would report the posted sale as failed.
                try
                {
                    if (ch == MessageBoxResult.Yes)
                        GarteRio.Desktop.Printing.DocumentPrinter.PrintReceipt(inv, _s);
                    else if (ch == MessageBoxResult.No)
                    {
                        var doc = GarteRio.Desktop.Printing.DocumentPrinter.ReceiptDocument(inv, _s);
                        var msg = $"Dear {inv.CustomerName}, thank you for your purchase. " +
                                  $"Invoice {inv.Number} for {_cur.Format(inv.GrandTotal)} is attached.";
                        MessageBox.Show(GarteRio.Desktop.Printing.ReceiptShare.ShareToWhatsApp(
                            doc, "Invoice_" + inv.Number, customer?.Phone, msg), "Share receipt",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (Exception pe)
                {
                    // The sale is already saved — a failed print must never look like a failed sale.
                    MessageBox.Show($"Output failed: {pe.Message}\n\nThe sale is saved — you can reprint it from Sales > Transactions.",
                        "Print", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            Status.Foreground = System.Windows.Media.Brushes.Green;
            Status.Text = finalDays > 0
                ? $"✓ {inv.Number} — {_cur.Format(inv.GrandTotal)} · due {inv.DueDate:dd MMM}"
                : $"✓ {inv.Number} posted. Total {_cur.Format(inv.GrandTotal)}.";
            // The screen resets only after a successful post, and the catalogue is reloaded
            // afterwards.
            _cart.Clear();
            TxtPaid.Text = "";
            TxtAmountOnly.Text = "";
            TxtDisc.Text = "";
            _lastAutoPaid = "";
            Recalc();
            ProductGrid.ItemsSource = _products.All(true);
        }
        catch (Exception ex) { Fail(ex.Message); }
    }

    /// <summary>
    /// Shows a message in red in the status line; used for validation failures and errors from
    /// posting.
    /// </summary>
    void Fail(string m)
    {
        Status.Foreground = System.Windows.Media.Brushes.Red;
        Status.Text = m;
    }
}

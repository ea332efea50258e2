using System;
using System.Windows;
using GarteRio.Core;
using GarteRio.Data;
using GarteRio.Services;

namespace GarteRio.Desktop.Views;

/// <summary>
/// Quick “create product and sell this line” dialog for POS. Saves locally (and syncs like other entities).
/// </summary>
public partial class AddProductQuickWindow : Window
{
    /// <summary>The product after a successful save (including optional opening stock).</summary>
    public Product? Saved { get; private set; }

    private readonly ProductService _products = new(App.Db, "local");
    private readonly StockService _stock = new(App.Db, "local");

    public AddProductQuickWindow(string prefillName)
    {
        InitializeComponent();
        // Focus goes to the name when nothing was prefilled, otherwise straight to the price.
        TxtName.Text = (prefillName ?? "").Trim();
        (TxtName.Text.Length == 0 ? TxtName : TxtPrice).Focus();
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        var name = TxtName.Text.Trim();
        if (name.Length == 0) { Status.Text = "Product name is required."; return; }
        if (!decimal.TryParse(TxtPrice.Text, out var sale) || sale < 0)
        { Status.Text = "Enter a valid sale price."; return; }

        // Unparseable cost or stock leaves 0, so cost becomes unset and no opening stock is
        // received.
        decimal.TryParse(TxtCost.Text, out var cost);
        decimal.TryParse(TxtStock.Text, out var opening);

        var now = DateTime.Now;
        var p = new Product
        {
            Name = name,
            Sku = "P" + now.ToString("yyMMddHHmmss"),
            Unit = string.IsNullOrWhiteSpace(TxtUnit.Text) ? "PCS" : TxtUnit.Text.Trim().ToUpperInvariant(),
            SalePrice = sale,
            PurchasePrice = cost > 0 ? cost : null,
            Barcode = string.IsNullOrWhiteSpace(TxtBarcode.Text) ? null : TxtBarcode.Text.Trim(),
            TaxRate = App.Settings.TaxRate,
            TrackStock = true,
            IsActive = true,
        };

        try
        {
            // A retry after a failed stock receipt keeps the product already saved instead of adding
            // it twice.
            Saved ??= _products.Add(p);
            // Stock is received only after Add succeeds, because it needs the saved Id; a failure
            // here still leaves the product saved.
            if (opening > 0)
                _stock.Receive(Saved.Id, opening, cost > 0 ? cost : 0m, "Opening stock");
            // Setting DialogResult closes the dialog; on error it stays open showing the message.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Status.Text = ex.Message;
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}

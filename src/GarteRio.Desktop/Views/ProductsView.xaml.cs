/*
 * A product catalogue editor. The grid lists products, optionally narrowed by search text, and
 * picking a row loads that product into the form and makes it `_current`. Save copies the form
 * onto `_current`, or onto a new `Product` when none is set, then adds or updates it, reloads the
 * grid and clears the form. `_ready` keeps the selection and search handlers idle until the
 * constructor finishes. The three small classes wrap products and categories for display in lists.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using GarteRio.Core;
using GarteRio.Services;

namespace GarteRio.Desktop.Views;

/// <summary>
/// Pairs a product with a stock quantity supplied by the caller; "0.##" drops trailing zeros, so
/// 12.50 shows as "12.5" and 12.00 as "12".
/// </summary>
public sealed class SuggestRow
{
    public Product Product { get; }
    public decimal Stock { get; }
    public string Name => Product.Name;
    public string PriceText => Product.SalePrice.ToString("0.##");
    public string SubText => $"SKU {Product.Sku}  •  Stock: {Stock:0.##} {Product.Unit}";
    /// <summary>
    /// Zero or negative stock switches the subtext to Firebrick; otherwise a new brush is built
    /// from the fixed colour string on each read.
    /// </summary>
    public Brush SubBrush => Stock <= 0 ? Brushes.Firebrick : (Brush)new BrushConverter().ConvertFrom("#6E6880")!;

    public SuggestRow(Product p, decimal stock) { Product = p; Stock = stock; }
}

/// <summary>
/// Colours are fixed when the chip is built, so a change in selection needs a new chip; a null Id
/// lets a chip stand for no category.
/// </summary>
public sealed class CategoryChip
{
    public System.Guid? Id { get; }
    public string Name { get; }
    public Brush Bg { get; }
    public Brush Fg { get; }
    public CategoryChip(System.Guid? id, string name, bool selected)
    {
        Id = id; Name = name;
        var conv = new BrushConverter();
        Bg = (Brush)conv.ConvertFrom(selected ? "#2E1A47" : "#F2EEF8")!;
        Fg = (Brush)conv.ConvertFrom(selected ? "#FFFFFF" : "#2E1A47")!;
    }
}

/// <summary>
/// The caller formats the price text, so the tile does no formatting of its own.
/// </summary>
public sealed class ProductTileVM
{
    public Product Product { get; }
    public string Name => Product.Name;
    public string PriceText { get; }
    public ProductTileVM(Product p, string priceText) { Product = p; PriceText = priceText; }
}

public partial class ProductsView : UserControl
{
    private readonly ProductService _products = new(App.Db, "local");
    private readonly CategoryService _categories = new(App.Db, "local");
    /// <summary>
    /// Stays false while the constructor fills the grid and resets the form, so selection and
    /// search events raised during that setup do not rebind the form or reload the grid.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Null means the form describes a new product; otherwise it holds the same instance the grid
    /// shows, and Save edits it in place.
    /// </summary>
    private Product? _current;

    public ProductsView()
    {
        InitializeComponent();
        LoadCategories();
        LoadGrid();
        NewProduct();
        _ready = true;
    }

    /// <summary>
    /// Name and SKU are matched case-insensitively by lowercasing both sides: the filter " Tea "
    /// becomes "tea" and matches "Green Tea" or SKU "TEA-01"; the barcode is compared as stored
    /// against the lowercased filter.
    /// </summary>
    private void LoadGrid(string? filter = null)
    {
        var list = _products.All(false);
        if (!string.IsNullOrWhiteSpace(filter))
        {
            string f = filter.Trim().ToLowerInvariant();
            list = list.Where(p => p.Name.ToLowerInvariant().Contains(f) ||
                                   p.Sku.ToLowerInvariant().Contains(f) ||
                                   (p.Barcode ?? "").Contains(f)).ToList();
        }
        Grid.ItemsSource = list;
    }

    /// <summary>
    /// SelectedValuePath "Id" makes FCategory.SelectedValue the category Guid that Bind sets and
    /// Save reads; CatList is cleared first, so a reload after adding a category does not repeat
    /// entries.
    /// </summary>
    private void LoadCategories()
    {
        var cats = _categories.All();
        FCategory.ItemsSource = cats;
        FCategory.DisplayMemberPath = "Name";
        FCategory.SelectedValuePath = "Id";
        CatList.Items.Clear();
        foreach (var c in cats)
            CatList.Items.Add(new TextBlock { Text = "• " + c.Name, Margin = new Thickness(0, 2, 0, 0) });
    }

    /// <summary>
    /// Defaults: unit "PCS", tax "5", reorder "0", stock tracking and active both on; clearing
    /// `_current` makes the next Save an Add.
    /// </summary>
    private void NewProduct()
    {
        _current = null;
        FormTitle.Text = "New Product";
        FSku.Text = ""; FBarcode.Text = ""; FName.Text = "";
        FNameAr.Text = ""; FHsn.Text = "";
        FUnit.Text = "PCS"; FSale.Text = ""; FCost.Text = "";
        FTax.Text = "5"; FReorder.Text = "0";
        FCategory.SelectedItem = null;
        FTrack.IsChecked = true; FActive.IsChecked = true;
        Status.Text = "";
    }

    private void Bind(Product p)
    {
        _current = p;
        FormTitle.Text = "Edit Product";
        FSku.Text = p.Sku; FBarcode.Text = p.Barcode ?? ""; FName.Text = p.Name;
        FNameAr.Text = p.NameAr ?? ""; FUnit.Text = p.Unit;
        FSale.Text = p.SalePrice.ToString();
        // A null purchase price shows as an empty box, and Save turns an empty box back into null.
        FCost.Text = p.PurchasePrice?.ToString() ?? "";
        FTax.Text = p.TaxRate.ToString();
        FReorder.Text = p.ReorderLevel.ToString();
        FHsn.Text = p.HsnSacCode ?? "";
        FTrack.IsChecked = p.TrackStock;
        FActive.IsChecked = p.IsActive;
        FCategory.SelectedValue = p.CategoryId;
        Status.Text = "";
    }

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        if (Grid.SelectedItem is Product p) Bind(p);
    }

    private void BtnNew_Click(object sender, RoutedEventArgs e) => NewProduct();

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    { if (_ready) LoadGrid(TxtSearch.Text); }

    /// <summary>
    /// Blank optional text fields are saved as null and a blank unit as "PCS"; ParseDec turns blank
    /// or unreadable numbers into 0, so an empty sale price saves as 0.
    /// </summary>
    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var p = _current ?? new Product();
            p.Sku = FSku.Text.Trim();
            p.Barcode = string.IsNullOrWhiteSpace(FBarcode.Text) ? null : FBarcode.Text.Trim();
            p.Name = FName.Text.Trim();
            p.NameAr = string.IsNullOrWhiteSpace(FNameAr.Text) ? null : FNameAr.Text.Trim();
            p.CategoryId = FCategory.SelectedValue as System.Guid?;
            p.Unit = string.IsNullOrWhiteSpace(FUnit.Text) ? "PCS" : FUnit.Text.Trim();
            p.SalePrice = ParseDec(FSale.Text);
            p.PurchasePrice = string.IsNullOrWhiteSpace(FCost.Text) ? null : ParseDec(FCost.Text);
            p.TaxRate = ParseDec(FTax.Text);
            p.ReorderLevel = ParseDec(FReorder.Text);
            p.HsnSacCode = string.IsNullOrWhiteSpace(FHsn.Text) ? null : FHsn.Text.Trim();
            p.TrackStock = FTrack.IsChecked == true;
            p.IsActive = FActive.IsChecked == true;

            // The choice follows how the form was opened: from a grid row (Update) or through New
            // (Add).
            if (_current == null) _products.Add(p); else _products.Update(p);
            // The search text is passed again so the filter stays applied after saving.
            LoadGrid(TxtSearch.Text);
            NewProduct();
            // Set after NewProduct, because NewProduct clears Status.Text.
            Status.Foreground = Brushes.Green; Status.Text = "✓ Saved";
        }
        catch (System.Exception ex)
        {
            // The bound product takes back its stored values, so the grid shows nothing unsaved.
            if (_current != null) { App.Db.Entry(_current).Reload(); Grid.Items.Refresh(); }
            Status.Foreground = Brushes.Red; Status.Text = ex.Message;
        }
    }

    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        // Only a Yes answer deletes; closing the box or choosing No leaves the product and form
        // unchanged.
        if (MessageBox.Show($"Delete '{_current.Name}'?", "Confirm", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        _products.Delete(_current);
        LoadGrid(TxtSearch.Text);
        NewProduct();
    }

    private void BtnAddCat_Click(object sender, RoutedEventArgs e)
    {
        string name = FNewCat.Text.Trim();
        if (name.Length == 0) return;
        // Only the name is given; both other arguments are null. Reloading refreshes the combo box
        // and the list.
        _categories.Add(name, null, null);
        FNewCat.Text = "";
        LoadCategories();
    }

    /// <summary>
    /// decimal.TryParse without a culture argument uses the current culture's separators.
    /// </summary>
    private static decimal ParseDec(string s)
    { return decimal.TryParse(s, out var d) ? d : 0; }
}

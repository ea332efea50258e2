/*
 * Hosts the application shell: a left navigation accordion built in code and a content area whose
 * view is swapped as rows are clicked. The constructor fills the language box, applies the current
 * language (which builds the nav), subscribes to language changes and shows the dashboard.
 * BuildNav turns the section list from BuildSections into header and sub-page rows made by
 * MakeRow. A header click either shows a direct view or goes through ToggleSection, and a sub-row
 * click goes through SelectSub. The open section and selected row live in four fields that
 * ToggleSection, CollapseOpen, SelectSub and the hover handlers all read, and that BuildNav resets
 * on every rebuild.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GarteRio.Core;
using GarteRio.Localization;
using GarteRio.Services;

namespace GarteRio.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stays false until the constructor finishes, so any SelectionChanged raised when
    /// BuildLanguageBox preselects the current language is ignored instead of saving settings
    /// during startup.
    /// </summary>
    private bool _ready;

    // Accordion + selection tracking.
    private StackPanel? _openSub;
    /// <summary>
    /// The three open-section fields are set together in ToggleSection and cleared together in
    /// CollapseOpen and BuildNav, so either all are null or all refer to one section.
    /// </summary>
    private TextBlock? _openChevron;
    private Border? _openHeader;
    /// <summary>
    /// The row showing the SubSelected background; it may be a sub-page row or the header of a
    /// section with a direct view.
    /// </summary>
    private Border? _selectedRow;

    /// <summary>
    /// Pack URI into this application's own resources; the part after # names the font family
    /// inside the embedded file, which the glyph codepoints in BuildSections need.
    /// </summary>
    private static readonly System.Windows.Media.FontFamily IconFont =
        new(new Uri("pack://application:,,,/"), "./Resources/Fonts/#Material Design Icons");
    private static readonly Brush IconBrush = new SolidColorBrush(Color.FromRgb(0xC9, 0xB8, 0xE6));
    private static readonly Brush RowText = new SolidColorBrush(Color.FromRgb(0xE6, 0xED, 0xF3));
    private static readonly Brush Transparent = Brushes.Transparent;
    /// <summary>
    /// Translucent white overlays on the nav background: alpha 14 (about 5%) for sub-row hover, 20
    /// (about 8%) for header hover, 31 (about 12%) for the open header and 46 (about 18%) for the
    /// selected row, so the selection stands out most.
    /// </summary>
    private static readonly Brush HeaderHover = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255));
    private static readonly Brush HeaderOpen = new SolidColorBrush(Color.FromArgb(31, 255, 255, 255));
    private static readonly Brush SubHover = new SolidColorBrush(Color.FromArgb(14, 255, 255, 255));
    private static readonly Brush SubSelected = new SolidColorBrush(Color.FromArgb(46, 255, 255, 255));

    public MainWindow()
    {
        InitializeComponent();
        BuildLanguageBox();
        ApplyLanguage();
        Loc.LanguageChanged += ApplyLanguage;
        // The dashboard receives a callback that replaces the content area, letting it navigate to
        // another view itself; no nav row is marked selected at this point.
        ContentHost.Content = new DashboardView(uc => ContentHost.Content = uc);
        // Set last, after the language box has its initial selection.
        _ready = true;
    }

    // ---- Menu model -------------------------------------------------------
    // Parent menus (Sales, Purchase, Inventory, Cheque, Reports) expand into
    // sub-pages; Home, Expenses and Settings open their view directly.
    // Quotation / Sales Order / Delivery Note share one document view.
    // Stock is one register with a low-stock filter rather than a second page
    // duplicating it.
    private sealed record SubPage(string Title, Func<UserControl> Make);
    /// <summary>
    /// Direct, when set, makes the header open a view itself; every section below with an empty
    /// Pages list is given one.
    /// </summary>
    private sealed record Section(string Key, string Glyph, IReadOnlyList<SubPage> Pages,
        Func<UserControl>? Direct = null);

    private List<Section> BuildSections()
    {
        // The tax label is read once per build, so the return page title follows the country only
        // when the nav is rebuilt, which in this window happens on a language change.
        var tax = CountryProfile.Get(App.Settings.Country).TaxLabel;
        return new List<Section>
        {
            new("menu.home", "\U000F02DC", Array.Empty<SubPage>(),
                () => new DashboardView(uc => ContentHost.Content = uc)),

            new("menu.sales", "\U000F04F7", new[]
            {
                new SubPage("Sales Invoice", () => new TransactionsView(uc => ContentHost.Content = uc)),
                new SubPage("New Sale", () => new POSView()),
                new SubPage("Receive Payment", () => new ReceivePaymentView()),
                new SubPage("Quotation", () => new SalesDocumentView(DocumentType.Quote)),
                new SubPage("Sales Order", () => new SalesDocumentView(DocumentType.SalesOrder)),
                new SubPage("Delivery Note", () => new SalesDocumentView(DocumentType.DeliveryNote)),
                new SubPage("Sales Return", () => new SalesReturnView()),
                new SubPage("Customers", () => new CustomersView()),
            }),

            new("menu.purchase", "\U000F11D5", new[]
            {
                new SubPage("Purchase Entry", () => new PurchaseEntryView()),
                new SubPage("Purchase Order", () => new PurchaseOrderView()),
                new SubPage("Purchase Return", () => new PurchaseReturnView()),
                new SubPage("Payment Out", () => new PaymentOutView()),
                new SubPage("Suppliers", () => new SuppliersView()),
            }),

            new("menu.expenses", "\U000F0BDD", Array.Empty<SubPage>(),
                () => new ExpensesView()),

            new("menu.inventory", "\U000F03D7", new[]
            {
                new SubPage("Products & Categories", () => new ProductsView()),
                new SubPage("Stock", () => new StockView(false)),
                new SubPage("Stock Adjustment", () => new StockAdjustmentView()),
                new SubPage("Low Stock", () => new StockView(true)),
            }),

            new("menu.cheque", "\U000F0A9D", new[]
            {
                new SubPage("Cheque Receivable", () => new ChequeRegisterView(ChequeDirection.Receivable)),
                new SubPage("Cheque Payable", () => new ChequeRegisterView(ChequeDirection.Payable)),
                new SubPage("PDC Register", () => new ChequeDueView()),
            }),

            new("menu.reports", "\U000F0128", new[]
            {
                new SubPage("Reports", () => new ReportsView()),
                new SubPage($"{tax} Return", () => new VatReturnView()),
                new SubPage("Corporate Tax", () => new CorporateTaxView()),
            }),

            new("menu.settings", "\U000F08BB", Array.Empty<SubPage>(),
                () => new SettingsView()),
        };
    }

    private void ApplyLanguage()
    {
        FlowDirection = Loc.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        AppTitle.Text = Loc.T("app.title");
        CountryLabel.Text =
            $"{CountryProfile.Get(App.Settings.Country).DisplayName}  ·  {App.Settings.CurrencyCode}";
        // Rebuilding the nav discards the open section and the selection but leaves the current
        // content in place.
        BuildNav();
    }

    /// <summary>Builds the left nav as accordion sections: one parent header per
    /// menu, with its sub-pages nested beneath and collapsed until opened.</summary>
    private void BuildNav()
    {
        // The tracking fields are reset because they would otherwise point at rows that are no
        // longer in the panel.
        NavPanel.Children.Clear();
        _openSub = null; _openChevron = null; _openHeader = null; _selectedRow = null;

        foreach (var section in BuildSections())
        {
            var hasPages = section.Pages.Count > 0;
            var chevron = new TextBlock
            {
                Text = hasPages ? "▸" : "",
                Foreground = RowText, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0),
            };
            // Headers use a left padding of 16 and font size 14, sub-rows 34 and 13, which gives
            // the nested indent.
            var header = MakeRow(Loc.T(section.Key), 16, 14, bold: true, trailing: chevron,
                glyph: section.Glyph);

            StackPanel? sub = null;
            if (hasPages)
            {
                sub = new StackPanel { Visibility = Visibility.Collapsed };
                foreach (var p in section.Pages)
                {
                    var row = MakeRow(p.Title, 34, 13, bold: false);
                    // The factory is kept on the row so ToggleSection can open the first sub-page
                    // without knowing which section it belongs to.
                    row.Tag = p.Make;
                    // Both p and row are new per iteration, so each handler captures its own page
                    // and row.
                    row.MouseLeftButtonUp += (_, __) => SelectSub(row, p.Make);
                    sub.Children.Add(row);
                }
            }

            // The null-forgiving sub! relies on a rule: a section with no Pages must have a
            // Direct view, or a click would pass a null panel.
            header.MouseLeftButtonUp += (_, __) =>
            {
                // A section with a direct view never toggles, so it never becomes the open
                // section, and any section already open stays expanded.
                if (section.Direct != null)
                {
                    ContentHost.Content = section.Direct();
                    // Marks the header itself as selected; the null factory keeps SelectSub from
                    // building the view a second time.
                    SelectSub(header, null);
                }
                else ToggleSection(header, sub!, chevron);
            };

            NavPanel.Children.Add(header);
            if (sub != null) NavPanel.Children.Add(sub);
        }
    }

    /// <summary>Accordion behaviour: expanding one section collapses the rest,
    /// and opening a section selects and shows its first sub-page.</summary>
    private void ToggleSection(Border header, StackPanel sub, TextBlock chevron)
    {
        // Clicking the header of the open section only collapses it; the selected row and the
        // content are left unchanged.
        if (ReferenceEquals(_openSub, sub))
        {
            CollapseOpen();
            return;
        }

        // Collapsing first keeps at most one section expanded.
        CollapseOpen();
        sub.Visibility = Visibility.Visible;
        chevron.Text = "▾";
        header.Background = HeaderOpen;
        _openSub = sub; _openChevron = chevron; _openHeader = header;

        // Example: opening Inventory selects Products & Categories and shows a new ProductsView.
        // The type checks skip the selection if the first child is not a row carrying a factory.
        if (sub.Children.Count > 0 && sub.Children[0] is Border first &&
            first.Tag is Func<UserControl> f)
            SelectSub(first, f);
    }

    private void CollapseOpen()
    {
        // Each field is checked separately, so the call does nothing when no section is open.
        if (_openSub != null) _openSub.Visibility = Visibility.Collapsed;
        if (_openChevron != null) _openChevron.Text = "▸";
        if (_openHeader != null) _openHeader.Background = Transparent;
        _openSub = null; _openChevron = null; _openHeader = null;
    }

    /// <summary>Marks a sub-page row as the active selection and swaps the shell content.</summary>
    private void SelectSub(Border row, Func<UserControl>? make)
    {
        // The previous row goes back to HeaderOpen if it is the open header, otherwise to
        // Transparent; reselecting the same row skips this so it keeps SubSelected.
        if (_selectedRow != null && !ReferenceEquals(_selectedRow, row))
            _selectedRow.Background = ReferenceEquals(_selectedRow, _openHeader) ? HeaderOpen : Transparent;
        _selectedRow = row;
        row.Background = SubSelected;
        // A null make means the caller has already set the content.
        if (make != null) ContentHost.Content = make();
    }

    /// <summary>One nav row. Any row may carry a leading Material-Design
    /// <paramref name="glyph"/> (a private-use codepoint, so it needs the icon
    /// font); text then flows from the glyph toward the centre. Headers render
    /// taller with a semibold label, sub-items are smaller and indented.</summary>
    private Border MakeRow(string text, double leftPad, double fontSize, bool bold,
                           UIElement? trailing = null, string? glyph = null)
    {
        var label = new TextBlock
        {
            Text = text, Foreground = RowText, FontSize = fontSize,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var dock = new DockPanel { LastChildFill = true };
        // Docking order matters: the trailing element and the icon are added before the label, and
        // LastChildFill gives the remaining width to the label. Under right-to-left flow the left
        // and right docks mirror.
        if (trailing != null) { DockPanel.SetDock(trailing, Dock.Right); dock.Children.Add(trailing); }
        if (!string.IsNullOrEmpty(glyph))
        {
            var icon = new TextBlock
            {
                Text = glyph, FontFamily = IconFont, FontSize = 18, Foreground = IconBrush,
                Width = 26, VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
            };
            DockPanel.SetDock(icon, Dock.Left);
            dock.Children.Add(icon);
        }
        dock.Children.Add(label);

        var row = new Border
        {
            Background = Transparent, Height = bold ? 44 : 38,
            Padding = new Thickness(leftPad, 0, 12, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = dock,
        };
        var hover = bold ? HeaderHover : SubHover;
        // Hover changes skip the selected row and the open header; otherwise leaving them would
        // reset their background to Transparent.
        row.MouseEnter += (_, __) => { if (!ReferenceEquals(row, _selectedRow) && !ReferenceEquals(row, _openHeader)) row.Background = hover; };
        row.MouseLeave += (_, __) => { if (!ReferenceEquals(row, _selectedRow) && !ReferenceEquals(row, _openHeader)) row.Background = Transparent; };
        return row;
    }

    private void BuildLanguageBox()
    {
        LangBox.Items.Clear();
        LangBox.Items.Add(new ComboBoxItem { Content = "English", Tag = GarteRio.Core.Language.En });
        LangBox.Items.Add(new ComboBoxItem { Content = "العربية", Tag = GarteRio.Core.Language.Ar });
        LangBox.Items.Add(new ComboBoxItem { Content = "اردو", Tag = GarteRio.Core.Language.Ur });
        LangBox.Items.Add(new ComboBoxItem { Content = "বাংলা", Tag = GarteRio.Core.Language.Bn });
        // The cast expects each item's Tag to be a language value, which holds for the four items
        // added above; if none matches Loc.Current, nothing is selected.
        foreach (ComboBoxItem item in LangBox.Items)
            if ((GarteRio.Core.Language)item.Tag == Loc.Current) LangBox.SelectedItem = item;
    }

    private void LangBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        if (LangBox.SelectedItem is ComboBoxItem item)
        {
            // The window updates only through the LanguageChanged subscription made in the
            // constructor; this handler does not call ApplyLanguage itself. The choice is also
            // copied into the settings, which are then saved through a new SettingsService.
            Loc.SetLanguage((GarteRio.Core.Language)item.Tag);
            App.Settings.Language = (GarteRio.Core.Language)item.Tag;
            new SettingsService(App.Db).Save(App.Settings);
        }
    }
}

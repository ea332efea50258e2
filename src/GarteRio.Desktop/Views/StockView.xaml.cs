/*
 * Lists stock rows from StockService in a grid with a one-line summary of item count, low-stock
 * count and total stock value. In low-only mode the rows are first filtered to those flagged
 * IsLowStock, so the low-stock count then always equals the item count.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GarteRio.Core;
using GarteRio.Services;

namespace GarteRio.Desktop.Views
{
    /// <summary>
    /// Products on hand — Arabic: المخزون. <c>lowOnly</c> turns it into
    /// the low-stock alert (Arabic: تنبيه المخزون المنخفض).
    /// </summary>
    public partial class StockView : UserControl
    {
        private readonly StockService _stock = new StockService(App.Db, "local");
        private readonly bool _lowOnly;

        public StockView(bool lowOnly = false)
        {
            InitializeComponent();
            _lowOnly = lowOnly;
            Title.Text = lowOnly ? "Low Stock" : "Stock";
            Load();
        }

        private void Load()
        {
            List<StockRow> rows = _stock.GetStockRows();
            // The filter runs before binding and totals, so the summary describes only the rows
            // shown.
            if (_lowOnly) rows = rows.Where(r => r.IsLowStock).ToList();

            Grid.ItemsSource = rows;

            // Money is formatted with the currency of the configured country profile.
            var cur = CountryProfile.Get(App.Settings.Country).Currency;
            decimal totalValue = rows.Sum(r => r.StockValue);
            int lowCount = rows.Count(r => r.IsLowStock);
            Totals.Text = $"Items: {rows.Count}    Low stock: {lowCount}    Total stock value: {cur.Format(totalValue)}";
        }

        /// <summary>
        /// Re-reads everything from the service.
        /// </summary>
        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => Load();
    }
}

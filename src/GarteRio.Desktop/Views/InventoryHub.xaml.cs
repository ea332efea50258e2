/*
 * Hosts four inventory tabs, each filled with a new view instance.
 */
using System.Windows.Controls;

namespace GarteRio.Desktop.Views
{
    public partial class InventoryHub : System.Windows.Controls.UserControl
    {
        public InventoryHub()
        {
            InitializeComponent();
            TabProducts.Content = new ProductsView();
            TabStock.Content    = new StockView(lowOnly: false);
            TabAdjust.Content   = new StockAdjustmentView();
            // A second StockView, this one filtered to low stock.
            TabLow.Content      = new StockView(lowOnly: true);
        }
    }
}

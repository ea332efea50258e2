/*
 * Hosts the purchasing screens by creating one instance of each view as a tab's content when the
 * hub is constructed.
 */
using System.Windows.Controls;
using System.Windows.Markup;

namespace GarteRio.Desktop.Views;

public partial class PurchaseHub : UserControl
{
    public PurchaseHub()
    {
        InitializeComponent();
        TabEntry.Content    = new PurchaseEntryView();
        TabOrder.Content    = new PurchaseOrderView();
        TabReturn.Content   = new PurchaseReturnView();
        TabPayOut.Content   = new PaymentOutView();
        TabExpenses.Content = new ExpensesView();
        TabSuppliers.Content = new SuppliersView();
    }
}

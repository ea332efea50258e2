using System.Windows.Controls;
using GarteRio.Core;

namespace GarteRio.Desktop.Views;

/// <summary>
/// The Sales module. Every customer-facing task lives here: the POS till, the
/// transactions register, quotes, sales orders, delivery notes, returns,
/// payments received and customers. Tabs is a TabControl with a TabItem per feature.
/// </summary>
public partial class SalesHub : UserControl
{
    public SalesHub()
    {
        InitializeComponent();
        TabPos.Content = new POSView();
        TabTxns.Content = new TransactionsView(null);
        // The three document tabs share one view class, told apart only by the DocumentType passed
        // in.
        TabQuote.Content = new SalesDocumentView(DocumentType.Quote);
        TabOrder.Content = new SalesDocumentView(DocumentType.SalesOrder);
        TabDelivery.Content = new SalesDocumentView(DocumentType.DeliveryNote);
        TabReturn.Content = new SalesReturnView();
        TabReceive.Content = new ReceivePaymentView();
        TabCustomers.Content = new CustomersView();
    }
}

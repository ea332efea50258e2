using System.Windows.Controls;
using GarteRio.Core;
using GarteRio.Data;
using GarteRio.Services;

namespace GarteRio.Desktop.Views;

/// <summary>
/// Hub for the three cheque tabs: Receivable, Payable and Due Soon. Each tab is its own
/// <see cref="UserControl"/>; this control just hosts them so <c>MainWindow</c> has one
/// "cheques" page. All the real cheque logic lives in <see cref="ChequeService"/>.
/// </summary>
public partial class ChequeHub : System.Windows.Controls.UserControl
{
    public ChequeHub()
    {
        InitializeComponent();

        // Both register tabs share one view type, differing only by direction.
        TabReceivable.Content = new ChequeRegisterView(GarteRio.Core.ChequeDirection.Receivable);
        TabPayable.Content = new ChequeRegisterView(GarteRio.Core.ChequeDirection.Payable);
        // Each view loads its data in its constructor, so all three query the database when the
        // hub is created.
        TabDue.Content = new ChequeDueView();
    }
}

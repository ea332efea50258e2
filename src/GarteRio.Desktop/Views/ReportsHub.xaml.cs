using System.Windows;
using System.Windows.Controls;
using GarteRio.Core;

namespace GarteRio.Desktop.Views
{
    /// <summary>
    /// Reports area. Hosts the general reports, VAT return, P&amp;L and
    /// corporate tax.
    /// </summary>
    public partial class ReportsHub : UserControl
    {
        public ReportsHub()
        {
            InitializeComponent();
            // Every report view is created here up front, not when its tab is first opened.
            TabReports.Content = new ReportsView();
            // The return tab takes the country's tax label, replacing the generic header set in
            // the markup.
            TabVat.Header      = CountryProfile.Get(App.Settings.Country).TaxLabel + " Return";
            TabVat.Content     = new VatReturnView();
            TabPnl.Content     = new ProfitLossView();
            TabCt.Content      = new CorporateTaxView();
        }
    }
}

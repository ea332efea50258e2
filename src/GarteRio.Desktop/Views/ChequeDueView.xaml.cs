/*
 * Due-cheque register that takes the cheques from ChequeService.DueRegister and turns each one
 * into a grid row carrying an overdue flag and a day count measured against today. It binds the
 * rows to the grid and writes a totals line. Amounts are formatted with the currency of the
 * country profile in App.Settings, read once at construction. Refresh runs the same load again.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GarteRio.Core;
using GarteRio.Data;
using GarteRio.Services;

namespace GarteRio.Desktop.Views;

/// <summary>
/// Register of cheques coming due, with incoming/outgoing totals and the number overdue.
/// </summary>
public partial class ChequeDueView : System.Windows.Controls.UserControl
{
    private readonly ChequeService _cheques = new ChequeService(App.Db, "local");
    private readonly GarteRio.Core.CurrencyConfig _cur;

    public ChequeDueView()
    {
        InitializeComponent();
        _cur = GarteRio.Core.CountryProfile.Get(App.Settings.Country).Currency;
        Load();
    }

    private void Load()
    {
        // Today is captured once, so every row's Overdue and DaysUntil use the same date.
        var today = System.DateTime.Today;
        // DaysUntil compares dates at midnight. A cheque due on the 12th gives 2 when viewed on
        // the 10th and -2 when viewed on the 14th.
        var rows = _cheques.DueRegister().Select(c => new
        {
            Direction = c.Direction,
            Number = c.ChequeNumber,
            Party = c.PartyName,
            Amount = c.Amount,
            Due = c.DueDate,
            Status = c.Status,
            Overdue = GarteRio.Core.ChequeRules.IsOverdue(c.DueDate, c.Status, today),
            DaysUntil = (int)((c.DueDate.Date - today).TotalDays)
        }).ToList();

        Grid.ItemsSource = rows;
        // Each total sums every listed row of that direction, whatever its status. Overdue counts
        // rows, not amounts.
        var incoming = rows.Where(r => r.Direction == GarteRio.Core.ChequeDirection.Receivable).Sum(r => r.Amount);
        var outgoing = rows.Where(r => r.Direction == GarteRio.Core.ChequeDirection.Payable).Sum(r => r.Amount);
        var overdue = rows.Count(r => r.Overdue);
        Totals.Text = $"Incoming: {_cur.Format(incoming)}    Outgoing: {_cur.Format(outgoing)}    Overdue: {overdue}";
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e) => Load();
}

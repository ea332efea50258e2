/*
 * Lets the user record cheques in one direction, either received from customers or paid to
 * suppliers, and move each cheque through its statuses. The constructor fills the party list, sets
 * both dates to today, loads the grid and disables the status buttons before setting `_ready`.
 * Adding a cheque checks the inputs, saves the cheque through the cheque service, reloads the grid
 * and clears the text fields. Each status button holds its target status in its Tag. The buttons
 * that are enabled come from `ChequeRules.AllowedNext` for the selected cheque's current status.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GarteRio.Core;
using GarteRio.Services;

namespace GarteRio.Desktop.Views;

public partial class ChequeRegisterView : UserControl
{
    readonly ChequeService _cheques = new(App.Db, "local");
    readonly CustomerService _customers = new(App.Db, "local");
    readonly SupplierService _suppliers = new(App.Db, "local");
    /// <summary>
    /// Stays false until the constructor has finished, so selection changes raised while the grid
    /// first loads do not touch the buttons.
    /// </summary>
    bool _ready;
    readonly ChequeDirection _direction;

    public ChequeRegisterView(ChequeDirection direction)
    {
        InitializeComponent();
        _direction = direction;
        Heading.Text = direction == ChequeDirection.Receivable ? "Cheque Receivable (from customers)" : "Cheque Payable (to suppliers)";
        LblParty.Text = direction == ChequeDirection.Receivable ? "Customer" : "Supplier";
        LoadParties();
        DpCheque.SelectedDate = DateTime.Today;
        DpDue.SelectedDate = DateTime.Today;
        LoadGrid();
        UpdateActions(null);
        _ready = true;
    }

    void LoadParties()
    {
        CmbParty.Items.Clear();
        // This entry's Tag is null, so a cheque saved with it gets a null `PartyId` and the
        // PartyName "(no account)".
        CmbParty.Items.Add(new ComboBoxItem { Content = "(no account)", Tag = null });
        if (_direction == ChequeDirection.Receivable)
            foreach (var c in _customers.All(true)) CmbParty.Items.Add(new ComboBoxItem { Content = c.Name, Tag = c.Id });
        else
            foreach (var s in _suppliers.All(true)) CmbParty.Items.Add(new ComboBoxItem { Content = s.Name, Tag = s.Id });
        CmbParty.SelectedIndex = 0;
    }

    void LoadGrid() => Grid.ItemsSource = _cheques.List(_direction);

    void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        if (CmbParty.SelectedItem is not ComboBoxItem sel) { Fail("Select a party."); return; }
        if (string.IsNullOrWhiteSpace(TxtNo.Text)) { Fail("Cheque number is required."); return; }
        // The amount must parse and be above zero, so "0", "-5" and "abc" are all rejected.
        if (!decimal.TryParse(TxtAmount.Text, out decimal amt) || amt <= 0) { Fail("Enter a valid amount."); return; }

        // A customer or supplier row's Tag holds its Guid id, so the "as Guid?" cast gives that
        // id, or null for the "(no account)" entry. A blank bank name is stored as null rather
        // than "". Empty dates fall back to today.
        var c = new Cheque
        {
            Direction = _direction,
            PartyId = sel.Tag as Guid?,
            PartyName = sel.Content?.ToString() ?? "",
            ChequeNumber = TxtNo.Text.Trim(),
            BankName = string.IsNullOrWhiteSpace(TxtBank.Text) ? null : TxtBank.Text.Trim(),
            Amount = amt,
            ChequeDate = DpCheque.SelectedDate ?? DateTime.Today,
            DueDate = DpDue.SelectedDate ?? DateTime.Today
        };
        _cheques.Add(c);
        // Only the text boxes are cleared; the party and both dates are kept for the next entry.
        LoadGrid(); TxtNo.Text = TxtBank.Text = TxtAmount.Text = "";
        Status.Foreground = Brushes.Green;
        Status.Text = "✓ Cheque " + c.ChequeNumber + " added (Pending)" + (c.IsPostDated(DateTime.Today) ? " — post-dated" : "");
    }

    void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_ready) UpdateActions(Grid.SelectedItem as Cheque);
    }

    void UpdateActions(Cheque? c)
    {
        LblSelected.Text = c == null ? "Select a cheque to update its status" : $"{c.ChequeNumber} — {c.Status}";
        // With no selection the list is empty, so all four buttons are disabled.
        var allowed = c == null ? Array.Empty<ChequeStatus>() : ChequeRules.AllowedNext(c.Status).ToArray();
        BtnDeposit.IsEnabled = allowed.Contains(ChequeStatus.Deposited);
        BtnClear.IsEnabled = allowed.Contains(ChequeStatus.Cleared);
        BtnBounce.IsEnabled = allowed.Contains(ChequeStatus.Bounced);
        BtnCancel.IsEnabled = allowed.Contains(ChequeStatus.Cancelled);
    }

    void Action_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not Cheque c) return;
        var tag = (sender as Button)?.Tag?.ToString();
        // The Tag must be the name of a `ChequeStatus` member, such as "Deposited"; any other tag
        // does nothing.
        if (!Enum.TryParse(tag, out ChequeStatus target)) return;
        try
        {
            // LedgerPosted is read before ChangeStatus, which clears it when a bounce reverses the
            // posting.
            var wasPosted = c.LedgerPosted;
            _cheques.ChangeStatus(c, target);
            // Replacing ItemsSource drops the selection, so the buttons are reset to the
            // no-selection state along with it.
            LoadGrid(); UpdateActions(null);
            Status.Foreground = Brushes.Green;
            // "Cleared" always reports a ledger update. "Bounced" reports a reversal only if the
            // cheque had been posted before the change.
            var extra = target == ChequeStatus.Cleared ? " — ledger updated" : (target == ChequeStatus.Bounced && wasPosted ? " — ledger reversed" : "");
            Status.Text = $"✓ {c.ChequeNumber} → {target}{extra}";
        }
        catch (Exception ex) { Fail(ex.Message); }
    }

    void Fail(string m) { Status.Foreground = Brushes.Red; Status.Text = m; }
}

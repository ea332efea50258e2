/*
 * Shows the company settings in the view's controls, lets the user edit them, and writes them back
 * through SettingsService when Save is clicked. The constructor fills the country list, binds the
 * saved values and only then sets _ready, so country changes are handled only after loading.
 * Picking a country makes ApplyCountry rewrite the tax rate and currency in _s at once, and Save
 * persists them. The sync buttons use the text boxes as typed, not the saved settings. The backup
 * section reads DesktopBackup for the recovery code and status, runs backups, and restores a
 * chosen file after a peek, a confirmation and, when needed, a recovery code.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Media = System.Windows.Media;
using GarteRio.Core;
using GarteRio.Services;

namespace GarteRio.Desktop.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Built from App.Db when the field is initialized, before the constructor body runs.
    /// </summary>
    private readonly SettingsService _svc = new(App.Db);
    /// <summary>
    /// Edits write into this object as they happen, so a country change alters it before Save is
    /// clicked.
    /// </summary>
    private readonly CompanySettings _s = App.Settings;
    private bool _ready;

    public SettingsView()
    {
        InitializeComponent();
        Localize();
        FillCountries();
        Bind();
        // details + template
        TxtAddress.Text = _s.AddressLine ?? "";
        TxtPhone.Text   = _s.Phone ?? "";
        TxtEmail.Text   = _s.Email ?? "";
        // Stored template numbers 1 to 3 map to list indices 0 to 2; the clamp turns an
        // out-of-range stored value such as 0 or 7 into index 0 or 2.
        CmbTemplate.SelectedIndex = Math.Clamp(_s.InvoiceTemplate, 1, 3) - 1;
        TxtLogo.Text    = _s.LogoPath ?? "";
        TxtBank.Text    = _s.BankDetails ?? "";
        TxtFooter.Text  = _s.InvoiceFooter;
        // Set only after Bind selects the saved country. That selection raises SelectionChanged,
        // and the guard in CmbCountry_SelectionChanged then skips ApplyCountry, which would otherwise overwrite the
        // saved tax rate and currency with country defaults while the view is still loading.
        _ready = true;
        // Shown once here and refreshed again in BtnLicense_Click after the activation dialog
        // closes.
        LblLicense.Text = App.License.Summary;
        // RefreshBackupUi catches its own exceptions, so a backup problem cannot stop the view
        // from being built.
        RefreshBackupUi();
    }

    private void Localize()
    {
        Header.Text        = Localization.Loc.T("menu.settings");
        LblCompany.Text    = Localization.Loc.T("settings.company");
        // The tax ID label comes from the country profile rather than the localization table, so
        // it follows the saved country; CmbCountry_SelectionChanged updates it on each new choice.
        LblTrn.Text        = CountryProfile.Get(_s.Country).TaxIdLabel;
        LblCountry.Text    = Localization.Loc.T("settings.country");
        LblTax.Text        = Localization.Loc.T("settings.tax") + " %";
        LblCurrency.Text   = Localization.Loc.T("settings.currency");
        BtnSave.Content    = Localization.Loc.T("common.save");
    }

    private void FillCountries()
    {
        // Clearing first keeps a repeated call from adding every country twice.
        CmbCountry.Items.Clear();
        // Each item's Tag holds a CountryCode; Bind and CmbCountry_SelectionChanged cast it back.
        foreach (var c in CountryProfile.All) CmbCountry.Items.Add(new ComboBoxItem { Content = c.DisplayName, Tag = c.Code });
    }

    private void Bind()
    {
        TxtCompany.Text  = _s.CompanyName;
        TxtTrn.Text      = _s.TaxRegistrationNumber ?? "";
        TxtTax.Text      = _s.TaxRate.ToString();
        // Shows code and decimal places together, e.g. code EUR with 2 decimals is shown as "EUR
        // (2 dp)".
        TxtCurrency.Text = $"{_s.CurrencyCode} ({_s.CurrencyDecimals} dp)";
        // select current country
        foreach (ComboBoxItem it in CmbCountry.Items)
            if ((CountryCode)it.Tag! == _s.Country) CmbCountry.SelectedItem = it;
        ChkSync.IsChecked    = _s.SyncEnabled;
        // Sync fields fall back to defaults when nothing is stored; these are only displayed and
        // are stored only if the user clicks Save.
        TxtSyncUrl.Text      = _s.SyncServerUrl ?? "http://localhost:5080";
        TxtSyncTenant.Text   = _s.SyncTenantId ?? "00000000-0000-0000-0000-000000000001";
        TxtSyncKey.Text      = _s.SyncApiKey ?? "DEMO-KEY-123";
    }

    private void CmbCountry_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes raised during construction; see the constructor.
        if (!_ready) return;
        if (CmbCountry.SelectedItem is ComboBoxItem it)
        {
            // ApplyCountry changes _s itself, so the boxes below are refreshed by reading the rate
            // and currency back from it.
            _svc.ApplyCountry(_s, (CountryCode)it.Tag!);
            LblTrn.Text      = CountryProfile.Get(_s.Country).TaxIdLabel;
            TxtTax.Text      = _s.TaxRate.ToString();
            TxtCurrency.Text = $"{_s.CurrencyCode} ({_s.CurrencyDecimals} dp)";
        }
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        _s.CompanyName           = TxtCompany.Text.Trim();
        _s.TaxRegistrationNumber = TxtTrn.Text.Trim();
        // Text that does not parse as a decimal in the current culture leaves the previous tax
        // rate in place without any message.
        if (decimal.TryParse(TxtTax.Text, out var r)) _s.TaxRate = r;
        // IsChecked is a nullable bool; an unset state counts as disabled.
        _s.SyncEnabled = ChkSync.IsChecked == true;
        // Sync values are trimmed and stored even when empty, unlike the contact fields that go
        // through Null.
        _s.SyncServerUrl = TxtSyncUrl.Text.Trim();
        _s.SyncTenantId  = TxtSyncTenant.Text.Trim();
        _s.SyncApiKey    = TxtSyncKey.Text.Trim();
        _s.AddressLine     = Null(TxtAddress.Text);
        _s.Phone           = Null(TxtPhone.Text);
        _s.Email           = Null(TxtEmail.Text);
        // Inverse of the constructor's mapping: index 2 is stored as template 3.
        _s.InvoiceTemplate = CmbTemplate.SelectedIndex + 1;
        _s.LogoPath        = Null(TxtLogo.Text);
        _s.BankDetails     = Null(TxtBank.Text);
        // A blank footer box keeps the stored footer instead of clearing it.
        if (!string.IsNullOrWhiteSpace(TxtFooter.Text)) _s.InvoiceFooter = TxtFooter.Text.Trim();
        // Only this call persists; everything above changed the in-memory settings.
        _svc.Save(_s);
        Status.Text = "✓ " + Localization.Loc.T("common.save");
    }

    private void BtnLogo_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp", Title = "Choose company logo" };
        if (dlg.ShowDialog() == true) TxtLogo.Text = dlg.FileName;
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null; other text is trimmed, so "  Main St  " becomes
    /// "Main St".
    /// </summary>
    private static string? Null(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private async void BtnTestSync_Click(object sender, RoutedEventArgs e)
    {
        // Trailing slashes are removed because "/" is appended below, so a URL typed with a final
        // slash is not requested with two.
        var url = TxtSyncUrl.Text.Trim().TrimEnd('/');
        if (url.Length == 0) { SyncStatus.Foreground = Media.Brushes.Red; SyncStatus.Text = "Enter the server URL first."; return; }
        SyncStatus.Foreground = Media.Brushes.Black;
        SyncStatus.Text = "Testing " + url + " ...";
        try
        {
            // A new client per test is disposed afterwards; if the 8-second timeout passes, the
            // exception lands in the catch below.
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var resp = await http.GetAsync(url + "/");
            // Any answer, even a failing status, proves the server is reachable; only a success
            // code is shown in green.
            SyncStatus.Foreground = resp.IsSuccessStatusCode ? Media.Brushes.Green : Media.Brushes.Red;
            SyncStatus.Text = resp.IsSuccessStatusCode ? "✓ Server reachable (" + (int)resp.StatusCode + ")." : "Server answered " + (int)resp.StatusCode + " — check URL.";
        }
        catch (Exception ex)
        {
            SyncStatus.Foreground = Media.Brushes.Red;
            SyncStatus.Text = "Cannot reach server: " + ex.Message;
        }
    }

    private void BtnLicense_Click(object sender, RoutedEventArgs e)
    {
        new ActivationWindow(false).ShowDialog();
        App.RefreshLicense();
        LblLicense.Text = App.License.Summary;
    }

    private async void BtnSyncNow_Click(object sender, RoutedEventArgs e)
    {
        // The tenant is checked first and must parse as a GUID; the URL and key only need to be
        // non-blank.
        if (!Guid.TryParse(TxtSyncTenant.Text.Trim(), out var tenant)) { SyncFail("Tenant ID must be a valid GUID."); return; }
        var url = TxtSyncUrl.Text.Trim();
        var key = TxtSyncKey.Text.Trim();
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(key)) { SyncFail("Enter the server URL and API key."); return; }

        // Disabled while the sync is awaited so clicks cannot start a second sync; the finally
        // block enables it again on success or failure.
        BtnSyncNow.IsEnabled = false;
        SyncStatus.Foreground = Media.Brushes.Gray;
        SyncStatus.Text = "Syncing…";
        try
        {
            var transport = new GarteRio.Sync.HttpSyncTransport(url, tenant, key);
            // The cursor file path handed to SyncService lies in the application's base directory.
            var cursorPath = Path.Combine(AppContext.BaseDirectory, "garterio.sync.cursor");
            var engine = new GarteRio.Services.SyncService(App.Db, transport, cursorPath, Environment.MachineName);
            var s = await engine.SyncAsync();
            SyncStatus.Foreground = Media.Brushes.Green;
            // The result object reports how many items were pushed and how many were pulled.
            SyncStatus.Text = $"✓ Synced — pushed {s.Pushed}, pulled {s.Pulled}.";
        }
        catch (Exception ex)
        {
            SyncFail("Sync failed: " + ex.Message);
        }
        finally { BtnSyncNow.IsEnabled = true; }
    }

    /// <summary>
    /// Shared by the input checks and the catch block so all sync errors look the same.
    /// </summary>
    private void SyncFail(string m)
    {
        SyncStatus.Foreground = Media.Brushes.Red;
        SyncStatus.Text = m;
    }

    // ── Backups ────────────────────────────────────────────────
    private void RefreshBackupUi()
    {
        try
        {
            // Any exception from DesktopBackup in this block ends up in the status label via the
            // catch.
            LblRecoveryCode.Text   = Services.DesktopBackup.Code;
            LblBackupStatus.Text   = Services.DesktopBackup.StatusLine;
            LblBackupStatus.Foreground = Services.DesktopBackup.NeedsReminder ? Media.Brushes.Firebrick : Media.Brushes.Black;

            var recent = Services.DesktopBackup.Recent();
            // The count is checked before recent[0] is read, so an empty list never indexes out of
            // range.
            LblBackupList.Text = recent.Count == 0
                ? "No backups yet on this computer."
                : $"{recent.Count} backup(s) kept. Newest: {recent[0].FileName} ({recent[0].Age})." +
                  (Services.DesktopBackup.PublicFolder == null ? "" : " A copy is also in Documents\\Mizan Backups.");
        }
        catch (Exception ex)
        {
            LblBackupStatus.Text = "Backup unavailable: " + ex.Message;
        }
    }

    private void BtnCopyCode_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard access can throw, so failure is reported in the status label instead of
        // escaping.
        try { Clipboard.SetText(Services.DesktopBackup.Code); LblBackupStatus.Text = "Recovery code copied. Save it somewhere safe."; }
        catch (Exception ex) { LblBackupStatus.Text = "Could not copy: " + ex.Message; }
    }

    private void BtnBackupNow_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            BtnBackupNow.IsEnabled = false;
            // Run returns the new backup's path; RefreshBackupUi rewrites the status label, so the
            // success text is set after it.
            var path = Services.DesktopBackup.Run();
            RefreshBackupUi();
            LblBackupStatus.Text = "✓ Backup saved: " + Path.GetFileName(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Backup failed:\n\n" + ex.Message, "Mizan", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { BtnBackupNow.IsEnabled = true; }
    }

    private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The public folder is preferred, with the private backup folder used when it is null.
            var folder = Services.DesktopBackup.PublicFolder ?? Services.DesktopBackup.Folder;
            // UseShellExecute lets the shell open a folder path, which cannot be started as a
            // program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            { FileName = folder, UseShellExecute = true });
        }
        catch (Exception ex) { LblBackupStatus.Text = "Could not open folder: " + ex.Message; }
    }

    private void BtnRestore_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select a Mizan backup",
            Filter = "Mizan backup|*.mizanbak|All files|*.*",
            InitialDirectory = Services.DesktopBackup.PublicFolder ?? Services.DesktopBackup.Folder
        };
        if (dlg.ShowDialog() != true) return;

        // Peek first so the user sees what they are about to restore.
        GarteRio.Data.BackupService.BackupInfo info;
        // Peek throws for a file that is not a readable backup; the error is shown and nothing is
        // restored.
        try { info = GarteRio.Data.BackupService.Peek(dlg.FileName); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Not a backup", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        var ok = MessageBox.Show(
            $"Backup from {info.CreatedUtc.ToLocalTime():dd MMM yyyy, HH:mm}\n" +
            $"Company: {info.Company}\nCreated by Mizan {info.AppVersion} ({info.Platform})\n\n" +
            "This replaces ALL current data. A safety copy of the current data is kept first.\n\nContinue?",
            "Confirm restore", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (ok != MessageBoxResult.Yes) return;

        string? code = null;
        // A code is asked for only when the backup carries a key hint that differs from the hint
        // of this computer's code; otherwise code stays null.
        if (!string.IsNullOrEmpty(info.KeyHint) && info.KeyHint != GarteRio.Data.RecoveryCode.HintFor(Services.DesktopBackup.Code))
        {
            code = PromptForCode();
            // Cancelling the prompt or entering only blanks aborts the restore.
            if (string.IsNullOrWhiteSpace(code)) return;
        }

        try
        {
            Services.DesktopBackup.Restore(dlg.FileName, code);
            MessageBox.Show("Your data has been restored.\n\nMizan will now close. Please reopen it.", "Restored", MessageBoxButton.OK, MessageBoxImage.Information);
            // The application shuts down right after a successful restore.
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Restore failed:\n\n" + ex.Message, "Mizan", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Builds a modal prompt in code; it returns the typed text only when Restore is clicked, and
    /// null on Cancel or when the window is closed.
    /// </summary>
    private static string? PromptForCode()
    {
        var win = new Window
        {
            Title = "Recovery code needed",
            Width = 430, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Owner = System.Windows.Application.Current?.MainWindow
        };
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "This backup was made on another device.\n\nEnter the recovery code saved on that device:",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
        });
        var box = new System.Windows.Controls.TextBox { Height = 34, FontSize = 15, Text = "" };
        panel.Children.Add(box);
        var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        string? result = null;
        var ok = new System.Windows.Controls.Button { Content = "Restore", Width = 100, Height = 32, IsDefault = true };
        var cancel = new System.Windows.Controls.Button { Content = "Cancel", Width = 100, Height = 32, Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
        // Setting DialogResult closes the window and makes ShowDialog return true, which lets
        // result be returned.
        ok.Click += (_, _) => { result = box.Text; win.DialogResult = true; };
        row.Children.Add(ok); row.Children.Add(cancel);
        panel.Children.Add(row);
        win.Content = panel;
        box.Focus();
        return win.ShowDialog() == true ? result : null;
    }
}

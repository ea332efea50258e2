/*
 * Licence gate window that shows this device's fingerprint and the current entitlement summary,
 * and lets the user submit a key through LicenseManager.Activate. On success it refreshes
 * App.License before closing with DialogResult true, so the caller that showed it can re-read
 * App.License and decide whether to go on. The Later button is shown only while writing is still
 * allowed.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using GarteRio.Licensing;

namespace GarteRio.Desktop.Views;

/// <summary>
/// Licence / trial gate. Shows the persisted trial status and the device fingerprint
/// (for sending to the shop), and lets the owner paste a licence key.
/// </summary>
public partial class ActivationWindow : System.Windows.Window
{
    public ActivationWindow(bool mustActivate)
    {
        InitializeComponent();
        FingerprintBox.Text = LicenseManager.DeviceFingerprint();
        var e = App.License;
        StatusLine.Text = e.Summary;
        // Later is hidden when CanWrite is false, so a read-only install can end this dialog with
        // success only by activating.
        LaterBtn.Visibility = e.CanWrite ? Visibility.Visible : Visibility.Collapsed;
        // The summary is replaced with the trial-ended message only when activation is required
        // and writing is already blocked.
        if (mustActivate && !e.CanWrite)
            StatusLine.Text = "Your trial has ended. Enter a licence key to continue using Bravivia.";
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try { Clipboard.SetText(FingerprintBox.Text); Result.Foreground = System.Windows.Media.Brushes.Green; Result.Text = "Fingerprint copied."; }
        catch { }
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        // Activate returns a success flag and a user-facing message, and the message is shown in
        // both cases.
        var (ok, message) = LicenseManager.Activate(KeyBox.Text);
        Result.Foreground = ok ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Red;
        Result.Text = message;
        if (ok)
        {
            // The refresh must happen before closing, because App.OnStartup re-reads App.License
            // after ShowDialog returns and shuts down if CanWrite is still false.
            App.RefreshLicense();
            System.Windows.MessageBox.Show(message, "Bravivia", MessageBoxButton.OK, MessageBoxImage.Information);
            // Setting DialogResult works only on a window shown with ShowDialog, so this window
            // must be opened modally.
            DialogResult = true;
            Close();
        }
    }

    private void Later_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

    private void Buy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var fingerprint = FingerprintBox.Text;
            // Opens a WhatsApp chat with the seller, prefilled with the device fingerprint.
            var msg = Uri.EscapeDataString("I want to buy a Bravivia licence. My device fingerprint is: " + fingerprint);
            // The fingerprint is URL-escaped into the text query parameter, and UseShellExecute
            // hands the link to the system's default handler.
            Process.Start(new ProcessStartInfo("https://wa.me/15550100000?text=" + msg) { UseShellExecute = true });
        }
        catch { }
    }
}

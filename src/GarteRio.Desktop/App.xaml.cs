using System.Windows;
using GarteRio.Data;
using GarteRio.Core;
using GarteRio.Licensing;
using GarteRio.Services;

namespace GarteRio.Desktop;

/// <summary>
/// WPF application entry point. Creates the shared data context, ensures the
/// schema is ready, loads company settings, and checks the licence before the main window opens.
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>The shared database context for the whole application.</summary>
    public static GarteRioContext Db { get; private set; } = null!;

    /// <summary>The current company profile and operational settings.</summary>
    public static CompanySettings Settings { get; private set; } = null!;

    /// <summary>The current licence/trial state (recomputed at startup and after activation).</summary>
    public static LicenseManager.Entitlement License { get; private set; } = null!;

    /// <summary>Recomputes <see cref="License"/> from disk state. Call after activating a key.</summary>
    public static void RefreshLicense() => License = LicenseManager.Current();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The relative path resolves against the process working directory, so the database and
        // licence folder move if the app is started from elsewhere.
        Db = new GarteRioContext("garterio.db");

        // Must run before any service reads tables; settings, demo data and backup below all query
        // this context.
        SchemaManager.EnsureReady(Db);

        // Load company settings, then apply the saved language.
        Settings = new SettingsService(Db).Load();
        // Language is applied only after settings load, since it comes from the stored company
        // settings.
        Localization.Loc.SetLanguage(Settings.Language);

        new DemoDataService(Db).Load();

        // Daily automatic backup.
        Services.DesktopBackup.AutoDaily();

        // Licence / trial state is kept in the folder that holds the database file.
        var dataDir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath("garterio.db"))!;
        // Must be initialised before RefreshLicense, which reads trial state from this data
        // folder.
        LicenseManager.Init(
            LicenseManager.AppPlatform.Desktop,
            dataDir,
            // Public key that licence signatures are verified against.
            publicKeySpkiB64: "REPLACE_WITH_YOUR_PUBLIC_KEY",
            null);
        RefreshLicense();

        // This runs before the StartupUri main window is created, so returning after Shutdown
        // keeps the app from ever opening writable.
        if (!License.CanWrite)
        {
            // Trial over / read-only: require activation before showing the app. Closing the gate
            // must not end the application, or a passed gate would never reach MainWindow.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var gate = new Views.ActivationWindow(mustActivate: true);
            gate.ShowDialog();
            // The dialog may have activated a key; re-read the state rather than trusting its
            // DialogResult.
            RefreshLicense();
            if (!License.CanWrite) { Shutdown(); return; }
            ShutdownMode = ShutdownMode.OnLastWindowClose;
        }
    }
}

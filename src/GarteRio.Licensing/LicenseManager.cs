using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using GarteRio.Core;

namespace GarteRio.Licensing;

/// <summary>
/// Offline licensing: ECDSA-signed JSON payload.
/// The publisher signs with a private key; the app verifies with the public key.
/// No server call needed at runtime — privacy-first.
/// </summary>
public static class LicenseManager
{
    public const int TrialDays = 14;

    // Replace the public key below with your own P-256 (ECDSA) SPKI base64 key.
    // Run LicenseService.NewKeyPair() in a scratch console, publish the public
    // key (this string), and keep the private key for `LicenseService.Generate`.
    private static string _publicKey = "REPLACE_WITH_YOUR_PUBLIC_KEY";
    private static string _storePath = "license.dat";
    private static string _trialPath = "trial.dat";

    public sealed class Entitlement
    {
        public bool Activated { get; init; }
        public bool Trial { get; init; }
        public bool Expired { get; init; }
        public bool CanWrite { get; init; }
        public bool SyncAllowed { get; init; }
        public int  DaysLeft { get; init; }
        public LicenseService.LicenseState State { get; init; }
        public LicensePayload? Payload { get; init; }
        public string Summary { get; init; } = "";
    }

    /// <summary>Which client is asking — a Desktop-only key must not unlock the phone,
    /// and a Mobile-only key is useless on a computer.</summary>
    public enum AppPlatform { Desktop, Mobile }

    private static AppPlatform _platform = AppPlatform.Desktop;

    /// <summary>Set this ONCE at application start — before anything reads the
    /// entitlement — with the app's data folder and public key.</summary>
    /// <param name="deviceIdRaw">A stable per-device value (Android ID on mobile).
    /// Passing it lets an activation move back to the same hardware after data
    /// is cleared; desktops can leave it null to use the built-in fingerprint.</param>
    public static void Init(AppPlatform platform, string dataDir, string publicKeySpkiB64,
                            string? deviceIdRaw = null)
    {
        _platform = platform;
        _publicKey = publicKeySpkiB64;
        Directory.CreateDirectory(dataDir);
        _storePath = Path.Combine(dataDir, "license.dat");
        _trialPath = Path.Combine(dataDir, "trial.dat");
        // A blank device ID falls back to the name/OS/user fingerprint, so both paths yield 16 hex
        // characters.
        _fingerprint = string.IsNullOrWhiteSpace(deviceIdRaw)
            ? LicenseService.MachineFingerprint()
            : LicenseService.FingerprintFrom(deviceIdRaw);
    }

    private static string? _fingerprint;
    /// <summary>
    /// Lazy default for callers that skip Init; Init overwrites it, so Init must run before the
    /// first read or keys were checked against the other fingerprint.
    /// </summary>
    private static string Fingerprint => _fingerprint ??= LicenseService.MachineFingerprint();

    public static Entitlement Current()
    {
        var fp = Fingerprint;
        var key = ReadKey();
        if (!string.IsNullOrWhiteSpace(key) &&
            LicenseService.TryValidate(key!, _publicKey, fp, out var p) &&
            p is not null && PlatformOk(p.Tier))
        {
            var st = LicenseService.StateOf(p);
            return new Entitlement
            {
                Activated   = true,
                CanWrite    = LicenseService.CanWrite(p),
                SyncAllowed = LicenseService.SyncAllowed(p.Tier),
                DaysLeft    = LicenseService.DaysLeft(p),
                State       = st,
                Payload     = p,
                Summary     = DescribeKey(p, st),
            };
        }

        // Reached when no valid key for this platform is stored; a key that fails the signature,
        // device, grace or platform check drops through to the trial too.
        var t0 = ReadOrStartTrial();
        // Whole UTC days since the trial started: started on day 0 leaves 14, on day 13 leaves 1,
        // on day 14 or later it is expired.
        var started = (DateTime.UtcNow.Date - t0.Date).Days;
        var left = TrialDays - started;
        // A start date in the future gives a negative count, so left exceeds TrialDays.
        var active = left > 0;
        return new Entitlement
        {
            Activated = false,
            Trial     = true,
            Expired   = !active,
            CanWrite  = active,
            SyncAllowed = active,
            DaysLeft  = Math.Max(0, left),
            State     = active ? LicenseService.LicenseState.Active : LicenseService.LicenseState.ReadOnly,
            Summary   = active ? $"Free trial — {left} day(s) left" : "Trial expired — activate to continue",
        };
    }

    public static (bool Ok, string Message) Activate(string licenseKey)
    {
        var fp = Fingerprint;
        // Trimmed before validation and storage, so stray whitespace from pasting never splits or
        // corrupts the base64.
        licenseKey = (licenseKey ?? "").Trim();
        if (licenseKey.Length == 0) return (false, "Paste your licence key first.");
        if (!LicenseService.TryValidate(licenseKey, _publicKey, fp, out var p) || p is null)
            return (false, "This key is invalid, expired, or not for this device.");
        if (!PlatformOk(p.Tier))
        {
            var needed = _platform == AppPlatform.Desktop ? "Desktop" : "Mobile";
            return (false, $"This key does not include the {needed} app. Choose a {needed} or Desktop+Mobile plan.");
        }

        // Written only after signature, device, expiry and platform all pass; a failed write
        // leaves the app on trial with no error shown.
        WriteKey(licenseKey);
        return (true, "Activated. Thank you!");
    }

    /// <summary>Remove the activation so the key can be used on another device.</summary>
    public static void Deactivate()
    {
        // Only the local file is removed; nothing records that the key was released.
        try { if (File.Exists(_storePath)) File.Delete(_storePath); } catch { /* in-memory mode */ }
    }

    /// <summary>This machine's identifier, for the admin to issue a device-locked key.</summary>
    public static string DeviceFingerprint() => Fingerprint;

    /// <summary>Passphrase used to encrypt OTA backups. Tied to the activation key
    /// so the admin (who issued it) can restore; if never activated it uses a
    /// fixed local trial phrase.</summary>
    public static string BackupPassphrase()
    {
        var key = ReadKey();
        // Returns the stored key text even when it no longer validates, so backups stay tied to
        // whatever key is on disk.
        if (!string.IsNullOrWhiteSpace(key)) return key!.Trim();
        return "mizan-trial-backup";
    }

    private static bool PlatformOk(LicenseTier t) =>
        _platform == AppPlatform.Desktop ? LicenseService.DesktopAllowed(t)
                                         : LicenseService.MobileAllowed(t);

    private static string DescribeKey(LicensePayload p, LicenseService.LicenseState state)
    {
        var kind = p.Tier switch
        {
            LicenseTier.DesktopOnly => "Desktop",
            LicenseTier.MobileOnly  => "Mobile",
            LicenseTier.Both        => "Desktop + Mobile",
            _ => "Trial",
        };
        // Any kind other than Lifetime is described as yearly.
        var freq = p.Kind == LicenseKind.Lifetime ? "one-time" : "yearly";

        // Optional details from the admin's record — shows the customer WHO is
        // licensed and HOW. Existing keys without these fields read as empty.
        var who = string.IsNullOrWhiteSpace(p.Customer) ? "" : $" · {p.Customer}";
        if (!string.IsNullOrWhiteSpace(p.LicenseId))
        {
            who += $" · {p.LicenseId}";
            // Seat appears only alongside a licence ID; a zero Seat hides the device part and a
            // zero Seats drops the "of N".
            if (p.Seat > 0) who += p.Seats > 0 ? $" (device {p.Seat} of {p.Seats})" : $" (device {p.Seat})";
        }

        return state switch
        {
            LicenseService.LicenseState.GracePeriod => $"{kind} ({freq}) — renew now, {LicenseService.DaysLeft(p)} day(s) grace{who}",
            LicenseService.LicenseState.ReadOnly    => $"{kind} ({freq}) — EXPIRED, read-only{who}",
            _ => p.Kind == LicenseKind.Lifetime ? $"{kind} (one-time) — active{who}" : $"{kind} (yearly) — active, {LicenseService.DaysLeft(p)} day(s) left{who}",
        };
    }

    // Tiny persistence wrappers (avoids a Storage dependency inside the lib).
    private static string? ReadKey()
    {
        // Missing or unreadable file both read as null, which Current treats as not activated.
        try { return File.Exists(_storePath) ? File.ReadAllText(_storePath).Trim() : null; }
        catch { return null; }
    }
    private static void WriteKey(string key)
    {
        try { File.WriteAllText(_storePath, key); } catch { /* in-memory mode */ }
    }
    // Trial start is stored as a long tick count (long.TryParse-able, not DateTime.Parse-able).
    private static DateTime ReadOrStartTrial()
    {
        try
        {
            // A file that exists but does not parse as ticks falls through and restarts the trial
            // with today's date.
            if (File.Exists(_trialPath) &&
                long.TryParse(File.ReadAllText(_trialPath).Trim(), out var ticks))
                return new DateTime(ticks, DateTimeKind.Utc);
        }
        catch { /* unreadable → start a fresh trial below */ }
        var now = DateTime.UtcNow;
        // If the write fails, each call starts a new trial from now.
        try { File.WriteAllText(_trialPath, now.Ticks.ToString()); } catch { /* in-memory mode */ }
        return now;
    }
}

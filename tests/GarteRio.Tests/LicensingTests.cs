/*
 * Drives LicenseManager from outside, each test using its own temporary data folder: a new trial,
 * an expired trial read from a back-dated trial.dat, refused keys, and the fingerprint format.
 * Being in the Process-wide state collection keeps these tests from running in parallel with the
 * others in it.
 */
using GarteRio.Licensing;

namespace GarteRio.Tests;

/// <summary>The licence check from outside, as App.OnStartup initialises it; no key is made here.</summary>
[Collection("Process-wide state")]
public class LicensingTests
{
    /// <summary>
    /// Makes a new temporary folder on each call, so no trial.dat or license.dat carries over from
    /// another test.
    /// </summary>
    private static string Init()
    {
        var dir = Directory.CreateTempSubdirectory("garterio-lic-").FullName;
        LicenseManager.Init(LicenseManager.AppPlatform.Desktop, dir, LicenseService.DefaultPublicKeySpkiB64);
        return dir;
    }

    [Fact]
    public void FreshDataFolder_StartsAFourteenDayTrialThatCanWrite()
    {
        var dir = Init();

        var e = LicenseManager.Current();

        Assert.True(e.Trial);
        Assert.False(e.Activated);
        Assert.True(e.CanWrite);
        Assert.Equal(LicenseManager.TrialDays, e.DaysLeft);
        Assert.True(File.Exists(Path.Combine(dir, "trial.dat")));
    }

    [Fact]
    public void TrialStartedFifteenDaysAgo_IsExpiredAndReadOnly()
    {
        var dir = Init();
        // trial.dat holds the trial start as UTC ticks; a start 15 days back reads as expired.
        File.WriteAllText(Path.Combine(dir, "trial.dat"), DateTime.UtcNow.AddDays(-15).Ticks.ToString());

        var e = LicenseManager.Current();

        Assert.True(e.Expired);
        Assert.False(e.CanWrite);
        Assert.Equal(0, e.DaysLeft);
        Assert.Equal(LicenseService.LicenseState.ReadOnly, e.State);
    }

    [Fact]
    public void EmptyAndMalformedKeys_AreRefused_AndLeaveTheTrialInPlace()
    {
        var dir = Init();

        // Whitespace is refused before any check, and a malformed key gets the generic message;
        // neither one writes license.dat.
        Assert.Equal((false, "Paste your licence key first."), LicenseManager.Activate("   "));
        Assert.Equal((false, "This key is invalid, expired, or not for this device."), LicenseManager.Activate("eyJUaWVyIjozfQ==.c2ln"));
        Assert.False(File.Exists(Path.Combine(dir, "license.dat")));
        Assert.True(LicenseManager.Current().Trial);
    }

    [Fact]
    public void DeviceFingerprint_IsSixteenHexCharacters()
    {
        Init();
        Assert.Matches("^[0-9A-F]{16}$", LicenseManager.DeviceFingerprint());
        // FingerprintFrom gives the same 16-character hex form for an id string passed in.
        Assert.Matches("^[0-9A-F]{16}$", LicenseService.FingerprintFrom("android-id"));
    }
}

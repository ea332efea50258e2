/*
 * License record that syncs like other entities; expiry defaults to fourteen days after the object
 * is created.
 */
namespace GarteRio.Core;

public class License : SyncEntity
{
    public string LicenseKey { get; set; } = "";
    public LicenseTier Tier { get; set; }
    public string MachineFingerprint { get; set; } = "";
    public DateTime? ActivatedUtc { get; set; }
    public DateTime ExpiryUtc { get; set; } = DateTime.UtcNow.AddDays(14);
    public string EnabledModules { get; set; } = "*";   // "*" or comma list e.g. "Sales,Cheques"
    public bool SyncEnabled { get; set; }

    public bool IsExpired => DateTime.UtcNow > ExpiryUtc;
    /// <summary>
    /// Rounds up, so 1.2 days left shows 2; it is zero or negative once past expiry.
    /// </summary>
    public int DaysRemaining => (int)Math.Ceiling((ExpiryUtc - DateTime.UtcNow).TotalDays);
}

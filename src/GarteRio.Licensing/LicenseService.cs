using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarteRio.Core;

namespace GarteRio.Licensing;

/// <summary>
/// Offline licensing: ECDSA-signed JSON payload.
/// The publisher signs with a private key; the app verifies with the public key.
/// No server call needed at runtime — privacy-first.
/// </summary>
public sealed class LicensePayload
{
    public LicenseTier Tier { get; set; }
    public LicenseKind Kind { get; set; }
    public CountryCode Country { get; set; }
    public DateTime ExpiryUtc { get; set; }
    /// <summary>Machine fingerprint this license is bound to (empty = any).</summary>
    public string Machine { get; set; } = "";
    public string Modules { get; set; } = "*";

    // Optional details from the admin's record — lets the customer see
    // WHO/WHICH licence/ WHICH device seat they're on. Old keys lack these; they read as empty.
    public string Customer { get; set; } = "";
    public string LicenseId { get; set; } = "";
    public int Seat { get; set; }  // 1-based device slot, 0 if unknown
    public int Seats { get; set; } // total devices allowed, 0 if unknown
}

public static class LicenseService
{

    public const string DefaultPublicKeySpkiB64 = "REPLACE_WITH_YOUR_PUBLIC_KEY";
    public const int GraceDays = 7;

    public enum LicenseState { Active, GracePeriod, ReadOnly }

    public static string Generate(LicensePayload payload, string privateKeyPkcs8B64)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyPkcs8B64), out _);

        var payloadJson = JsonSerializer.SerializeToUtf8Bytes(payload);
        var sig = ecdsa.SignData(payloadJson, HashAlgorithmName.SHA256);
        return $"{Convert.ToBase64String(payloadJson)}.{Convert.ToBase64String(sig)}";
    }

    public static bool TryValidate(
        string licenseKey,
        string publicKeySpkiB64,
        string thisMachineFingerprint,
        out LicensePayload? payload)
    {
        payload = null;
        try
        {
            // Exactly one dot; base64 never contains one, so payload and signature split cleanly.
            var parts = licenseKey.Split('.');
            if (parts.Length != 2) return false;

            var payloadBytes = Convert.FromBase64String(parts[0]);
            var sigBytes = Convert.FromBase64String(parts[1]);

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpkiB64), out _);

            // Signature covers the exact payload bytes, so the JSON is parsed only after it
            // verifies and any byte change rejects the key.
            if (!ecdsa.VerifyData(payloadBytes, sigBytes, HashAlgorithmName.SHA256)) return false;

            var p = JsonSerializer.Deserialize<LicensePayload>(payloadBytes);
            if (p is null) return false;
            // An empty Machine accepts any device; otherwise it must equal the 16-hex fingerprint
            // exactly, case included.
            if (!string.IsNullOrEmpty(p.Machine) && p.Machine != thisMachineFingerprint) return false;

            // Grace period only applies to time-limited (1yr) licenses.
            if (p.Kind == LicenseKind.Yearly && DateTime.UtcNow > p.ExpiryUtc.AddDays(GraceDays))
                return false;

            payload = p;
            return true;
        }
        catch { return false; }
    }

    public static LicenseState StateOf(LicensePayload p)
    {
        // Lifetime keys ignore ExpiryUtc entirely.
        if (p.Kind == LicenseKind.Lifetime) return LicenseState.Active;
        var now = DateTime.UtcNow;
        if (now <= p.ExpiryUtc) return LicenseState.Active;
        // Inclusive bounds: expiring at noon on the 1st stays Active through noon, then
        // GracePeriod until noon on the 8th.
        if (now <= p.ExpiryUtc.AddDays(GraceDays)) return LicenseState.GracePeriod;
        return LicenseState.ReadOnly;
    }

    public static int DaysLeft(LicensePayload p)
    {
        // Lifetime reports int.MaxValue instead of a date difference.
        if (p.Kind == LicenseKind.Lifetime) return int.MaxValue;
        // Counts to the end of grace, not to expiry, so an Active yearly key with 30 days to
        // expiry shows 37.
        var end = p.ExpiryUtc.AddDays(GraceDays);
        // Rounded up, so 0.2 days remaining shows as 1; past the end it clamps to 0.
        return Math.Max(0, (int)Math.Ceiling((end - DateTime.UtcNow).TotalDays));
    }

    public static bool CanWrite(LicensePayload p) => StateOf(p) != LicenseState.ReadOnly;
    /// <summary>Does this license include the Local Sync Hub? (paid "Sync / Backup" tier)</summary>
    public static bool SyncAllowed(LicenseTier tier) => tier == LicenseTier.Both;


    // A key is generated for ONE platform (or both) — a phone's wallet and plan
    // don't need the desktop, and buying for the desktop shouldn't unlock the
    // phone.
    public static bool DesktopAllowed(LicenseTier t) => t is LicenseTier.Trial or LicenseTier.DesktopOnly or LicenseTier.Both;
    public static bool MobileAllowed(LicenseTier t)  => t is LicenseTier.Trial or LicenseTier.MobileOnly or LicenseTier.Both;

    /// <summary>Fingerprint binds a key to one device. Best effort — never empty.</summary>
    public static string MachineFingerprint()
    {
        // Changes if the machine is renamed or another OS user runs the app, which makes
        // device-bound keys fail.
        var raw = Environment.MachineName + "|" + Environment.OSVersion.Platform + "|" + Environment.UserName;
        return FingerprintFrom(raw);
    }

    /// <summary>Hash any device identifier to the common 16-hex length. The mobile
    /// apps pass a stable hardware ID (Android ID / iOS vendor ID) so the key
    /// survives reinstalling or clearing the app's data.</summary>
    public static string FingerprintFrom(string? raw)
    {
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw ?? ""));
        // Keeps the first 8 bytes of the SHA-256, written as uppercase hex.
        return Convert.ToHexString(bytes)[..16]; // 16 hex chars, always present
    }

    // Run this in a scratch program to create your one public/private key.
    public static (string PublicKeySpkiB64, string PrivateKeyPkcs8B64) NewKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (
            Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()),
            Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey())
        );
    }
}

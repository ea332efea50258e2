using System.Security.Cryptography;
using System.Text;

namespace GarteRio.Data;

/// <summary>
/// A random code that protects this install's backups.
/// <para>
/// It is stored in a small file in the device's data folder. Generated on
/// first request.
/// </para>
/// </summary>
public static class RecoveryCode
{
    const string FileName = "recovery.txt";
    /// <summary>
    /// The set has 32 characters, so each one carries 5 bits.
    /// </summary>
    const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // no look-alike characters

    static string PathIn(string dataDir) => Path.Combine(dataDir, FileName);

    /// <summary>Return this install's code, generating one on first call.</summary>
    public static string GetOrCreate(string dataDir)
    {
        var path = PathIn(dataDir);
        try
        {
            if (File.Exists(path))
            {
                // The code is returned as stored, which is dashed from Generate or undashed from
                // Set. DeriveKey and HintFor both normalise, so either form opens the same
                // backups.
                var existing = File.ReadAllText(path).Trim();
                if (existing.Length > 0) return existing;
            }
        }
        catch { /* unreadable → treat as absent and write a fresh code */ }

        var code = Generate();
        try
        {
            Directory.CreateDirectory(dataDir);
            File.WriteAllText(path, code);
        }
        catch { /* cannot persist — backups still work for this session */ }
        return code;
    }

    /// <summary>
    /// Read the code without generating one. Returns null when no code has
    /// been stored.
    /// </summary>
    public static string? Read(string dataDir)
    {
        try
        {
            var path = PathIn(dataDir);
            if (!File.Exists(path)) return null;
            var code = File.ReadAllText(path).Trim();
            return code.Length == 0 ? null : code;
        }
        catch { return null; }
    }

    /// <summary>Overwrite this device's stored code.</summary>
    public static void Set(string dataDir, string code)
    {
        Directory.CreateDirectory(dataDir);
        // The code is saved normalised, without dashes, so Read and GetOrCreate return it in that
        // form afterwards.
        File.WriteAllText(PathIn(dataDir), Normalise(code));
    }

    /// <summary>
    /// 16 characters, written in four groups of four.
    /// <para>
    /// 16 of a 32-character set is 80 bits, which is out of reach of brute force.
    /// </para>
    /// </summary>
    public static string Generate()
    {
        var chars = new char[16];
        var bytes = RandomNumberGenerator.GetBytes(16);
        // 256 is a multiple of 32, so each character comes from exactly 8 byte values and none is
        // favoured.
        for (int i = 0; i < 16; i++) chars[i] = Alphabet[bytes[i] % Alphabet.Length];
        var s = new string(chars);
        return $"{s[..4]}-{s[4..8]}-{s[8..12]}-{s[12..]}";
    }

    /// <summary>Strip the dashes and spaces the user saw on screen, and match
    /// how someone would naturally re-type it.</summary>
    public static string Normalise(string? code)
    {
        if (string.IsNullOrEmpty(code)) return "";
        // char.IsLetterOrDigit is Unicode-aware, so non-ASCII letters are kept and then
        // upper-cased.
        var buf = code.Where(char.IsLetterOrDigit).ToArray();
        return new string(buf).ToUpperInvariant();
    }

    /// <summary>Short fingerprint of a code: the first six hex digits of its SHA-256.</summary>
    public static string HintFor(string? code)
    {
        var normalised = Normalise(code);
        // A null or blank code gives an empty hint, and Restore then shows its general message
        // instead.
        if (normalised.Length == 0) return "";
        // Six hex digits are 24 bits. That is enough to tell which code was used, but far too
        // little to reconstruct it.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalised)))[..6];
    }
}

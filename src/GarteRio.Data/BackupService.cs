using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace GarteRio.Data;

/// <summary>
/// Password-protected local backups. Each backup is a SQLite snapshot (taken
/// with <c>VACUUM INTO</c>, so it is consistent even when the app is open)
/// that is gzipped and sealed with AES-256-GCM using a key derived from the
/// user's passphrase.
///
/// Wrong passphrase → the GCM tag fails → nothing is restored. There is no
/// recovery path by design: a backup we could open for someone who has lost
/// their password would also be a backup somebody else could open.
///
/// Format (little-endian): MAGIC[8] · metaLen[4] · metaJson · salt[16] ·
/// nonce[12] · tag[16] · ciphertext.
/// </summary>
public static class BackupService
{
    public const string Extension = ".mizanbak";
    /// <summary>
    /// Every file starts with these 8 bytes, and Peek rejects anything that does not, before
    /// reading any length field.
    /// </summary>
    static readonly byte[] Magic = "MIZANBK1"u8.ToArray();
    // A valid SQLite database always starts with this exact header.
    static readonly byte[] SqliteMagic = "SQLite format 3\0"u8.ToArray();
    /// <summary>
    /// KeyLen 32 gives AES-256. Create and Restore share these constants, and none of them is
    /// stored in the file, so changing one stops existing backups from opening.
    /// </summary>
    const int SaltLen = 16, NonceLen = 12, TagLen = 16, KeyLen = 32;
    /// <summary>
    /// The iteration count is not written into the file either. Changing it makes every earlier
    /// backup fail the tag check.
    /// </summary>
    const int Iterations = 100_000;

    public sealed class BackupInfo
    {
        public string AppVersion { get; set; } = "";
        public string Platform { get; set; } = "";
        public string Company { get; set; } = "";
        public DateTime CreatedUtc { get; set; }
        public long RawBytes { get; set; }
        public string FileName { get; set; } = "";

        /// <summary>"just now" / "2 hr ago" / "yesterday" — never a raw timestamp.</summary>
        public string Age
        {
            get
            {
                // The value is truncated, not rounded. 59.9 minutes gives "59 min ago", 1.5 days
                // gives "yesterday" and 2.9 days gives "2 days ago". A CreatedUtc in the future
                // gives a negative span, which reads "just now".
                var t = DateTime.UtcNow - CreatedUtc;
                if (t.TotalMinutes < 1) return "just now";
                if (t.TotalHours < 1)   return (int)t.TotalMinutes + " min ago";
                if (t.TotalDays < 1)    return (int)t.TotalHours + " hr ago";
                if (t.TotalDays < 2)    return "yesterday";
                return (int)t.TotalDays + " days ago";
            }
        }

        /// <summary>Short fingerprint of the key this file was sealed with, so
        /// a wrong-key error can say which code was expected.</summary>
        public string KeyHint { get; set; } = "";
    }

    /// <summary>Snapshot the open database and seal it under <paramref name="passphrase"/>.</summary>
    public static BackupInfo Create(string dbPath, string destPath,
                                    string passphrase, string appVersion,
                                    string platform, string company)
    {
        if (!File.Exists(dbPath)) throw new FileNotFoundException("Database not found.", dbPath);

        // Each call gets its own temp name, so overlapping backups do not collide. The finally
        // block removes the file on success and on failure.
        var snapshot = Path.Combine(Path.GetTempPath(), $"mizan_snap_{Guid.NewGuid():N}.db");
        try
        {
            Snapshot(dbPath, snapshot);                  // consistent copy, works while app is open

            var raw = File.ReadAllBytes(snapshot);
            var info = new BackupInfo
            {
                AppVersion = appVersion,
                Platform   = platform,
                Company    = company,
                CreatedUtc = DateTime.UtcNow,
                RawBytes   = raw.Length,
                FileName   = Path.GetFileName(destPath),
                KeyHint    = RecoveryCode.HintFor(passphrase),
            };
            // The metadata is stored unencrypted so Peek can list backups without the passphrase.
            // KeyHint holds only a six-hex-digit fingerprint, never the code itself.
            var meta = JsonSerializer.SerializeToUtf8Bytes(info);

            var gz = Gzip(raw);
            // A fresh salt per file gives every backup its own derived key. A fresh nonce under
            // that key means a nonce is never reused with the same key.
            var salt  = RandomNumberGenerator.GetBytes(SaltLen);
            var nonce = RandomNumberGenerator.GetBytes(NonceLen);
            var key   = DeriveKey(passphrase, salt);

            // GCM output is exactly as long as its input. The 16-byte tag is kept apart and
            // written separately.
            var cipher = new byte[gz.Length];
            var tag = new byte[TagLen];
            using (var aes = new AesGcm(key, TagLen))
                aes.Encrypt(nonce, gz, cipher, tag);

            Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
            using var fs = File.Create(destPath);
            using var bw = new BinaryWriter(fs);
            // BinaryWriter writes the int as 4 little-endian bytes. The fixed overhead is
            // 8+4+16+12+16 = 56 bytes plus metaJson, and Restore reads the fields back in exactly
            // this order.
            bw.Write(Magic);
            bw.Write(meta.Length);
            bw.Write(meta);
            bw.Write(salt);
            bw.Write(nonce);
            bw.Write(tag);
            bw.Write(cipher);
            return info;
        }
        finally { TryDelete(snapshot); }
    }

    /// <summary>Read only the visible header — no passphrase needed — so the
    /// restore screen can list backups with dates and sizes.</summary>
    public static BackupInfo Peek(string backupPath)
    {
        using var fs = File.OpenRead(backupPath);
        using var br = new BinaryReader(fs);
        if (!br.ReadBytes(Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException("This is not a Mizan backup file.");
        int metaLen = br.ReadInt32();
        if (metaLen <= 0 || metaLen > 64 * 1024) throw new InvalidDataException("Backup file is damaged.");
        var info = JsonSerializer.Deserialize<BackupInfo>(br.ReadBytes(metaLen))
                   ?? throw new InvalidDataException("Backup file is damaged.");
        info.FileName = Path.GetFileName(backupPath);
        return info;
    }

    /// <summary>
    /// Restore a backup over the live database.
    /// <para>
    /// <paramref name="passphrases"/> is an ordered list of keys to try. The
    /// first that opens the file wins.
    /// </para>
    /// </summary>
    public static BackupInfo Restore(string backupPath, string dbPath, string passphrase, string safetyCopyPath)
        => Restore(backupPath, dbPath, new[] { passphrase }, safetyCopyPath);

    public static BackupInfo Restore(string backupPath, string dbPath,
                                     IEnumerable<string> passphrases, string safetyCopyPath)
    {
        // Peek runs first and has already checked the magic and kept metaLen within 1..65536, so
        // the re-read below can skip those checks.
        var info = Peek(backupPath);

        byte[] raw;
        using (var fs = File.OpenRead(backupPath))
        using (var br = new BinaryReader(fs))
        {
            // Re-read the header to find where the ciphertext starts.
            br.ReadBytes(Magic.Length);
            int metaLen = br.ReadInt32();
            br.ReadBytes(metaLen);
            var salt  = br.ReadBytes(SaltLen);
            var nonce = br.ReadBytes(NonceLen);
            var tag   = br.ReadBytes(TagLen);
            var cipher = br.ReadBytes((int)(fs.Length - fs.Position));

            // Distinct, trimmed, non-empty candidates, in the order given.
            var candidates = (passphrases ?? Enumerable.Empty<string>())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim())
                .Distinct()
                .ToList();
            // When no usable candidate is given, one attempt is still made, and DeriveKey maps the
            // empty string to its built-in fallback.
            if (candidates.Count == 0) candidates.Add(""); // unlicensed fallback key

            byte[]? opened = null;
            // Each attempt runs a full 100,000-iteration PBKDF2, so time grows with the number of
            // candidates. A tag mismatch throws, and that buffer is dropped.
            foreach (var candidate in candidates)
            {
                var plain = new byte[cipher.Length];
                try
                {
                    using var aes = new AesGcm(DeriveKey(candidate, salt), TagLen);
                    aes.Decrypt(nonce, cipher, tag, plain);
                    opened = plain;
                    break;
                }
                catch (CryptographicException) { /* wrong key — try the next one */ }
            }

            if (opened == null)
                throw new InvalidOperationException(
                    "Could not open this backup — the recovery code does not match. " +
                    (string.IsNullOrEmpty(info.KeyHint)
                        ? "Check the code you saved when you set up the app."
                        : $"This file needs the code ending in reference {info.KeyHint}."));
            raw = opened;
        }

        // At this point the tag has verified. The live database is not touched until decompression
        // and the SQLite header check have also passed.
        raw = Ungzip(raw);
        if (raw.Length < SqliteMagic.Length || !raw.Take(SqliteMagic.Length).SequenceEqual(SqliteMagic))
            throw new InvalidDataException("Backup contents are not a valid database.");

        // Keep what we are about to overwrite, so a bad choice can be undone.
        if (File.Exists(dbPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(safetyCopyPath)!);
            // overwrite: true means only the most recent safety copy survives.
            File.Copy(dbPath, safetyCopyPath, overwrite: true);
        }

        // Pooled connections can keep the file open, and that can make the write below fail.
        SqliteConnection.ClearAllPools();            // release file handles before replacing
        File.WriteAllBytes(dbPath, raw);
        // A fresh database file must not be shadowed by stale WAL sidecars.
        TryDelete(dbPath + "-wal");
        TryDelete(dbPath + "-shm");
        TryDelete(dbPath + "-journal");
        return info;
    }

    /// <summary>List backups in a folder, newest first. Unreadable files are skipped.</summary>
    public static List<BackupInfo> List(string folder)
    {
        var list = new List<BackupInfo>();
        if (!Directory.Exists(folder)) return list;
        foreach (var f in Directory.GetFiles(folder, "*" + Extension))
        {
            try { list.Add(Peek(f)); }
            catch { /* not one of ours */ }
        }
        // Sorting uses CreatedUtc from the metadata, not the file's own timestamps.
        return list.OrderByDescending(x => x.CreatedUtc).ToList();
    }

    /// <summary>Keep the newest <paramref name="keep"/> backups, delete the rest.</summary>
    public static int Prune(string folder, int keep)
    {
        // A keep below 1 deletes nothing, so a bad setting can never empty the folder.
        if (!Directory.Exists(folder) || keep < 1) return 0;
        var files = Directory.GetFiles(folder, "*" + Extension)
            .Select(f => new FileInfo(f))
            .OrderByDescending(f => f.CreationTimeUtc)
            .ToList();
        int removed = 0;
        foreach (var f in files.Skip(keep))
        {
            // Files that cannot be deleted are skipped and are not counted in the return value.
            try { f.Delete(); removed++; } catch { }
        }
        return removed;
    }

    public static string SuggestFileName(string company, DateTime whenLocal)
    {
        // Filesystem-safe, and short enough to read in a picker.
        var safe = new string((company ?? "Mizan").Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-').ToArray()).Trim();
        // An example: "Blue Tree & Co." becomes "Blue Tree  Co", then "Blue_Tree__Co", followed by
        // the timestamp and Extension.
        if (safe.Length == 0) safe = "Mizan";
        safe = safe.Replace(' ', '_');
        // The cut happens after the underscore replacement, so the 24 characters include the
        // underscores.
        if (safe.Length > 24) safe = safe[..24];
        return $"{safe}_{whenLocal:yyyy-MM-dd_HHmm}{Extension}";
    }

    // ------------------------------------------------------------------

    /// <summary>
    /// Produce a plain, standalone SQLite file from the live database.
    /// <c>VACUUM INTO</c> is the supported way to do this while the source is
    /// open and being written to — it reads a consistent point-in-time view
    /// and the result has the WAL folded in, so it can be restored anywhere.
    /// </summary>
    static void Snapshot(string dbPath, string destPath)
    {
        // SQLite refuses VACUUM INTO when the target already exists and is not empty.
        TryDelete(destPath);
        using var conn = new SqliteConnection($"Data Source={dbPath}");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "VACUUM INTO $dest";
        // The path is bound as a parameter, so quotes or spaces in it need no escaping.
        cmd.Parameters.AddWithValue("$dest", destPath);
        cmd.ExecuteNonQuery();
    }

    static byte[] DeriveKey(string passphrase, byte[] salt)
    {
        // No licence yet → a built-in constant. Weak, but the app is also
        // un-activatable at that point, so there is nothing behind it to protect.
        var pass = RecoveryCode.Normalise(passphrase);
        // This applies after normalisation, so input made only of dashes or spaces also gets the
        // fallback.
        if (pass.Length == 0) pass = "MIZANUNLICENSED";
        // Normalising first means "abcd-efgh" and "ABCDEFGH" derive the same key.
        using var kdf = new Rfc2898DeriveBytes(pass, salt, Iterations, HashAlgorithmName.SHA256);
        return kdf.GetBytes(KeyLen);
    }

    static byte[] Gzip(byte[] data)
    {
        using var ms = new MemoryStream();
        // The GZipStream must be disposed before ToArray so its final block and trailer are
        // written. leaveOpen keeps ms usable for that call.
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            gz.Write(data, 0, data.Length);
        return ms.ToArray();
    }

    static byte[] Ungzip(byte[] data)
    {
        using var input = new MemoryStream(data);
        using var gz = new GZipStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        gz.CopyTo(output);
        return output.ToArray();
    }

    static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}

using System.IO;
using System.Reflection;
using GarteRio.Data;

namespace GarteRio.Desktop.Services;

/// <summary>
/// Where the Desktop keeps its data and how it backs it up.
///
/// <para>The shop's entire trading record lives in one SQLite file. Everything here exists to
/// make sure that file is always recoverable.</para>
/// </summary>
public static class DesktopBackup
{
    /// <summary>How many rolling copies to keep. Twenty days of dailies, then the oldest age out.</summary>
    private const int KeepCopies = 20;

    /// <summary>The folder the database lives in.</summary>
    public static string DataDir => Path.GetDirectoryName(Path.GetFullPath("garterio.db"))!;

    /// <summary>
    /// The data folder comes from resolving "garterio.db" against the current directory, so it moves
    /// if the working directory changes.
    /// </summary>
    public static string DbPath => Path.Combine(DataDir, "garterio.db");

    public static string Folder
    {
        // The Backups folder is created on every read, so callers never need to check that it
        // exists.
        get { var f = Path.Combine(DataDir, "Backups"); Directory.CreateDirectory(f); return f; }
    }

    /// <summary>
    /// A second copy in the user's Documents folder, away from the data folder. Null when that
    /// folder cannot be found or created.
    /// </summary>
    public static string? PublicFolder
    {
        get
        {
            try
            {
                var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if (string.IsNullOrEmpty(docs)) return null;
                var f = Path.Combine(docs, "Mizan Backups");
                Directory.CreateDirectory(f);
                return f;
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Three parts gives major.minor.build. An assembly with no version records an empty string.
    /// </summary>
    private static string VersionString =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "";

    /// <summary>
    /// How recently the books were backed up. Stored in the backups folder beside the database,
    /// so it always belongs to <em>this</em> computer's copy of the data.
    /// </summary>
    private static string StampPath => Path.Combine(Folder, "last_backup.txt");

    /// <summary>
    /// The name has minute precision, so two restores within the same minute write to the same
    /// safety-copy path.
    /// </summary>
    private static string SafetyCopyPath =>
        Path.Combine(Folder, $"before-restore_{DateTime.Now:yyyy-MM-dd_HHmm}.db");

    /// <summary>Shown to the owner so a phone can later open this backup.</summary>
    public static string Code => RecoveryCode.GetOrCreate(DataDir);

    /// <summary>Every code a backup might be sealed with — typed, remembered, or the fixed fallback.</summary>
    private static IEnumerable<string> Candidates(string? typed)
    {
        // Order matters: a code the member TYPED is tried first, because they may be restoring an
        // old copy made under a different code than the one this machine currently remembers.
        if (!string.IsNullOrWhiteSpace(typed)) yield return typed!;
        // The remembered code is read on each enumeration, so it reflects whatever RecoveryCode
        // holds at restore time.
        var remembered = RecoveryCode.Read(DataDir);
        if (!string.IsNullOrWhiteSpace(remembered)) yield return remembered!;
        // Backups written before there was a recovery code used a fixed per-install value.
        yield return GarteRio.Licensing.LicenseManager.BackupPassphrase();
        yield return "mizan-trial-backup";   // the trial's fallback
    }

    // ─── SCHEDULE ───────────────────────────────────────────────────────────────

    public static DateTime? LastBackupUtc
    {
        get
        {
            try
            {
                if (!File.Exists(StampPath)) return null;
                return DateTime.TryParse(File.ReadAllText(StampPath).Trim(), null,
                           System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d : null;
            }
            catch { return null; }
        }
        private set
        {
            // The round-trip "O" format matches the RoundtripKind parse above, so the value reads
            // back as UTC. Null writes an empty file, which reads back as null.
            try { File.WriteAllText(StampPath, value?.ToString("O") ?? ""); }
            catch { /* a failed stamp only means the next backup runs a day early */ }
        }
    }

    /// <summary>
    /// Whole days, truncated. With no backup ever made this is int.MaxValue, so the reminder always
    /// fires.
    /// </summary>
    public static int DaysSinceBackup =>
        LastBackupUtc is { } last ? (int)(DateTime.UtcNow - last).TotalDays : int.MaxValue;

    /// <summary>Reminded once the data has gone this long unsaved — and nagged from there.</summary>
    public const int RemindAfterDays = 7;

    public static bool NeedsReminder => DaysSinceBackup >= RemindAfterDays;

    public static string StatusLine =>
        LastBackupUtc is { } last
            ? $"Last backup: {last.ToLocalTime():dd MMM yyyy, HH:mm} ({Recent().FirstOrDefault()?.Age ?? ""})"
            : "No backup yet — your data exists only on this computer.";

    // ─── BACKUP ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Saves an encrypted, consistent copy into the app's Backups folder. Returns the path, or
    /// throws if it could not.
    /// </summary>
    public static string Run()
    {
        // The file name comes from the company name and the local time.
        var name = BackupService.SuggestFileName(App.Settings.CompanyName, DateTime.Now);
        var path = Path.Combine(Folder, name);
        BackupService.Create(DbPath, path, Code, VersionString, "Desktop", App.Settings.CompanyName ?? "");

        // A second copy outside the data folder — see PublicFolder.
        try
        {
            // The second copy holds the same encrypted file, so it opens with the same code.
            if (PublicFolder is { } pub) File.Copy(path, Path.Combine(pub, name), overwrite: true);
        }
        catch { /* the second copy is extra insurance, never a reason to fail the backup */ }
        // The stamp is written only after Create returns, so a failed backup leaves the old date
        // in place. It is written before pruning, so a pruning failure still records the backup.
        LastBackupUtc = DateTime.UtcNow;
        // Pruning comes after the new copy exists, so the newest backup is counted in the 20 kept.
        BackupService.Prune(Folder, KeepCopies);
        return path;
    }

    /// <summary>
    /// Called every time the app closes. Backs up at most once a day, and quietly — a day's work
    /// done twice costs nothing, and a backup that fails must never block the app from closing.
    /// </summary>
    public static void AutoDaily()
    {
        try
        {
            // Twenty hours rather than 24, so closing at about the same time each day still
            // triggers the next daily backup.
            if (LastBackupUtc is { } last && (DateTime.UtcNow - last).TotalHours < 20) return;
            Run();
        }
        catch { /* never block closing on a backup */ }
    }

    // ─── RESTORE ────────────────────────────────────────────────────────────────

    /// <summary>
    /// Puts a backup in place of the current books.
    ///
    /// <para><b>Destructive, on purpose</b> — the UI confirms it first. Restore is a rollback, and
    /// a rollback that merged two timelines would be worse than the fault it is trying to fix.</para>
    ///
    /// <para>The current books are saved first, so restoring too far back is itself reversible;
    /// and the database is closed before the file is overwritten, because SQLite keeps its pages
    /// cached in memory and would otherwise carry straight on as if nothing had happened.</para>
    /// </summary>
    public static GarteRio.Data.BackupService.BackupInfo Restore(string backupPath, string? typedCode = null)
    {
        // Let go of the open file first — on Windows a file with a live handle cannot be replaced.
        App.Db.Dispose();

        // Candidates is lazy, so the codes are produced in priority order as the restore asks for
        // them.
        var info = GarteRio.Data.BackupService.Restore(backupPath, DbPath, Candidates(typedCode), SafetyCopyPath);

        // A code that works is worth remembering — otherwise the next restore fails for no
        // visible reason. The typed code is kept only when the file was sealed with it, not when
        // the remembered code or the fallback opened it.
        if (!string.IsNullOrWhiteSpace(typedCode) && info.KeyHint == RecoveryCode.HintFor(typedCode))
            RecoveryCode.Set(DataDir, typedCode);
        return info;
    }

    /// <summary>Most-recent-first snapshots of the books, for the restore list.</summary>
    public static List<GarteRio.Data.BackupService.BackupInfo> Recent() =>
        GarteRio.Data.BackupService.List(Folder);
}

/*
 * Checks what startup runs against a real book: settings are created or loaded, a country's
 * defaults are applied, demo data is seeded, and the licence is initialised on the book's folder.
 * It also checks that a missing table comes back when the book is reopened. The backup test
 * changes the live book after the backup, then restores into a new file to prove the copy reflects
 * the moment it was taken. The class joins a shared collection because it calls static Loc and
 * LicenseManager members.
 */
using GarteRio.Core;
using GarteRio.Data;
using GarteRio.Licensing;
using GarteRio.Localization;
using GarteRio.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace GarteRio.Tests;

/// <summary>What App.OnStartup runs (schema, settings, demo data, trial) and Settings → Backups.</summary>
[Collection("Process-wide state")]
public class StartupAndBackupTests
{
    [Fact]
    public void Settings_AreCreatedOnceWithTheDefaultCountry_AndTakeAnotherCountrysDefaults()
    {
        using var book = new TestBook();
        var svc = new SettingsService(book.Ctx);

        // The first Load in a fresh book yields the AE defaults: AED, 2 decimals and 5% tax.
        var s = svc.Load();
        Assert.Equal((CountryCode.AE, "AED", 2, 5m), (s.Country, s.CurrencyCode, s.CurrencyDecimals, s.TaxRate));

        // Switching to BH brings BHD, 3 decimals and 10% tax, and these survive the save and
        // reload.
        svc.ApplyCountry(s, CountryCode.BH);
        s.CompanyName = "Pearl Trading";
        s.Language = Language.Ar;
        svc.Save(s);

        using var read = book.Open();
        var again = new SettingsService(read).Load();
        Assert.Equal(("Pearl Trading", "BHD", 3, 10m, Language.Ar), (again.CompanyName, again.CurrencyCode, again.CurrencyDecimals, again.TaxRate, again.Language));
        // Save updated the one settings row rather than adding another.
        Assert.Single(read.CompanySettings);
    }

    [Fact]
    public void ProgramStart_PreparesTheBook_SeedsDemoDataOnce_AndOpensOnTheTrial()
    {
        using var book = new TestBook();

        // Two simulated starts on the same file; the second must neither seed again nor shorten
        // the trial.
        for (var start = 0; start < 2; start++)
        {
            using var ctx = book.Open();
            var settings = new SettingsService(ctx).Load();
            Loc.SetLanguage(settings.Language);
            new DemoDataService(ctx).Load();
            LicenseManager.Init(LicenseManager.AppPlatform.Desktop, book.Dir, LicenseService.DefaultPublicKeySpkiB64);
            var licence = LicenseManager.Current();
            Assert.Equal((true, true, LicenseManager.TrialDays), (licence.Trial, licence.CanWrite, licence.DaysLeft));
        }

        Assert.Equal(new[] { "P-1001", "P-1002" }, book.Ctx.Products.OrderBy(p => p.Sku).Select(p => p.Sku));
        Assert.Equal((2, 1, 1, 1), (book.Ctx.Categories.Count(), book.Ctx.Customers.Count(), book.Ctx.Suppliers.Count(), book.Ctx.CompanySettings.Count()));
        // The default settings hold English, so the language set at start stays En.
        Assert.Equal(Language.En, Loc.Current);
    }

    [Fact]
    public void SchemaManager_UpgradesABookFromABuildWithoutTheExpensesTable()
    {
        using var book = new TestBook();
        // Dropping the table imitates an older book; Open runs SchemaManager.EnsureReady, which
        // must recreate it.
        book.Ctx.Database.ExecuteSqlRaw("DROP TABLE Expenses");

        using var ctx = book.Open();
        var expenses = new ExpenseService(ctx);
        expenses.Add(new Expense { Category = "Rent", Amount = 10m });

        Assert.Equal(10m, expenses.Recent().Single().Amount);
    }

    [Fact]
    public void Backup_RestoresOnlyWithItsRecoveryCode_TypedAnyWay()
    {
        using var book = new TestBook();
        book.Product("A1", 5m);
        var code = RecoveryCode.GetOrCreate(book.Dir);
        Assert.Equal(code, RecoveryCode.GetOrCreate(book.Dir));
        var file = Path.Combine(book.Dir, "Backups", BackupService.SuggestFileName("Pearl Trading", DateTime.Now));

        var made = BackupService.Create(book.DbPath, file, code, "1.0.0", "Desktop", "Pearl Trading");
        // Added after the backup, so it must not appear in the restored copy.
        book.Product("B1", 5m);
        // Releases pooled SQLite connections so the database file is not held open during the
        // restore.
        SqliteConnection.ClearAllPools();
        var target = Path.Combine(book.Dir, "restored.db");
        var safety = Path.Combine(book.Dir, "Backups", "before-restore.db");

        // A wrong code throws with the backup's key hint in the message and creates no target
        // file.
        var wrong = Assert.Throws<InvalidOperationException>(() => BackupService.Restore(file, target, "AAAA-BBBB-CCCC-DDDD", safety));
        Assert.Contains(made.KeyHint, wrong.Message);
        Assert.False(File.Exists(target));

        // The same code with spaces for dashes, lower case and padding. Restore tries each
        // candidate, and the second matches.
        var typed = " " + code.Replace("-", " ").ToLowerInvariant() + " ";
        var info = BackupService.Restore(file, target, new[] { "wrong", typed }, safety);

        Assert.Equal("Pearl Trading", info.Company);
        Assert.Equal(made.KeyHint, RecoveryCode.HintFor(typed));
        // The Backups folder lists just the one backup, although the safety path also points
        // there.
        Assert.Equal(new[] { made.FileName }, BackupService.List(Path.GetDirectoryName(file)!).Select(b => b.FileName));
        using var restored = new GarteRioContext(target);
        Assert.Equal(new[] { "A1" }, restored.Products.Select(p => p.Sku));
    }
}

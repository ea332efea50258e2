using Microsoft.EntityFrameworkCore;

namespace GarteRio.Data;

/// <summary>
/// Brings an existing database up to the current model.
/// <para>
/// <c>EnsureCreated()</c> builds a missing database and does nothing to one
/// that already exists, so columns added in a later version are never added
/// and the app fails on every query that touches them. It must not be swapped
/// for <c>Database.Migrate()</c> — this project ships no migrations.
/// </para>
/// <para>
/// <b>Compatibility rules</b>:
/// </para>
/// <para>
/// <b>1. Only ever add columns.</b> Never rename, retype or drop one.
/// An older app meeting a newer schema is expected — and it must keep working,
/// ignoring the columns it does not know about. A rename is therefore destructive.
/// </para>
/// <para>
/// <b>2. Every new NOT NULL column needs a SQL DEFAULT.</b> An older build
/// inserts rows without the new column; a NOT NULL column with no default then
/// fails that insert.
/// </para>
/// <para>
/// <b>3. Add a column here for every entity that enters the model</b>, because
/// <c>EnsureCreated()</c> does not alter a table that already exists.
/// </para>
/// </summary>
public static class SchemaManager
{
    public static void EnsureReady(GarteRioContext ctx)
    {
        ctx.Database.EnsureCreated();

        AddColumnIfMissing(ctx, "CompanySettings", "SyncEnabled",        "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing(ctx, "CompanySettings", "SyncServerUrl",      "TEXT");
        AddColumnIfMissing(ctx, "CompanySettings", "SyncTenantId",       "TEXT");
        AddColumnIfMissing(ctx, "CompanySettings", "SyncApiKey",         "TEXT");
        AddColumnIfMissing(ctx, "CompanySettings", "UnitsCsv",           "TEXT");
        AddColumnIfMissing(ctx, "CompanySettings", "ReceiptPrinterMac",  "TEXT");
        AddColumnIfMissing(ctx, "CompanySettings", "ReceiptPrinterName", "TEXT");
        AddColumnIfMissing(ctx, "CompanySettings", "ReceiptPaperWidth",  "INTEGER NOT NULL DEFAULT 80");

        // Bill-level dues. Without these the app fails on any existing
        // database, because the model already expects them.
        AddColumnIfMissing(ctx, "SalesInvoices", "PaymentTermDays", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing(ctx, "SalesInvoices", "BillDiscount",    "TEXT NOT NULL DEFAULT '0'");
        AddColumnIfMissing(ctx, "SalesInvoices", "DueDate",         "TEXT");
        // Backfill pre-existing rows so every bill has a due date.
        Exec(ctx, "UPDATE SalesInvoices SET DueDate = InvoiceDate WHERE DueDate IS NULL OR DueDate = ''");

        AddColumnIfMissing(ctx, "SalesInvoices", "Salesperson",  "TEXT");
        AddColumnIfMissing(ctx, "SalesInvoices", "IsAmountOnly", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing(ctx, "CompanySettings", "InvoiceTemplate", "INTEGER NOT NULL DEFAULT 1");
        AddColumnIfMissing(ctx, "CompanySettings", "BankDetails", "TEXT");
        AddColumnIfMissing(ctx, "SalesLines", "Unit", "TEXT NOT NULL DEFAULT 'PCS'");

        // A table that belongs to a database created by an earlier build of
        // this app is never created retroactively. Same failure mode as a
        // missing column, and just as fatal to the first query that touches it.
        CreateExpensesTableIfMissing(ctx);
        AddColumnIfMissing(ctx, "Expenses", "IsDeleted", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing(ctx, "Expenses", "SyncState", "INTEGER NOT NULL DEFAULT 0");
    }

    static void CreateExpensesTableIfMissing(GarteRioContext ctx)
    {
        var conn = ctx.Database.GetDbConnection();
        bool wasOpen = conn.State == System.Data.ConnectionState.Open;
        if (!wasOpen) conn.Open();
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"CREATE TABLE IF NOT EXISTS Expenses (
                Id TEXT NOT NULL PRIMARY KEY,
                Number TEXT NOT NULL DEFAULT '',
                ExpenseDate TEXT NOT NULL,
                Category TEXT NOT NULL DEFAULT 'General',
                Note TEXT,
                Amount TEXT NOT NULL DEFAULT '0',
                TaxAmount TEXT NOT NULL DEFAULT '0',
                Method INTEGER NOT NULL DEFAULT 0,
                SupplierId TEXT,
                SupplierName TEXT,
                UpdatedUtc TEXT NOT NULL,
                CreatedUtc TEXT NOT NULL,
                DeviceId TEXT
            );";
            cmd.ExecuteNonQuery();
        }
        finally { if (!wasOpen) conn.Close(); }
    }

    /// <summary>Run a bare SQL statement against the managed connection.</summary>
    public static void Exec(GarteRioContext ctx, string sql)
    {
        var conn = ctx.Database.GetDbConnection();
        bool wasOpen = conn.State == System.Data.ConnectionState.Open;
        if (!wasOpen) conn.Open();
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }
        finally { if (!wasOpen) conn.Close(); }
    }

    public static void AddColumnIfMissing(GarteRioContext ctx, string table, string column, string sqlType)
    {
        bool hasColumn = false;
        var conn = ctx.Database.GetDbConnection();
        bool wasOpen = conn.State == System.Data.ConnectionState.Open;
        if (!wasOpen) conn.Open();
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA table_info(" + QuoteIdentifier(table) + ");";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                { hasColumn = true; break; }
            }
        }
        finally { if (!wasOpen) conn.Close(); }

        if (!hasColumn)
            ctx.Database.ExecuteSqlRaw($"ALTER TABLE {QuoteIdentifier(table)} ADD COLUMN {QuoteIdentifier(column)} {sqlType};");
    }

    static string QuoteIdentifier(string? name) => "\"" + (name ?? "").Replace("\"", "\"\"") + "\"";
}

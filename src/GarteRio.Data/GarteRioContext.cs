/*
 * Opens an Entity Framework Core context over one SQLite file and describes how every stored
 * entity maps to it. The file path is fixed when the context is constructed and turned into the
 * connection string in OnConfiguring. OnModelCreating sets up four kinds of rules: price
 * conversions, lookup indexes, one-to-many line relationships for invoices, documents and returns,
 * and soft-delete query filters. All 24 entity sets exposed here get a filter on IsDeleted, so
 * rows with that flag set disappear from ordinary LINQ queries.
 */
using System;

using Microsoft.EntityFrameworkCore;
using GarteRio.Core;

namespace GarteRio.Data
{
    public class GarteRioContext : DbContext
    {
        /// <summary>
        /// Read only in OnConfiguring. A relative value such as the default is resolved against the
        /// process's current directory.
        /// </summary>
        private readonly string _dbPath;

        /// <summary>
        /// With no argument, every context opens the same "garterio.db" file. Tests or tools that
        /// want isolation must pass their own path.
        /// </summary>
        public GarteRioContext(string dbPath = "garterio.db")
        {
            _dbPath = dbPath;
        }
        
        /// <summary>
        /// Each property calls Set&lt;T&gt;() on every access and has no setter, so callers cannot
        /// replace a set.
        /// </summary>
        public DbSet<CompanySettings> CompanySettings => Set<CompanySettings>();
        public DbSet<Category> Categories => Set<Category>();
        public DbSet<Product> Products => Set<Product>();
        public DbSet<StockMovement> StockMovements => Set<StockMovement>();
        public DbSet<CostLayer> CostLayers => Set<CostLayer>();
        public DbSet<License> Licenses => Set<License>();

        // Sales
        public DbSet<Customer> Customers => Set<Customer>();
        public DbSet<SalesInvoice> SalesInvoices => Set<SalesInvoice>();
        public DbSet<SalesLine> SalesLines => Set<SalesLine>();
        public DbSet<Payment> Payments => Set<Payment>();
        public DbSet<CustomerLedgerEntry> CustomerLedger => Set<CustomerLedgerEntry>();

        // Quotations / Orders / Returns
        public DbSet<SalesDocument> SalesDocuments => Set<SalesDocument>();
        public DbSet<SalesDocLine> SalesDocLines => Set<SalesDocLine>();
        public DbSet<SalesReturn> SalesReturns => Set<SalesReturn>();
        public DbSet<SalesReturnLine> SalesReturnLines => Set<SalesReturnLine>();

        // Suppliers / Purchases / Custody
        public DbSet<Supplier> Suppliers => Set<Supplier>();
        public DbSet<SupplierLedgerEntry> SupplierLedger => Set<SupplierLedgerEntry>();
        public DbSet<PurchaseDocument> PurchaseDocuments => Set<PurchaseDocument>();
        public DbSet<PurchaseLine> PurchaseLines => Set<PurchaseLine>();
        public DbSet<PurchaseReturn> PurchaseReturns => Set<PurchaseReturn>();
        public DbSet<PurchaseReturnLine> PurchaseReturnLines => Set<PurchaseReturnLine>();
        public DbSet<PaymentOut> PaymentsOut => Set<PaymentOut>();
        public DbSet<Cheque> Cheques => Set<Cheque>();
        public DbSet<Expense> Expenses => Set<Expense>();

        /// <summary>
        /// Calls UseSqlite unconditionally, so any options passed in from outside are combined with
        /// this SQLite provider.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder options)
            => options.UseSqlite($"Data Source={_dbPath}");

        protected override void OnModelCreating(ModelBuilder b)
        {
            // Store decimals as doubles for SQLite simplicity.
            b.Entity<Product>()
                .Property(p => p.SalePrice).HasConversion<double>();
            // SQLite has no decimal column type, so both prices are stored as REAL. SQL
            // comparisons and ordering on them are numeric, but the stored value is binary
            // floating point.
            b.Entity<Product>().Property(p => p.PurchasePrice).HasConversion<double>();
            // Both indexes are non-unique, so two products may share a Sku or Barcode. The indexes
            // only speed up lookups.
            b.Entity<Product>().HasIndex(p => p.Sku);
            b.Entity<Product>().HasIndex(p => p.Barcode);
            b.Entity<StockMovement>().HasIndex(m => m.ProductId);
            b.Entity<CostLayer>().HasIndex(c => c.ProductId);

            // Sales line navigation
            b.Entity<SalesInvoice>().HasMany(i => i.Lines)
                .WithOne().HasForeignKey(l => l.InvoiceId);
            // The relationship above uses WithOne() with no argument, so a SalesLine has no
            // navigation back to its invoice and is linked only through InvoiceId.
            b.Entity<SalesInvoice>().HasIndex(i => i.Number);
            b.Entity<SalesLine>().HasIndex(l => l.InvoiceId);
            b.Entity<CustomerLedgerEntry>().HasIndex(e => e.CustomerId);
            b.Entity<Payment>().HasIndex(p => p.CustomerId);

            // Because of these filters, deleting is expected to mean setting IsDeleted. Queries
            // need IgnoreQueryFilters() to see flagged rows. The filter on SalesLine also applies
            // when lines are loaded through SalesInvoice.Lines.
            b.Entity<CompanySettings>().HasQueryFilter(e => !e.IsDeleted);
            b.Entity<Category>().HasQueryFilter(e => !e.IsDeleted);
            b.Entity<Product>().HasQueryFilter(e => !e.IsDeleted);
            b.Entity<StockMovement>().HasQueryFilter(e => !e.IsDeleted);
            b.Entity<CostLayer>().HasQueryFilter(e => !e.IsDeleted);
            b.Entity<License>().HasQueryFilter(e => !e.IsDeleted);
            b.Entity<Customer>().HasQueryFilter(e => !e.IsDeleted);
            b.Entity<SalesInvoice>().HasQueryFilter(e => !e.IsDeleted);
            b.Entity<SalesLine>().HasQueryFilter(e => !e.IsDeleted);
            b.Entity<Payment>().HasQueryFilter(e => !e.IsDeleted);
            b.Entity<CustomerLedgerEntry>().HasQueryFilter(e => !e.IsDeleted);

            // Quotations / Orders / Returns
            b.Entity<SalesDocument>().HasMany(d => d.Lines)
                .WithOne().HasForeignKey(l => l.DocumentId);
            // Document lines are keyed by DocumentId and return lines by ReturnId. As with
            // invoices, the lines have no navigation back to their parent.
            b.Entity<SalesReturn>().HasMany(r => r.Lines)
                .WithOne().HasForeignKey(l => l.ReturnId);
            b.Entity<SalesDocument>().HasIndex(d => d.Number);
            // Lets queries that filter on Type use an index instead of a full scan.
            b.Entity<SalesDocument>().HasIndex(d => d.Type);
            b.Entity<SalesReturn>().HasIndex(r => r.Number);
            b.Entity<SalesDocument>().HasQueryFilter(e => !e.IsDeleted);
            b.Entity<SalesDocLine>().HasQueryFilter(e => !e.IsDeleted);
            b.Entity<SalesReturn>().HasQueryFilter(e => !e.IsDeleted);
            b.Entity<SalesReturnLine>().HasQueryFilter(e => !e.IsDeleted);

            // Suppliers / Purchases / Custody
            b.Entity<PurchaseDocument>().HasMany(d => d.Lines)
                .WithOne().HasForeignKey(l => l.DocumentId);
            // The purchase side follows the same pattern as the sales side, with one FK per line
            // table and no back-navigation.
            b.Entity<PurchaseReturn>().HasMany(r => r.Lines)
                .WithOne().HasForeignKey(l => l.ReturnId);
            b.Entity<PurchaseDocument>().HasIndex(d => d.Number);
            b.Entity<PurchaseDocument>().HasIndex(d => d.Type);
            b.Entity<SupplierLedgerEntry>().HasIndex(e => e.SupplierId);
            // Direction and Status are indexed separately rather than as one composite index.
            b.Entity<Cheque>().HasIndex(c => c.Direction);
            b.Entity<Cheque>().HasIndex(c => c.Status);

            b.Entity<Supplier>().HasQueryFilter(e => !e.IsDeleted);
            b.Entity<SupplierLedgerEntry>().HasQueryFilter(e => !e.IsDeleted);
            b.Entity<PurchaseDocument>().HasQueryFilter(e => !e.IsDeleted);
            b.Entity<PurchaseLine>().HasQueryFilter(e => !e.IsDeleted);
            b.Entity<PurchaseReturn>().HasQueryFilter(e => !e.IsDeleted);
            b.Entity<PurchaseReturnLine>().HasQueryFilter(e => !e.IsDeleted);
            b.Entity<PaymentOut>().HasQueryFilter(e => !e.IsDeleted);
            b.Entity<Cheque>().HasQueryFilter(e => !e.IsDeleted);
            // An entity added to the context later gets no soft-delete filter unless a line like
            // these is added for it.
            b.Entity<Expense>().HasQueryFilter(e => !e.IsDeleted);
        }
    }
}

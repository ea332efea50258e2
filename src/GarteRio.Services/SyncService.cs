/*
 * Syncs local data with a remote transport. First it pushes every row still pending in each
 * registered entity set and marks those rows synced. Then it pulls pages of changes after a cursor
 * kept in a file and merges each record by its update time. One SyncSet<T> per entity handles
 * collecting, marking and merging, and is looked up by type name. Pending must run before
 * MarkSynced, because MarkSynced only flags the rows that the last Pending call collected. The
 * cursor is written back once the last page has been pulled.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using GarteRio.Core;
using GarteRio.Data;
using GarteRio.Sync;

namespace GarteRio.Services;

/// <summary>
/// Pushed is the count the server accepted, Pulled is the number of records received, and Watermark
/// is the cursor left after the pull.
/// </summary>
public class SyncSummary { public int Pushed; public int Pulled; public long Watermark; }

/// <summary>The two values of <see cref="SyncEntity.SyncState"/>.</summary>
internal static class SyncState { public const int PendingSync = 0, Synced = 1; }

public class SyncService
{
    private readonly GarteRioContext _ctx;
    private readonly ISyncTransport _transport;
    private readonly string _cursorPath;
    private readonly string _deviceId;
    private readonly List<ISyncSet> _sets;

    public SyncService(GarteRioContext ctx, ISyncTransport transport, string cursorPath, string deviceId = "local")
    {
        _ctx = ctx; _transport = transport; _cursorPath = cursorPath; _deviceId = deviceId;
        // The order of this list sets the order of records in each push, with categories before
        // products and invoices before their lines.
        _sets = new List<ISyncSet>
        {
            new SyncSet<Category>(ctx, ctx.Categories),
            new SyncSet<Product>(ctx, ctx.Products),
            new SyncSet<Customer>(ctx, ctx.Customers),
            new SyncSet<Supplier>(ctx, ctx.Suppliers),
            new SyncSet<SalesInvoice>(ctx, ctx.SalesInvoices),
            new SyncSet<SalesLine>(ctx, ctx.SalesLines),
            new SyncSet<SalesDocument>(ctx, ctx.SalesDocuments),
            new SyncSet<SalesDocLine>(ctx, ctx.SalesDocLines),
            new SyncSet<SalesReturn>(ctx, ctx.SalesReturns),
            new SyncSet<SalesReturnLine>(ctx, ctx.SalesReturnLines),
            new SyncSet<PurchaseDocument>(ctx, ctx.PurchaseDocuments),
            new SyncSet<PurchaseLine>(ctx, ctx.PurchaseLines),
            new SyncSet<PurchaseReturn>(ctx, ctx.PurchaseReturns),
            new SyncSet<PurchaseReturnLine>(ctx, ctx.PurchaseReturnLines),
            new SyncSet<StockMovement>(ctx, ctx.StockMovements),
            new SyncSet<CostLayer>(ctx, ctx.CostLayers),
            new SyncSet<Payment>(ctx, ctx.Payments),
            new SyncSet<PaymentOut>(ctx, ctx.PaymentsOut),
            new SyncSet<CustomerLedgerEntry>(ctx, ctx.CustomerLedger),
            new SyncSet<SupplierLedgerEntry>(ctx, ctx.SupplierLedger),
            new SyncSet<Cheque>(ctx, ctx.Cheques),
            new SyncSet<Expense>(ctx, ctx.Expenses),
        };
    }

    public async Task<SyncSummary> SyncAsync(int pageSize = 500, CancellationToken ct = default)
    {
        var summary = new SyncSummary();

        // ===================== PUSH =====================
        var push = new PushRequest();
        // AddRange enumerates each set's records, which also fills that set's list of just-pushed
        // rows.
        foreach (var s in _sets) push.Records.AddRange(s.Pending(_deviceId));
        if (push.Records.Count > 0)
        {
            // Rows are flagged synced only after PushAsync returns, so if the push throws they
            // stay pending for the next run.
            var pr = await _transport.PushAsync(push, ct);
            foreach (var s in _sets) s.MarkSynced();
            _ctx.SaveChanges();
            summary.Pushed = pr.Accepted;
        }

        // ===================== PULL =====================
        long since = ReadCursor();
        // Type names are unique in this list, so ToDictionary does not clash, and pulled records
        // of unknown types are skipped below.
        var byType = _sets.ToDictionary(s => s.EntityType);
        PullResponse page;
        do
        {
            page = await _transport.PullAsync(since, pageSize, ct);
            foreach (var rec in page.Records)
                if (byType.TryGetValue(rec.EntityType, out var set)) set.Apply(rec);
            // Each page that holds records is saved on its own before the next page is asked for.
            if (page.Records.Count > 0) { _ctx.SaveChanges(); summary.Pulled += page.Records.Count; }
            since = SyncMerge.MaxSeq(since, page.ServerSeq);
        } while (page.More);

        // The cursor is stored only once every page is done, so a failed pull starts again from
        // the old cursor next time.
        WriteCursor(since);
        summary.Watermark = since;
        return summary;
    }

    /// <summary>
    /// If the file is missing or its text is not a number, the cursor is 0 and the pull starts from
    /// the beginning.
    /// </summary>
    private long ReadCursor()
    {
        if (!File.Exists(_cursorPath)) return 0;
        return long.TryParse(File.ReadAllText(_cursorPath).Trim(), out var v) ? v : 0;
    }
    private void WriteCursor(long v) => File.WriteAllText(_cursorPath, v.ToString());
}

// --------- SYNC set interface ---------
interface ISyncSet
{
    string EntityType { get; }
    IEnumerable<SyncRecordDto> Pending(string deviceId);
    void MarkSynced();
    void Apply(SyncRecordDto dto);
}

/// <summary>Type-erased per-entity sync operations.</summary>
internal sealed class SyncSet<T> : ISyncSet where T : SyncEntity
{
    private readonly GarteRioContext _ctx;
    private readonly DbSet<T> _set;
    public string EntityType { get; }

    public SyncSet(GarteRioContext ctx, DbSet<T> set) { _ctx = ctx; _set = set; EntityType = typeof(T).Name; }

    /// <summary>
    /// Holds the rows from the latest Pending call until MarkSynced flags them.
    /// </summary>
    private readonly List<T> _justPushed = new();

    /// <summary>
    /// The rows are loaded with ToList so the just-pushed list is filled now, while the DTOs are
    /// built when the caller enumerates them.
    /// </summary>
    public IEnumerable<SyncRecordDto> Pending(string deviceId)
    {
        // include soft-deleted local rows (IgnoreQueryFilters) so deletes are pushed too
        var rows = _set.IgnoreQueryFilters().Where(e => e.SyncState == SyncState.PendingSync).ToList();
        _justPushed.Clear();
        _justPushed.AddRange(rows);
        return rows.Select(e => new SyncRecordDto
        {
            EntityType = EntityType, Id = e.Id, UpdatedUtc = e.UpdatedUtc,
            IsDeleted = e.IsDeleted, DeviceId = e.DeviceId,
            Json = JsonSerializer.Serialize(e)
        });
    }

    public void MarkSynced()
    {
        // Only changes tracked entities; the caller's SaveChanges stores the new state.
        foreach (var e in _justPushed) e.SyncState = SyncState.Synced;
    }

    public void Apply(SyncRecordDto dto)
    {
        var incoming = JsonSerializer.Deserialize<T>(dto.Json);
        // A record whose JSON deserializes to null is ignored.
        if (incoming == null) return;

        // Soft-deleted local rows are included, so an incoming update or delete finds its row
        // instead of inserting a copy.
        var existing = _set.IgnoreQueryFilters().FirstOrDefault(e => e.Id == dto.Id);
        // With no local row, a default timestamp is passed as the existing time.
        var decision = SyncMerge.Decide(existing != null, existing?.UpdatedUtc ?? default, incoming.UpdatedUtc);

        if (decision == SyncDecision.InsertNew)
        {
            // Marked synced so the pulled row is not pushed back on the next run.
            incoming.SyncState = SyncState.Synced;
            _set.Add(incoming);
        }
        else if (decision == SyncDecision.ApplyUpdate)
        {
            // SetValues copies every property, SyncState included, so the state is set to synced
            // after the copy, not before.
            _ctx.Entry(existing!).CurrentValues.SetValues(incoming);
            existing!.SyncState = SyncState.Synced;
        }
        // Skip: the local copy is as new or newer, so it stays
    }
}

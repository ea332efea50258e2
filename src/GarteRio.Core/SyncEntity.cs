namespace GarteRio.Core;

/// <summary>
/// Base for every entity that participates in cloud sync and reconciliation.
/// UpdatedUtc is the conflict-resolution clock (last-write-wins);
/// DeviceId + SyncState drive incremental push/pull.
/// </summary>
public abstract class SyncEntity
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public string DeviceId { get; set; } = "local";
    public bool IsDeleted { get; set; }               // soft delete — required for sync
    public int SyncState { get; set; } = 0;           // 0 = pending, 1 = synced

    public void Touch(string? deviceId = null)
    {
        UpdatedUtc = DateTime.UtcNow;
        // Any local edit marks the row pending so it is pushed on the next sync.
        SyncState = 0;
        // A null device id leaves the previous DeviceId unchanged.
        if (deviceId is not null) DeviceId = deviceId;
    }
}

namespace GarteRio.Core;

/// <summary>
/// Last-write-wins conflict rule: the side with the newer UpdatedUtc wins.
/// </summary>
public static class SyncMerge
{
    public static SyncDecision Decide(bool localExists, DateTime localUpdatedUtc, DateTime incomingUpdatedUtc)
    {
        if (!localExists) return SyncDecision.InsertNew;
        // Equal timestamps skip the incoming row, so a row re-pulled with the same stamp is not
        // reapplied.
        return incomingUpdatedUtc > localUpdatedUtc ? SyncDecision.ApplyUpdate : SyncDecision.Skip;
    }

    /// <summary>High-water mark advance — keeps pull cursors monotonic.</summary>
    public static long MaxSeq(long current, long candidate) => candidate > current ? candidate : current;
}

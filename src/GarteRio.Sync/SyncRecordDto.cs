/*
 * Carries one entity change as a JSON string payload, with its identity, update time, source
 * device, deletion flag and server sequence.
 */
using System;

namespace GarteRio.Sync
{
    /// <summary>
    /// Wire-format record exchanged with the cloud API.
    /// </summary>
    public class SyncRecordDto
    {
        public Guid Id { get; set; }
        public string EntityType { get; set; } = "";
        public DateTime UpdatedUtc { get; set; }
        public string DeviceId { get; set; } = "";
        public bool IsDeleted { get; set; }
        public string Json { get; set; } = "";
        public long ServerSeq { get; set; }
    }
}

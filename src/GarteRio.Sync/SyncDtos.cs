using System.Collections.Generic;

namespace GarteRio.Sync
{
    /// <summary>Wire format for pushing local changes to the cloud.</summary>
    public class PushRequest
    {
        /// <summary>
        /// Initialized to an empty list so a request built without records serializes as an empty
        /// array rather than null.
        /// </summary>
        public List<SyncRecordDto> Records { get; set; } = new();
    }

    /// <summary>Response of POST /api/sync/push.</summary>
    public class PushResponse
    {
        /// <summary>How many records were applied.</summary>
        public int Accepted { get; set; }
        /// <summary>The server's high-water mark after this push.</summary>
        public long ServerSeq { get; set; }
    }

    /// <summary>Response of GET /api/sync/pull.</summary>
    public class PullResponse
    {
        /// <summary>
        /// Defaults to empty so callers can iterate without a null check when the response omits
        /// records.
        /// </summary>
        public List<SyncRecordDto> Records { get; set; } = new();
        /// <summary>Server's high-water mark at the time of the pull.</summary>
        public long ServerSeq { get; set; }
        /// <summary>True if more pages exist after this one.</summary>
        public bool More { get; set; }
    }
}

using System.Threading;
using System.Threading.Tasks;

namespace GarteRio.Sync
{
    /// <summary>
    /// The network seam. HttpSyncTransport talks to the cloud API over HTTPS.
    /// </summary>
    public interface ISyncTransport
    {
        Task<PushResponse> PushAsync(PushRequest request, CancellationToken ct = default);
        /// <summary>
        /// sinceSeq is the last server sequence the caller has seen; take caps the page size.
        /// </summary>
        Task<PullResponse> PullAsync(long sinceSeq, int take, CancellationToken ct = default);
    }
}

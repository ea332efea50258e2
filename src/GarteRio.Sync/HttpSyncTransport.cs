/*
 * Sends sync pushes and pulls as JSON over HTTP. The constructor sets the base address and the
 * tenant and key headers once on the HttpClient, which may be supplied by the caller and is then
 * changed in place. Each call then uses a relative path against that base, throws on a non-success
 * status, and reads the body as JSON.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GarteRio.Sync
{
    /// <summary>
    /// Talks to the GarteRio cloud over HTTPS. Tenant + API key are sent as
    /// HTTP headers; the server reads them to scope every request to one tenant.
    /// </summary>
    public sealed class HttpSyncTransport : ISyncTransport
    {
        private readonly HttpClient _http;

        public HttpSyncTransport(string baseUrl, Guid tenantId, string apiKey,
                                 HttpClient? client = null)
        {
            _http = client ?? new HttpClient();
            _http.BaseAddress = new Uri(baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/");
            // Removing first keeps a reused client from sending each header twice.
            _http.DefaultRequestHeaders.Remove("X-Tenant");
            _http.DefaultRequestHeaders.Remove("X-Api-Key");
            _http.DefaultRequestHeaders.Add("X-Tenant", tenantId.ToString());
            _http.DefaultRequestHeaders.Add("X-Api-Key", apiKey);
        }

        public async Task<PushResponse> PushAsync(PushRequest request, CancellationToken ct = default)
        {
            var response = await _http.PostAsJsonAsync("api/sync/push", request, ct);
            response.EnsureSuccessStatusCode();
            return (await response.Content.ReadFromJsonAsync<PushResponse>(cancellationToken: ct))!;
        }

        public async Task<PullResponse> PullAsync(long sinceSeq, int take, CancellationToken ct = default)
        {
            // Both values go in the query string unchecked.
            var response = await _http.GetAsync($"api/sync/pull?since={sinceSeq}&take={take}", ct);
            response.EnsureSuccessStatusCode();
            return (await response.Content.ReadFromJsonAsync<PullResponse>(cancellationToken: ct))!;
        }
    }
}

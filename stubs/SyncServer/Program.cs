// Stand-in for the GarteRio cloud sync server, which is not part of this repository. It keeps
// each tenant's records in memory and speaks the push/pull protocol that HttpSyncTransport uses.
// Start: dotnet run --project stubs/SyncServer   (listens on http://localhost:5080)
using GarteRio.Core;
using GarteRio.Sync;

SyncServer.Build(args).Run();

/// <summary>Builds the stand-in app; <c>--urls</c> overrides the default http://localhost:5080.</summary>
public static class SyncServer
{
    private sealed class Tenant { public long Seq; public readonly List<SyncRecordDto> Records = new(); }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://localhost:5080");
        var app = builder.Build();
        var tenants = new Dictionary<string, Tenant>();

        // A request without both headers is refused; otherwise the tenant's store, created on first use.
        Tenant? Resolve(HttpRequest req)
        {
            var id = req.Headers["X-Tenant"].ToString();
            if (id.Length == 0 || req.Headers["X-Api-Key"].ToString().Length == 0) return null;
            if (!tenants.TryGetValue(id, out var t)) tenants[id] = t = new Tenant();
            return t;
        }

        app.MapGet("/", () => "GarteRio sync server stand-in");

        // A pushed record replaces an older copy of the same row under the next sequence number;
        // one no newer than the copy held is not accepted (last write wins, as on the devices).
        app.MapPost("/api/sync/push", (HttpRequest req, PushRequest body) =>
        {
            lock (tenants)
            {
                if (Resolve(req) is not { } t) return Results.Unauthorized();
                var accepted = 0;
                foreach (var r in body.Records)
                {
                    var held = t.Records.FirstOrDefault(x => x.Id == r.Id && x.EntityType == r.EntityType);
                    if (SyncMerge.Decide(held is not null, held?.UpdatedUtc ?? default, r.UpdatedUtc) == SyncDecision.Skip) continue;
                    if (held is not null) t.Records.Remove(held);
                    r.ServerSeq = ++t.Seq;
                    t.Records.Add(r);
                    accepted++;
                }
                return Results.Ok(new PushResponse { Accepted = accepted, ServerSeq = t.Seq });
            }
        });

        // A page of records after since; a short page reports the high-water mark, a full one its last sequence.
        app.MapGet("/api/sync/pull", (HttpRequest req, long since, int take) =>
        {
            lock (tenants)
            {
                if (Resolve(req) is not { } t) return Results.Unauthorized();
                var after = t.Records.Where(r => r.ServerSeq > since).OrderBy(r => r.ServerSeq).ToList();
                var page = after.Take(take).ToList();
                var more = after.Count > page.Count;
                return Results.Ok(new PullResponse { Records = page, More = more, ServerSeq = more ? page[^1].ServerSeq : t.Seq });
            }
        });
        return app;
    }
}

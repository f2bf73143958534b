using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Airlock.Control.Data;
using LiteDB;
using Microsoft.Extensions.Hosting;

namespace Airlock.Control.Redundancy;

/// <summary>
/// The primary's side of configuration sync: backups connect to /ws/sync with the sync key as
/// bearer, get a snapshot of every replicated collection, then each collection again whenever
/// the config-change bus reports it changed, and a ping every few seconds so a silent link is seen.
/// Messages are LiteDB JSON text: {type:"snapshot", collections, media}, {type:"collection",
/// name, docs, media} and {type:"ping"}; media carries the file manifest of fills and audio fills.
/// </summary>
public sealed class SyncServer : IHostedService
{
    public static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(5);

    private readonly Db _db;
    private readonly ConfigChangeBus _bus;
    private readonly RedundancyService _redundancy;
    private readonly MediaSyncService _media;
    private readonly ILogger _log;
    private readonly ConcurrentDictionary<Guid, Child> _children = new();
    private Timer? _pinger;

    public SyncServer(Db db, ConfigChangeBus bus, RedundancyService redundancy, MediaSyncService media, ILogger log)
    {
        _db = db;
        _bus = bus;
        _redundancy = redundancy;
        _media = media;
        _log = log.ForContext("Source", "SyncServer");
    }

    public Task StartAsync(CancellationToken ct)
    {
        _bus.CollectionChanged += OnCollectionChanged;
        _pinger = new Timer(_ => Broadcast(new BsonDocument { ["type"] = "ping" }), null, PingInterval, PingInterval);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct)
    {
        _bus.CollectionChanged -= OnCollectionChanged;
        _pinger?.Dispose();
        foreach (var child in _children.Values) child.Socket.Abort();
        return Task.CompletedTask;
    }

    /// <summary>True when the request carries this primary's sync key as bearer.</summary>
    public bool ValidateKey(HttpContext ctx)
    {
        var key = _redundancy.Config.Key;
        var auth = ctx.Request.Headers.Authorization.ToString();
        if (string.IsNullOrEmpty(key) || !auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return false;
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(auth["Bearer ".Length..].Trim()), Encoding.UTF8.GetBytes(key));
    }

    /// <summary>The connected backups.</summary>
    public IReadOnlyList<object> Children() => _children.Values
        .OrderBy(c => c.ConnectedUtc)
        .Select(c => (object)new { peer = c.Peer, connectedUtc = c.ConnectedUtc, lastSentUtc = c.LastSentUtc })
        .ToList();

    /// <summary>Master while this node is the primary its backups follow.</summary>
    public SyncRole Role => _redundancy.Role switch { "primary" => SyncRole.Master, "backup" => SyncRole.Backup, _ => SyncRole.None };

    /// <summary>
    /// Brings the served sessions in line with the role: a node that is no longer the primary
    /// closes the backups' sessions. True when sessions were closed.
    /// </summary>
    public bool Ensure()
    {
        if (Role == SyncRole.Master || _children.IsEmpty) return false;
        foreach (var child in _children.Values) child.Socket.Abort();
        return true;
    }

    /// <summary>One backup's sync session, until it disconnects.</summary>
    public async Task<IResult> HandleAsync(HttpContext http)
    {
        if (_redundancy.Role != "primary") return Results.Conflict(new { error = "this server is not a primary" });
        if (!ValidateKey(http)) return Results.Unauthorized();

        using var socket = await http.WebSockets.AcceptWebSocketAsync();
        var child = new Child(socket, http.Connection.RemoteIpAddress?.ToString() ?? "unknown");
        _log.Information("Backup {Peer} connected", child.Peer);
        try
        {
            // Registered under the write lock, so every change broadcast goes out after the snapshot.
            await child.WriteLock.WaitAsync();
            _children[child.Id] = child;
            try { await SendLockedAsync(child, Snapshot()); }
            finally { child.WriteLock.Release(); }
            // Backups send nothing but the close; reading keeps the session until then.
            var buffer = new byte[1024];
            while (socket.State == WebSocketState.Open)
            {
                var r = await socket.ReceiveAsync(buffer, http.RequestAborted);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    break;
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException) { }
        finally
        {
            _children.TryRemove(child.Id, out _);
            _log.Information("Backup {Peer} disconnected", child.Peer);
        }
        return Results.Empty;
    }

    private BsonDocument Snapshot()
    {
        var collections = new BsonDocument();
        foreach (var name in SyncCollections.ApplyOrder) collections[name] = ReadCollection(name);
        var media = new BsonDocument();
        foreach (var kind in new[] { "fills", "audioFills" }) media[kind] = _media.Manifest(kind);
        return new BsonDocument { ["type"] = "snapshot", ["collections"] = collections, ["media"] = media };
    }

    private BsonArray ReadCollection(string name) => new(_db.Database.GetCollection(name).FindAll());

    private void OnCollectionChanged(string name)
    {
        if (!SyncCollections.IsSynced(name) || _children.IsEmpty || _redundancy.Role != "primary") return;
        try
        {
            var msg = new BsonDocument { ["type"] = "collection", ["name"] = name, ["docs"] = ReadCollection(name) };
            if (MediaSyncService.IsMediaKind(name)) msg["media"] = new BsonDocument { [name] = _media.Manifest(name) };
            Broadcast(msg);
        }
        catch (Exception ex) { _log.Warning(ex, "Sync of collection {Collection} failed", name); }
    }

    private void Broadcast(BsonDocument msg)
    {
        foreach (var child in _children.Values) _ = SendAsync(child, msg);
    }

    private async Task SendAsync(Child child, BsonDocument msg)
    {
        // One message at a time per socket; changes go out in the order they happened.
        await child.WriteLock.WaitAsync();
        try { await SendLockedAsync(child, msg); }
        finally { child.WriteLock.Release(); }
    }

    private static async Task SendLockedAsync(Child child, BsonDocument msg)
    {
        var bytes = Encoding.UTF8.GetBytes(LiteDB.JsonSerializer.Serialize(msg));
        try
        {
            await child.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
            child.LastSentUtc = DateTime.UtcNow;
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
            child.Socket.Abort();
        }
    }

    private sealed class Child(WebSocket socket, string peer)
    {
        public readonly Guid Id = Guid.NewGuid();
        public readonly WebSocket Socket = socket;
        public readonly string Peer = peer;
        public readonly DateTime ConnectedUtc = DateTime.UtcNow;
        public readonly SemaphoreSlim WriteLock = new(1, 1);
        public DateTime? LastSentUtc;
    }
}

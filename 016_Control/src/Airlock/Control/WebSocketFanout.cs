using System.Collections.Concurrent;
using System.Net.WebSockets;

namespace Airlock.Control;

/// <summary>
/// Binary fan-out to WebSocket subscribers keyed by (key, tap), shared by <see cref="PreviewHub"/> and
/// <see cref="AudioStreamHub"/>. Subscribers receive copies; a failed send drops the subscriber.
/// </summary>
internal sealed class WebSocketFanout
{
    private readonly ConcurrentDictionary<(int Key, string Tap), ConcurrentDictionary<Guid, Client>> _taps = new();

    public bool HasSubscribers(int key, string tap) =>
        _taps.TryGetValue((key, tap), out var clients) && !clients.IsEmpty;

    /// <summary>Send one frame to every subscriber of the tap, fire-and-forget per subscriber.</summary>
    public void Publish(int key, string tap, byte[] frame)
    {
        if (!_taps.TryGetValue((key, tap), out var clients)) return;
        foreach (var (id, c) in clients) _ = SendAsync(clients, id, c, frame);
    }

    /// <summary>Hold the socket open as a subscriber until it closes; <paramref name="greeting"/> goes first.</summary>
    public async Task ServeAsync(int key, string tap, WebSocket ws, byte[]? greeting, CancellationToken ct)
    {
        var clients = _taps.GetOrAdd((key, tap), _ => new());
        var id = Guid.NewGuid();
        var client = new Client { Socket = ws };
        clients[id] = client;
        try
        {
            if (greeting != null) await SendAsync(clients, id, client, greeting);
            // Incoming payloads are discarded; the loop only watches for close.
            var buf = new byte[256];
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
                if (r.MessageType == WebSocketMessageType.Close) break;
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
        finally { clients.TryRemove(id, out _); }
    }

    private static async Task SendAsync(ConcurrentDictionary<Guid, Client> clients, Guid id, Client c, byte[] bytes)
    {
        if (c.Socket.State != WebSocketState.Open) return;
        // One outstanding send per socket.
        await c.SendLock.WaitAsync();
        try { await c.Socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, true, CancellationToken.None); }
        catch (Exception) { clients.TryRemove(id, out _); }
        finally { c.SendLock.Release(); }
    }

    private sealed class Client
    {
        public required WebSocket Socket;
        public readonly SemaphoreSlim SendLock = new(1, 1);
    }
}

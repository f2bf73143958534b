using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Airlock.Scripting;

namespace Airlock.Control;

/// <summary>
/// Fans script lifecycle events out to operators watching the console as they happen.
///
/// <para>A ring of the most recent events is replayed on connect, so an operator
/// who opens the view mid-show sees what already happened. In-memory only.</para>
///
/// <para>Subscribers receive copies; a failed send drops the subscriber.</para>
/// </summary>
public sealed class ScriptLogHub
{
    /// <summary>Events a newly connected subscriber is replayed.</summary>
    private const int RecentMax = 200;

    private readonly ConcurrentDictionary<Guid, Client> _clients = new();
    private readonly object _recentLock = new();
    private readonly Queue<string> _recent = new();

    /// <summary>
    /// Publish one event to every connected subscriber and keep it for replay.
    /// </summary>
    public void Publish(string script, ScriptLogLevel level, string message)
    {
        var entry = new { At = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture), Script = script, Level = level.ToString().ToLowerInvariant(), Message = message };
        var frame = JsonSerializer.Serialize(entry);
        lock (_recentLock)
        {
            // Capped at RecentMax: once full, each new frame evicts the oldest, e.g. the 201st
            // publish drops the 1st.
            _recent.Enqueue(frame);
            while (_recent.Count > RecentMax) _recent.Dequeue();
        }
        var bytes = Encoding.UTF8.GetBytes(frame);
        // Fire-and-forget: each send is left to run on its own, so one slow subscriber never holds
        // up the publisher or the others, and a failure drops only that subscriber.
        foreach (var (id, c) in _clients) _ = SendAsync(id, c, bytes);
    }

    public async Task ServeAsync(WebSocket ws, CancellationToken ct)
    {
        var id = Guid.NewGuid();
        var client = new Client { Socket = ws };
        // Registered before replay, so an event published during replay can reach this client
        // ahead of older replayed frames.
        _clients[id] = client;
        try
        {
            string[] replay;
            // Snapshot under the lock so replay never races a concurrent Publish mutating the
            // queue.
            lock (_recentLock) replay = [.. _recent];
            foreach (var frame in replay)
                await SendAsync(id, client, Encoding.UTF8.GetBytes(frame));
            // Incoming payloads are discarded; the loop only watches for close or cancellation to
            // end the subscription.
            var buf = new byte[256];
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
                if (r.MessageType == WebSocketMessageType.Close) break;
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
        finally { _clients.TryRemove(id, out _); }
    }

    /// <summary>
    /// Send one frame, one at a time per subscriber, and drop the subscriber on failure.
    /// </summary>
    private async Task SendAsync(Guid id, Client c, byte[] bytes)
    {
        if (c.Socket.State != WebSocketState.Open) return;
        // WebSocket allows one outstanding send at a time; the per-client semaphore serialises the
        // fire-and-forget sends from Publish.
        await c.SendLock.WaitAsync();
        try { await c.Socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception) { _clients.TryRemove(id, out _); }
        finally { c.SendLock.Release(); }
    }

    private sealed class Client
    {
        public required WebSocket Socket;
        public readonly SemaphoreSlim SendLock = new(1, 1);
    }
}

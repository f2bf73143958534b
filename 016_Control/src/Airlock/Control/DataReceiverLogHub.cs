using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Airlock.Control;

/// <summary>
/// WebSocket fan-out of every data receiver's text lines, so the UI can show a
/// live test log. Bounded per-client sends (mirrors <see cref="LogHub"/>);
/// keeps a recent ring buffer a new client replays.
/// </summary>
public sealed class DataReceiverLogHub
{
    private const int RecentMax = 200;
    /// <summary>
    /// Longer text is cut to this many chars plus an ellipsis before broadcast, so one huge line
    /// cannot bloat the ring buffer or each send.
    /// </summary>
    private const int MaxDataChars = 2048;

    private sealed class Client
    {
        public required WebSocket Socket;
        public readonly SemaphoreSlim SendLock = new(1, 1);
        public int Pending;
    }

    /// <summary>
    /// Keyed by a per-connection GUID so a failed send can drop exactly that client from any
    /// thread.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Client> _clients = new();
    private readonly object _recentLock = new();
    private readonly Queue<string> _recent = new();

    public void Publish(DataReceivedEvent e) =>
        Broadcast(e.ReceiverId, e.ReceiverName, e.Source, "rx",
                  e.Text.Length > MaxDataChars ? e.Text[..MaxDataChars] + "…" : e.Text);

    /// <summary>A data receiver server's accept/disconnect (kind = event).</summary>
    public void PublishEvent(string receiverId, string receiverName,
                             string endpoint, bool connected) =>
        Broadcast(receiverId, receiverName, endpoint, "event",
                  connected ? "connected" : "disconnected");

    /// <summary>A line the app transmitted on a data output's tcpServer (or
    /// the data receiver test send) — the console moves full duplex
    /// (kind = tx, same shape as rx).</summary>
    public void PublishTx(string receiverId, string receiverName, string via,
                          string data) =>
        Broadcast(receiverId, receiverName, via, "tx",
                  data.Length > MaxDataChars ? data[..MaxDataChars] + "…" : data);

    private void Broadcast(string receiverId, string receiver, string source, string kind, string data)
    {
        string payload = JsonSerializer.Serialize(new
        {
            time = DateTime.UtcNow.ToString("O"),
            receiverId,
            receiver,
            source,
            kind,
            data
        });
        // The ring keeps only the newest 200 payloads; older ones are dropped first.
        lock (_recentLock)
        {
            _recent.Enqueue(payload);
            while (_recent.Count > RecentMax) _recent.Dequeue();
        }
        var bytes = Encoding.UTF8.GetBytes(payload);
        // Sends are not awaited, so a slow client never stalls the publisher; each client's
        // SendLock keeps its frames from overlapping. A client already holding RecentMax queued
        // sends skips new lines until it catches up.
        foreach (var (id, c) in _clients)
        {
            if (Interlocked.Increment(ref c.Pending) > RecentMax)
            {
                Interlocked.Decrement(ref c.Pending);
                continue;
            }
            _ = SendCountedAsync(id, c, bytes);
        }
    }

    public async Task ServeAsync(WebSocket ws, CancellationToken ct)
    {
        var id = Guid.NewGuid();
        var client = new Client { Socket = ws };
        // The client is registered before the replay, so a line published during replay can reach
        // it as a live send as well as in the snapshot.
        _clients[id] = client;
        try
        {
            string[] snapshot;
            lock (_recentLock) snapshot = _recent.ToArray();
            foreach (var line in snapshot)
                await SendAsync(id, client, Encoding.UTF8.GetBytes(line));

            // Incoming messages are read and discarded; the loop only waits for close or
            // cancellation.
            var buf = new byte[256];
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var r = await ws.ReceiveAsync(buf, ct);
                if (r.MessageType == WebSocketMessageType.Close) break;
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
        finally
        {
            _clients.TryRemove(id, out _);
        }
    }

    private async Task SendCountedAsync(Guid id, Client c, byte[] bytes)
    {
        try { await SendAsync(id, c, bytes); }
        finally { Interlocked.Decrement(ref c.Pending); }
    }

    private async Task SendAsync(Guid id, Client c, byte[] bytes)
    {
        // Sockets that are no longer open are skipped without taking the lock.
        if (c.Socket.State != WebSocketState.Open) return;
        await c.SendLock.WaitAsync();
        try
        {
            await c.Socket.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true,
                                     CancellationToken.None);
        }
        catch (Exception)
        {
            // Any send failure drops the client from the fan-out; ServeAsync also removes it on
            // exit.
            _clients.TryRemove(id, out _);
        }
        finally { c.SendLock.Release(); }
    }
}

using System.Net.WebSockets;

namespace Airlock.Control;

/// <summary>
/// Audio monitor streams: <see cref="OpusTapStreamer"/>s publish Opus packets per (key, tap) — a
/// channel's "in"/"out", a decoder's <see cref="AudioDecodeService.MonitorKeyBase"/>+id — to the
/// subscribed WebSockets. Nothing is encoded while nobody listens.
/// </summary>
public sealed class AudioStreamHub
{
    private readonly WebSocketFanout _fanout = new();

    public bool HasSubscribers(int key, string tap) => _fanout.HasSubscribers(key, tap);

    public void Publish(int key, string tap, byte[] packet) => _fanout.Publish(key, tap, packet);

    /// <summary>Stream a tap's packets to the socket until it closes.</summary>
    public Task ServeAsync(int key, string tap, WebSocket ws, CancellationToken ct) =>
        _fanout.ServeAsync(key, tap, ws, null, ct);
}

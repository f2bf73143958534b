using System.Collections.Concurrent;
using System.Net.WebSockets;

namespace Airlock.Control;

/// <summary>
/// Channel video previews: the engines publish JPEG thumbnails per (channel, tap) — "in" and "out" —
/// only while someone watches; the latest one per tap is kept for still reads.
/// </summary>
public sealed class PreviewHub
{
    private readonly WebSocketFanout _fanout = new();
    private readonly ConcurrentDictionary<(int Channel, string Tap), byte[]> _latest = new();

    public bool HasSubscribers(int channel, string tap) => _fanout.HasSubscribers(channel, tap);

    public void Publish(int channel, string tap, byte[] jpeg)
    {
        _latest[(channel, tap)] = jpeg;
        _fanout.Publish(channel, tap, jpeg);
    }

    /// <summary>The last published thumbnail of a tap; null when none was published.</summary>
    public byte[]? Snapshot(int channel, string tap) => _latest.GetValueOrDefault((channel, tap));

    /// <summary>Stream a tap's thumbnails to the socket until it closes, the last one first.</summary>
    public Task ServeAsync(int channel, string tap, WebSocket ws, CancellationToken ct) =>
        _fanout.ServeAsync(channel, tap, ws, Snapshot(channel, tap), ct);

    /// <summary>A result that streams a tap's thumbnails over the WebSocket of <paramref name="http"/>, or of
    /// the request it is executed for when that is null.</summary>
    public IResult ServeWebSocket(HttpContext? http, int channel, string tap) => new SocketResult(this, http, channel, tap);

    private sealed class SocketResult(PreviewHub hub, HttpContext? http, int channel, string tap) : IResult
    {
        public async Task ExecuteAsync(HttpContext context)
        {
            var result = await (http ?? context).Request.MapPreviewWebSocket(channel, tap, hub);
            await result.ExecuteAsync(http ?? context);
        }
    }
}

using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;

namespace Airlock.Control;

/// <summary>
/// Read-only telemetry: once a second, the video and audio encoder statuses that changed since the
/// previous tick go out as one JSON frame to every /ws/telemetry subscriber (PreviewHub's ticker/fan-out
/// shape). A new subscriber first gets the full current set.
/// </summary>
public sealed class TelemetryHub : BackgroundService
{
    private const string Tap = "telemetry";

    private readonly WebSocketFanout _fanout = new();
    private readonly Db _db;
    private readonly EncodeService _video;
    private readonly AudioEncodeService _audio;
    private readonly object _lock = new();
    /// <summary>Last status sent per encoder ("video:3", "audio:1"), as serialized JSON.</summary>
    private readonly Dictionary<string, string> _last = new();

    public TelemetryHub(Db db, EncodeService video, AudioEncodeService audio)
    {
        _db = db;
        _video = video;
        _audio = audio;
    }

    /// <summary>Holds the socket as a subscriber until it closes.</summary>
    public Task ServeAsync(WebSocket ws, CancellationToken ct)
    {
        var all = Collect();
        lock (_lock) foreach (var (k, v) in all) _last[k] = v;
        return _fanout.ServeAsync(0, Tap, ws, Frame(all), ct);
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                if (!_fanout.HasSubscribers(0, Tap)) continue;
                var changed = new Dictionary<string, string>();
                lock (_lock)
                    foreach (var (k, v) in Collect())
                        if (!_last.TryGetValue(k, out var prev) || prev != v) { _last[k] = v; changed[k] = v; }
                if (changed.Count > 0) _fanout.Publish(0, Tap, Frame(changed));
            }
        }
        catch (OperationCanceledException) { }
    }

    private Dictionary<string, string> Collect()
    {
        var all = new Dictionary<string, string>();
        foreach (var e in _db.VideoEncoders.FindAll())
            all["video:" + e.Id] = JsonSerializer.Serialize(_video.Status(e.Id), JsonSerializerOptions.Web);
        foreach (var e in _db.AudioEncoders.FindAll())
            all["audio:" + e.Id] = JsonSerializer.Serialize(_audio.Status(e.Id), JsonSerializerOptions.Web);
        return all;
    }

    /// <summary>{"ts":..., "encoders":{"video:3":{...}, ...}}</summary>
    private static byte[] Frame(Dictionary<string, string> entries)
    {
        var sb = new StringBuilder("{\"ts\":").Append(JsonSerializer.Serialize(DateTime.UtcNow)).Append(",\"encoders\":{");
        var first = true;
        foreach (var (k, v) in entries)
        {
            if (!first) sb.Append(',');
            first = false;
            sb.Append(JsonSerializer.Serialize(k)).Append(':').Append(v);
        }
        return Encoding.UTF8.GetBytes(sb.Append("}}").ToString());
    }
}

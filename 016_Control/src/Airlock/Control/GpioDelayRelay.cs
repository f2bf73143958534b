using System.Text.Json;
using Airlock.Engine;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Airlock.Control;

// Delays relay lamp outputs so they change together with the delayed output. A relay input
// is either fired at once or held for the channel's current output depth and fired by a
// periodic sweep.
//
// Two lamp shapes: `pulse N` fires the channel's matching pulse mapping rows through the
// firePulse callback; `static N` stores the level and runs the converge callback, which reads
// it back through StaticActive.
//
// A program-dropped notification cancels every pending relay for that channel, and a sweep
// that sees the depth shrink by more than DumpDropThresholdMs drops the relays that were due
// within the collapsed span.
public sealed class GpioDelayRelay(Db db, AuditService audit,
    Func<int, ChannelState?> channelState,
    Func<int, int?> videoDepthMs,
    Func<int, AudioDelayStatus> audioStatus,
    Func<int, int> audioPostCensorOffsetMs,
    Action<LwrpGpoMappingDoc> firePulse,
    Action converge,
    Action<Action<int, ChannelNotification>> subscribeNotifications,
    ILogger log,
    Func<long>? clock = null) : IHostedService
{
    // 25 ms sweep cadence
    public const int SweepMs = 25;
    // A depth that shrinks by more than 150 ms between sweeps means the delayed output was
    // dumped; relays due within the collapsed span are dropped
    public const int DumpDropThresholdMs = 150;
    /// <summary>
    /// Upper bound of N in "pulse N" / "static N".
    /// </summary>
    public const int RelayCount = 10;

    /// <summary>
    /// An injectable clock lets tests drive SweepOnce without real time passing.
    /// </summary>
    private readonly Func<long> _now = clock ?? (() => Environment.TickCount64);
    private readonly object _sync = new();
    private readonly List<Armed> _armed = [];
    private readonly Dictionary<(int Channel, int Index), bool> _staticLevels = [];
    private readonly Dictionary<int, int> _lastDepthMs = [];
    private CancellationTokenSource? _cts;
    private Task? _loop;

    // A relay input command ("pulse N" / "static N") for a channel. With the audio delay
    // enabled its state decides: fire now, drop, or hold for the audio depth plus the post-censor
    // offset. Otherwise the channel state decides: fire now while idle, drop in the dumping
    // state, or hold for the video depth.
    public void OnRelayInput(int channelId, string command, bool active)
    {
        if (!TryParse(command, out var isPulse, out var index)) return;
        var block = audioStatus(channelId);
        int depthMs;
        if (block is { Enabled: true })
        {
            // Only Balanced fires at once and PendingWithhold drops. Every other enabled state
            // holds the relay.
            switch (block.State)
            {
                case AudioDelayState.Balanced:
                    Fire(channelId, isPulse, index, active);
                    return;
                case AudioDelayState.PendingWithhold:
                    return;
            }
            // The post-censor offset is added only on the audio path, and the dump-drop check in
            // SweepOnce compares depths with it too.
            depthMs = block.DepthMs + audioPostCensorOffsetMs(channelId);
        }
        else
        {
            var state = channelState(channelId);
            if (state is null) return;
            switch (state)
            {
                case ChannelState.Live:
                    Fire(channelId, isPulse, index, active);
                    return;
                case ChannelState.Dumping:
                    return;
            }
            // A missing video depth counts as 0, which fires immediately below.
            depthMs = videoDepthMs(channelId).GetValueOrDefault();
        }

        // A relay never arms for zero or negative depth, so no entry is queued that is already
        // due.
        if (depthMs <= 0)
        {
            Fire(channelId, isPulse, index, active);
            return;
        }
        // The due time is fixed at arming. A later depth change moves it only through the
        // dump-drop check, never by re-timing.
        lock (_sync) _armed.Add(new Armed(_now() + depthMs, channelId, isPulse, index, active));
        log.Debug(
            "gpio relay armed: ch{Ch} {Kind}{N} in {Depth}ms", channelId, isPulse ? "pulse" : "static", index, depthMs);
    }

    // A dropped program cancels every pending relay for the channel.
    public void OnChannelNotification(int channelId, ChannelNotification n)
    {
        if (n.Event == ChannelEvent.PgmDropped)
        {
            lock (_sync)
            {
                // This covers every pending relay on the channel, whatever its due time.
                _armed.RemoveAll(a => a.ChannelId == channelId);
            }
        }
    }

    // Static lamp level, read back when the static bank converges.
    public bool StaticActive(int channelId, int index)
    {
        lock (_sync) return _staticLevels.TryGetValue((channelId, index), out var v) && v;
    }

    public Task StartAsync(CancellationToken ct)
    {
        // Subscribing before the loop starts means a drop notification cannot be missed by a sweep
        // that is already running.
        subscribeNotifications(OnChannelNotification);
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => LoopAsync(_cts.Token));
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken ct)
    {
        _cts?.Cancel();
        if (_loop is not null)
        {
            try { await _loop; } catch (OperationCanceledException) { /* expected on cancel */ }
        }
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(SweepMs));
        while (await timer.WaitForNextTickAsync(ct))
            SweepOnce();
    }

    // Drops relays made obsolete by a depth collapse, then fires every relay that is due.
    // Everything is a pure function of _now() reads so it is deterministic under test.
    internal void SweepOnce()
    {
        var now = _now();
        List<Armed>? fire = null;
        lock (_sync)
        {
            // dump-drop detection: a depth that shrank by more than 150 ms since the last sweep
            foreach (var ch in _armed.Select(a => a.ChannelId).Distinct().ToList())
            {
                var depth = CurrentDepthMs(ch);
                // With last 2000 ms, depth 1700 ms and now 10000, the shrink of 300 exceeds 150.
                // Relays due after 11700 and up to 12000 are dropped, while earlier ones stay. The
                // first sweep for a channel only records its depth.
                if (_lastDepthMs.TryGetValue(ch, out var last) && last - depth > DumpDropThresholdMs)
                    _armed.RemoveAll(a => a.ChannelId == ch && a.DueTick > now + depth && a.DueTick <= now + last);
                // Depth is tracked only for channels that still have armed relays, so a channel's
                // history restarts once its queue empties.
                _lastDepthMs[ch] = depth;
            }

            // The loop walks backwards so RemoveAt does not shift entries not yet visited. The
            // collected list is reversed before firing so relays fire in insertion order.
            for (var i = _armed.Count - 1; i >= 0; i--)
            {
                if (_armed[i].DueTick > now) continue;
                (fire ??= []).Add(_armed[i]);
                _armed.RemoveAt(i);
            }
        }
        // Firing happens outside the lock, so the database query, audit write and converge
        // callback (which reads StaticActive) never run while _sync is held.
        if (fire is null) return;
        fire.Reverse();
        foreach (var a in fire)
            Fire(a.ChannelId, a.IsPulse, a.Index, a.Active);
    }

    // The audio depth while the audio delay is enabled, otherwise the video depth.
    private int CurrentDepthMs(int channelId)
    {
        var block = audioStatus(channelId);
        return block is { Enabled: true } ? block.DepthMs + audioPostCensorOffsetMs(channelId) : videoDepthMs(channelId).GetValueOrDefault();
    }

    // Fires the pulse mapping rows or stores the static level and converges, then audits the relay.
    private void Fire(int channelId, bool isPulse, int index, bool active)
    {
        var source = $"{(isPulse ? "pulse" : "static")}{index}";
        if (isPulse)
        {
            // A pulse fires every enabled pulse mapping row for this channel and source, which may
            // be zero rows. The active flag only reaches the audit line.
            foreach (var m in db.LwrpGpoMappings.Find(m => m.Enabled && m.Mode == "pulse"
                && m.Source == source && m.ChannelId == channelId))
                firePulse(m);
        }
        else
        {
            // The level is stored before converge so that converge reads the new value back
            // through StaticActive.
            lock (_sync) _staticLevels[(channelId, index)] = active;
            converge();
        }
        audit.Write(channelId, "GPIO_RELAY", "gpio", "delay-relay",
            $"{{\"relay\":\"{source}\",\"active\":{(active ? "true" : "false")}}}");
    }

    // "pulse N" / "static N", N in 1..10; anything else is not a relay command
    public static bool TryParse(string command, out bool isPulse, out int index)
    {
        // Input is matched by ordinal prefix, and int.TryParse accepts surrounding whitespace, so
        // "pulse 3" parses as index 3. "pulse0" and "static11" fail the range check.
        isPulse = command.StartsWith("pulse", StringComparison.Ordinal);
        var stem = isPulse ? "pulse" : command.StartsWith("static", StringComparison.Ordinal) ? "static" : null;
        index = 0;
        return stem is not null
            && int.TryParse(command.AsSpan(stem.Length), out index)
            && index is >= 1 and <= RelayCount;
    }

    private sealed record Armed(long DueTick, int ChannelId, bool IsPulse, int Index, bool Active);
}

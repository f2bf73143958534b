using Airlock.Engine;
using Airlock.Lwrp;
using Microsoft.Extensions.Hosting;

namespace Airlock.Control;

/// Depth-coupled view of a channel's output buffer, for the depth* GPO
/// categories.
public readonly record struct GpoDepthStatus(double DepthMs, double TargetMs, double DumpWindowMs);

/// <summary>
/// One mapped device's GPO driver. Every reconcile recomputes the expected
/// level of each of the device's mapped pins from the source streams (audio
/// state, safety flags) and writes the pin only if it differs from the CONFIRMED
/// pin level — ownership is levels, never edges, so reconnects/restarts reconverge
/// to truth. Manual writes record an override.
/// Event sources edge-drive timed pulses; a re-trigger during active pulse extends it.
/// </summary>
public sealed class LwrpGpoDriver : IHostedService
{
    /// Default resting (level) sources, in escalation order followed by
    /// the relay/safety categories. Each column maps to a 1..9 pin.
    public static readonly string[] LevelSources =
        new[] {"inDelay", "stateBuilding", "stateDelayed", "stateRollingOut", "stateLive",
         "serverAlarm", "delaySafe", "delayFull", "delayEmpty",
         "coughActive", "censorActive", "postCoughActive", "postCensorActive"}
        .Concat(Enumerable.Range(1, 10).Select(n => $"depth{n * 10}"))  // depthNN: depthMs * 100 >= targetMs * N
        .Concat(Enumerable.Range(1, 10).Select(n => $"static{n}"))      // relay_delay_N static active — hold the
        .ToArray(); // external gear fed from that leg open while the SAT is held out
    /// Event (one-shot pulse) sources — old ordinal retired,
    /// "pulse1..pulse10" is the single user-menu leg-pulse vocabulary
    /// (relay_delay_N held seconds | relay_delay_full); removing the old one leaves a stale
    /// orphan, acceptable pre-release.
    public static readonly string[] EventSources =
        new[] {"dumped", "dumpedAll", "built", "wentLive"}
        .Concat(Enumerable.Range(1, 10).Select(n => $"pulse{n}")).ToArray();
    /// <summary>
    /// Sources that only make sense on a box with an audio delay path; these names never appear
    /// elsewhere in this file, so the list is consumed by callers.
    /// </summary>
    public static readonly string[] AudioOnlySources = ["coughActive", "postCoughActive", "dumpedAll"];

    /// <summary>
    /// Window after a write during which a still-unchanged confirmed level is treated as the old
    /// echo, not a refusal, so the same pin is not rewritten every tick.
    /// </summary>
    public const int EchoGraceMs = 1000;
    /// <summary>
    /// Status pins are written as GPIs on the target device; every mapping-driven write and pulse
    /// uses this kind, only SetDataLevel writes GPOs.
    /// </summary>
    private const GpioKind StatusKind = GpioKind.Gpi;

    private readonly Db _db;
    private readonly AuditService _audit;
    private readonly Func<int, ChannelState?> _channelState;
    private readonly Func<int, AudioDelayState?> _audioState;
    private readonly Func<int, (bool Cough, bool Censor, bool PostCough, bool PostCensor)?> _audioFlags;
    private readonly Func<bool> _anyServerAlarm;
    private readonly Func<int, int, bool> _relayStaticActive;
    private readonly Func<int, GpoDepthStatus?> _depthStatus;
    private readonly Func<string, string, bool> _send;
    private readonly Func<string, bool?> _gpiWritable;
    private readonly Action<Action<int, ChannelNotification>> _subscribeNotifications;
    private readonly Action<Action<int, AudioDelayState>>? _subscribeAudioState;
    private readonly Action<Action<int, AudioCommandKind>>? _subscribeAudioCommands;
    private readonly object _sync = new();
    /// <summary>
    /// Previous evaluated level per mapping id, used only to detect rising edges of level sources
    /// mapped in pulse mode.
    /// </summary>
    private readonly Dictionary<string, bool> _lastLevel = new();
    private readonly Dictionary<int, AudioDelayState> _lastAudioState = new();
    /// <summary>
    /// Last level set reported by the device per port; a port with no entry is never written, so
    /// nothing is sent before the first status push.
    /// </summary>
    private readonly Dictionary<(GpioKind Kind, string Device, int Port), PortState> _confirmed = new();
    /// <summary>
    /// Keyed per pin so one pin's grace does not hold back writes to its neighbours on the same
    /// port.
    /// </summary>
    private readonly Dictionary<(GpioKind Kind, string Device, int Port, int Pin), long> _writeSentAt = new();
    private readonly Dictionary<(string Device, int Port, int Pin), PulseState> _pulses = new();
    private readonly HashSet<(string Device, int Port, int Pin)> _overrides = new();
    private readonly HashSet<string> _warnedNotWritable = new();
    private CancellationTokenSource? _cts;
    private Task? _tickLoop;
    private readonly Serilog.ILogger _log;

    public LwrpGpoDriver(Db db, AuditService audit, Func<int, ChannelState?> channelState,
        Func<int, AudioDelayState?> audioState, Func<bool> anyServerAlarm,
        Func<string, string, bool> send,
        Action<Action<int, ChannelNotification>> subscribeNotifications,
        Serilog.ILogger log, Func<int, int, bool>? relayStaticActive = null,
        Func<int, GpoDepthStatus?>? depthStatus = null,
        Action<Action<int, AudioDelayState>>? subscribeAudioState = null,
        Action<Action<int, AudioCommandKind>>? subscribeAudioCommands = null,
        Func<int, (bool Cough, bool Censor, bool PostCough, bool PostCensor)?>? audioFlags = null,
        Func<string, bool?>? gpiWritable = null)
    {
        _db = db; _audit = audit; _channelState = channelState;
        _audioState = audioState; _anyServerAlarm = anyServerAlarm;
        // Optional sources default to "never active" or "unavailable" so every evaluator below can
        // call them without null checks.
        _relayStaticActive = relayStaticActive ?? ((_, _) => false);
        _depthStatus = depthStatus ?? (_ => null);
        _audioFlags = audioFlags ?? (_ => null);
        _gpiWritable = gpiWritable ?? (_ => null);
        _send = send;
        _subscribeNotifications = subscribeNotifications;
        _subscribeAudioState = subscribeAudioState;
        _subscribeAudioCommands = subscribeAudioCommands;
        _log = log;
    }

    public Task StartAsync(CancellationToken ct)
    {
        // Subscriptions are made before the tick loop starts so no notification arriving during
        // startup is lost.
        _subscribeNotifications((id, n) => OnChannelNotification(id, n));
        _subscribeAudioState?.Invoke((id, s) => OnAudioStateChanged(id, s));
        _subscribeAudioCommands?.Invoke((id, k) => OnAudioCommand(id, k));
        _cts = new CancellationTokenSource();
        // One second keeps GPO depth thresholds and latched expiries tied to observed
        // delay/alarm transitions without adding a per-source timer per mapping.
        _tickLoop = Task.Run(() => TickLoopAsync(_cts.Token));
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken ct)
    {
        _cts?.Cancel();
        // Cancellation surfaces as OperationCanceledException from the awaited loop; it is the
        // normal stop path and is swallowed.
        if (_tickLoop != null) try { await _tickLoop; } catch (OperationCanceledException) { }
    }

    private async Task TickLoopAsync(CancellationToken ct)
    {
        // PeriodicTimer does not queue missed ticks, so a slow Converge delays the next pass
        // rather than stacking them.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        while (await timer.WaitForNextTickAsync(ct)) Converge();
    }

    /// Compliance confirmation from a device status push (always GPI).
    public void OnIndication(string deviceId, GpioLine ind)
    {
        lock (_sync)
        {
            // The device's report replaces the stored level set, and any pending echo grace for
            // the port ends because truth has arrived.
            _confirmed[(ind.Kind, deviceId, ind.Port)] = ind.State.Settled;
            // Pins 0..4 only, matching the range Converge accepts.
            for (var pin = 0; pin < 5; pin++) _writeSentAt.Remove((ind.Kind, deviceId, ind.Port, pin));
        }
        // Only a GPI push can change what status mappings compare against, so only that
        // reconverges.
        if (ind.Kind == StatusKind) Converge();
    }

    public void OnSessionStarted(string deviceId)
    {
        lock (_sync)
        {
            // A new session invalidates everything known about the device; until it reports again
            // WriteIfDiffers sends nothing to it.
            foreach (var key in _confirmed.Keys.Where(k => k.Device == deviceId).ToList()) _confirmed.Remove(key);
            foreach (var key in _writeSentAt.Keys.Where(k => k.Device == deviceId).ToList()) _writeSentAt.Remove(key);
            // Lets the read-only warning fire once more per session.
            _warnedNotWritable.Remove(deviceId);
        }
    }

    public void OnChannelNotification(int channelId, ChannelNotification n)
    {
        var source = n.Event switch
        {
            ChannelEvent.Dumped => "dumped", ChannelEvent.BuildComplete => "built",
            ChannelEvent.ReturnedToLive => "wentLive", _ => null
        };
        if (source != null) FireEventPulses(source, channelId);
        Converge();
    }

    public void OnAudioStateChanged(int channelId, AudioDelayState state)
    {
        bool had; AudioDelayState prev;
        // The first state seen for a channel only seeds the record; no built/wentLive pulse fires
        // for a state that was never entered live.
        lock (_sync) { had = _lastAudioState.TryGetValue(channelId, out prev); _lastAudioState[channelId] = state; }
        if (had && state != prev)
        {
            if (state == AudioDelayState.InDelay) FireEventPulses("built", channelId);
            if (state == AudioDelayState.Idle) FireEventPulses("wentLive", channelId);
        }
        Converge();
    }

    public void OnAudioCommand(int channelId, AudioCommandKind kind)
    {
        if (kind is not (AudioCommandKind.Dump or AudioCommandKind.DumpAll)) return;
        var s = _audioState(channelId);
        // A dump pulse fires only while there is delayed audio to discard; a dump in Live state
        // pulses nothing.
        if (s is not (AudioDelayState.Building or AudioDelayState.InDelay or AudioDelayState.Exiting)) return;
        FireEventPulses(kind == AudioCommandKind.DumpAll ? "dumpedAll" : "dumped", channelId);
    }

    private void FireEventPulses(string source, int channelId)
    {
        foreach (var m in _db.LwrpGpoMappings.Find(m =>
            m.Enabled && m.Mode == "pulse" && m.Source == source && m.ChannelId == channelId))
            FirePulse(m);
    }

    /// Recompute every mapped pin's expected level and write when differing from confirmed.
    public void Converge()
    {
        foreach (var m in _db.LwrpGpoMappings.Find(m => m.Enabled))
        {
            // Pin indices outside 0..4 are skipped rather than sent.
            if (m.PinIndex is < 0 or >= 5) continue;
            var pinKey = (m.DeviceId, m.Port, m.PinIndex);
            // An overridden pin is left entirely to manual control, including no resting-level
            // write.
            lock (_sync) { if (_overrides.Contains(pinKey)) continue; }
            bool high;
            if (m.Mode == "held")
            {
                var active = EvalLevelSource(m);
                high = active ? m.ActiveLevel == "high" : m.RestingLevel == "high";
            }
            else
            {
                // level source in pulse mode: a rising edge fires a pulse rather than
                // writing resting
                if (!EventSources.Contains(m.Source))
                {
                    var active = EvalLevelSource(m);
                    bool rising;
                    // Rising means false→true against the previous pass; the first evaluation of a
                    // mapping never counts as rising, even when already active.
                    lock (_sync) { rising = _lastLevel.TryGetValue(m.Id, out var prev) && active && !prev; _lastLevel[m.Id] = active; }
                    // The pulse owns the pin for its duration, so no resting write is made this
                    // pass.
                    if (rising) { FirePulse(m); continue; }
                }
                // While a pulse is running, writing resting here would cut it short.
                lock (_sync) { if (_pulses.TryGetValue(pinKey, out var st) && st.InFlight) continue; }
                high = m.RestingLevel == "high";
            }
            WriteIfDiffers(StatusKind, m.DeviceId, m.Port, m.PinIndex, high);
        }
    }

    /// Evaluate a level source's boolean against current state; null = unavailable now.
    public bool? MappingActive(LwrpGpoMappingDoc m) =>
        EventSources.Contains(m.Source) ? null : EvalLevelSource(m);

    /// Engine-owned GPO legs can share the exact local GPI source vocabulary. Unknown
    /// names deliberately fail false rather than creating a new trigger on a typo.
    public bool EvalSource(string source, int? channelId) =>
        EvalLevelSource(new LwrpGpoMappingDoc { Source = source, ChannelId = channelId });

    private bool EvalLevelSource(LwrpGpoMappingDoc m)
    {
        // serverAlarm ignores the channel; any alarm on the server raises it.
        if (m.Source == "serverAlarm") return _anyServerAlarm();
        // A mapping without a channel evaluates against channel -1.
        var cid = m.ChannelId ?? -1;
        // Relay delays are ENGINE jobs in production, not cross-device ping-pong.
        // Static state comes from PingPongEngine, so Axia GPO never toggles a GPI.
        if (GpioDelayRelay.TryParse(m.Source, out var timed, out var timedLeg) && !timed)
            return _relayStaticActive(cid, timedLeg);
        // Cough/Censor (with its Post variants) is defined on the OUTCOME, not on video-only
        // mode: cough/censor for a pure-audio box, bursts for a pure-video box, both on a
        // combined one. `Cough`/`Censor` are the live region flags; the Post* ones stay sounded
        // across the 2 s post-duck window. Read from
        // the outcome-aware accessor, not the per-mode Active* flags.
        if (m.Source is "coughActive" or "censorActive" or "postCoughActive" or "postCensorActive")
        {
            var f = _audioFlags(cid);
            if (f is null) return false;
            return m.Source switch
            {
                "coughActive" => f.Value.Cough, "censorActive" => f.Value.Censor,
                "postCoughActive" => f.Value.PostCough, _ => f.Value.PostCensor
            };
        }
        if (m.Source is "delaySafe" or "delayFull" or "delayEmpty" || m.Source.StartsWith("depth"))
        {
            // No depth data or a zero target makes every depth-derived source false, avoiding a
            // threshold against zero.
            if (_depthStatus(cid) is not { } d || d.TargetMs <= 0) return false;
            return m.Source switch
            {
                "delaySafe" => d.DumpWindowMs > 0 && d.DepthMs >= d.DumpWindowMs * 0.95,
                "delayFull" => d.DepthMs >= d.TargetMs * 0.99,
                "delayEmpty" => d.DepthMs <= d.TargetMs * 0.01,
                _ => int.TryParse(m.Source.AsSpan("depth".Length), out var n) && d.DepthMs * 100 >= d.TargetMs * (double)n
            };
        }
        // Channel state wins when present; the audio delay state is consulted only for channels
        // without one.
        var cs = _channelState(cid);
        if (cs is { } ch)
            return m.Source switch
            {
                "inDelay" => ch is ChannelState.Building or ChannelState.Delayed or ChannelState.RollingOut,
                "stateBuilding" => ch == ChannelState.Building,
                "stateDelayed" => ch == ChannelState.Delayed,
                "stateRollingOut" => ch == ChannelState.RollingOut,
                "stateLive" => ch == ChannelState.Live,
                _ => false
            };
        var st = _audioState(cid);
        if (st is { } s)
            return m.Source switch
            {
                "inDelay" => s is AudioDelayState.Building or AudioDelayState.InDelay or AudioDelayState.Exiting,
                "stateBuilding" => s == AudioDelayState.Building,
                "stateDelayed" => s == AudioDelayState.InDelay,
                "stateRollingOut" => s == AudioDelayState.Exiting,
                "stateLive" => s == AudioDelayState.Idle,
                _ => false
            };
        return false;
    }

    /// Write the pin unless compliance shows it already at the desired level.
    private void WriteIfDiffers(GpioKind kind, string deviceId, int port, int pin, bool high)
    {
        lock (_sync)
        {
            // A port not yet reported is left alone rather than written blind.
            if (!_confirmed.TryGetValue((kind, deviceId, port), out var confirmed)) return; // not yet surveyed
            if (confirmed.IsHigh(pin) == high) return;
            if (_writeSentAt.TryGetValue((kind, deviceId, port, pin), out var sentAt)
                && Environment.TickCount64 - sentAt < EchoGraceMs) return;  // inside grace: echo inbound
            // Stamped inside the lock before sending so a concurrent Converge sees the grace and
            // does not send the same write twice.
            _writeSentAt[(kind, deviceId, port, pin)] = Environment.TickCount64;
        }
        if (kind == StatusKind) WarnIfNotWritable(deviceId);  // surface a read-only target
        // A dropped send still keeps its timestamp; after the grace the mismatch retries on a
        // later pass.
        if (!_send(deviceId, Pin(kind, port, pin, high)))
            _log.Debug("lwrp {Kind} write dropped (device {Device} not connected)", kind, deviceId);
    }

    private static string Pin(GpioKind kind, int port, int pin, bool high) =>
        kind == GpioKind.Gpi ? LwrpCommands.SetGpiPin(port, pin, high) : LwrpCommands.SetGpoPin(port, pin, high);

    /// Status mappings on a device with read-only GPIs (a physical xNode):
    /// makes the silent-sink failure loud.
    private void WarnIfNotWritable(string deviceId)
    {
        var writable = _gpiWritable(deviceId);
        if (writable != false) return;  // writable or unknown: nothing to warn about
        // HashSet.Add makes the warning and audit entry happen once per device until the next
        // session start.
        lock (_sync) { if (!_warnedNotWritable.Add(deviceId)) return; }
        _log.Warning("lwrp {Device}: status mappings target this device but its GPIs are read-only (physical xNode, spec P4) — tallies will not light. Use a device with writable GPIs (Axia IP-Driver / console virtual GPIO).", deviceId);
        _audit.Write(0, "LWRP_GPI_READ_ONLY", "system", deviceId, $"{{\"device\":\"{deviceId}\",\"detail\":\"status mappings on a read-only-GPI device\"}}");
    }

    public void SetDataLevel(string deviceId, int port, int pin, bool high)
        => WriteIfDiffers(GpioKind.Gpo, deviceId, port, pin, high);

    /// Pulse one event-source pin mapping now (button and event triggers).
    public void FirePulse(LwrpGpoMappingDoc m)
    {
        var key = (m.DeviceId, m.Port, m.PinIndex);
        lock (_sync)
        {
            if (_overrides.Contains(key)) return;
            // One PulseState per pin, shared by every mapping on that pin, so triggers from
            // different mappings merge.
            var st = _pulses.TryGetValue(key, out var found) ? found : _pulses[key] = new PulseState();
            // A re-trigger while in flight sets one pending repeat; further triggers before it
            // runs collapse into that single repeat.
            if (st.InFlight) { st.PendingOne = true; return; }
            st.InFlight = true;
        }
        _ = RunPulseAsync(m, key);
    }

    private async Task RunPulseAsync(LwrpGpoMappingDoc m, (string Device, int Port, int Pin) key)
    {
        // The entry is never removed from _pulses, so this lookup always finds the state FirePulse
        // created.
        var st = _pulses[key];
        try
        {
            bool again;
            do
            {
                WarnIfNotWritable(m.DeviceId);
                _send(m.DeviceId, Pin(StatusKind, m.Port, m.PinIndex, m.ActiveLevel == "high"));
                // Minimum 10 ms so a zero or negative PulseMs still produces a visible pulse.
                await Task.Delay(Math.Max(10, m.PulseMs));
                _send(m.DeviceId, Pin(StatusKind, m.Port, m.PinIndex, m.RestingLevel == "high"));
                // Reading and clearing PendingOne together under the lock means a trigger arriving
                // now either runs in this loop or starts a new pulse after InFlight clears.
                lock (_sync) { again = st.PendingOne; st.PendingOne = false; }
            } while (again);
        }
        finally { lock (_sync) st.InFlight = false; }
    }

    /// Manual write: overrideOwned flips the pin to manual control (audited; held until
    /// released). Without it the write is refused when a mapping owns the pin.
    public (bool Ok, string? Error) SetManual(string deviceId, int port, int pin, bool high, bool overrideOwned, string principal)
    {
        // Ownership counts only enabled mappings; a pin mapped solely by disabled ones can be
        // written freely.
        var owned = _db.LwrpGpoMappings.Exists(m => m.Enabled && m.DeviceId == deviceId && m.Port == port && m.PinIndex == pin);
        if (owned && !overrideOwned) return (false, "pin is owned by a status mapping; set override=true to take manual control");
        if (owned)
        {
            bool added; lock (_sync) added = _overrides.Add((deviceId, port, pin));
            // Only the first takeover is audited as an override; repeated manual writes audit as
            // manual only.
            if (added) _audit.Write(0, "LWRP_GPO_OVERRIDE", "rest", principal, $"{{\"device\":\"{deviceId}\",\"pin\":\"{port}.{pin + 1}\"}}");
        }
        _audit.Write(0, "LWRP_GPO_MANUAL", "rest", principal, $"{{\"device\":\"{deviceId}\",\"pin\":\"{port}.{pin + 1}\",\"level\":\"{(high ? "high" : "low")}\"}}");
        WarnIfNotWritable(deviceId);  // manual write to a read-only-GPI device: same silent sink
        // Manual writes bypass WriteIfDiffers, so they are sent even when the pin already reads at
        // that level and without echo grace.
        return _send(deviceId, Pin(StatusKind, port, pin, high)) ? (true, null) : (false, "device not connected");
    }

    public bool ReleaseOverride(string deviceId, int port, int pin, string principal)
    {
        bool removed; lock (_sync) removed = _overrides.Remove((deviceId, port, pin));
        if (removed)
        {
            _audit.Write(0, "LWRP_GPO_OVERRIDE_RELEASE", "rest", principal, $"{{\"device\":\"{deviceId}\",\"pin\":\"{port}.{pin + 1}\"}}");
            // Released pins return to computed levels immediately; pins confirmed at the manual
            // level are rewritten if they differ.
            Converge();  // back to recompute now rather than at the next tick
        }
        return removed;
    }

    public IReadOnlyList<object> Overrides()
    {
        // Anonymous objects with lowercase member names give the serialized shape of the override
        // list.
        lock (_sync) return _overrides.Select(o => (object)new { device = o.Device, port = o.Port, pin = o.Pin }).ToList();
    }

    private sealed class PulseState { public bool InFlight; public bool PendingOne; }
}

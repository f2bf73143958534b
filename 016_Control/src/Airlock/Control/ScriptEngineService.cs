using System.Collections.Concurrent;
using LiteDB;
using Microsoft.Extensions.Hosting;
using Serilog;
using Airlock.Scripting;

namespace Airlock.Control;

/// <summary>
/// The event-driven automation engine. Scripts are event-driven: user hotkey or
/// API call, channel event, GPI edge, timer, cron.
///
/// Architecture:
/// - Triggers never run a script inline. They enqueue a job that a single background
///   worker thread drains, so script work can't back up a GPI callback.
/// - Before running, the worker re-checks the script doc. A disabled script pauses cleanly.
///   Saving the script (ScriptsChanged) invalidates its cached instance, so the next run
///   compiles the new source.
/// </summary>
public sealed class ScriptEngineService : IHostedService
{
    public const int InvocationTimeoutMs = 1000;

    /// <summary>Longest completion chain followed (A finishes → B runs → C runs …). Deeper
    /// chains usually mean a loop spelled out indirectly.</summary>
    public const int MaxCompletionChainDepth = 8;
    private readonly Db _db;
    private readonly ScriptHostServices _hostServices;
    private readonly ILogger _log;
    private readonly Action<Action<int, Airlock.Engine.ChannelNotification>> _subscribeChannelNotifications;
    private readonly Action<Action<int, bool>> _subscribeGpiEdges;
    private readonly Action<Action<string, string, int, int, bool>> _subscribeLwrpGpiEdges;
    private readonly Action<Action<int, string>> _subscribeAudioEvents;
    private readonly Action<Action<int, string>> _subscribeEncoderEvents;
    private readonly Action<Action<string, string, string>> _subscribeDataReceived;
    private readonly Action<Action<string, string, bool>> _subscribeDataClientEvents;
    private readonly Action<Action<string, string, string, int>> _subscribeDataDelayed;
    private readonly Action<Action<ScteCueEvent>> _subscribeScteCues;
    private readonly Action<Action<int, string>> _subscribeAudioEncoderEvents;
    private readonly Action<Action<int, string>> _subscribeAudioDecoderEvents;
    private readonly Action<Action<int, string>> _subscribeVideoDecoderEvents;
    private readonly Func<string, int?, bool>? _evalStatusSource;
    private readonly IReadOnlyDictionary<ScriptLanguage, IScriptEngine> _engines;
    private System.Threading.Timer? _afterPump;
    private const int AfterMaxMs = 86400000; // 24 h: a ScheduleAfter beyond that is an operator typo
    private readonly record struct Job(int ScriptId, ScriptContext Context, int[]? Chain = null);

    private readonly BlockingCollection<Job> _queue = new(new ConcurrentQueue<Job>());
    private readonly Dictionary<int, IScriptInstance> _instances = new();
    private readonly Dictionary<int, bool> _statusLevels = new();
    private readonly List<System.Threading.Timer> _timers = new();
    private readonly object _afterGate = new();
    private readonly Dictionary<string, long> _afterDue = new();        // identifier → due tick (ms)
    private readonly object _gate = new(); // guards _instances, _timers
    private int _instanceGeneration; // bumped under _gate on every invalidation
    private long _lastCronMinute = -1;

    private readonly Func<bool> _scriptingLicensed;
    private int _unlicensedDrops;
    private volatile bool _running;
    private Thread? _worker;

    public ScriptEngineService(Db db, ScriptHostServices hostServices, IEnumerable<IScriptEngine> engines,
        Action<Action<int, Airlock.Engine.ChannelNotification>> subscribeChannelNotifications,
        Action<Action<int, bool>> subscribeGpiEdges,
        Action<Action<int, string>> subscribeAudioEvents,
        Action<Action<int, string>> subscribeEncoderEvents,
        Action<Action<string, string, string>> subscribeDataReceived,
        Action<Action<string, string, bool>> subscribeDataClientEvents,
        Action<Action<string, string, string, int>> subscribeDataDelayed, ILogger log,
        Action<Action<string, string, int, int, bool>>? subscribeLwrpGpiEdges = null,
        Func<string, int?, bool>? evalStatusSource = null,
        Action<Action<ScteCueEvent>>? subscribeScteCues = null,
        Action<Action<int, string>>? subscribeAudioEncoderEvents = null,
        Action<Action<int, string>>? subscribeAudioDecoderEvents = null,
        Action<Action<int, string>>? subscribeVideoDecoderEvents = null,
        Func<bool>? scriptingLicensed = null)
    {
        _db = db;
        _hostServices = hostServices;
        _log = log;
        _subscribeChannelNotifications = subscribeChannelNotifications;
        _subscribeGpiEdges = subscribeGpiEdges;
        _subscribeLwrpGpiEdges = subscribeLwrpGpiEdges ?? (_ => { });
        _subscribeAudioEvents = subscribeAudioEvents;
        _subscribeEncoderEvents = subscribeEncoderEvents;
        _subscribeDataReceived = subscribeDataReceived;
        _subscribeDataClientEvents = subscribeDataClientEvents;
        _subscribeDataDelayed = subscribeDataDelayed;
        _subscribeScteCues = subscribeScteCues ?? (_ => { });
        _subscribeAudioEncoderEvents = subscribeAudioEncoderEvents ?? (_ => { });
        _subscribeAudioDecoderEvents = subscribeAudioDecoderEvents ?? (_ => { });
        _subscribeVideoDecoderEvents = subscribeVideoDecoderEvents ?? (_ => { });
        _evalStatusSource = evalStatusSource; // null for tests that don't exercise Status triggers
        _scriptingLicensed = scriptingLicensed ?? (() => true); // unit tests exercise authored scripts
        // ToDictionary throws if two engines report the same language, so each language can have
        // only one engine.
        _engines = engines.ToDictionary(e => e.Language);
    }

    /// <summary>Registered language engines, keyed by language. They come from the engines
    /// passed to the constructor.</summary>
    public IReadOnlyDictionary<ScriptLanguage, IScriptEngine> Engines => _engines;

    public IScriptHost CreateHost(string scriptName) => new AirlockScriptApi(_hostServices, scriptName);

    public Task StartAsync(CancellationToken ct)
    {
        _running = true;
        _hostServices.ScheduleAfter = ScheduleAfter;
        _hostServices.CancelPendingAfter = CancelAfter;
        // The one-shot pump starts before the worker and before the trigger subscriptions, and its
        // first tick comes after 250 ms.
        _afterPump = new System.Threading.Timer(PumpAfters, null, 250, 250);
        _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "script-dispatch" };
        _worker.Start();
        _subscribeChannelNotifications(OnChannelNotification);
        _subscribeGpiEdges(OnGpiEdge);
        _subscribeLwrpGpiEdges(OnLwrpGpiEdge);
        _subscribeAudioEvents(OnAudioEvent);
        _subscribeEncoderEvents(OnEncoderEvent);
        _subscribeDataReceived(OnDataReceived);
        _subscribeDataClientEvents(OnDataClientEvent);
        _subscribeDataDelayed(OnDataDelayed);
        _subscribeScteCues(OnScteCue);
        _subscribeAudioEncoderEvents(OnAudioEncoderEvent);
        _subscribeAudioDecoderEvents(OnAudioDecoderEvent);
        _subscribeVideoDecoderEvents(OnVideoDecoderEvent);
        // Timers are built before startup scripts are queued. A timer with a short interval could
        // therefore queue a job ahead of the onstart job.
        lock (_gate) ScheduleTimersLocked();
        var active = ActiveScripts();
        foreach (var s in active.Where(s => s.Trigger.Kind == "startup"))
            Enqueue(new Job(s.Id, new ScriptContext(ScriptTriggerKind.Startup)));
        _log.Information("Scripting dispatcher started (AIR-60): {ActiveCount} active script(s), {EngineCount} engine(s) [{Engines}]",
            active.Count, _engines.Count, string.Join(",", _engines.Keys));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct)
    {
        _running = false;
        lock (_gate)
        {
            foreach (var t in _timers) t.Dispose();
            _timers.Clear();
        }
        // Shutdown jobs are added straight to the queue because _running is already false and
        // Enqueue would reject them. The licence check is repeated here for that reason. These
        // jobs go in before CompleteAdding, so the worker still drains them.
        if (_scriptingLicensed())
            foreach (var s in ActiveScripts().Where(s => s.Trigger.Kind == "shutdown"))
                _queue.Add(new Job(s.Id, new ScriptContext(ScriptTriggerKind.Shutdown)));
        _afterPump?.Dispose();
        // CompleteAdding ends GetConsumingEnumerable once the queue is empty. The worker then
        // exits after finishing the jobs already queued, including the shutdown scripts. The join
        // waits at most 5 s.
        _queue.CompleteAdding();
        _worker?.Join(TimeSpan.FromSeconds(5));
        lock (_gate)
        {
            // Instances are disposed only after the worker has been joined, or after the 5 s wait
            // runs out. If the worker is still running at that point, a script may still be
            // executing.
            foreach (var instance in _instances.Values)
                try { ((IDisposable)instance).Dispose(); } catch { }
            _instances.Clear();
        }
        return Task.CompletedTask;
    }

    /// <summary>Called after a script is saved (or deleted): drop its cached instance so the
    /// next run recompiles, and rebuild the timers.</summary>
    public void ScriptsChanged(int? invalidateScriptId = null)
    {
        // The instance and status-level cache are dropped even when the service is stopped. That
        // way a script saved during shutdown never reuses a stale compile.
        if (invalidateScriptId is int id) lock (_gate) { _instances.Remove(id); _statusLevels.Remove(id); _instanceGeneration++; }
        if (!_running) return;
        lock (_gate)
        {
            foreach (var t in _timers) t.Dispose();
            _timers.Clear();
            ScheduleTimersLocked();
        }
    }

    /// <summary>Run a script on demand (the studio hotkey region / REST API). False if it
    /// doesn't exist, is paused, or the job can't be queued.</summary>
    public bool Invoke(int scriptId)
    {
        var doc = _db.Scripts.FindById(scriptId);
        if (doc is not { Enabled: true, IsActive: true }) return false;
        return Enqueue(new Job(scriptId, new ScriptContext(ScriptTriggerKind.Manual)));
    }

    /// <summary>A logic output mapping (its Binding = a Script id) fired with the GPO
    /// coordinate. Like any trigger, the script runs on the dispatcher thread.</summary>
    public bool InvokeFromGpioMapping(int scriptId, string deviceId, int port, int pinIndex, bool rising)
    {
        var doc = _db.Scripts.FindById(scriptId);
        if (doc is not { Enabled: true, IsActive: true }) return false;
        // The target string uses the same device/port.pin form as LWRP trigger events. The pin is
        // 1-based here as well.
        var target = $"{deviceId}/{port}.{pinIndex + 1}";
        var vars = new Dictionary<string, string>
        {
            ["device"] = deviceId, ["line"] = "gpo", ["port"] = port.ToString(),
            ["pin"] = (pinIndex + 1).ToString(), ["edge"] = rising ? "rising" : "falling",
            ["binding"] = "mapping",
        };
        return Enqueue(new Job(scriptId, new ScriptContext(ScriptTriggerKind.Gpi, EventName: target, Args: vars)));
    }

    private List<ScriptDoc> ActiveScripts() =>
        _db.Scripts.Find(s => s.Enabled && s.IsActive).ToList();

    private bool Enqueue(Job job)
    {
        // Triggers that arrive before StartAsync or after StopAsync are dropped without logging.
        if (!_running || _queue.IsAddingCompleted) return false;
        if (!_scriptingLicensed())
        {
            // Only the first drop in a run of unlicensed drops is logged. The next successful
            // enqueue resets the counter, so the warning appears again if the licence drops later.
            if (Interlocked.Increment(ref _unlicensedDrops) == 1)
                _log.Warning("Script {ScriptId} not dispatched: licence has no SCRIPTING feature (further drops logged once per streak)", job.ScriptId);
            return false;
        }
        Interlocked.Exchange(ref _unlicensedDrops, 0);
        try { _queue.Add(job); return true; }
        catch (InvalidOperationException) { return false; } // completed between the check and the add
    }

    private void OnChannelNotification(int channel, Airlock.Engine.ChannelNotification n)
    {
        if (!_running) return;
        var name = n.Event.ToString();
        foreach (var s in ActiveScripts())
        {
            if (s.Trigger.Kind != "channelEvent") continue;
            if (s.Trigger.Channel is int ch && ch != channel) continue;
            // An empty EventName on the binding matches every event name. A null Channel matches
            // every channel.
            if (string.IsNullOrEmpty(s.Trigger.EventName) || s.Trigger.EventName == name)
                Enqueue(new Job(s.Id, new ScriptContext(ScriptTriggerKind.ChannelEvent, channel, name)));
        }
    }

    private void OnAudioEvent(int channel, string stateName)
    {
        if (!_running) return;
        foreach (var s in ActiveScripts())
        {
            if (s.Trigger.Kind != "audioEvent") continue;
            if (s.Trigger.Channel is int ch && ch != channel) continue;
            if (string.IsNullOrEmpty(s.Trigger.EventName) || s.Trigger.EventName == stateName)
                Enqueue(new Job(s.Id, new ScriptContext(ScriptTriggerKind.AudioEvent, channel, stateName)));
        }
    }

    private void OnEncoderEvent(int channel, string stateName)
    {
        if (!_running) return;
        foreach (var s in ActiveScripts())
        {
            if (s.Trigger.Kind != "encoderEvent") continue;
            if (s.Trigger.Channel is int ch && ch != channel) continue;
            if (string.IsNullOrEmpty(s.Trigger.EventName) || s.Trigger.EventName == stateName)
                Enqueue(new Job(s.Id, new ScriptContext(ScriptTriggerKind.EncoderEvent, channel, stateName)));
        }
    }

    /// <summary>An audio-over-IP encoder's run/connection state changed.</summary>
    private void OnAudioEncoderEvent(int encoderId, string eventName)
    {
        if (!_running) return;
        foreach (var s in ActiveScripts())
        {
            if (s.Trigger.Kind != "audioEncoderEvent") continue;
            if (s.Trigger.Channel is int ch && ch != encoderId) continue;
            if (string.IsNullOrEmpty(s.Trigger.EventName) || s.Trigger.EventName == eventName)
                Enqueue(new Job(s.Id, new ScriptContext(ScriptTriggerKind.AudioEncoderEvent, encoderId, eventName)));
        }
    }

    /// <summary>An audio-over-IP decoder's run/connection state changed.</summary>
    private void OnAudioDecoderEvent(int decoderId, string eventName)
    {
        if (!_running) return;
        foreach (var s in ActiveScripts())
        {
            if (s.Trigger.Kind != "audioDecoderEvent") continue;
            if (s.Trigger.Channel is int ch && ch != decoderId) continue;
            if (string.IsNullOrEmpty(s.Trigger.EventName) || s.Trigger.EventName == eventName)
                Enqueue(new Job(s.Id, new ScriptContext(ScriptTriggerKind.AudioDecoderEvent, decoderId, eventName)));
        }
    }

    /// <summary>An AV-over-IP video decoder's run/connection state changed.</summary>
    private void OnVideoDecoderEvent(int decoderId, string eventName)
    {
        if (!_running) return;
        foreach (var s in ActiveScripts())
        {
            if (s.Trigger.Kind != "videoDecoderEvent") continue;
            if (s.Trigger.Channel is int ch && ch != decoderId) continue;
            if (string.IsNullOrEmpty(s.Trigger.EventName) || s.Trigger.EventName == eventName)
                Enqueue(new Job(s.Id, new ScriptContext(ScriptTriggerKind.VideoDecoderEvent, decoderId, eventName)));
        }
    }

    // ---- GPI trigger ----

    /// Legacy Gpi trigger bindings carry the GPI number in EventName.
    private void OnGpiEdge(int gpi, bool rising)
    {
        // Legacy GPI-number bindings react to rising edges only. Per-binding edge selection
        // applies only to LWRP bindings.
        if (!_running || !rising) return;   // rising edges only
        var name = gpi.ToString();
        foreach (var s in ActiveScripts())
            if (s.Trigger.Kind == "gpi" && s.Trigger.EventName == name)
                Enqueue(new Job(s.Id, new ScriptContext(ScriptTriggerKind.Gpi, EventName: name)));
    }

    /// <summary>Which edges count as a GPI trigger event. This is set per binding.</summary>
    private static bool GpiEdgeMatches(string edge, bool rising) => edge switch
    {
        "risingEdge" => rising,
        "both" => true,
        _ => !rising,   // falling edge default
    };

    /// One pin of one device changed state. Binding fields count as filters only when set
    /// (DeviceId empty = any device, Port/PinIndex null = any port/pin, Line empty = gpo).
    /// Bindings that carry an EventName are legacy GPI-number bindings and are skipped here.
    private void OnLwrpGpiEdge(string deviceId, string line, int port, int pin, bool rising)
    {
        if (!_running) return;
        foreach (var s in ActiveScripts())
        {
            var t = s.Trigger;
            if (t.Kind != "gpi" || !string.IsNullOrEmpty(t.EventName)) continue;
            var wantLine = string.IsNullOrEmpty(t.Line) ? "gpo" : t.Line!;
            // The line is compared case-insensitively. DeviceId is compared exactly.
            if (!string.Equals(wantLine, line, StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.IsNullOrEmpty(t.DeviceId) && t.DeviceId != deviceId) continue;
            if (t.Port is int wantPort && wantPort != port) continue;
            if (t.PinIndex is int wantPin && wantPin != pin) continue;
            if (!GpiEdgeMatches(t.Edge, rising)) continue;
            var vars = new Dictionary<string, string>
            {
                ["device"] = deviceId, ["line"] = line, ["port"] = port.ToString(),
                ["pin"] = (pin + 1).ToString(), ["edge"] = rising ? "rising" : "falling",
                ["binding"] = "trigger",
            };
            Enqueue(new Job(s.Id, new ScriptContext(ScriptTriggerKind.Gpi,
                EventName: $"{deviceId}/{port}.{pin + 1}", Args: vars)));
        }
    }

    /// <summary>Per-binding edge choice for a Status trigger. Activation is the default;
    /// a binding can also react to deactivation, or to both.</summary>
    private static bool StatusEdgeMatches(string edge, bool active) => edge switch
    {
        "deactivates" => !active,
        "both" => true,
        _ => active,   // activation default
    };

    /// <summary>Sample every Status binding's source and edge-detect against the last cached
    /// level. It is driven by one shared 1 Hz timer, not per-script timers. It is level-based,
    /// so missed ticks can't lose an event. _statusLevels is guarded by _gate everywhere
    /// (ScriptsChanged can remove an entry), so read+write runs under the lock.</summary>
    internal void StatusTick()
    {
        if (!_running || _evalStatusSource is null) return;
        foreach (var s in ActiveScripts())
        {
            var t = s.Trigger;
            if (t.Kind != "status" || string.IsNullOrEmpty(t.EventName)) continue;
            // Only the serverAlarm source is allowed without a channel. Any other source with no
            // channel is never sampled.
            if (t.Channel is null && t.EventName != "serverAlarm") continue;   // early-reject invalid user data w/o the lock
            bool active;
            // The evaluator runs outside _gate, so a slow source cannot block GetOrLoad or
            // ScriptsChanged. A failure skips only this binding, and its cached level is left
            // unchanged.
            try { active = _evalStatusSource(t.EventName, t.Channel); }
            catch (Exception ex) { _log.Error(ex, "Status source {Source} eval failed for script {Id}", t.EventName, s.Id); continue; }
            bool fire;
            lock (_gate)
            {
                // No event fires until a previous level exists. A script's first sample after
                // start, or after ScriptsChanged drops its entry, only records the level. A source
                // that is already active at that point therefore produces no activation event.
                fire = _statusLevels.TryGetValue(s.Id, out var was) && was != active && StatusEdgeMatches(t.Edge, active);
                _statusLevels[s.Id] = active;   // the first sample only seeds the level
            }
            if (fire)
                Enqueue(new Job(s.Id, new ScriptContext(ScriptTriggerKind.Status, t.Channel, t.EventName,
                    new Dictionary<string, string> { ["source"] = t.EventName, ["active"] = active ? "true" : "false", ["channel"] = t.Channel?.ToString() ?? "" })));
        }
    }

    private void OnDataReceived(string receiver, string source, string data)
    {
        if (!_running) return;
        foreach (var s in ActiveScripts())
        {
            if (s.Trigger.Kind != "dataReceived") continue;
            if (string.IsNullOrEmpty(s.Trigger.EventName) || s.Trigger.EventName == receiver)
                Enqueue(new Job(s.Id, new ScriptContext(ScriptTriggerKind.DataReceived, EventName: receiver,
                    Args: new Dictionary<string, string>
                    {
                        ["receiver"] = receiver,
                        ["source"] = source,
                        ["data"] = data,
                    })));
        }
    }

    /// <summary>A delayed-routing relay's delay elapsed and the message was just released.
    /// DataDelayed bindings filter on the receiver and the channel. The matching
    /// ones get the message as data.</summary>
    private void OnDataDelayed(string receiver, string source, string data, int channelId)
    {
        if (!_running) return;
        foreach (var s in ActiveScripts())
        {
            if (s.Trigger.Kind != "dataDelayed") continue;
            if (!string.IsNullOrEmpty(s.Trigger.EventName) && s.Trigger.EventName != receiver) continue;
            if (s.Trigger.Channel is int chMatch && chMatch != channelId) continue;
            // A negative channelId means the message has no channel. The context gets null and the
            // "channel" variable gets an empty string. A binding with a Channel filter never
            // matches it.
            Enqueue(new Job(s.Id, new ScriptContext(ScriptTriggerKind.DataDelayed, channelId >= 0 ? channelId : null, receiver,
                new Dictionary<string, string>
                {
                    ["receiver"] = receiver,
                    ["source"] = source,
                    ["data"] = data,
                    ["channel"] = channelId >= 0 ? channelId.ToString() : "",
                })));
        }
    }

    /// <summary>An SCTE-35 cue was received or just aired. Bindings filter on
    /// the cue's trigger kind, cue type and channel.</summary>
    private void OnScteCue(ScteCueEvent cue)
    {
        if (!_running) return;
        var kind = cue.TriggerKind;
        foreach (var s in ActiveScripts())
        {
            // The trigger kind to match comes from the cue itself, not a fixed string. Received
            // cues and aired cues can therefore be bound separately.
            if (s.Trigger.Kind != kind) continue;
            if (!string.IsNullOrEmpty(s.Trigger.EventName) && s.Trigger.EventName != cue.CueType) continue;
            if (s.Trigger.Channel is int chMatch && chMatch != cue.Channel) continue;
            Enqueue(new Job(s.Id, new ScriptContext(cue.Aired ? ScriptTriggerKind.ScteAired : ScriptTriggerKind.ScteReceived, cue.Channel, cue.CueType,
                new Dictionary<string, string>
                {
                    ["channel"] = cue.Channel.ToString(),
                    ["cueType"] = cue.CueType,
                    ["immediate"] = cue.Immediate ? "true" : "false",
                    ["spliceEventId"] = cue.SpliceEventId.ToString(),
                    ["uniqueProgramId"] = cue.UniqueProgramId.ToString(),
                    ["preRollMs"] = cue.PreRollMs.ToString(),
                    ["breakDurationSeconds"] = cue.BreakDurationSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["autoReturn"] = cue.AutoReturn ? "true" : "false",
                    ["absolute"] = cue.Absolute ? "true" : "false",
                })));
        }
    }

    private void OnDataClientEvent(string receiver, string endpoint, bool connected)
    {
        if (!_running) return;
        var ev = connected ? "connected" : "disconnected";
        foreach (var s in ActiveScripts())
        {
            if (s.Trigger.Kind != "dataClientEvent") continue;
            if (string.IsNullOrEmpty(s.Trigger.EventName) || s.Trigger.EventName == receiver)
                Enqueue(new Job(s.Id, new ScriptContext(ScriptTriggerKind.DataClientEvent, EventName: receiver,
                    Args: new Dictionary<string, string>
                    {
                        ["receiver"] = receiver,
                        ["source"] = endpoint,    // the connection that opened/dropped
                        ["event"] = ev,
                    })));
        }
    }

    /// <summary>__.afterScript: fire a `scriptDelayed` trigger in <paramref name="delayMs"/>.
    /// An existing identifier's pending one-shot is replaced.</summary>
    private bool ScheduleAfter(int delayMs, string identifier, string scriptName)
    {
        if (!_running || string.IsNullOrWhiteSpace(identifier)) return false;
        // Negative is out of range; more than 24 h is treated as a typo.
        if (delayMs < 0 || delayMs > AfterMaxMs) return false;
        bool replaced;
        lock (_afterGate)
        {
            replaced = _afterDue.ContainsKey(identifier);
            // TickCount64 is monotonic, so wall-clock changes don't move the due time. Because the
            // pump ticks every 250 ms, a delay of 1000 ms fires 1000 to about 1250 ms later.
            _afterDue[identifier] = Environment.TickCount64 + delayMs;
        }
        _log.Information("[script {Name}] After({Delay} ms, \"{Identifier}\"){Note}", scriptName,
            delayMs, identifier, replaced ? " — replaced the pending one-shot" : "");
        return true;
    }

    /// <summary>__.cancelAfter: drop a pending one-shot, so `scriptDelayed` never fires.
    /// False when the id isn't waiting (never was, or already fired).</summary>
    private bool CancelAfter(string identifier, string scriptName)
    {
        bool cancelled;
        lock (_afterGate) cancelled = _afterDue.Remove(identifier);
        if (cancelled) _log.Information("[script {Name}] CancelAfter(\"{Identifier}\")", scriptName, identifier);
        return cancelled;
    }

    /// <summary>The 250 ms clock that drains due one-shots into the normal job queue. A
    /// fired one-shot takes its place behind anything already queued.</summary>
    private void PumpAfters(object? _)
    {
        if (!_running) return;
        List<string>? due = null;
        lock (_afterGate)
        {
            var now = Environment.TickCount64;
            foreach (var kv in _afterDue)
                if (kv.Value <= now) (due ??= new()).Add(kv.Key);
            // Due ids are removed while the lock is still held, before any job is enqueued. A
            // ScheduleAfter with the same id that runs during dispatch therefore starts a fresh
            // one-shot and does not collide with the firing one.
            if (due != null) foreach (var id in due) _afterDue.Remove(id);
        }
        if (due == null) return;
        foreach (var identifier in due)
            foreach (var s in ActiveScripts().Where(s =>
                s.Trigger.Kind == "scriptDelayed"
                && (string.IsNullOrEmpty(s.Trigger.EventName) || s.Trigger.EventName == identifier)))
                Enqueue(new Job(s.Id, new ScriptContext(ScriptTriggerKind.ScriptDelayed, EventName: identifier,
                    Args: new Dictionary<string, string> { ["identifier"] = identifier })));
    }

    private void ScheduleTimersLocked()
    {
        var active = ActiveScripts();
        foreach (var s in active.Where(s => s.Trigger.Kind == "timer"
                                            && s.Trigger.IntervalMs is > 0))
        {
            var id = s.Id;
            var period = TimeSpan.FromMilliseconds(s.Trigger.IntervalMs!.Value);
            // Each timer callback captures its own script id. A script that is disabled later
            // stays filtered out by the enabled check in Execute until timers are rebuilt.
            _timers.Add(new System.Threading.Timer(
                _ => Enqueue(new Job(id, new ScriptContext(ScriptTriggerKind.Timer))),
                null, period, period));
        }
        // One shared wall-clock minute pump serves every schedule-bound script.
        if (active.Any(s => s.Trigger.Kind == "schedule"
                            && CronSchedule.TryParse(s.Trigger.Cron) is not null))
            _timers.Add(new System.Threading.Timer(
                _ => OnMinuteTick(), null, TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(1)));
        // The Status trigger: one 1 Hz sampling tick for every status-bound script.
        if (_evalStatusSource is not null && active.Any(s => s.Trigger.Kind == "status"))
            _timers.Add(new System.Threading.Timer(_ => StatusTick(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1)));
    }

    private void OnMinuteTick()
    {
        if (!_running) return;
        // Cron matching uses local time. The first tick comes at 1 s and then every minute from
        // start, not at the top of each minute.
        var now = DateTime.Now;
        var minute = now.Ticks / TimeSpan.TicksPerMinute;
        if (Interlocked.Exchange(ref _lastCronMinute, minute) == minute) return;
        foreach (var s in ActiveScripts())
        {
            if (s.Trigger.Kind != "schedule") continue;
            var cron = CronSchedule.TryParse(s.Trigger.Cron);
            if (cron is not null && cron.Matches(now))
                Enqueue(new Job(s.Id, new ScriptContext(ScriptTriggerKind.Schedule)));
        }
    }

    private void WorkerLoop()
    {
        foreach (var job in _queue.GetConsumingEnumerable())
        {
            try { Execute(job); }
            catch (Exception ex) { _log.Error(ex, "Script dispatch failed for script {Id}", job.ScriptId); }
        }
    }

    private void Execute(Job job)
    {
        // Taken before the doc is read, so a save landing after the read keeps the instance from
        // being cached.
        int gen;
        lock (_gate) gen = _instanceGeneration;
        var doc = _db.Scripts.FindById(job.ScriptId);
        // The script is checked again at run time, so a job queued before the script was disabled
        // or deleted does nothing, and no completion triggers fire.
        if (doc is not { Enabled: true, IsActive: true }) return; // disabled pauses cleanly

        var instance = GetOrLoad(doc, gen);
        if (instance is null) return;

        // An explicit Entry overrides the trigger-based default for every trigger, startup and
        // shutdown included.
        var entry = string.IsNullOrEmpty(doc.Entry) ? DefaultEntry(job.Context.Trigger) : doc.Entry;
        if (!instance.HasEntry(entry))
        {
            _log.Warning("Script {Name} has no entry '{Entry}' — skipped", doc.Name, entry);
            return;
        }

        // The one-second limit is only a cancellation token. Stopping the run at the limit depends
        // on the engine honouring the token.
        using var cts = new CancellationTokenSource(InvocationTimeoutMs);
        bool ok = false;
        try
        {
            var result = instance.Invoke(entry, job.Context, cts.Token);
            ok = result.Ok;
            if (!result.Ok)
            {
                _log.Warning("Script {Name}.{Entry} failed ({Ms} ms): {Error}", doc.Name, entry, result.ElapsedMs, result.Error);
                _hostServices.Publish(doc.Name, ScriptLogLevel.Error, $"{entry} failed: {result.Error}");
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Script {Name}.{Entry} threw", doc.Name, entry);
        }
        // This runs whether the script succeeded, failed or threw, so "failure" completion
        // bindings fire on exceptions too. The chain of the job that just ran is handed on, so
        // each hop adds one id.
        FireCompletions(doc, ok, job.Chain ?? Array.Empty<int>()); // the ONLY point a completion trigger pushes onto a queue
    }

    /// <summary>
    /// A script finished. Matching `scriptCompleted` bindings, keyed by script id
    /// and outcome, are enqueued directly, like every trigger. The chain carried on the job
    /// is the cycle guard: a completion never re-fires its own script (directly, or via a
    /// loop through another script), and the chain depth is capped so a runaway A→B→A
    /// can't spin forever. Suppressions publish to the suppressed script's log, so the
    /// Scripting UI shows a suppressed loop trigger.
    /// </summary>
    private void FireCompletions(ScriptDoc completed, bool ok, int[] chain)
    {
        if (!_running) return;
        var outcome = ok ? "success" : "failure";
        int[]? nextChain = null;   // the chain is constant per completion: build it once, not per matching trigger
        foreach (var s in ActiveScripts())
        {
            var t = s.Trigger;
            if (t.Kind != "scriptCompleted") continue;
            if (t.ScriptId is int onId && onId != completed.Id) continue;   // unbound = any script
            if (t.EventName == "success" && !ok) continue;
            if (t.EventName == "failure" && ok) continue;

            // This covers a script bound to its own completion and any script already earlier in
            // this chain. For example, with the chain [A, B] and C completing, a binding on C that
            // would start A is suppressed.
            if (s.Id == completed.Id || chain.Contains(s.Id))
            {
                _log.Warning("Completion-trigger loop suppressed: {From} would retrigger {To}", completed.Name, s.Name);
                _hostServices.Publish(s.Name, ScriptLogLevel.Warn,
                    $"completion trigger suppressed: {completed.Name} finishing would loop back into this script");
                continue;
            }
            // The depth counts the ids already in the chain plus the script that just completed.
            // With the cap at 8, a chain carrying 7 ids stops here, so at most 8 scripts run in
            // one completion cascade.
            if (chain.Length + 1 >= MaxCompletionChainDepth)
            {
                _log.Warning("Completion-trigger chain depth cap ({Cap}) hit at {From} → {To}", MaxCompletionChainDepth, completed.Name, s.Name);
                _hostServices.Publish(s.Name, ScriptLogLevel.Warn,
                    $"completion trigger suppressed: chain depth cap ({MaxCompletionChainDepth}) reached");
                continue;
            }
            // Every matching binding gets the same array. The array is never mutated after it is
            // built, so sharing it between jobs is fine.
            nextChain ??= [.. chain, completed.Id];

            Enqueue(new Job(s.Id, new ScriptContext(ScriptTriggerKind.ScriptCompleted, EventName: completed.Name,
                Args: new Dictionary<string, string> { ["script"] = completed.Name, ["scriptId"] = completed.Id.ToString(), ["outcome"] = outcome }), nextChain));
        }
    }

    private static string DefaultEntry(ScriptTriggerKind kind) => kind switch
    {
        ScriptTriggerKind.Startup => "onstart",
        ScriptTriggerKind.Shutdown => "onstop",
        _ => "main",
    };

    private IScriptInstance? GetOrLoad(ScriptDoc doc, int gen)
    {
        lock (_gate)
        {
            // The lookup and the store are separate lock sections so that compiling happens
            // outside the lock. Loads run only on the worker thread, so the same script is never
            // compiled twice concurrently.
            if (_instances.TryGetValue(doc.Id, out var cached)) return cached;
        }
        if (!_engines.TryGetValue(doc.Language, out var engine))
        {
            _log.Warning("No engine registered for {Language} — script {Name} not run", doc.Language, doc.Name);
            return null;
        }
        try
        {
            var instance = engine.Load(doc.Source, CreateHost(doc.Name));
            lock (_gate) { if (gen == _instanceGeneration) _instances[doc.Id] = instance; }
            return instance;
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Failed to load script {Name} ({Language})", doc.Name, doc.Language);
            return null;
        }
    }
}

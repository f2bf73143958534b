using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using Airlock.Lwrp;
using Airlock.Aes67;
using Airlock.AudioIo;
using Airlock.AudioDecode;
using Airlock.AudioEncode;
using Airlock.Decode;
using Airlock.Encode;
using Airlock.Engine;
using Airlock.Scripting;
using LiteDB;
using Microsoft.Extensions.Hosting;

namespace Airlock.Control;

/// <summary>
/// Owns all channel runtimes: bootstrap from the database, lifecycle (create / enable / disable / delete),
/// snapshot for the operator / REST layers. Hosted in the service.
/// </summary>
public sealed class ChannelManager : IHostedService, IDisposable
{
    private readonly Db _db;
    private readonly AuditService _audit;
    private readonly TriggerService _triggers;
    private Heartbeat? _heartbeat;
    private readonly NdiService _ndi;
    private readonly PreviewHub _preview;
    private readonly MediaTooling _media;
    private readonly AudioStreamHub _audioHub;
    private readonly AlertMailer _mailer;
    private readonly AudioIoRegistry? _audioIoRegistry;

    // Audio channels get no standalone runtime; only video channels are held here.
    private readonly Dictionary<int, ChannelRuntime> _channels = new();

    // Channel Id → its slot in the watchdog heartbeat file (stable for the process lifetime).
    private readonly Dictionary<int, int> _slotOf = new();

    public ChannelManager(Db db, AuditService audit, TriggerService triggers, NdiService ndi,
                          PreviewHub preview, MediaTooling media,
                          AudioStreamHub audioHub, AlertMailer mailer,
                          AudioIoRegistry? audioIoRegistry = null)
    {
        _db = db;
        _audit = audit;
        _triggers = triggers;
        _ndi = ndi;
        _preview = preview;
        _media = media;
        _audioHub = audioHub;
        _mailer = mailer;
        _audioIoRegistry = audioIoRegistry;
    }

    public NdiService Ndi => _ndi;
    public TriggerService Triggers => _triggers;
    public Func<int, string, IReadOnlyList<(string Severity, DateTime Raised)>, IReadOnlyList<string>>? AlarmDisplayFilter { get; set; }
    /// <summary>Supplies the machine's NDI name suffix; it is asked at the single runtime-creation
    /// point, <see cref="StartRuntime"/>.</summary>
    public Func<string>? NdiSuffixProvider { get; set; }

    public IReadOnlyDictionary<int, ChannelRuntime> Channels => _channels;
    /// <summary>
    /// Null for audio channels, disabled channels and channels refused at admission.
    /// </summary>
    public ChannelRuntime? Get(int id) => _channels.GetValueOrDefault(id);

    /// <summary>
    /// Reports Inert until StartAsync has created the heartbeat.
    /// </summary>
    public WatchdogState WatchdogState => _heartbeat?.State ?? WatchdogState.Inert;

    public void RequestFailback()
    {
        // Before StartAsync this does nothing.
        if (_heartbeat is not null) _heartbeat.FailbackRequested = true;
    }

    public Task StartAsync(CancellationToken ct)
    {
        // Ordering by id fixes the slot assignment: ids 3, 5 and 9 get slots 0, 1 and 2.
        var docs = _db.Channels.FindAll().OrderBy(d => d.Id).ToList();

        // Watchdog heartbeat file: one slot per channel, opened or created at the configured path.
        // It always has slot 0, which a channel created later takes while no other channel holds it.
        _heartbeat = Airlock.Engine.Heartbeat.CreateOrOpen(_db.GetSettings().HeartbeatPath, Math.Max(docs.Count, 1));
        // Every stored channel gets a slot, disabled and audio ones included, so a channel enabled
        // later still has its own slot.
        for (int i = 0; i < docs.Count; i++) _slotOf[docs[i].Id] = i;

        // Admission is checked incrementally against the estimated pool sizes of runtimes ADMITTED
        // THIS PASS, so channels starting together cannot over-commit the host's memory.
        long committedBytes = 0;
        long physicalBytes = MemoryAdmission.PhysicalBytes();
        // Disabled and audio channels are skipped without being charged against memory.
        foreach (var doc in docs) if (doc.Enabled && doc.Kind != ChannelKind.Audio)
        {
            long bytes = ChannelRuntime.EstimatePoolBytes(doc);
            if (!MemoryAdmission.Fits(bytes, committedBytes, physicalBytes, 0.25))
            {
                _audit.Write(doc.Id,
                    "ALARM_MEMORY_ADMISSION",
                    "system",
                    "startup",
                    $"{{\"requiredBytes\":{bytes},\"committedBytes\":{committedBytes},\"physicalBytes\":{physicalBytes}}}",
                    0,
                    0);
                // A refused channel is audited and its bytes are not added, so a later, smaller
                // channel in this pass can still be admitted.
                continue;
            }
            // Bytes are counted only after a channel is admitted.
            committedBytes += bytes;
            StartRuntime(doc);
        }
        return Task.CompletedTask;
    }

    private void StartRuntime(ChannelDoc doc)
    {
        // A channel created after startup has no slot of its own. It takes slot 0 while no other
        // channel holds it, else it writes no heartbeat.
        if (!_slotOf.TryGetValue(doc.Id, out var slotIndex))
            slotIndex = _slotOf.ContainsValue(0) ? -1 : _slotOf[doc.Id] = 0;
        var runtime = new ChannelRuntime(doc, _audit, _triggers, _db.GetSettings().ClipDirectory, _db.GetSettings().MaxDelayCapSeconds, _db, _audioIoRegistry)
        {
            AlarmDisplayFilter = AlarmDisplayFilter,
            NdiNameSuffix = NdiSuffixProvider?.Invoke() ?? "",
            HeartbeatWriter = _heartbeat is not null && slotIndex >= 0 ? (_heartbeat, slotIndex) : null,
            NdiAvailable = _ndi.Available,   // so an NDI encoder never starts without its SDK
            Preview = _preview,
            AudioHub = _audioHub,
            Mailer = _mailer,
            FfmpegPath = _media.FfmpegPath,
            // Resolve a fill id → (first file in its folder, its seconds×50 frames).
            ResolveFill = fillId => {
                // Duration is rounded up at 50 frames per second: 2.5 s gives 125 frames and 2.01
                // s gives 101. A zero or negative duration gives 0. Files are sorted so the same
                // file is picked each time; the web UI's preview.mp4 beside the upload is not the fill.
                if (string.IsNullOrEmpty(fillId)) return (null, 0);
                var fill = _db.Fills.FindById(fillId); if (fill is null) return (null, 0);
                int frames = fill.DurationSeconds > 0 ? (int)Math.Ceiling(fill.DurationSeconds * 50) : 0;
                string? file = Directory.Exists(fill.Path) ? Directory.GetFiles(fill.Path)
                    .Where(x => Path.GetFileName(x) != "preview.mp4").OrderBy(x => x).FirstOrDefault() : null;
                return (file, frames);
            },
        };
        // Late-bound so host wiring order doesn't matter (the host subscribes to the manager's events).
        runtime.NotificationRaised += (id, n) => RuntimeNotification?.Invoke(id, n);
        runtime.CensorEnqueued = (id, c) => CensorEnqueued?.Invoke(id, c);
        runtime.SlateChanged = (id, on) => SlateChanged?.Invoke(id, on);
        // The runtime is registered before Start, so Get finds it while it starts.
        _channels[doc.Id] = runtime;
        runtime.Start();
        // Runs after Start, using the current encoder list.
        runtime.EvaluateDoubleProcessing(doc, _db.VideoEncoders.FindAll());
    }

    public event Action<int, Airlock.Engine.ChannelNotification>? RuntimeNotification;
    public event Action<int, Airlock.Engine.FrameCensorCommand>? CensorEnqueued;
    public event Action<int, bool>? SlateChanged;

    /// <summary>Queue a censor command on a running channel (the lock's mirror path); no-op otherwise.</summary>
    public void EnqueueCensor(int id, Airlock.Engine.FrameCensorCommand cmd) => Get(id)?.EnqueueCensor(cmd);

    /// <summary>Show or hide a running channel's slate on its leader's behalf; no-op otherwise.</summary>
    public void SetSlateLocked(int id, bool on) => Get(id)?.SetSlateActive(on);

    /// <summary>
    /// Fill-id → (first file in the fill folder, duration in 50 fps frames). Null path/0 frames when
    /// the fill is absent.
    /// </summary>
    private (string? File, int Frames) ResolveFill(string? fillId)
    {
        if (string.IsNullOrEmpty(fillId)) return (null, 0);
        var fill = _db.Fills.FindById(fillId);
        if (fill is null) return (null, 0);
        int frames = fill.DurationSeconds > 0 ? (int)Math.Ceiling(fill.DurationSeconds * 50) : 0;
        string? file = Directory.Exists(fill.Path)
            ? Directory.GetFiles(fill.Path).FirstOrDefault()
            : null;
        return (file, frames);
    }

    private void ForwardNotification(int id, Airlock.Engine.ChannelNotification n) => RuntimeNotification?.Invoke(id, n);
    private void ForwardCensor(int id, Airlock.Engine.FrameCensorCommand c) => CensorEnqueued?.Invoke(id, c);
    private void ForwardSlate(int id, bool on) => SlateChanged?.Invoke(id, on);

    // ---------- lifecycle ----------

    public int CreateChannel(string name, ChannelKind kind)
    {
        // The next id is the highest stored id plus one, so an empty store gives 1. Deleting the
        // highest channel lets its id be issued again.
        int id = _db.Channels.FindAll().Select(c => c.Id).DefaultIfEmpty(0).Max() + 1;
        var doc = new ChannelDoc { Id = id, Name = name, Kind = kind, Enabled = true };
        _db.Channels.Insert(doc);
        // Audio channels don't get a standalone runtime.
        if (kind != ChannelKind.Audio) StartRuntime(doc);
        _audit.Write(id, "CHANNEL_CREATED", "system", "channel-manager", $"{{\"name\":{JsonSerializer.Serialize(name)},\"kind\":\"{kind}\"}}", 0, 0);
        return id;
    }

    public bool DeleteChannel(int id)
    {
        // A channel with a runtime is refused; it must be disabled or stopped first. Audio
        // channels never have a runtime, so they can be deleted directly.
        if (_channels.ContainsKey(id)) return false; // runtime must be stopped first
        bool removed = _db.Channels.Delete(id);
        if (removed) _audit.Write(id, "CHANNEL_DELETED", "system", "channel-manager", "{}", 0, 0);
        return removed;
    }

    public bool SetEnabled(int id, bool enabled)
    {
        var doc = _db.Channels.FindById(id);
        if (doc is null) return false;
        doc.Enabled = enabled;
        // The flag is persisted before the runtime changes, so a later restart or bootstrap sees
        // the same state.
        _db.Channels.Update(doc);

        if (enabled)
        {
            // An already running runtime is left as is and not restarted.
            if (doc.Kind != ChannelKind.Audio && !_channels.ContainsKey(id)) StartRuntime(doc);
        }
        else if (_channels.Remove(id, out var runtime))
        {
            runtime.Dispose();
        }

        // The audit entry is written even when the flag did not change.
        _audit.Write(id, enabled ? "CHANNEL_ENABLED" : "CHANNEL_DISABLED", "system", "channel-manager", "{}", 0, 0);
        return true;
    }

    /// <summary>Stop + dispose a channel runtime, keeping the persisted definition (so the host can
    /// rebuild from updated definitions).</summary>
    public void StopRuntime(int id)
    {
        if (_channels.Remove(id, out var runtime)) runtime.Dispose();
    }

    public bool RestartRuntime(int id)
    {
        var doc = _db.Channels.FindById(id);
        // Audio channels return false. A disabled channel returns true with its runtime stopped
        // and not restarted.
        if (doc is null || doc.Kind == ChannelKind.Audio) return false;
        StopRuntime(id);
        if (doc.Enabled) StartRuntime(doc);
        return true;
    }

    /// <summary>Rebuild every live runtime from its persisted definition — the bulk counterpart of
    /// <see cref="RestartRuntime"/>, in channel-id order.</summary>
    public void RestartAllRuntimes()
    {
        // The keys are copied because RestartRuntime changes _channels. Only channels running now
        // are rebuilt.
        foreach (var id in _channels.Keys.OrderBy(x => x).ToList()) RestartRuntime(id);
    }

    /// <summary>After a controller settings save: a runtime takes the global delay cap when it is
    /// built, so each one whose depth the new cap changes is rebuilt.</summary>
    public void RefreshConsoleRuntimePolicy()
    {
        int cap = _db.GetSettings().MaxDelayCapSeconds;
        foreach (var (id, runtime) in _channels.OrderBy(kv => kv.Key).ToList())
            if (_db.Channels.FindById(id) is { } doc && runtime.EffectiveMaxDepthSeconds != Math.Min(doc.MaxDepthSeconds, cap))
                RestartRuntime(id);
    }

    /// <summary>Live rename: persist and patch the running runtime.</summary>
    public bool SetName(int id, string name)
    {
        var doc = _db.Channels.FindById(id);
        if (doc is null) return false;
        doc.Name = name;
        _db.Channels.Update(doc);
        if (_channels.TryGetValue(id, out var rt)) rt.SetName(name);
        return true;
    }

    /// <summary>
    /// Snapshot of every channel (definition + runtime status) for the control API / operator UI.
    /// A channel without a running runtime reports its disabled status.
    /// </summary>
    public IEnumerable<object> ChannelList()
    {
        foreach (var doc in _db.Channels.FindAll().OrderBy(d => d.Id))
        {
            // This is a lazy iterator: the store is read when the caller enumerates it, not when
            // it is called.
            if (_channels.TryGetValue(doc.Id, out var rt)) yield return rt.Status();
            else yield return ChannelRuntime.DisabledStatus(doc);
        }
    }

    public Task StopAsync(CancellationToken ct)
    {
        // Runtimes are stopped but stay in the map; Dispose releases them later.
        foreach (var rt in _channels.Values) rt.Stop();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        foreach (var rt in _channels.Values) rt.Dispose();
        // The heartbeat is disposed after the runtimes that write to it.
        _heartbeat?.Dispose();
    }
}

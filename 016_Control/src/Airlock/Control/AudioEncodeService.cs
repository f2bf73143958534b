/*
 * Runs and supervises one external audio-encoder process per enabled encoder record. Enable writes
 * the child's JSON config, creates the ring at a file path, starts a feeder that pumps
 * channel-tap, NDI or capture-device audio into that ring, spawns AES67 transmit children on the
 * same ring, and launches a supervisor task. DisableAsync and ReconfigureAsync tear all of that
 * down through ShutdownAsync. The supervisor polls every 500 ms. On each pass it reads the ring
 * heartbeat and the child's status file, raises and clears alarms, pushes suppression changes, and
 * rebuilds the encoder on seat, xHE-AAC licence or source-format changes. Cues, data and
 * audio-processing settings reach a running child the same way, as control records written into
 * its ring, and all encoder entries live in one dictionary guarded by a single lock.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Airlock.AudioEncode;
using Airlock.Engine;
using Airlock.Streaming;

namespace Airlock.Control;

/// <summary>
/// Audio Encode — server side: one supervised child PROCESS per enabled audio encoder
/// (<c>Airlock.AudioEncode</c>), an in-process feeder per encoder pumping its source (channel audio tap,
/// direct NDI audio or a capture device) into the per-encoder <see cref="EncodeRing"/>, crash-restart with
/// exponential backoff, and a license watermark that recreates the encoder on a seat change.
///
/// Seat policy: every enabled encoder runs. Encoders holding a licensed audio-encoder seat run
/// un-watermarked; the rest carry the watermark. A missing seat never blocks a start.
/// </summary>
public sealed class AudioEncodeService : Microsoft.Extensions.Hosting.IHostedService, IDisposable
{
    /// <summary>
    /// Persistent store for encoder records, channel and audio-IO lookups and global settings; seat
    /// checks query it again on every supervisor tick, not only at Enable.
    /// </summary>
    private readonly Db _db;
    /// <summary>
    /// Supplies the licensed encoder seat count, the XHEAAC feature flag and the AES67 seat map;
    /// all three are re-read while children run, so licence changes take effect without restarting
    /// the service.
    /// </summary>
    private readonly LicenseService _license;
    private readonly AuditService _audit;
    private readonly AudioStreamHub _audioHub;
    private readonly Serilog.ILogger _log;
    private readonly Airlock.AudioIo.AudioIoRegistry? _audioIoRegistry; // live audio-IO owner — null → device sources fail to open

    /// <summary>Per-source audio-IO input owner (mirrors the device ingest feeders).</summary>
    private static Func<Airlock.Engine.ICaptureDevice> OpenDevice(Airlock.AudioIo.AudioIoRegistry? registry, Db db, string ioId, int offset, int channels, string owner)
        => () => registry != null
            ? (db.AudioIo.FindById(ioId) is { } audioIo
                ? registry.OpenInput(audioIo, offset, channels, owner)
                : throw new InvalidOperationException($"audio IO object '{ioId}' not found"))
            : throw new InvalidOperationException("audio IO registry unavailable");

    /// <summary>
    /// Alarm codes written into audit records and returned by ActiveAlarms; the down alarm covers a
    /// missing or heartbeat-stale child, the next two cover RTMP reconnect grace and input silence.
    /// </summary>
    public const string Alarm = "ALARM_AENCODE_DOWN";
    public const string RtmpAlarm = "ALARM_AENCODE_RTMP";
    public const string SilenceAlarm = "ALARM_AENCODE_SILENCE";
    /// <summary>High HLS failure-streak alarm.</summary>
    public const string HlsAlarm = "ALARM_AENCODE_HLS";
    /// <summary>Icecast disconnection alarm (per-sink name, reconnect grace).</summary>
    public const string IcecastAlarm = "ALARM_AENCODE_ICECAST";

    public const int MonitorKeyBase = 10000;

    /// <summary>A ring heartbeat younger than this counts as a healthy child.</summary>
    private const int HealthyHeartbeatSeconds = 3;
    /// <summary>A child without a heartbeat for longer than this is killed for restart.</summary>
    private const int StallKillSeconds = 15;
    /// <summary>RTMP output must be continuously disconnected for this long (while the child is running
    /// and outputs aren't suppressed) before ALARM_AENCODE_RTMP raises — reconnect grace. Clears as soon
    /// as the output is connected again.</summary>
    private const double RtmpDisconnectSeconds = 15;
    /// <summary>Icecast source output: same reconnect-grace shape as RTMP.</summary>
    private const double IcecastDisconnectSeconds = 15;
    /// <summary>An HLS output whose last failure has stayed newer than its last success for longer than
    /// this raises the HLS alarm. Clears as soon as a segment uploads again.</summary>
    private const double HlsFailSeconds = 30;
    /// <summary>
    /// Upper bound for the restart delay computed by BackoffSeconds: the doubling sequence 1, 2, 4,
    /// 8, 16 would reach 32 on the sixth failure and is cut to 30.
    /// </summary>
    private const int MaxBackoffSeconds = 30;

    /// <summary>
    /// Active encoders keyed by encoder id, including entries parked with ConfigError; read and
    /// written only under _lock, and an entry's presence is what makes Enable a no-op.
    /// </summary>
    private readonly Dictionary<int, Enc> _encoders;
    /// <summary>
    /// Guards _encoders, _autoCue, _ndiFormats and the per-encoder counter baselines; Enable holds
    /// it for the whole build of an entry, so two concurrent Enable calls for one id cannot both
    /// start children.
    /// </summary>
    private readonly object _lock;
    /// <summary>
    /// Created in StartAsync; every encoder's stop token is linked to it, so StopAsync's Cancel
    /// stops all supervisors at once. Null before StartAsync, in which case Enable links to
    /// CancellationToken.None.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Auto-cue state per encoder id, created lazily by EvaluateAutoCue and consulted by SendCue
    /// when a cue-in goes out.
    /// </summary>
    private readonly Dictionary<int, AutoCueTracker> _autoCue;

    // Last-known NDI sender format per encoder, so a (re)start stamps the ring with the learned
    // rate/channels instead of the 48 kHz/2ch default.
    private readonly Dictionary<int, (string Name, int SampleRate, int Channels)> _ndiFormats;

    /// <summary>
    /// Mutable per-encoder runtime record touched by the supervisor task, feeder callbacks and API
    /// callers, hence the volatile flags; each alarm flag has a companion since-time.
    /// </summary>
    private sealed class Enc
    {
        public required int Id;
        public required string Name;
        /// <summary>
        /// Linked to the service token; cancelling it ends the supervisor loop and is the first
        /// step of ShutdownAsync.
        /// </summary>
        public required CancellationTokenSource Stop;
        /// <summary>
        /// The supervisor task; stays Task.CompletedTask for config-error entries, which never
        /// start one.
        /// </summary>
        public required Task Monitor;

        // starts down until the child's first heartbeat
        public volatile bool DownAlarm = true;
        /// <summary>
        /// Set at construction so a new encoder reports down since its Enable time; RaiseDown only
        /// records a new time after the alarm has been cleared.
        /// </summary>
        public DateTime? DownSinceUtc = DateTime.UtcNow;
        /// <summary>
        /// Each flag pairs with the since-time below it; the Raise and Clear helpers change both
        /// together and write one audit record per transition.
        /// </summary>
        public volatile bool RtmpAlarmRaised;
        public DateTime? RtmpSinceUtc;
        public volatile bool SilenceRaised;
        public DateTime? SilenceSinceUtc;
        /// <summary>HLS segment uploads: raised when the most recent failure is newer than the last
        /// success and that has persisted for HlsFailSeconds (reconnect grace) while not suppressed.</summary>
        public volatile bool HlsAlarmRaised;
        public DateTime? HlsSinceUtc;
        public volatile bool IcecastAlarmRaised;
        public DateTime? IcecastSinceUtc;
        /// <summary>Per-RTMP-sink unchanged-!Connected since (reconnect grace).</summary>
        public readonly Dictionary<string, DateTime> RtmpDisconnectedSince = new();
        /// <summary>Per-HLS-output: when a failure streak began (no success since), for the HLS alarm.</summary>
        public readonly Dictionary<string, DateTime> HlsFailingSince = new();
        /// <summary>Per-Icecast-sink unchanged-!Connected since (reconnect grace, mirrors RTMP).</summary>
        public readonly Dictionary<string, DateTime> IcecastDisconnectedSince = new();
        /// <summary>
        /// Tap feeder for the "channel" source kind; at most one of the three feeder fields is set,
        /// and the status code takes whichever is non-null.
        /// </summary>
        public AudioEncodeFeeder? Feeder;
        /// <summary>Direct NDI audio source — set instead of Feeder when the
        /// encoder's source is an NDI cable; the SAME ring, drained by the SAME supervisor.</summary>
        public AudioNdiFeeder? NdiFeeder;
        /// <summary>Direct SDI/AES/ASIO/wasapi/dante capture source —
        /// set instead of Feeder/NdiFeeder when the encoder captures an input device directly.</summary>
        public AudioDeviceFeeder? DeviceFeeder;
        /// <summary>
        /// Silence detector and meter, fed blocks by the Push callback and also polled each
        /// supervisor tick through PumpStall.
        /// </summary>
        public AudioEncodeMonitor? Monitoring;
        /// <summary>
        /// Current encoder child, null between an exit and the next spawn; written by the
        /// supervisor and read by Running, Status and ShutdownAsync.
        /// </summary>
        public volatile Process? Process;
        /// <summary>
        /// Counts child exits, not spawn failures; ResetStats sets it back to zero.
        /// </summary>
        public int Restarts;
        /// <summary>
        /// Text for the last exit or spawn failure, shown in Status.
        /// </summary>
        public string? LastExit;
        /// <summary>Last non-empty stderr line from the child — surfaced in the status so an operator
        /// sees why the child failed.</summary>
        public volatile string? LastError;
        /// <summary>
        /// Ring at RingPath shared by the feeder, the encoder child and the AES67 children; null
        /// only for config-error entries, which is how SendCue, SendData and PushAudioProcessing
        /// detect that no child exists.
        /// </summary>
        public EncodeRing? Ring;
        /// <summary>
        /// Decided once in Enable from the seat set; the supervisor compares it with Seated each
        /// tick and rebuilds the encoder on mismatch.
        /// </summary>
        public bool Watermarked;
        public bool XheLicensed; // xHE-AAC feature snapshot at start — a feature change reconfigures
        /// <summary>
        /// Whether the config has an xHE-AAC rendition; only such encoders are rebuilt when the
        /// XHEAAC feature flips.
        /// </summary>
        public bool UsesXhe;
        /// <summary>
        /// These values are also written into the child config and each AES67 TX config, so they
        /// describe what every ring consumer was started for.
        /// </summary>
        public int StampedSampleRate; // source format the child was started with — a mismatch = reconfigure
        public int StampedChannels;
        /// <summary>
        /// Last suppression state handed to the child, in the config at start and later as control
        /// records; also the fallback when the child's status carries no Suppressed value.
        /// </summary>
        public bool LastSentSuppress;
        /// <summary>
        /// Most recent parsed status file; kept when a later read fails, so alarms and Status use
        /// the last good snapshot.
        /// </summary>
        public volatile Airlock.AudioEncode.EncoderStatus? LastStatus;
        /// <summary>Counter values displayed as zero after ResetStats(); we expose the difference to the UI.</summary>
        public Dictionary<string, long>? StatsBaseline;
        /// <summary>
        /// Per-output counter baseline keyed by output name, applied by Status alongside
        /// StatsBaseline.
        /// </summary>
        public Dictionary<string, CounterReset.OutputCounters>? OutputBaseline;
        /// <summary>
        /// Set when Enable refused the config or the child exited with code 3; no child is started
        /// again until a reconfigure rebuilds the entry.
        /// </summary>
        public bool ConfigError;
        /// <summary>AES67 TX children, one per enabled destination, reading the same ring.</summary>
        public readonly List<Aes67TxChild> Aes67 = new();
    }

    /// <summary>One AES67 TX child per configured destination. `Process` is `volatile` because the
    /// supervisor polls it while the control plane kills it during ShutdownAsync.</summary>
    private sealed class Aes67TxChild
    {
        /// <summary>
        /// Position among the enabled AES67 outputs; used in file names, the session id and seat
        /// lookups.
        /// </summary>
        public required int Index;
        public required Airlock.AudioEncode.Aes67OutputConfig Cfg;
        public volatile Process? Process;
        /// <summary>
        /// Environment.TickCount64 of the last spawn attempt; neither a respawn nor a watermark
        /// kill happens within 5 s of it.
        /// </summary>
        public long LastStartTick;
        public int Restarts;
        public volatile string? LastExit;
        /// <summary>
        /// Set when the TX child exits with code 3; the supervisor then leaves it down and
        /// MergeAes67Outputs reports ConfigError.
        /// </summary>
        public bool ConfigError;
        /// <summary>
        /// Watermark flag written into the child's config at spawn; when the wanted value differs,
        /// the supervisor kills and respawns the child.
        /// </summary>
        public bool LastWatermarked;
    }

    // System.Text.Json treats properties as case-SENSITIVE by default and EncoderStatus is PascalCase —
    // lowercase keys bind nothing and every field silently defaults.
    private static readonly JsonSerializerOptions StatusJson = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// AES67 status files bind case-insensitively but, unlike StatusJson, without the Web naming
    /// defaults.
    /// </summary>
    private static readonly JsonSerializerOptions Aes67StatusJson =
        new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Dependencies are only stored; nothing starts until StartAsync or Enable runs.
    /// </summary>
    public AudioEncodeService(Db db, LicenseService license, AuditService audit,
                              AudioStreamHub audioHub, Serilog.ILogger log,
                              Airlock.AudioIo.AudioIoRegistry? audioIoRegistry = null)
    {
        _db = db; _license = license; _audit = audit; _audioHub = audioHub; _log = log;
        _audioIoRegistry = audioIoRegistry;
        _encoders = new Dictionary<int, Enc>();
        _lock = new object();
        _autoCue = new Dictionary<int, AutoCueTracker>();
        _ndiFormats = new Dictionary<int, (string Name, int SampleRate, int Channels)>();
    }

    /// <summary>When true, the encoder children's outputs are suppressed; the supervisor pushes every
    /// change to the running children.</summary>
    public Func<bool>? SuppressOutputs { get; set; }

    /// <summary>A supervised child's lifecycle state changed: "Running" when it becomes healthy again,
    /// "Down" when the supervisor records it missing.</summary>
    public event Action<int, string>? StateChanged;

    /// <summary>A cue was sent on this audio encoder. Kind is "CueOut" / "CueIn".</summary>
    public event Action<int, string>? CueFired;

    /// <summary>
    /// Wraps StateChanged so a throwing subscriber cannot break the supervisor loop that calls it.
    /// </summary>
    private void EmitState(int id, string state)
    {
        try { StateChanged?.Invoke(id, state); }
        catch { /* best-effort fan-out */ }
    }

    /// <summary>Directory holding each encoder's config, ring and status files.</summary>
    internal static string BaseDir => "audioencode";

    /// <summary>
    /// Paths are made absolute against the process's current directory, so the children receive
    /// full paths in their arguments; for id 3 the files are enc3.json, enc3.ring and
    /// enc3.status.json.
    /// </summary>
    private static string ConfigPath(int id) => Path.GetFullPath(Path.Combine(BaseDir, $"enc{id}.json"));
    private static string RingPath(int id) => Path.GetFullPath(Path.Combine(BaseDir, $"enc{id}.ring"));
    private static string StatusPath(int id) => Path.GetFullPath(Path.Combine(BaseDir, $"enc{id}.status.json"));
    /// <summary>
    /// AES67 files add the output index: encoder 3, output 1 gives enc3-aes67-1.json and
    /// enc3-aes67-1.status.json.
    /// </summary>
    private static string Aes67ConfigPath(int id, int i) => Path.GetFullPath(Path.Combine(BaseDir, $"enc{id}-aes67-{i}.json"));
    private static string Aes67StatusPath(int id, int i) => Path.GetFullPath(Path.Combine(BaseDir, $"enc{id}-aes67-{i}.status.json"));
    /// <summary>
    /// The channel tap lives under a separate audio directory, e.g. channel 2 gives audio/ch2.tap,
    /// read by AudioEncodeFeeder.
    /// </summary>
    private static string TapPath(int ch) => Path.GetFullPath(Path.Combine("audio", $"ch{ch}.tap"));

    /// <summary>Resets displayed counters (and the restart count) to zero by recording a baseline of the
    /// child's current values.</summary>
    public bool ResetStats(int id)
    {
        // Both baselines are set under the lock; Status copies them under the same lock, so it
        // never pairs a new stats baseline with an old output baseline.
        lock (_lock)
        {
            if (!_encoders.TryGetValue(id, out var enc)) return false;
            enc.Restarts = 0;
            // Snapshots the counters from the last status; Status later subtracts them through
            // CounterReset.Apply.
            enc.StatsBaseline = CounterReset.Snapshot(enc.LastStatus);
            enc.OutputBaseline = CounterReset.SnapshotOutputs(enc.LastStatus?.Outputs);
            return true;
        }
    }

    /// <summary>Encoders holding a licensed audio-encoder seat. The seat set decides only the watermark:
    /// encoders outside it still run, watermarked.</summary>
    public IReadOnlySet<int> LicensedEncoderIds()
        => EncodeService.EffectiveSeats(
            _db.AudioEncoders.FindAll().Where(e => e.LicenseAssigned).Select(e => e.Id),
            _license.LicensedAudioEncoders);

    /// <summary>Seat usage for the UI/status: (assigned, licensed) audio encoder seats.</summary>
    public (int Used, int Licensed) SeatUsage() => (LicensedEncoderIds().Count, _license.LicensedAudioEncoders);

    /// <summary>Whether an encoder holds a licensed seat (else it runs watermarked).</summary>
    public bool Seated(int id) => LicensedEncoderIds().Contains(id);

    // ---- hosted service ----

    public Task StartAsync(CancellationToken ct)
    {
        // Each StartAsync replaces the token source; encoders started afterwards link their stop
        // tokens to this one.
        _cts = new CancellationTokenSource();
        // Every configured encoder runs — the seat set only decides the licence watermark.
        foreach (var d in _db.AudioEncoders.FindAll().Where(e => e.Enabled))
        {
            // A failure for one encoder is logged and the loop continues, so one bad record cannot
            // keep the others from starting.
            try { Enable(d.Id); }
            catch (Exception ex) { _log.Warning(ex, "Audio encoder start failed for {Id}", d.Id); }
        }
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken ct)
    {
        // Cancelling first stops every supervisor loop through the linked tokens; each encoder is
        // then shut down in turn.
        _cts?.Cancel();
        List<int> ids;
        // Ids are copied under the lock because DisableAsync removes entries while the loop runs.
        lock (_lock) ids = _encoders.Keys.ToList();
        foreach (var id in ids) await DisableAsync(id);
    }

    // ---- enable / disable / (re)configure ----

    /// <summary>Starts a supervised child for an enabled audio source encoder. No-op when active.</summary>
    public void Enable(int id)
    {
        // Database reads and the seat check run before the lock is taken; an unknown id throws,
        // and StartAsync logs that per encoder.
        var doc = _db.AudioEncoders.FindById(id) ?? throw new InvalidOperationException($"unknown audio encoder {id}");
        // Watermark decision: an encoder not holding a licensed seat still runs, watermarked.
        var licensedIds = LicensedEncoderIds();
        bool licensed = licensedIds.Contains(id);
        bool watermarked = !licensed;

        lock (_lock)
        {
            // An existing entry, healthy or parked as a config error, makes this a no-op;
            // ReconfigureAsync removes it first to force a rebuild.
            if (_encoders.ContainsKey(id)) return;

            // A record without config starts from defaults; Normalize runs before any field is
            // read.
            var cfg = doc.Config ?? new AudioEncoderConfig();
            cfg.Normalize();
            // Each encoder gets its own source so DisableAsync can stop one encoder without
            // touching the others.
            var stop = CancellationTokenSource.CreateLinkedTokenSource(_cts?.Token ?? CancellationToken.None);
            var xheLicensed = _license.HasFeature("XHEAAC");

            // xHE-AAC licence gate (AUDIO_ENCODE_PLAN §8): present rendition without the feature →
            // don't start, surfaced as a config error, no crash loop.
            if (cfg.UsesXheAac() && !xheLicensed)
            {
                _log.Warning("Audio encoder {Id} ({Name}): xHE-AAC rendition present but the XHEAAC feature is not licensed — not starting", id, doc.Name);
                _audit.Write(0, "AENCODE_XHE_UNLICENSED", "system", "audio-encode-service", $"{{\"encoder\":{id},\"name\":{JsonSerializer.Serialize(doc.Name)}}}");
                // Config-error entries are still stored so Status and Enable see the encoder as
                // active; they carry no ring, feeder or supervisor.
                _encoders[id] = new Enc { Id = id, Name = doc.Name, Stop = stop, Monitor = Task.CompletedTask,
                    ConfigError = true, Watermarked = watermarked, XheLicensed = xheLicensed,
                    LastExit = "config error: xHE-AAC rendition present but XHEAAC not licensed" };
            }
            // Source kind gate: "channel" = audio tap, "ndi" = direct NDI
            // audio, "device" = direct capture input; anything else is refused.
            else if (cfg.SourceKind is not ("channel" or "ndi" or "device"))
            {
                _log.Warning("Audio encoder {Id} ({Name}): sourceKind '{Kind}' is not supported — not starting", id, doc.Name, cfg.SourceKind);
                _audit.Write(0, "AENCODE_SOURCE_UNSUPPORTED", "system", "audio-encode-service", $"{{\"encoder\":{id},\"name\":{JsonSerializer.Serialize(doc.Name)},\"sourceKind\":\"{cfg.SourceKind}\"}}");
                // Same parked shape as the xHE-AAC case; the audit record echoes the refused kind.
                _encoders[id] = new Enc { Id = id, Name = doc.Name, Stop = stop, Monitor = Task.CompletedTask,
                    ConfigError = true, Watermarked = watermarked, XheLicensed = xheLicensed,
                    LastExit = $"config error: sourceKind '{cfg.SourceKind}' unsupported" };
            }
            else
            {
                // Source format for the ring stamp + child defaults: NDI takes the rate/channels the
                // sender advertises (learned by the feeder; 48 kHz/2ch until learned).
                var ndiName = cfg.SourceKind == "ndi" ? cfg.NdiSourceName : null;
                // The chosen rate and channel count size the ring, go into the child config, and
                // become the stamp that the supervisor compares against.
                int sourceSampleRate, channels;
                if (cfg.SourceKind == "ndi")
                {
                    // A learned NDI format is used only if it came from the same sender name;
                    // after the source name changes, 48000 Hz and 2 channels apply until the
                    // feeder reports again.
                    if (_ndiFormats.TryGetValue(id, out var fmt) && fmt.Name == ndiName)
                        (sourceSampleRate, channels) = (fmt.SampleRate, fmt.Channels);
                    else
                        (sourceSampleRate, channels) = (48_000, 2);
                }
                else if (cfg.SourceKind == "device")
                {
                    // Device sources take the rate from the audio-IO record (48000 if absent) but
                    // the channel count from the encoder config, since OpenDevice opens that many
                    // channels starting at DeviceChannelOffset.
                    sourceSampleRate = _db.AudioIo.FindById(cfg.AudioIoId)?.SampleRate ?? 48_000;
                    channels = cfg.Channels;
                }
                else
                {
                    // Tap sources follow the source channel's audio settings; a missing channel
                    // record gives 48000 Hz stereo.
                    var sourceCh = _db.Channels.FindById(cfg.SourceChannel);
                    sourceSampleRate = sourceCh?.Audio.SampleRate ?? 48_000;
                    channels = sourceCh?.Audio.Channels ?? 2;
                }

                // These four values are set before Save, so the child starts with the watermark,
                // suppression and source format decided here.
                cfg.Watermarked = watermarked;
                cfg.SuppressOutputs = SuppressOutputs?.Invoke() == true;
                cfg.SourceSampleRate = sourceSampleRate;
                cfg.SourceChannels = channels;

                // write the child's config + size the ring
                Directory.CreateDirectory(BaseDir);
                // The config file exists before the child does; StartChild later passes its path.
                cfg.Save(ConfigPath(id));
                // Removing an old status file keeps the supervisor from reading the previous
                // child's state as current.
                try { File.Delete(StatusPath(id)); } catch { /* stale/absent */ }

                // The fourth argument scales with the channel count: stereo gives 2 × 4096 × 4 =
                // 32768, eight channels 131072.
                var ring = EncodeRing.Create(RingPath(id), id, 0, channels * 4096 * 4, 8);

                var enc = new Enc
                {
                    Id = id, Name = doc.Name, Stop = stop, Monitor = Task.CompletedTask, Ring = ring,
                    Watermarked = watermarked, XheLicensed = xheLicensed, UsesXhe = cfg.UsesXheAac(),
                    StampedSampleRate = sourceSampleRate, StampedChannels = channels,
                    LastSentSuppress = cfg.SuppressOutputs,
                    // silence detection rides along on the fed audio
                    Monitoring = new AudioEncodeMonitor(_audioHub, id,
                        cfg.SilenceDetectEnabled, cfg.SilenceThresholdDbFs, cfg.SilenceHoldSeconds,
                        cfg.SilenceHysteresisDb, cfg.SilenceRestoreSeconds, _log)
                };

                // Shared callback for all three feeder kinds: each block goes to the detector
                // along with the current down state, and any returned transition becomes an alarm
                // change. Only frames × channels samples are passed, e.g. 480 stereo frames gives
                // 960 floats, so any spare tail of the block is ignored.
                void Push(float[] block, int frames, int ch, int rate)
                    => OnSilenceTransition(enc, enc.Monitoring!.Push(Environment.TickCount64,
                        block.AsSpan(0, frames * ch), frames, ch, rate, enc.DownAlarm));

                if (cfg.SourceKind == "ndi")
                {
                    // Direct NDI audio source — same ring + detector plumbing as a tap feed. The
                    // format callback records the sender's real rate/channels for the next start.
                    var sourceName = cfg.NdiSourceName;
                    // The format callback stores the sender's rate and channels under the lock for
                    // the next Enable; the supervisor notices the feeder's changed format and
                    // triggers that Enable through a reconfigure.
                    var ndiFeeder = new AudioNdiFeeder(sourceName, ring, sourceSampleRate, channels, _log,
                        (r, c) =>
                        {
                            lock (_lock) _ndiFormats[id] = (sourceName, r, c);
                        },
                        Push);
                    ndiFeeder.Start();
                    enc.NdiFeeder = ndiFeeder;
                }
                else if (cfg.SourceKind == "device")
                {
                    // SDI/AES/ASIO/wasapi/dante capture source: same
                    // ring+detector plumbing as the tap/NDI feeders.
                    var dev = cfg.AudioIoId;
                    var off = cfg.DeviceChannelOffset;
                    // Identifies this encoder as the owner when the registry opens the input.
                    var label = $"audio encoder {id} ({doc.Name})";
                    // The device opens through the OpenDevice factory, so a missing registry or
                    // audio-IO record surfaces when the feeder calls it, not here.
                    var deviceFeeder = new AudioDeviceFeeder(
                        OpenDevice(_audioIoRegistry, _db, dev, off, channels, label),
                        ring, sourceSampleRate, channels, _log, Push);
                    deviceFeeder.Start();
                    enc.DeviceFeeder = deviceFeeder;
                }
                else
                {
                    // Reads the source channel's tap file and writes into the same ring.
                    var feeder = new AudioEncodeFeeder(TapPath(cfg.SourceChannel), ring, _log, Push);
                    feeder.Start();
                    enc.Feeder = feeder;
                }

                // PTP→ST2110 outputs (AES67 Phase B): one supervised TX child per enabled destination reads
                // the SAME ring the core feeds. No encode config — just the destination + clock.
                int aesIndex = 0;
                foreach (var o in cfg.Aes67.Where(o => o.Enabled))
                {
                    var tx = new Aes67TxChild { Index = aesIndex++, Cfg = o };
                    enc.Aes67.Add(tx);
                    // A spawn failure is recorded on the TX row but does not stop the encoder
                    // itself from starting.
                    try { StartAes67TxChild(enc, tx); }
                    catch (Exception ex)
                    {
                        tx.LastExit = "spawn failed: " + ex.Message;
                        _log.Error(ex, "AES67 TX child spawn failed for encoder {Id} output {Ix}", id, tx.Index);
                    }
                }

                // The supervisor starts last, after the ring, feeders and AES67 children exist,
                // and the entry is published in the same lock hold.
                enc.Monitor = Task.Run(() => SuperviseAsync(enc, stop.Token));
                _encoders[id] = enc;
            }
        }

        // Written after the lock is released; the config-error branches reach it too, so an
        // AENCODE_ENABLED record follows their refusal record.
        _audit.Write(0, "AENCODE_ENABLED", "system", "audio-encode-service",
            $"{{\"encoder\":{id},\"name\":{JsonSerializer.Serialize(doc.Name)},\"watermarked\":{watermarked.ToString().ToLowerInvariant()}}}");
    }

    /// <summary>Stops and removes an encoder's child, feeders and alarms. No-op when not active.</summary>
    public async Task DisableAsync(int id)
    {
        Enc? enc;
        lock (_lock)
        {
            // Removal happens first, under the lock, so a concurrent Enable or API call already
            // sees the encoder as gone while shutdown is still in progress.
            if (!_encoders.Remove(id, out enc)) return;
        }
        await ShutdownAsync(enc);
        _audit.Write(0, "AENCODE_DISABLED", "system", "audio-encode-service", $"{{\"encoder\":{id},\"name\":{JsonSerializer.Serialize(enc.Name)}}}");
    }

    /// <summary>Restarts an active encoder with its current stored configuration.</summary>
    public async Task ReconfigureAsync(int id)
    {
        bool active;
        // Encoders that are not active are left alone, so reconfiguring one does not start it.
        lock (_lock) active = _encoders.ContainsKey(id);
        if (!active) return;
        _audit.Write(0, "AENCODE_RECONFIGURED", "system", "audio-encode-service", $"{{\"encoder\":{id}}}");
        // Disable runs to completion, disposing the old ring and feeders, before Enable creates
        // them again at the same paths.
        await DisableAsync(id);
        Enable(id);
    }

    public bool Running(int id)
    {
        Enc? enc;
        lock (_lock) _encoders.TryGetValue(id, out enc);
        // Reads the volatile process reference once, so the null check and HasExited use the same
        // object.
        var proc = enc?.Process;
        return proc != null && !proc.HasExited;
    }

    public bool SourceReceiving(int id)
    {
        Enc? enc;
        lock (_lock) _encoders.TryGetValue(id, out enc);
        // Only one feeder is set per encoder, so the chain returns that feeder's Receiving;
        // config-error and unknown encoders report false.
        return enc?.Feeder?.Receiving ?? enc?.NdiFeeder?.Receiving ?? enc?.DeviceFeeder?.Receiving ?? false;
    }

    public AudioMeter? MeterFor(int id)
    {
        Enc? enc;
        lock (_lock) _encoders.TryGetValue(id, out enc);
        // The meter comes from the silence monitor; null for unknown and config-error encoders.
        if (enc == null) return null;
        return enc.Monitoring?.Meter;
    }

    public AudioEncoderLoudness? LoudnessFor(int id)
    {
        Enc? enc;
        lock (_lock) _encoders.TryGetValue(id, out enc);
        var loudness = enc?.LastStatus?.Loudness;
        // Null until the child has written a status that carries loudness data.
        if (loudness is null) return null;
        return new AudioEncoderLoudness(loudness.IntegratedLufs, loudness.GainReductionDb, loudness.AudioProcGainReductionDb);
    }

    public AudioEncoderStatus Status(int id)
    {
        Enc? enc;
        lock (_lock) _encoders.TryGetValue(id, out enc);
        // Unknown encoders still get an answer: not active, not running, watermark from the
        // current seat set and suppression from the live flag.
        if (enc == null)
        {
            return new AudioEncoderStatus(false, false, null, 0, !Seated(id), SuppressOutputs?.Invoke() ?? false,
                null, Array.Empty<OutputMonitoringStatus>(), false, null, false, null, null, null, null,
                false, false, null, false, null, false, null);
        }

        var proc = enc.Process;
        bool running = proc != null && !proc.HasExited;
        Dictionary<string, CounterReset.OutputCounters>? outputBaseline;
        Dictionary<string, long>? statsBaseline;
        // Baselines are copied under the lock because ResetStats replaces them; the status itself
        // comes from a volatile field.
        lock (_lock)
        {
            outputBaseline = enc.OutputBaseline;
            statsBaseline = enc.StatsBaseline;
        }

        // Counters are shown relative to the last ResetStats; with no baselines the status passes
        // through unchanged.
        var applied = CounterReset.Apply(enc.LastStatus, statsBaseline);
        Airlock.AudioEncode.EncoderStatus? status;
        if (applied is null || outputBaseline == null)
        {
            status = applied;
        }
        else
        {
            // Output counters need a second pass; the copy carries over the listed top-level
            // fields with adjusted outputs.
            status = new Airlock.AudioEncode.EncoderStatus
            {
                UpdatedUtc = applied.UpdatedUtc,
                Running = applied.Running,
                Suppressed = applied.Suppressed,
                Watermarked = applied.Watermarked,
                Loudness = applied.Loudness,
                LastCue = applied.LastCue,
                Outputs = CounterReset.ApplyOutputs(applied.Outputs, outputBaseline).ToList(),
            };
        }

        var loudness = status?.Loudness;
        var loudnessView = loudness is not null
            ? new AudioEncoderLoudness(loudness.IntegratedLufs, loudness.GainReductionDb, loudness.AudioProcGainReductionDb)
            : null;
        bool receiving = enc.Feeder?.Receiving ?? enc.NdiFeeder?.Receiving ?? enc.DeviceFeeder?.Receiving ?? false;

        // The PID is reported only while the process is alive; suppression prefers what the child
        // last reported over what was last sent.
        return new AudioEncoderStatus(true, running, running ? proc!.Id : (int?)null, enc.Restarts, enc.Watermarked,
            status?.Suppressed ?? enc.LastSentSuppress, loudnessView,
            MergeAes67Outputs(enc, status?.Outputs ?? new List<OutputMonitoringStatus>()),
            enc.DownAlarm, enc.DownSinceUtc, enc.RtmpAlarmRaised, enc.RtmpSinceUtc, enc.LastExit, enc.LastError,
            status?.LastCue, receiving, enc.SilenceRaised, enc.SilenceSinceUtc, enc.HlsAlarmRaised, enc.HlsSinceUtc,
            enc.IcecastAlarmRaised, enc.IcecastSinceUtc);
    }

    /// <summary>Appends one output row per AES67 TX child (read from its status file) to the child's outputs.</summary>
    private IReadOnlyList<OutputMonitoringStatus> MergeAes67Outputs(Enc enc, IReadOnlyList<OutputMonitoringStatus> fromChild)
    {
        // Without AES67 outputs the child's list is returned as is.
        if (enc.Aes67.Count == 0) return fromChild;
        var merged = new List<OutputMonitoringStatus>(fromChild);
        foreach (var tx in enc.Aes67)
        {
            Airlock.Aes67.Aes67Status? txStatus = null;
            try
            {
                var path = Aes67StatusPath(enc.Id, tx.Index);
                // A missing or half-written status file leaves txStatus null, which shows as
                // Starting for a live process.
                if (File.Exists(path))
                    txStatus = JsonSerializer.Deserialize<Airlock.Aes67.Aes67Status>(File.ReadAllText(path), Aes67StatusJson);
            }
            catch { /* torn/absent status */ }

            // A TX status counts only if the child says it is running and wrote within the last 5
            // s.
            bool fresh = txStatus is not null && txStatus.Running && DateTime.UtcNow - txStatus.UpdatedUtc < TimeSpan.FromSeconds(5);
            // Any encoding other than L16 is counted as 24-bit.
            int bits = tx.Cfg.Encoding == "L16" ? 16 : 24;
            var txProc = tx.Process;
            // Precedence: config error, then dead process, then stale status, then the child's own
            // state with the PTP clock appended, e.g. "Sending · PTP locked".
            string state = tx.ConfigError ? "ConfigError"
                : txProc == null || txProc.HasExited ? "Down"
                : !fresh ? "Starting"
                : txStatus!.Clock == "locked" ? txStatus.State + " · PTP locked"
                : txStatus.Clock == "syncing" ? txStatus.State + " · PTP syncing"
                : txStatus.State;

            merged.Add(new OutputMonitoringStatus
            {
                Kind = "aes67",
                Name = tx.Cfg.Name.Length > 0 ? tx.Cfg.Name : $"{tx.Cfg.Address}:{tx.Cfg.Port}",
                State = state,
                Connected = fresh && txStatus!.State == "Sending",
                BitrateKbps = 48 * bits * tx.Cfg.Channels,
                LastError = txStatus?.LastError ?? tx.LastExit,
                Reconnects = tx.Restarts,
            });
        }
        return merged;
    }

    /// <summary>All raised alarms across encoders: (encoder id, name, alarm, since).</summary>
    public IReadOnlyList<(int Id, string Name, string Alarm, DateTime SinceUtc)> ActiveAlarms()
    {
        var alarms = new List<(int Id, string Name, string Alarm, DateTime SinceUtc)>();
        lock (_lock)
        {
            // Ordered by encoder id and, within an encoder, down, RTMP, HLS, Icecast, silence; a
            // raised alarm without a since-time falls back to now.
            foreach (var enc in _encoders.Values.OrderBy(e => e.Id))
            {
                if (enc.DownAlarm) alarms.Add((enc.Id, enc.Name, Alarm, enc.DownSinceUtc ?? DateTime.UtcNow));
                if (enc.RtmpAlarmRaised) alarms.Add((enc.Id, enc.Name, RtmpAlarm, enc.RtmpSinceUtc ?? DateTime.UtcNow));
                if (enc.HlsAlarmRaised) alarms.Add((enc.Id, enc.Name, HlsAlarm, enc.HlsSinceUtc ?? DateTime.UtcNow));
                if (enc.IcecastAlarmRaised) alarms.Add((enc.Id, enc.Name, IcecastAlarm, enc.IcecastSinceUtc ?? DateTime.UtcNow));
                if (enc.SilenceRaised) alarms.Add((enc.Id, enc.Name, SilenceAlarm, enc.SilenceSinceUtc ?? DateTime.UtcNow));
            }
        }
        return alarms;
    }

    // ---- supervision ----

    private async Task SuperviseAsync(Enc enc, CancellationToken ct)
    {
        // Reset only when a child reaches a fresh heartbeat, so a child that keeps crashing before
        // its first heartbeat backs off 1, 2, 4, 8, 16 and then 30 s.
        int consecutiveFailures = 0;
        // Usually a no-op, since new entries start with the down alarm set; it makes sure the
        // alarm is up before the first child spawns.
        RaiseDown(enc);
        while (!ct.IsCancellationRequested)
        {
            Process proc;
            // Spawn failures, such as a missing assembly, back off without counting as restarts.
            try { proc = StartChild(enc); }
            catch (Exception ex)
            {
                enc.LastExit = "spawn failed: " + ex.Message;
                _log.Error(ex, "Audio encode child spawn failed for encoder {Id}", enc.Id);
                await Backoff(++consecutiveFailures, ct);
                continue;
            }

            enc.Process = proc;
            _log.Information("Audio encode child started for encoder {Id} (pid {Pid})", enc.Id, proc.Id);
            bool healthy = false;
            // Stall timing starts at spawn, so a child that never writes a heartbeat is killed
            // after StallKillSeconds.
            long staleSinceMs = Environment.TickCount64;

            while (!proc.HasExited && !ct.IsCancellationRequested)
            {
                long heartbeat = enc.Ring!.ConsumerHeartbeatUtcTicks;
                // Zero means no heartbeat written yet; otherwise it must be under 3 s old, e.g.
                // 2.5 s counts as fresh and 3.2 s does not.
                bool fresh = heartbeat != 0
                    && (DateTime.UtcNow - new DateTime(heartbeat, DateTimeKind.Utc)).TotalSeconds < HealthyHeartbeatSeconds;
                if (fresh)
                {
                    // Every fresh heartbeat restarts the stall clock.
                    staleSinceMs = Environment.TickCount64;
                    if (!healthy)
                    {
                        // On the first healthy heartbeat the down alarm clears, the failure streak
                        // resets and Running is emitted once; later fresh heartbeats change
                        // nothing.
                        healthy = true;
                        consecutiveFailures = 0;
                        ClearDown(enc);
                        _audit.Write(0, "AENCODE_HEALTHY", "system", "audio-encode-service",
                            $"{{\"encoder\":{enc.Id},\"name\":{JsonSerializer.Serialize(enc.Name)},\"pid\":{proc.Id},\"restarts\":{enc.Restarts}}}");
                        EmitState(enc.Id, "Running");
                    }
                }
                else
                {
                    if (healthy)
                    {
                        healthy = false;
                        // Losing health raises the down alarm, emits Down and restarts the stall
                        // clock, so the 15 s kill window counts from the loss.
                        staleSinceMs = Environment.TickCount64;
                        RaiseDown(enc);
                        EmitState(enc.Id, "Down");
                    }
                    // After 15 s without a fresh heartbeat the process tree is killed and the exit
                    // handling below restarts it.
                    if (Environment.TickCount64 - staleSinceMs > StallKillSeconds * 1000L)
                    {
                        _log.Warning("Audio encode child for encoder {Id} stalled ({Secs}s without heartbeat) — killing for restart", enc.Id, StallKillSeconds);
                        try { proc.Kill(true); } catch { /* already gone */ }
                        break;
                    }
                }

                // An absent or unreadable status file keeps the previous LastStatus.
                var status = ReadStatusFile(enc.Id);
                if (status is not null) enc.LastStatus = status;
                // Alarm rules prefer the suppression state the child reports, falling back to the
                // last value sent.
                bool suppressed = enc.LastStatus?.Suppressed ?? enc.LastSentSuppress;

                // Each rule updates its tracking dictionary in place and returns the wanted alarm
                // state; the flag flips only on a change, so audit records appear once per
                // transition.
                bool rtmp = RtmpAlarmRule(enc.LastStatus?.Outputs, DateTime.UtcNow, suppressed, enc.RtmpDisconnectedSince, RtmpDisconnectSeconds);
                if (rtmp && !enc.RtmpAlarmRaised) RaiseRtmp(enc);
                else if (!rtmp && enc.RtmpAlarmRaised) ClearRtmp(enc);

                bool icecast = IcecastAlarmRule(enc.LastStatus?.Outputs, DateTime.UtcNow, suppressed, enc.IcecastDisconnectedSince, IcecastDisconnectSeconds);
                if (icecast && !enc.IcecastAlarmRaised) RaiseIcecast(enc);
                else if (!icecast && enc.IcecastAlarmRaised) ClearIcecast(enc);

                bool hls = HlsAlarmRule(enc.LastStatus?.Outputs, DateTime.UtcNow, suppressed, enc.HlsFailingSince, HlsFailSeconds);
                if (hls && !enc.HlsAlarmRaised) RaiseHls(enc);
                else if (!hls && enc.HlsAlarmRaised) ClearHls(enc);

                // Watermarked must equal "not seated"; a mismatch means a seat was granted or
                // lost. The reconfigure rebuilds the entry, so this supervisor returns at once and
                // the resulting shutdown kills its child.
                if (!Seated(enc.Id) != enc.Watermarked)
                {
                    _log.Information("Audio encoder {Id}: licence seat change (watermark {State}), reconfiguring", enc.Id, enc.Watermarked ? "off" : "ON");
                    // Not awaited, because the shutdown inside ReconfigureAsync waits for this
                    // very task, which finishes with the return below; failures are only logged.
                    _ = ReconfigureAsync(enc.Id).ContinueWith(
                        t => _log.Error(t.Exception, "Audio encoder {Id}: reconfigure after seat change failed", enc.Id),
                        TaskContinuationOptions.OnlyOnFaulted);
                    return;
                }
                // Only encoders with an xHE-AAC rendition react; if the feature was lost, Enable
                // parks the rebuilt entry as a config error.
                if (enc.UsesXhe && enc.XheLicensed != _license.HasFeature("XHEAAC"))
                {
                    _log.Information("Audio encoder {Id}: XHEAAC licence change, reconfiguring", enc.Id);
                    _ = ReconfigureAsync(enc.Id);
                    return;
                }

                // Device feeders are not consulted here; for tap and NDI, a learned format (rate
                // above zero) must match the stamp, e.g. a 48000/2 stamp with an NDI sender at
                // 44100/2 triggers a rebuild stamped 44100/2.
                var tapFeeder = enc.Feeder;
                var ndiFeeder = enc.NdiFeeder;
                (int Rate, int Channels) source = tapFeeder != null && tapFeeder.SampleRate > 0
                    ? (tapFeeder.SampleRate, tapFeeder.Channels)
                    : ndiFeeder != null && ndiFeeder.SampleRate > 0
                        ? (ndiFeeder.SampleRate, ndiFeeder.Channels)
                        : (0, 0);
                if ((source.Rate != 0 || source.Channels != 0)
                    && (source.Rate != enc.StampedSampleRate || source.Channels != enc.StampedChannels))
                {
                    _log.Information("Audio encoder {Id}: source format changed ({OldRate}/{OldCh} -> {NewRate}/{NewCh}), reconfiguring",
                        enc.Id, enc.StampedSampleRate, enc.StampedChannels, source.Rate, source.Channels);
                    _ = ReconfigureAsync(enc.Id);
                    return;
                }

                // Polls the detector once per tick, independently of feeder pushes, and routes any
                // transition through the same alarm handler.
                if (enc.Monitoring is { } monitoring)
                    OnSilenceTransition(enc, monitoring.PumpStall(Environment.TickCount64, enc.DownAlarm));

                // The live flag is compared with what was last sent, so a control record and an
                // audit entry go out only on change.
                bool suppress = SuppressOutputs?.Invoke() ?? false;
                if (suppress != enc.LastSentSuppress)
                {
                    PushSuppress(enc, suppress);
                    enc.LastSentSuppress = suppress;
                    _audit.Write(0, suppress ? "AENCODE_SUPPRESSED" : "AENCODE_UNSUPPRESSED", "system", "audio-encode-service",
                        $"{{\"encoder\":{enc.Id},\"name\":{JsonSerializer.Serialize(enc.Name)}}}");
                }

                // The AES67 seat map is fetched at most once per tick, and only when a live TX
                // child needs it.
                Aes67SeatMap? seats = null;
                foreach (var tx in enc.Aes67)
                {
                    var txProc = tx.Process;
                    if (txProc != null && !txProc.HasExited && !tx.ConfigError)
                    {
                        seats ??= _license.Aes67Seats();
                        // A TX child is watermarked if its encoder is, or if it lacks its own
                        // AES67 seat.
                        bool wantWatermark = enc.Watermarked || !seats.TxSeated(enc.Id, tx.Index);
                        // The 5 s guard after the last start keeps a flapping seat from killing a
                        // child repeatedly; a later tick picks up the kill in the exited branch.
                        if (wantWatermark != tx.LastWatermarked && Environment.TickCount64 - tx.LastStartTick > 5000)
                        {
                            _log.Information("AES67 send {Id}/{Ix}: seat change (watermark {Now} -> {Want}), restarting",
                                enc.Id, tx.Index, tx.LastWatermarked, wantWatermark);
                            try { txProc.Kill(true); } catch { /* already gone */ }
                        }
                    }
                    else if (txProc != null && txProc.HasExited && !tx.ConfigError && Environment.TickCount64 - tx.LastStartTick >= 5000)
                    {
                        int txExit = 0;
                        try { txExit = txProc.ExitCode; } catch { /* unavailable */ }
                        // As with the encoder child, exit code 3 is treated as a configuration
                        // error and ends respawning.
                        if (txExit == 3)
                        {
                            tx.ConfigError = true;
                        }
                        else
                        {
                            tx.Restarts++;
                            try { StartAes67TxChild(enc, tx); }
                            catch (Exception ex)
                            {
                                tx.LastExit = "respawn failed: " + ex.Message;
                                // Stamping the attempt time makes a failed respawn retry after
                                // another 5 s rather than on every tick.
                                tx.LastStartTick = Environment.TickCount64;
                            }
                        }
                    }
                }

                // The tick interval is 500 ms; cancellation leaves this loop and then the outer
                // one.
                try { await Task.Delay(500, ct); }
                catch (OperationCanceledException) { break; }
            }

            // On cancellation ShutdownAsync owns the process, so none of the exit handling below
            // runs.
            if (ct.IsCancellationRequested) break;

            // Gives an exited or just-killed child up to 3 s so ExitCode can be read; 0 is
            // reported if it still cannot be.
            try { await proc.WaitForExitAsync(new CancellationTokenSource(3000).Token); }
            catch { /* killed or timed out */ }
            enc.Process = null;
            int exitCode = 0;
            try { exitCode = proc.ExitCode; } catch { /* unavailable */ }
            // The time is formatted as UTC hours, minutes and seconds with a Z suffix.
            enc.LastExit = $"exit code {exitCode} at {DateTime.UtcNow:HH:mm:ss}Z";
            enc.Restarts++;
            RaiseDown(enc);
            // Output alarms and their tracking are dropped because those outputs belonged to the
            // dead child; the down alarm stays raised until the next child heartbeats.
            if (enc.RtmpAlarmRaised) ClearRtmp(enc);
            if (enc.HlsAlarmRaised) ClearHls(enc);
            if (enc.IcecastAlarmRaised) ClearIcecast(enc);
            ClearSilence(enc);
            enc.RtmpDisconnectedSince.Clear();
            enc.HlsFailingSince.Clear();
            enc.IcecastDisconnectedSince.Clear();
            EmitState(enc.Id, "Down");
            _audit.Write(0, "AENCODE_CHILD_EXIT", "system", "audio-encode-service",
                $"{{\"encoder\":{enc.Id},\"name\":{JsonSerializer.Serialize(enc.Name)},\"exitCode\":{exitCode},\"restarts\":{enc.Restarts}}}");
            // enc.Process was already cleared above, so readers no longer reach this object when
            // it is disposed.
            proc.Dispose();

            // Exit code 3 parks the encoder: the supervisor ends with the down alarm raised and
            // ConfigError set until ReconfigureAsync rebuilds it.
            if (exitCode == 3)
            {
                enc.ConfigError = true;
                _log.Warning("Audio encode child for encoder {Id} exited with config error — not restarting until reconfigured", enc.Id);
                return;
            }
            _log.Warning("Audio encode child for encoder {Id} exited ({Code}) — restarting (attempt {N})", enc.Id, exitCode, enc.Restarts);
            // The delay grows with consecutive failures, e.g. the third crash in a row without a
            // healthy heartbeat waits 4 s.
            await Backoff(++consecutiveFailures, ct);
        }
    }

    /// <summary>
    /// Thin wrapper that fixes the kind to rtmp; the threshold defaults to the 15 s reconnect
    /// grace.
    /// </summary>
    internal static bool RtmpAlarmRule(IReadOnlyList<OutputMonitoringStatus>? outputs, DateTime nowUtc, bool suppressed,
                                       Dictionary<string, DateTime> disconnectedSince, double thresholdSeconds = RtmpDisconnectSeconds)
        => DisconnectAlarmRule("rtmp", outputs, nowUtc, suppressed, disconnectedSince, thresholdSeconds);

    /// <summary>
    /// Same rule for icecast outputs, with their own 15 s default grace.
    /// </summary>
    internal static bool IcecastAlarmRule(IReadOnlyList<OutputMonitoringStatus>? outputs, DateTime nowUtc, bool suppressed,
                                          Dictionary<string, DateTime> disconnectedSince, double thresholdSeconds = IcecastDisconnectSeconds)
        => DisconnectAlarmRule("icecast", outputs, nowUtc, suppressed, disconnectedSince, thresholdSeconds);

    /// <summary>True when any output of the given kind has been disconnected for longer than the threshold.
    /// Tracks per-name disconnect start times and forgets outputs that disappeared.</summary>
    private static bool DisconnectAlarmRule(string kind, IReadOnlyList<OutputMonitoringStatus>? outputs, DateTime nowUtc, bool suppressed,
                                            Dictionary<string, DateTime> disconnectedSince, double thresholdSeconds)
    {
        // Suppression or a missing status forgets every pending disconnect, so the grace starts
        // afresh when outputs resume.
        if (suppressed || outputs == null)
        {
            disconnectedSince.Clear();
            return false;
        }
        var seen = new HashSet<string>();
        bool alarm = false;
        foreach (var output in outputs)
        {
            // Kinds compare case-insensitively; outputs of other kinds are ignored and keep no
            // state.
            if (!string.Equals(output.Kind, kind, StringComparison.OrdinalIgnoreCase)) continue;
            // Outputs without a name share the empty key, and outputs with the same name share one
            // timer.
            var name = output.Name ?? "";
            seen.Add(name);
            // The first disconnected sighting only records the time, so the alarm needs a later
            // tick: down at 0 s and 10 s gives no alarm, still down at 16 s alarms. Any connected
            // sighting resets the timer.
            if (output.Connected)
                disconnectedSince.Remove(name);
            else if (!disconnectedSince.TryGetValue(name, out var since))
                disconnectedSince[name] = nowUtc;
            else if ((nowUtc - since).TotalSeconds > thresholdSeconds)
                alarm = true;
        }
        // Names no longer reported are dropped, so a removed output cannot hold the alarm.
        foreach (var gone in disconnectedSince.Keys.Where(k => !seen.Contains(k)).ToList())
            disconnectedSince.Remove(gone);
        return alarm;
    }

    internal static bool HlsAlarmRule(IReadOnlyList<OutputMonitoringStatus>? outputs, DateTime nowUtc, bool suppressed,
                                      Dictionary<string, DateTime> failingSince, double thresholdSeconds = HlsFailSeconds)
    {
        if (suppressed || outputs == null)
        {
            failingSince.Clear();
            return false;
        }
        var seen = new HashSet<string>();
        bool alarm = false;
        foreach (var output in outputs)
        {
            // Any kind starting with "hls-" counts, case-insensitively; a null kind is skipped.
            if (output.Kind == null || !output.Kind.StartsWith("hls-", StringComparison.OrdinalIgnoreCase)) continue;
            var name = output.Name ?? "";
            seen.Add(name);
            // Failing means an error time exists and there is either no success or the error is
            // newer: an error at t=5 after a success at t=0 is failing, and a success at t=6
            // clears it.
            bool failing = output.LastErrorUtc is { } lastError
                && (output.LastSuccessUtc is not { } lastSuccess || lastError > lastSuccess);
            if (!failing)
                failingSince.Remove(name);
            else if (!failingSince.TryGetValue(name, out var since))
                failingSince[name] = nowUtc;
            else if ((nowUtc - since).TotalSeconds > thresholdSeconds)
                alarm = true;
        }
        foreach (var gone in failingSince.Keys.Where(k => !seen.Contains(k)).ToList())
            failingSince.Remove(gone);
        return alarm;
    }

    internal static Airlock.AudioEncode.EncoderStatus? TryParseStatus(string json)
    {
        // Web defaults bind the child's camelCase JSON to the PascalCase properties; malformed or
        // half-written JSON yields null instead of an exception.
        try { return JsonSerializer.Deserialize<Airlock.AudioEncode.EncoderStatus>(json, StatusJson); }
        catch { return null; }
    }

    private static Airlock.AudioEncode.EncoderStatus? ReadStatusFile(int id)
    {
        // Missing files and any read error give null, which the supervisor treats as "keep the
        // last status".
        try
        {
            var path = StatusPath(id);
            if (!File.Exists(path)) return null;
            return TryParseStatus(File.ReadAllText(path));
        }
        catch { return null; }
    }

    private void PushSuppress(Enc enc, bool suppress)
    {
        // Config-error entries have no ring, so there is nothing to send.
        if (enc.Ring is null) return;
        Span<byte> record = stackalloc byte[8];
        // The writer fills the stack buffer and returns the length used; only that slice goes to
        // the ring's control channel.
        int length = EncodeSuppressRecord.Write(suppress, record);
        enc.Ring.WriteControl(record[..length]);
        _log.Information("Audio encoder {Id}: outputs {State} (ASUP pushed)", enc.Id, suppress ? "SUPPRESSED" : "unsuppressed");
    }

    // ---- audio processing / cues / data ----

    /// <summary>Stores the audio-processing settings and pushes them live to a running child.</summary>
    public (bool Ok, string? Error, bool Live) SetAudioProcessing(int id, Airlock.Engine.AudioProcessingSettings? settings, string source, string principal)
    {
        // Settings are validated before anything is stored; null settings skip validation and
        // clear the stored processing.
        var doc = _db.AudioEncoders.FindById(id);
        if (doc == null) return (false, "unknown audio encoder", false);
        var error = settings?.Validate();
        if (error != null) return (false, error, false);

        doc.Config ??= new AudioEncoderConfig();
        // Stored in the database first, so the next Enable applies it even when no running child
        // takes the live push.
        doc.Config.AudioProcessing = settings;
        _db.AudioEncoders.Update(doc);
        bool live = PushAudioProcessing(id, settings);
        // Audit fields come from default settings when the settings were cleared.
        var applied = settings ?? new Airlock.Engine.AudioProcessingSettings();
        _audit.Write(0, "AENCODE_AUDIOPROC", source, principal,
            $"{{\"encoder\":{id},\"name\":{JsonSerializer.Serialize(doc.Name)},\"enabled\":{applied.Enabled.ToString().ToLowerInvariant()},\"gainDb\":{applied.GainDb},\"eq\":{applied.EqEnabled.ToString().ToLowerInvariant()},\"comp\":{applied.Compressor.Enabled.ToString().ToLowerInvariant()},\"live\":{live.ToString().ToLowerInvariant()}}}");
        return (true, null, live);
    }

    /// <summary>
    /// Writes the settings as one control record into the ring; returns false for unknown or
    /// config-error encoders, which SetAudioProcessing reports as not live.
    /// </summary>
    public bool PushAudioProcessing(int id, Airlock.Engine.AudioProcessingSettings? settings)
    {
        Enc? enc;
        lock (_lock) _encoders.TryGetValue(id, out enc);
        if (enc?.Ring is null) return false;
        Span<byte> record = stackalloc byte[164];
        // Null settings are sent as a default settings object, so the record always carries
        // values.
        int length = EncodeAudioParamsRecord.Write(settings ?? new Airlock.Engine.AudioProcessingSettings(), record);
        enc.Ring.WriteControl(record[..length]);
        return true;
    }

    /// <summary>Sends a cue-out (optionally timed) or cue-in to a running encoder.</summary>
    public (bool Ok, string? Error) SendCue(int id, string? action, int durationSec, string source, string principal)
    {
        // The action is trimmed and lower-cased, so " OUT " is accepted; anything other than out
        // or in is refused before any lock is taken.
        action = (action ?? "").Trim().ToLowerInvariant();
        if (action is not ("out" or "in")) return (false, "action must be \"out\" or \"in\"");
        // Cue-in carries no duration; for cue-out 0 means open-ended and 3600 s is the upper
        // limit.
        if (action == "in") durationSec = 0;
        if (durationSec is < 0 or > 3600) return (false, "durationSec must be 0..3600 (0 = open-ended)");

        string name;
        lock (_lock)
        {
            // Refused when the encoder is not active, is parked as a config error (no ring), or
            // has its down alarm raised.
            if (!_encoders.TryGetValue(id, out var enc)) return (false, "encoder is not enabled");
            if (enc.Ring is null) return (false, "encoder has a config error — no running child");
            if (enc.DownAlarm) return (false, "encoder child is down");
            name = enc.Name;
            Span<byte> record = stackalloc byte[14];
            // Kind byte 1 is out and 2 is in; the duration goes in milliseconds, e.g. 30 s gives
            // 30000.
            int length = EncodeCueRecord.Write(action == "out" ? (byte)1 : (byte)2, (uint)(durationSec * 1000), ReadOnlySpan<byte>.Empty, record);
            enc.Ring.WriteControl(record[..length]);
            // Any cue-in, manual or automatic, is reported to the auto-cue tracker, so its state
            // follows cues from every source.
            if (action == "in" && _autoCue.TryGetValue(id, out var tracker))
                tracker.CueInSent();
        }

        // Audit, log and the CueFired event run after the lock is released; a throwing subscriber
        // cannot fail the cue.
        _audit.Write(0, "AENCODE_CUE", source, principal,
            $"{{\"encoder\":{id},\"name\":{JsonSerializer.Serialize(name)},\"action\":\"{action}\",\"durationSec\":{durationSec}}}");
        _log.Information("Audio encoder {Id} ({Name}): cue {Action} ({Duration}s) from {Source}/{Principal}",
            id, name, action, durationSec, source, principal);
        try { CueFired?.Invoke(id, action == "out" ? "CueOut" : "CueIn"); }
        catch { /* best-effort fan-out */ }
        return (true, null);
    }

    /// <summary>Writes a data record (at most 200 payload bytes) to a running encoder's ring.</summary>
    public bool SendData(int id, byte kind, byte slot, ReadOnlySpan<byte> payload)
    {
        // Payloads over 200 bytes are refused before any lookup.
        if (payload.Length > 200) return false;
        lock (_lock)
        {
            // Same gates as SendCue: an active entry, a ring, and a child that is not down.
            if (!_encoders.TryGetValue(id, out var enc) || enc.Ring is null || enc.DownAlarm) return false;
            Span<byte> record = stackalloc byte[210];
            int length = EncodeDataRecord.Write(kind, slot, payload, record);
            enc.Ring.WriteControl(record[..length]);
            return true;
        }
    }

    /// <summary>
    /// Audio-delay commands and state changes both feed the auto-cue evaluation under their enum
    /// names.
    /// </summary>
    public void OnAudioDelayCommand(int channel, Airlock.Engine.AudioCommandKind kind)
        => EvaluateAutoCue(channel, kind.ToString());

    public void OnAudioDelayState(int channel, Airlock.Engine.AudioDelayState state)
        => EvaluateAutoCue(channel, state.ToString());

    private void EvaluateAutoCue(int channel, string eventName)
    {
        List<int> ids;
        // Ids are snapshotted so database reads and cue sending happen without holding the lock.
        lock (_lock) ids = _encoders.Keys.ToList();
        foreach (var id in ids)
        {
            // Config is re-read on every event, so auto-cue settings changed after Enable apply
            // immediately.
            var cfg = _db.AudioEncoders.FindById(id)?.Config;
            if (cfg is null) continue;
            cfg.Normalize();
            if (cfg.AutoCue is not { Enabled: true }) continue;

            AutoCueTracker? tracker;
            lock (_lock)
            {
                // The encoder may have been disabled since the snapshot, so it is checked again
                // before a tracker is created.
                if (!_encoders.ContainsKey(id)) continue;
                if (!_autoCue.TryGetValue(id, out tracker))
                    _autoCue[id] = tracker = new AutoCueTracker();
            }

            // The tracker decides from the event name, channel, config and time; null means no
            // cue.
            var action = tracker.Decide(eventName, channel, cfg, DateTime.UtcNow);
            if (action == null) continue;
            // Cue-out uses the configured default duration; cue-in always sends 0.
            int duration = action == "out" ? cfg.AutoCue.DefaultDurationSec : 0;
            var (ok, error) = SendCue(id, action, duration, "autocue", "audio-encode-service");
            if (!ok)
            {
                // A rejected cue-out is reported back, so the tracker does not assume the cue went
                // out.
                if (action == "out") tracker.CueOutFailed();
                _log.Warning("Audio encoder {Id}: auto-cue {Action} on {Event} (ch {Ch}) rejected: {Error}",
                    id, action, eventName, channel, error);
            }
        }
    }

    // ---- alarms ----

    private void RaiseDown(Enc enc)
    {
        // Each Raise and Clear helper returns when the flag already has the target value, so
        // repeated calls write no duplicate audit records.
        if (enc.DownAlarm) return;
        enc.DownAlarm = true;
        enc.DownSinceUtc = DateTime.UtcNow;
        _audit.Write(0, "ALARM_RAISED", "system", "audio-encode-service", $"{{\"alarm\":\"{Alarm}\",\"encoder\":{enc.Id},\"name\":{JsonSerializer.Serialize(enc.Name)}}}");
    }

    private void ClearDown(Enc enc)
    {
        if (!enc.DownAlarm) return;
        enc.DownAlarm = false;
        enc.DownSinceUtc = null;
        _audit.Write(0, "ALARM_CLEARED", "system", "audio-encode-service", $"{{\"alarm\":\"{Alarm}\",\"encoder\":{enc.Id},\"name\":{JsonSerializer.Serialize(enc.Name)}}}");
    }

    private void OnSilenceTransition(Enc enc, AudioSilenceDetector.Transition transition)
    {
        switch (transition)
        {
            // Raised and Cleared also log; any other transition value changes nothing.
            case AudioSilenceDetector.Transition.Raised:
                if (enc.SilenceRaised) return;
                enc.SilenceRaised = true;
                enc.SilenceSinceUtc = DateTime.UtcNow;
                _audit.Write(0, "ALARM_RAISED", "system", "audio-encode-service", $"{{\"alarm\":\"{SilenceAlarm}\",\"encoder\":{enc.Id},\"name\":{JsonSerializer.Serialize(enc.Name)}}}");
                _log.Warning("Audio encoder {Id} ({Name}): input silence detected", enc.Id, enc.Name);
                break;
            case AudioSilenceDetector.Transition.Cleared:
                if (!enc.SilenceRaised) return;
                enc.SilenceRaised = false;
                enc.SilenceSinceUtc = null;
                _audit.Write(0, "ALARM_CLEARED", "system", "audio-encode-service", $"{{\"alarm\":\"{SilenceAlarm}\",\"encoder\":{enc.Id},\"name\":{JsonSerializer.Serialize(enc.Name)}}}");
                _log.Information("Audio encoder {Id} ({Name}): input silence restored", enc.Id, enc.Name);
                break;
        }
    }

    /// <summary>
    /// Used on child exit and shutdown; unlike the Cleared transition it writes no log line.
    /// </summary>
    private void ClearSilence(Enc enc)
    {
        if (!enc.SilenceRaised) return;
        enc.SilenceRaised = false;
        enc.SilenceSinceUtc = null;
        _audit.Write(0, "ALARM_CLEARED", "system", "audio-encode-service", $"{{\"alarm\":\"{SilenceAlarm}\",\"encoder\":{enc.Id},\"name\":{JsonSerializer.Serialize(enc.Name)}}}");
    }

    private void RaiseHls(Enc enc)
    {
        if (enc.HlsAlarmRaised) return;
        enc.HlsAlarmRaised = true;
        enc.HlsSinceUtc = DateTime.UtcNow;
        _audit.Write(0, "ALARM_RAISED", "system", "audio-encode-service", $"{{\"alarm\":\"{HlsAlarm}\",\"encoder\":{enc.Id},\"name\":{JsonSerializer.Serialize(enc.Name)}}}");
    }

    private void ClearHls(Enc enc)
    {
        if (!enc.HlsAlarmRaised) return;
        enc.HlsAlarmRaised = false;
        enc.HlsSinceUtc = null;
        _audit.Write(0, "ALARM_CLEARED", "system", "audio-encode-service", $"{{\"alarm\":\"{HlsAlarm}\",\"encoder\":{enc.Id},\"name\":{JsonSerializer.Serialize(enc.Name)}}}");
    }

    private void RaiseIcecast(Enc enc)
    {
        if (enc.IcecastAlarmRaised) return;
        enc.IcecastAlarmRaised = true;
        enc.IcecastSinceUtc = DateTime.UtcNow;
        _audit.Write(0, "ALARM_RAISED", "system", "audio-encode-service", $"{{\"alarm\":\"{IcecastAlarm}\",\"encoder\":{enc.Id},\"name\":{JsonSerializer.Serialize(enc.Name)}}}");
    }

    private void ClearIcecast(Enc enc)
    {
        if (!enc.IcecastAlarmRaised) return;
        enc.IcecastAlarmRaised = false;
        enc.IcecastSinceUtc = null;
        _audit.Write(0, "ALARM_CLEARED", "system", "audio-encode-service", $"{{\"alarm\":\"{IcecastAlarm}\",\"encoder\":{enc.Id},\"name\":{JsonSerializer.Serialize(enc.Name)}}}");
    }

    private void RaiseRtmp(Enc enc)
    {
        if (enc.RtmpAlarmRaised) return;
        enc.RtmpAlarmRaised = true;
        enc.RtmpSinceUtc = DateTime.UtcNow;
        _audit.Write(0, "ALARM_RAISED", "system", "audio-encode-service", $"{{\"alarm\":\"{RtmpAlarm}\",\"encoder\":{enc.Id},\"name\":{JsonSerializer.Serialize(enc.Name)}}}");
    }

    private void ClearRtmp(Enc enc)
    {
        if (!enc.RtmpAlarmRaised) return;
        enc.RtmpAlarmRaised = false;
        enc.RtmpSinceUtc = null;
        _audit.Write(0, "ALARM_CLEARED", "system", "audio-encode-service", $"{{\"alarm\":\"{RtmpAlarm}\",\"encoder\":{enc.Id},\"name\":{JsonSerializer.Serialize(enc.Name)}}}");
    }

    // ---- child processes ----

    internal static int BackoffSeconds(int consecutiveFailures)
        => (int)Math.Min(MaxBackoffSeconds, 1L << Math.Min(30, Math.Max(0, consecutiveFailures - 1)));

    /// <summary>
    /// Waits BackoffSeconds: failures 1 to 5 give 1, 2, 4, 8 and 16 s, six or more give 30 s, and
    /// zero or negative counts give 1 s; the shift is capped at 30 to stay in range. Cancellation
    /// ends the wait quietly.
    /// </summary>
    private static async Task Backoff(int consecutiveFailures, CancellationToken ct)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(BackoffSeconds(consecutiveFailures)), ct); }
        catch (OperationCanceledException) { /* stopping */ }
    }

    private Process StartChild(Enc enc)
    {
        // The child assembly must sit next to the host; a missing file throws, which the
        // supervisor records as a spawn failure before backing off.
        var dll = Path.Combine(AppContext.BaseDirectory, "Airlock.AudioEncode.dll");
        if (!File.Exists(dll)) throw new FileNotFoundException("Airlock.AudioEncode.dll not found", dll);
        var psi = ChildProcess.Launcher(dll);
        // The child gets its ring, its id, the parent's pid, and absolute config and status paths,
        // each as a separate ArgumentList entry.
        foreach (var arg in new[]
                 {
                     "--ring", RingPath(enc.Id), "--encoder-id", enc.Id.ToString(),
                     "--parent-pid", Environment.ProcessId.ToString(),
                     "--config", ConfigPath(enc.Id), "--status", StatusPath(enc.Id)
                 })
            psi.ArgumentList.Add(arg);

        var proc = Process.Start(psi) ?? throw new InvalidOperationException("Process.Start returned null");
        proc.OutputDataReceived += (_, e) =>
        {
            if (e.Data != null) _log.Debug("[aenc {Id}] {Line}", enc.Id, e.Data);
        };
        proc.ErrorDataReceived += (_, e) =>
        {
            // Null data marks the end of the stream and is ignored.
            if (e.Data == null) return;
            enc.LastError = e.Data;
            _log.Warning("[aenc {Id}] {Line}", enc.Id, e.Data);
        };
        // Starts the asynchronous line reads that drive the two handlers above.
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        return proc;
    }

    private void StartAes67TxChild(Enc enc, Aes67TxChild tx)
    {
        // PTP settings come from the global settings, defaulting to a new settings object, and
        // decide between ptp and free-run clocking.
        var ptp = _db.GetSettings().Aes67Ptp ?? new Aes67PtpSettings();
        var o = tx.Cfg;
        // Recorded before the spawn so the supervisor can later compare it with the seat map.
        tx.LastWatermarked = enc.Watermarked || !_license.Aes67Seats().TxSeated(enc.Id, tx.Index);
        // Channels are capped by the ring's stamped count with a floor of 1, so a config of 8 on a
        // stereo ring sends 2. SessionId is encoder id × 100 + index + 1, e.g. encoder 7 output 0
        // gives 701.
        var txCfg = new Airlock.Aes67.Aes67TxConfig
        {
            SourceName = o.Name.Length > 0 ? o.Name : enc.Name,
            Address = o.Address,
            Port = o.Port,
            MulticastInterface = o.MulticastInterface,
            Ttl = o.Ttl,
            PayloadType = o.PayloadType,
            Profile = o.Profile,
            Encoding = o.Encoding,
            Channels = Math.Min(o.Channels, Math.Max(1, enc.StampedChannels)),
            RingSampleRate = enc.StampedSampleRate,
            SapAnnounce = o.SapAnnounce,
            OriginAddress = ResolveOriginAddress(o.MulticastInterface),
            SessionId = enc.Id * 100L + tx.Index + 1L,
            ClockMode = ptp.Enabled ? "ptp" : "free-run",
            PtpDomain = ptp.Domain,
            PtpInterface = ptp.Interface ?? "",
            Watermarked = tx.LastWatermarked,
            Suppressed = enc.LastSentSuppress,
        };
        // An invalid config throws before anything is written or spawned; callers record the
        // message as the TX child's last exit.
        var error = txCfg.Validate();
        if (error != null) throw new InvalidOperationException($"aes67 output {tx.Index}: {error}");
        txCfg.Save(Aes67ConfigPath(enc.Id, tx.Index));
        // Clearing the old status makes the new child show as Starting until it writes its own.
        try { File.Delete(Aes67StatusPath(enc.Id, tx.Index)); } catch { /* stale/absent */ }

        var dll = Path.Combine(AppContext.BaseDirectory, "Airlock.Aes67.dll");
        if (!File.Exists(dll)) throw new FileNotFoundException("Airlock.Aes67.dll not found", dll);
        var psi = ChildProcess.Launcher(dll);
        // Runs the AES67 assembly in tx mode against the encoder's ring, with its own config and
        // status files.
        psi.ArgumentList.Add("--mode");
        psi.ArgumentList.Add("tx");
        psi.ArgumentList.Add("--config");
        psi.ArgumentList.Add(Aes67ConfigPath(enc.Id, tx.Index));
        psi.ArgumentList.Add("--ring");
        psi.ArgumentList.Add(RingPath(enc.Id));
        psi.ArgumentList.Add("--status");
        psi.ArgumentList.Add(Aes67StatusPath(enc.Id, tx.Index));
        psi.ArgumentList.Add("--parent-pid");
        psi.ArgumentList.Add(Environment.ProcessId.ToString());

        var proc = Process.Start(psi) ?? throw new InvalidOperationException("failed to start Airlock.Aes67");
        proc.OutputDataReceived += (_, e) =>
        {
            if (e.Data != null) _log.Debug("aes67tx {Id}/{Ix}: {Line}", enc.Id, tx.Index, e.Data);
        };
        // Stderr lines overwrite LastExit, which MergeAes67Outputs shows when the status file
        // carries no error.
        proc.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            tx.LastExit = e.Data;
            _log.Warning("aes67tx {Id}/{Ix}: {Line}", enc.Id, tx.Index, e.Data);
        };
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        // Process and start tick are set only after a successful spawn; the supervisor's respawn
        // branch stamps the tick itself on failure.
        tx.Process = proc;
        tx.LastStartTick = Environment.TickCount64;
        _log.Information("AES67 TX child up for encoder {Id} output {Ix}: {Dest}", enc.Id, tx.Index, $"{o.Address}:{o.Port}");
    }

    /// <summary>SDP origin address: the configured interface IP, else the first IPv4 of the named (or any)
    /// up, non-loopback interface, else loopback.</summary>
    internal static string ResolveOriginAddress(string? multicastInterface)
    {
        // A value that parses as an IP address is returned in normalized form without looking at
        // any interface.
        if (!string.IsNullOrEmpty(multicastInterface) && IPAddress.TryParse(multicastInterface, out var ip))
            return ip.ToString();
        try
        {
            // The first pass honours an interface name: only an up, non-loopback NIC with that
            // name is searched for an IPv4 unicast address.
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback || nic.OperationalStatus != OperationalStatus.Up) continue;
                if (!string.IsNullOrEmpty(multicastInterface) && nic.Name != multicastInterface) continue;
                foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                    if (addr.Address.AddressFamily == AddressFamily.InterNetwork) return addr.Address.ToString();
            }
            // The second pass ignores the name, so a misspelled or down interface still yields an
            // IPv4 address from another NIC.
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback || nic.OperationalStatus != OperationalStatus.Up) continue;
                foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                    if (addr.Address.AddressFamily == AddressFamily.InterNetwork) return addr.Address.ToString();
            }
        }
        catch { /* enumeration unavailable */ }
        // Loopback is the last resort when nothing qualifies or enumeration throws.
        return "127.0.0.1";
    }

    private async Task ShutdownAsync(Enc enc)
    {
        // Cancelling first makes the supervisor exit rather than restart the child that is killed
        // below.
        enc.Stop.Cancel();
        var proc = enc.Process;
        if (proc != null)
        {
            try
            {
                // Kill(true) takes the whole process tree; the wait is capped at 3 s, and any
                // exception, such as the process having already exited, is swallowed.
                proc.Kill(true);
                await proc.WaitForExitAsync(new CancellationTokenSource(3000).Token);
            }
            catch { /* already gone */ }
        }

        foreach (var tx in enc.Aes67)
        {
            var txProc = tx.Process;
            // The reference is cleared before the kill, so a supervisor that is still polling sees
            // no child to respawn.
            tx.Process = null;
            if (txProc == null) continue;
            try
            {
                if (!txProc.HasExited)
                {
                    txProc.Kill(true);
                    await txProc.WaitForExitAsync(new CancellationTokenSource(3000).Token);
                }
            }
            catch { /* already gone */ }
            txProc.Dispose();
            // The TX status file is deleted so it cannot be shown for a later start.
            try { File.Delete(Aes67StatusPath(enc.Id, tx.Index)); } catch { /* absent */ }
        }

        // The supervisor gets up to 5 s to finish before the feeders, detector and ring it uses
        // are disposed.
        try { await enc.Monitor.WaitAsync(TimeSpan.FromSeconds(5)); }
        catch { /* supervisor slow or faulted */ }

        // Disposal order: the feeders that write into the ring, then the monitor, then the ring
        // itself.
        enc.Feeder?.Dispose();
        enc.NdiFeeder?.Dispose();
        enc.DeviceFeeder?.Dispose();
        enc.Monitoring?.Dispose();
        enc.Ring?.Dispose();
        // Each alarm still raised gets its matching cleared audit record.
        ClearDown(enc);
        ClearRtmp(enc);
        ClearHls(enc);
        ClearIcecast(enc);
        ClearSilence(enc);
    }

    public void Dispose()
    {
        // Only the service token source is disposed here; children and feeders are released by
        // StopAsync.
        _cts?.Dispose();
    }
}

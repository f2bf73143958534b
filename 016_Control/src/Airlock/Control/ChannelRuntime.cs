#pragma warning disable CS0162
using System.Diagnostics;
using System.Text.Json;
using Serilog;
using Airlock.Aes67;
using Airlock.AudioDecode;
using Airlock.AudioEncode;
using Airlock.AudioIo;
using Airlock.Engine;

namespace Airlock.Control;

/// <summary>
/// Channel runtime host. Backend path (configured NDI source) runs the real NDI delay
/// engine; without the SDK/source a ~50 fps simulation loop feeds the same ChannelCore.
/// </summary>
public sealed class ChannelRuntime : IDisposable
{
    /// <summary>
    /// The sim and its pool geometry assume exactly 50 fps, which is 20 ms per frame. SimLoop,
    /// ToneBlock and the encode taps hard-code the same rate.
    /// </summary>
    private const double SimFps = 50.0;
    public const double NominalFps = 50.0;
    private const int SimVideoSlotBytes = 16;
    private const int SimAudioSlotBytes = 16;
    private const int DefaultFillFrames = 250;
    private readonly ChannelDoc _doc;
    private readonly AuditService _audit;
    private readonly TriggerService _triggers;
    private readonly FramePool _pool;
    private readonly DelayFifo _fifo;
    private readonly MetadataQueue _metadata;
    private readonly MetadataReleaser _releaser;
    private readonly ClipWriter _clips;
    private Thread? _thread;
    private volatile bool _running;
    private long _inputFrameIndex;
    private OpusTapStreamer? _audioTapIn, _audioTapOut;
    internal const int MaxAudioPairs = 8; // settings: source.audioTracks max 1-8
    private OpusTapStreamer[] _audioTapInPairs = [], _audioTapOutPairs = [];
    private readonly float[] _toneBuf = new float[960]; // 20 ms @ 48 kHz
    private double _tonePhaseIn, _tonePhaseOut;
    private NdiDelayEngine? _engine;
    private volatile bool _delayWatermarked;
    public AudioMeter MeterIn { get; } = new();
    public AudioMeter MeterOut { get; } = new();
    private readonly AudioSilenceDetector _silence = new();
    private volatile SilenceDetectSettings _silenceCfg;
    private long _lastAudioFeedMs;
    private readonly FrameCensor _simCensor = new();
    private readonly int _maxDelayCapSeconds;
    private volatile bool _sourcePresent = true;
    private volatile bool _slateActive;
    private readonly Db? _db;
    AuxTrackWorker[] _auxWorkers = [];
    AudioTrackReplacement[] _replaceWorkers = [];
    private readonly AudioIoRegistry? _audioIoRegistry;
    private readonly string _clipDirectory;
    public ChannelCore Core { get; }
    public int Id => _doc.Id;
    public string Name => _doc.Name;
    public string? NdiSourceName { get; set; }
    public string NdiOutputName => $"Airlock {Name}{NdiNameSuffix}";
    /// <summary>Output NDI stream name disambiguator, e.g. " - DELAY".</summary>
    public string NdiNameSuffix { get; init; } = "";
    public string? FillId { get; private set; }
    public double Fps => SimFps;
    private readonly byte[] _metadataBuf = new byte[4096];
    /// <summary>Drivers' alarm state. Access is guarded by _activeAlarms lock.</summary>
    private readonly List<string> _activeAlarms = new();
    /// <summary>Monotonic last-raised ticks per alarm code for auto-clear.</summary>
    private readonly Dictionary<string, long> _alarmLastRaisedMs = new();

    public ChannelRuntime(ChannelDoc doc, AuditService audit, TriggerService triggers,
        string clipDirectory = "clips", int maxDelayCapSeconds = 30, Db? db = null,
        AudioIoRegistry? audioIoRegistry = null)
    {
        _audioIoRegistry = audioIoRegistry;
        _doc = doc;
        _audit = audit;
        _triggers = triggers;
        _maxDelayCapSeconds = maxDelayCapSeconds;
        _db = db;
        _clipDirectory = clipDirectory;
        NdiSourceName = doc.NdiSourceName;
        FillId = doc.FillId;
        _silenceCfg = doc.SilenceDetect;
        _lastAudioFeedMs = Environment.TickCount64;
        LockedToChannelId = doc.LockToChannelId;

        // Depth is the configured maximum, capped at the licensed limit. Example: MaxDepthSeconds
        // 60 with a cap of 30 gives a 30 s FIFO of 1500 frames at 50 fps.
        int depthSeconds = Math.Min(doc.MaxDepthSeconds, maxDelayCapSeconds);
        // The pool must hold the delay depth plus the 250 preloaded fill frames, with margin. This
        // constructor and EstimatePoolBytes use the same formula.
        int slots = FramePool.RequiredSlots(depthSeconds, SimFps, DefaultFillFrames, 16);
        _pool = new FramePool(slots, SimVideoSlotBytes, SimAudioSlotBytes, 4096);
        _fifo = new DelayFifo((int)Math.Ceiling(depthSeconds * SimFps));
        _metadata = new MetadataQueue(256);
        _releaser = new MetadataReleaser(_metadata);
        Core = new ChannelCore(_fifo, _pool, s => _pool.Header(s).InputFrameIndex);
        _simCensor.Configure(doc.Censor, SimFps);
        _clips = new ClipWriter(_pool, doc.Id, clipDirectory, audit, db, null, null);
        Core.SetDumpSink(_clips);
        Core.Notification += OnNotification;

        // A freeze or live NDI fill needs no preloaded slots, only a frame count for the window.
        if (_doc.FreezeFill || !string.IsNullOrEmpty(_doc.FillNdiSourceName))
        {
            if (Core.SetFreeze(FreezeTargetFrames()) != FillAssignResult.Accepted)
            {
                throw new InvalidOperationException("Freeze target rejected at channel start.");
            }
        }
        else
        {
            // The default fill preloads 250 slots, which is 5 s at 50 fps. If the pool cannot
            // supply all of them, construction fails instead of starting with a short fill.
            var fillSlots = new int[DefaultFillFrames];
            for (int i = 0; i < fillSlots.Length; i++)
            {
                if (!_pool.TryAcquire(out fillSlots[i]))
                {
                    throw new InvalidOperationException("Pool undersized for fill preload.");
                }
            }

            var player = new FillPlayer(fillSlots);
            player.Configure(BuildWindowFrames(player.FrameCount, SimFps),
                _doc.DelayMode == "toTime" && _doc.LoopFill);
            if (Core.TrySetFill(player) != FillAssignResult.Accepted)
            {
                throw new InvalidOperationException("Default fill rejected at channel start.");
            }
        }
    }

    /// <summary>Pool memory a channel with this configuration would need.</summary>
    public static long EstimatePoolBytes(ChannelDoc doc)
    {
        // This estimate uses the uncapped MaxDepthSeconds, while the constructor applies
        // maxDelayCapSeconds first.
        int slots = FramePool.RequiredSlots(doc.MaxDepthSeconds, SimFps, DefaultFillFrames, 16);
        return MemoryAdmission.PoolBytes(slots, SimVideoSlotBytes, SimAudioSlotBytes, 4096);
    }

    /// <summary>
    /// The freeze window is the target delay limited by the licensed depth. Example: a target of
    /// 12.5 s with a 30 s cap gives min(625, 1500) = 625 frames.
    /// </summary>
    private int FreezeTargetFrames()
        => (int)Math.Min(Math.Ceiling(_doc.TargetDelaySeconds * SimFps),
                         Math.Ceiling(EffectiveMaxDepthSeconds * SimFps));

    /// <summary>Switch the fill to a freeze of the last frame (to-time mode).</summary>
    public FillAssignResult TrySetFreeze()
    {
        if (ActiveCore.State != ChannelState.Live)
        {
            return FillAssignResult.RejectedNotLive;
        }

        // A freeze replaces any file or NDI fill, so both are cleared before the engine is rebuilt
        // to read the document.
        _doc.FreezeFill = true;
        _doc.DelayMode = "toTime";
        FillId = null;
        _doc.FillId = null;
        _doc.FillNdiSourceName = null;
        // A running engine reads the fill settings only when it is built. It must be rebuilt, so
        // the core freeze below applies only to sim channels.
        if (_engine != null)
        {
            _engine.Dispose();
            _engine = null;
            StartDelayEngine(NdiSourceName!);
            return FillAssignResult.Accepted;
        }

        return Core.SetFreeze(FreezeTargetFrames());
    }

    /// <summary>Switch the fill to a live NDI source (to-time mode).</summary>
    public FillAssignResult TryAssignNdiFill(string sourceName)
    {
        if (ActiveCore.State != ChannelState.Live)
        {
            return FillAssignResult.RejectedNotLive;
        }

        // The live NDI fill is passed to the engine only while EffectiveFillId is null. Clearing
        // FillId here is what lets the engine pick up this source.
        _doc.FillNdiSourceName = sourceName;
        _doc.DelayMode = "toTime";
        _doc.FreezeFill = false;
        FillId = null;
        _doc.FillId = null;
        if (_engine != null)
        {
            _engine.Dispose();
            _engine = null;
            StartDelayEngine(NdiSourceName!);
            return FillAssignResult.Accepted;
        }

        return Core.SetFreeze(FreezeTargetFrames());
    }

    /// <summary>SnapLock alert-email device: set by the composition root after
    /// construction; a test/standalone runtime leaves it null and dump emails are skipped.</summary>
    public AlertMailer? Mailer { get; init; }

    public void SetAlertGroups(List<string> groupIds) => _doc.AlertGroupIds = groupIds;
    public void SetAlarmAlertGroups(List<string> groupIds) => _doc.AlarmAlertGroupIds = groupIds;

    /// <summary>Display name only; the id/path stays stable for schedules and clips.
    /// Takes effect on the next channel/engine start (the NDI name is fixed at
    /// construction and bindings resolve by id anyway).</summary>
    public void SetName(string name) => _doc.Name = name;

    /// <summary>
    /// SnapLock depth maintenance. Enabled → the delay target is the (capped) depth and
    /// the engine grows it back up by one frame per interval after a loss — alarming
    /// after sustained erosion (it costs +1 frame of latency until recovered). The bus
    /// alarm is observed by mail (ALARM_DELAY_EROSION respects only channel-level
    /// subscription; the bus copy has no group and only shows in the UI/log).
    /// </summary>
    public void SetDepthMaintenance(bool enabled, int spacingSeconds, int alarmPercent)
    {
        _doc.DepthMaintenance = enabled;
        // Spacing is clamped to 1..3600 s and the alarm percent to 1..90, so both the document and
        // the engine always receive values in range.
        _doc.DepthMaintSpacingSeconds = Math.Clamp(spacingSeconds, 1, 3600);
        _doc.DepthErosionAlarmPercent = Math.Clamp(alarmPercent, 1, 90);
        _engine?.SetDepthMaintenance(_doc.DepthMaintenance, _doc.DepthMaintSpacingSeconds,
            _doc.DepthErosionAlarmPercent);
    }
    /// <summary>Maximum stable bound depth = min(channel.maxDelayFrames, licenced cap)
    /// (IMPLEMENTATION_PLAN v(12) Step C). The ring still sizes from maxDelayFrames so a
    /// later upgrade needs no pool/ring reallocation.</summary>
    public int EffectiveMaxDepthSeconds => Math.Min(_doc.MaxDepthSeconds, _maxDelayCapSeconds);
    /// <summary>Bound window for the active asset: in to-time mode this is the target
    /// (capped by the licenced maximum depth) so playback never plays past target +1.</summary>
    private int BuildWindowFrames(int assetFrames, double fps)
        => _doc.DelayMode == "toTime"
            ? Math.Min((int)Math.Ceiling(_doc.TargetDelaySeconds * fps),
                       (int)Math.Ceiling(EffectiveMaxDepthSeconds * fps))
            : assetFrames;

    /// <summary>Step C: configure the delay (fixed | toTime, loop/hold-last). Prepared
    /// by the core and swapped at the next frame boundary — running engines rebuild
    /// (brief reconnect, consistent with rebind). RejectedDepthLicence when the target
    /// exceeds the safe maximum depth.</summary>
    public FillAssignResult TryApplyDelayMode(string mode, double targetSeconds, bool loopFill)
    {
        if (ActiveCore.State != ChannelState.Live)
        {
            return FillAssignResult.RejectedNotLive;
        }
        // Only toTime targets are checked against the licensed depth. Fixed mode passes any
        // target.
        if (mode == "toTime" && targetSeconds > EffectiveMaxDepthSeconds)
        {
            return FillAssignResult.RejectedDepthLicence;
        }

        _doc.DelayMode = mode;
        _doc.TargetDelaySeconds = targetSeconds;
        _doc.LoopFill = loopFill;
        if (_engine != null)
        {
            // Sized constants + config are set at CreateSender: a mode change needs a
            // rebuild (brief reconnect, consistent with rebind / delay-maintenance).
            _engine.Dispose();
            _engine = null;
            StartDelayEngine(NdiSourceName!);
            return FillAssignResult.Accepted;
        }

        // With no engine and no file fill loaded, the change is reported as not live, even though
        // the document fields above are already updated.
        var playerNow = Core.Fill;
        return playerNow == null
            ? FillAssignResult.RejectedNotLive
            : Core.TryConfigureFill(BuildWindowFrames(playerNow.FrameCount, SimFps), mode == "toTime" && loopFill);
    }

    public string? FfmpegPath { get; init; }

    /// <summary>Licence/depth-checked assignment for the management API and scheduler.
    /// A live NDI fill is dropped; a running engine rebuilds to conform the file fill.</summary>
    public FillAssignResult TryAssignFill(FillDoc fill)
    {
        if (ActiveCore.State != ChannelState.Live)
        {
            return FillAssignResult.RejectedNotLive;
        }

        // The depth limit here is MaxDepthSeconds × 50 frames, so 10 s allows fills of up to 500
        // frames.
        if (fill.Frames > _doc.MaxDepthSeconds * 50.0)
        {
            return FillAssignResult.RejectedDepthLicence;
        }

        FillId = _doc.FillId = fill.Id;
        _doc.FreezeFill = false;
        _doc.FillNdiSourceName = null;
        // The engine conforms its fill only when it is built.
        if (_engine != null)
        {
            _engine.Dispose();
            _engine = null;
            StartDelayEngine(NdiSourceName!);
        }

        return FillAssignResult.Accepted;
    }

    /// <summary>The fill this channel should be showing right now: the scheduler's
    /// active choice when a schedule has one, else the configured default.</summary>
    public string? ScheduledFillId { get; private set; }
    public string? EffectiveFillId => ScheduledFillId ?? FillId;

    /// <summary>Scheduler hook: swap the scheduled fill at the next frame
    /// boundary (the core's prepared fill activates at a period boundary), reloading
    /// the engine for an engine-mode channel whose source is an individual fill.</summary>
    public FillAssignResult TryApplyScheduledFill(FillDoc? fill)
    {
        // If the requested fill is already the effective one, only the scheduled id is recorded
        // and Accepted is returned. This happens even when the channel is not live and no engine
        // rebuild is triggered.
        var target = fill?.Id ?? FillId;
        if (target == EffectiveFillId)
        {
            ScheduledFillId = fill?.Id;
            return FillAssignResult.Accepted;
        }

        if (ActiveCore.State != ChannelState.Live)
        {
            return FillAssignResult.RejectedNotLive;
        }

        // A null fill means return to the configured default, which is not depth-checked.
        if (fill != null && fill.Frames > _doc.MaxDepthSeconds * 50.0)
        {
            return FillAssignResult.RejectedDepthLicence;
        }

        ScheduledFillId = fill?.Id;
        if (_engine != null)
        {
            // The engine resolves the active fill file at CreateSender and on reload;
            // SnapLock always reloads (no MediaPlayer local-fill fast path).
            _engine.Dispose();
            _engine = null;
            StartDelayEngine(NdiSourceName!);
        }

        return FillAssignResult.Accepted;
    }

    public void Start()
    {
        if (AudioHub is not null)
        {
            _audioTapIn ??= new OpusTapStreamer(AudioHub, Id, "in");
            _audioTapOut ??= new OpusTapStreamer(AudioHub, Id, "out");
            if (_audioTapInPairs.Length == 0)
            {
                _audioTapInPairs = new OpusTapStreamer[MaxAudioPairs];
                _audioTapOutPairs = new OpusTapStreamer[MaxAudioPairs];
                for (int p = 0; p < MaxAudioPairs; p++)
                {
                    _audioTapInPairs[p] = new OpusTapStreamer(AudioHub, Id, $"in{p}");
                    _audioTapOutPairs[p] = new OpusTapStreamer(AudioHub, Id, $"out{p}");
                }
            }
        }

        if (NdiAvailable && !string.IsNullOrEmpty(NdiSourceName))
        {
            StartDelayEngine(NdiSourceName);
        }
        else
        {
            _running = true;
            _thread = new Thread(SimLoop) { IsBackground = true, Name = $"airlock-sim-ch{Id}" };
            _thread.Start();
        }
    }

    private void StartDelayEngine(string sourceName)
    {
        // The sim loop is stopped first so that only one pipeline feeds output at a time. Old
        // workers and fill alarms are cleared so the new engine starts from its own state.
        StopSimLoop();
        _engine?.Dispose();
        _engine = null;
        ClearAlarm("ALARM_FILL_SOURCE_LOST");
        ClearAlarm("ALARM_FILL_FORMAT");
        StopAuxWorkers();
        ClearAlarm("ALARM_AUX_AUDIO_LOST");
        // Policy → worker binding: ingest runs on the
        // TRACK path regardless of passthroughEnabled; a track-level "replaced"
        // referencing an enabled aux track marks that track a transport too — the
        // player is transport-conformed and the encoder mixes
        // the spare PCM via its replace tap instead of fanning it to its own port.
        var replacedBy = _doc.AudioTrackPolicies
            .Where(g => g.Policy == "replaced"
                        && !string.IsNullOrEmpty(g.SourceTrackName))
            .GroupBy(g => g.SourceTrackName!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().BaseChannel, StringComparer.OrdinalIgnoreCase);
        if (_doc.AuxAudioTracks.Count > 0)
        {
            var trackWorkers = _doc.AuxAudioTracks.Select((t, i) =>
                (Track: t,
                 Worker: new AuxTrackWorker(t, _audioIoRegistry,
                     () => t.AudioIoId is { Length: > 0 }
                         ? _db?.AudioIo.FindById(t.AudioIoId)
                         : null,
                     Id, Log.Logger,
                     realFilePath: t.FillMode == "file"
                         && t.FillAudioFillId is { Length: > 0 }
                         ? _db?.AudioFills.FindById(t.FillAudioFillId)?.Path
                         : null,
                     ffmpegPath: FfmpegPath,
                     audioHub: AudioHub,
                     tapPairIndex: i))).ToArray();
            // Dependents never attach spare streams (the encoder mixes
            // the PCM tap) — their streams are already decoded passthrough.
            _auxWorkers = trackWorkers.Where(b => !replacedBy.ContainsKey(b.Track.Name))
                .Select(b => b.Worker).ToArray();
            // A track named by a replaced policy becomes a replacement worker. All others go to
            // _auxWorkers, so each worker appears in exactly one list.
            _replaceWorkers = trackWorkers.Where(b => replacedBy.ContainsKey(b.Track.Name))
                .Select(b => new AudioTrackReplacement(b.Worker, replacedBy[b.Track.Name])).ToArray();
            // Workers from both lists are started here, before the engine that reads them is
            // built.
            foreach (var (_, worker) in trackWorkers)
            {
                worker.Start();
            }
        }
        // With no resolver the engine starts with no fill path and a zero timeout.
        var (engineFillPath, fillTimeoutSeconds) = ResolveFill?.Invoke(EffectiveFillId!) ?? (null, 0);
        _engine = new NdiDelayEngine(
            sourceName, NdiOutputName, Id, EffectiveMaxDepthSeconds,
            fillTimeoutSeconds, engineFillPath,
            FfmpegPath, Log.Logger,
            RaiseAlarm, ClearAlarm,
            Preview, MeterIn, MeterOut,
            _doc.DelayMode, _doc.TargetDelaySeconds, _doc.LoopFill,
            _audioTapIn, _audioTapOut,
            inputAudioPeak: FeedInputAudioPeak,
            fillNdiSource: EffectiveFillId == null ? _doc.FillNdiSourceName : null,
            auxTracks: _auxWorkers.Length > 0 ? _auxWorkers : null,
            protectedSourceMask: NdiAudioTrackPolicy.ProtectedMask(_doc.AudioTrackPolicies),
            replacements: _replaceWorkers.Length > 0 ? _replaceWorkers : null,
            audioTapInPairs: _audioTapInPairs, audioTapOutPairs: _audioTapOutPairs)
        {
            Notification = OnEngineNotification,
            ClipFactory = (pool, fmt) => new ClipWriter(pool, Id, _clipDirectory, _audit, _db, fmt, FfmpegPath),
            TriggerSink = (trig, decision) => _triggers.Insert(this, trig, decision),
            CueSink = OnCue
        };
        // Runtime toggles live on the channel, not the engine. Each one is reapplied after a
        // rebuild so the rebuild does not reset it.
        _engine.SetWatermarked(_delayWatermarked);
        _engine.SetDepthMaintenance(_doc.DepthMaintenance, _doc.DepthMaintSpacingSeconds,
            _doc.DepthErosionAlarmPercent);
        _engine.SetAudioProcessing(_doc.AudioProcessing);
        _engine.SetCensorConfig(_doc.Censor, CensorImagePath(_doc.Censor));
        _engine.SetSlateConfig(_doc.Slate, SlateImagePath(_doc.Slate));
        _engine.SetSlate(_slateActive);
        _engine.SetTransitionFades(_doc.TransitionFades);
        _engine.SetEncodeTaps(_tapSnapshot);
        ApplyCuePolicy();
        _engine.Start();
        _audit.Write(Id, "NDI_ENGINE_START", "system", "engine",
            $$"""{"source":"{{sourceName}}","output":"{{NdiOutputName}}"}""");
    }

    /// <summary>Switch the NDI input at a frame
    /// boundary WITHOUT reconnect (core atomic at publish → the gap slate covers
    /// the reconnect window). Takes on the next engine (re)start.</summary>
    public bool SetSource(string ndiName)
    {
        // Policies are per-source: they adopt the new source's
        // layout, which the next detection sample reports.
        bool reset = !string.Equals(_doc.NdiSourceName, ndiName, StringComparison.Ordinal)
                     && _doc.AudioTrackPolicies.Count > 0;
        if (!string.Equals(_doc.NdiSourceName, ndiName, StringComparison.Ordinal))
        {
            _doc.AudioTrackPolicies = new();
            _doc.DetectedAudioChannels = 0;
        }
        _doc.NdiSourceName = ndiName;
        NdiSourceName = ndiName;
        _db?.Channels.Update(_doc);
        // Without NDI, the source is only persisted and takes effect at the next start.
        if (NdiAvailable)
        {
            _engine?.Dispose();
            _engine = null;
            StartDelayEngine(ndiName);
        }

        return reset;
    }

    /// <summary>Disabled-channel reaper stop: tears the output, workers
    /// and clips down without the process-restart reaper. No-op for TEST wrappers
    /// that never started a thread.</summary>
    public void Stop()
    {
        _engine?.Dispose();
        _engine = null;
        StopAuxWorkers();
        StopSimLoop();
    }

    private void StopAuxWorkers()
    {
        foreach (var w in _auxWorkers)
        {
            // Each worker's dispose failure is swallowed so that the rest still get disposed and
            // both lists are always emptied.
            try { w.Dispose(); }
            catch { /* dispose must not wedge the channel generation swap */ }
        }
        _auxWorkers = [];
        foreach (var r in _replaceWorkers)
        {
            try { r.Worker.Dispose(); } catch { }
        }
        _replaceWorkers = [];
    }

    private void StopSimLoop()
    {
        if (_thread == null)
        {
            return;
        }

        _running = false;
        // The join waits at most 1 s. After that the thread reference is dropped regardless, and
        // _running = false stops the loop at its next check.
        _thread.Join(1000);
        _thread = null;
    }

    // ===================== Encode taps ======================

    /// <summary>Encode taps (multi-destination architecture): per-encoder SPMC output,
    /// constructed from the ENGINE THREAD ONLY — an enabled client attaches/detaches;
    /// the engine just holds a snapshot array and feeds O(1) per frame. Pipeline rebuilds
    /// keep untouched taps (tap-diff): only a slot-size change forces a new tap (ffmpeg
    /// reconnects). _tapLock guards the dictionary from API/client threads.</summary>
    private readonly Dictionary<int, EncodeTap> _encodeTaps = new();
    private readonly object _tapLock = new();
    private volatile EncodeTap[] _tapSnapshot = [];
    public EncodeTap? EncodeTapFor(int encoderId)
    {
        lock (_tapLock) return _encodeTaps.GetValueOrDefault(encoderId);
    }
    public bool HasEncodeTap(int encoderId)
    {
        lock (_tapLock) return _encodeTaps.ContainsKey(encoderId);
    }
    public bool AnyEncodeTap => _tapSnapshot.Length > 0;
    /// <summary>Snapshot for the managed pipeline's per-encoder taps (ENGINE-THREAD
    /// CONTRACT: read between its own frames, never concurrently with feeding).</summary>
    public EncodeTap[] EncodeTaps => _tapSnapshot;

    /// <summary>One shot of box-originated metadata: fed into the
    /// injected-metadata queue (the same path NDI metadata takes, which also covers the
    /// fill-switch queue purge) then snapped on the next published frame.</summary>
    internal void EmitOriginatedMetadata(string vancXml)
    {
        // The engine is read once, so a concurrent rebuild that sets _engine to null cannot fail
        // this call partway.
        var engine = _engine;
        if (engine is null)
        {
            return;
        }
        engine.AttachOriginatedMetadata(System.Text.Encoding.UTF8.GetBytes(vancXml));
    }
    /// <summary>Attach (or replace) one encoder's tap. The ring's slot sizes come from the
    /// running engine's pool, or the sim geometry when no engine runs.</summary>
    public EncodeRing AttachEncodeTap(int encoderId, string ringPath)
    {
        lock (_tapLock)
        {
            // Attaching always replaces an existing tap for the encoder, so one encoder never has
            // two rings.
            DetachLocked(encoderId);
            var pool = _engine?.Pool;
            var ring = EncodeRing.Create(ringPath, channelId: Id,
                videoCapacity: pool?.VideoSlotBytes ?? SimVideoSlotBytes,
                audioCapacity: pool?.AudioSlotBytes ?? SimAudioSlotBytes, frameSlots: 8);
            var tap = new EncodeTap(ring);
            _encodeTaps[encoderId] = tap;
            PublishTaps();
            return ring;
        }
    }

    /// <summary>Detach + destroy one encoder's tap.</summary>
    public void DetachEncodeTap(int encoderId)
    {
        lock (_tapLock)
        {
            DetachLocked(encoderId);
        }
    }

    private void DetachLocked(int encoderId)
    {
        if (!_encodeTaps.Remove(encoderId, out var tap))
        {
            return;
        }
        PublishTaps();
        // The sleep runs while _tapLock is held, so every attach and detach waits at least 100 ms
        // per removed tap. At 50 fps a frame lasts 20 ms, so 100 ms spans five frame periods for
        // the engine to move off the old snapshot.
        Thread.Sleep(100); // > 1 frame: engine has stopped feeding before destroy
        tap.Dispose();
    }

    private void PublishTaps()
    {
        var list = new EncodeTap[_encodeTaps.Count];
        int i = 0;
        foreach (var t in _encodeTaps.Values)
        {
            list[i++] = t;
        }
        // A new array is published rather than changing the old one. Readers iterating
        // _tapSnapshot keep a consistent set.
        _tapSnapshot = list;
        // Hot-publish on a running managed pipeline (engine-thread-aware).
        _engine?.SetEncodeTaps(_tapSnapshot);
    }

    private void SimLoop()
    {
        // The paced-output half of the machine mirrors the engine timing model
        // (period 20 ms, wait share 25%, alert at 50%).
        var pacer = new OutputPacer(20, 0.25, 0.50);
        // All three clocks start together, so the first frame is due at once and the 500 ms
        // source-loss window counts from loop start.
        long start = Environment.TickCount64, nextFrameMs = start, outputBaseMs = start;
        int heldSlot = -1;
        bool sourceMissing = false;
        while (_running)
        {
            long now = Environment.TickCount64;
            if (_sourcePresent && now >= nextFrameMs)
            {
                // Nominal stamp keeps held and live simulated frames aligned.
                nextFrameMs += 20;
                // If the loop falls behind, it restarts from now instead of bursting. Example:
                // nextFrameMs 1000 at now 1075 advances to 1020, which is still ≤ now, so it jumps
                // to 1095 and does not produce four catch-up frames.
                if (nextFrameMs <= now) { nextFrameMs = now + 20; } // catch-up guard
                outputBaseMs = now;
                if (sourceMissing) { ClearAlarm("ALARM_SOURCE_LOST"); sourceMissing = false; }

                if (_pool.TryAcquire(out int liveSlot))
                {
                    ref var h = ref _pool.Header(liveSlot);
                    h.InputFrameIndex = ++_inputFrameIndex;
                    Core.Counters.FrameIn();
                    // Only one held frame may wait for the pacer. A newer capture replaces it and
                    // frees the older slot, so a late deadline never airs stale input.
                    if (heldSlot >= 0) // the cancel case: the newer capture supersedes the held one
                    {
                        _pool.Release(heldSlot);
                        Core.Counters.SupersededFrame();
                        heldSlot = -1;
                    }
                    var action = pacer.OnInputFrame(now);
                    if (action == PacerAction.Emit)
                    {
                        EmitFrame(liveSlot);
                    }
                    else
                    {
                        Core.Counters.RephaseEvent();
                        heldSlot = liveSlot;
                    }
                }
            }

            // If no frame is held, heldSlot is -1, and EmitFrame runs as a cadence repeat. Output
            // keeps its 20 ms rhythm even when input has stopped or is being rephased.
            if (now >= pacer.NextWakeTicks && pacer.OnDeadline(now) == PacerAction.Emit)
            {
                Core.Counters.DeadlineEmission();
                int emitSlot = heldSlot;
                heldSlot = -1;
                EmitFrame(emitSlot); // -1 → wall-clock cadence repeat
            }

            // About 500 ms with no source frame, roughly 25 frames at 50 fps, raises source-lost
            // once. The next accepted source frame clears it in the branch above.
            if (!sourceMissing && now - outputBaseMs > 500)
            {
                RaiseAlarm("ALARM_SOURCE_LOST");
                sourceMissing = true;
            }

            // GetTick is the progression anchor: sleep to BOTH the next source frame and
            // the next deadline instant (if armed), never drifting on Sleep overshoot —
            // a late poll then chases by extra ticks in one iteration (throttle-resume).
            long wakeBy = Math.Min(_sourcePresent ? nextFrameMs : now + 20,
                pacer.NextWakeTicks == long.MaxValue ? now + 20 : pacer.NextWakeTicks);
            // The clamp to 1..20 ms keeps the loop from spinning at zero sleep and from
            // oversleeping a frame period. Pacing still follows the TickCount64 targets, not the
            // sleep length.
            int sleepMs = (int)Math.Clamp(wakeBy - Environment.TickCount64, 1, 20);
            Thread.Sleep(sleepMs);
        }
    }

    private void EmitFrame(int liveSlot)
    {
        var decision = Core.Tick(liveSlot);
        // The offered slot is CONSUMED unless its frame is the one being shown (a
        // rejected frame's remainder must be freed exactly once — schedule-mutation
        // asserts exactly-once per frame; this matters as metadata carries real bytes
        // now). A half-accepted frame owns the rest via its pool completion.
        bool liveShown = liveSlot >= 0 && Core.OfferInputSlot(liveSlot);
        _simCensor.OnFrame(_inputFrameIndex,
            decision.Kind is SourceKind.Live or SourceKind.Delay
                ? _pool.Header(decision.SlotIndex).InputFrameIndex : -1);
        Core.Counters.FrameOut();
        // The heartbeat advances only when a frame is actually emitted. A stalled loop therefore
        // shows as a stuck output index.
        if (HeartbeatWriter is { } heartbeat)
        {
            heartbeat.Writer.Beat(heartbeat.Slot, Core.OutputFrameIndex);
        }
        PushSimTones();

        foreach (var tap in _tapSnapshot)
        {
            tap.OnAiredFrame(_pool, in decision, Core.OutputFrameIndex, width: 0, height: 0,
                fpsNum: 50, fpsDen: 1);
        }
        TriggerRequest trig = default;
        // Triggers queued by the core during this tick are drained after the frame is decided, so
        // each one is recorded with the decision it aired with.
        while (Core.TryDequeueTrigger(out trig))
        {
            _triggers.Insert(this, trig, decision);
        }

        if (decision.Kind is SourceKind.Live or SourceKind.Delay)
        {
            // Metadata is released by the input index of the aired frame, so it leaves in step
            // with delayed video and not with capture.
            long frameIndex = _pool.Header(decision.SlotIndex).InputFrameIndex;
            var (emitted, skipDropped) = _releaser.OnAired(frameIndex, _metadataBuf);
            for (int i = 0; i < emitted; i++)
            {
                Core.Counters.MetadataOut();
            }

            if (skipDropped > 0)
            {
                Core.Counters.ScteSkipDrops(skipDropped);
                RaiseAlarm("ALARM_SCTE_IN_SKIP");
                _audit.Write(Id, "SCTE_DROPPED_IN_SKIP", "system", "engine", $$"""{"dropped":{{skipDropped}}}""");
            }
        }

        // A Delay decision's slot left the FIFO with this call and is freed here. Fill slots stay
        // with the fill.
        if (decision.Kind == SourceKind.Delay)
        {
            _pool.Release(decision.SlotIndex);
        }
        // This pairs with liveShown above. Releasing an accepted slot, or skipping a rejected one,
        // would corrupt the pool's free count.
        if (liveSlot >= 0 && !liveShown)
        {
            _pool.Release(liveSlot);
        }
    }

    public event Action<int, ChannelNotification>? NotificationRaised;

    private void OnNotification(ChannelNotification n)
    {
        switch (n.Event)
        {
            case ChannelEvent.InvalidCommand:
                _audit.Write(Id, "ERR_INVALID_STATE", n.Command.Source, n.Command.Principal,
                    $$"""{"command":"{{n.Command.Kind}}","state":"{{Core.State}}"}""", Core.Depth, Core.Depth);
                break;
            case ChannelEvent.Dumped:
            {
                string? clipId = _clips.Commit(Fps, n.SkipFirst, n.SkipLast, n.Command.Principal, n.Command.Source);
                // Queued metadata whose frames fall inside the dumped range is dropped with the
                // video. Any drop is counted, alarmed and audited.
                int dropped = _metadata.DropSkipped(n.SkipFirst, n.SkipLast);
                if (dropped > 0)
                {
                    Core.Counters.ScteSkipDrops(dropped);
                    RaiseAlarm("ALARM_SCTE_IN_SKIP");
                    _audit.Write(Id, "SCTE_DROPPED_IN_SKIP", "system", "engine", $$"""{"dropped":{{dropped}}}""");
                }
                _audit.Write(Id, "DUMP", n.Command.Source, n.Command.Principal, "{}", depth: Core.Depth);
                QueueDumpAlert(n, clipId, Fps);
                break;
            }
            case ChannelEvent.SessionFilled:
                // Auto-insert: a scheduled/playout hold-fill session
                // starting is the moment to cut away — the TS trigger carries the rule's
                // break duration (seconds→frames; count optional, single shot).
                if (_doc.AutoInsert.OnBuild && _doc.AutoInsert.TemplateId != null)
                {
                    Core.Enqueue(new ChannelCommand(CommandKind.Trigger, new TriggerRequest(
                        _doc.AutoInsert.TemplateId,
                        new Dictionary<string, string>
                        {
                            ["breakDurationFrames"] = n.BreakDurationFrames.ToString()
                        }), "system", "auto-insert"));
                }

                break;
            case ChannelEvent.SessionSpliced:
                if (_doc.AutoInsert.OnReturn && _doc.AutoInsert.TemplateId != null)
                {
                    Core.Enqueue(new ChannelCommand(CommandKind.Trigger,
                        new TriggerRequest(_doc.AutoInsert.TemplateId,
                            new Dictionary<string, string> { ["operation"] = "spliceEndNormal" }),
                        "system", "auto-insert"));
                }

                break;
            case ChannelEvent.OperatorClearRequired:
                RaiseAlarm("ALARM_FIFO_OVERFLOW");
                break;
        }

        NotificationRaised?.Invoke(Id, n);
    }

    /// <summary>External SCTE-104 metadata injection (Appendix A). Overflow raises the alarm.</summary>
    public bool InjectMetadata(ReadOnlySpan<byte> payload)
    {
        Core.Counters.MetadataIn();
        // Injected metadata is stamped with the latest captured input index, so it leaves when
        // that frame airs. A full queue refuses the payload, raises the alarm and returns false.
        if (_metadata.TryEnqueue(Interlocked.Read(ref _inputFrameIndex), payload))
        {
            return true;
        }

        RaiseAlarm("ALARM_METADATA_QUEUE");
        return false;
    }

    /// <summary>Deterministic sim audio: 1 kHz into "in", 440 Hz into "out", -18 dBFS sine.</summary>
    private void PushSimTones()
    {
        if (_audioTapIn == null || _audioTapOut == null)
        {
            return; // no AudioHub: the taps were never created
        }

        ToneBlock(_audioTapIn, ref _tonePhaseIn, 1000.0);
        ToneBlock(_audioTapOut, ref _tonePhaseOut, 440.0);
        // The sim reports a constant 0.125 peak, so a sim channel never reads as silent while
        // frames are emitted.
        FeedInputAudioPeak(0.125f); // drives sim silence detection like an NDI channel
    }

    /// <summary>Notifications from the running NDI delay engine's own core: dumps commit
    /// through the engine's clip writer at its bound frame rate.</summary>
    private void OnEngineNotification(ChannelNotification n)
    {
        switch (n.Event)
        {
            case ChannelEvent.Dumped:
            {
                // Dumps on an engine channel commit at the engine's bound frame rate, and fall
                // back to 50 fps only if the engine has gone.
                double fps = _engine?.Fps ?? SimFps;
                string? clipId = _engine?.Clips?.Commit(fps, n.SkipFirst, n.SkipLast,
                    n.Command.Principal, n.Command.Source);
                _audit.Write(Id, "DUMP", n.Command.Source, n.Command.Principal, "{}");
                QueueDumpAlert(n, clipId, fps);
                break;
            }
            case ChannelEvent.InvalidCommand:
                _audit.Write(Id, "ERR_INVALID_STATE", n.Command.Source, n.Command.Principal,
                    $$"""{"command":"{{n.Command.Kind}}"}""");
                break;
            case ChannelEvent.OperatorClearRequired:
                RaiseAlarm("ALARM_FIFO_OVERFLOW");
                break;
        }

        NotificationRaised?.Invoke(Id, n);
    }

    private void QueueDumpAlert(ChannelNotification n, string? clipId, double fps)
    {
        // SkipFirst and SkipLast are inclusive. Example: 100..149 gives 50 frames, which is 1.0 s
        // at 50 fps. A negative SkipFirst reports 0 frames.
        int frames = n.SkipFirst >= 0 ? (int)(n.SkipLast - n.SkipFirst + 1) : 0;
        Mailer?.QueueDumpAlert(new DumpAlert(Id, Name, n.Command.Principal, n.Command.Source,
            frames, frames / fps, DateTime.UtcNow, clipId));
    }

    /// <summary>Apply the silence-detection settings; disabling runs one pass so a raised
    /// silence alarm can clear.</summary>
    public void SetSilenceDetect(SilenceDetectSettings s)
    {
        _doc.SilenceDetect = s;
        _silenceCfg = s;
        // Disabling feeds one zero-peak pass so the detector can report a clear for an alarm it
        // had raised.
        if (!s.Enabled)
        {
            Detect(Environment.TickCount64, 0f);
        }
    }

    /// <summary>SnapLock video-silence detection: the per-frame delivered-audio
    /// peak drives the shared AudioSilenceDetector; edges raise/clear ALARM_VIDEO_SILENCE. A
    /// SOURCE_LOST hold carries the last feed (the supervisor sweeps non-derivable alarms), so
    /// its zeros read as "no new audio", not silence.</summary>
    public void FeedInputAudioPeak(float maxPeak)
    {
        long now = Environment.TickCount64;
        Interlocked.Exchange(ref _lastAudioFeedMs, now);
        Detect(now, maxPeak);
    }

    /// <summary>Called each supervisor pass: on an NDI channel the feed can stop entirely
    /// (silence-hold in the engine, RTP pacing) — no feed for over 2 s is treated as
    /// silence too.</summary>
    public void PumpSilenceStall(long nowMs)
    {
        if (!_silenceCfg.Enabled)
        {
            return;
        }

        // With no peak fed for more than 2 s, the gap is treated as silence. This only runs while
        // detection is enabled.
        if (nowMs - Interlocked.Read(ref _lastAudioFeedMs) > 2000)
        {
            Detect(nowMs, 0f);
        }
    }

    private void Detect(long nowMs, float peak)
    {
        // The source-lost flag is passed in so the detector can treat zeros during a source hold
        // as missing audio rather than silence.
        switch (_silence.Feed(nowMs, peak, _silenceCfg, HasAlarm("ALARM_SOURCE_LOST")))
        {
            case AudioSilenceDetector.Transition.Raised: RaiseAlarm("ALARM_VIDEO_SILENCE"); break;
            case AudioSilenceDetector.Transition.Cleared: ClearAlarm("ALARM_VIDEO_SILENCE"); break;
        }
    }

    /// <summary>The engine channel's FrameCensor (sim channels have no engine; tests use the
    /// standalone _simCensor). The Censor REST handler enqueues its operator commands here.</summary>
    public FrameCensor ActiveCensor => _engine?.Censor ?? _simCensor;
    public void SetCensorConfig(FrameCensorSettings s)
    {
        _doc.Censor = s; // raw image id; the server resolves the asset path and reapplies via ApplyCensor / engine call
        _simCensor.Configure(s, Fps);
        _engine?.SetCensorConfig(s, CensorImagePath(s));
    }

    /// <summary>v7 download fills: resolve the configured video-fill image (a managed fill) to
    /// a file path for the censor/slate (null if unset or unresolved).</summary>
    private string? CensorImagePath(FrameCensorSettings s)
    {
        var id = s.VideoImageFillId;
        return id is { Length: > 0 } && ResolveFill is { } r ? r(id).Path : null;
    }

    /// <summary>SnapLock — global slate show/hide (engine channel only; a sim channel
    /// has no engine transport so slate is a no-op count-free state).</summary>
    public bool SlateActive => _slateActive;
    public void SetSlateActive(bool on)
    {
        // A repeat with the same state returns early, so SlateChanged and the engine see only real
        // changes.
        if (_slateActive == on)
        {
            return;
        }

        _slateActive = on; // optimistic UI; engine latches the flip at the safe point
        _engine?.SetSlate(on);
        SlateChanged?.Invoke(Id, on); // persist the live slate state (survives restart)
    }

    /// <summary>Wire by SnapLockDependencies: fires after SetSlateActive so the host can
    /// persist the live slate flag (or clear it on a censor-driven auto-clear).</summary>
    public Action<int, bool>? SlateChanged { get; set; }
    public void SetSlateConfig(SlateSettings s)
    {
        _doc.Slate = s; // the channel store persists this doc
        _engine?.SetSlateConfig(s, SlateImagePath(s));
    }

    private string? SlateImagePath(SlateSettings s)
        => s.FillId is { Length: > 0 } && ResolveFill is { } r ? r(s.FillId).Path : null;

    /// <summary>Fade (VO) overlay: park/clear the fade target (engine or sim blend).</summary>
    public void SetTransitionFades(TransitionFadeSettings s)
    {
        _doc.TransitionFades = s;
        _engine?.SetTransitionFades(s);
    }

    /// <summary>Every SCTE cue (heard / applied / gate-rejected) reaches the SSE bus + audit trail.</summary>
    public event Action<ScteCueEvent>? ScteCue;
    private void OnCue(ScteCueEvent e)
    {
        _audit.Write(Id, e.Aired ? "SCTE_AIRED" : "SCTE_RECEIVED", "system", "engine",
            JsonSerializer.Serialize(e));
        ScteCue?.Invoke(e);
    }
    public bool ScteBlockActive { get; private set; }
    public long ScteBlockedCues => _engine?.BlockedCues ?? 0;

    /// <summary>Per-direction SCTE policy: derived by the
    /// composition root as atomic CueGate.Publish calls; the management block stays the
    /// emergency mute on top.</summary>
    public void SetSctePolicy(SctePolicySettings s)
    {
        _doc.Scte = s;
        ApplyCuePolicy();
    }

    /// <summary>The manual SCTE block toggle: applies the switch, audits
    /// and exposes the flag on the status document. Integration watcher hooks remain a
    /// deviation (LocalSystem service has no default mapped-drive visibility).</summary>
    public void SetScteBlock(bool active, string user, string source)
    {
        // A repeat with the same state neither reapplies the policy nor writes a duplicate audit
        // entry.
        if (ScteBlockActive == active)
        {
            return;
        }

        ScteBlockActive = active;
        ApplyCuePolicy();
        _audit.Write(Id, active ? "SCTE_BLOCKED" : "SCTE_UNBLOCKED", source, user, "{}");
    }

    private void ApplyCuePolicy()
    {
        var s = _doc.Scte;
        // The manual block travels inside the same policy as the per-direction settings, so the
        // two are applied together.
        _engine?.SetCuePolicy(new CueGate.CuePolicy(
            s.ReEmitNdi, s.ConvertToScte35, s.DropAbsolute, s.AbsoluteToleranceFrames,
            s.BlockSpliceOut, s.BlockSpliceIn, s.BlockTimeSignal, ScteBlockActive));
        _engine?.SetPassNonScteMetadata(s.PassNonScteMetadata);
    }

    /// <summary>Censor command path: the Censor REST layer enqueues commands ON THE OPERATOR
    /// THREAD; the callback forwards them to the ENGINE THREAD's FrameCensor (only thread that
    /// may mutate it) and audits — trigger sources stay disabled for censor scheduling.</summary>
    public void EnqueueCensor(FrameCensorCommand cmd)
    {
        ActiveCensor.Enqueue(cmd);
        CensorEnqueued?.Invoke(Id, cmd);
    }
    public Action<int, FrameCensorCommand>? CensorEnqueued { get; set; }

    /// <summary>Lock machine integration: mirrors ChannelDoc.LockToChannelId for the status
    /// payload. The supervisor reassigns once the leader reaches Live;
    /// null on a persisted value means it releases on the next pass — the pending
    /// state lives only in the supervisor's in-memory machine (a restart re-detects the
    /// unlocked disagreement and releases the same way; recorded deviation).</summary>
    public int? LockedToChannelId { get; private set; }
    public void SetLockedTo(int? leader)
    {
        _doc.LockToChannelId = leader;
        LockedToChannelId = leader;
    }
    /// <summary>File path for a managed fill id (null = unresolved), for the reference slate
    /// "file" mode. Wired by the server to the version registry.</summary>
    public Func<string, (string? Path, int TimeoutSeconds)>? ResolveFill { get; init; }
    public bool SourcePresent { get => _sourcePresent; set => _sourcePresent = value; }
    public (Heartbeat Writer, int Slot)? HeartbeatWriter { get; init; }
    public bool NdiAvailable { get; init; }
    public PreviewHub? Preview { get; init; }
    public AudioStreamHub? AudioHub { get; init; }
    /// <summary>Audio visibility ("make sure signals can be seen"): the tap's
    /// already-updated NDI meter — no re-decode, always available without the processor.</summary>
    public AudioMeter? MeterFor(string tap) => tap == "in" ? MeterIn : tap == "out" ? MeterOut : null;
    /// <summary>SnapLock — monitoring any channel N: the AudioIo device fed by an `aux`/`replace`
    /// audio-ingest track on this channel, paired with its meter/detail; null = not an audio-ingest
    /// channel (the caller falls back to the `mon:` ordinal).</summary>
    public object? AudioIoMonitor(string ioId)
    {
        // Only tracks fed by an audio I/O device and matching ioId are considered. The first one
        // with a running worker wins.
        for (int i = 0; i < _doc.AuxAudioTracks.Count; i++)
        {
            var t = _doc.AuxAudioTracks[i];
            if (t.Source != "io")
            {
                continue;
            }

            if (!string.Equals(t.AudioIoId, ioId, StringComparison.Ordinal))
            {
                continue;
            }

            // Resolve the feeding worker: an aux track first, then a replace track (which
            // carries its OWN worker inside AudioTrackReplacement, not in _auxWorkers).
            var worker = _auxWorkers.FirstOrDefault(w => w.Name == t.Name)
                         ?? _replaceWorkers.FirstOrDefault(
                             r => r.Worker.Name == t.Name)?.Worker;
            if (worker is null)
            {
                continue; // configured but not running (disabled) — `mon:` fallback
            }

            // The tap name uses the track's index in AuxAudioTracks, not its position in either
            // worker list.
            bool replace = _replaceWorkers.Any(r => r.Worker.Name == t.Name);
            return new
            {
                assigned = true,
                setting = replace ? "replace" : "aux", setRef = t.Name,
                channelId = Id, tap = "aux" + i, meter = worker.MeterIn.Snapshot(),
            };
        }

        return null;
    }
    /// <summary>Per-aux-track meter + receive state (key 3 multi-track monitoring).</summary>
    public object[] AuxTrackMeters() =>
        _auxWorkers.Select(w => (object)new { name = w.Name, receiving = w.Receiving, input = w.MeterIn.Snapshot(), output = w.MeterOut.Snapshot() }).ToArray();
    public string Mode => _engine != null ? "ndi-delay" : "engine-sim";
    public double EffectiveFps => _engine?.Fps ?? Fps;
    public BoundVideoFormat? BoundFormat => _engine?.Bound;
    public bool DelayWatermarked => _delayWatermarked;
    public void SetDelayWatermarked(bool on)
    {
        _delayWatermarked = on;
        _engine?.SetWatermarked(on);
    }

    /// <summary>Receivers and SCTE-104 tests must look at the LIVE pipeline's ChannelCore
    /// (the one behind OutputName): the standalone `_core` only drives the sim loop and
    /// goes dead the moment NDI output starts, so dispatching to it landed in a void.</summary>
    public ChannelCore ActiveCore => _engine?.Core ?? Core;

    public void SetAudioProcessing(AudioProcessingSettings s)
    {
        _doc.AudioProcessing = s;
        _engine?.SetAudioProcessing(s);
    }

    /// <summary>Current limiter gain reduction in dB (0 = none), 0 on sim/no engine.</summary>
    public double ReadGainReductionDb() => _engine?.ReadGainReductionDb() ?? 0;

    public void RaiseAlarm(string code)
    {
        bool raised;
        lock (_activeAlarms)
        {
            // A repeat raise is not audited and keeps the first raise time in _alarmRaisedUtc. It
            // still refreshes _alarmLastRaisedMs, so each re-raise restarts the auto-clear
            // countdown.
            raised = !_activeAlarms.Contains(code);
            if (raised)
            {
                _activeAlarms.Add(code);
                _alarmRaisedUtc[code] = DateTime.UtcNow;
            }
            _alarmLastRaisedMs[code] = Environment.TickCount64;
        }
        // The audit write happens outside the lock, so a slow audit store never blocks alarm
        // queries.
        if (raised)
        {
            _audit.Write(Id, "ALARM_RAISED", "system", "engine", "{\"alarm\":\"" + code + "\"}");
        }
    }

    public void ClearAlarm(string code)
    {
        bool cleared;
        lock (_activeAlarms)
        {
            // The raise time is dropped along with the code. Raising the code again later records
            // a fresh time.
            cleared = _activeAlarms.Remove(code);
            _alarmRaisedUtc.Remove(code);
        }
        if (cleared)
        {
            _audit.Write(Id, "ALARM_CLEARED", "system", "engine", "{\"alarm\":\"" + code + "\"}");
        }
    }

    /// <summary>Auto-clear momentary alarm codes after their catalogue AutoClearSeconds
    /// without a re-raise. Held until the operator acknowledges spectrum-impacting codes —
    /// those stay raised because the catalogue marks them non-momentary.</summary>
    public void SweepMomentaryAlarms(long nowMs)
    {
        List<string>? expired = null;
        lock (_activeAlarms)
        {
            foreach (var code in _activeAlarms)
            {
                var info = AlarmCatalog.Get(code);
                if (!info.Momentary)
                {
                    continue;
                }
                // The countdown is measured from the latest raise. Example: with AutoClearSeconds
                // = 10, a code last raised at 5000 ms clears on the first sweep after 15000 ms.
                // Codes with no recorded time never expire here.
                if (_alarmLastRaisedMs.TryGetValue(code, out long t) && nowMs - t > info.AutoClearSeconds * 1000L)
                {
                    (expired ??= []).Add(code);
                }
            }
        }

        // Codes are collected under the lock and cleared after it is released. ClearAlarm takes
        // the same lock and writes the audit, and the list must not change while it is being
        // enumerated.
        if (expired != null)
        {
            foreach (var code in expired)
            {
                ClearAlarm(code);
            }
        }
    }

    /// <summary>Operator Requests: snapshot the channel's ACTIVE alarm codes. Access
    /// is guarded by _activeAlarms lock. Returned as a copy so the REST handler can
    /// serialise without holding the lock.</summary>
    public IReadOnlyList<string> ActiveAlarms
    {
        // A copy is returned, so callers can enumerate without holding the lock while alarms
        // change.
        get { lock (_activeAlarms) { return _activeAlarms.ToArray(); } }
    }

    /// <summary>Dedup: when an enabled
    /// encoder has ITS OWN audio processing on this channel, the channel processor's
    /// limiter+clean would stack on the encoder's (double clean/limit). Pure predicate;
    /// the composition root calls it on set/on encoder config changes.</summary>
    public static bool IsDoubleProcessing(ChannelDoc doc,
        IEnumerable<VideoEncoderDoc> encoders)
        => doc.AudioProcessing.Enabled && encoders.Any(e => e.Enabled
            && e.Config.SourceKind == "channel"
            && e.Config.SourceChannel == doc.Id
            && e.Config.AudioProcessing?.Enabled == true);

    /// <summary>SnapLock: the channel processor is an rdxAudioProcessor (modal limiter +
    /// optional clean_mode dialog unit) — raise/clear the double-processing observable.</summary>
    public void EvaluateDoubleProcessing(ChannelDoc doc, IEnumerable<VideoEncoderDoc> encoders)
    {
        if (IsDoubleProcessing(doc, encoders))
        {
            RaiseAlarm("ALARM_ENCODE_DOUBLE_PROC");
        }
        else
        {
            ClearAlarm("ALARM_ENCODE_DOUBLE_PROC");
        }
    }

    /// <summary>Alarm visibility ("Alarms can be confusing. Hide
    /// the 'Source Lost' red alarms when the TS Output is disabled."): the server wires
    /// this projection onto every runtime; it filters the PAYLOAD only — the bus,
    /// mail alerts, the audit log and alarm state always see the full set (filter at
    /// display, not at capture).</summary>
    public Func<int, string, IReadOnlyList<(string Code, DateTime RaisedUtc)>,
        IReadOnlyList<string>>? AlarmDisplayFilter { get; set; }

    /// <summary>Code → raised UTC; access guarded by _activeAlarms lock.</summary>
    private readonly Dictionary<string, DateTime> _alarmRaisedUtc = new();

    /// <summary>The alarms an operator can actually see/act on right now — the
    /// <see cref="AlarmDisplayFilter"/> projection applied.
    /// </summary>
    public IReadOnlyList<string> VisibleAlarms
        => AlarmDisplayFilter?.Invoke(Id, Name, ActiveAlarmsWithSince) ?? ActiveAlarms;

    public IReadOnlyList<(string Code, DateTime RaisedUtc)> ActiveAlarmsWithSince
    {
        get
        {
            lock (_activeAlarms)
            {
                var withSince = new (string Code, DateTime RaisedUtc)[_activeAlarms.Count];
                for (int i = 0; i < _activeAlarms.Count; i++)
                {
                    // A code with no recorded raise time reports the current time.
                    withSince[i] = (_activeAlarms[i],
                        _alarmRaisedUtc.GetValueOrDefault(_activeAlarms[i], DateTime.UtcNow));
                }

                return withSince;
            }
        }
    }

    /// <summary>True when the alarm code is currently active. Reads under _activeAlarms lock.</summary>
    public bool HasAlarm(string code)
    {
        lock (_activeAlarms)
        {
            return _activeAlarms.Contains(code);
        }
    }

    public object Status()
    {
        var core = ActiveCore; // the running engine's core; the sim-only `Core` field is dead once NDI output owns the pipeline
        double fps = EffectiveFps;
        // What the channel now observes replaces what it has: re-detection (rebind,
        // restart) must track a changed source. Persist only on a genuine change.
        int detected = _engine?.AudioChannelsSeen ?? 0;
        // The channel count is written back only when the live probe reports a positive count that
        // differs from the stored one, so polling status does not write to the database every
        // time.
        if (detected > 0 && detected != _doc.DetectedAudioChannels)
        {
            _doc.DetectedAudioChannels = detected;
            // The stored record is updated, not _doc, so that other unsaved document fields are
            // not persisted as a side effect.
            var stored = _db?.Channels.FindById(Id);
            if (stored != null)
            {
                stored.DetectedAudioChannels = detected;
                _db!.Channels.Update(stored);
            }
        }

        var fmt = BoundFormat;
        return new
        {
            id = Id,
            name = Name,
            kind = _doc.Kind == ChannelKind.Audio ? "audio" : "video",
            enabled = true,
            mode = Mode, // ndi-delay | engine-sim
            delayLicenceAssigned = _doc.DelayLicenseAssigned,
            delayWatermarked = DelayWatermarked,
            delayMode = _doc.DelayMode,
            targetDelaySeconds = _doc.TargetDelaySeconds,
            loopFill = _doc.LoopFill,
            depthMaintenance = _doc.DepthMaintenance,
            depthMaintSpacingSeconds = _doc.DepthMaintSpacingSeconds,
            depthErosionAlarmPercent = _doc.DepthErosionAlarmPercent,
            lockedToChannelId = LockedToChannelId, // Lock machine (null = free)
            slate = _doc.Slate,
            slateActive = SlateActive,
            maxDepthSeconds = EffectiveMaxDepthSeconds,
            alertGroupIds = _doc.AlertGroupIds,
            alarmAlertGroupIds = _doc.AlarmAlertGroupIds,
            silenceDetect = _doc.SilenceDetect,
            scte = _doc.Scte,
            scteBlockActive = ScteBlockActive,
            scteBlockedCues = ScteBlockedCues,
            state = core.State.ToString(),
            ndiSource = NdiSourceName,
            outputName = NdiOutputName,
            fillId = FillId,
            scheduledFillId = ScheduledFillId,
            freezeFill = _doc.FreezeFill,
            fillNdiSource = _doc.FillNdiSourceName,
            boundFormat = fmt is null ? null : new
            {
                w = fmt.Width,
                h = fmt.Height,
                fpsNum = fmt.FpsNum,
                fpsDen = fmt.FpsDen,
                fps = (double)fmt.FpsNum / fmt.FpsDen,
                pixelFormat = fmt.PixelFormat,
                par = fmt.Par,
                progressive = fmt.Progressive
            },
            audioProcessing = _doc.AudioProcessing,
            // Live probe wins over the persisted last-known count (the source may be
            // configured after the pipeline started, or the fact may predate this run).
            audioChannelsSeen = detected > 0 ? detected : _doc.DetectedAudioChannels,
            audioChannelsProbed = detected > 0, // false = the count is last known/config
            depthFrames = core.Depth,
            depthSeconds = core.Depth / fps,
            alarms = VisibleAlarms,
            alarmDetails = core.Counters.Snapshot(core.Depth)
        };
    }

    /// <summary>
    /// Synthesized minimal status for a disabled channel: a disabled
    /// channel has no runtime, but the webpage's 10-second cycle still needs a
    /// status graphic for every channel including disabled ones — mirrors the live
    /// status shape so handling can treat disabled channels uniformly.
    /// </summary>
    public static object DisabledStatus(ChannelDoc doc) => new
    {
        id = doc.Id,
        name = doc.Name,
        kind = doc.Kind == ChannelKind.Audio ? "audio" : "video",
        enabled = false,
        mode = "engine-sim",
        delayLicenceAssigned = doc.DelayLicenseAssigned,
        delayWatermarked = false,
        delayMode = doc.DelayMode,
        targetDelaySeconds = doc.TargetDelaySeconds,
        loopFill = doc.LoopFill,
        depthMaintenance = doc.DepthMaintenance,
        depthMaintSpacingSeconds = doc.DepthMaintSpacingSeconds,
        depthErosionAlarmPercent = doc.DepthErosionAlarmPercent,
        lockedToChannelId = doc.LockToChannelId,
        slate = doc.Slate,
        slateActive = false,
        maxDepthSeconds = doc.MaxDepthSeconds,
        alertGroupIds = doc.AlertGroupIds,
        alarmAlertGroupIds = doc.AlarmAlertGroupIds,
        silenceDetect = doc.SilenceDetect,
        scte = doc.Scte,
        scteBlockActive = false,
        scteBlockedCues = 0L,
        state = "Live",
        ndiSource = doc.NdiSourceName,
        outputName = "Airlock " + doc.Name,
        fillId = doc.FillId,
        scheduledFillId = (string?)null,
        freezeFill = doc.FreezeFill,
        fillNdiSource = doc.FillNdiSourceName,
        boundFormat = (object?)null,
        audioProcessing = doc.AudioProcessing,
        audioChannelsSeen = doc.DetectedAudioChannels,
        audioChannelsProbed = false, // never probed: disabled channels are not monitored
        depthFrames = 0,
        depthSeconds = 0.0,
        alarms = Array.Empty<string>(),
        alarmDetails = new Dictionary<string, long>()
    };

    public void Dispose()
    {
        Stop();
        _audioTapIn?.Dispose();
        _audioTapOut?.Dispose();
        // Without an AudioHub these arrays stay empty and the loops do nothing.
        foreach (var t in _audioTapInPairs)
        {
            t.Dispose();
        }
        foreach (var t in _audioTapOutPairs)
        {
            t.Dispose();
        }
        // The pool is disposed last, after Stop has stopped the engine and sim thread, so no frame
        // still points into it.
        _pool.Dispose();
    }

    private void ToneBlock(OpusTapStreamer tap, ref double phase, double hz)
    {
        // 20·log10(0.125) ≈ -18.06 dBFS. This is the same level reported to silence detection in
        // PushSimTones.
        const double PeakAmp = 0.125; // -18 dBFS
        // Radians per sample at 48 kHz. For 1000 Hz, step = 2π·1000/48000 ≈ 0.1309, and one
        // 960-sample block holds exactly 20 cycles.
        double step = 2.0 * Math.PI * hz / 48000.0;
        for (int i = 0; i < _toneBuf.Length; i++)
        {
            _toneBuf[i] = (float)(Math.Sin(phase) * PeakAmp);
            phase += step;
        }

        if (phase > 2.0 * Math.PI)
        {
            // This wraps the phase back into [0, 2π) once per block, so the double never grows
            // without bound and loses sine precision. Example: a phase of 14.0 loses 2π × 2 and
            // becomes about 1.434.
            phase -= 2.0 * Math.PI * Math.Floor(phase / 2.0 / Math.PI);
        }

        tap.PushMono(_toneBuf, 48000);
    }
}

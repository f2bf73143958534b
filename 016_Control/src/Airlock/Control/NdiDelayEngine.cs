using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Airlock.Engine;
using Airlock.Interop;
using Serilog;

namespace Airlock.Control;

/// <summary>
/// One NDI delay channel: receive V/A/Meta -> fixed-depth frame delay -> send V/A/Meta.
/// The receive format drives the send format (a delay, not a converter); the engine only
/// re-times. Dedicated thread; the channel's NDI native calls are confined to it.
/// </summary>
public sealed partial class NdiDelayEngine : IDisposable
{
    private const int DefaultFillSeconds = 2;
    private const int PreviewThrottleMs = 200;   // ~5 fps input thumbnail
    private readonly string _sourceName, _outputName;
    private readonly int _channelId;
    private readonly int _maxDepthSeconds;
    private readonly int _fillFrameHint;
    /// <summary>Fill asset path: conformed through ffmpeg into the fill slots. Null, missing or
    /// undecodable -> freeze-frame fill.</summary>
    private readonly string _fillPath;
    /// <summary>Live-fill source: an NDI sender whose frames feed a slot ring that the fill player
    /// airs. Null -> asset or freeze-frame fill.</summary>
    private readonly string _fillNdiSource;
    private const int LiveFillRingSlots = 8;
    /// <summary>Latest published live-fill slot; -1 until the first arrives (slot[0] airs until then).</summary>
    private int _liveFillLatest = -1;
    private Thread? _fillRecvThread;
    private volatile bool _fillRecvRunning;
    private readonly string? _ffmpegPath;
    private readonly ILogger _log;
    private readonly Action<string> _raiseAlarm;
    /// <summary>Clear an alarm when its watchdog condition goes away.</summary>
    private readonly Action<string> _clearAlarm;
    private readonly Action<float>? _inputAudioPeak;
    private readonly PreviewHub? _preview;
    private readonly AudioMeter? _meterIn;
    private readonly AudioMeter? _meterOut;

    private Thread? _thread;
    private volatile bool _running;
    private double _fps = 50;
    private FramePool? _pool;
    private DelayFifo? _fifo;
    private ChannelCore? _core;
    private MetadataQueue? _metaQueue;
    private MetadataReleaser? _metaReleaser;
    private byte[] _metaReleaseBuf = Array.Empty<byte>();     // releaser scratch
    private byte[] _metaDecodeBuf = Array.Empty<byte>();      // VANC decode scratch
    private nint _sendHandle;
    private Action<byte[], int>? _sendMetaFrame;
    private long _airedForMeta = -1;
    private volatile bool _passNonScte = true;                // pass/strip non-SCTE caption elements
    private byte[] _originBuf = Array.Empty<byte>();          // latched originated metadata copy
    private int _originLen;

    private volatile bool _watermarked;
    private VideoWatermark? _videoWatermark;
    private WatermarkTone? _wmTone;
    private byte[] _wmVideoScratch = Array.Empty<byte>();
    private float[] _audioEmitScratch = Array.Empty<float>();
    private float[] _wmToneMono = Array.Empty<float>();
    private bool _depthMaintEnabled;
    private double _depthMaintSpacingSeconds = 10;
    private int _depthErosionAlarmPercent = 10;
    private int _heldDelaySlot = -1;
    private readonly AudioProcessor _audioProc = new AudioProcessor(16);
    private VideoCensorMask? _videoMask;
    private string? _censorImagePath;
    private FrameCensorSettings _censorCfg = new FrameCensorSettings();
    private VideoFormat? _lockedFmt;
    private volatile bool _slateActive;
    private volatile bool _slateMute = true;
    private VideoCensorMask? _slateMask;
    private string? _slateImagePath;
    private readonly TransitionFader _fader = new TransitionFader();
    private TransitionFadeSettings _fadeCfg = new TransitionFadeSettings();
    private byte[] _fadeFromScratch = Array.Empty<byte>();
    private byte[] _fadeVideoScratch = Array.Empty<byte>();
    private float[] _tapAudioScratch = Array.Empty<float>();
    private byte[] _tapVideoScratch = Array.Empty<byte>();
    private int _tapAudioSamples;
    private bool _fadeFromValid;
    private int _prevAiredSlot = -1;
    private bool _sawDump;
    private volatile int _audioChannelsSeen;
    private readonly string _delayMode;
    private readonly double _targetDelaySeconds;
    private readonly bool _loopFill;
    private readonly OpusTapStreamer? _audioTapIn;
    private readonly OpusTapStreamer? _audioTapOut;
    private long _inputFrameIndex;
    private bool _breakOpen;
    private long _blockedCues;

    /// <summary>Forwarded core notifications; read once when the pool is bound.</summary>
    public Action<ChannelNotification>? Notification { get; set; }

    public ChannelCore? Core => _core;
    /// <summary>Frame buffer pool; null until the source format is locked.</summary>
    internal FramePool? Pool => _pool;
    internal void SetPassNonScteMetadata(bool pass) => _passNonScte = pass;

    internal Action<Airlock.Engine.TriggerRequest, Airlock.Engine.SourceDecision>? TriggerSink { get; set; }
    /// <summary>Latches originated metadata XML (NUL-terminated) for the next release.</summary>
    internal void AttachOriginatedMetadata(ReadOnlySpan<byte> utf8Xml)
    {
        // Needs room for the payload plus one terminator byte, so a payload of exactly the buffer
        // length is refused; an empty buffer means the pool is not bound yet.
        if (_originBuf.Length == 0 || utf8Xml.Length >= _originBuf.Length) { _raiseAlarm("ALARM_METADATA_QUEUE"); return; }
        // The terminator is written past the copied bytes; _originLen records the payload length
        // without it.
        utf8Xml.CopyTo(_originBuf); _originBuf[utf8Xml.Length] = 0; _originLen = utf8Xml.Length;
    }
    /// <summary>SCTE-35 conversion fan-out: the attached encode taps. Empty array (default) = no conversion.</summary>
    private volatile EncodeTap[] _encodeTaps = Array.Empty<EncodeTap>();
    internal void SetEncodeTaps(EncodeTap[] taps) => _encodeTaps = taps;

    public double Fps => _fps;
    public bool Ready => _core is not null;
    public BoundVideoFormat? Bound { get; private set; }

    public void SetWatermarked(bool on) => _watermarked = on;
    public bool Watermarked => _watermarked;

    public void SetDepthMaintenance(bool enabled, double spacingSeconds, int alarmPercent)
    {
        _depthMaintEnabled = enabled;
        // Spacing is held to 1 s to 1 h; the core gets it in frames, e.g. 10 s at 50 fps is 500
        // frames.
        _depthMaintSpacingSeconds = Math.Clamp(spacingSeconds, 1, 3600);
        // The erosion alarm fires when depth falls below (100 - percent)% of the maintenance
        // target, so 10 means below 90%.
        _depthErosionAlarmPercent = Math.Clamp(alarmPercent, 1, 90);
        // Before the pool is bound the core is null and only the fields are stored; TryAllocate
        // applies them when the core is created.
        _core?.ConfigureDepthMaintenance(enabled, (int)Math.Round(_depthMaintSpacingSeconds * _fps));
    }

    public void SetAudioProcessing(AudioProcessingSettings s) => _audioProc.Configure(s);

    public FrameCensor Censor { get; } = new FrameCensor();

    /// <summary>Censor settings take effect at once; a changed image is conformed off-thread once the format is locked.</summary>
    public void SetCensorConfig(FrameCensorSettings s, string? imagePath = null)
    {
        _censorCfg = s;
        Censor.Configure(s, _fps);
        // The same image path means no re-conform; only the settings change.
        if (string.Equals(imagePath, _censorImagePath, StringComparison.Ordinal)) return;
        _censorImagePath = imagePath;
        // Before the format is locked there is no mask yet; TryAllocate conforms the stored path
        // when it binds.
        if (_lockedFmt is VideoFormat fmt && _videoMask is { } mask)
            Task.Run(() => mask.SetImage(ConformStill(fmt, imagePath)));
    }

    public void SetSlate(bool on) => _slateActive = on;
    public bool SlateActive => _slateActive;

    public void SetSlateConfig(SlateSettings s, string? imagePath = null)
    {
        _slateMute = s.MuteAudio;
        // The mute flag applies at once even when the image is unchanged.
        if (string.Equals(imagePath, _slateImagePath, StringComparison.Ordinal)) return;
        _slateImagePath = imagePath;
        if (_lockedFmt is VideoFormat fmt && _slateMask is { } mask)
            Task.Run(() => mask.SetImage(ConformStill(fmt, imagePath)));
    }

    public double ReadGainReductionDb() => _audioProc.ReadGainReductionDb();

    public void SetTransitionFades(TransitionFadeSettings s)
    {
        _fadeCfg = s;
        _fader.Configure(s, _fps);
    }

    public Func<FramePool, ClipFormat, ClipWriter>? ClipFactory { get; set; }
    public ClipWriter? Clips { get; private set; }
    public int AudioChannelsSeen => _audioChannelsSeen;

    /// <summary>Per-plane sample capacity of one frame's audio.</summary>
    private const int MaxAudioSamplesPerFrame = 4096;
    /// <summary>Planes in a slot's audio block.</summary>
    private const int MaxAudioChannels = 16;
    private const int AudioChannelStrideBytes = 16384;
    /// <summary>Per-pair audio taps for the input and output sides.</summary>
    private readonly OpusTapStreamer[] _audioTapInPairs;
    private readonly OpusTapStreamer[] _audioTapOutPairs;
    private readonly AuxTrackWorker[] _auxTracks;
    private readonly uint _protectedSourceMask;
    private readonly int _auxPlaneCount;
    /// <summary>Track replacement rings; each writes its planes starting at BaseChannel.</summary>
    private readonly AudioTrackReplacement[] _replacements;

    /// <summary>The fill asset's audio is conformed to 48 kHz stereo f32le.</summary>
    private const int FillAudioRate = 48000;
    private const int FillAudioChannels = 2;
    private int[] _fillSlots = Array.Empty<int>();

    public NdiDelayEngine(string sourceName, string outputName, int channelId, int maxDepthSeconds,
        int fillFrameHint, string? fillPath, string? ffmpegPath, ILogger log,
        Action<string> raiseAlarm, Action<string> clearAlarm,
        PreviewHub? preview, AudioMeter? meterIn, AudioMeter? meterOut,
        string delayMode = "toAsset", double targetDelaySeconds = 4.0, bool loopFill = false,
        OpusTapStreamer? audioTapIn = null, OpusTapStreamer? audioTapOut = null,
        Action<float>? inputAudioPeak = null, string? fillNdiSource = null,
        AuxTrackWorker[]? auxTracks = null, uint protectedSourceMask = uint.MaxValue,
        AudioTrackReplacement[]? replacements = null,
        OpusTapStreamer[]? audioTapInPairs = null, OpusTapStreamer[]? audioTapOutPairs = null)
    {
        _audioTapInPairs = audioTapInPairs ?? Array.Empty<OpusTapStreamer>();
        _audioTapOutPairs = audioTapOutPairs ?? Array.Empty<OpusTapStreamer>();
        _auxTracks = auxTracks ?? Array.Empty<AuxTrackWorker>();
        // The aux plane total is fixed here; MainProcChannels and the output aux metering subtract
        // it from the tail of each emission.
        foreach (var t in _auxTracks) _auxPlaneCount += t.Channels;
        _protectedSourceMask = protectedSourceMask;
        _replacements = replacements ?? Array.Empty<AudioTrackReplacement>();
        // A blank live-fill name counts as no live fill, so the asset or freeze fill is used.
        _fillNdiSource = string.IsNullOrWhiteSpace(fillNdiSource) ? null : fillNdiSource;
        _inputAudioPeak = inputAudioPeak;
        _delayMode = delayMode;
        _targetDelaySeconds = targetDelaySeconds;
        _loopFill = loopFill;
        _audioTapIn = audioTapIn;
        _audioTapOut = audioTapOut;
        _sourceName = sourceName; _outputName = outputName; _channelId = channelId;
        _maxDepthSeconds = maxDepthSeconds; _fillFrameHint = fillFrameHint;
        _fillPath = fillPath; _ffmpegPath = ffmpegPath; _log = log; _raiseAlarm = raiseAlarm; _clearAlarm = clearAlarm;
        _preview = preview; _meterIn = meterIn; _meterOut = meterOut;
    }

    public void Start()
    {
        _running = true;
        // Background thread, so a host that exits without Stop is not kept alive by it.
        _thread = new Thread(Loop) { IsBackground = true, Name = "ndi-delay-" + _outputName };
        _thread.Start();
    }

    public void Stop()
    {
        _running = false;
        // Join the fill receiver first, then the main thread. Threads that never started return at once;
        // both loops observe the flag within one 200 ms poll.
        _fillRecvRunning = false;
        _fillRecvThread?.Join(TimeSpan.FromSeconds(3));
        _fillRecvThread = null;
        _thread?.Join(TimeSpan.FromSeconds(3));
    }

    private void Loop()
    {
        // The NDI names are kept as unmanaged UTF-8 for the receiver and sender lifetimes and
        // freed in finally.
        var sourceName = Marshal.StringToCoTaskMemUTF8(_sourceName);
        var outputName = Marshal.StringToCoTaskMemUTF8(_outputName);
        IntPtr recv = IntPtr.Zero, send = IntPtr.Zero;
        // Planar accumulator: each of the 16 planes holds up to 4096 samples at offset plane *
        // 4096.
        var audioAccum = new float[MaxAudioChannels * MaxAudioSamplesPerFrame];
        int accumSamples = 0;
        int audioChannels = 0;
        int audioRate = FillAudioRate;
        try
        {
            var create = new recv_create_v3_t
            {
                source_to_connect_to = new source_t { p_ndi_name = sourceName },
                color_format = recv_color_format_e.recv_color_format_UYVY_BGRA,
                bandwidth = recv_bandwidth_e.recv_bandwidth_highest,
                allow_video_fields = false,
            };
            recv = Ndi.recv_create_v3(ref create);
            // Neither the video nor the audio clock is enabled on the sender; the OutputPacer is
            // the only timing source.
            var sendInfo = new send_create_t { p_ndi_name = outputName, clock_video = false, clock_audio = false };
            send = Ndi.send_create(ref sendInfo);
            // The finally block still destroys whichever handle was created.
            if (recv == IntPtr.Zero || send == IntPtr.Zero) { _raiseAlarm("ALARM_NDI_CREATE_FAILED"); return; }
            _sendHandle = send;
            // The method group is turned into a delegate once and cached.
            _sendMetaFrame = SendMetadataFrame;  // cached delegate — no per-emission allocation on the engine thread

            VideoFormat fmt = default;
            var v = new video_frame_v2_t();
            var a = new audio_frame_v3_t();
            var m = new metadata_frame_t();

            // Phase 1: discover the source format, then lock the pool from it before any frame is stored.
            // Audio and metadata received during discovery are discarded.
            while (_running && _pool is null)
            {
                var t = Ndi.recv_capture_v3(recv, ref v, ref a, ref m, 200);
                switch (t)
                {
                    case frame_type_e.frame_type_video:
                        // The first video frame's geometry, stride and FourCC are fixed for the
                        // life of the channel; every later store copies that many bytes.
                        fmt = LockFormat(ref v);
                        if (!TryAllocate(fmt))
                        {
                            _raiseAlarm("ALARM_MEMORY_ADMISSION");
                            // The frame is freed before returning, because the main loop's finally
                            // only destroys the receiver.
                            Ndi.recv_free_video_v2(recv, ref v);
                            return;
                        }
                        // Phase 2: conform the fill asset to this channel's format (asset absent/undecodable -> freeze-frame).
                        // The first frame is stored and emitted as delay content.
                        if (_fillNdiSource != null || !TryConformFill(fmt)) PreloadFreezeFill(fmt, ref v);
                        // The freeze preload stays the fill until the live receiver publishes its first frame.
                        if (_fillNdiSource != null) StartFillReceiver(fmt);
                        // Runs after the fill slots are claimed in TryAllocate, so this frame
                        // takes a non-fill slot.
                        RecordAndEmitFirst(recv, send, fmt, ref v);
                        Ndi.recv_free_video_v2(recv, ref v);
                        break;

                    case frame_type_e.frame_type_audio: Ndi.recv_free_audio_v3(recv, ref a); break;
                    case frame_type_e.frame_type_metadata: Ndi.recv_free_metadata(recv, ref m); break;
                }
            }
            // Stop can land during discovery; then there is no pool and nothing else to set up.
            if (_pool is null) return;  // stopped before source discovery

            // Phase 3: forwarding. Frames are stored as they arrive; emission is paced against the
            // monotonic system clock. NDI timecode is metadata, never the base.
            int frameMs = Math.Max(1, (int)Math.Round(1000.0 / _fps));
            var pacer = new Engine.OutputPacer((long)frameMs, 0.25, 0.5);
            int pending = -1;
            var nowMs = Environment.TickCount64;
            long lastInputMs = nowMs;  // source-quiet clock, refreshed by video frames
            long previewNextMs = 0;
            bool sourceMissing = false;

            // The first check of aux and replacement receivers waits 5 s so workers have time to
            // connect.
            var serial = Environment.TickCount64 + 5000;   // next aux/replacement receiver check (1 Hz)
            bool headerStarved = false;                     // ALARM_AUX_AUDIO_LOST raised
            bool engineStarved = false;                     // ALARM_DEPTH_EROSION raised
            // The depth-erosion check waits the same 5 s, then runs once a second.
            long depthMaintNext = Environment.TickCount64 + 5000;

            while (_running)
            {
                long nowStamp = Environment.TickCount64;
                // The capture timeout runs to the pacer's next deadline, kept between 1 ms and one
                // frame period, so deadline emissions are not late by a whole poll.
                int budgetMs = (int)Math.Clamp(
                    (pacer.NextWakeTicks == long.MaxValue ? nowStamp + frameMs : pacer.NextWakeTicks) - nowStamp,
                    1, frameMs);
                var t = Ndi.recv_capture_v3(recv, ref v, ref a, ref m, (uint)budgetMs);
                // Re-read after the blocking capture; all later checks use the time after the
                // wait.
                nowStamp = Environment.TickCount64;
                if (_auxTracks.Length > 0 || _replacements.Length > 0)
                {
                    if (nowStamp >= serial)
                    {
                        serial = nowStamp + 1000;
                        // A worker that stopped receiving raises the aux-audio alarm until all receive again.
                        bool dead = false;
                        // Replacement workers count toward the same alarm as aux tracks.
                        foreach (var tr in _auxTracks) if (!tr.Receiving) { dead = true; break; }
                        foreach (var r in _replacements) if (!r.Worker.Receiving) { dead = true; break; }
                        // Raise and clear happen only on change, so the alarm is not re-raised
                        // every second.
                        if (dead && !headerStarved) { _raiseAlarm("ALARM_AUX_AUDIO_LOST"); headerStarved = true; }
                        else if (!dead && headerStarved) { _clearAlarm("ALARM_AUX_AUDIO_LOST"); headerStarved = false; }
                    }
                }
                if (nowStamp >= depthMaintNext)
                {
                    depthMaintNext = nowStamp + 1000;
                    // A target of 0 means maintenance is off and this alarm never fires.
                    int target = _core.MaintTargetFrames;
                    bool starvedNow = target > 0 && _core.State == ChannelState.Delayed &&
                                      _core.Depth < target * (100 - _depthErosionAlarmPercent) / 100;
                    if (starvedNow && !engineStarved) { _raiseAlarm("ALARM_DEPTH_EROSION"); engineStarved = true; }
                    else if (!starvedNow && engineStarved) { _clearAlarm("ALARM_DEPTH_EROSION"); engineStarved = false; }
                }
                if (t == frame_type_e.frame_type_audio)
                {
                    // Audio waits in the accumulator until the next video frame stores it with
                    // that frame.
                    AccumulateAudio(ref a, audioAccum, ref accumSamples, ref audioChannels, ref audioRate);
                    _core.Counters.AudioFrameIn();
                    _audioChannelsSeen = audioChannels;
                    MeterFrom(audioAccum, accumSamples, audioChannels, audioRate, _meterIn, ref a);
                    // Taps use the frame's own rate when it has one, else the last rate that was
                    // seen.
                    int inRate = a.sample_rate > 0 ? a.sample_rate : audioRate;
                    _audioTapIn?.PushPlanar(a.p_data, a.channel_stride_in_bytes, a.no_channels, a.no_samples, inRate);
                    PushPairTaps(_audioTapInPairs, a.p_data, a.channel_stride_in_bytes, a.no_channels, a.no_samples, inRate);
                    Ndi.recv_free_audio_v3(recv, ref a);
                }
                else if (t == frame_type_e.frame_type_metadata)
                {
                    CaptureStandaloneMetadata(ref m);
                    Ndi.recv_free_metadata(recv, ref m);
                }
                else if (t == frame_type_e.frame_type_video)
                {
                    // Only video refreshes the source-quiet clock; audio alone does not keep the
                    // source alive.
                    lastInputMs = nowStamp;
                    if (sourceMissing) { _clearAlarm("ALARM_SOURCE_LOST"); sourceMissing = false; }

                    // When the pool has no free slot the frame is dropped, and its audio stays in
                    // the accumulator for the next stored frame.
                    if (_pool.TryAcquire(out int slot))
                    {
                        StoreFrame(slot, fmt, ref v, audioAccum, accumSamples, audioChannels);
                        // The accumulated audio now belongs to the stored slot, so the next frame
                        // starts empty.
                        accumSamples = 0;
                        // Input preview is throttled to one encode per 200 ms.
                        if (nowStamp - previewNextMs >= PreviewThrottleMs) { previewNextMs = nowStamp; PublishPreview("in", ref v); }
                        // At most one frame waits for a deadline; a newer arrival supersedes it
                        // and its slot goes back to the pool.
                        if (pending >= 0) { _pool.Release(pending); pending = -1; _core.Counters.SupersededFrame(); }

                        if (pacer.OnInputFrame(nowStamp) == Engine.PacerAction.Emit)
                            Emit(recv, send, fmt, slot, audioRate, audioChannels);
                        else
                        {
                            _core.Counters.RephaseEvent();
                            // The pacer held this frame; it airs at the next deadline unless a
                            // newer frame supersedes it first.
                            pending = slot;
                        }
                    }
                    Ndi.recv_free_video_v2(recv, ref v);
                }

                if (nowStamp >= pacer.NextWakeTicks)
                {
                    var act = pacer.OnDeadline(nowStamp);
                    if (act == Engine.PacerAction.Emit)
                    {
                        _core.Counters.DeadlineEmission();
                        // Pending is cleared before Emit so the slot is not released a second
                        // time.
                        int s = pending; pending = -1;
                        Emit(recv, send, fmt, s, audioRate, audioChannels);   // -1 -> engine substitutes fill/freeze
                    }
                }

                // More than 500 ms with no video raises the source-lost alarm once; the next video
                // frame clears it.
                if (!sourceMissing && nowStamp - lastInputMs > 500)
                {
                    _raiseAlarm("ALARM_SOURCE_LOST");
                    sourceMissing = true;
                }
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "NDI delay engine crashed on channel {Ch}", _channelId);
            _raiseAlarm("ALARM_NDI_ENGINE");
        }
        finally
        {
            // The NDI handles and name strings are released on every exit path, including the
            // create failure and a crash.
            if (recv != IntPtr.Zero) Ndi.recv_destroy(recv);
            if (send != IntPtr.Zero) Ndi.send_destroy(send);
            Marshal.FreeCoTaskMem(sourceName);
            Marshal.FreeCoTaskMem(outputName);
            // The pool is disposed only after this thread and the fill receiver are done with its
            // slots.
            _fillRecvRunning = false;
            _fillRecvThread?.Join();
            _pool?.Dispose();
        }
    }

    private static VideoFormat LockFormat(ref video_frame_v2_t v) => new()
    {
        Xres = v.xres,
        Yres = v.yres,
        StrideBytes = v.line_stride_in_bytes > 0 ? v.line_stride_in_bytes : v.xres * 2,
        FrameRateN = v.frame_rate_N > 0 ? v.frame_rate_N : 50,
        FrameRateD = v.frame_rate_D > 0 ? v.frame_rate_D : 1,
        Par = v.picture_aspect_ratio > 0 ? v.picture_aspect_ratio : 1.7777778f,
        FourCC = v.FourCC,
        FrameFormat = v.frame_format_type,
    };

    private static string FourCCName(FourCC_video_type_e cc)
    {
        var value = (uint)cc;
        Span<char> chars = stackalloc char[4];
        for (int i = 0; i < 4; i++)
            chars[i] = (char)((value >> (8 * i)) & 0xFF);
        return new string(chars);
    }

    private bool TryAllocate(VideoFormat fmt)
    {
        _fps = (double)fmt.FrameRateN / fmt.FrameRateD;
        Bound = new BoundVideoFormat(fmt.Xres, fmt.Yres, fmt.FrameRateN, fmt.FrameRateD,
            FourCCName(fmt.FourCC), fmt.Par, fmt.FrameFormat == frame_format_type_e.frame_format_type_progressive);
        int maxDepthSeconds = _maxDepthSeconds;
        // Delay ceiling in frames, rounded up: 30 s at 59.94 fps gives 1799.
        int maxFrames = (int)Math.Ceiling(maxDepthSeconds * _fps);
        // Fill length in frames: the hint when positive, else 2 s of frames, e.g. 100 at 50 fps.
        int fillFrames = _fillFrameHint > 0 ? _fillFrameHint : (int)Math.Ceiling(DefaultFillSeconds * _fps);

        // The air point starts at the operator's target delay when one is configured, never past the delay ceiling.
        int startFrames = _delayMode == "toTime" ? (int)Math.Ceiling(_targetDelaySeconds * _fps) : fillFrames;
        startFrames = Math.Min(startFrames, maxFrames);

        // Fill slots: the live-fill ring, else the asset fill clipped to the start window.
        int fillSlotCount = _fillNdiSource != null ? LiveFillRingSlots
            : fillFrames > 0 ? Math.Min(fillFrames, startFrames) : startFrames;
        int videoSlotBytes = fmt.StrideBytes * fmt.Yres;
        int audioSlotBytes = MaxAudioChannels * AudioChannelStrideBytes;
        int poolSlots = Engine.FramePool.RequiredSlots(maxDepthSeconds, _fps, fillSlotCount, MaxAudioChannels);
        // The whole pool is sized from the slot count before anything is allocated.
        long poolBytes = Engine.MemoryAdmission.PoolBytes(poolSlots, videoSlotBytes, audioSlotBytes, MaxAudioSamplesPerFrame);
        // The grant must fit within the 0.25 share of physical memory passed to the admission
        // check; when it does not, nothing is allocated and the caller raises the memory alarm.
        if (!Engine.MemoryAdmission.Fits(poolBytes, 0, Engine.MemoryAdmission.PhysicalBytes(), 0.25))
        {
            _log.Warning("NDI delay pool for channel {Ch} needs {GB:N1} GB — refused by admission",
                _channelId, poolBytes / 1e9);
            return false;
        }

        _pool = new FramePool(poolSlots, videoSlotBytes, audioSlotBytes, MaxAudioSamplesPerFrame);
        _fifo = new DelayFifo(maxFrames);
        // The core reads each slot's input index from its pool header to order delay content.
        _core = new ChannelCore(_fifo, _pool, slot => _pool.Header(slot).InputFrameIndex);
        _core.ConfigureDepthMaintenance(_depthMaintEnabled, (int)Math.Round(_depthMaintSpacingSeconds * _fps));
        // The metadata queue holds at least 256 items and grows with the delay depth.
        _metaQueue = new MetadataQueue(capacity: Math.Max(256, maxFrames + MaxAudioChannels));
        _metaReleaser = new MetadataReleaser(_metaQueue);
        // These 4096-byte buffers match the standalone metadata limit, which is under 4096 bytes
        // so a terminator fits.
        _metaReleaseBuf = new byte[MetadataQueue.EntryBytes];
        _metaDecodeBuf = new byte[MetadataQueue.EntryBytes];
        _originBuf = new byte[MetadataQueue.EntryBytes];
        _videoWatermark = new VideoWatermark(fmt.Xres, fmt.Yres, fmt.StrideBytes, fmt.FourCC);
        _wmVideoScratch = new byte[videoSlotBytes];
        _audioEmitScratch = new float[MaxAudioChannels * MaxAudioSamplesPerFrame];
        _wmToneMono = new float[MaxAudioSamplesPerFrame];
        _wmTone = new WatermarkTone(FillAudioRate, 1, MaxAudioSamplesPerFrame, 0x41495232u);
        Censor.Configure(_censorCfg, _fps);
        _lockedFmt = fmt;
        _videoMask = new VideoCensorMask(fmt.Xres, fmt.Yres, fmt.StrideBytes, fmt.FourCC);
        // Masks are conformed synchronously here because the engine thread is not airing yet.
        _videoMask.SetImage(ConformStill(fmt, _censorImagePath));
        _slateMask = new VideoCensorMask(fmt.Xres, fmt.Yres, fmt.StrideBytes, fmt.FourCC);
        _slateMask.SetImage(ConformStill(fmt, _slateImagePath));
        _fadeFromScratch = new byte[videoSlotBytes];
        _fadeVideoScratch = new byte[videoSlotBytes];
        _tapAudioScratch = new float[MaxAudioChannels * MaxAudioSamplesPerFrame];
        _tapVideoScratch = new byte[videoSlotBytes];
        _fadeFromValid = false;
        _prevAiredSlot = -1;
        _sawDump = false;
        _fader.Configure(_fadeCfg, _fps);

        // Latch the operator dump becoming active; forward all notifications to the host's handler.
        _core.Notification += n => { if (n.Event == ChannelEvent.Dumped) _sawDump = true; };
        // The host handler is read once; setting Notification after binding has no effect.
        var userNotification = Notification;
        if (userNotification != null) _core.Notification += n => userNotification(n);

        // Operator clip recorder: reads from the frame pool and doubles as the core's dump sink.
        if (ClipFactory != null)
        {
            // The clip pixel format follows the same FourCC mapping as the still and fill
            // conforms; anything else is taken as UYVY.
            var (format, bpp) = fmt.FourCC switch
            {
                FourCC_video_type_e.FourCC_video_type_BGRA or FourCC_video_type_e.FourCC_video_type_BGRX => ("bgra", 4),
                FourCC_video_type_e.FourCC_video_type_RGBA or FourCC_video_type_e.FourCC_video_type_RGBX => ("rgba", 4),
                _ => ("uyvy422", 2),
            };
            Clips = ClipFactory(_pool, new ClipFormat(fmt.Xres, fmt.Yres, _fps, format, fmt.Xres * bpp, fmt.StrideBytes,
                AudioChannelStrideBytes, FillAudioRate, () => AudioChannelsSeen));
            _core.SetDumpSink(Clips);
        }

        // Fill preload: all slots are granted or the attach fails.
        var fillSlots = new int[fillSlotCount];
        // Fill slots are claimed before any delay frame, so the fill never competes with live
        // content for pool space.
        for (int f = 0; f < fillSlotCount; f++)
            if (!_pool.TryAcquire(out fillSlots[f]))
                throw new InvalidOperationException("Pool undersized for fill preload.");
        _fillSlots = fillSlots;
        var fillPlayer = _fillNdiSource != null
            // Live feed: slot[0] (the freeze preload) airs until the first live frame is published.
            ? new FillPlayer(() => { int s = Volatile.Read(ref _liveFillLatest); return s >= 0 ? s : _fillSlots[0]; }, startFrames)
            : new FillPlayer(_fillSlots);
        // Looping applies only in "toTime" mode.
        fillPlayer.Configure(startFrames, _delayMode == "toTime" && _loopFill);
        _core.TrySetFill(fillPlayer);

        _log.Information("NDI delay engine bound: ch {Ch} {W}x{H}@{Fps:0.##} depth {Depth}f window {Window}f ({Mode}{Loop}) fill {Fill}f ({GB:N1} GB pool)",
            _channelId, fmt.Xres, fmt.Yres, _fps, maxFrames, startFrames, _delayMode, _delayMode == "toTime" && _loopFill ? "+loop" : "", fillSlotCount, poolBytes / 1e9);
        return true;
    }

    /// <summary>Conform a still to the channel's locked format through ffmpeg's scale filter,
    /// padding rows out to the locked stride. Null on any failure (file missing, ffmpeg gone):
    /// callers keep their black mask.</summary>
    private byte[]? ConformStill(VideoFormat fmt, string? path)
    {
        // Null here leaves the mask black; it never throws.
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(_ffmpegPath) || !System.IO.File.Exists(path)) return null;
        var (pixFmt, bpp) = fmt.FourCC switch
        {
            FourCC_video_type_e.FourCC_video_type_BGRA or FourCC_video_type_e.FourCC_video_type_BGRX => ("bgra", 4),
            FourCC_video_type_e.FourCC_video_type_RGBA or FourCC_video_type_e.FourCC_video_type_RGBX => ("rgba", 4),
            _ => ("uyvy422", 2),
        };
        // ffmpeg writes tightly packed rows; the pool stride can be wider.
        int tightStride = fmt.Xres * bpp;
        var frame = new byte[tightStride * fmt.Yres];
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(_ffmpegPath!)
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
            };
            // One frame, no audio, scaled to the exact locked size, so the byte count is known in
            // advance.
            foreach (var arg in new[] { "-v", "error", "-i", path, "-an", "-frames:v", "1",
                "-vf", $"scale={fmt.Xres}:{fmt.Yres}", "-pix_fmt", pixFmt, "-f", "rawvideo", "pipe:1" })
                psi.ArgumentList.Add(arg);
            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc == null) return null;
            // A short read means decode failed; the process is killed so it does not linger.
            if (!ReadExact(proc.StandardOutput.BaseStream, frame, frame.Length))
            { try { proc.Kill(); } catch { /* ffmpeg may have exited */ } return null; }
            // ffmpeg is killed after the full read to stop it decoding further frames.
            try { proc.Kill(); } catch { /* normal exit after the full read */ }
            if (tightStride == fmt.StrideBytes) return frame;
            var padded = new byte[fmt.StrideBytes * fmt.Yres];
            // Each tight row is copied to the start of a strided row; the padding bytes stay zero.
            for (int r = 0; r < fmt.Yres; r++)
                frame.AsSpan(r * tightStride, tightStride).CopyTo(padded.AsSpan(r * fmt.StrideBytes));
            return padded;
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Censor/slate still conform failed for ch {Ch} ({Path}) — falling back to black", _channelId, System.IO.Path.GetFileName(path));
            return null;
        }
    }

    /// <summary>Decode the fill asset through ffmpeg into the preloaded fill slots, conformed to the
    /// channel's format; slots past the decoded length repeat it. Returns false on any failure —
    /// absent ffmpeg, missing file, or a runtime pipe error — so the caller airs the freeze-frame instead.</summary>
    private unsafe bool TryConformFill(VideoFormat fmt)
    {
        // A missing path, ffmpeg or file returns false, and the caller falls back to freeze fill.
        if (string.IsNullOrEmpty(_fillPath) || string.IsNullOrEmpty(_ffmpegPath) || !System.IO.File.Exists(_fillPath)) return false;
        var (fillPixFmt, fillBpp) = fmt.FourCC switch
        {
            FourCC_video_type_e.FourCC_video_type_BGRA or FourCC_video_type_e.FourCC_video_type_BGRX => ("bgra", 4),
            FourCC_video_type_e.FourCC_video_type_RGBA or FourCC_video_type_e.FourCC_video_type_RGBX => ("rgba", 4),
            _ => ("uyvy422", 2),
        };
        int tightStride = fmt.Xres * fillBpp, tightFrame = tightStride * fmt.Yres;
        var frame = new byte[tightFrame];
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(_ffmpegPath!)
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
            };
            // -r resamples the asset to the channel's exact frame rate, so one decoded frame is
            // one fill slot.
            foreach (var arg in new[] { "-v", "error", "-i", _fillPath!, "-an",
                "-vf", $"scale={fmt.Xres}:{fmt.Yres}", "-r", $"{fmt.FrameRateN}/{fmt.FrameRateD}",
                "-pix_fmt", fillPixFmt, "-f", "rawvideo", "pipe:1" })
                psi.ArgumentList.Add(arg);
            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc == null) return false;
            var stream = proc.StandardOutput.BaseStream;
            int loaded = 0;
            // Decoding stops when the slots are full or the stream ends; a partial last frame is
            // not loaded.
            for (; loaded < _fillSlots.Length && ReadExact(stream, frame, tightFrame); loaded++)
            {
                int slot = _fillSlots[loaded];
                fixed (byte* src = frame)
                {
                    byte* dst = (byte*)_pool!.VideoPtr(slot);
                    // With matching strides the frame is one copy; otherwise it is copied row by
                    // row into the wider pool stride.
                    if (tightStride == fmt.StrideBytes) Buffer.MemoryCopy(src, dst, _pool.VideoSlotBytes, tightFrame);
                    else for (int r = 0; r < fmt.Yres; r++)
                        Buffer.MemoryCopy(src + r * tightStride, dst + (long)r * fmt.StrideBytes, tightStride, tightStride);
                }
                ref var hdr = ref _pool!.Header(slot);
                hdr.VideoBytes = tightFrame;
                // Audio starts cleared; TryConformFillAudio fills it in.
                hdr.AudioSamples = 0; hdr.AudioBytes = 0;
            }
            // Stop decoding the remainder once the slots are full.
            try { proc.Kill(); } catch { /* ffmpeg may have exited */ }
            // With no decoded frames the asset is treated as undecodable.
            if (loaded == 0) return false;
            // Audio conform: false leaves the fill silent.
            bool withAudio = TryConformFillAudio(fmt, loaded);
            for (int f = loaded; f < _fillSlots.Length; f++)
            {
                // Slots past the decoded length cycle the decoded ones: with 3 loaded and 5 slots,
                // slots 3 and 4 copy slots 0 and 1.
                int src = _fillSlots[f % loaded], dst = _fillSlots[f];
                Buffer.MemoryCopy((byte*)_pool.VideoPtr(src), (byte*)_pool.VideoPtr(dst), _pool.VideoSlotBytes, tightFrame);
                ref var hdr = ref _pool.Header(dst);
                hdr.VideoBytes = tightFrame;
                ref var srcHdr = ref _pool.Header(src);
                // When the source slot is silent, the copy keeps the cleared audio headers.
                if (srcHdr.AudioBytes > 0)
                {
                    Buffer.MemoryCopy((byte*)_pool.AudioPtr(src), (byte*)_pool.AudioPtr(dst), _pool.AudioSlotBytes, srcHdr.AudioBytes);
                    hdr.AudioSamples = srcHdr.AudioSamples; 
                    hdr.AudioBytes = srcHdr.AudioBytes;
                }
            }
            _log.Information("Fill conformed for ch {Ch}: {Loaded} frames from {Path} ({Audio})",
                _channelId, loaded, System.IO.Path.GetFileName(_fillPath), withAudio ? "with audio" : "silent");
            return true;
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Fill conform failed for ch {Ch} — falling back to freeze-frame", _channelId);
            return false;
        }
    }

    /// <summary>Blocking read of exactly count bytes; false if the stream ends first.</summary>
    private static bool ReadExact(Stream s, byte[] buf, int count)
    {
        int total = 0;
        while (total < count)
        {
            int n = s.Read(buf, total, count - total);
            if (n <= 0) return false;
            total += n;
        }
        return true;
    }

    /// <summary>Conform the fill's audio through ffmpeg to 48 kHz stereo f32le and load it into the
    /// loaded fill slots. False on failure or when the asset has no audio: the fill airs silent.</summary>
    private bool TryConformFillAudio(VideoFormat fmt, int loaded)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(_ffmpegPath!)
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
            };
            foreach (var arg in new[] { "-v", "error", "-i", _fillPath!, "-vn", "-sn", "-dn",
                "-ac", $"{FillAudioChannels}", "-ar", $"{FillAudioRate}", "-f", "f32le", "pipe:1" })
                psi.ArgumentList.Add(arg);
            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc == null) return false;
            var audioLoaded = LoadFillAudio(proc.StandardOutput.BaseStream, _pool!, _fillSlots, loaded,
                fmt.FrameRateN, fmt.FrameRateD);
            try { proc.Kill(); } catch { /* ffmpeg may have exited */ }
            return audioLoaded;
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Fill audio conform failed for ch {Ch} — fill airs silent", _channelId);
            return false;
        }
    }

    /// <summary>De-interleave stereo f32le into the fill slots' planar audio, one cadence step per frame.
    /// False when the stream has no audio at all.</summary>
    internal static unsafe bool LoadFillAudio(Stream f32le, FramePool pool, int[] fillSlots, int loaded,
        int frameRateN, int frameRateD)
    {
        // The cadence spreads 48 kHz across the frame rate, so each frame gets its share of
        // samples per frame.
        var cadence = new Engine.AudioCadence(sampleRate: FillAudioRate, frameRateN, frameRateD);
        // 32 KiB fits one frame of stereo float at the full 4096-sample capacity: 2 × 4096 × 4.
        var window = new byte[32 * 1024];   // FillAudioChannels * MaxAudioSamplesPerFrame * 4 bytes
        for (int f = 0; f < loaded; f++)
        {
            // Samples per frame are capped at the plane capacity of 4096.
            int want = Math.Min(cadence.Next(), MaxAudioSamplesPerFrame);
            int bytes = ReadUpTo(f32le, window, want * FillAudioChannels * sizeof(float));
            // An empty first read means the asset has no audio stream, so the fill airs silent.
            if (f == 0 && bytes == 0) return false;      // no audio stream
            // A partial trailing float pair is dropped by integer division.
            int samples = bytes / (FillAudioChannels * sizeof(float));
            fixed (byte* s = window)
            {
                var src = (float*)s;  // interleaved on the decoder side
                var dst = (float*)pool.AudioPtr(fillSlots[f]);  // planar in the slot
                for (int i = 0; i < samples; i++)
                    for (int ch = 0; ch < FillAudioChannels; ch++)
                        dst[ch * MaxAudioSamplesPerFrame + i] = src[i * FillAudioChannels + ch];
            }
            ref var hdr = ref pool.Header(fillSlots[f]);
            // AudioSamples is the cadence share even when the stream ran short; the unread tail is
            // not written here.
            hdr.AudioSamples = want;  // shortfall zero-pads in the emit path
            hdr.AudioBytes = FillAudioChannels * AudioChannelStrideBytes;
        }
        return true;
    }

    /// <summary>Read up to count bytes, stopping only at EOF or on error.</summary>
    private static int ReadUpTo(Stream s, byte[] buf, int count)
    {
        int total = 0;
        while (total < count)
        {
            int n = s.Read(buf, total, count - total);
            // A read of zero or less ends the loop and returns what was read so far.
            if (n <= 0) break;
            total += n;
        }
        return total;
    }

    /// <summary>Freeze-frame fill: every preloaded slot gets the first received frame, silent.</summary>
    private unsafe void PreloadFreezeFill(VideoFormat fmt, ref video_frame_v2_t first)
    {
        int frameBytes = fmt.StrideBytes * fmt.Yres;
        foreach (int slot in _fillSlots)
        {
            // Every fill slot gets the same first frame, with no audio.
            Buffer.MemoryCopy((byte*)first.p_data, (byte*)_pool!.VideoPtr(slot), _pool.VideoSlotBytes, frameBytes);
            ref var hdr = ref _pool.Header(slot);
            hdr.VideoBytes = frameBytes;
            hdr.AudioBytes = 0;
            hdr.AudioSamples = 0;
        }
    }

    /// <summary>
    /// Live fill: one dedicated thread with its own receiver writes the fill sender's frames and
    /// audio into the fill slot ring and publishes the latest slot. Stopped by Stop (flag, then join).
    /// Loss raises ALARM_FILL_SOURCE_LOST; a format mismatch raises ALARM_FILL_FORMAT and its frames are ignored.
    /// </summary>
    private void StartFillReceiver(VideoFormat fmt)
    {
        _fillRecvRunning = _running;
        if (!_fillRecvRunning) return;
        _fillRecvThread = new Thread(() => FillReceiverLoop(fmt))
            { IsBackground = true, Name = $"ndi-fill-{_channelId}" };
        _fillRecvThread.Start();
    }

    private unsafe void FillReceiverLoop(VideoFormat fmt)
    {
        var sourceName = Marshal.StringToCoTaskMemUTF8(_fillNdiSource!);
        IntPtr recv = IntPtr.Zero;
        var staging = new float[MaxAudioChannels * MaxAudioSamplesPerFrame];
        int stagedSamples = 0, stagedChannels = 0;
        int rate = FillAudioRate;
        int ring = 0;
        // The loss timer starts at thread start, so a sender that never connects still raises the
        // alarm after 2 s.
        long lastFrameTicks = Environment.TickCount64;
        bool lost = false, fmtReject = false, rateWarned = false;
        try
        {
            var create = new recv_create_v3_t
            {
                source_to_connect_to = new source_t { p_ndi_name = sourceName },
                color_format = recv_color_format_e.recv_color_format_UYVY_BGRA,
                bandwidth = recv_bandwidth_e.recv_bandwidth_highest,
                allow_video_fields = false,
            };
            recv = Ndi.recv_create_v3(ref create);
            // A failed receiver create is reported as fill-source loss, and the thread ends.
            if (recv == IntPtr.Zero) { _raiseAlarm("ALARM_FILL_SOURCE_LOST"); return; }

            var v = new video_frame_v2_t();
            var a = new audio_frame_v3_t();
            var m = new metadata_frame_t();
            while (_fillRecvRunning)
            {
                var t = Ndi.recv_capture_v3(recv, ref v, ref a, ref m, 200);
                long now = Environment.TickCount64;
                switch (t)
                {
                    case frame_type_e.frame_type_audio:
                        // 48 kHz only.
                        if (a.sample_rate == FillAudioRate)
                            AccumulateAudio(ref a, staging, ref stagedSamples, ref stagedChannels, ref rate);
                        else if (!rateWarned)
                        {
                            rateWarned = true;
                            _log.Warning("Live fill for ch {Ch}: {Src} audio is {Rate} Hz (48 kHz required) — fill airs silent",
                                _channelId, _fillNdiSource, a.sample_rate);
                        }
                        Ndi.recv_free_audio_v3(recv, ref a);
                        break;

                    case frame_type_e.frame_type_metadata:
                        // Fill metadata is not forwarded.
                        Ndi.recv_free_metadata(recv, ref m);
                        break;

                    case frame_type_e.frame_type_video:
                        lastFrameTicks = now;
                        if (lost) { _clearAlarm("ALARM_FILL_SOURCE_LOST"); lost = false; }
                        // Resolution and FourCC must match the locked format exactly, because
                        // frames are copied raw at the channel stride.
                        if (v.xres != fmt.Xres || v.yres != fmt.Yres || v.FourCC != fmt.FourCC)
                        {
                            // One alarm while the mismatch holds; frames and staged audio are discarded.
                            if (!fmtReject)
                            {
                                fmtReject = true;
                                _raiseAlarm("ALARM_FILL_FORMAT");
                                _log.Warning("Live fill for ch {Ch}: {Src} is {W}x{H} {CC} but the channel is {CW}x{CH} {CCC} — fill frames ignored",
                                    _channelId, _fillNdiSource, v.xres, v.yres, FourCCName(v.FourCC), fmt.Xres, fmt.Yres, FourCCName(fmt.FourCC));
                            }
                            // Audio staged for a rejected frame is discarded so it cannot attach
                            // to a later frame.
                            stagedSamples = 0;
                            Ndi.recv_free_video_v2(recv, ref v);
                            break;
                        }
                        if (fmtReject)
                        {
                            _clearAlarm("ALARM_FILL_FORMAT");
                            fmtReject = false;
                        }

                        int s = _fillSlots[ring];
                        // The slot the fill player may be reading is skipped; with eight slots the
                        // writer never touches the aired one.
                        if (s == Volatile.Read(ref _liveFillLatest))
                        {   // Never overwrite the slot currently published.
                            ring = (ring + 1) % _fillSlots.Length;
                            s = _fillSlots[ring];
                        }
                        int stride = fmt.StrideBytes, frameBytes = stride * fmt.Yres;
                        // The copy uses the channel stride, and a sender with a smaller line
                        // stride is copied only as far as its frame reaches.
                        int receivedBytes = (v.line_stride_in_bytes > 0 ? v.line_stride_in_bytes : v.xres * 2) * v.yres;
                        Buffer.MemoryCopy((byte*)v.p_data, (byte*)_pool!.VideoPtr(s), _pool.VideoSlotBytes, Math.Min(frameBytes, receivedBytes));
                        ref var hdr = ref _pool.Header(s);
                        hdr.VideoBytes = frameBytes;
                        // Live fill slots carry no metadata; fill metadata is never forwarded.
                        hdr.MetadataBytes = 0;
                        int want = Math.Min(stagedSamples, MaxAudioSamplesPerFrame);
                        if (want > 0 && stagedChannels > 0)
                        {
                            var dst = (byte*)_pool.AudioPtr(s);
                            fixed (float* p = staging)
                                for (int ch = 0; ch < stagedChannels && ch < MaxAudioChannels; ch++)
                                    Buffer.MemoryCopy((byte*)p + ch * MaxAudioSamplesPerFrame * 4,
                                        dst + ch * AudioChannelStrideBytes, AudioChannelStrideBytes, want * 4);
                            hdr.AudioSamples = want;
                            hdr.AudioBytes = stagedChannels * AudioChannelStrideBytes;
                        }
                        else { hdr.AudioSamples = 0; hdr.AudioBytes = 0; }
                        stagedSamples = 0;
                        // Publishing happens after the slot is fully written, so the reader sees a
                        // complete frame.
                        Volatile.Write(ref _liveFillLatest, s);
                        ring = (ring + 1) % _fillSlots.Length;
                        Ndi.recv_free_video_v2(recv, ref v);
                        break;
                }
                // More than 2 s with no fill video raises the loss alarm once; the next video
                // frame clears it.
                if (!lost && now - lastFrameTicks > 2000)
                {
                    _raiseAlarm("ALARM_FILL_SOURCE_LOST");
                    lost = true;
                }
            }
        }
        catch (Exception ex)
        {
            // The fill holds its last frame; the channel keeps airing.
            _log.Error(ex, "Live fill receiver crashed for ch {Ch} ({Src}) — fill holds its last frame", _channelId, _fillNdiSource);
            _raiseAlarm("ALARM_FILL_SOURCE_LOST");
        }
        finally
        {
            if (recv != IntPtr.Zero) Ndi.recv_destroy(recv);
            Marshal.FreeCoTaskMem(sourceName);
        }
    }

    private unsafe void StoreFrame(int slot, VideoFormat fmt, ref video_frame_v2_t v, float[] audioAccum, int samples, int channels)
    {
        int frameBytes = fmt.StrideBytes * fmt.Yres;
        // A frame smaller than the locked format is copied only as far as it reaches.
        int receivedBytes = (v.line_stride_in_bytes > 0 ? v.line_stride_in_bytes : v.xres * 2) * v.yres;
        Buffer.MemoryCopy((byte*)v.p_data, (byte*)_pool!.VideoPtr(slot), _pool.VideoSlotBytes, Math.Min(frameBytes, receivedBytes));

        ref var hdr = ref _pool.Header(slot);
        // The pre-increment gives input indices starting at 1, and the metadata queue stamps
        // against this counter.
        hdr.InputFrameIndex = ++_inputFrameIndex;
        hdr.Timecode = v.timecode;
        hdr.VideoBytes = frameBytes;
        hdr.MetadataBytes = 0;
        // Frame-attached metadata is buffered with its frame.
        if (v.p_metadata != IntPtr.Zero)
            StoreFrameMetadata(slot, v.p_metadata);

        // Samples per plane are capped at 4096; anything beyond the accumulator capacity was
        // already truncated.
        int copyable = Math.Min(samples, MaxAudioSamplesPerFrame);
        if (copyable > 0 && channels > 0)
        {
            var dst = (byte*)_pool.AudioPtr(slot);
            int strideBytes = AudioChannelStrideBytes;
            int planeCount = Math.Min(channels, MaxAudioChannels);
            fixed (float* p = audioAccum)
                for (int ch = 0; ch < planeCount; ch++)
                    Buffer.MemoryCopy(p + ch * MaxAudioSamplesPerFrame, dst + ch * strideBytes, strideBytes, copyable * 4);
            // Replacement tracks overwrite their planes within the main block.
            foreach (var r in _replacements)
                if (r.BaseChannel + r.Worker.Channels <= planeCount)   // defensive
                    r.Worker.Ring.Read((float*)dst + r.BaseChannel * MaxAudioSamplesPerFrame, strideBytes / sizeof(float), copyable);
            // Aux tracks append their planes after the main planes while they fit.
            foreach (var aux in _auxTracks)
            {
                // Aux tracks stop at the first one that would exceed 16 planes; the later ones are
                // dropped for this frame.
                if (planeCount + aux.Channels > MaxAudioChannels) break;  // defensive
                aux.Ring.Read((float*)dst + planeCount * MaxAudioSamplesPerFrame, strideBytes / sizeof(float), copyable);
                planeCount += aux.Channels;
            }
            hdr.AudioSamples = copyable;
            // The plane count includes the aux planes; MainProcChannels strips them again on emit.
            hdr.AudioBytes = planeCount * strideBytes;
        }
        else
        {
            hdr.AudioSamples = 0;
            hdr.AudioBytes = 0;
        }

        _core.Counters.FrameIn();
    }

    private void SendMetadataRaw(IntPtr p, int len)
    {
        // length is the NDI-counted size (payload + terminator).
        var m = new metadata_frame_t { length = len + 1, p_data = p, timecode = 0 };
        Ndi.send_send_metadata(_sendHandle, ref m);
        _core.Counters.MetadataOut();
    }

    private unsafe void SendMetadataFrame(byte[] buf, int len)
    {
        // The buffer must keep one spare byte for the terminator written below.
        if (len <= 0 || len >= buf.Length) return;   // zero-length / over-cap items are dropped, never sent.
        if (!MayAir(buf.AsSpan(0, len), _airedForMeta)) return;  // held back by the cue gate
        // NDI frame metadata is a NUL-terminated UTF-8 string; the payload is stored unterminated.
        buf[len] = 0;
        fixed (byte* pMeta = buf)
        {
            // length is the NDI-counted size (payload + terminator).
            var m = new metadata_frame_t { length = len + 1, p_data = (IntPtr)pMeta, timecode = 0 };
            Ndi.send_send_metadata(_sendHandle, ref m);
        }
        _core.Counters.MetadataOut();
    }

    private static ReadOnlySpan<byte> Utf8Xml(IntPtr p)
    {
        unsafe { return MemoryMarshal.CreateReadOnlySpanFromNullTerminated((byte*)p); }
    }

    /// <summary>Frame-attached metadata: SCTE-104 VANC is reported as a cue, and the XML is buffered in
    /// the frame's slot. Non-SCTE elements are dropped when pass-through is off.</summary>
    private void StoreFrameMetadata(int slot, IntPtr p)
    {
        var xml = Utf8Xml(p);
        // An empty string is ignored without counting.
        if (xml.Length == 0) return;
        _core.Counters.MetadataIn();
        bool isScte = VancReader.TryReadUserData(xml, _metaDecodeBuf,
            out int payloadLen, Vanc.DidScte104, Vanc.SdidScte104);
        if (isScte)
        {
            _core.Counters.ScteSeen();
            // The cue is reported at receipt, even when storage fails below.
            ReportCue(_metaDecodeBuf.AsSpan(0, payloadLen));  // the drop paths below still report
        }
        else if (!_passNonScte) { return; }
        // One byte of the region is kept free for the terminator written after the copy.
        if (xml.Length >= _pool!.MetadataRegionBytes || !_pool.TryWriteMetadata(slot, xml))
        {
            _raiseAlarm("ALARM_METADATA_QUEUE");
            return;
        }
        _pool!.Metadata(slot)[xml.Length] = 0;  // terminator for the releaser
    }

    /// <summary>Frame-less metadata: only SCTE-104 items are queued, stamped with the latest
    /// input frame index.</summary>
    private void CaptureStandaloneMetadata(ref metadata_frame_t m)
    {
        if (m.p_data == IntPtr.Zero || _metaQueue == null) return;
        var xml = Utf8Xml(m.p_data);
        // Items of 4096 bytes or more do not fit the 4096-byte release buffers with a terminator.
        if (xml.Length == 0 || xml.Length >= 4096) { _raiseAlarm("ALARM_METADATA_QUEUE"); return; }
        _core.Counters.MetadataIn();
        bool isScte = VancReader.TryReadUserData(xml, _metaDecodeBuf,
            out int payloadLen, Vanc.DidScte104, Vanc.SdidScte104);
        if (isScte)
        {
            _core.Counters.ScteSeen();
            ReportCue(_metaDecodeBuf.AsSpan(0, payloadLen));  // the drop path below still reports
        }
        if (!isScte) return;
        // The item is stamped with the last stored frame's index, so it is released alongside that
        // frame.
        if (!_metaQueue.TryEnqueue(_inputFrameIndex, xml)) _raiseAlarm("ALARM_METADATA_QUEUE");
    }

    /// <summary>Cue sink for received and aired SCTE cues.</summary>
    internal Action<ScteCueEvent>? CueSink { get; set; }

    /// <summary>Decode and report one received SCTE-104 splice cue; invalid payloads and cues without
    /// a splice are ignored. Aired cues are reported by <see cref="ReportCueAired"/>.</summary>
    private void ReportCue(ReadOnlySpan<byte> scte104)
    {
        var cue = Scte104Decoder.Decode(scte104);
        // Cues that fail to decode or carry no splice are never reported.
        if (!cue.IsValid || !cue.HasSplice) return;
        // Implausible units get a channel log warning.
        if (Scte104Decoder.IsSuspect(cue.Splice))
            _log.Warning("ch {Ch}: SCTE-104 cue with implausible units (pre-roll {PreRoll} ms, break {Break} tenths) — see spec-review R16",
                _channelId, cue.Splice.PreRollMs, cue.Splice.BreakDurationTenths);
        CueSink?.Invoke(ScteCueEvent.From(_channelId, cue, false));
    }

    /// <summary>Aired-cue report at send time, followed by the SCTE-35 conversion.</summary>
    private void ReportCueAired(in Scte104Cue cue)
    {
        // Only valid splice cues are reported as aired and converted.
        if (!cue.IsValid || !cue.HasSplice) return;
        CueSink?.Invoke(ScteCueEvent.From(_channelId, cue, true));
        ConvertToScte35(cue);
    }

    /// <summary>SCTE-35 conversion: when the policy allows it, dedupe against the last converted cue and
    /// write the trigger record into every attached encode tap's control ring.</summary>
    private long _lastScte35Frame = -1, _lastScte35Key = -1;
    private volatile CueGate.CuePolicy _cuePolicy = CueGate.CuePolicy.Default;

    private void ConvertToScte35(in Scte104Cue cue)
    {
        if (!_cuePolicy.ConvertToScte35 || !cue.HasSplice) return;
        // The taps array is read once into a local so a concurrent SetEncodeTaps cannot swap it
        // mid-loop.
        var taps = _encodeTaps;
        if (taps.Length == 0) return;
        long outputFrame = _core!.OutputFrameIndex;
        long key = Scte104To35.DedupeKey(in cue);
        // A cue matching the last converted key and frame is not written twice.
        if (Scte104To35.IsDuplicate(key, outputFrame, _lastScte35Key, _lastScte35Frame)) return;
        _lastScte35Key = key;
        _lastScte35Frame = outputFrame;
        // A short pre-roll only raises an alarm; the record is still written.
        if (Scte104To35.PreRollBelowFloor(in cue)) _raiseAlarm("ALARM_SCTE_PREROLL_SHORT");
        var record = Scte104To35.RecordFor(in cue, outputFrame);
        // The record is written into a 40-byte stack buffer; only the written length goes to each
        // ring.
        Span<byte> recordBuf = stackalloc byte[40];
        int written = record.Write(recordBuf);
        foreach (var tap in taps)
            tap.Ring.WriteControl(recordBuf.Slice(0, written));
        _core.Counters.ScteInserted();
    }

    /// <summary>Per-channel cue policy (forwarding gate and SCTE-35 conversion).</summary>
    internal void SetCuePolicy(CueGate.CuePolicy policy) => _cuePolicy = policy;

    // Cue gate for released metadata: non-SCTE items pass unchanged.
    private bool MayAir(ReadOnlySpan<byte> xml, long airedIdx)
    {
        if (!VancReader.TryReadUserData(xml, _metaDecodeBuf, out int len,
                Vanc.DidScte104, Vanc.SdidScte104)) return true; // captions ride unchanged
        var c = Scte104Decoder.Decode(_metaDecodeBuf.AsSpan(0, len));
        // The verdict depends on the latest input index, the aired index and whether a break is
        // open.
        switch (CueGate.Judge(c, _cuePolicy, _inputFrameIndex, airedIdx, _breakOpen))
        {
            case CueGate.CueVerdict.StaleAbsolute:
                _core.Counters.ScteAbsoluteAlarm();
                _raiseAlarm("ALARM_SCTE_ABSOLUTE");
                return false;
            // Stripped cues are counted; skipped cues are not.
            case CueGate.CueVerdict.Blocked: _blockedCues++; return false;
            case CueGate.CueVerdict.RailOff: return false;
            case CueGate.CueVerdict.ForcedReturn:
                _raiseAlarm("ALARM_SCTE_BREAK_ORPHAN");
                // An orphan break start still airs and updates the break state after the alarm.
                _breakOpen = CueGate.TrackBreakState(c, _breakOpen);
                ReportCueAired(in c);
                return true;
            default:
                _breakOpen = CueGate.TrackBreakState(c, _breakOpen);
                ReportCueAired(in c);
                return true;
        }
    }

    internal long BlockedCues => Interlocked.Read(ref _blockedCues);

    private void RecordAndEmitFirst(IntPtr recv, IntPtr send, VideoFormat fmt, ref video_frame_v2_t v)
    {
        if (_pool!.TryAcquire(out int slot))
        {
            // The first frame has no accumulated audio, so it is stored silent.
            StoreFrame(slot, fmt, ref v, Array.Empty<float>(), 0, 0);
            Emit(recv, send, fmt, slot, FillAudioRate, 0);
        }
    }

    /// <summary>Prime the "from" image for a transition: for a live close, the given live slot (else the
    /// last aired slot); for an output open, whatever the preceding close primed; otherwise the last
    /// aired slot. False when nothing is available.</summary>
    private bool PrimeFadeFrom(VideoFormat fmt, FadeKind kind, int liveSlot)
    {
        if (kind == FadeKind.BuildStart)
        {
            // A live close prefers the given live slot and falls back to the last aired slot.
            int src = liveSlot >= 0 ? liveSlot : _prevAiredSlot;
            if (src < 0) return false;
            CopyToFadeFrom(fmt, src);
            return true;
        }
        // An output open reuses the image a preceding close primed, so it does not copy again.
        if (kind == FadeKind.BuildEnd) return _fadeFromValid;
        if (_prevAiredSlot < 0) return false;
        CopyToFadeFrom(fmt, _prevAiredSlot);
        return true;
    }

    private unsafe void CopyToFadeFrom(VideoFormat fmt, int slot)
    {
        int frameBytes = fmt.StrideBytes * fmt.Yres;
        fixed (byte* dst = _fadeFromScratch)
            Buffer.MemoryCopy((byte*)_pool!.VideoPtr(slot), dst, _fadeFromScratch.Length, frameBytes);
        _fadeFromValid = true;
    }

    /// <summary>Copy the emitted audio planes into the tap audio scratch.</summary>
    private unsafe void SnapshotTapAudio(float* planes, int channels, int samples)
    {
        fixed (float* dst = _tapAudioScratch)
            for (int ch = 0; ch < channels; ch++)
                Buffer.MemoryCopy(planes + ch * MaxAudioSamplesPerFrame, dst + ch * MaxAudioSamplesPerFrame,
                    MaxAudioSamplesPerFrame * sizeof(float), samples * sizeof(float));
        _tapAudioSamples = samples;
    }

    /// <summary>Main-path planes of an emission: the emitted channels minus the aux planes.</summary>
    private int MainProcChannels(int emitChannels)
    {
        // Aux planes sit at the tail, so main planes are the emission minus them, never below
        // zero.
        return _auxPlaneCount > 0 ? Math.Max(0, emitChannels - _auxPlaneCount) : emitChannels;
    }

    /// <summary>Fill aux planes during fill playback: from each track's own fill loop when it has one,
    /// else cycling the main fill planes.</summary>
    private unsafe void WriteAuxFillPlanes(float* planes, int basePlanes, int samples)
    {
        int o = basePlanes;
        foreach (var aux in _auxTracks)
        {
            // Aux planes beyond 16 are not filled.
            if (o + aux.Channels > MaxAudioChannels) break;
            if (aux.FillFromFile) aux.FillLoop?.ReadInto(planes + o * MaxAudioSamplesPerFrame, MaxAudioSamplesPerFrame, samples);
            else if (basePlanes > 0)
                for (int c = 0; c < aux.Channels; c++)
                    Buffer.MemoryCopy(planes + (c % basePlanes) * MaxAudioSamplesPerFrame,
                        planes + (o + c) * MaxAudioSamplesPerFrame, AudioChannelStrideBytes, samples * sizeof(float));
            o += aux.Channels;
        }
    }

    /// <summary>Linear per-plane gain ramp g0→g1 across the frame.</summary>
    private static unsafe void RampAudio(float* planes, int channels, int samples, float g0, float g1)
    {
        for (int c = 0; c < channels; c++)
        {
            float* p = planes + c * MaxAudioSamplesPerFrame;
            for (int i = 0; i < samples; i++)
            {
                float* f = p + i;
                *f *= g0 + (g1 - g0) * i / samples;
            }
        }
    }

    /// <summary>Additive ramped mix per plane: dst += src·(g0 + (g1 − g0)·i/n).</summary>
    private static unsafe void AddRampedAudio(float* dest, float* src, int channels, int samples, float g0, float g1)
    {
        // Guards the division by the sample count.
        if (samples <= 0) return;
        for (int c = 0; c < channels; c++)
        {
            float* p = dest + c * MaxAudioSamplesPerFrame;
            float* q = src + c * MaxAudioSamplesPerFrame;
            for (int i = 0; i < samples; i++)
            {
                float* f = p + i;
                *f += q[i] * (g0 + (g1 - g0) * i / samples);
            }
        }
    }

    /// <summary>Append one received audio frame to the planar accumulator, up to its per-plane capacity.</summary>
    private unsafe void AccumulateAudio(ref audio_frame_v3_t a, float[] accum, ref int accumSamples, ref int channels, ref int rate)
    {
        if (a.p_data == IntPtr.Zero || a.no_channels <= 0 || a.no_samples <= 0) return;
        // Channels beyond 16 are dropped.
        channels = Math.Min(a.no_channels, MaxAudioChannels);
        rate = a.sample_rate > 0 ? a.sample_rate : rate;
        // Samples past 4096 per plane are truncated; a full accumulator takes nothing more.
        int willCopy = Math.Min(a.no_samples, MaxAudioSamplesPerFrame - accumSamples);
        if (willCopy <= 0) return;
        var src = (byte*)a.p_data;
        fixed (float* dstAccum = accum)
            for (int c = 0; c < channels; c++)
                Buffer.MemoryCopy(src + c * (long)a.channel_stride_in_bytes,
                    dstAccum + c * MaxAudioSamplesPerFrame + accumSamples,
                    (MaxAudioSamplesPerFrame - accumSamples) * sizeof(float),  // dest remainder
                    willCopy * sizeof(float));                                 // src amount — excess samples are truncated
        accumSamples += willCopy;
    }

    /// <summary>Feed each pair tap its two planes of the block.</summary>
    private void PushPairTaps(OpusTapStreamer[] taps, nint basePtr, int channelStrideBytes, int channels, int samples, int rate)
    {
        if (basePtr == 0 || samples <= 0 || channels <= 0) return;
        // Each tap takes two planes; an odd channel count gives the last tap one plane, e.g. 5
        // channels feed 3 taps.
        var pairs = Math.Min(taps.Length, (channels + 1) / 2);
        for (int i = 0; i < pairs; i++)
        {
            int first = i * 2;
            taps[i].PushPlanar(basePtr + (nint)first * channelStrideBytes, channelStrideBytes,
                Math.Min(2, channels - first), samples, rate);
        }
    }

    /// <summary>Input meter: per-plane peak and RMS of the latest received audio frame.</summary>
    private unsafe void MeterFrom(float[] accum, int accumSamples, int channels, int rate, AudioMeter? meter, ref audio_frame_v3_t latestOnly)
    {
        // The meter reads only the newest received frame, not the whole accumulator.
        if (meter == null || latestOnly.p_data == IntPtr.Zero || latestOnly.no_channels <= 0 || latestOnly.no_samples <= 0)
            return;
        int c = Math.Min(latestOnly.no_channels, MaxAudioChannels);
        int n = latestOnly.no_samples;
        Span<float> peaks = stackalloc float[c], rms = stackalloc float[c];
        var src = (byte*)latestOnly.p_data;
        float maxPeak = 0f;
        for (int ch = 0; ch < c; ch++)
        {
            float* p = (float*)(src + ch * (long)latestOnly.channel_stride_in_bytes);
            float peak = 0f;
            double sumSq = 0.0;
            for (int i = 0; i < n; i++)
            {
                float s = p[i];
                float abs = s < 0 ? -s : s;
                if (abs > peak) peak = abs;
                sumSq += (double)s * s;
            }
            peaks[ch] = peak;
            // RMS over the frame's samples; the guard above makes the count positive.
            rms[ch] = (float)Math.Sqrt(sumSq / n);
            if (peak > maxPeak) maxPeak = peak;
        }
        meter.Update(c, latestOnly.sample_rate > 0 ? latestOnly.sample_rate : rate, peaks, rms);
        // The callback gets the highest peak across the planes.
        _inputAudioPeak?.Invoke(maxPeak);
    }

    /// <summary>Output taps and meters for the emitted audio.</summary>
    private unsafe void MeterEmittedAudio(float* audio, int samples, int channels, int rate)
    {
        if (samples > 0 && channels > 0)
        {
            _audioTapOut?.PushPlanar((IntPtr)audio, AudioChannelStrideBytes, channels, samples, rate);
            PushPairTaps(_audioTapOutPairs, (IntPtr)audio, AudioChannelStrideBytes, channels, samples, rate);
        }
        if (_meterOut == null) return;
        int c = Math.Min(channels, MaxAudioChannels);
        Span<float> peaks = stackalloc float[c], rms = stackalloc float[c];
        var src = (byte*)audio;
        for (int ch = 0; ch < c; ch++)
        {
            float* p = (float*)(src + ch * AudioChannelStrideBytes);
            float peak = 0f;
            double sumSq = 0.0;
            for (int i = 0; i < samples; i++)
            {
                float s = p[i];
                float abs = s < 0 ? -s : s;
                if (abs > peak) peak = abs;
                sumSq += (double)s * s;
            }
            peaks[ch] = peak;
            // A zero sample count gives a NaN RMS here; the taps above skip that case.
            rms[ch] = (float)Math.Sqrt(sumSq / samples);
        }
        _meterOut.Update(c, rate, peaks, rms);
        // Aux tracks meter and monitor their own planes at the tail of the emission.
        if (_auxTracks.Length > 0 && c >= _auxPlaneCount)
        {
            // Aux planes sit at the tail of the emission.
            int o = c - _auxPlaneCount;
            foreach (var aux in _auxTracks)
            {
                if (o + aux.Channels > c) break;
                aux.MeterOut.Update(aux.Channels, rate, peaks.Slice(o, aux.Channels), rms.Slice(o, aux.Channels));
                aux.PushOutputMonitor((IntPtr)(src + o * AudioChannelStrideBytes), AudioChannelStrideBytes, aux.Channels, samples, rate);
                o += aux.Channels;
            }
        }
    }

    private void PublishPreview(string tap, ref video_frame_v2_t v)
    {
        // Encoding is skipped when nobody is watching this tap.
        if (_preview == null || !_preview.HasSubscribers(_channelId, tap)) return;
        byte[]? jpeg = PreviewEncoder.Encode(in v);
        if (jpeg != null) _preview.Publish(_channelId, tap, jpeg);
    }

    /// <summary>Preview of a pool slot, wrapped as an NDI video frame for the same encoder.</summary>
    private unsafe void PublishPreviewSlot(string tap, VideoFormat fmt, int slot)
    {
        if (_preview == null || !_preview.HasSubscribers(_channelId, tap)) return;
        var v = new video_frame_v2_t
        {
            xres = fmt.Xres, yres = fmt.Yres, FourCC = fmt.FourCC,
            p_data = _pool!.VideoPtr(slot), line_stride_in_bytes = fmt.StrideBytes,
        };
        byte[]? jpeg = PreviewEncoder.Encode(in v);
        if (jpeg != null) _preview.Publish(_channelId, tap, jpeg);
    }

    /// <summary>Scratch-buffer twin of <see cref="PublishPreviewSlot"/>.</summary>
    private unsafe void PublishPreviewScratch(string tap, VideoFormat fmt, byte[] scratch)
    {
        if (_preview == null || !_preview.HasSubscribers(_channelId, tap)) return;
        // The scratch is pinned only while the encoder reads it.
        fixed (byte* p = scratch)
        {
            var v = new video_frame_v2_t
            {
                xres = fmt.Xres, yres = fmt.Yres, FourCC = fmt.FourCC,
                p_data = (IntPtr)p, line_stride_in_bytes = fmt.StrideBytes,
            };
            byte[]? jpeg = PreviewEncoder.Encode(in v);
            if (jpeg != null) _preview.Publish(_channelId, tap, jpeg);
        }
    }

    /// <summary>
    /// Dispose only stops the threads; the pool is freed by the engine thread's finally.
    /// </summary>
    public void Dispose() => Stop();

    private struct VideoFormat
    {
        public int Xres, Yres, StrideBytes, FrameRateN, FrameRateD;
        public float Par;
        /// <summary>The source's own FourCC, locked with the pool grant.</summary>
        public FourCC_video_type_e FourCC;
        public frame_format_type_e FrameFormat;
    }
}

using System.Collections.Concurrent;

namespace Airlock.Engine;

/// <summary>
/// Runtime pre/post censor configuration.
/// </summary>
public sealed class FrameCensorSettings
{
    public string  Strategy { get; set; } = "tone";   // "tone" | "silence"
    public double  ToneHz   { get; set; } = 1000.0;   // continuous sine while censoring
    public double  ToneAmp  { get; set; } = 0.5;      // ~-6 dBFS
    public int     SizeMs   { get; set; } = 500;      // censored section length
    public int     PreMs    { get; set; } = 300;      // lead-in into the cue
    public int     PostMs   { get; set; } = 300;      // lead-out after the cue
    public int     HeldTimeoutMs { get; set; } = 30000; // held censor: safety cap, 0 = unbounded
    public string  PreVideo  { get; set; } = "none";  // none | blur | black | image
    public string  PostVideo { get; set; } = "none";  // none | blur | black | image
    public string? VideoImageFillId { get; set; }
    public int     BlurBlock { get; set; } = 16;      // pixelation block, px, 4..128

    public string? Validate()
    {
        if (Strategy is not ("tone" or "silence")) return "strategy must be tone|silence";
        if (ToneHz is < 100 or > 20000) return "toneHz must be 100..20000";
        if (ToneAmp is < 0 or > 1) return "toneAmp must be 0..1";
        // Zero is allowed for size, pre and post, which gives a section of zero length at that
        // edge.
        if (SizeMs is < 0 or > 10000 || PreMs is < 0 or > 5000 || PostMs is < 0 or > 5000) return "size/pre/post out of range";
        if (HeldTimeoutMs is < 0 or > 600000) return "heldTimeoutMs must be 0..600000";
        if (PreVideo  is not ("none" or "blur" or "black" or "image")) return "preVideo must be none|blur|black|image";
        if (PostVideo is not ("none" or "blur" or "black" or "image")) return "postVideo must be none|blur|black|image";
        if (BlurBlock is < 4 or > 128) return "blurBlock must be 4..128";
        return null;
    }
}

/// <summary>
/// Pre/post censor over time-bounded sections with a CONTINUOUS tone (or silence).
/// During a section, the enabled channels of the programme audio are replaced, and
/// <see cref="VideoThisFrame"/> names the video cover of the stage that owns the
/// frame. Sections that overlap or abut are merged into one censored window, and
/// the tone runs uninterrupted through that whole window.
///
/// Times are frame offsets, at frame granularity. Must be notified of EVERY aired
/// frame via OnFrame, even ones between censored sections.
/// </summary>
public sealed class FrameCensor
{
    /// <summary>
    /// Frame counts derived from the millisecond settings by ApplyConfig; all zero until the first
    /// OnFrame applies a configuration.
    /// </summary>
    private int _sizeFrames, _preFrames, _postFrames, _timeoutFrames;
    private long _heldTimeouts;   // held sections released by the timeout rather than a command
    private volatile bool _activeLamp;
    private volatile bool _postLamp;

    /// <summary>True while a held section is on or any censored region is pending.
    /// Updated at the end of each OnFrame.</summary>
    public bool CensorActive  => _activeLamp;
    public bool PostCensorHeld => _postLamp;

    /// <summary>Held sections released by the safety timeout rather than by a command.</summary>
    public long HeldTimeouts => Interlocked.Read(ref _heldTimeouts);

    public void Configure(FrameCensorSettings settings, double fps)
    {
        // Applied on the next OnFrame, which converts the millisecond settings
        // into frames at this rate.
        if (fps > 0) Volatile.Write(ref _fps, fps);
        // Settings are handed over by reference swap so a configuration can be posted from another
        // thread; if several are posted between frames only the latest is applied.
        Volatile.Write(ref _pending, settings);
    }

    public void Enqueue(FrameCensorCommand cmd) => _commands.Enqueue(cmd);

    /// <summary>
    /// Call once per aired frame. <paramref name="inputHead"/> is the current input
    /// frame count that sections are marked against. <paramref name="airedInputIndex"/>
    /// is the input frame aired this tick, or -1 when the output frame is not
    /// programme; regions ending at or before it are pruned.
    /// </summary>
    public void OnFrame(long inputHead, long airedInputIndex)
    {
        // _pending starts as a default settings object, so the first OnFrame always runs
        // ApplyConfig and computes the frame counts.
        var pending = Interlocked.Exchange(ref _pending, null);
        if (pending is not null) ApplyConfig(pending);

        while (_commands.TryDequeue(out var cmd))
        {
            switch (cmd)
            {
                case FrameCensorCommand.Censor:
                    Mark(inputHead);
                    break;
                case FrameCensorCommand.CensorOn:
                    _held = true;
                    _heldFrames = 0;
                    // Marking on the command frame covers the lead-in at once; the watchdog below
                    // marks again every frame while held, extending the same window.
                    Mark(inputHead);
                    break;
                case FrameCensorCommand.CensorOff:
                    _held = false;
                    break;
                case FrameCensorCommand.CensorPostOn:
                    _postHeld = true; break;
                case FrameCensorCommand.CensorPostOff:
                    _postHeld = false; break;
                case FrameCensorCommand.ForceCensorOff:
                    _held = false; _postHeld = false;
                    // Clearing the regions ends pre-censoring at once, even for sections still
                    // ahead of the aired frame.
                    _regions.Clear();
                    break;
                case FrameCensorCommand.CensorBothOn:
                    _held = true;
                    _heldFrames = 0;
                    Mark(inputHead);
                    _postHeld = true;
                    break;
                case FrameCensorCommand.CensorBothOff:
                    _held = false; _postHeld = false;
                    break;
            }
        }

        // Watchdog: a held section that nobody releases is cut after HeldTimeoutMs.
        // 0 = unbounded.
        if (_held)
        {
            // Each held frame moves the window end forward by one input frame, so the section
            // stays open until the hold ends and then runs PostMs further.
            Mark(inputHead);
            // Example at 50 fps: the 30000 ms default gives 1500 frames, so a hold nobody releases
            // is cut on its 1500th frame.
            if (_timeoutFrames > 0 && ++_heldFrames >= _timeoutFrames)
            {
                _held = false;
                Interlocked.Increment(ref _heldTimeouts);
            }
        }
        else _heldFrames = 0;

        // Prune regions the aired frame has passed so they don't re-trigger and the
        // list stays bounded.
        if (airedInputIndex >= 0)
            _regions.RemoveAll(r => r.End <= airedInputIndex);

        // When the output frame is not programme (-1), pre-censoring never applies, though a post
        // hold still does.
        var audioCovered = airedInputIndex >= 0 && Covers(airedInputIndex);
        KindThisFrame = _postHeld ? FrameCensorKind.Post
                      : audioCovered ? FrameCensorKind.Pre
                      : FrameCensorKind.None;
        CensorThisFrame = _postHeld || audioCovered;
        VideoThisFrame = KindThisFrame switch
        {
            FrameCensorKind.Pre  => _cfg.PreVideo,
            FrameCensorKind.Post => _cfg.PostVideo,
            _ => "none",
        };
        // Resetting the phase only on a rising edge keeps one continuous sine through merged or
        // back-to-back sections.
        if (CensorThisFrame && !_censoringPrev) _tonePhase = 0; // tone starts fresh at section start
        _censoringPrev = CensorThisFrame;
        // The lamp reports pending regions as well, so it can be lit before the censored frames
        // actually air.
        _activeLamp = _held || _regions.Count > 0;
        _postLamp = _postHeld;
    }

    /// <summary>True when the currently airing frame belongs to a censored section.</summary>
    public bool CensorThisFrame { get; private set; }
    /// <summary>"none" unless a censored section is currently on air.</summary>
    public string VideoThisFrame { get; private set; } = "none";
    /// <summary>
    /// Which censored stage (if any) owns the currently-airing frame. Post takes
    /// precedence when both would otherwise be set.
    /// </summary>
    public FrameCensorKind KindThisFrame { get; private set; }
    public int BlurBlock => _cfg.BlurBlock;

    public void Apply(Span<float> planar, int strideFloats, int channels, int samples, int sampleRate, uint channelMask = uint.MaxValue)
    {
        if (_cfg.Strategy == "silence")
        {
            for (int c = 0; c < channels; c++)
                if ((channelMask & (1u << c)) != 0)
                    planar.Slice(c * strideFloats, samples).Clear();
            // Phase advances during silence too, so switching strategy mid-window continues the
            // sine instead of restarting it.
            _tonePhase += samples;
            return;
        }

        // ONE phase for the whole censored window — the tone is a single
        // uninterrupted sine across consecutive calls, not a fresh sine per call.
        // All enabled channels get the same signal.
        double w = 2.0 * Math.PI * _cfg.ToneHz / sampleRate;
        for (int f = 0; f < samples; f++)
        {
            double t = _tonePhase + f;
            float s = (float)(_cfg.ToneAmp * Math.Sin(w * t));
            for (int c = 0; c < channels; c++)
                if ((channelMask & (1u << c)) != 0)
                    planar[c * strideFloats + f] = s;
        }
        _tonePhase += samples;
    }

    private readonly ConcurrentQueue<FrameCensorCommand> _commands = new();
    private FrameCensorSettings? _pending = new();
    private FrameCensorSettings _cfg = new();
    private double _fps = 50.0;

    // Active censor sections, [Start, End) in input frames.
    private readonly List<(long Start, long End)> _regions = new();
    private bool _censoringPrev;
    private bool _held;
    private long _heldFrames;
    private bool _postHeld;
    private long _tonePhase;

    private bool Covers(long idx)
    {
        foreach (var (start, end) in _regions)
            if (idx >= start && idx < end) return true;
        return false;
    }

    private void Mark(long inputHead)
    {
        // The window reaches back SizeMs plus PreMs before the head, so delayed input still to air
        // is covered. Example at 50 fps with defaults: size 25 and pre 15 frames, head 1000 gives
        // [960, 1015).
        long start = inputHead - _sizeFrames - _preFrames;
        long end   = inputHead + _postFrames;

        // Merge into the most recent window if it overlaps, otherwise start a fresh one.
        if (_regions.Count > 0)
        {
            var (lastStart, lastEnd) = _regions[^1];
            // Because each new window starts at or before the previous end, abutting sections
            // (start equal to lastEnd) merge too, keeping the tone continuous.
            if (start <= lastEnd)
            {
                _regions[^1] = (Math.Min(lastStart, start), Math.Max(lastEnd, end));
                return;
            }
        }
        _regions.Add((start, end));
    }

    private void ApplyConfig(FrameCensorSettings cfg)
    {
        _cfg = cfg;
        // Frame-granular: censor timing doesn't need sample alignment.
        double framesPerMs = Volatile.Read(ref _fps) / 1000.0;
        // Example at 25 fps: 300 ms is 7.5 frames, which rounds to 8 under the default banker's
        // rounding.
        _sizeFrames    = (int)Math.Round(cfg.SizeMs * framesPerMs);
        _preFrames     = (int)Math.Round(cfg.PreMs * framesPerMs);
        _postFrames    = (int)Math.Round(cfg.PostMs * framesPerMs);
        _timeoutFrames = (int)Math.Round(cfg.HeldTimeoutMs * framesPerMs);
    }
}

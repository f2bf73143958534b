namespace Airlock.Engine;

/// <summary>
/// Channel-transition fade settings the CLI hands to the engine. The
/// validated range is 20..10000 ms.
/// </summary>
public sealed class FadeSettings
{
    public bool Enabled { get; set; }

    /// <summary>
    /// Transition duration in milliseconds; valid range 20..10000.
    /// </summary>
    public int DurationMs { get; set; } = 500;

    /// <summary>
    /// Returns null when valid, else the validation error.
    /// </summary>
    public string? Validate() =>
        DurationMs is >= 20 and <= 10_000 ? null : "durationMs must be 20..10000";
}

/// <summary>
/// The three per-channel transition-fade edges, one per transition
/// direction: build-start (Live ▸ Building),
/// build-end (Building ▸ Delayed), and rollout-end (RollingOut ▸ Live).
/// </summary>
public sealed class TransitionFadeSettings
{
    public FadeSettings BuildStart { get; set; } = new();

    public FadeSettings BuildEnd { get; set; } = new();

    public FadeSettings RolloutEnd { get; set; } = new();

    public string? Validate() =>
        BuildStart.Validate() ?? BuildEnd.Validate() ?? RolloutEnd.Validate();
}

/// <summary>The transition edge a fade ramps across.</summary>
public enum FadeKind
{
    None,
    /// <summary>Live ▸ Building, over the first output frame(s) of the build.</summary>
    BuildStart,
    /// <summary>Building ▸ Delayed, over the frame in which the swap occurs.</summary>
    BuildEnd,
    /// <summary>RollingOut ▸ Live, over the roll-out window's last output frames.</summary>
    RolloutEnd,
}

/// <summary>
/// One frame-edge's outcome from <see cref="TransitionFader"/>: which fade is
/// active (or <see cref="FadeKind.None"/>), whether the fade started on this
/// tick, and the [<see cref="AlphaStart"/>, <see cref="AlphaEnd"/>] blend
/// ramp across the frame — i/N to (i+1)/N for the i-th output frame of the
/// fade.
/// </summary>
public readonly record struct FadeStep(
    FadeKind Kind,
    bool Started,
    float AlphaStart,
    float AlphaEnd);

/// <summary>
/// Channel-transition fade orchestration. Each channel owns one instance
/// and asks it once per output tick which fade, if any, applies. A state
/// edge starts the fade configured for that edge; a frame the transition's
/// own dump wrote wholesale gets no fade.
/// </summary>
public sealed class TransitionFader
{
    /// <summary>
    /// Ticked once per output frame on the single output thread.
    /// </summary>
    /// <param name="state">This channel's state this frame (already computed).</param>
    /// <param name="dumped">True when this frame's content bits were written
    /// wholesale by a transition dump, so no fade is started over them.</param>
    /// <returns>The fade step for this frame (None outside any fade).</returns>
    public FadeStep OnTick(ChannelState state, bool dumped)
    {
        // _prevState starts as Live, so a first tick in Building counts as a Live ▸ Building edge.
        var prev = _prevState;
        _prevState = state;

        if (state != prev)
        {
            // A transition always discards whatever fade was mid-ramp, so a
            // mid-fade cancel can never leave a stale alpha latched for the
            // next tick.
            _active = FadeKind.None;

            // The new state is already recorded, so a fade for this edge can never start on a
            // later tick.
            if (dumped)
                return default; // transition's own dump already owns these frames

            var w = _windows;
            // Only these three edges fade. Any other change, such as Building ▸ Live, gets no
            // fade.
            var (kind, len) = (prev, state) switch
            {
                (ChannelState.Live, ChannelState.Building) => (FadeKind.BuildStart, w.BuildStart),
                (ChannelState.Building, ChannelState.Delayed) => (FadeKind.BuildEnd, w.BuildEnd),
                (ChannelState.RollingOut, ChannelState.Live) => (FadeKind.RolloutEnd, w.RolloutEnd),
                _ => (FadeKind.None, 0),
            };
            // len is zero for an edge with no fade, a disabled setting, or fps ≤ 0.
            if (len <= 0)
                return default; // not a fade-relevant edge, or disabled via Configure (window==0)

            _active = kind;
            _len = len;
            _pos = 0;
            // i=0: alpha 0 to 1/len — the first output frame of the fade.
            return new FadeStep(kind, Started: true, AlphaStart: 0f, AlphaEnd: 1f / len);
        }

        if (_active == FadeKind.None)
            return default;

        // With len 5, the edge tick covers 0..0.2, the next four ticks cover 0.2..0.4 up to
        // 0.8..1.0, and the sixth tick draws plain.
        _pos++;
        if (_pos >= _len)
        {
            _active = FadeKind.None;
            return default; // final output frame just shown; this tick draws plain
        }

        return new FadeStep(
            _active,
            Started: false,
            AlphaStart: (float)_pos / _len,
            AlphaEnd: (float)(_pos + 1) / _len);
    }

    /// <summary>The fade currently in flight, or <see cref="FadeKind.None"/>.</summary>
    public FadeKind Active => _active;

    /// <summary>
    /// Cancels any in-flight fade without a state edge — called from
    /// Channel.abort (`r` during Building/RollingOut returns to Live, where
    /// the next Live frame must draw plain).
    /// </summary>
    public void Cancel() => _active = FadeKind.None;

    /// <summary>
    /// volatile: written on the command-handler thread (Configure), read
    /// on the output thread.
    /// </summary>
    private volatile Windows _windows = new(0, 0, 0);

    private double _fps;

    /// <summary>
    /// Validates and freezes the fade settings the channel was created or
    /// re-planned with. fps <= 0 (audio-only) forces all windows to 0,
    /// regardless of the caller's per-edge enabled flags.
    /// </summary>
    public void Configure(TransitionFadeSettings? s, double fps)
    {
        _fps = fps;
        var fades = s ?? new TransitionFadeSettings();
        // The whole Windows record is swapped in one reference write, so the output thread never
        // sees a mix of old and new windows. A fade already in flight keeps the _len it started
        // with.
        _windows = fps <= 0
            ? new Windows(0, 0, 0)
            : new Windows(
                BuildStart: FramesOf(fades.BuildStart),
                BuildEnd: FramesOf(fades.BuildEnd),
                RolloutEnd: FramesOf(fades.RolloutEnd));
        // duration_ms is trusted by the time it arrives here, so no
        // independent range check lives in this class.
    }

    private int FramesOf(FadeSettings f) =>
        f.Enabled ? Math.Max(1, (int)Math.Round((f.DurationMs / 1000.0) * _fps)) : 0;

    /// <summary>
    /// True while in RollingOut with a rollout-end fade configured and the
    /// FIFO depth within two frames of that fade's window, so the caller
    /// keeps copying the last-written slot for the fade to blend over.
    /// </summary>
    public bool WantRolloutTailCopy(ChannelState state, int fifoDepth) =>
        state == ChannelState.RollingOut &&
        _windows.RolloutEnd > 0 &&
        fifoDepth <= _windows.RolloutEnd + 2;

    // Output-thread only: the previous tick's state (for transition
    // detection) and the in-flight fade.
    private ChannelState _prevState = ChannelState.Live;
    private FadeKind _active = FadeKind.None;
    private int _pos, _len;

    private sealed record Windows(int BuildStart, int BuildEnd, int RolloutEnd);
}

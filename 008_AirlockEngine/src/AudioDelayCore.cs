using System.Collections.Concurrent;

namespace Airlock.Engine;

/// <summary>
/// The delay-line engine: a rewindable ring always filling with the
/// live side, replayed through a variable tempo stretcher. Build slows the replay
/// to accumulate depth, cough restarts the build, dump/censor cut or mask regions
/// of the past, exit either speeds up to empty the line or rolls the line out into
/// the live audio.
///
/// Audio-thread API: <see cref="Tick"/>. Control adds <see cref="Enqueue"/> +
/// <see cref="TryDequeueNotification"/>. Counters/State/DepthFrames: any thread.
/// </summary>
public sealed class AudioDelayCore
{
    // ---- configuration (loop-confined; config changes queue a command) ----
    private AudioDelayConfig _cfg;
    private readonly int _ch;                 // channel count, invariant
    private readonly int _framesPerMs;
    private int _targetFrames;                 // effective
    private int _dumpFrames;
    private int _clearAllFloorFrames;
    private readonly int _exitDoneFrames;      // up-to-block floor for speed-exit done
    private readonly int _maxTargetFrames;     // hard cap for the target

    // Crossfade length for rollout and insert transitions.
    private const int RolloutFadeFrames = 480;
    private const int FeedChunkFrames = 128;      // replay feed granularity

    // ---- recording ring ----
    private readonly RewindableFloatRing _ringA; // two rings: the rollout builds the
    private readonly RewindableFloatRing _ringB; // new line in the inactive ring while
    private RewindableFloatRing _active;       // the latched one drains
    private RewindableFloatRing _inactive;
    private readonly int _roundTripFrames;     // live input->output path delay
    private readonly int _liveWindowFrames;    // keep-feeding-inactive window
    private long _rolloutSwaps;

    // ---- replay stretcher (the single place the replayed past is slowed) ----
    private readonly TempoStretcher _st;
    private readonly TempoStretcher _fillStretcher; // fill file through the same tempo

    private readonly float[] _feed;
    private readonly float[] _delayed;
    private readonly float[] _live;
    private readonly float[] _fillOut;
    private float[] _fill = [];
    private int _fillFrames;
    private int _fillFedFrames;
    private int _rolloutPos = -1;     // >= 0 while an exit-rollout crossfade is running
    private bool _insertActive;       // a start-fill insert is in progress
    private int _insertFadePos = -1;  // >= 0 while an insert crossfade is running
    private int _censorFrames, _censorPreFrames, _censorPostFrames;
    private volatile bool _coughHeld, _censorHeld, _postCoughHeld, _postCensorHeld;
    private int _heldTimeoutFrames;   // 0 disables the held-until-off timeout
    private long _censorHeldFrames, _coughHeldFrames, _postCensorHeldFrames, _postCoughHeldFrames;
    // Censor regions as [start, end) frames in recorder space, applied as the stretcher
    // consumes the past.
    private readonly List<(long Start, long End, AudioCensorStrategy Strategy)> _censorRegions = new();
    private float[] _censorFile = [];
    private long _postTonePhase;   // post-line censor tone
    private long _censorPhase;     // censor tone continuity in the stretcher feed
    private int _censorFileFrames, _censorFilePos;
    private bool _censoringPrev;
    // Optional post-line (after the dump fork): a fixed postCensorOffset delay
    // behind the main output, exchanged at tick end.
    private readonly float[] _postLine = [], _postScratch = [];
    private int _postPos;
    // Rollout return. Created ONLY when
    // cfg.RolloutReturnEnabled && ExitMode==Rollout; all of this stays at defaults otherwise.
    private readonly bool _returnEnabled;
    private readonly int _returnOverlapFrames;
    private readonly int _returnDeclickFrames;
    private readonly float[] _returnScratch = [];
    private readonly float[] _returnLast = [];   // mute tail (declick), per channel
    private bool _returnActive;
    private int _returnInPos;                  // input overlap ramp, 0..overlap
    private int _returnOutPos = -1;            // output overlap ramp, -1 pending
    private int _returnMuteFrames;             // remaining declick mute frames
    private long _rolloutDrains;

    private int _state;                   // AudioDelayState, accessed via Volatile
    private long _framesIn, _framesOut;
    private long _framesDumped, _dumps, _underruns, _transitions, _censors;
    private bool _fadeInNext;             // fade in after a clear-all dump
    private readonly WatermarkTone _watermark;
    // Dump-capture handoff: SPSC — the audio loop writes the captured-out frames
    // before bumping the sequence; the control reader acquire-reads the count and
    // then those frames.
    private readonly float[] _dumpCapture;
    private int _lastDumpFrames;
    private long _dumpCaptureSeq;

    // ---- control queues ----
    private readonly ConcurrentQueue<AudioDelayCommand> _commands = new();
    private readonly ConcurrentQueue<AudioDelayNotification> _notifications = new();

    /// <summary>
    /// Lock-free observable state.
    /// </summary>
    public AudioDelayState State => (AudioDelayState)Volatile.Read(ref _state);

    /// <summary>
    /// Audio currently in our line.
    /// </summary>
    public int DepthFrames
    {
        get
        {
            // During a return drain the main output is passthrough, so the line
            // shows as empty.
            if (_returnActive && State == AudioDelayState.Idle) return 0;
            // Depth counts the ring plus the stretcher's queued input and ready output, because
            // both will still be played.
            return _active.Count + _st.QueuedInputFrames + _st.AvailableFrames;
        }
    }

    /// <summary>
    /// Drain progress measure: the line still to be played (ring + stretcher queues).
    /// </summary>
    private int DrainRemainingFrames =>
        (_rolloutPos >= 0 ? _active.Count : _inactive.Count) +
        _st.QueuedInputFrames + _st.AvailableFrames;

    /// <summary>TEST-ONLY: true while ring A is the active (recording/latched) one.</summary>
    internal bool ActiveIsRingA => ReferenceEquals(_active, _ringA);
    /// <summary>TEST-ONLY: the rollout gates' retarget clamp.</summary>
    internal int EffectiveTargetFrames => _targetFrames;
    /// <summary>TEST-ONLY: swaps completed.</summary>
    internal long RolloutSwaps => Volatile.Read(ref _rolloutSwaps);

    public int DepthMs => DepthFrames / _framesPerMs;
    public int TargetMs => _cfg.DelaySizeMs;

    /// <summary>A cough is currently held (display bool; stale-by-one-frame is OK).</summary>
    public bool CoughHeld => _coughHeld;
    /// <summary>A censor region has been opened and not yet released.</summary>
    public bool CensorActive => _censorHeld || _censorRegions.Count > 0;
    public bool PostCoughHeld => _postCoughHeld;
    public bool PostCensorHeld => _postCensorHeld;

    /// <summary>True when a post-line (after the dump fork) is configured.</summary>
    public bool PostCensorEnabled => _postLine.Length > 0;

    /// <summary>True when a rollout-return gain structure is active.</summary>
    public bool RolloutReturnEnabled => _returnEnabled;

    /// <summary>True while an exit drain emits the delayed return.</summary>
    public bool RolloutDraining => _returnActive;

    /// <summary>
    /// Remaining drain return duration in ms (display; 0 when not draining) —
    /// derived from the unplayed line.
    /// </summary>
    public int RolloutDrainMs
        => _returnActive ? DrainRemainingFrames / _framesPerMs : 0;

    /// <summary>TEST-ONLY: drains completed this run.</summary>
    internal long RolloutDrains => Volatile.Read(ref _rolloutDrains);

    /// <summary>Countdown estimate to full build. 0 when not building.</summary>
    public int BuildEtaMs
    {
        get
        {
            if (State != AudioDelayState.Building || _cfg.BuildRatePct <= 0) return 0;
            // The depth shortfall at the current build rate. Example: 4000 ms short at 10% takes
            // 40000 ms.
            return (int)(Math.Max(0, _targetFrames - DepthFrames) / _framesPerMs *
                         100.0 / _cfg.BuildRatePct);
        }
    }

    public AudioDelayCore(AudioDelayConfig cfg)
    {
        // Whole-kHz rates make _framesPerMs exact, so every ms setting maps to an integer frame
        // count; 44100 is rejected.
        if (cfg.SampleRate % 1000 != 0)
            throw new ArgumentException("sample rate must be a whole number of kHz", nameof(cfg));
        if (cfg.DelaySizeMs <= 0) throw new ArgumentOutOfRangeException(nameof(cfg));
        _cfg = cfg;
        _ch = cfg.Channels;
        _framesPerMs = cfg.SampleRate / 1000;
        _targetFrames = cfg.DelaySizeMs * _framesPerMs;
        int dumpMs = cfg.DumpSizeMs > 0 ? cfg.DumpSizeMs : cfg.DelaySizeMs;
        _dumpFrames = dumpMs * _framesPerMs;
        _clearAllFloorFrames = _targetFrames / 5;
        _exitDoneFrames = Math.Max(_framesPerMs * 10, cfg.MaxBlockFrames);

        // Example: a 5000 ms delay at 48 frames/ms gives (10000 + 2000) * 48 = 576000 frames per
        // ring, and a target cap of 480000 frames, twice the configured delay.
        int maxFrames = (2 * cfg.DelaySizeMs + 2000) * _framesPerMs;
        // Two rings for the exit rollout's new line. The cap keeps
        // 2000 ms of headroom inside the capacity.
        _ringA = new RewindableFloatRing(maxFrames, _ch);
        _ringB = new RewindableFloatRing(maxFrames, _ch);
        // Later configs are clamped to this cap, so a retarget never grows past the ring. The
        // constructor's own target needs no clamp because it is half the cap.
        _maxTargetFrames = maxFrames - 2000 * _framesPerMs;
        _active = _ringA;
        _inactive = _ringB;
        // Everything the inactive ring keeps just behind its write head for a
        // rollout: round trip + fade + one block, plus a little margin.
        _roundTripFrames = Math.Max(0, cfg.RoundTripLatencyFrames);
        _liveWindowFrames = _roundTripFrames + RolloutFadeFrames + cfg.MaxBlockFrames + _framesPerMs * 10;
        _st = new TempoStretcher(cfg.SampleRate, _ch);
        // Both stretchers are warmed at the feed chunk size, presumably so the audio thread does
        // not allocate on first use.
        _st.Warm(FeedChunkFrames);
        _fillStretcher = new TempoStretcher(cfg.SampleRate, _ch);
        _fillStretcher.Warm(FeedChunkFrames);
        _feed = new float[FeedChunkFrames * _ch];
        _delayed = new float[cfg.MaxBlockFrames * _ch];
        _live = new float[cfg.MaxBlockFrames * _ch];
        _fillOut = new float[cfg.MaxBlockFrames * _ch];
        // The capture buffer holds a full ring, so even a dumpall fits. The DoDump cap only
        // matters for a frame count larger than the ring.
        _dumpCapture = new float[_ringA.CapacityFrames * _ch]; // worst case: dumpall
        _censorFrames = cfg.CensorSizeMs * _framesPerMs;
        _censorPreFrames = cfg.CensorPreMs * _framesPerMs;
        _censorPostFrames = cfg.CensorPostMs * _framesPerMs;
        _heldTimeoutFrames = cfg.HeldTimeoutMs * _framesPerMs;
        int postOffsetFrames = cfg.PostCensorOffsetMs * _framesPerMs;
        if (postOffsetFrames > 0)
        {
            // The post line is a per-sample ring, so the post output lags the main output by
            // exactly the offset. For example, 500 ms stereo at 48 frames/ms is 24000 frames, or
            // 48000 samples.
            _postLine = new float[postOffsetFrames * _ch];
            _postScratch = new float[cfg.MaxBlockFrames * _ch];
        }
        if (cfg.Watermarked) _watermark = new WatermarkTone(cfg.SampleRate, _ch, cfg.MaxBlockFrames, 1095324210u);
        // The return chain is created ONLY when both flags are set.
        _returnEnabled = cfg.RolloutReturnEnabled && cfg.ExitMode == AudioExitMode.Rollout;
        if (_returnEnabled)
        {
            _returnOverlapFrames = cfg.RolloutOverlapMs * _framesPerMs;
            // The declick is fixed at 5 ms whatever the overlap setting.
            _returnDeclickFrames = _framesPerMs * 5;
            _returnScratch = new float[cfg.MaxBlockFrames * _ch];
            _returnLast = new float[_ch];
        }
    }

    public void LoadFill(ReadOnlySpan<float> pcm, int frames)
    {
        if (frames < 0) throw new ArgumentOutOfRangeException(nameof(frames));
        int need = frames * _ch;
        // The buffer only grows; a shorter later fill reuses it, and _fillFrames bounds what is
        // read.
        if (_fill.Length < need) _fill = new float[need];
        // Throws if pcm holds fewer than frames * channels samples, before any state changes.
        pcm[..need].CopyTo(_fill);
        _fillFrames = frames;
    }

    public int FillFrames => _fillFrames;

    /// <summary>Loads the censor file cued by the "file" strategy (same layout as a fill).</summary>
    public void LoadCensorFile(ReadOnlySpan<float> pcm, int frames)
    {
        if (frames < 0) throw new ArgumentOutOfRangeException(nameof(frames));
        int need = frames * _ch;
        if (_censorFile.Length < need) _censorFile = new float[need];
        pcm[..need].CopyTo(_censorFile);
        _censorFileFrames = frames;
    }

    public int CensorFileFrames => _censorFileFrames;
    public int Channels => _ch;
    public int DumpCaptureCapacityFrames => _dumpCapture.Length / _ch;
    public long DumpCaptureSeq => Volatile.Read(ref _dumpCaptureSeq);

    /// <summary>Copies the most recent dump capture interleaved; returns frames copied.</summary>
    public int CopyDumpCapture(Span<float> dest)
    {
        // The frame count is read before the copy; a dump landing mid-copy can leave the count and
        // the frames from different dumps.
        int frames = _lastDumpFrames;
        _dumpCapture.AsSpan(0, frames * _ch).CopyTo(dest);
        return frames;
    }

    /// <summary>
    /// Queues a config swap; consumed atomically at the next block boundary. Size
    /// changes (delay/dump) take effect over the following ticks.
    /// </summary>
    private AudioDelayConfig? _pendingCfg;

    public void QueueConfig(AudioDelayConfig cfg) => Volatile.Write(ref _pendingCfg, cfg);

    private void ApplyConfig(AudioDelayConfig cfg)
    {
        _cfg = cfg;
        // Retargets are clamped to the ring's headroom; the ring capacity itself never changes
        // after construction.
        _targetFrames = Math.Min(cfg.DelaySizeMs * _framesPerMs, _maxTargetFrames);
        int dumpMs = cfg.DumpSizeMs > 0 ? cfg.DumpSizeMs : cfg.DelaySizeMs;
        _dumpFrames = Math.Min(dumpMs * _framesPerMs, _maxTargetFrames);
        _clearAllFloorFrames = _targetFrames / 5;
        _censorFrames = cfg.CensorSizeMs * _framesPerMs;
        _censorPreFrames = cfg.CensorPreMs * _framesPerMs;
        _censorPostFrames = cfg.CensorPostMs * _framesPerMs;
        _heldTimeoutFrames = cfg.HeldTimeoutMs * _framesPerMs;
    }

    public void Enqueue(in AudioDelayCommand cmd) => _commands.Enqueue(cmd);
    public bool TryDequeueNotification(out AudioDelayNotification n) => _notifications.TryDequeue(out n);

    public AudioDelayCounters Counters => new(
        Volatile.Read(ref _framesIn), Volatile.Read(ref _framesOut),
        DepthFrames, Volatile.Read(ref _framesDumped), Volatile.Read(ref _dumps),
        Volatile.Read(ref _underruns), Volatile.Read(ref _transitions),
        Volatile.Read(ref _censors));

    /// <summary>
    /// One audio block (callback thread only). <paramref name="output"/> receives the
    /// delayed line; the watermark is added only if configured.
    /// </summary>
    public void Tick(ReadOnlySpan<float> input, Span<float> output, int frames)
        => Tick(input, output, default, frames);

    /// <summary>Back-compat overload (tests): the return goes to a discard scratch.</summary>
    public void Tick(ReadOnlySpan<float> input, Span<float> output,
        Span<float> postOutput, int frames)
        => Tick(input, output, postOutput, default, frames);

    public void Tick(ReadOnlySpan<float> input, Span<float> output,
        Span<float> postOutput, Span<float> returnOutput, int frames)
    {
        if (frames > _delayed.Length / _ch)
            throw new ArgumentOutOfRangeException(nameof(frames), "exceeds MaxBlockFrames");

        int samples = frames * _ch;
        input = input[..samples];
        output = output[..samples];
        // With no caller buffer the post and return paths write into private scratch, so their
        // line state still advances every block. If no post line or return chain is configured,
        // the scratch is empty and those paths return or never run.
        if (postOutput.IsEmpty) postOutput = _postScratch;
        if (returnOutput.IsEmpty) returnOutput = _returnScratch;

        // Atomic config swap at the block boundary.
        AudioDelayConfig? pending = Interlocked.Exchange(ref _pendingCfg, null);
        if (pending is not null) ApplyConfig(pending);

        DrainCommands();
        if (_heldTimeoutFrames > 0) EnforceHeldTimeouts(frames);
        Interlocked.Add(ref _framesIn, frames);

        // Idle is pure passthrough: nothing is recorded, so the rings only fill from the moment a
        // build starts.
        if (State == AudioDelayState.Idle)
        {
            input.CopyTo(output);
            if (_fadeInNext)
            {
                AudioFade.FadeIn(output, RolloutFadeFrames / 2);
                _fadeInNext = false;
            }
            if (_watermark is not null) _watermark.Apply(output, frames);
            Interlocked.Add(ref _framesOut, frames);
            if (_returnEnabled) ReturnBlock(input, returnOutput, frames);
            ExchangePost(output, postOutput, samples);
            return;
        }

        // While a cough is held nothing is recorded into either ring, so the held audio never
        // reaches the line; the replay keeps draining, which is why a release restarts the build.
        if (!_coughHeld)
        {
            // The active ring is written before producing, so a block can replay frames recorded
            // in this same tick once the line is empty enough.
            _active.Write(input, frames); // live feeding of recorded lines is continuous

            // Keep the inactive ring filling with live input for an exit rollout.
            FeedInactiveLive(input, frames);
        }
        // A held censor re-registers every block; each call widens the last region to the new
        // write position, so the region keeps tracking the live edge until release.
        if (_censorHeld) AddCensorRegion();

        // Sampled before the branch on purpose: a rollout that completes in this block switches
        // the state to Idle, and re-testing afterwards would let FinishReturn overwrite the return
        // block that Rollout just wrote.
        bool rollingOut = State == AudioDelayState.Exiting && _rolloutPos >= 0;
        if (State == AudioDelayState.Building && _insertActive)
            InsertBuild(output, frames);
        else if (State == AudioDelayState.Exiting && _rolloutPos >= 0)
            Rollout(input, output, returnOutput, frames);
        else
        {
            int got = Produce(output, frames);
            // A short read only happens when the ring and the stretcher have both run dry.
            if (got < frames)
            {
                // Underrun: mid-build the live input fills the rest; otherwise the
                // short tail fades down.
                if (State == AudioDelayState.Building)
                    input[(got * _ch)..].CopyTo(output[(got * _ch)..]);
                else
                {
                    output[(got * _ch)..].Clear();
                    if (got > 0) AudioFade.FadeOut(output[..(got * _ch)], RolloutFadeFrames / 2);
                    Interlocked.Increment(ref _underruns);
                }
            }
            // State moves only after the block is produced, so depth checks see what this block
            // consumed.
            AdvanceState();
        }

        {
            // Runs after any path, including a clear-all dump applied by a command earlier in this
            // block, so the first audible block after the cut ramps in.
            if (_fadeInNext)
            {
                AudioFade.FadeIn(output, RolloutFadeFrames / 2);
                _fadeInNext = false;
            }
            // The return only emits; it never gates the main output.
            if (_returnEnabled && !rollingOut) FinishReturn(returnOutput, frames);
            if (_watermark is not null) _watermark.Apply(output, frames);
            Interlocked.Add(ref _framesOut, frames);
            ExchangePost(output, postOutput, samples);
        }
    }

    /// <summary>
    /// Post-line exchange: the post output trails the main output
    /// by the post-line length. Post cough/censor affect the post output only.
    /// </summary>
    private void ExchangePost(ReadOnlySpan<float> main, Span<float> post, int samples)
    {
        if (_postLine.Length == 0) return;
        for (int i = 0; i < samples; i++)
        {
            // Read then write at one index: each slot gives up its old sample exactly one full
            // line-length later.
            post[i] = _postLine[_postPos];
            _postLine[_postPos] = main[i];
            if (++_postPos == _postLine.Length) _postPos = 0;
        }
        // Cough and censor here act only on the post output, after the line exchange, so the post
        // line keeps recording the unmasked main output.
        if (_postCoughHeld)
        {
            post[..samples].Clear();
            return;
        }
        if (_postCensorHeld)
        {
            for (int f = 0; f < samples / _ch; f++)
            {
                // The phase runs only while the post censor is held, so each hold continues the
                // tone from where the last one stopped.
                float t = (float)(_cfg.CensorToneAmp *
                    Math.Sin(2 * Math.PI * _cfg.CensorToneHz * _postTonePhase++ / _cfg.SampleRate));
                for (int c = 0; c < _ch; c++) post[f * _ch + c] = t;
            }
        }
    }

    private int Produce(Span<float> dest, int frames) => ProduceFrom(_active, dest, frames);

    /// <summary>
    /// Pulls from the stretcher until it can serve the block (or the ring empties).
    /// The recorder-space censor regions are applied to the stretcher's INPUT
    /// frames: the input stream's frame n corresponds to ring position readIndex + n.
    /// </summary>
    private int ProduceFrom(RewindableFloatRing ring, Span<float> dest, int frames)
    {
        // The ring read index is captured before Read, so input frame n of this chunk is ring
        // position idx + n, which is the space censor regions are recorded in. Censoring rewrites
        // _feed before Put, so masked audio is stretched exactly like the content it replaces.
        while (_st.AvailableFrames < frames && ring.Count > 0)
        {
            // Feeding in chunks of at most FeedChunkFrames means the stretcher never holds much
            // more than one block plus one chunk of lookahead, which keeps DepthFrames close to
            // the ring count.
            int n = Math.Min(FeedChunkFrames, ring.Count);
            long idx = ring.ReadIndex;
            ring.Read(_feed, n);
            if (_censorRegions.Count > 0) ApplyCensor(idx, n);
            _st.Put(_feed.AsSpan(0, n * _ch), n);
        }
        return _st.Receive(dest, frames);
    }

    /// <summary>
    /// Keeps the INACTIVE ring filling with live input, bounded to the live window:
    /// after this block, inactive.Count &lt;= window.
    /// </summary>
    private void FeedInactiveLive(ReadOnlySpan<float> input, int frames)
    {
        // Trims the oldest frames first so that after the write the count is at most the window.
        // With 48 frames/ms, a 960-frame round trip, a 480-frame fade, a 512-frame block and 480
        // frames of margin, the window is 2432 frames.
        int excess = _inactive.Count + frames - _liveWindowFrames;
        if (excess > 0) _inactive.AdvanceRead(excess);
        _inactive.Write(input, frames);
    }

    /// <summary>
    /// One iteration of an equal-power crossfade from <paramref name="from"/> to
    /// <paramref name="to"/> into <paramref name="output"/>: returns true (and stops
    /// at RolloutFadeFrames) once complete.
    /// </summary>
    private bool CrossfadeStep(ReadOnlySpan<float> from, ReadOnlySpan<float> to,
        Span<float> output, int frames, ref int pos)
    {
        for (int f = 0; f < frames; f++)
        {
            // t runs 0..1 over RolloutFadeFrames - 1 steps, so the last faded frame is fully the
            // target. pos stops at RolloutFadeFrames, which makes the fade done after exactly 480
            // frames however the blocks split.
            float t = Math.Min(1f, pos / (float)(RolloutFadeFrames - 1));
            var (gOut, gIn) = AudioFade.EqualPowerGains(t);
            for (int c = 0; c < _ch; c++)
            {
                int i = f * _ch + c;
                output[i] = from[i] * gOut + to[i] * gIn;
            }
            if (pos < RolloutFadeFrames) pos++;
        }
        // Once done, later calls output only the incoming side, because t stays clamped at 1.
        return pos >= RolloutFadeFrames;
    }

    private void InsertBuild(Span<float> output, int frames)
    {
        if (_insertFadePos >= 0)
        {
            InsertFade(output, frames);
            return;
        }
        if (_cfg.FillStrategy == AudioFillStrategy.Insert && _fillFrames > 0)
        {
            int got = ProduceFill(output, frames);
            if (got < frames)
            {
                output[(got * _ch)..].Clear();
                if (got > 0) AudioFade.FadeOut(output[..(got * _ch)], RolloutFadeFrames / 2);
            }
        }
        else output.Clear(); // silent insert (no file armed)
        // Checks the raw ring count, since the main stretcher is not fed during an insert; the
        // ring may exceed the target by up to one block before the fade to the delayed line
        // starts.
        if (_active.Count >= _targetFrames) _insertFadePos = 0; // overshoot is fine
    }

    /// <summary>The fill file through the (tempo-set) fill stretcher, fed once from
    /// its start.</summary>
    private int ProduceFill(Span<float> dest, int frames)
    {
        // The fill is fed forward only from _fillFedFrames and never rewinds, so an insert plays
        // the file at most once; past its end the output is silence with a short fade.
        while (_fillStretcher.AvailableFrames < frames && _fillFedFrames < _fillFrames)
        {
            int n = Math.Min(FeedChunkFrames, _fillFrames - _fillFedFrames);
            _fillStretcher.Put(_fill.AsSpan(_fillFedFrames * _ch, n * _ch), n);
            _fillFedFrames += n;
        }
        return _fillStretcher.Receive(dest, frames);
    }

    /// <summary>The build finale: equal-power crossfade stretched fill -> delayed
    /// line.</summary>
    private void InsertFade(Span<float> output, int frames)
    {
        var delayed = _delayed.AsSpan(0, frames * _ch);
        int gotD = Produce(delayed, frames);
        if (gotD < frames) delayed[(gotD * _ch)..].Clear();
        var fill = _fillOut.AsSpan(0, frames * _ch);
        if (_cfg.FillStrategy == AudioFillStrategy.Insert && _fillFrames > 0)
        {
            int gotF = ProduceFill(fill, frames);
            if (gotF < frames) fill[(gotF * _ch)..].Clear();
        }
        else fill.Clear();
        // Fill fades out while the delayed line fades in; the same 480-frame crossfade as the
        // rollout.
        if (CrossfadeStep(fill, delayed, output, frames, ref _insertFadePos))
        {
            _insertFadePos = -1;
            _insertActive = false;
            // The fill may have been tempo-set, but the main stretcher was at 0 throughout the
            // insert; resetting it here is the handoff to normal delay.
            _st.TempoChangePercent = 0;
            SetState(AudioDelayState.InDelay);
            Notify(AudioDelayEvent.EnteredDelay, AudioCommandKind.Build,
                DepthMs, DepthMs, 0);
        }
    }

    /// <summary>
    /// Full exit-rollout: the latched ring drains while the
    /// output crossfades to live audio taken round-trip-latency behind the inactive
    /// ring's write head. On completion the rings switch.
    /// </summary>
    private void Rollout(ReadOnlySpan<float> input, Span<float> output,
        Span<float> ret, int frames)
    {
        // The outgoing old-line path — one delayed block, reused by the fade AND
        // the return.
        var delayed = _delayed.AsSpan(0, frames * _ch);
        int gotD = Produce(delayed, frames);
        // A short read leaves silence in the rest of the block, so the outgoing side fades to
        // nothing when the old line runs out mid-fade.
        if (gotD < frames) delayed[(gotD * _ch)..].Clear(); // the settled tail
        var live = _live.AsSpan(0, frames * _ch);
        // Live audio is read the round-trip latency behind the inactive ring's newest frame, so
        // the new line lines up with what the output path plays back live.
        _inactive.PeekBehind(live, frames, _roundTripFrames); // behind the NEW write head
        bool done = CrossfadeStep(delayed, live, output, frames, ref _rolloutPos);
        // The return reuses the same delayed block as the fade, so the rollout and the return
        // never pull the stretcher twice per tick.
        if (_returnActive) EmitReturn(delayed, input, ret, frames, gotD);
        else if (_returnEnabled) FinishReturn(ret, frames);

        if (done)
        {
            // Swap, then clear the new active ring; unless a drain is running, the
            // old line and the stretcher are cleared too (the drain still needs them).
            _rolloutPos = -1;
            (_active, _inactive) = (_inactive, _active);
            _active.Clear();
            // With a drain running, the stretcher keeps the old line's queued frames; only the
            // tempo returns to normal.
            if (_returnActive) _st.TempoChangePercent = 0;
            else { _inactive.Clear(); _st.Clear(); }
            Interlocked.Increment(ref _rolloutSwaps);
            // The state becomes Idle inside the block that finished the fade, so the next block is
            // passthrough.
            SetState(AudioDelayState.Idle); // producer-wins-within-block
            Notify(AudioDelayEvent.WentLive, AudioCommandKind.Exit, 0, 0, 0);
        }
    }

    // ---- rollout return ----

    /// <summary>
    /// One return-emit block while Idle (post-rollout drain). Delayed content comes
    /// from the old line in the inactive ring; once the stream is empty the drain
    /// ends via EndDrain, which clears the ring along with the stretcher.
    /// </summary>
    private void ReturnBlock(ReadOnlySpan<float> input, Span<float> returnOutput, int frames)
    {
        if (!_returnActive)
        {
            FinishReturn(returnOutput, frames);
            return;
        }
        var delayed = _delayed.AsSpan(0, frames * _ch);
        int got = ProduceFrom(_inactive, delayed, frames);
        if (got < frames) delayed[(got * _ch)..].Clear();
        // The drain ends once nothing was produced and the ring is empty.
        bool end = got == 0 && _inactive.Count == 0;
        EmitReturn(delayed, input, returnOutput, frames, got);
        if (end) EndDrain();
    }

    /// <summary>
    /// Writes one block of the return: r = (delayed - input) * gain, where the gain
    /// is the input overlap ramp, times the output overlap ramp once it has started;
    /// frames past <paramref name="produced"/> are zero.
    /// </summary>
    private void EmitReturn(ReadOnlySpan<float> delayed, ReadOnlySpan<float> input,
        Span<float> ret, int frames, int produced)
    {
        // The output ramp starts once the rollout crossfade is done and the remaining
        // drain fits in the overlap (or the old line's ring is empty).
        if (_returnOutPos < 0 && _rolloutPos < 0 &&
            (DrainRemainingFrames <= _returnOverlapFrames || _inactive.Count == 0))
            _returnOutPos = 0;
        for (int f = 0; f < frames; f++)
        {
            float g = OverlapGain(_returnInPos, fadeIn: true);
            if (_returnOutPos >= 0) g *= OverlapGain(_returnOutPos, fadeIn: false);
            for (int c = 0; c < _ch; c++)
            {
                int i = f * _ch + c;
                // The return carries only the difference between the delayed content and live
                // input; frames past what was produced are zeroed rather than taken from stale
                // buffer content.
                float v = f < produced ? (delayed[i] - input[i]) * g : 0f;
                ret[i] = v;
                // Only the last frame's value per channel survives the block; that level is what
                // the declick mute decays from.
                _returnLast[c] = v;
            }
            if (_returnInPos < _returnOverlapFrames) _returnInPos++;
            if (_returnOutPos >= 0 && _returnOutPos < _returnOverlapFrames) _returnOutPos++;
        }
    }

    /// <summary>Equal-power gain at <paramref name="pos"/> across the overlap: the
    /// fade-in gain with <paramref name="fadeIn"/>, otherwise the fade-out gain.</summary>
    private float OverlapGain(int pos, bool fadeIn)
    {
        // An overlap of 0 or 1 frame gives t = 1: the fade-in gain is full at once and the
        // fade-out gain is zero.
        float t = _returnOverlapFrames <= 1 ? 1f
            : Math.Min(1f, pos / (float)(_returnOverlapFrames - 1));
        var (gOut, gIn) = AudioFade.EqualPowerGains(t);
        return fadeIn ? gIn : gOut;
    }

    /// <summary>
    /// Non-rollout block with no contribution this tick: the declick-mute tail fades
    /// the settled level, otherwise silence.
    /// </summary>
    private void FinishReturn(Span<float> ret, int frames)
    {
        int samples = frames * _ch;
        if (_returnMuteFrames <= 0)
        {
            ret[..samples].Clear();
            return;
        }
        for (int f = 0; f < frames; f++)
        {
            // Ramp to SILENCE through the whole mute (decay from the settled level).
            float g = _returnMuteFrames > 0
                ? (float)(_returnMuteFrames - 1) / _returnDeclickFrames
                : 0f;
            for (int c = 0; c < _ch; c++) ret[f * _ch + c] = _returnLast[c] * g;
            if (_returnMuteFrames > 0) _returnMuteFrames--;
        }
        // Forgetting the level once the mute ends keeps a later mute from replaying a stale value.
        if (_returnMuteFrames == 0) Array.Clear(_returnLast);
    }

    /// <summary>Drain end: the return stream is spent — close the chain and clear the
    /// old ring AND the stretcher so no delayed content is replayable.</summary>
    private void EndDrain()
    {
        CloseReturn();
        // The old ring and the stretcher are cleared only here, at the natural end, so nothing of
        // the old line can be replayed.
        _inactive.Clear();
        _st.Clear();
        Interlocked.Increment(ref _rolloutDrains);
        Notify(AudioDelayEvent.RolloutDrained, AudioCommandKind.Exit, 0, 0, 0);
    }

    /// <summary>Drain superseded (cough, fresh build): close the chain with the
    /// declick mute.</summary>
    private void AbortDrain() => CloseReturn();

    private void CloseReturn()
    {
        _returnActive = false;
        _returnInPos = 0;
        _returnOutPos = -1;
        // Closing always arms a full declick mute, so an aborted drain fades rather than stops on
        // a sample.
        _returnMuteFrames = _returnDeclickFrames;
    }

    private void AdvanceState()
    {
        switch (State)
        {
            case AudioDelayState.Building:
                // Depth includes the stretcher queues, so the build ends on total buffered audio,
                // not on the ring count alone.
                if (DepthFrames >= _targetFrames)
                {
                    _st.TempoChangePercent = 0;
                    SetState(AudioDelayState.InDelay);
                    Notify(AudioDelayEvent.EnteredDelay, AudioCommandKind.Build,
                        DepthMs, DepthMs, 0);
                }
                break;
            case AudioDelayState.Exiting:
                // The speed-up exit counts as done once depth is within one block or 10 ms. With
                // 48 frames/ms and 512-frame blocks, that is 512 frames. The small remainder is
                // discarded rather than played.
                if (DepthFrames <= _exitDoneFrames)
                {
                    _st.TempoChangePercent = 0;
                    _active.Clear();
                    _st.Clear();
                    SetState(AudioDelayState.Idle);
                    Notify(AudioDelayEvent.WentLive, AudioCommandKind.Exit, 0, 0, 0);
                }
                break;
        }
    }

    // ---- command handling (callback thread only) ----

    private void DrainCommands()
    {
        while (_commands.TryDequeue(out var cmd)) Apply(cmd);
    }

    /// <summary>
    /// Safety net: a held state that outlives the timeout releases
    /// itself, so a forgotten -toggle can never strand the device held forever.
    /// </summary>
    private void EnforceHeldTimeouts(int frames)
    {
        // Counters reset whenever a hold is off, so the timeout measures one continuous hold, not
        // a running total.
        _censorHeldFrames = _censorHeld ? _censorHeldFrames + frames : 0;
        _coughHeldFrames = _coughHeld ? _coughHeldFrames + frames : 0;
        _postCensorHeldFrames = _postCensorHeld ? _postCensorHeldFrames + frames : 0;
        _postCoughHeldFrames = _postCoughHeld ? _postCoughHeldFrames + frames : 0;

        if (_censorHeldFrames >= _heldTimeoutFrames)
            TimeOutHold(AudioCommandKind.CensorOff, ref _censorHeldFrames);
        if (_coughHeldFrames >= _heldTimeoutFrames)
            TimeOutHold(AudioCommandKind.CoughOff, ref _coughHeldFrames);
        if (_postCensorHeldFrames >= _heldTimeoutFrames)
            TimeOutHold(AudioCommandKind.CensorPostOff, ref _postCensorHeldFrames);
        if (_postCoughHeldFrames >= _heldTimeoutFrames)
            TimeOutHold(AudioCommandKind.CoughPostOff, ref _postCoughHeldFrames);
    }

    private void TimeOutHold(AudioCommandKind off, ref long heldFrames)
    {
        // Reset before Apply so the off command can't see a stale count.
        heldFrames = 0;
        int before = DepthMs;
        // The timeout goes through the normal off command, so a timed-out cough restarts the build
        // just like an operator release.
        Apply(new AudioDelayCommand(off, "timeout", "heldTimeout"));
        Notify(AudioDelayEvent.HeldTimedOut, off, before, DepthMs, 0);
    }

    private void Apply(in AudioDelayCommand cmd)
    {
        int before = DepthMs;
        switch (cmd.Kind)
        {
            case AudioCommandKind.Build:
                if (State == AudioDelayState.Idle)
                {
                    // A running drain is superseded; start building in the active
                    // ring from scratch.
                    if (_returnActive) AbortDrain();
                    // Both rings and the stretcher start empty, so no audio from an earlier delay
                    // or drain can leak into the new line.
                    _active.Clear();
                    _inactive.Clear();
                    _st.Clear();
                    if (_cfg.BuildMode == AudioBuildMode.Insert)
                    {
                        _insertActive = true;
                        _insertFadePos = -1;
                        _fillFedFrames = 0;
                        _fillStretcher.Clear();
                        _st.TempoChangePercent = 0;
                        // The fill stretcher is tempo-set so that the whole fill plays in the time
                        // it takes to record the target depth. With 48 frames/ms, a 240000-frame
                        // target and a 360000-frame fill give +50%, so the fill lasts 240000
                        // frames. The clamp bounds the rate to 0.1x..10x.
                        if (_cfg.FillStrategy == AudioFillStrategy.Insert && _fillFrames > 0)
                            _fillStretcher.TempoChangePercent = Math.Clamp(
                                ((double)_fillFrames / _targetFrames - 1) * 100.0, -90, 900);
                    }
                    else
                    {
                        _insertActive = false;
                        // Slowing the replay below real time is what builds depth; a 10% build
                        // rate grows the line by about 0.1 s per second.
                        _st.TempoChangePercent = -_cfg.BuildRatePct;
                    }
                    SetState(AudioDelayState.Building);
                    Notify(AudioDelayEvent.Built, cmd.Kind, before, DepthMs, 0);
                    return;
                }
                break;

            case AudioCommandKind.Cough:
                // Restart the build; a running rollout or exit speed-up ends here.
                if (State is AudioDelayState.InDelay or AudioDelayState.Exiting)
                {
                    if (_returnActive) AbortDrain();
                    _rolloutPos = -1;
                    _insertActive = false;
                    // A negative tempo overrides any exit speed-up, and _rolloutPos = -1 abandons
                    // a crossfade mid-way; the line keeps its current depth and grows from there.
                    _st.TempoChangePercent = -_cfg.BuildRatePct; // exit speed-up ends here
                    SetState(AudioDelayState.Building);
                    Notify(AudioDelayEvent.Coughed, cmd.Kind, before, DepthMs, 0);
                    return;
                }
                break;

            case AudioCommandKind.Dump:
                if (State is AudioDelayState.Building or AudioDelayState.InDelay)
                {
                    if (_cfg.DumpStrategy == AudioDumpStrategy.CensorOut)
                    {
                        DoCensorDump(_dumpFrames, cmd.Kind, before);
                        return;
                    }
                    AfterPlainDump(DoDump(_dumpFrames, cmd.Kind, before), cmd.Kind, before);
                    return;
                }
                break;

            case AudioCommandKind.DumpAll:
                if (State is AudioDelayState.Building or AudioDelayState.InDelay)
                {
                    AfterPlainDump(DoDump(int.MaxValue, cmd.Kind, before), cmd.Kind, before);
                    return;
                }
                break;

            case AudioCommandKind.Censor:
                if (State is AudioDelayState.Building or AudioDelayState.InDelay)
                {
                    AddCensorRegion();
                    Interlocked.Increment(ref _censors);
                    Notify(AudioDelayEvent.Censored, cmd.Kind, before, DepthMs, 0);
                    return;
                }
                break;

            case AudioCommandKind.Exit:
            case AudioCommandKind.ExitCompress:
            case AudioCommandKind.ExitRollout:
                if (State is AudioDelayState.Building or AudioDelayState.InDelay)
                {
                    DoExit(cmd.Kind == AudioCommandKind.Exit
                        ? _cfg.ExitMode
                        : (cmd.Kind == AudioCommandKind.ExitCompress
                            ? AudioExitMode.Compress : AudioExitMode.Rollout), cmd.Kind, before);
                    return;
                }
                break;

            case AudioCommandKind.CoughOn:
                if (State is AudioDelayState.Building or AudioDelayState.InDelay or AudioDelayState.Exiting)
                {
                    _coughHeld = true;
                    Notify(AudioDelayEvent.Coughed, cmd.Kind, before, DepthMs, 0);
                    return;
                }
                break;

            case AudioCommandKind.CoughOff:
                // A CoughOff with no hold active is ignored without an InvalidCommand
                // notification, so repeated releases are harmless.
                if (_coughHeld)
                {
                    _coughHeld = false;
                    // Every CoughOff release restarts the build, in any operational
                    // state (an Exiting release must restart too).
                    if (State is AudioDelayState.Building or AudioDelayState.InDelay or AudioDelayState.Exiting)
                    {
                        if (_returnActive) AbortDrain(); // fresh build supersedes it
                        _rolloutPos = -1;
                        _insertActive = false;
                        _st.TempoChangePercent = -_cfg.BuildRatePct;
                        SetState(AudioDelayState.Building);
                        Notify(AudioDelayEvent.Coughed, cmd.Kind, before, DepthMs, 0);
                        return;
                    }
                }
                return;

            case AudioCommandKind.CensorOn:
                if (State is AudioDelayState.Building or AudioDelayState.InDelay)
                {
                    _censorHeld = true;
                    AddCensorRegion(); // the first chunk opens now, later chunks widen it
                    Interlocked.Increment(ref _censors);
                    Notify(AudioDelayEvent.Censored, cmd.Kind, before, DepthMs, 0);
                    return;
                }
                break;

            case AudioCommandKind.CensorOff:
                // Released in any state and never rejected. Regions already recorded stay and are
                // still applied as the replay reaches them.
                _censorHeld = false;
                return;

            case AudioCommandKind.ForceCensorOff:
                _censorHeld = false;
                _postCensorHeld = false;
                // Dropping the regions un-censors audio already marked but not yet replayed.
                _censorRegions.Clear();
                return;

            case AudioCommandKind.CoughPostOn:
                if (PostCensorEnabled)
                {
                    _postCoughHeld = true;
                    Notify(AudioDelayEvent.Coughed, cmd.Kind, before, DepthMs, 0);
                    return;
                }
                break;

            case AudioCommandKind.CoughPostOff:
                _postCoughHeld = false;
                return;

            case AudioCommandKind.CensorPostOn:
                if (PostCensorEnabled)
                {
                    _postCensorHeld = true;
                    Notify(AudioDelayEvent.Censored, cmd.Kind, before, DepthMs, 0);
                    return;
                }
                break;

            case AudioCommandKind.CensorPostOff:
                _postCensorHeld = false;
                return;
        }
        // Unknown prefix or invalid-state verb: observable, never silent.
        Notify(AudioDelayEvent.InvalidCommand, cmd.Kind, before, before, 0);
    }

    private void DoExit(AudioExitMode mode, AudioCommandKind kind, int before)
    {
        if (mode == AudioExitMode.Rollout)
        {
            // Rollout leaves the tempo alone: the old line drains at whatever rate it had while
            // the output crossfades to live.
            _rolloutPos = 0;
            if (_returnEnabled)
            {
                // Arm the return chain at the SAME tick as _rolloutPos.
                _returnActive = true;
                _returnInPos = 0;
                _returnOutPos = -1;
                _returnMuteFrames = 0;
            }
        }
        else _st.TempoChangePercent = _cfg.ExitRatePct; // plain exit: empty the line out
        SetState(AudioDelayState.Exiting);
        Notify(AudioDelayEvent.Exiting, kind, before, DepthMs, 0);
    }

    /// <summary>
    /// Copies the newest frames out (dump capture handoff) and discards them
    /// as a CLEAN CUT (no fades — settled in live testing).
    /// </summary>
    /// <returns>True when the dump emptied the line.</returns>
    private bool DoDump(int requestedFrames, AudioCommandKind kind, int depthMsBefore)
    {
        // int.MaxValue means dump everything; otherwise the request is capped at what the ring
        // holds.
        int want = requestedFrames == int.MaxValue ? _active.Count
            : Math.Min(requestedFrames, _active.Count);
        // When leaving less than clearAllFloor (one fifth of target) the dump
        // becomes dumpall, so the remaining fill is always substantial.
        bool clearedAll = requestedFrames == int.MaxValue
                          || _active.Count - want < _clearAllFloorFrames;
        if (clearedAll) want = _active.Count;

        // The captured-out frames go to an observable handoff buffer.
        _lastDumpFrames = _active.PeekNewest(
            _dumpCapture, Math.Min(want, _dumpCapture.Length / _ch));
        // The capture is written before this release store; a reader that sees the new sequence
        // also sees the frames. A reader copying while the next dump writes can still mix two
        // captures.
        Volatile.Write(ref _dumpCaptureSeq, _dumpCaptureSeq + 1);
        // Rewinding the write head is a clean cut: the newest frames vanish and the line's older
        // audio is followed directly by the next input.
        int cut = _active.AdvanceWrite(want);
        Interlocked.Add(ref _framesDumped, cut);
        Interlocked.Increment(ref _dumps);
        if (clearedAll)
        {
            // Frames already inside the stretcher would otherwise still play after a clear-all.
            _st.Clear();    // a clean empty line reads as silence
            _fadeInNext = true;
        }

        var evt = clearedAll
            ? (kind == AudioCommandKind.DumpAll ? AudioDelayEvent.DumpedAll : AudioDelayEvent.DumpClearedAll)
            : AudioDelayEvent.Dumped;
        Notify(evt, kind, depthMsBefore, DepthMs, cut);
        return clearedAll;
    }

    private void AfterPlainDump(bool clearedAll, AudioCommandKind kind, int depthMsBefore)
    {
        RebuildAfterDump(kind, depthMsBefore);
        // A rebuild takes precedence over going live; the build's EnteredDelay will
        // announce entry later.
        if (!clearedAll || State == AudioDelayState.Building) return;
        _st.Clear();
        SetState(AudioDelayState.Idle);
        Notify(AudioDelayEvent.WentLive, kind, DepthMs, 0, 0);
    }

    /// <summary>
    /// buildAfterDump: when configured for this dump kind and the
    /// line is in delay, the build restarts (rollout and insert reset, build tempo set).
    /// </summary>
    private void RebuildAfterDump(AudioCommandKind kind, int depthMsBefore)
    {
        bool engage = _cfg.BuildAfterDump switch
        {
            AudioBuildAfterDump.Dump => kind == AudioCommandKind.Dump,
            AudioBuildAfterDump.DumpAll => kind == AudioCommandKind.DumpAll,
            AudioBuildAfterDump.Both => true,
            _ => false,
        };
        // The rebuild applies only from InDelay: a dump during a build already leaves the build
        // running.
        if (!engage || State != AudioDelayState.InDelay) return;
        _rolloutPos = -1;
        _insertActive = false;
        _st.TempoChangePercent = -_cfg.BuildRatePct;
        SetState(AudioDelayState.Building);
        Notify(AudioDelayEvent.Built, kind, depthMsBefore, DepthMs, 0);
    }

    /// <summary>Publishes the new state with a release store (the host polls it).</summary>
    private void SetState(AudioDelayState next)
    {
        // Writing the same state again is skipped, so _transitions counts real changes only.
        if (Volatile.Read(ref _state) == (int)next) return;
        Volatile.Write(ref _state, (int)next);
        Interlocked.Increment(ref _transitions);
    }

    private void Notify(AudioDelayEvent evt, AudioCommandKind cmd,
        int before, int after, int discarded)
        => _notifications.Enqueue(new AudioDelayNotification(evt, cmd, before, after, discarded));

    /// <summary>
    /// The censor window's edges are fixed ms offsets around the moment of
    /// application: start = cut point - size - pre, end = cut point +
    /// post.
    /// </summary>
    private void AddCensorRegion()
    {
        // Regions are anchored at the recorder's write position, so a censor marks audio already
        // in the line. Example at 48 frames/ms with a 1000 ms size, 200 ms pre and 300 ms post:
        // the region is [w - 57600, w + 14400).
        long writeNow = _active.WriteIndex;
        long start = writeNow - _censorFrames - _censorPreFrames;
        long end = writeNow + _censorPostFrames;
        // Chunks: a repeated censor with the same strategy whose
        // window starts before the current end merges into the last region.
        if (_censorRegions.Count > 0)
        {
            var last = _censorRegions[^1];
            // Merging needs the same strategy and an overlap or touching edge. Otherwise a new
            // region is appended, so regions stay in application order.
            if (last.Strategy == _cfg.CensorStrategy && start <= last.End)
                _censorRegions[^1] = (Math.Min(last.Start, start), Math.Max(last.End, end),
                    last.Strategy);
            else _censorRegions.Add((start, end, _cfg.CensorStrategy));
        }
        else _censorRegions.Add((start, end, _cfg.CensorStrategy));
    }

    /// <summary>
    /// Censored dump: the newest frames are captured and marked as a
    /// file-strategy censor region instead of being cut from the line.
    /// </summary>
    private void DoCensorDump(int requestedFrames, AudioCommandKind kind, int beforeMs)
    {
        int want = requestedFrames == int.MaxValue ? _active.Count
            : Math.Min(requestedFrames, _active.Count);
        // An empty line has nothing to mark, so the command is reported invalid rather than adding
        // an empty region.
        if (want <= 0)
        {
            Notify(AudioDelayEvent.InvalidCommand, kind, beforeMs, beforeMs, 0);
            return;
        }
        _lastDumpFrames = _active.PeekNewest(_dumpCapture,
            Math.Min(want, _dumpCapture.Length / _ch));
        Volatile.Write(ref _dumpCaptureSeq, _dumpCaptureSeq + 1);
        long end = _active.WriteIndex;
        // Nothing is cut: depth is unchanged and the newest want frames play masked by the cue
        // file. Without a file loaded, they fall back to the silence branch in ApplyCensor.
        _censorRegions.Add((end - want, end, AudioCensorStrategy.File));
        Interlocked.Increment(ref _censors);
        Notify(AudioDelayEvent.Censored, kind, beforeMs, DepthMs, 0);
    }

    /// <summary>
    /// Applies any censor region overlapping the block [idx, idx+n): expired regions
    /// are dropped, inside frames are replaced with the cue file, tone or silence.
    /// </summary>
    private void ApplyCensor(long idx, int n)
    {
        // Regions ending at or before this chunk can never match again, since replay only moves
        // forward through the ring.
        _censorRegions.RemoveAll(r => r.End <= idx);
        for (int f = 0; f < n; f++)
        {
            long pos = idx + f;
            AudioCensorStrategy strategy = AudioCensorStrategy.Tone;
            bool censored = false;
            foreach (var r in _censorRegions)
                if (pos >= r.Start && pos < r.End) { censored = true; strategy = r.Strategy; break; }
            // Phase and file position restart on each entry into a censored run, so each masked
            // stretch starts the same way. A run that spans chunk boundaries continues, because
            // _censoringPrev carries across calls.
            if (censored && !_censoringPrev)
            {
                _censorPhase = 0; // the replayed region starts at the tone's phase 0
                _censorFilePos = 0; // and the cue file plays from its first frame
            }
            _censoringPrev = censored;
            if (!censored) continue;
            if (strategy == AudioCensorStrategy.File && _censorFileFrames > 0)
            {
                for (int c = 0; c < _ch; c++)
                    _feed[f * _ch + c] = _censorFile[_censorFilePos * _ch + c];
                // The cue file loops if the region is longer than the file.
                if (++_censorFilePos >= _censorFileFrames) _censorFilePos = 0;
            }
            else
            {
                // Any strategy other than Tone or a loaded file writes silence, but the tone phase
                // still advances.
                float v = strategy == AudioCensorStrategy.Tone
                    ? (float)(_cfg.CensorToneAmp *
                        Math.Sin(2 * Math.PI * _cfg.CensorToneHz * _censorPhase / _cfg.SampleRate))
                    : 0f;
                for (int c = 0; c < _ch; c++) _feed[f * _ch + c] = v;
                _censorPhase++;
            }
        }
    }
}

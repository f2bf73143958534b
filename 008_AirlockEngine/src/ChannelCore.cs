using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Airlock.Engine;

/// <summary>
/// Per-channel delay engine. Single-threaded by design: only the render thread calls in.
/// Command intake is the one seam.
/// </summary>
public sealed class ChannelCore
{
    private readonly DelayFifo _fifo;
    private readonly ISlotRecycler _recycler;
    private readonly Func<int, long> _inputIndexOf;

    // Authored fill (Airlock.Content). Null => a build needs the frozen mode below. No analog synthesis here.
    private FillPlayer? _fill;

    // Dev-only hold-at-target mode for materials that have no authored fill media yet:
    // build = freeze the delay at the fixed target, dump = back to live. Production fills
    // (--fill / --fill-dir) take the Fill path above and leave this false. A base station
    // never enters frozen — it comes up delayed and builds a clean fill at a cut point.
    private bool _freeze;
    private int _freezeTargetFrames;
    private int _buildFrames;   // frames spent in a frozen build (durability)

    // Written by the render thread, read by any thread (dump command). Volatile read is the one
    // deliberate concession to the single-writer rule; command application is still render-thread only.
    private int _state = (int)ChannelState.Live;

    private long _outputFrameIndex;
    private int _lastGoodSlot = -1;

    public ChannelCounters Counters { get; } = new();

    public ChannelCore(DelayFifo fifo, ISlotRecycler recycler, Func<int, long> inputIndexOf)
    {
        _fifo = fifo;
        _recycler = recycler;
        // The flush target starts as the recycler. SetDumpSink may later redirect dump flushes to
        // another sink.
        _flushTarget = recycler;
        _inputIndexOf = inputIndexOf;
    }

    // Where dump flushes unread delayed slots to (playout ring in HostEngine; recycler otherwise).
    private ISlotRecycler _flushTarget;
    public void SetDumpSink(ISlotRecycler sink) => _flushTarget = sink;

    /// <summary>
    /// This volatile read pairs with the Volatile.Write in SetState, so other threads see the
    /// latest state without a lock.
    /// </summary>
    public ChannelState State => (ChannelState)Volatile.Read(in _state);

    public int Depth => _fifo.Depth;

    // Free-run depth maintenance.
    // Below the target depth, repeat the held slot once every
    // `spacing` frames (on-air timebase), preserving the emission grid and the layer-1 cadence.
    private bool _maintEnabled;
    private int _maintSpacingFrames;
    private int _maintTargetFrames;
    private long _lastMaintTick;
    public int MaintTargetFrames => _maintTargetFrames;

    /// <summary>Arm free-run depth maintenance. Call before the first tick.
    /// The target depth is tracked in <see cref="MaintTargetFrames"/>.</summary>
    public void ConfigureDepthMaintenance(bool enabled, int spacingFrames)
    {
        // Spacing below 1 is clamped to 1, so there is at most one maintenance repeat per output
        // frame.
        _maintSpacingFrames = Math.Max(1, spacingFrames);
        _maintEnabled = enabled;
    }

    public long OutputFrameIndex => _outputFrameIndex;   // read after joining the render thread

    public FillPlayer? Fill => _fill;

    public FillAssignResult TrySetFill(FillPlayer fill)
    {
        if (State != ChannelState.Live) return FillAssignResult.RejectedNotLive;
        // A target deeper than the FIFO can hold is refused, and the current fill stays assigned.
        if (fill.TargetFrames > _fifo.MaxDepthFrames) return FillAssignResult.ExceedsMaxDepth;
        _fill = fill;
        _freeze = false;   // a real authored fill supersedes the dev frozen-build mode
        return FillAssignResult.Accepted;
    }

    // Dev-only hold-at-target mode for materials that have no authored fill media yet:
    // build = freeze the delay at the fixed target, dump = back to live. Production fills
    // (--fill / --fill-dir, via TrySetFill) take the material path and are unaffected.
    public FillAssignResult SetFreeze(int targetFrames)
    {
        if (State != ChannelState.Live) return FillAssignResult.RejectedNotLive;
        if (targetFrames > _fifo.MaxDepthFrames) return FillAssignResult.ExceedsMaxDepth;
        // A zero or negative target becomes 1, so a frozen build always holds at least one frame.
        if (targetFrames < 1) targetFrames = 1;
        _fill = null;
        _freeze = true;
        _freezeTargetFrames = targetFrames;
        return FillAssignResult.Accepted;
    }

    public bool IsFreeze => _freeze;

    /// <summary>
    /// Reconfigure the live <see cref="FillPlayer"/>'s target and loop in place (the fill operator
    /// control surface's in-place mutation; <see cref="FillPlayer"/> is single-writer). The new target
    /// applies to the NEXT build — the channel loop flag takes effect mid-build.
    /// </summary>
    public FillAssignResult TryConfigureFill(int targetFrames, bool loop)
    {
        // This also returns RejectedNotLive when no fill is assigned, because there is nothing to
        // reconfigure.
        if (State != ChannelState.Live || _fill is null) return FillAssignResult.RejectedNotLive;
        if (targetFrames > _fifo.MaxDepthFrames) return FillAssignResult.ExceedsMaxDepth;
        _fill.Configure(targetFrames, loop);
        return FillAssignResult.Accepted;
    }

    private readonly ConcurrentQueue<ChannelCommand> _commands = new();
    private readonly ConcurrentQueue<TriggerRequest> _pendingTriggers = new();

    public event Action<ChannelNotification>? Notification;

    public void Enqueue(in ChannelCommand cmd) => _commands.Enqueue(cmd);

    public bool TryDequeueTrigger(out TriggerRequest trigger) => _pendingTriggers.TryDequeue(out trigger!);

    /// <param name="liveSlot">The slot currently in flight for the live input, or -1 if none yet.</param>
    public SourceDecision Tick(int liveSlot)
    {
        while (_commands.TryDequeue(out var cmd)) Apply(in cmd);

        // Every queued command has already been applied here, so a Build or Dump affects this
        // tick's own source.
        if (State == ChannelState.Building)
        {
            // Frozen example: target 3, Build applied at tick N. Ticks N, N+1 and N+2 count 1, 2,
            // 3 and emit HoldLast. Tick N+3 sees 3 >= 3 and switches to Delayed.
            if (_fill is not null ? _fill.Finished : _buildFrames >= _freezeTargetFrames)
            {               // fill finished, or frozen durability (no fill) reached
                SetState(ChannelState.Delayed);
                // The depth reached when the build completes becomes the floor that depth
                // maintenance repeats to hold.
                _maintTargetFrames = _fifo.Depth;   // hold current depth as the maintenance target
                // Starting the spacing clock here makes the first maintenance repeat wait a full
                // spacing period.
                _lastMaintTick = _outputFrameIndex;
                Notify(ChannelEvent.BuildComplete, default, 0);
            }
            else if (_freeze) _buildFrames++;
        }

        // This is checked before Select, so the tick that dequeues the last slot still emits Delay
        // and Live resumes on the next tick.
        if (State == ChannelState.RollingOut && _fifo.Depth == 0)
        {
            SetState(ChannelState.Live);
            _maintTargetFrames = 0;
            Notify(ChannelEvent.RolloutComplete, default, 0);
        }

        var src = Select(liveSlot);

        // M.6 analog hook: flag the first frame of every source/cadence change so the
        // discontinuity policy (Hard/Gradual/Cut) can act. Mid-hold frames stay false.
        bool holdBoundary = src.Kind == SourceKind.HoldLast;
        bool fillFrozen = State == ChannelState.Building && _fill is { Frozen: true };
        bool fillWrapped = State == ChannelState.Building && _fill is { JustWrapped: true };
        // A state change, entering or leaving a hold, a fill freeze toggle, or a fill wrap marks
        // this frame as a discontinuity.
        bool changed = State != _lastTickState
                       || (_lastTickState == ChannelState.Delayed && State == ChannelState.RollingOut)
                       || holdBoundary != _lastWasHold
                       || fillFrozen != _lastFillFrozen
                       || fillWrapped;
        _lastTickState = State;
        _lastWasHold = holdBoundary;
        _lastFillFrozen = fillFrozen;
        if (changed) src = src with { Discontinuity = true };

        // The index is incremented after selection, so notifications raised this tick carry the
        // index of the frame being produced.
        _outputFrameIndex++;
        return src;
    }

    private ChannelState _lastTickState = ChannelState.Live;
    private bool _lastWasHold;
    private bool _lastFillFrozen;

    private SourceDecision Select(int liveSlot)
    {
        switch (State)
        {
            case ChannelState.Building:
                // Authored fill leads the delay. Fill/Hold vocabulary, not Live/Delay/Hold.
                if (_fill is null) return new SourceDecision(SourceKind.HoldLast, _lastGoodSlot);
                return new SourceDecision(SourceKind.Fill, _fill.NextSlot());

            case ChannelState.Delayed:
            case ChannelState.RollingOut:
                // Depth maintenance (may be disabled). On the output grid, if the FIFO is
                // below target, repeat the held slot instead of draining — the device's
                // compensation move. Default-off; enabled only by the bench
                // (and never during MCM, which has its own FIFO contract).
                if (_maintEnabled
                    && State == ChannelState.Delayed
                    && _lastGoodSlot >= 0
                    && _fifo.Depth < _maintTargetFrames
                    && _outputFrameIndex - _lastMaintTick >= _maintSpacingFrames)
                {
                    _lastMaintTick = _outputFrameIndex;
                    Counters.DepthMaintRepeat();
                    return new SourceDecision(SourceKind.HoldLast, _lastGoodSlot);
                }
                // An empty FIFO repeats the last slot and counts a hold repeat instead of emitting
                // nothing.
                if (_fifo.TryDequeue(out var slot))
                {
                    _lastGoodSlot = slot;
                    return new SourceDecision(SourceKind.Delay, slot);
                }
                Counters.HoldRepeat();
                return new SourceDecision(SourceKind.HoldLast, _lastGoodSlot);

            default: // Live
                // A negative liveSlot means there is no live frame yet, so the last good slot is
                // held.
                if (liveSlot >= 0)
                {
                    _lastGoodSlot = liveSlot;   // thread hot layer-1 signal back into the fill state machine
                    return new SourceDecision(SourceKind.Live, liveSlot);
                }
                Counters.HoldRepeat();
                return new SourceDecision(SourceKind.HoldLast, _lastGoodSlot);
        }
    }

    private void Apply(in ChannelCommand cmd)
    {
        // NOTIFICATION REFERENCE POINT: tick N produces N's source; a command applied at the
        // top of tick N already influenced N's own source. So inOutputFrames=0 on the
        // EnteredBuilding etc. notifications marks the frame whose source is the first to be
        // post-command — the frame to judge a seam against. (ReturnedToLive's Dump command is
        // applied at the top of the dump tick, so it carries 0 too: the dump tick itself
        // emits from the still-flushing FIFO.)
        switch (cmd.Kind)
        {
            // Build is accepted only from Live with a fill or freeze armed. Otherwise it falls to
            // default and reports InvalidCommand, as does any other command whose guard fails.
            case CommandKind.Build when State == ChannelState.Live && (_fill is not null || _freeze):
                _fifo.RecordOn(); // M.5 — recording enables at build (mid-command tick boundary)
                SetState(ChannelState.Building);
                if (_fill is not null) { _fill.Reset(); Notify(ChannelEvent.EnteredBuilding, cmd, _fill.TargetFrames); }
                else { _buildFrames = 0; Notify(ChannelEvent.EnteredBuilding, cmd, _freezeTargetFrames); }
                break;

            case CommandKind.Rollout when State == ChannelState.Delayed:
                _fifo.RecordOff(); // M.5 — recording disables at rollout (mid-command tick boundary)
                SetState(ChannelState.RollingOut);
                Notify(ChannelEvent.EnteredRollingOut, cmd, 0);
                break;

            case CommandKind.Dump when State is ChannelState.Building or ChannelState.Delayed or ChannelState.RollingOut:
                _fifo.RecordOff(); // M.5 — belt-and-suspenders: dump's flush also stops recording
                // Flush unread delayed slots: current delayed frames are dropped, not forced on-air late.
                var (skipFirst, skipLast) = _fifo.Flush(_flushTarget, _inputIndexOf);
                SetState(ChannelState.Live);
                _maintTargetFrames = 0;
                // Dumped, carrying the skipped range, always precedes ReturnedToLive.
                Notify(ChannelEvent.Dumped, cmd, 0, skipFirst, skipLast);
                Notify(ChannelEvent.ReturnedToLive, cmd, 0);
                break;

            // Triggers are only queued here, and TryDequeueTrigger drains them. A null trigger
            // falls to default.
            case CommandKind.Trigger when cmd.Trigger is not null:
                _pendingTriggers.Enqueue(cmd.Trigger);
                break;

            default:
                Notify(ChannelEvent.InvalidCommand, cmd, 0);
                break;
        }
    }

    /// <summary>
    /// Decide whether input slot `slot` enters the delay FIFO. Runs on the INPUT thread (all
    /// FIFO writes are input-thread). Recording-aware — M.5: while not recording the slot is
    /// not enqueued. Call while the
    /// capture still holds the slot (the ordinary BorrowCapture stage(s)); returns whether the
    /// slot was taken into the FIFO. GPU-capability gating lives at the layerB capable-version
    /// seam (feasibility on the input thread) and TryEnqueue's CPU bound; this shim carries the
    /// recording decision.
    /// </summary>
    public bool OfferInputSlot(int slot)
    {
        // While not recording, the slot stays with the capture and nothing is enqueued.
        if (!_fifo.Recording) return false;
        if (_fifo.TryEnqueue(slot)) return true;
        // A refused enqueue is reported as InvalidCommand with an empty command. Handlers run on
        // the input thread in this case.
        Notify(ChannelEvent.InvalidCommand, default, 0);
        return false;
    }

    private void SetState(ChannelState next)
    {
        Volatile.Write(ref _state, (int)next);
        Counters.Transition();
    }

    private void Notify(ChannelEvent evt, in ChannelCommand cmd, int breakFrames,
                        long skipFirst = -1, long skipLast = -1)
        => Notification?.Invoke(new ChannelNotification(evt, cmd, _outputFrameIndex,
                                                       breakFrames, skipFirst, skipLast));
}

using System;

namespace Airlock.Engine;

/// <summary>
/// Decides when the next frame is emitted. An input frame emits at once, unless it arrives within
/// the minimum spacing of the last emit, in which case it is deferred and the deadline set one
/// period on. A deadline emits once its wake time has passed; after a long gap the missed periods
/// are skipped rather than fired as a burst.
/// </summary>
public sealed class OutputPacer : IOutputPacer
{
    private readonly long _period;       // ticks — the nominal cadence
    private readonly long _grace;        // slack past the phase before a deadline fires
    private readonly long _minSpacing;   // minimum gap after an emit below which an input frame is deferred
    private long _lastEmit;              // time of the last emit
    private long _phase;                 // next deadline — advanced by whole periods so the cadence doesn't creep
    private bool _started;               // false until the first input frame emits

    public OutputPacer(long periodTicks, double grace = 0.25, double minSpacing = 0.5)
    {
        if (periodTicks <= 0)
            throw new ArgumentOutOfRangeException(nameof(periodTicks));
        _period = periodTicks;
        // Example: periodTicks 400000 gives a grace of 100000 and a minimum spacing of 200000.
        _grace = (long)(periodTicks * grace);
        _minSpacing = (long)(periodTicks * minSpacing);
    }

    public long NextWakeTicks => _started ? _phase + _grace : long.MaxValue;

    public PacerAction OnInputFrame(long nowTicks)
    {
        // An input close behind the previous emit is deferred one period.
        if (_started && nowTicks - _lastEmit < _minSpacing)
        {
            _phase = nowTicks + _period;
            return PacerAction.Defer;
        }
        _started = true;
        _lastEmit = nowTicks;
        _phase = nowTicks + _period;
        return PacerAction.Emit;
    }

    public PacerAction OnDeadline(long nowTicks)
    {
        // Before the first emit NextWakeTicks is long.MaxValue, so deadlines are always ignored.
        if (nowTicks < NextWakeTicks)
            return PacerAction.Ignore; // not due yet — caller sleeps to NextWakeTicks
        _lastEmit = nowTicks;
        // Runs at least once. Example: phase 100, period 40, grace 10, now 185 → phase 140 (150 ≤
        // 185) → phase 180 (190 > 185), stop.
        do
        {
            _phase += _period; // advance past the edge that just fired; if a long gap left the phase behind `now`, skip the missed periods rather than firing a burst
        } while (_phase + _grace <= nowTicks);
        return PacerAction.Emit;
    }
}

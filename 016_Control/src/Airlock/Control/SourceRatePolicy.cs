using System;

namespace Airlock.Control;

/// <summary>
/// Pure timing policy for the SDI source-rate lock. Kept pure + static for
/// testability.
///
/// The resolve ladder is the core invariant: the source's DECLARED signal rate is
/// the control authority. The observed FPS is never allowed to clobber a
/// known-good lock, and a zero rate is never returned.
/// </summary>
public static class SourceRatePolicy
{
    /// Resolve {rateNum, rateDen} for an SDI runner, in strict priority order:
    /// 1) the SOURCE's declared rate, 2) the caller's already-locked rate if it
    ///    resolved, 3) the default 50 (den 1). rateDen is the DENOMINATOR in
    ///    fps = num / den, so a bare integer rate has den 1 (never 0). Observed FPS
    ///    never enters this ladder.
    public static (int Num, int Den) Resolve(
        int declaredNum, int declaredDen, int fallbackNum, int fallbackDen) =>
        declaredNum > 0
            ? (declaredNum, declaredDen > 0 ? declaredDen : 1)
            : (fallbackNum > 0 ? fallbackNum : 50, fallbackDen > 0 ? fallbackDen : 1);

    /// True when the measured FPS has diverged from the locked rate by more than
    /// <paramref name="percent"/> (e.g. 3 => >3%) — the watchdog's re-lock
    /// trigger. Measured rates at or below 0.5 fps are ignored.
    ///
    /// Equivalent inequality, for reference: |m - l| / l > p / 100 is computed as
    /// |m - l| > l * p / 100 (multiply both sides, no float hazard near 0);
    /// <c>percent &lt;= 0</c> disables the diverged check entirely.
    public static bool Diverged(double measuredFps, double lockedFps, int percent) =>
        percent > 0 && lockedFps > 0 && measuredFps > 0.5
        && Math.Abs(measuredFps - lockedFps) > lockedFps * percent / 100.0;
}

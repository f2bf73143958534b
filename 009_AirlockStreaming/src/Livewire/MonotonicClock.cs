using System.Diagnostics;

namespace Airlock.Streaming.Livewire;

/// <summary>
/// Monotonic nanosecond clock built on <see cref="Stopwatch"/> (which rides <c>clock_gettime(CLOCK_MONOTONIC)</c>
/// on Linux/macOS). Robust against wall-clock slews, NTP steps, and DST.</summary>
public static class MonotonicClock
{
    /// <summary>
    /// Example: at a Stopwatch.Frequency of 10 000 000, each tick is 100 ns.
    /// </summary>
    private static readonly double NanosPerTick = 1_000_000_000.0 / Stopwatch.Frequency;

    /// <summary>Current reading of the monotonic clock in nanoseconds.</summary>
    public static long Nanos => (long)(Stopwatch.GetTimestamp() * NanosPerTick);
}

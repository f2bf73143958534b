namespace Airlock.Streaming.Livewire;

/// <summary>
/// Media time ↔ RTP timestamp conversion. The RTP timestamp is <see cref="uint"/>; sample/frame counters
/// are <see cref="long"/>. RTP timestamps wrap at 2³² samples ≈ 24.9 h at 48 kHz (RFC 3550 semantics).
/// </summary>
public static class MediaTime
{
    private const long NanosPerSecond = 1_000_000_000L;

    /// <summary>
    /// Nanoseconds → sample count at <paramref name="sampleRate"/>. Uses 128-bit intermediate to avoid
    /// overflow for long sessions; rounds toward zero.
    /// </summary>
    public static long NanosToSamples(long nanos, int sampleRate)
    {
        if (sampleRate <= 0) { throw new ArgumentOutOfRangeException(nameof(sampleRate)); }
        bool neg = nanos < 0;
        // UInt128 keeps the product exact; for example, 10¹⁸ ns × 48 000 would overflow a long.
        // Negative input is scaled as a magnitude, so both signs truncate toward zero.
        long mag = (long)((System.UInt128)(neg ? -nanos : nanos) * (uint)sampleRate / (ulong)NanosPerSecond);
        return neg ? -mag : mag;
    }

    /// <summary>Sample count → nanoseconds at <paramref name="sampleRate"/>, again via 128-bit intermediate.</summary>
    public static long SamplesToNanos(long samples, int sampleRate)
    {
        if (sampleRate <= 0) { throw new ArgumentOutOfRangeException(nameof(sampleRate)); }
        bool neg = samples < 0;
        long mag = (long)((System.UInt128)(neg ? -samples : samples) * (ulong)NanosPerSecond / (uint)sampleRate);
        return neg ? -mag : mag;
    }

    /// <summary>Truncate a 64-bit global sample counter to the 32-bit RTP timestamp domain (wraps at 2³²).</summary>
    public static uint ToRtpTimestamp(long sampleCounter) => (uint)sampleCounter;

    /// <summary>
    /// Expand a 32-bit RTP timestamp to the nearest 64-bit counter given a known reference near
    /// the current global counter. If the result lies more than 2³¹ away from the reference, one 2³² wrap
    /// is applied in the other direction.
    /// </summary>
    public static long FromRtpTimestamp(uint rtpTimestamp, long referenceCounter)
    {
        // Example: reference 0x1_0000_0010 and stamp 0xFFFF_FFF0 give candidate 0x1_FFFF_FFF0.
        // That is over 2³¹ ahead, so one wrap back yields 0xFFFF_FFF0, just below the reference.
        long candidate = (referenceCounter & ~0xFFFF_FFFFL) | rtpTimestamp;
        long diff = candidate - referenceCounter;
        if (diff > (1L << 31)) { candidate -= 1L << 32; }
        else if (diff < -(1L << 31)) { candidate += 1L << 32; }
        return candidate;
    }
}

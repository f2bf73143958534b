namespace Airlock.Engine;

/// <summary>
/// Outgoing embedded timecode: the recorded content timecode on content
/// frames, a 25 fps wall-clock extrapolation on repeats.
/// Deliberately free of ffmpeg and wgpu so the extrapolation rule is
/// unit-testable without decode in the loop.
/// </summary>
public sealed class TimecodeStamper
{
    private readonly long _period;
    private long _last;

    /// <param name="nominalPeriod100ns">10,000,000 * frameRateD / frameRateN, e.g. 400000 at 25 fps.</param>
    public TimecodeStamper(long nominalPeriod100ns)
    {
        if (nominalPeriod100ns <= 0)
            throw new ArgumentOutOfRangeException(nameof(nominalPeriod100ns));
        _period = nominalPeriod100ns;
    }

    /// <summary>
    /// Integer division truncates: 25/1 gives 400000, and 30000/1001 gives 333666.
    /// </summary>
    public static long PeriodFromFrameRate(int frameRateN, int frameRateD) =>
        10_000_000L * frameRateD / frameRateN;

    /// <summary>
    /// The content timecode when the source produced it on this frame,
    /// otherwise the previous value plus one nominal period.
    /// </summary>
    public long Next(SourceKind kind, long contentTimecode)
    {
        // Content and Delay carry the recorded timecode. Any other kind extrapolates from the last
        // returned value, which starts at 0.
        bool contentNow = kind is SourceKind.Fill or SourceKind.Delay;
        return _last = contentNow ? contentTimecode : _last + _period;
    }
}

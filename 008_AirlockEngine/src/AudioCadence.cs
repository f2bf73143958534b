namespace Airlock.Engine;

/// <summary>
/// Spreads an audio sample rate across a video frame rate: each <see cref="Next"/> gives the
/// sample count of the next frame, so the running total stays exact. Example: 48 kHz at
/// 30000/1001 gives 1601, 1602, 1601, 1602, 1602 — 8008 samples every 5 frames.
/// </summary>
public sealed class AudioCadence
{
    private readonly long _samplesTimesD;   // sampleRate × frameRateD: samples per frameRateN frames
    private readonly long _frameRateN;
    private long _frame;                    // frames handed out so far
    private long _total;                    // samples handed out so far

    public AudioCadence(int sampleRate, int frameRateN, int frameRateD)
    {
        _samplesTimesD = (long)sampleRate * frameRateD;
        _frameRateN = frameRateN;
    }

    /// <summary>Samples in the next frame.</summary>
    public int Next()
    {
        _frame++;
        // The total due by the end of this frame, rounded down; this frame gets what is missing.
        long due = _frame * _samplesTimesD / _frameRateN;
        int n = (int)(due - _total);
        _total = due;
        return n;
    }
}

namespace Airlock.Engine;

/// <summary>
/// Reads a side-channel of per-block peaks taken on the audio thread; the peak meter never
/// mutates the signal. A sampler drains those peaks through <see cref="Read"/>.
/// </summary>
public sealed class AudioPeakMeter
{
    public const int MaxChannels = 8;

    /// <summary>
    /// What a silent channel reports; silence maps to the floor rather than NaN.
    /// </summary>
    public const double FloorDbfs = -100.0;

    private readonly double[] _peak = new double[MaxChannels];
    private readonly double[] _reported = new double[MaxChannels];

    private int _channels;
    private long _lastDataMs;

    /// <summary>Set when a block has been folded in since the last <see cref="Read"/>.</summary>
    private bool _dirty;

    public int Channels => Volatile.Read(ref _channels);

    /// <summary>TickCount of the last block folded in; 0 until the first block arrives.</summary>
    public long LastDataMs => Interlocked.Read(ref _lastDataMs);

    /// <summary>
    /// Folds an interleaved block into the running peaks for the window that started on the
    /// previous read. A torn/unaligned tail (length not divisible by channels) is ignored.
    /// </summary>
    public void Process(ReadOnlySpan<float> interleaved, int channels)
    {
        if (channels <= 0 || interleaved.IsEmpty)
        {
            return;
        }

        // Channels past MaxChannels are stepped over but never measured.
        int folded = Math.Min(channels, MaxChannels);
        int frames = 0;
        // The stride is the full channel count, so a trailing partial frame is never read. With 10
        // samples and 4 channels there are 2 frames and 2 samples are skipped.
        for (int frame = 0; frame + channels <= interleaved.Length; frame += channels)
        {
            for (int ch = 0; ch < folded; ch++)
            {
                double sample = Math.Abs(interleaved[frame + ch]);
                if (sample > _peak[ch])
                {
                    _peak[ch] = sample;
                }
            }

            frames++;
        }

        // A block shorter than one frame leaves the dirty flag and the timestamp untouched.
        if (frames == 0)
        {
            return;
        }

        _dirty = true;
        Volatile.Write(ref _channels, folded);
        Interlocked.Exchange(ref _lastDataMs, Environment.TickCount64);
    }

    /// <summary>
    /// Cost is O(channels) regardless of block rate or length. Returns the number of channels
    /// written to <paramref name="dbfs"/>; if no block arrived since the last read, the last
    /// reported values are written again.
    /// </summary>
    public int Read(Span<double> dbfs)
    {
        // Only as many channels as the caller's span holds are written.
        int count = Math.Min(Volatile.Read(ref _channels), dbfs.Length);
        if (!_dirty)
        {
            for (int ch = 0; ch < count; ch++)
            {
                dbfs[ch] = _reported[ch];
            }

            return count;
        }

        for (int ch = 0; ch < count; ch++)
        {
            // Zeroing here starts the next window, so each read reports only the peaks since the
            // previous read.
            double peak = Interlocked.Exchange(ref _peak[ch], 0);
            // Silence gives the floor instead of negative infinity. A peak of 0.5 gives
            // 20·log10(0.5) ≈ -6.02 dBFS, and 1e-6 would give -120, which is clamped to -100.
            _reported[ch] = peak <= 0 ? FloorDbfs : Math.Max(FloorDbfs, 20.0 * Math.Log10(peak));
            dbfs[ch] = _reported[ch];
        }

        _dirty = false;
        return count;
    }

    public void Reset()
    {
        Array.Clear(_peak);
        Array.Clear(_reported);
        _dirty = false;
        // LastDataMs is kept across a reset.
        Volatile.Write(ref _channels, 0);
    }
}

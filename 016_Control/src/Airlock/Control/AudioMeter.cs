namespace Airlock.Control;

/// <summary>
/// Live level meter for one audio tap: the latest per-channel RMS and a peak held over
/// <see cref="AudioMeterWindow.Ms"/>. Written by one pipeline thread, read by the API; readers get
/// copies.
/// </summary>
public sealed class AudioMeter
{
    /// <summary>Levels below this read as the floor (digital silence).</summary>
    public const double FloorDb = -120;

    private readonly object _lock = new();
    private float[] _peak = [];
    private float[] _rms = [];
    private long[] _peakAtMs = [];
    private int _sampleRate;
    private long _updatedMs;

    /// <summary>One block's per-channel peak and RMS (linear, 0..1).</summary>
    public void Update(int channels, int sampleRate, ReadOnlySpan<float> peaks, ReadOnlySpan<float> rms)
    {
        long now = Environment.TickCount64;
        lock (_lock)
        {
            // A channel-count change starts the hold afresh.
            if (_peak.Length != channels)
            {
                _peak = new float[channels];
                _rms = new float[channels];
                _peakAtMs = new long[channels];
            }
            for (int c = 0; c < channels; c++)
            {
                // The held peak is replaced by a higher one, or by the current one once it is
                // older than the window.
                if (peaks[c] >= _peak[c] || now - _peakAtMs[c] > AudioMeterWindow.Ms)
                {
                    _peak[c] = peaks[c];
                    _peakAtMs[c] = now;
                }
                _rms[c] = rms[c];
            }
            _sampleRate = sampleRate;
            _updatedMs = now;
        }
    }

    /// <summary>One interleaved block's per-channel peak and RMS (linear, into <paramref name="peak"/> and
    /// <paramref name="rms"/>) and its mono mix, each frame the average of its channels (into
    /// <paramref name="mono"/>); returns the highest channel peak.</summary>
    public static float Measure(ReadOnlySpan<float> interleaved, int frames, int channels, float[] peak, float[] rms, float[] mono)
    {
        Array.Clear(peak);
        Array.Clear(rms);
        float maxPeak = 0;
        for (int f = 0; f < frames; f++)
        {
            float sum = 0;
            for (int c = 0; c < channels; c++)
            {
                float s = interleaved[f * channels + c];
                sum += s;
                float abs = Math.Abs(s);
                if (abs > peak[c]) peak[c] = abs;
                rms[c] += s * s;
            }
            mono[f] = sum / channels;
        }
        for (int c = 0; c < channels; c++)
        {
            rms[c] = MathF.Sqrt(rms[c] / frames);
            maxPeak = Math.Max(maxPeak, peak[c]);
        }
        return maxPeak;
    }

    /// <summary>Fed within the last window.</summary>
    public bool Active => Environment.TickCount64 - Interlocked.Read(ref _updatedMs) <= AudioMeterWindow.Ms;

    /// <summary>The first two channels' held peaks in dBFS, for the panel display.</summary>
    public AudioMeterReading Read()
    {
        lock (_lock)
        {
            return new AudioMeterReading(Active,
                _peak.Length > 0 ? ToDb(_peak[0]) : FloorDb,
                _peak.Length > 1 ? ToDb(_peak[1]) : _peak.Length > 0 ? ToDb(_peak[0]) : FloorDb);
        }
    }

    /// <summary>Every channel's held peak and RMS in dBFS.</summary>
    public object Snapshot()
    {
        lock (_lock)
        {
            return new
            {
                active = Active,
                channels = _peak.Length,
                sampleRate = _sampleRate,
                peakDb = _peak.Select(p => ToDb(p)).ToArray(),
                rmsDb = _rms.Select(r => ToDb(r)).ToArray(),
            };
        }
    }

    /// <summary>Linear level to dBFS, clamped at the floor: 1.0 gives 0, 0.1 gives -20.</summary>
    public static double ToDb(float linear) =>
        linear > 0 ? Math.Max(FloorDb, 20 * Math.Log10(linear)) : FloorDb;
}

/// <summary>A meter reading for the panel: fed recently, and the first two channels' peaks in dBFS.</summary>
public readonly record struct AudioMeterReading(bool Active, double Peak0, double Peak1);

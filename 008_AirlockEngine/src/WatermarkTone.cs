namespace Airlock.Engine;

/// <summary>
/// Audio watermark: a short high-frequency pulse every few seconds, written over channel slot 0
/// of the interleaved output. The seed picks the pulse's frequency and spacing, so each product
/// part carries its own recognisable pattern; the pulse phase runs on across blocks.
/// </summary>
public sealed class WatermarkTone
{
    const float Amplitude = 0.05f;
    const int PulseMs = 40;
    const int EdgeMs = 5;

    private readonly int _channels;
    private readonly float[] _pulse;      // one pulse, edges ramped, precomputed
    private readonly long _periodFrames;  // pulse start to pulse start
    private long _pos;                    // running frame position within the period

    public WatermarkTone(int sampleRate, int channels, int maxBlockFrames, uint seed)
    {
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        if (channels < 1) throw new ArgumentOutOfRangeException(nameof(channels));
        _channels = channels;
        // xorshift32 spreads the seed's bits; a zero seed would stay zero, so it is replaced.
        uint x = seed == 0 ? 0x9E3779B9u : seed;
        x ^= x << 13; x ^= x >> 17; x ^= x << 5;
        // 15..17 kHz, kept below 45 % of the sample rate so low rates still carry a clean tone.
        double hz = Math.Min(15000 + x % 2001, sampleRate * 0.45);
        x ^= x << 13; x ^= x >> 17; x ^= x << 5;
        // A pulse every 3..5 s.
        _periodFrames = (long)sampleRate * (3000 + x % 2001) / 1000;
        int pulseFrames = sampleRate * PulseMs / 1000;
        int edge = Math.Max(1, sampleRate * EdgeMs / 1000);
        _pulse = new float[pulseFrames];
        for (int i = 0; i < pulseFrames; i++)
        {
            double env = Math.Min(1.0, Math.Min(i, pulseFrames - 1 - i) / (double)edge);
            _pulse[i] = (float)(Amplitude * env * Math.Sin(2 * Math.PI * hz * i / sampleRate));
        }
    }

    /// <summary>Writes the pulse over slot 0 wherever it falls within these frames.</summary>
    public void Apply(Span<float> interleaved, int frames)
    {
        for (int f = 0; f < frames; f++)
        {
            if (_pos < _pulse.Length) interleaved[f * _channels] = _pulse[_pos];
            if (++_pos >= _periodFrames) _pos = 0;
        }
    }
}

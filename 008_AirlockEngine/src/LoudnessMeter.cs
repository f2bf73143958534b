namespace Airlock.Engine;

/// <summary>
/// BS.1770-4 loudness metering — K-weighting filter, mean-square energy,
/// absolute + relative gating, plus an approximate true peak.
///
/// Layout: interleaved float32.
/// </summary>
public sealed class LoudnessMeter
{
    private const double AbsoluteGateLufs = -70.0;
    private const double RelativeGateLu = -10.0;

    private readonly int _channels;
    private readonly int _sampleRate;
    private readonly KWeightingFilter[] _filters;

    // Gating-block state: non-overlapping 100 ms hops. A gating block (400 ms,
    // BS.1770-4) is the mean of 4 consecutive hops, closed once per hop once 4
    // exist. Short-term keeps the last 30 hops (3 s).
    private readonly int _hopSamples;
    private readonly double[] _hopSumSq;
    private int _hopFill;
    private readonly List<double> _blockMeanSq = new();

    // True peak (dBTP): linear-interpolation upsample ×4, max over the measured
    // span. Linear interpolation understates the peaks a polyphase FIR would find.
    private double _tpMax;
    /// <summary>
    /// Interpolation history is kept for the first 8 channels only; further channels restart from
    /// zero on every call.
    /// </summary>
    private readonly float[] _tpPrev = new float[8];

    private readonly List<double> _integratedBlocks = new();

    public LoudnessMeter(int sampleRate, int channels)
    {
        _sampleRate = sampleRate;
        _channels = channels;
        _filters = new KWeightingFilter[channels];
        for (int i = 0; i < channels; i++) _filters[i] = new KWeightingFilter(sampleRate);
        _hopSamples = Math.Max(1, sampleRate / 10);
        _hopSumSq = new double[channels];
    }

    /// <summary>
    /// Returns a short-term LUFS value when this call closes a gating block
    /// (every _hopSamples frames), else null — callers polling for the
    /// momentary/short-term LUFS display use the latest non-null.
    /// </summary>
    public double? Process(ReadOnlySpan<float> interleaved)
    {
        double? closed = null;
        // A trailing partial frame is ignored.
        int frames = interleaved.Length / _channels;
        for (int i = 0; i < frames; i++)
        {
            for (int c = 0; c < _channels; c++)
            {
                float x = interleaved[i * _channels + c];
                double y = _filters[c].ProcessSample(x);
                _hopSumSq[c] += y * y;
            }
            // Hops are counted in frames across calls, so a hop may close partway through a
            // buffer, and several may close in one call.
            if (++_hopFill >= _hopSamples)
            {
                closed = CloseHop();
                _hopFill = 0;
                Array.Clear(_hopSumSq);
            }
        }
        UpdateTruePeak(interleaved);
        return closed;
    }

    // BS.1770-4: 5.1 surrounds (items 4 and 5) are weighted +1.5 dB; the LFE (item 3) is excluded.
    private static double ChannelWeight(int ch, int channels)
        => channels >= 6 && ch == 3 ? 0.0
        : channels >= 5 && (ch == 4 || ch == 5) ? 1.41 : 1.0; // +1.5 dB

    private double CloseHop()
    {
        double sum = 0;
        for (int c = 0; c < _channels; c++) sum += ChannelWeight(c, _channels) * (_hopSumSq[c] / _hopFill);
        _blockMeanSq.Add(sum);
        if (_blockMeanSq.Count > 30) _blockMeanSq.RemoveAt(0);
        // Until four hops exist the returned value averages fewer hops, so the first readings
        // cover less than 400 ms.
        int n = Math.Min(4, _blockMeanSq.Count);
        double gated = 0;
        for (int i = _blockMeanSq.Count - n; i < _blockMeanSq.Count; i++) gated += _blockMeanSq[i];
        // Integrated loudness only keeps full four-hop blocks, so each block overlaps its
        // neighbour by 300 ms, in line with 75% overlap.
        if (n == 4) _integratedBlocks.Add(gated / 4);
        // Example: a mean square of 1.0 gives -0.691 LUFS.
        return LufsFromMeanSq(gated / n);
    }

    public double ShortTermLufs()
    {
        if (_blockMeanSq.Count == 0) return double.NegativeInfinity;
        double sum = 0;
        foreach (var m in _blockMeanSq) sum += m;
        return LufsFromMeanSq(sum / _blockMeanSq.Count);
    }

    public double IntegratedLufs()
    {
        if (_integratedBlocks.Count == 0) return double.NegativeInfinity;
        var passAbs = _integratedBlocks.Where(m => LufsFromMeanSq(m) >= AbsoluteGateLufs).ToList();
        if (passAbs.Count == 0) return double.NegativeInfinity;
        // The relative threshold sits 10 LU below the loudness of the blocks that passed the
        // absolute gate, on mean square rather than on averaged LUFS.
        double relThreshold = LufsFromMeanSq(passAbs.Average()) + RelativeGateLu;
        var passRel = passAbs.Where(m => LufsFromMeanSq(m) >= relThreshold).ToList();
        if (passRel.Count == 0) return double.NegativeInfinity;
        return LufsFromMeanSq(passRel.Average());
    }

    public void ResetIntegrated() => _integratedBlocks.Clear();

    /// <summary>Max per-channel true peak over the measured span, dBTP.</summary>
    public double TruePeakDb { get; private set; } = double.NegativeInfinity;

    private static double LufsFromMeanSq(double meanSq)
        => meanSq <= 0 ? double.NegativeInfinity : -0.691 + 10 * Math.Log10(meanSq);

    private void UpdateTruePeak(ReadOnlySpan<float> interleaved)
    {
        int frames = interleaved.Length / _channels;
        for (int c = 0; c < _channels; c++)
        {
            float prev = c < _tpPrev.Length ? _tpPrev[c] : 0;
            for (int i = 0; i < frames; i++)
            {
                float x = interleaved[i * _channels + c];
                for (int s = 1; s <= 4; s++)
                {
                    // Four points are checked between the previous and current sample, the last of
                    // them the sample itself.
                    double v = Math.Abs(prev + (x - prev) * (s / 4.0));
                    if (v > _tpMax) _tpMax = v;
                }
                prev = x;
            }
            if (c < _tpPrev.Length) _tpPrev[c] = prev;
        }
        // The peak holds its maximum over the whole run; nothing here resets it.
        TruePeakDb = _tpMax <= 0 ? double.NegativeInfinity : 20 * Math.Log10(_tpMax);
    }
}

/// <summary>
/// BS.1770-4 K-weighting: pre-filter (high-shelf, +4 dB at high frequencies)
/// followed by RLB (high-pass). At 48 kHz fixed reference coefficients are used;
/// other rates derive the same response by bilinear transform.
/// </summary>
internal sealed class KWeightingFilter
{
    private readonly Biquad _shelf;
    private readonly Biquad _hpf;

    public KWeightingFilter(int sampleRate)
    {
        // Only exactly 48000 Hz takes the fixed coefficients; every other rate takes the derived
        // filters.
        if (sampleRate == 48000)
        {
            // Reference coefficients for 48 kHz
            _shelf = new Biquad(
                b0: 1.53512485958697, b1: -2.69169618940638, b2: 1.19839281085285,
                a1: -1.69065929318241, a2: 0.73248077421585);
            _hpf = new Biquad(
                b0: 1.0, b1: -2.0, b2: 1.0,
                a1: -1.99004745483398, a2: 0.99007225036621);
        }
        else
        {
            // Bilinear transform from continuous-time analogue, computed for
            // the actual sample rate.
            _shelf = Biquad.HighShelf(sampleRate, 1681.974450955533, 3.999843853973347, 0.7071752369554196);
            _hpf = Biquad.HighPass(sampleRate, 38.13547087602444, 0.5003270373238773);
        }
    }

    /// <summary>
    /// The shelf runs first, then the high-pass, in the K-weighting order.
    /// </summary>
    public double ProcessSample(double x) => _hpf.Process(_shelf.Process(x));
}

namespace Airlock.Engine;

/// <summary>One parametric EQ band in a <see cref="AudioProcessingSettings"/> chain snapshot.</summary>
public class EqBandSettings
{
    /// <summary>Filter shape: <c>lowShelf</c>, <c>peaking</c> or <c>highShelf</c>.</summary>
    public string Type { get; set; } = "peaking";

    /// <summary>Band corner/center frequency in Hz (20..20000).</summary>
    public double FrequencyHz { get; set; } = 1000;

    /// <summary>Band gain in dB (-18..18).</summary>
    public double GainDb { get; set; }

    /// <summary>Filter Q (0.1..12).</summary>
    public double Q { get; set; } = 0.9;

    /// <summary>Disabled bands are skipped entirely.</summary>
    public bool Enabled { get; set; }
}

/// <summary>Dynamic-range compressor settings within an <see cref="AudioProcessingSettings"/> snapshot.</summary>
public class CompressorSettings
{
    /// <summary>Whether the compressor stage runs.</summary>
    public bool Enabled { get; set; }

    /// <summary>Level in dBFS above which gain reduction applies (-60..0).</summary>
    public double ThresholdDb { get; set; } = -18;

    /// <summary>Compression ratio above threshold (1..20).</summary>
    public double Ratio { get; set; } = 3;

    /// <summary>Attack time in milliseconds (0.1..200).</summary>
    public double AttackMs { get; set; } = 10;

    /// <summary>Release time in milliseconds (10..2000).</summary>
    public double ReleaseMs { get; set; } = 200;

    /// <summary>Post-compression makeup gain in dB (0..24).</summary>
    public double MakeupGainDb { get; set; }
}

/// <summary>
/// Persisted configuration of the waveform-processing chain: a pre-gain
/// stage, up to 8 parametric EQ bands and a compressor.
/// </summary>
public class AudioProcessingSettings
{
    /// <summary>Master enable: the <b>whole</b> chain is bypassed unless set.</summary>
    public bool Enabled { get; set; }

    /// <summary>Pre-gain in dB (-24..24, checked by <see cref="Validate"/>).</summary>
    public double GainDb { get; set; }

    /// <summary>
    /// The EQ stage's master switch. It gates the bands and never changes
    /// their own settings. A band processes only when it is itself
    /// Enabled and its gain is non-zero.
    /// </summary>
    public bool EqEnabled { get; set; }

    /// <summary>Up to 8 parametric EQ bands, evaluated in order.</summary>
    public List<EqBandSettings> Bands { get; set; } = DefaultBands();

    /// <summary>Compressor stage (disabled by default).</summary>
    public CompressorSettings Compressor { get; set; } = new();

    /// <summary>
    /// 4-band default: low shelf 100 Hz / Q 0.71, bell 400 Hz / Q 0.9,
    /// bell 2.5 kHz / Q 0.9, high shelf 8 kHz / Q 0.71, all at 0 dB.
    /// </summary>
    public static List<EqBandSettings> DefaultBands() =>
    [
        new() { Type = "lowShelf", FrequencyHz = 100, GainDb = 0, Q = 0.71 },
        new() { Type = "peaking", FrequencyHz = 400, GainDb = 0, Q = 0.9 },
        new() { Type = "peaking", FrequencyHz = 2500, GainDb = 0, Q = 0.9 },
        new() { Type = "highShelf", FrequencyHz = 8000, GainDb = 0, Q = 0.71 },
    ];

    /// <summary>
    /// Validates the settings. Returns null when they are valid, otherwise
    /// the message of the first violation.
    /// </summary>
    public string? Validate()
    {
        // Checks run in this order and stop at the first failure, so only one message comes back
        // even when several fields are out of range.
        if (GainDb is < -24 or > 24)
            return "gainDb must be -24..24";
        if (Bands.Count > AudioProcessor.MaxBands)
            return $"at most {AudioProcessor.MaxBands} EQ bands";
        foreach (var b in Bands)
        {
            if (b.Type is not ("lowShelf" or "peaking" or "highShelf"))
                return "band type must be lowShelf, peaking or highShelf";
            if (b.FrequencyHz is < 20 or > 20000)
                return "band frequency must be 20..20000 Hz";
            if (b.GainDb is < -18 or > 18)
                return "band gain must be -18..18 dB";
            if (b.Q is < 0.1 or > 12)
                return "band Q must be 0.1..12";
        }

        var c = Compressor;
        if (c.ThresholdDb is < -60 or > 0)
            return "compressor threshold must be -60..0 dB";
        if (c.Ratio is < 1 or > 20)
            return "compressor ratio must be 1..20";
        if (c.AttackMs is < 0.1 or > 200)
            return "compressor attack must be 0.1..200 ms";
        if (c.ReleaseMs is < 10 or > 2000)
            return "compressor release must be 10..2000 ms";
        if (c.MakeupGainDb is < 0 or > 24)
            return "compressor makeup gain must be 0..24 dB";
        return null;
    }
}

/// <summary>
/// One band's coefficient set (RBJ cookbook, direct-form II transposed
/// per band/channel in <see cref="AudioProcessor"/>).
/// </summary>
public readonly record struct BiquadCoeffs(double B0, double B1, double B2, double A1, double A2)
{
    /// <summary>
    /// Designs a normalized RBJ cookbook biquad for the given shape,
    /// center frequency, gain and Q at the stream sample rate. The
    /// center frequency is clamped to 0.45 × fs so the cookbook stays
    /// stable at low rates.
    /// </summary>
    public static BiquadCoeffs Design(string type, double freqHz, double gainDb, double q, int sampleRate)
    {
        // For example, at 44.1 kHz a 20 kHz band is designed at 19,845 Hz.
        double f = Math.Min(freqHz, sampleRate * 0.45);
        // For example, +6 dB gives a ≈ 1.41 and 0 dB gives 1.
        double a = Math.Pow(10, gainDb / 40); // sqrt of linear gain
        double w0 = 2 * Math.PI * f / sampleRate;
        double cos = Math.Cos(w0);
        // alpha divides by q. Validate keeps Q at 0.1 or above.
        double alpha = Math.Sin(w0) / (2 * q);
        double sqrtA = Math.Sqrt(a);

        double b0, b1, b2, a0, a1, a2;
        switch (type)
        {
            case "lowShelf":
                b0 = a * ((a + 1) - (a - 1) * cos + 2 * sqrtA * alpha);
                b1 = 2 * a * ((a - 1) - (a + 1) * cos);
                b2 = a * ((a + 1) - (a - 1) * cos - 2 * sqrtA * alpha);
                a0 = (a + 1) + (a - 1) * cos + 2 * sqrtA * alpha;
                a1 = -2 * ((a - 1) + (a + 1) * cos);
                a2 = (a + 1) + (a - 1) * cos - 2 * sqrtA * alpha;
                break;
            case "highShelf":
                b0 = a * ((a + 1) + (a - 1) * cos + 2 * sqrtA * alpha);
                b1 = -2 * a * ((a - 1) + (a + 1) * cos);
                b2 = a * ((a + 1) + (a - 1) * cos - 2 * sqrtA * alpha);
                a0 = (a + 1) - (a - 1) * cos + 2 * sqrtA * alpha;
                a1 = 2 * ((a - 1) - (a + 1) * cos);
                a2 = (a + 1) - (a - 1) * cos - 2 * sqrtA * alpha;
                break;
            // Any type string other than the two shelf names designs a bell.
            default: // peaking
                b0 = 1 + alpha * a;
                b1 = -2 * cos;
                b2 = 1 - alpha * a;
                a0 = 1 + alpha / a;
                a1 = -2 * cos;
                a2 = 1 - alpha / a;
                break;
        }

        // Dividing by a0 makes the leading denominator coefficient 1, which the DF2T loops in
        // AudioProcessor assume.
        return new BiquadCoeffs(
            B0: b0 / a0,
            B1: b1 / a0,
            B2: b2 / a0,
            A1: a1 / a0,
            A2: a2 / a0);
    }

    /// <summary>
    /// Analytic magnitude response in dB at one frequency (test aid:
    /// verifies RBJ math, e.g. +6 dB at the center of a 6 dB bell).
    /// </summary>
    public double ResponseDb(double freqHz, int sampleRate)
    {
        double w = 2 * Math.PI * freqHz / sampleRate;
        double cos = Math.Cos(w), sin = Math.Sin(w);
        double c2 = Math.Cos(2 * w), s2 = Math.Sin(2 * w);
        // numerator/denominator magnitudes of (b0 + b1 z^-1 + b2 z^-2)/(1 + a1 z^-1 + a2 z^-2), z = e^(jw)
        double nr = B0 + B1 * cos + B2 * c2;
        double ni = -(B1 * sin + B2 * s2);
        double dr = 1 + A1 * cos + A2 * c2;
        double di = -(A1 * sin + A2 * s2);
        double mag = Math.Sqrt((nr * nr + ni * ni) / (dr * dr + di * di));
        // The magnitude is floored at 1e-9 (-180 dB) so a response null never reaches log of zero.
        return 20 * Math.Log10(Math.Max(mag, 1e-9));
    }
}

/// <summary>
/// Float sample-domain processing chain: pre-gain, parametric EQ (RBJ
/// biquads, direct-form II transposed per band/channel) and a compressor.
/// Filter and envelope state belong to the consuming thread. Parameters
/// are published through a lock-free snapshot swap.
/// </summary>
public sealed class AudioProcessor
{
    /// <summary>EQ band cap.</summary>
    public const int MaxBands = 8;

    private readonly int _maxChannels;
    /// <summary>
    /// Configure replaces the whole snapshot, and each processing call reads it once. It is
    /// volatile so the consuming thread sees a new reference without a lock.
    /// </summary>
    private volatile Snapshot? _params;

    // Filter state — consuming thread only.
    private readonly double[] _z1; // [band][channel], sized MaxBands x _maxChannels
    private readonly double[] _z2;
    /// <summary>
    /// Indexed by band. Rebind redesigns only the first BandCount entries, and the loops never read
    /// past BandCount.
    /// </summary>
    private readonly BiquadCoeffs[] _coeffs = new BiquadCoeffs[MaxBands];
    private Snapshot? _coeffFor;
    private int _coeffRate;

    // Compressor envelope state — consuming thread only.
    private double _attCoef, _relCoef, _envDb;

    // Gain-reduction meter: the consuming thread writes, the reader swaps.
    private int _grHoldBits;
    private float _currentGrDb;

    public AudioProcessor(int maxChannels)
    {
        _maxChannels = maxChannels;
        _z1 = new double[MaxBands * maxChannels];
        _z2 = new double[MaxBands * maxChannels];
    }

    /// <summary>
    /// Publishes a new parameter snapshot. A null or disabled chain clears
    /// the snapshot, which turns processing into a no-op. One
    /// <see cref="Snapshot"/> atomic swap publishes the whole chain.
    /// </summary>
    public void Configure(AudioProcessingSettings? s)
    {
        if (s is null || !s.Enabled)
        {
            _params = null; // whole chain off
            return;
        }

        // Bands beyond MaxBands are dropped rather than rejected.
        int n = Math.Min(s.Bands.Count, MaxBands);
        // Values are copied into fresh arrays, so later edits to the settings object never reach a
        // published snapshot. A ratio below 1 is treated as 1, which gives no reduction.
        var snap = new Snapshot
        {
            GainLin = Math.Pow(10, s.GainDb / 20),
            Eq = s.EqEnabled,
            BandCount = n,
            BandType = new string[n],
            BandFreq = new double[n],
            BandGain = new double[n],
            BandQ = new double[n],
            BandOn = new bool[n],
            Comp = s.Compressor.Enabled,
            ThresholdDb = s.Compressor.ThresholdDb,
            InvRatio = 1.0 / Math.Max(1, s.Compressor.Ratio),
            AttackMs = s.Compressor.AttackMs,
            ReleaseMs = s.Compressor.ReleaseMs,
            MakeupLin = Math.Pow(10, s.Compressor.MakeupGainDb / 20),
        };
        for (int i = 0; i < n; i++)
        {
            var b = s.Bands[i];
            snap.BandType[i] = b.Type;
            snap.BandFreq[i] = b.FrequencyHz;
            snap.BandGain[i] = b.GainDb;
            snap.BandQ[i] = b.Q;
            // A band runs only when it is enabled and its gain is non-zero.
            // The EQ master switch gates separately.
            snap.BandOn[i] = b.Enabled && Math.Abs(b.GainDb) > 0.01;
        }

        // Published only after every field and array is filled, so a reader never sees a
        // half-built snapshot.
        _params = snap;
    }

    private sealed class Snapshot
    {
        public required double GainLin;
        public required bool Eq;
        public required int BandCount;
        public required string[] BandType;
        public required double[] BandFreq;
        public required double[] BandGain;
        public required double[] BandQ;
        public required bool[] BandOn;
        public required bool Comp;
        public required double ThresholdDb;
        public required double InvRatio;
        public required double AttackMs;
        public required double ReleaseMs;
        public required double MakeupLin;
    }

    /// <summary>True when a chain is attached (snapshot is non-null).</summary>
    public bool Active => _params is not null;

    /// <summary>
    /// Returns the largest gain reduction (dB) recorded by the processing
    /// calls since the last read, and resets it.
    /// </summary>
    public double ReadGainReductionDb() =>
        BitConverter.Int32BitsToSingle(Interlocked.Exchange(ref _grHoldBits, 0));

    /// <summary>
    /// The gain reduction (dB) of the most recently processed block. Lock-free.
    /// </summary>
    public double CurrentGainReductionDb => Volatile.Read(in _currentGrDb);

    /// <summary>
    /// Processes one planar (deinterleaved) float buffer IN PLACE.
    /// Channel <c>ch</c>'s samples live at
    /// <c>data[ch * strideFloats .. +samples)</c>. Only channels whose bit
    /// is set in <paramref name="channelMask"/> are processed. For
    /// interleaved buffers use <see cref="ProcessInterleaved"/>.
    /// Consuming thread only.
    /// </summary>
    public void Process(Span<float> data, int strideFloats, int channels, int samples, int sampleRate, uint channelMask = uint.MaxValue)
    {
        // Read once. A Configure during this call takes effect on the next call.
        Snapshot? p = _params;
        if (p is null || samples <= 0 || channels <= 0)
            return;

        // Channels at index _maxChannels and above are left untouched because the state arrays
        // have no slots for them.
        int ch = Math.Min(channels, _maxChannels);
        // Coefficients are redesigned only when the snapshot object or the rate changes.
        if (!ReferenceEquals(p, _coeffFor) || sampleRate != _coeffRate)
            Rebind(p, sampleRate);

        // Pre-gain + EQ, per active channel. DF2T per band/channel; coeffs
        // and band state shared across channels.
        for (int c = 0; c < ch; c++)
        {
            // Channels whose mask bit is clear pass through untouched.
            if ((channelMask >> c & 1u) == 0)
                continue;
            Span<float> chBuf = data.Slice(c * strideFloats, samples);

            // The multiply is skipped at unity gain (0 dB).
            if (Math.Abs(p.GainLin - 1.0) > 1e-9)
            {
                for (int i = 0; i < samples; i++)
                    chBuf[i] = (float)(chBuf[i] * p.GainLin);
            }

            if (!p.Eq)
                continue;
            for (int b = 0; b < p.BandCount; b++)
            {
                if (!p.BandOn[b])
                    continue;
                BiquadCoeffs bc = _coeffs[b];
                // Each band/channel pair has its own slot. For example, band 2, channel 1 with 2
                // max channels is index 5. State carries across calls so the filter has no seam at
                // block boundaries.
                int zi = b * _maxChannels + c;
                double z1 = _z1[zi], z2 = _z2[zi];
                for (int i = 0; i < samples; i++)
                {
                    double x = chBuf[i];
                    double y = bc.B0 * x + z1;
                    z1 = bc.B1 * x - bc.A1 * y + z2;
                    z2 = bc.B2 * x - bc.A2 * y;
                    chBuf[i] = (float)y;
                }

                _z1[zi] = z1;
                _z2[zi] = z2;
            }
        }

        if (p.Comp)
        {
            double env = _envDb, blockMinGr = 0;
            for (int i = 0; i < samples; i++)
            {
                // Peak detector across channels: ONE shared gain
                // keeps the L/R balance intact (no image shift).
                double lvl = 0;
                for (int c = 0; c < ch; c++)
                {
                    if ((channelMask >> c & 1u) == 0)
                        continue; // channel not selected by the mask
                    double v = data[c * strideFloats + i];
                    double av = v < 0 ? -v : v;
                    if (av > lvl)
                        lvl = av;
                }

                // The 1e-10 floor keeps the log finite on silence, at about -200 dB.
                double levelDb = 20 * Math.Log10(lvl + 1e-10);
                double over = levelDb - p.ThresholdDb;
                // Reduction is the overshoot times (1 − 1/ratio). For example, threshold -18 dB,
                // ratio 3 and level -6 dB give 12 dB over and 8 dB of reduction.
                double grDb = over > 0 ? over * (1.0 - p.InvRatio) : 0;

                // One-pole smoothing: attack raises the envelope (more gain
                // reduction), release lowers it.
                env += (grDb - env) * (grDb > env ? _attCoef : _relCoef);
                if (env > blockMinGr)
                    blockMinGr = env; // the block's maximum reduction

                // An envelope of 8 dB with 0 dB makeup gives a gain of about 0.40. At an envelope
                // of 0 the gain is the makeup alone.
                double outGain = p.MakeupLin * Math.Pow(10, -env / 20);
                for (int c = 0; c < ch; c++)
                {
                    if ((channelMask >> c & 1u) == 0)
                        continue; // channel not selected by the mask
                    data[c * strideFloats + i] = (float)(data[c * strideFloats + i] * outGain);
                }
            }

            // The envelope carries into the next call so the gain does not jump at block
            // boundaries.
            _envDb = env;
            FoldGainReduction(blockMinGr);
        }
        else if (_envDb != 0)
        {
            // Resetting means a re-enabled compressor starts from no reduction rather than a stale
            // envelope.
            _envDb = 0;
            FoldGainReduction(0); // meter returns to 0 once the compressor is off
        }
    }

    /// <summary>
    /// Processes ONE interleaved buffer IN PLACE. It runs the same chain
    /// with the same per-channel DF2T state arrays and identical math as
    /// <see cref="Process"/>. The compressor uses a peak detector across
    /// channels and one shared gain (no image shift). Consuming thread only.
    /// </summary>
    public void ProcessInterleaved(Span<float> interleaved, int channels, int frames, int sampleRate)
    {
        Snapshot? p = _params;
        if (p is null || frames <= 0 || channels <= 0)
            return;

        int ch = Math.Min(channels, _maxChannels);
        if (!ReferenceEquals(p, _coeffFor) || sampleRate != _coeffRate)
            Rebind(p, sampleRate);

        // Pre-gain + EQ per channel: the planar loop's per-channel work at
        // stride = channels (same DF2T state and identical math).
        for (int c = 0; c < ch; c++)
        {
            if (Math.Abs(p.GainLin - 1.0) > 1e-9)
            {
                for (int i = 0; i < frames; i++)
                    interleaved[i * channels + c] = (float)(interleaved[i * channels + c] * p.GainLin);
            }

            if (!p.Eq)
                continue;
            for (int b = 0; b < p.BandCount; b++)
            {
                if (!p.BandOn[b])
                    continue;
                BiquadCoeffs bc = _coeffs[b];
                // These are the same state slots Process uses, so alternating the two calls on one
                // instance continues the same filter state.
                int zi = b * _maxChannels + c;
                double z1 = _z1[zi], z2 = _z2[zi];
                for (int i = 0; i < frames; i++)
                {
                    int k = i * channels + c;
                    double x = interleaved[k];
                    double y = bc.B0 * x + z1;
                    z1 = bc.B1 * x - bc.A1 * y + z2;
                    z2 = bc.B2 * x - bc.A2 * y;
                    interleaved[k] = (float)y;
                }

                _z1[zi] = z1;
                _z2[zi] = z2;
            }
        }

        // Compressor: peak detector across ALL channels in the frame,
        // ONE shared gain (no image shift).
        if (p.Comp)
        {
            double env = _envDb, blockMinGr = 0;
            for (int i = 0; i < frames; i++)
            {
                double lvl = 0;
                int baseI = i * channels;
                // There is no channel mask here. Every channel below the cap feeds the detector
                // and receives the shared gain.
                for (int c = 0; c < ch; c++)
                {
                    double v = interleaved[baseI + c];
                    double av = v < 0 ? -v : v;
                    if (av > lvl)
                        lvl = av;
                }

                double levelDb = 20 * Math.Log10(lvl + 1e-10);
                double over = levelDb - p.ThresholdDb;
                double grDb = over > 0 ? over * (1.0 - p.InvRatio) : 0;

                env += (grDb - env) * (grDb > env ? _attCoef : _relCoef);
                if (env > blockMinGr)
                    blockMinGr = env;

                double outGain = p.MakeupLin * Math.Pow(10, -env / 20);
                for (int c = 0; c < ch; c++)
                    interleaved[baseI + c] = (float)(interleaved[baseI + c] * outGain);
            }

            _envDb = env;
            FoldGainReduction(blockMinGr);
        }
        else if (_envDb != 0)
        {
            _envDb = 0;
            FoldGainReduction(0);
        }
    }

    private void FoldGainReduction(double blockMaxDb)
    {
        // The current value is overwritten every block. The hold below keeps the largest value
        // until ReadGainReductionDb resets it.
        Volatile.Write(ref _currentGrDb, (float)blockMaxDb);

        // Relaxed fold: a lost max here only affects the meter.
        float cur = BitConverter.Int32BitsToSingle(_grHoldBits);
        // The hold starts at bits 0, which is 0.0f, so only positive reductions raise it.
        if ((float)blockMaxDb > cur)
            Interlocked.Exchange(ref _grHoldBits, BitConverter.SingleToInt32Bits((float)blockMaxDb));
    }

    /// <summary>
    /// <paramref name="p"/> is captured by reference, not copied. Later
    /// swaps publish a NEW Snapshot object, so the cache key is object
    /// identity plus rate. Coefficient design is therefore paid once per
    /// snapshot and rate, never per buffer. Consuming thread only.
    /// </summary>
    private void Rebind(Snapshot p, int sampleRate)
    {
        for (int i = 0; i < p.BandCount; i++)
            _coeffs[i] = BiquadCoeffs.Design(p.BandType[i], p.BandFreq[i], p.BandGain[i], p.BandQ[i], sampleRate);

        // This is a one-pole coefficient for a time constant in samples. For example, 10 ms at 48
        // kHz is 480 samples and gives about 0.00208, while 200 ms release gives about 0.000104.
        // The Max guards keep the divisor positive.
        _attCoef = 1.0 - Math.Exp(-1.0 / (Math.Max(0.1, p.AttackMs) * 0.001 * sampleRate));
        _relCoef = 1.0 - Math.Exp(-1.0 / (Math.Max(1.0, p.ReleaseMs) * 0.001 * sampleRate));

        // The cache key is set last, after every coefficient is in place.
        _coeffFor = p;
        _coeffRate = sampleRate;
    }
}

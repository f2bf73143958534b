using System;

namespace Airlock.Engine;

public sealed class LoudnessProcessor
{
    public const double MaxGainSlewDbPerSec = 1.0;
    private readonly int _sampleRate;
    private readonly int _channels;
    private readonly double _targetLufs;
    private readonly double _ceilingDb;
    private readonly LoudnessMeter _meter;
    private readonly LoudnessMeter _outputMeter;
    private double _gainDb;
    private long _framesSinceReading;
    private readonly double[] _lookahead; // interleaved ring, _lookaheadFrames × channels
    private readonly double[] _gainReductionEnv;
    private readonly int _lookaheadFrames;
    private int _laWrite;
    private double _limiterEnv = 1.0;

    public LoudnessProcessor(int sampleRate, int channels, double targetLufs = -23, double ceilingDb = -2)
    {
        _sampleRate = sampleRate;
        _channels = channels;
        _targetLufs = targetLufs;
        _ceilingDb = ceilingDb;
        _meter = new LoudnessMeter(sampleRate, channels);
        _outputMeter = new LoudnessMeter(sampleRate, channels);
        // 2 ms lookahead.
        _lookaheadFrames = Math.Max(1, sampleRate / 500);
        // At 48 kHz the lookahead is 96 frames. The Max(1, …) keeps it at least one, so the modulo
        // on _laWrite never divides by zero.
        _lookahead = new double[_lookaheadFrames * channels];
        _gainReductionEnv = new double[_lookaheadFrames];
    }

    /// <summary>Fixed processing delay the caller must align for.</summary>
    public int LatencyFrames => _lookaheadFrames;
    public double LatencySeconds => _lookaheadFrames / (double)_sampleRate;

    public double CurrentGainDb => _gainDb;
    public double IntegratedLufs => _outputMeter.IntegratedLufs();
    public double ShortTermLufs => _outputMeter.ShortTermLufs();
    public double TruePeakDb => _outputMeter.TruePeakDb;
    public double InputIntegratedLufs => _meter.IntegratedLufs();
    public double LastGainReductionDb { get; private set; }

    public void Process(Span<float> interleaved)
    {
        // Any trailing samples short of a whole frame are ignored.
        var frames = interleaved.Length / _channels;
        var measured = _meter.Process(interleaved);
        _framesSinceReading += frames;
        // With no reading, or a −∞ one, the gain stays where it is, so silence never pushes it up.
        if (measured is { } m && !double.IsNegativeInfinity(m))
        {
            // m is measured before gain, so m + _gainDb is the loudness now leaving and desired is
            // the remaining error.
            var desired = _targetLufs - (m + _gainDb);
            // Slew limit: a reading comes once per 100 ms hop, and may move the gain by at most
            // 1 dB per second of audio since the last one (0.1 dB a hop). The total is then held
            // to ±24 dB.
            var maxStep = MaxGainSlewDbPerSec * _framesSinceReading / _sampleRate;
            _gainDb += Math.Clamp(desired, -maxStep, maxStep);
            _gainDb = Math.Clamp(_gainDb, -24, 24);
        }
        if (measured is not null) _framesSinceReading = 0;

        // Lookahead limiter: each output sample is delayed by _lookaheadFrames, while the
        // envelope is computed from the incoming frame and applied to the delayed one.
        var linearGain = Math.Pow(10.0, _gainDb / 20.0);
        var peakLimit = Math.Pow(10.0, _ceilingDb / 20.0);
        double maxReduction = 0;
        for (var frame = 0; frame < frames; frame++)
        {
            double worstThisFrame = 0;
            for (var channel = 0; channel < _channels; channel++)
            {
                var sample = interleaved[frame * _channels + channel] * linearGain;
                worstThisFrame = Math.Max(worstThisFrame, Math.Abs(sample));
            }
            // envelope decays immediately (reacts to each new worst-case), recovers slowly
            // toward unity so genuine headroom isn't permanently wasted after one spike
            var targetEnv = worstThisFrame > peakLimit ? peakLimit / worstThisFrame : 1.0;
            if (targetEnv < _limiterEnv) _limiterEnv = targetEnv;
            else _limiterEnv += (targetEnv - _limiterEnv) * ReleaseCoef(1);

            var slot = _laWrite;
            for (var channel = 0; channel < _channels; channel++)
            {
                var delaySlot = slot * _channels + channel;
                var delayed = _lookahead[delaySlot];
                // The ring holds samples with gain applied. The sample leaving is the one stored
                // _lookaheadFrames frames ago, so the first LatencyFrames outputs are zeros from
                // the fresh ring.
                _lookahead[delaySlot] = interleaved[frame * _channels + channel] * linearGain;
                interleaved[frame * _channels + channel] = (float)(delayed * _limiterEnv);
            }
            _laWrite = (_laWrite + 1) % _lookaheadFrames;
            maxReduction = Math.Max(maxReduction, 1.0 - _limiterEnv);
        }

        // The block's deepest envelope is converted to dB: 0.5 gives ≈6.02 dB. The 1e-6 floor caps
        // the figure at 120 dB.
        LastGainReductionDb = maxReduction > 0
            ? -20 * Math.Log10(Math.Max(1e-6, 1.0 - maxReduction)) : 0;

        // measure what actually leaves, including the limiter's own contribution,
        // which the input-side meter can't know
        _outputMeter.Process(interleaved);
    }

    // One-pole release step toward unity, with a ~100 ms time constant.
    private double ReleaseCoef(int frames)
    {
        var releaseTimeConstantFrames = _sampleRate * 0.1;
        return Math.Min(1.0, frames / releaseTimeConstantFrames);
    }
}

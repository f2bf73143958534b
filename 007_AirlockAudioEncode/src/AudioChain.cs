using Airlock.Engine;

namespace Airlock.AudioEncode;

/// <summary>
/// The encode-side audio chain every ring block runs through before fan-out, in place over the
/// interleaved source audio: the processing block (gain / EQ / compressor, see
/// <see cref="AudioProcessor"/>), then loudness normalisation with its true-peak limiter when
/// enabled, then the licence watermark (<see cref="WatermarkTone"/>) when the encoder is not seated.
/// </summary>
public sealed class AudioChain
{
    private readonly int _sampleRate;
    private readonly int _channels;
    private readonly AudioProcessor _processor;
    private readonly LoudnessProcessor? _loudness;
    private readonly WatermarkTone? _watermark;

    public AudioChain(AudioEncoderConfig config, int maxBlockFrames)
    {
        _sampleRate = config.SourceSampleRate;
        _channels = config.SourceChannels;
        _processor = new AudioProcessor(_channels);
        _processor.Configure(config.AudioProcessing);
        if (config.LoudnessEnabled)
            _loudness = new LoudnessProcessor(_sampleRate, _channels, config.TargetLufs, config.TruePeakCeilingDb);
        if (config.Watermarked)
            _watermark = new WatermarkTone(_sampleRate, _channels, maxBlockFrames, 0x41454E43u /* ASCII "AENC" */);
    }

    public bool Watermarked => _watermark is not null;

    public bool LoudnessEnabled => _loudness is not null;

    /// <summary>Output integrated loudness; null while disabled or before a gated reading.</summary>
    public double? IntegratedLufs =>
        _loudness is { } l && !double.IsInfinity(l.IntegratedLufs) && !double.IsNaN(l.IntegratedLufs) ? l.IntegratedLufs : null;

    /// <summary>The loudness limiter's latest gain reduction, 0 when disabled.</summary>
    public double GainReductionDb => _loudness?.LastGainReductionDb ?? 0;

    /// <summary>The processing block's compressor gain reduction, 0 when idle.</summary>
    public double ProcessorGainReductionDb => _processor.Active ? _processor.CurrentGainReductionDb : 0;

    /// <summary>Apply new processing settings live (a control-ring record).</summary>
    public void Configure(AudioProcessingSettings? settings) => _processor.Configure(settings);

    /// <summary>In place over the first <paramref name="frames"/> frames.</summary>
    public void Process(Span<float> interleaved, int frames)
    {
        var block = interleaved[..(frames * _channels)];
        _processor.ProcessInterleaved(block, _channels, frames, _sampleRate);
        _loudness?.Process(block);
        _watermark?.Apply(block, frames);
    }
}

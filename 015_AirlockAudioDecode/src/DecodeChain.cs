using Airlock.Engine;

namespace Airlock.AudioDecode;

/// <summary>
/// The decode-side audio chain shared by airlock-decode and the
/// io-backend bridge: the interleaved PCM is processed for the
/// configured output characteristics (high-pass / consumer limiter /
/// dither — see <see cref="AudioProcessor"/>), then the transparent
/// trigger watermark (a kit-seeded high-frequency pulse every few
/// seconds — the prober's loopback cross-validation anchor; see
/// <see cref="WatermarkTone"/>) overwrites slot 0 only, which an
/// identity processor passes through bit-exactly. Invariant capture
/// (prober, no config) runs neither and stays bit-exact.
/// </summary>
public sealed class DecodeChain
{
    private readonly int _sampleRate;
    private readonly int _channels;
    private readonly AudioProcessor _processor;
    private readonly WatermarkTone? _watermark;

    public DecodeChain(AudioDecoderConfig config, int maxBlockFrames)
    {
        _sampleRate = config.SampleRate;
        _channels = config.Channels;
        // The channel count is fixed here. Process assumes this same interleaved layout on every
        // call.
        _processor = new AudioProcessor(_channels);
        _processor.Configure(config.AudioProcessing);
        if (config.Watermarked)
            _watermark = new WatermarkTone(_sampleRate, _channels,
                maxBlockFrames, 0x41495254u /* ASCII "AIRT" */);
    }

    /// <summary>Any output-chain stage currently audible.</summary>
    public bool ProcessingActive => _processor.Active;

    /// <summary>Present when the kit seeded a watermark trigger.</summary>
    public bool Watermarked => _watermark is not null;

    /// <summary>
    /// Current consumer-limiter (+ soft-clip) attenuation in dB, 0 when
    /// the output chain is idle — read at the metrics tick for
    /// monitoring folds; independent of whether metric lines emit.
    /// </summary>
    public double ProcessorGainReductionDb =>
        _processor.Active ? _processor.CurrentGainReductionDb : 0;

    /// <summary>Apply new output-chain settings (idle settings bypass).</summary>
    public void Configure(AudioProcessingSettings settings) =>
        _processor.Configure(settings);

    /// <summary>In-place over the first <paramref name="frames"/> frames.</summary>
    public void Process(Span<float> interleaved, int frames)
    {
        // The slice throws if frames exceeds the span. For example, 480 stereo frames take 960
        // samples.
        var block = interleaved[..(frames * _channels)];
        _processor.ProcessInterleaved(block, _channels, frames, _sampleRate);
        // After the processor: the limiter/dither must not smear the
        // tone the prober correlates against, and the identity processor
        // that passes every other sample through untouched never
        // disturbs these slot-0 values.
        _watermark?.Apply(block, frames);
    }
}

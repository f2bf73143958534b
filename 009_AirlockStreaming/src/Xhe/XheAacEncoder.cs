using Airlock.Streaming.Aac;
using NAudio.Wave;

namespace Airlock.Streaming.Xhe;

/// <summary>
/// The xHE-AAC (USAC, object type 42) rendition's encoder. Its rate and bitrate tables and its
/// access-unit length serve the HLS packager's segment arithmetic. Encoding needs an xHE-AAC
/// encoder library; libfdk-aac (the AAC encoder used here) decodes USAC but does not encode it,
/// and no such library is installed, so constructing an encoder throws.
/// </summary>
public sealed class XheAacEncoder : IAudioEncoder
{
    /// <summary>Sample rates the xHE-AAC rendition accepts.</summary>
    public static readonly IReadOnlyList<int> AllowedSampleRates = [44100, 48000];

    /// <summary>Allowed bitrates in kbit/s for a sample rate (empty for other rates).</summary>
    public static IReadOnlyList<int> AllowedBitrates(int sampleRate)
        => AllowedSampleRates.Contains(sampleRate) ? [12, 16, 20, 24, 32, 48, 64, 96, 128] : [];

    /// <summary>PCM samples per channel in one access unit (USAC with SBR: 2048).</summary>
    public static int AuSamples(int sampleRate) => 2048;

    public XheAacEncoder(int bitrateKbps, double targetLufs)
    {
        throw new NotSupportedException("xHE-AAC encoding needs an xHE-AAC encoder library, and none is installed");
    }

    /// <summary>Samples between random access points.</summary>
    public int RapIntervalSamples { get; set; }

    public byte[] AudioSpecificConfig => [];

    public int BitRate => 0;

    public int FrameSize => 0;

    public void Init(IWaveProvider waveProvider) => throw new NotSupportedException();

    public byte[] EncodeFrame(ref int encodedSize, ref int bytesConsumed, bool primeSegment = false) => throw new NotSupportedException();

    public void Dispose() { }
}

namespace Airlock.Streaming.Rtp;

/// <summary>
/// The sending leg's codec: encodes one frame of interleaved 16-bit PCM into one coded frame.
/// </summary>
public interface IRtpFrameEncoder : IDisposable
{
    int SampleRate { get; }
    int Channels { get; }
    /// <summary>Samples per channel in one frame.</summary>
    int FrameSamples { get; }
    /// <summary>Upper bound on one coded frame's bytes.</summary>
    int MaxFrameBytes { get; }
    /// <summary>Encodes FrameSamples × Channels values into dst; 0 when nothing was produced.</summary>
    int Encode(ReadOnlySpan<short> interleavedPcm, Span<byte> dst);
}

namespace Airlock.Streaming.Rtp;

/// <summary>
/// The receiving leg's codec: decodes one coded frame into interleaved float PCM.
/// </summary>
public interface IRtpFrameDecoder : IDisposable
{
    int SampleRate { get; }
    int Channels { get; }
    /// <summary>Samples per channel one frame decodes to.</summary>
    int FrameSamples { get; }
    /// <summary>Decodes a frame (empty = lost) and returns samples per channel written.</summary>
    int Decode(ReadOnlySpan<byte> frame, Span<float> interleavedPcm);
    /// <summary>Whether <see cref="DecodeRecovery"/> can rebuild a lost frame from the next one.</summary>
    bool SupportsRecoveryDecode { get; }
    int DecodeRecovery(ReadOnlySpan<byte> nextFrame, Span<float> interleavedPcm);
}

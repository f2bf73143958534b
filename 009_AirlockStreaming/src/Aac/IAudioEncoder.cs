using NAudio.Wave;

namespace Airlock.Streaming.Aac;

/// <summary>
/// A compressed-audio encoder that pulls 16-bit PCM from a source provider and hands back
/// encoded bytes a frame (or a byte count) at a time.
/// </summary>
public interface IAudioEncoder : IDisposable
{
    /// <summary>Encoded bit rate in bit/s.</summary>
    int BitRate { get; }

    /// <summary>PCM bytes of one encoder frame.</summary>
    int FrameSize { get; }

    void Init(IWaveProvider waveProvider);

    /// <summary>Encodes at most one frame; encodedSize is 0 while input is only buffered.</summary>
    byte[] EncodeFrame(ref int encodedSize, ref int bytesConsumed, bool primeSegment = false);
}

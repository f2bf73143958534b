namespace Airlock.Streaming.Rtp;

/// <summary>
/// An RTP payload format: how one encoded frame is split into packet payloads, and the
/// depacketizer that joins them again.
/// </summary>
public interface IRtpPayloadFormat
{
    string Name { get; }
    int DefaultPayloadType { get; }
    /// <summary>RTP timestamp clock rate for a stream at <paramref name="sampleRate"/>.</summary>
    int TimestampClockRate(int sampleRate);
    /// <summary>Packets one frame of <paramref name="frameBytes"/> needs.</summary>
    int PacketCount(int frameBytes, int maxPayloadBytes);
    /// <summary>Writes packet <paramref name="index"/> of the frame into dst and returns its length.</summary>
    int WritePacket(ReadOnlySpan<byte> frame, int index, int maxPayloadBytes, Span<byte> dst, out bool marker);
    IRtpDepacketizer CreateDepacketizer();
}

/// <summary>
/// Rebuilds encoded frames from RTP payloads, handing each complete frame to the sink.
/// </summary>
public interface IRtpDepacketizer
{
    /// <summary>Takes one payload; true when it was accepted.</summary>
    bool Push(ReadOnlySpan<byte> payload, bool marker, uint timestamp, RtpFrameSink sink);
    /// <summary>Drops any partly assembled frame.</summary>
    void Reset();
}

/// <summary>Receives one complete encoded frame; the span is only valid for the call.</summary>
public delegate void RtpFrameSink(ReadOnlySpan<byte> frame);

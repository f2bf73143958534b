namespace Airlock.Streaming.Rtp;

/// <summary>
/// Takes complete RTP datagrams (header included). The span is only valid for the call.
/// </summary>
public interface IRtpPacketSink
{
    void Send(ReadOnlySpan<byte> datagram);
}

using System.Buffers.Binary;

namespace Airlock.Streaming.Rtp;

/// <summary>
/// RFC 3550 section 5.1 fixed header serialization. Payload type / marker /
/// SSRC placement is kept confined here so no payload format has to know
/// about it.
/// </summary>
public static class RtpHeader
{
    /// <summary>Size of the RTP fixed header (no CSRC list, no padding, no
    /// extension - this encoder never emits any of those).</summary>
    public const int Bytes = 12;
    public const byte Version = 2;

    public static void Write(Span<byte> dst, byte payloadType, bool marker,
        ushort sequence, uint timestamp, uint ssrc)
    {
        // The version sits in the top two bits: 2 << 6 = 0x80.
        dst[0] = Version << 6;   // V=2, P=0, X=0, CC=0
        // The payload type is masked to 7 bits so it cannot set the marker bit.
        dst[1] = (byte)((marker ? 0x80 : 0x00) | (payloadType & 0x7F));
        BinaryPrimitives.WriteUInt16BigEndian(dst[2..], sequence);
        BinaryPrimitives.WriteUInt32BigEndian(dst[4..], timestamp);
        BinaryPrimitives.WriteUInt32BigEndian(dst[8..], ssrc);
    }

    /// <summary>
    /// Parse just enough of an RTP packet to route it and hand back the
    /// payload window: CSRC list, RFC 3550's header extension and trailing
    /// padding are all accounted for.
    /// </summary>
    /// <remarks>
    /// <paramref name="payloadOffset"/>/<paramref name="payloadLength"/> index
    /// into <paramref name="datagram"/> itself, not into the returned
    /// <paramref name="header"/>.
    /// </remarks>
    public static bool TryParse(ReadOnlySpan<byte> datagram,
        out RtpPacketHeader header, out int payloadOffset, out int payloadLength)
    {
        header = default;
        payloadOffset = 0;
        payloadLength = 0;
        if (datagram.Length < Bytes) return false;
        if (datagram[0] >> 6 != Version) return false;
        // CC is the low 4 bits, so there are at most 15 CSRCs (60 bytes).
        int csrcCount = datagram[0] & 0x0F;
        bool hasExtension = (datagram[0] & 0x10) != 0;
        bool hasPadding = (datagram[0] & 0x20) != 0;

        int offset = Bytes + (csrcCount * 4);
        if (datagram.Length < offset) return false;
        if (hasExtension)
        {
            if (datagram.Length < offset + 4) return false;
            // RFC 3550 5.3.1: a 16-bit "defined by profile" field, then a
            // 16-bit count of 32-bit words of extension data that follows.
            var extenWords = BinaryPrimitives.ReadUInt16BigEndian(datagram[(offset + 2)..]);
            // The length excludes the 4-byte extension header. Example: 2 words skip 4 + 8 = 12
            // bytes.
            offset += 4 + (extenWords * 4);
            if (datagram.Length < offset) return false;
        }

        int payloadEnd = datagram.Length;
        if (hasPadding)
        {
            // The last byte counts the padding including itself, so 0 is invalid.
            byte padBytes = datagram[^1];
            // Padding may not reach back into the header, CSRCs or extension.
            if (padBytes == 0 || payloadEnd - padBytes < offset) return false;
            payloadEnd -= padBytes;
        }

        byte pt = (byte)(datagram[1] & 0x7F);
        bool marker = (datagram[1] & 0x80) != 0;
        var seq = BinaryPrimitives.ReadUInt16BigEndian(datagram[2..]);
        var ts = BinaryPrimitives.ReadUInt32BigEndian(datagram[4..]);
        var ssrc = BinaryPrimitives.ReadUInt32BigEndian(datagram[8..]);
        header = new RtpPacketHeader(pt, marker, seq, ts, ssrc);
        payloadOffset = offset;
        // The window excludes trailing padding.
        payloadLength = payloadEnd - offset;
        return true;
    }
}

/// <summary>The fixed-header fields a receiver needs - never a full RFC 3550
/// parse, <see cref="RtpHeader.TryParse"/> discards CSRC/extension/padding
/// itself and reports only a payload window.</summary>
public readonly record struct RtpPacketHeader(
    byte PayloadType, bool Marker, ushort Sequence, uint Timestamp, uint Ssrc);

/// <summary>Sequence-number arithmetic for the uint16 wrap (RFC 3550
/// appendix A.1): comparing or differencing sequence numbers goes through
/// here instead of open-coding an int-cast expression.</summary>
public static class RtpSeq
{
    /// <summary>Signed distance from <paramref name="b"/> to
    /// <paramref name="a"/>, correct across the wrap.</summary>
    public static int Diff(ushort a, ushort b) => (short)unchecked(a - b);

    /// <summary>
    /// Equal numbers are not newer. At exactly 32768 apart, Diff is -32768 both ways, so neither is
    /// newer.
    /// </summary>
    public static bool Newer(ushort a, ushort b) => Diff(a, b) > 0;
}

namespace Airlock.Streaming.Rtp;

/// <summary>
/// RFC 7587. An Opus frame is one packet and the payload is the frame itself -
/// there is no extra payload header. A frame larger than the payload budget is
/// rejected rather than fragmented.
/// </summary>
public sealed class OpusPayloadFormat : IRtpPayloadFormat
{
    public static readonly OpusPayloadFormat Instance = new();

    public string Name => "opus";
    /// <remarks>Dynamic range (96-127), not RFC 3551's static table.</remarks>
    public int DefaultPayloadType => 96;
    /// <remarks>48 kHz regardless of the (configurable) sample rate, RFC 7587
    /// 4.1.</remarks>
    public int TimestampClockRate(int sampleRate) => 48000;

    public int PacketCount(int frameBytes, int maxPayloadBytes)
    {
        // The exception propagates out of RtpPackager.Write when an encoder produces an oversized
        // frame.
        if (frameBytes > maxPayloadBytes)
            throw new ArgumentException(
                $"Opus frame of {frameBytes} B exceeds the {maxPayloadBytes} B payload budget");
        return 1;
    }

    public int WritePacket(ReadOnlySpan<byte> frame, int index, int maxPayloadBytes,
        Span<byte> dst, out bool marker)
    {
        if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
        // dst must hold frame.Length bytes, which the PacketCount check guarantees when called
        // through the packager.
        frame.CopyTo(dst);
        marker = false;
        return frame.Length;
    }

    public IRtpDepacketizer CreateDepacketizer() => new Depacketizer();

    private sealed class Depacketizer : IRtpDepacketizer
    {
        public bool Push(ReadOnlySpan<byte> payload, bool marker, uint timestamp, RtpFrameSink sink)
        {
            // An empty payload yields no frame.
            if (payload.IsEmpty) return false;
            sink(payload);
            return true;
        }

        /// <remarks>Nothing to discard, one packet, one frame.</remarks>
        public void Reset() { }
    }
}

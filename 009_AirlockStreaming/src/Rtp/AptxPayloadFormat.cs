namespace Airlock.Streaming.Rtp;

// APT / aptX Classic raw RTP: each packet carries one or more whole 4-byte APT codewords,
// directly at payload start (no framing headers), so this is trivially frame-aligned.
public sealed class AptxPayloadFormat : IRtpPayloadFormat {
    public static readonly AptxPayloadFormat Instance = new();

    public string Name => "aptx";
    public int DefaultPayloadType => 98;   // dynamic range (96-127)

    public int TimestampClockRate(int sampleRate) => sampleRate;

    public int PacketCount(int frameBytes, int maxPayloadBytes) {
        // A block is never split, so it must fit one payload.
        if (frameBytes > maxPayloadBytes)
            throw new ArgumentException($"aptX block of {frameBytes} B exceeds the {maxPayloadBytes} B payload budget");
        return 1;
    }

    public int WritePacket(ReadOnlySpan<byte> frame, int index, int maxPayloadBytes, Span<byte> dst, out bool marker) {
        if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
        frame.CopyTo(dst);
        marker = false;
        return frame.Length;
    }

    public IRtpDepacketizer CreateDepacketizer() => new Depacketizer();

    private sealed class Depacketizer : IRtpDepacketizer {
        public bool Push(ReadOnlySpan<byte> payload, bool marker, uint timestamp, RtpFrameSink sink) {
            // Only whole 4-byte codewords are accepted; empty payloads are rejected.
            if (payload.IsEmpty || (payload.Length & 3) != 0) return false;
            sink(payload);
            return true;
        }

        /// <summary>
        /// The depacketizer holds no state between packets.
        /// </summary>
        public void Reset() { }
    }
}

/*
 * Packs AAC access units into RFC 3640 RTP payloads and unpacks them again. Each packet starts
 * with a 16-bit AU-headers-length and then one 16-bit AU header holding the whole AU size. An AU
 * larger than the per-packet budget is split across several packets. The sender calls PacketCount,
 * then WritePacket once for each index from zero, and the last fragment sets the marker. The
 * nested depacketizer hands whole AUs to the sink. It rebuilds fragments in a reused buffer,
 * matched by AU size and RTP timestamp, and splits packets that carry several AUs.
 */
using System.Buffers.Binary;

namespace Airlock.Streaming.Rtp;

// RFC 3640 AAC-hbr (sizeLength 13, indexLength 3, indexDeltaLength 3).
// One AU per packet; large AUs (above typical MTU) are fragmented over multiple packets.
public sealed class AacHbrPayloadFormat : IRtpPayloadFormat {
    public static readonly AacHbrPayloadFormat Instance = new();

    public string Name => "aac";
    public int DefaultPayloadType => 97;   // dynamic range (96-127)

    public int TimestampClockRate(int sampleRate) => sampleRate;

    private const int AuHeadersLengthBytes = 2;
    private const int AuHeaderBytes = 2;
    private const int MaxAuBytes = (1 << 13) - 1;  // 13-bit AU-size field

    /// <summary>
    /// Four header bytes come off every packet, so a 1400-byte payload limit leaves 1396 bytes for
    /// AU data.
    /// </summary>
    private static int Budget(int maxPayloadBytes) => maxPayloadBytes - AuHeadersLengthBytes - AuHeaderBytes;

    public int PacketCount(int frameBytes, int maxPayloadBytes) {
        if (frameBytes > MaxAuBytes)
            throw new ArgumentException($"AAC AU of {frameBytes} B exceeds the 13-bit AU-size field");
        // This is ceiling division: a 3000-byte AU with budget 1396 gives (3000+1395)/1396 = 3
        // packets. Max makes an empty AU still take one packet.
        return Math.Max(1, (frameBytes + Budget(maxPayloadBytes) - 1) / Budget(maxPayloadBytes));
    }

    public int WritePacket(ReadOnlySpan<byte> frame, int index, int maxPayloadBytes, Span<byte> dst, out bool marker) {
        int budget = Budget(maxPayloadBytes);
        int off = index * budget;
        int chunk = Math.Min(budget, frame.Length - off);
        if (chunk <= 0) throw new ArgumentOutOfRangeException(nameof(index));
        BinaryPrimitives.WriteUInt16BigEndian(dst, (ushort)(AuHeaderBytes * 8));            // AU-headers-length = 16 bits
        // Every fragment declares the full AU size, not its own chunk size, and the shift leaves
        // the 3 index bits zero. The 8191 cap in PacketCount keeps the shifted value within 16
        // bits.
        BinaryPrimitives.WriteUInt16BigEndian(dst[AuHeadersLengthBytes..], (ushort)(frame.Length << 3)); // AU-size(13) + index(3) = 0
        frame.Slice(off, chunk).CopyTo(dst[(AuHeadersLengthBytes + AuHeaderBytes)..]);
        marker = off + chunk == frame.Length;
        return AuHeadersLengthBytes + AuHeaderBytes + chunk;
    }

    public IRtpDepacketizer CreateDepacketizer() => new Depacketizer();

    private sealed class Depacketizer : IRtpDepacketizer {
        private byte[] _fragment = [];
        private int _fragmentFill;
        private int _expectedAuBytes;
        private uint _fragmentTimestamp;

        public bool Push(ReadOnlySpan<byte> payload, bool marker, uint timestamp, RtpFrameSink sink) {
            if (payload.Length < AuHeadersLengthBytes + AuHeaderBytes) return false;
            ushort lenBits = BinaryPrimitives.ReadUInt16BigEndian(payload);
            // The length must be a whole, non-zero number of 16-bit AU headers.
            if (lenBits < AuHeaderBytes * 8 || lenBits % (AuHeaderBytes * 8) != 0) return false;
            int auCount = lenBits / (AuHeaderBytes * 8);
            int headersEnd = AuHeadersLengthBytes + auCount * AuHeaderBytes;
            if (payload.Length < headersEnd) return false;

            if (auCount == 1) {
                ushort h0 = BinaryPrimitives.ReadUInt16BigEndian(payload[AuHeadersLengthBytes..]);
                int auSize = h0 >> 3;
                var body = payload[headersEnd..];
                // The single-packet shortcut is taken only when no fragment is in progress.
                if (body.Length >= auSize && marker && _fragmentFill == 0) {
                    sink(body[..auSize]);  // whole AU in one packet
                    return true;
                }
                // If the declared size or timestamp differs from the AU being rebuilt, the partial
                // data is thrown away and this packet starts a new AU.
                if (_fragmentFill > 0 && (auSize != _expectedAuBytes || timestamp != _fragmentTimestamp)) {
                    // sync lost: drop stale fragment
                    ResetState();
                }
                if (_fragmentFill == 0) {
                    _expectedAuBytes = auSize;
                    _fragmentTimestamp = timestamp;
                    if (_fragment.Length < auSize) _fragment = new byte[auSize];
                }
                // Body bytes past the declared AU size are ignored.
                int take = Math.Min(body.Length, _expectedAuBytes - _fragmentFill);
                body[..take].CopyTo(_fragment.AsSpan(_fragmentFill));
                _fragmentFill += take;
                // The marker closes the AU. It goes to the sink only if exactly full, and state is
                // cleared either way, so a short AU returns false.
                if (marker) {
                    bool ok = _fragmentFill == _expectedAuBytes;
                    if (ok) sink(_fragment.AsSpan(0, _expectedAuBytes));
                    ResetState();
                    return ok;
                }
                return true;
            }

            // AUs earlier in this packet are already delivered when a later one overruns and false
            // is returned.
            ResetState();  // interleaved fragmentation (auCount > 1) not supported
            int off = headersEnd;
            for (int i = 0; i < auCount; i++) {
                ushort h = BinaryPrimitives.ReadUInt16BigEndian(payload[(AuHeadersLengthBytes + i * AuHeaderBytes)..]);
                int auSize = h >> 3;
                if (off + auSize > payload.Length) return false;
                sink(payload.Slice(off, auSize));
                off += auSize;
            }
            return true;
        }

        public void Reset() => ResetState();

        private void ResetState() { _fragmentFill = 0; _expectedAuBytes = 0; }
    }
}

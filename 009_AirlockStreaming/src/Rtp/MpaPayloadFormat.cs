using System;
using System.Buffers.Binary;

namespace Airlock.Streaming.Rtp;

/// <summary>
/// RFC 2250 MPEG audio payload. Each packet carries a 4-byte header (MBZ,
/// then the fragment's byte offset into the frame) followed by frame bytes.
///
/// One MPEG frame can exceed a datagram, so a big frame rides as several
/// packets split on byte boundaries. All fragments of a frame share its RTP
/// timestamp, and depacketizers glue them back by timestamp + frag_offset.
/// The RTP marker bit is never set.
/// </summary>
public sealed class MpaPayloadFormat : IRtpPayloadFormat
{
    public static readonly MpaPayloadFormat Instance = new();

    public string Name => "mp3";
    public int DefaultPayloadType => 14;   // RFC 3551's static assignment
    /// <summary>
    /// RTP carries MPEG audio on a fixed 90 kHz clock whatever the sample rate, so the argument is
    /// unused.
    /// </summary>
    public int TimestampClockRate(int sampleRate) => 90000;

    private const int HeaderBytes = 4;     // MBZ + frag_offset

    private static int Budget(int maxPayloadBytes) => maxPayloadBytes - HeaderBytes;

    /// <summary>
    /// Ceiling division over the per-packet budget. Example: maxPayloadBytes 1388 leaves 1384 bytes
    /// of audio, so a 2000-byte frame needs 2 packets.
    /// </summary>
    public int PacketCount(int frameBytes, int maxPayloadBytes)
        => Math.Max(1, (frameBytes + Budget(maxPayloadBytes) - 1) / Budget(maxPayloadBytes));

    public int WritePacket(ReadOnlySpan<byte> frame, int index, int maxPayloadBytes,
        Span<byte> dst, out bool marker)
    {
        int budget = Budget(maxPayloadBytes);
        // Fragments are sliced in order at multiples of the budget. Example: budget 1384 puts
        // fragment 1 at byte 1384.
        int offset = index * budget;                    // index = fragment number here
        int take = Math.Min(budget, frame.Length - offset);
        // A non-positive take means index is past the last fragment of this frame.
        if (take <= 0) throw new ArgumentOutOfRangeException(nameof(index));
        BinaryPrimitives.WriteUInt16BigEndian(dst, 0);                   // MBZ
        BinaryPrimitives.WriteUInt16BigEndian(dst[2..], (ushort)offset); // fragment offset
        frame.Slice(offset, take).CopyTo(dst[HeaderBytes..]);
        marker = false;
        return HeaderBytes + take;
    }

    public IRtpDepacketizer CreateDepacketizer() => new Depacketizer();

    private sealed class Depacketizer : IRtpDepacketizer
    {
        // Most frames fit unfragmented and never touch the buffer; only a
        // genuinely fragmented frame borrows this working copy, so allocate
        // lazily rather than pinning 64 KB per idle stream.
        private byte[] _fragment = [];
        private int _fragmentFill;
        private uint _fragmentTimestamp;

        public bool Push(ReadOnlySpan<byte> payload, bool marker, uint timestamp, RtpFrameSink sink)
        {
            // A packet with only the 4-byte header carries no audio and is rejected.
            if (payload.Length <= HeaderBytes) return false;
            ushort fragOffset = BinaryPrimitives.ReadUInt16BigEndian(payload[2..]);
            ReadOnlySpan<byte> audio = payload[HeaderBytes..];
            // Offset 0 starts a new frame, so any partially glued frame is dropped.
            if (fragOffset == 0)
            {
                // A first fragment that already holds a complete frame is delivered straight from
                // the packet, without copying.
                if (IsWholeFrame(audio))
                {
                    ResetState();
                    sink(audio);
                    return true;
                }
                // The buffer is allocated once at 64 KB and kept for every later fragmented frame.
                if (_fragment.Length < 65536) _fragment = new byte[65536];
                audio.CopyTo(_fragment);
                _fragmentFill = audio.Length;
                _fragmentTimestamp = timestamp;
                return true;
            }
            // A continuation is only worth gluing when the in-flight fragment is
            // exactly this frame; anything else is a stale remnant we aren't going
            // to combine with and can throw away.
            if (_fragmentFill == 0 || timestamp != _fragmentTimestamp
                || fragOffset != _fragmentFill || _fragmentFill + audio.Length > _fragment.Length)
            {
                // Clearing the fill drops the partial frame, and later continuations are refused
                // until a new offset-0 fragment arrives.
                ResetState();
                return false;
            }
            audio.CopyTo(_fragment.AsSpan(_fragmentFill));
            _fragmentFill += audio.Length;
            // The frame is complete once the glued bytes reach the length its own header declares;
            // until then, more continuations are awaited.
            if (IsWholeFrame(_fragment.AsSpan(0, _fragmentFill)))
            {
                sink(_fragment.AsSpan(0, _fragmentFill));
                // The fill is cleared after the sink returns, because the sink reads straight from
                // the working buffer.
                ResetState();
            }
            return true;
        }

        private static bool IsWholeFrame(ReadOnlySpan<byte> data)
        {
            int expected = Mp3FrameHeader.FrameLength(data);
            return expected > 0 && data.Length >= expected;
        }

        public void Reset() => ResetState();

        /// <summary>
        /// Only the fill is cleared and the buffer is kept. A fill of 0 means no frame is in
        /// flight.
        /// </summary>
        private void ResetState() => _fragmentFill = 0;
    }
}

/// <summary>
/// MPEG-1 layer III frame header decoding - just enough to find frame
/// boundaries in a byte stream without running a decoder.
/// </summary>
public static class Mp3FrameHeader
{
    private static readonly int[] BitrateKbpsL3 =
        [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0];
    private static readonly int[] SampleRates = [44100, 48000, 32000, 0];

    /// <returns>The whole-frame length in bytes, or 0 when the bytes don't parse as a layer
    /// III header.</returns>
    public static int FrameLength(ReadOnlySpan<byte> frame)
    {
        if (frame.Length < 4) return 0;
        // The 0xFE mask ignores the protection bit, so headers with and without a CRC both match.
        if (frame[0] != 0xFF || (frame[1] & 0xFE) != 0xFA) return 0;   // 0xFF + (MPEG-1, Layer III)
        // The top nibble is the bitrate index. Index 0 and index 15 map to 0 and are rejected
        // below.
        int bitRate = BitrateKbpsL3[frame[2] >> 4];
        int sampleRate = SampleRates[(frame[2] >> 2) & 0x03];
        if (bitRate == 0 || sampleRate == 0) return 0;
        int paddingBit = (frame[2] >> 1) & 0x01;
        // Layer III: 144 * bitrate(bps) / samplerate + padding.
        return 144_000 * bitRate / sampleRate + paddingBit;
    }

    /// <summary>
    /// These read the field without checking the sync word. Spans shorter than 3 bytes yield 0.
    /// </summary>
    public static int SampleRate(ReadOnlySpan<byte> frame)
        => frame.Length < 3 ? 0 : SampleRates[(frame[2] >> 2) & 0x03];

    public static int BitrateKbps(ReadOnlySpan<byte> frame)
        => frame.Length < 3 ? 0 : BitrateKbpsL3[frame[2] >> 4];
}

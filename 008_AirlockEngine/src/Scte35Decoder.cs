/*
 * Decodes an SCTE-35 splice_info_section from raw bytes into a Scte35Section. Decode checks the
 * table id and length, trims the span to the declared section, and records the CRC result without
 * rejecting on mismatch. It then reads the pts_adjustment and command header, and hands the
 * command bytes to TryReadSpliceInsert or TryReadSpliceTime. It ends with ReadSegmentation, which
 * scans the descriptor loop that follows the command. Malformed input is reported through Invalid
 * or a section with IsValid false, and CrcOk is kept where it was computed.
 */
using System.Buffers.Binary;

namespace Airlock.Engine;

public static class Scte35Decoder
{
    public static Scte35Section Decode(ReadOnlySpan<byte> s)
    {
        // 18 bytes is the smallest section: 3 header bytes, 11 preamble bytes ending with the
        // command type, and a 4-byte CRC.
        if (s.Length < 18 || s[0] != Scte35Encoder.TableId)
            return Scte35Section.Invalid;

        // section_length is the low 12 bits of bytes 1–2 and counts bytes after the header; for
        // example 0x30 0x25 gives 0x025 + 3 = 40.
        int total = (BinaryPrimitives.ReadUInt16BigEndian(s[1..]) & 0x0FFF) + 3;
        if (total > s.Length || total < 18) return Scte35Section.Invalid;
        // Trailing bytes past the section are dropped so that ^4 addresses the CRC.
        s = s[..total];

        bool crcOk = Scte35Encoder.Crc32Mpeg2(s[..^4]) == BinaryPrimitives.ReadUInt32BigEndian(s[^4..]);

        // An encrypted section still reports CrcOk.
        if ((s[4] & 0x80) != 0) // encrypted — we can't read the command
            return new Scte35Section(false, crcOk, 0, 0, null, null, null);

        // The 33-bit value takes bit 32 from byte 4's low bit; s[4] = 0x01 with zero bytes 5–8
        // gives 4294967296.
        ulong ptsAdj = ((ulong)(s[4] & 0x01) << 32) | BinaryPrimitives.ReadUInt32BigEndian(s[5..]);
        // The high nibble of byte 11 belongs to the tier. A length of 0xFFF leaves cmd running up
        // to the CRC.
        int cmdLen = ((s[11] & 0x0F) << 8) | s[12];
        byte cmdType = s[13];
        var cmd = s[14..^4];
        if (cmdLen != 0xFFF && cmdLen <= cmd.Length) cmd = cmd[..cmdLen];

        Scte35SpliceInsert? insert = null;
        ulong? ts = null;
        // Other command types stay valid with no insert or time, and their segmentation is still
        // read.
        switch (cmdType)
        {
            case Scte35Encoder.CmdSpliceInsert:
                if (!TryReadSpliceInsert(cmd, out var i)) return new Scte35Section(false, crcOk, cmdType, ptsAdj, null, null, null);
                insert = i;
                break;
            case Scte35Encoder.CmdTimeSignal:
                if (!TryReadSpliceTime(cmd, out ts)) return new Scte35Section(false, crcOk, cmdType, ptsAdj, null, null, null);
                break;
        }

        return new Scte35Section(true, crcOk, cmdType, ptsAdj, insert, ts, ReadSegmentation(s, cmdLen));
    }

    private static bool TryReadSpliceInsert(ReadOnlySpan<byte> b, out Scte35SpliceInsert cmd)
    {
        cmd = default;
        if (b.Length < 5) return false;
        uint eventId = BinaryPrimitives.ReadUInt32BigEndian(b);
        // A cancelled event carries no further fields.
        if ((b[4] & 0x80) != 0) // cancel
        {
            cmd = new(eventId, false, 0, null, false, 0, 0, 0, true);
            return true;
        }
        if (b.Length < 6) return false;
        byte flags = b[5];
        bool outOfNet = (flags & 0x80) != 0, program = (flags & 0x40) != 0,
             durFlag = (flags & 0x20) != 0, immediate = (flags & 0x10) != 0;
        if (!program) return false; // component mode not supported

        var rest = b[6..];
        ulong pts = 0;
        // Without time_specified the splice time is one byte and pts stays 0, the same as an
        // immediate splice.
        if (!immediate) { if (!TryReadSpliceTime(rest, out var v)) return false; pts = v.GetValueOrDefault(); rest = rest[(v.HasValue ? 5 : 1)..]; }
        ulong? dur = null; bool autoRet = false;
        if (durFlag)
        {
            if (rest.Length < 5) return false;
            autoRet = (rest[0] & 0x80) != 0;
            // The top bit of the first byte is auto_return, and its low bit is bit 32 of the
            // duration.
            dur = ((ulong)(rest[0] & 0x01) << 32) | BinaryPrimitives.ReadUInt32BigEndian(rest[1..]);
            rest = rest[5..];
        }
        // The last four bytes are unique_program_id (2), avail_num and avails_expected.
        if (rest.Length < 4) return false;
        cmd = new Scte35SpliceInsert(eventId, outOfNet, pts, dur, autoRet,
            BinaryPrimitives.ReadUInt16BigEndian(rest), rest[2], rest[3], false);
        return true;
    }

    private static bool TryReadSpliceTime(ReadOnlySpan<byte> b, out ulong? pts90k)
    {
        pts90k = null;
        if (b.Length < 1) return false;
        // Returns false only when input is too short; a missing time is a successful null.
        if ((b[0] & 0x80) == 0) return true; // time_specified = 0 → no time
        if (b.Length < 5) return false;
        pts90k = ((ulong)(b[0] & 0x01) << 32) | BinaryPrimitives.ReadUInt32BigEndian(b[1..]);
        return true;
    }

    private static Scte35Segmentation? ReadSegmentation(ReadOnlySpan<byte> section, int cmdLen)
    {
        // With an unknown command length the descriptor loop cannot be located.
        if (cmdLen == 0xFFF) return null;
        int o = 14 + cmdLen;
        var rest = section[..^4];
        if (o + 2 > rest.Length) return null;
        ushort descLoopLen = BinaryPrimitives.ReadUInt16BigEndian(rest[o..]);
        o += 2;
        if (o + descLoopLen > rest.Length) return null;

        var desc = rest.Slice(o, descLoopLen);
        // Returns the first program-level or cancelled CUEI segmentation descriptor; truncation
        // anywhere gives null.
        while (desc.Length >= 2)
        {
            byte tag = desc[0];
            byte dlen = desc[1];
            if (2 + dlen > desc.Length) return null;
            var d = desc.Slice(2, dlen);
            desc = desc[(2 + dlen)..];

            if (tag != 0x02 || d.Length < 9 ||
                BinaryPrimitives.ReadUInt32BigEndian(d) != Scte35Encoder.IdentifierCuei)
                continue;

            uint segId = BinaryPrimitives.ReadUInt32BigEndian(d[4..]);
            if ((d[8] & 0x80) != 0)
                return new Scte35Segmentation(segId, 0, null, 0, 0, 0, Cancel: true);
            if (d.Length < 10) return null;

            byte flags = d[9];
            bool program = (flags & 0x80) != 0, duration = (flags & 0x40) != 0;
            if (!program) continue; // component-level — take the next descriptor

            var p = d[10..];
            ulong? dur = null;
            if (duration)
            {
                if (p.Length < 5) return null;
                // Segmentation duration is 40 bits, using the whole first byte.
                dur = ((ulong)p[0] << 32) | BinaryPrimitives.ReadUInt32BigEndian(p[1..]);
                p = p[5..];
            }
            if (p.Length < 2) return null;
            byte upidType = p[0], upidLen = p[1];
            p = p[2..];
            // The UPID bytes are skipped, then type id, segment_num and segments_expected must
            // remain.
            if (p.Length < upidLen + 3) return null;
            p = p[upidLen..];
            return new Scte35Segmentation(segId, p[0], dur, upidType, p[1], p[2]);
        }
        return null;
    }
}

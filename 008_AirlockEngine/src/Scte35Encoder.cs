using System.Buffers.Binary;
namespace Airlock.Engine;

public static class Scte35Encoder
{
    public const byte TableId = 0xFC;
    public const byte CmdSpliceInsert = 0x05;
    public const byte CmdTimeSignal = 0x06;
    public const byte DescSegmentation = 0x02;
    public const uint IdentifierCuei = 0x43554549;
    /// <summary>
    /// 33-bit PTS clock, which wraps after 2^33 ticks; all time arithmetic is reduced by this mask.
    /// </summary>
    public const ulong PtsMask = (1UL << 33) - 1;
    private const ulong DurationMask = (1UL << 40) - 1;

    /// <summary>(pts + offset) modulo the 33-bit clock</summary>
    public static ulong AddPts(ulong pts90k, long offset90k)
        => unchecked((pts90k & PtsMask) + (ulong)offset90k) & PtsMask;

    // ── PSI section writer ─────────────────────────────────────

    private static int SectionBytes(int cmdLen, int descriptorLoopLen)
        => 14 + cmdLen + 2 + descriptorLoopLen + 4; // 3 hdr + 11 preamble + cmd + loopLen + desc + CRC

    /// <summary>
    /// Writes the fixed 14 bytes and returns the remainder. The caller writes the command body, the
    /// descriptor loop and then the CRC; total must come from SectionBytes.
    /// </summary>
    private static Span<byte> WriteSectionHeader(Span<byte> dest, int total,
        ulong ptsAdjustment90k, ushort tier, int cmdLen, byte cmdType)
    {
        if (dest.Length < total) throw new ArgumentException("Destination too small.", nameof(dest));
        // section_length counts everything after the 3-byte header, CRC included. It must fit 12
        // bits, or it would spill into the 0x3000 flag bits.
        int sectionLength = total - 3;

        // header (3) — syntax 0, private 0, sap_type 11, section_length
        dest[0] = TableId;
        dest = dest[1..];
        BinaryPrimitives.WriteUInt16BigEndian(dest, (ushort)(0x3000 | sectionLength));
        dest = dest[2..];

        // splice_info_section (11): protocol(1), encrypted+pts_adjust_hi(1), pts_adjust_lo(4), cw(1), tier+slen(3)
        dest[0] = 0x00;
        dest = dest[1..];
        // Only the 33rd bit lands in this byte, so the encrypted flag and reserved bits stay 0.
        ulong adj = unchecked(ptsAdjustment90k & PtsMask);
        dest[0] = (byte)(adj >> 32);
        dest = dest[1..];
        BinaryPrimitives.WriteUInt32BigEndian(dest, (uint)(adj & 0xFFFFFFFFUL));
        dest = dest[4..];
        dest[0] = 0x00;
        dest = dest[1..];
        // tier and splice_command_length are 12 bits each, packed together across three bytes.
        dest[0] = (byte)(tier >> 4);
        dest = dest[1..];
        dest[0] = (byte)(((tier & 0x0F) << 4) | (cmdLen >> 8));
        dest = dest[1..];
        dest[0] = (byte)cmdLen;
        dest = dest[1..];
        dest[0] = cmdType;
        dest = dest[1..];
        return dest;
    }

    private static Span<byte> WriteSpliceTime(Span<byte> w, ulong pts90k)
    {
        ulong p = unchecked(pts90k & PtsMask);
        // 0xFE sets time_specified plus the reserved bits; the low bit carries PTS bit 32. For
        // example, PTS 0x100000000 is written as FF 00 00 00 00.
        w[0] = (byte)(0xFE | (byte)(p >> 32));
        BinaryPrimitives.WriteUInt32BigEndian(w[1..], (uint)(p & 0xFFFFFFFFUL));
        return w[5..];
    }

    /// <summary>
    /// Must run last, after every other byte is in place, because the CRC covers all bytes before
    /// the final four.
    /// </summary>
    private static void WriteCrc(Span<byte> dest, int total)
        => BinaryPrimitives.WriteUInt32BigEndian(dest[(total - 4)..], Crc32Mpeg2(dest[..(total - 4)]));

    /// <summary>
    /// Writes a program splice_insert section with an empty descriptor loop into
    /// <paramref name="dest"/> (at most 40 bytes) and returns its length. A SplicePts90k of 0 is
    /// written as an immediate splice, the way <see cref="Scte35Decoder"/> reads it back.
    /// </summary>
    public static int WriteSpliceInsert(in Scte35SpliceInsert cmd, Span<byte> dest)
    {
        bool immediate = cmd.SplicePts90k == 0;
        // event id (4) and cancel byte (1); then flags (1), splice time (5), break duration (5) and
        // unique_program_id + avail_num + avails_expected (4).
        int cmdLen = cmd.Cancel ? 5 : 6 + (immediate ? 0 : 5) + (cmd.BreakDuration90k is null ? 0 : 5) + 4;
        int total = SectionBytes(cmdLen, 0);
        // tier 0xFFF: no tier restriction.
        var w = WriteSectionHeader(dest, total, 0, 0xFFF, cmdLen, CmdSpliceInsert);
        BinaryPrimitives.WriteUInt32BigEndian(w, cmd.SpliceEventId);
        // splice_event_cancel_indicator, then 7 reserved bits.
        w[4] = (byte)(cmd.Cancel ? 0xFF : 0x7F);
        w = w[5..];
        if (!cmd.Cancel)
        {
            // out_of_network, program_splice (always), duration, immediate, then 4 reserved bits.
            w[0] = (byte)((cmd.OutOfNetwork ? 0x80 : 0) | 0x40 | (cmd.BreakDuration90k is null ? 0 : 0x20) | (immediate ? 0x10 : 0) | 0x0F);
            w = w[1..];
            if (!immediate) w = WriteSpliceTime(w, cmd.SplicePts90k);
            if (cmd.BreakDuration90k is { } duration)
            {
                // auto_return, 6 reserved bits, then the 33-bit duration.
                ulong d = duration & PtsMask;
                w[0] = (byte)((cmd.AutoReturn ? 0x80 : 0) | 0x7E | (byte)(d >> 32));
                BinaryPrimitives.WriteUInt32BigEndian(w[1..], (uint)d);
                w = w[5..];
            }
            BinaryPrimitives.WriteUInt16BigEndian(w, cmd.UniqueProgramId);
            w[2] = cmd.AvailNum;
            w[3] = cmd.AvailsExpected;
            w = w[4..];
        }
        BinaryPrimitives.WriteUInt16BigEndian(w, 0); // descriptor_loop_length
        WriteCrc(dest, total);
        return total;
    }

    // ── CRC-32/MPEG-2  (poly 0x04C11DB7, init 0xFFFFFFFF, no reflection, no xorout) ──

    public static uint Crc32Mpeg2(ReadOnlySpan<byte> data)
    {
        // There is no final xor, so running this over a whole section including its own CRC yields
        // 0.
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data)
            crc = (crc << 8) ^ CrcTable[(byte)(crc >> 24) ^ b];
        return crc;
    }

    private static readonly uint[] CrcTable = BuildCrcTable();

    private static uint[] BuildCrcTable()
    {
        var t = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            // Each entry is the MSB-first CRC of byte i shifted into the top 8 bits.
            uint c = i << 24;
            for (int k = 0; k < 8; k++)
                c = (c & 0x80000000) != 0 ? (c << 1) ^ 0x04C11DB7 : c << 1;
            t[i] = c;
        }
        return t;
    }
}

/*
 * Checks the SCTE-104 splice request codec and the conversions between SCTE-104 and SCTE-35 in
 * both directions. SpliceInsertSection builds a timed splice_insert SCTE-35 section byte by byte,
 * with a valid MPEG-2 CRC. The translation tests and TsReaderTests use it as input. The round
 * trips check that a request survives encode, decode, translation to a trigger record or SCTE-35
 * section, and back without change.
 */
using System.Buffers.Binary;
using Airlock.Engine;

namespace Airlock.Tests.Engine;

public class ScteTests
{
    /// <summary>A SCTE-35 splice_insert section (program splice, timed, with break duration).</summary>
    internal static byte[] SpliceInsertSection(uint eventId, bool outOfNetwork, ulong pts90k, ulong duration90k,
        ushort programId)
    {
        // Command layout, 20 bytes: event id (4), cancel byte (1), flags (1), splice_time (5),
        // break_duration (5), then unique_program_id (2), avail_num and avails_expected (1 each).
        var cmd = new byte[4 + 1 + 1 + 5 + 5 + 4];
        BinaryPrimitives.WriteUInt32BigEndian(cmd, eventId);
        cmd[4] = 0x7F;                                             // not a cancel
        // 0x40 sets program_splice and 0x20 duration_flag; the immediate bit 0x10 stays clear, and
        // 0x0F fills the reserved bits.
        cmd[5] = (byte)((outOfNetwork ? 0x80 : 0) | 0x40 | 0x20 | 0x0F); // program, duration, not immediate
        // 0xFE sets time_specified plus reserved bits; the low bit carries bit 32 of the 33-bit
        // PTS, and its lower 32 bits follow in bytes 7 to 10.
        cmd[6] = (byte)(0xFE | (pts90k >> 32));
        BinaryPrimitives.WriteUInt32BigEndian(cmd.AsSpan(7), (uint)pts90k);
        // 0x7E fills the reserved bits and the low bit takes bit 32 of the 33-bit duration, in the
        // same split as the PTS.
        cmd[11] = (byte)(0x80 | 0x7E | (duration90k >> 32));       // auto_return
        BinaryPrimitives.WriteUInt32BigEndian(cmd.AsSpan(12), (uint)duration90k);
        BinaryPrimitives.WriteUInt16BigEndian(cmd.AsSpan(16), programId);
        cmd[18] = 1; cmd[19] = 2;                                   // avail 1 of 2

        // Total length is the 14 bytes up to and including splice_command_type, plus the command,
        // plus a 2-byte zero descriptor_loop_length, plus the 4-byte CRC: 14 + 20 + 2 + 4 = 40.
        int total = 14 + cmd.Length + 2 + 4;
        var s = new byte[total];
        s[0] = 0xFC;
        // section_length counts the bytes after the length field, so 40 − 3 = 37; 0x3000 sets the
        // flag bits that sit above the 12-bit length.
        BinaryPrimitives.WriteUInt16BigEndian(s.AsSpan(1), (ushort)(0x3000 | (total - 3)));
        s[10] = 0xFF;                                               // tier 0xFFF
        // The low nibble holds the top bits of splice_command_length, and 0xF0 completes the
        // 12-bit tier; bytes 3 to 9 stay zero.
        s[11] = (byte)(0xF0 | (cmd.Length >> 8));
        s[12] = (byte)cmd.Length;
        s[13] = 0x05;                                               // splice_insert
        cmd.CopyTo(s, 14);
        // The CRC covers every byte before it, so it is written last, after all other fields are
        // set.
        BinaryPrimitives.WriteUInt32BigEndian(s.AsSpan(total - 4), Scte35Encoder.Crc32Mpeg2(s.AsSpan(0, total - 4)));
        return s;
    }

    [Fact]
    public void Scte104_splice_request_encodes_and_decodes()
    {
        var req = new SpliceRequest(SpliceInsertType.SpliceStartNormal, 0xCAFE0001, 77, 5000, 300, 1, 2, true);
        var buf = new byte[Scte104Encoder.SpliceMessageBytes];
        // n is the encoded length; only those bytes are decoded, while the buffer has the fixed
        // SpliceMessageBytes size.
        int n = Scte104Encoder.EncodeSpliceRequest(req, buf);

        var cue = Scte104Decoder.Decode(buf.AsSpan(0, n));
        Assert.True(cue.IsValid);
        Assert.True(cue.IsMultiple);
        Assert.True(cue.HasSplice);
        Assert.Equal(req, cue.Splice);
        Assert.True(cue.IsBreakStart);
        Assert.False(cue.IsBreakEnd);
        Assert.False(cue.HasAbsoluteTimestamp);

        // The end types read as a break end; an unknown insert type leaves no splice.
        var end = Scte104Decoder.Decode(Encode(req with { InsertType = SpliceInsertType.SpliceEndImmediate }));
        Assert.True(end.IsBreakEnd);
        // Writing a value outside the known insert types keeps the message decodable but gives it
        // no splice.
        buf[16] = 0x09;                                         // splice_insert_type
        Assert.False(Scte104Decoder.Decode(buf).HasSplice);
        // Truncated inside the op: invalid.
        Assert.False(Scte104Decoder.Decode(buf.AsSpan(0, 20)).IsValid);
    }

    /// <summary>
    /// Returns the whole fixed-size buffer, so decoding it relies on the message's own length and
    /// not on a trimmed span.
    /// </summary>
    static byte[] Encode(SpliceRequest req)
    {
        var buf = new byte[Scte104Encoder.SpliceMessageBytes];
        Scte104Encoder.EncodeSpliceRequest(req, buf);
        return buf;
    }

    [Fact]
    public void Scte104_translates_to_a_scte35_trigger_and_scte35_back_to_scte104()
    {
        // 104 → 35: a decoded cue becomes the trigger record the encoder turns into splice_insert.
        var req = new SpliceRequest(SpliceInsertType.SpliceStartNormal, 4242, 9, 6000, 300, 1, 2, true);
        var cue = Scte104Decoder.Decode(Encode(req));
        // The given output frame index becomes the record's TriggerOutputFrameIndex, checked
        // below.
        var rec = Scte104To35.RecordFor(cue, outputFrameIndex: 1234);
        var slot = new byte[EncodeRing.ControlSlotBytes];
        // The record is written into a control slot and parsed back, so the comparison covers its
        // serialized form too.
        Assert.Equal(EncodeTriggerRecord.Bytes, rec.Write(slot));
        Assert.True(EncodeTriggerRecord.TryParse(slot, out var back));
        Assert.Equal(rec, back);
        Assert.Equal(1234, back.TriggerOutputFrameIndex);
        Assert.Equal(4242u, back.SpliceEventId);
        Assert.True(back.OutOfNetwork);
        Assert.False(back.Cancel);
        Assert.Equal(6000u, back.PreRoll35Ms);
        // The request's 300 becomes 30,000 ms, which matches the 2,700,000-tick duration at 90 kHz
        // used in the SCTE-35 half below.
        Assert.Equal(30_000u, back.BreakDurationMs);
        // An immediate insert carries no pre-roll; a cancel is flagged.
        var imm = Scte104To35.RecordFor(Scte104Decoder.Decode(Encode(req with { InsertType = SpliceInsertType.SpliceStartImmediate })), 0);
        Assert.Equal(0u, imm.PreRoll35Ms);
        Assert.True(Scte104To35.RecordFor(Scte104Decoder.Decode(Encode(req with { InsertType = SpliceInsertType.SpliceCancel })), 0).Cancel);

        // 35 → 104: a splice_insert 6 s after the PCR becomes a normal-start splice request.
        var section = Scte35Decoder.Decode(SpliceInsertSection(4242, true, 900_000, 2_700_000, 9));
        Assert.True(section.IsValid && section.CrcOk);
        // With a PCR of 360,000 (4 s), the pre-roll is (900,000 − 360,000) / 90 = 6000 ms.
        uint preRoll = Scte35To104.PreRollMsFor(section, 360_000);
        Assert.Equal(6000u, preRoll);
        var req2 = Scte35To104.RequestFor(section, preRoll);
        // The section rebuilds exactly the request used in the 104 → 35 half, so both directions
        // close the loop.
        Assert.Equal(req, req2);
        var cue2 = Scte104Decoder.Decode(Encode(req2));
        Assert.Equal(req, cue2.Splice);

        // The return (in to network, time 0 = immediate) maps to an immediate end.
        var ret = Scte35Decoder.Decode(SpliceInsertSection(4242, false, 0, 0, 9));
        Assert.Equal(SpliceInsertType.SpliceEndImmediate, Scte35To104.RequestFor(ret, 0).InsertType);
    }

    [Fact]
    public void Splice_insert_without_a_specified_time_reads_the_fields_after_its_one_byte_splice_time()
    {
        // The timed section with its 5-byte splice_time cut down to the 1-byte time_specified=0 form.
        var timed = SpliceInsertSection(42, true, 900_000, 2_700_000, 9);
        // splice_time starts at section byte 20 (command offset 14 + 6). The five bytes 20 to 24
        // are replaced by 0x7F, which is time_specified = 0 plus reserved bits, and the length
        // drops by 4.
        byte[] s = [.. timed[..20], 0x7F, .. timed[25..]];
        // Only the low byte of the 12-bit length is changed, which works because 37 − 4 = 33 does
        // not borrow from the upper nibble.
        s[2] -= 4;                                                  // section_length
        s[12] -= 4;                                                 // splice_command_length
        // The CRC is recomputed because the bytes it covers have changed.
        BinaryPrimitives.WriteUInt32BigEndian(s.AsSpan(s.Length - 4), Scte35Encoder.Crc32Mpeg2(s.AsSpan(0, s.Length - 4)));

        var section = Scte35Decoder.Decode(s);
        Assert.True(section.IsValid && section.CrcOk);
        // The PTS reads as 0 because no time is given, while the duration, program id and avail
        // fields after the short splice_time still decode correctly.
        Assert.Equal(new Scte35SpliceInsert(42, true, 0, 2_700_000, true, 9, 1, 2), section.SpliceInsert);
    }
}

/*
 * Feeds hand-built MPEG transport stream packets to TsReader and checks what it learns and emits.
 * Packet makes a 188-byte packet that can carry a PCR and a section starting right after a zero
 * pointer_field. Psi wraps a body in a long-form PSI header with a CRC. The tests run PAT → PMT →
 * PCR → SCTE-35 in order, then a section split across packets whose tail sits before the next
 * start's pointer target.
 */
using System.Buffers.Binary;
using Airlock.Engine;

namespace Airlock.Tests.Engine;

public class TsReaderTests
{
    static byte[] Packet(ushort pid, byte[]? section, ulong? pcr90k = null)
    {
        // Unused bytes are left as 0xFF stuffing.
        var p = new byte[TsReader.PacketBytes];
        Array.Fill(p, (byte)0xFF);
        p[0] = 0x47;
        // 0x40 is payload_unit_start_indicator, set only when a section begins here; the rest of
        // these two bytes is the 13-bit PID.
        p[1] = (byte)((section != null ? 0x40 : 0) | (pid >> 8));
        p[2] = (byte)pid;
        int o = 4;
        if (pcr90k is { } pcr)
        {
            // adaptation_field_control is 0x30 (adaptation and payload) or 0x20 (adaptation only),
            // and 0x10 below is payload only; the continuity counter stays 0.
            p[3] = (byte)(section != null ? 0x30 : 0x20);
            p[4] = 7;                 // adaptation length: flags + PCR
            p[5] = 0x10;              // PCR flag
            // The 33-bit PCR base is written as its top 32 bits, with bit 0 placed in the top bit
            // of byte 10; 0x7E is the reserved bits and the extension stays 0.
            BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(6), (uint)(pcr >> 1));
            p[10] = (byte)((pcr & 1) << 7 | 0x7E);
            p[11] = 0;
            o = 12;
        }
        else p[3] = 0x10;
        if (section != null)
        {
            p[o] = 0;                 // pointer_field
            section.CopyTo(p, o + 1);
        }
        return p;
    }

    static byte[] Psi(byte tableId, ushort idExt, byte[] body)
    {
        // An 8-byte header (table_id, section_length, id extension, version byte, section numbers)
        // plus the body plus the 4-byte CRC.
        int total = 8 + body.Length + 4;
        var s = new byte[total];
        s[0] = tableId;
        // 0xB000 sets section_syntax_indicator and reserved bits over the 12-bit length, which
        // counts the bytes after byte 2.
        BinaryPrimitives.WriteUInt16BigEndian(s.AsSpan(1), (ushort)(0xB000 | (total - 3)));
        BinaryPrimitives.WriteUInt16BigEndian(s.AsSpan(3), idExt);
        // 0xC1 means reserved bits, version 0 and current_next_indicator set; section_number and
        // last_section_number stay 0.
        s[5] = 0xC1;
        body.CopyTo(s, 8);
        BinaryPrimitives.WriteUInt32BigEndian(s.AsSpan(total - 4), Scte35Encoder.Crc32Mpeg2(s.AsSpan(0, total - 4)));
        return s;
    }

    [Fact]
    public void Reads_the_program_map_and_a_scte35_section_stamped_with_the_pcr()
    {
        var pat = Psi(0x00, 1, [0x00, 0x01, 0xF0, 0x00]);                        // program 1 → PMT 0x1000
        var pmt = Psi(0x02, 1, [0xE1, 0x00, 0xF0, 0x00,                          // PCR PID 0x100, no program info
                                0x1B, 0xE1, 0x00, 0xF0, 0x00,                    // H.264 on 0x100
                                0x86, 0xE1, 0xF0, 0xF0, 0x00]);                  // SCTE-35 on 0x1F0
        var scte = ScteTests.SpliceInsertSection(7, true, 900_000, 2_700_000, 1);
        var ts = new List<byte>();
        ts.AddRange(Packet(0x0000, pat));
        // A stray byte between packets puts the stream off the 188-byte grid, so the reader has to
        // resync on the next 0x47.
        ts.Add(0x00);                                                           // framing slip
        ts.AddRange(Packet(0x1000, pmt));
        // A packet carrying only a PCR on the PCR PID sets the clock that the SCTE-35 section
        // arriving next is stamped with.
        ts.AddRange(Packet(0x0100, null, pcr90k: 360_000));
        ts.AddRange(Packet(0x01F0, scte));

        var reader = new TsReader();
        var sections = new List<TsSection>();
        // Feed splits the bytes into packets and calls sections.Add for each completed section.
        TsReader.Feed(reader, ts.ToArray(), sections.Add);

        Assert.Equal((ushort)0x1000, reader.PmtPid);
        Assert.Equal(new[] { new TsStream(0x100, 0x1B), new TsStream(0x1F0, 0x86) }, reader.Streams);
        // PAT and PMT sections are emitted too, so the cue is picked out by its PID.
        var cue = Assert.Single(sections, s => s.Pid == 0x1F0);
        Assert.Equal(360_000UL, cue.PcrAtArrival90k);
        Assert.Equal(scte, cue.Bytes);

        // What the relay does next: the section gives a 6 s pre-roll against the PCR.
        var section = Scte35Decoder.Decode(cue.Bytes);
        // (900,000 − 360,000) / 90 = 6000 ms between the splice PTS and the PCR at arrival.
        Assert.Equal(6000u, Scte35To104.PreRollMsFor(section, cue.PcrAtArrival90k!.Value));

        // A continuation packet for a PID with no section started is ignored.
        var stray = Packet(0x01F0, scte);
        // Clearing 0x40 turns the packet into a continuation, and with no section in progress on
        // that PID, Push yields nothing.
        stray[1] &= 0xBF;
        Assert.Null(reader.Push(stray));
    }

    [Fact]
    public void A_section_completed_by_the_pointer_bytes_of_the_next_start_is_emitted()
    {
        // A 202-byte section spans two packets; the next section's start packet carries its last
        // 19 bytes ahead of the pointer_field's target.
        var big = Psi(0xC0, 1, new byte[190]);
        var scte = ScteTests.SpliceInsertSection(7, true, 900_000, 2_700_000, 1);
        // The next start packet's payload begins with the 19 leftover bytes, followed by the
        // SCTE-35 section that the pointer_field targets.
        var next = Packet(0x01F0, [.. big[183..], .. scte]);
        // Byte 4 is the pointer_field in a packet with no adaptation field; Packet wrote 0 there
        // and placed the payload from byte 5.
        next[4] = (byte)(big.Length - 183);                                      // pointer_field

        var sections = new List<TsSection>();
        TsReader.Feed(new TsReader(), [.. Packet(0x01F0, big[..183]), .. next], sections.Add);

        Assert.Equal(big, Assert.Single(sections).Bytes);
    }
}

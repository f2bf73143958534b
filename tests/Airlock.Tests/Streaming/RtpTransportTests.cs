/*
 * Tests the RTP transport helpers: column and row FEC recovery, jitter buffer reordering and
 * resets, and the RTP data channel over real UDP on loopback. Media builds RTP packets whose
 * payload pattern and length differ by sequence number, so a recovered packet can be compared byte
 * for byte. The sequence numbers in the FEC and jitter tests cross the 16-bit wrap on purpose.
 */
using System.Net;
using Airlock.Streaming.Rtp;

namespace Airlock.Tests.Streaming;

public class RtpTransportTests
{
    private sealed class Collect : IRtpPacketSink
    {
        public readonly List<byte[]> Packets = [];
        public void Send(ReadOnlySpan<byte> datagram) => Packets.Add(datagram.ToArray());
    }

    private static byte[] Media(ushort seq, int length)
    {
        // The header carries payload type 97, no marker, timestamp seq × 960 and SSRC 0x1234.
        var d = new byte[RtpHeader.Bytes + length];
        RtpHeader.Write(d, 97, false, seq, (uint)seq * 960, 0x1234);
        // The payload bytes depend on seq and the length is 100 + i, so recovery has to restore
        // both content and length.
        for (int i = 0; i < length; i++) d[RtpHeader.Bytes + i] = (byte)(seq * 7 + i);
        return d;
    }

    [Fact]
    public void Fec_recovers_a_dropped_packet_from_column_parity()
    {
        var columns = new Collect();
        var rows = new Collect();
        // A 4 × 4 matrix over 16 media packets gives 4 column and 4 row parity packets, as the
        // asserts check.
        var encoder = new FecEncoder(4, 4, true, columns, rows);
        // Sequence numbers 65530 to 65545 wrap after 65535, so indexes 6 to 15 carry 0 to 9.
        var media = Enumerable.Range(0, 16).Select(i => Media((ushort)(65530 + i), 100 + i)).ToArray();
        foreach (var m in media) encoder.Send(m);
        Assert.Equal(4, columns.Packets.Count);
        Assert.Equal(4, rows.Packets.Count);

        var recovered = new List<(ushort Seq, byte Pt, uint Ts, byte[] Payload, bool Row)>();
        var decoder = new FecDecoder((seq, pt, ts, payload, row) => recovered.Add((seq, pt, ts, payload.ToArray(), row)));
        const int dropped = 9;  // seq 65539 wraps to 3
        for (int i = 0; i < media.Length; i++)
        {
            if (i == dropped) continue;
            RtpHeader.TryParse(media[i], out var h, out int off, out int len);
            // Every media packet except the dropped one is fed with its header fields and payload
            // span.
            decoder.OnMedia(h.Sequence, h.PayloadType, h.Timestamp, media[i].AsSpan(off, len));
        }
        // Only column parity is fed, with its RTP header skipped, so recovery has to come from a
        // column.
        foreach (var f in columns.Packets) decoder.OnFec(f.AsSpan(RtpHeader.Bytes));

        var r = Assert.Single(recovered);
        Assert.Equal((ushort)3, r.Seq);
        Assert.Equal(97, r.Pt);
        // The original timestamp was (ushort)65539 × 960 = 3 × 960 = 2880.
        Assert.Equal(unchecked((uint)(ushort)3 * 960), r.Ts);
        Assert.Equal(media[dropped].AsSpan(RtpHeader.Bytes).ToArray(), r.Payload);
        Assert.False(r.Row);
        Assert.Equal(1, decoder.RecoveredColumn);
    }

    [Fact]
    public void Jitter_buffer_releases_packets_in_sequence_order()
    {
        // The buffer spans 16 sequence numbers; arrivals further ahead than that lead to a reset.
        using var jb = new JitterBuffer(16);
        Assert.Equal(JitterInsert.Inserted, jb.Insert(65535, 0, false, new byte[] { 1 }));
        Assert.Equal(JitterInsert.Inserted, jb.Insert(1, 1920, false, new byte[] { 3 }));
        // Sequence 0 arrives after 1, which counts as one reordered packet.
        Assert.Equal(JitterInsert.Inserted, jb.Insert(0, 960, true, new byte[] { 2 }));
        // The duplicate is rejected but its mask bit 0b10 is merged with the stored copy's, which
        // is why the popped packet shows 0b11.
        Assert.Equal(JitterInsert.Duplicate, jb.Insert(1, 1920, false, new byte[] { 3 }, 0b10));
        Assert.Equal(1, jb.Reordered);

        var buf = new byte[4];
        var order = new List<byte>();
        while (jb.NextPresent)
        {
            jb.PopNext(buf, out _, out _, out byte mask);
            order.Add(buf[0]);
            if (buf[0] == 3) Assert.Equal(0b11, mask);
        }
        // The pop order 65535, 0, 1 carries payloads 1, 2, 3, so release follows sequence order
        // across the wrap.
        Assert.Equal(new byte[] { 1, 2, 3 }, order);
        // Sequence 0 has already been released, so inserting it again counts as too old.
        Assert.Equal(JitterInsert.TooOld, jb.Insert(0, 960, true, new byte[] { 2 }));
        // A jump past the buffer's capacity restarts it at the new packet.
        Assert.Equal(JitterInsert.Reset, jb.Insert(100, 0, false, new byte[] { 9 }));
        Assert.Equal((ushort)100, jb.NextSequence);
    }

    [Fact]
    public void Jitter_buffer_restarts_when_the_sender_restarts_far_behind()
    {
        using var jb = new JitterBuffer(16);
        Assert.Equal(JitterInsert.Inserted, jb.Insert(1000, 0, false, new byte[] { 1 }));
        // A restarted sender counts again from far below the cursor: the buffer follows it
        // rather than rejecting every packet as late.
        Assert.Equal(JitterInsert.Reset, jb.Insert(100, 0, false, new byte[] { 2 }));
        Assert.Equal((ushort)100, jb.NextSequence);
        Assert.Equal(JitterInsert.Inserted, jb.Insert(101, 960, false, new byte[] { 3 }));
    }

    [Fact]
    public async Task Data_channel_events_cross_udp_once_each()
    {
        // Port 0 lets the OS pick a free port, which BoundPort(0) then reports to the sender.
        using var receiver = new RtpReceiver(new RtpListenConfig("127.0.0.1", 0));
        receiver.Start();
        using var udp = new RtpSender(new RtpLegConfig("127.0.0.1", receiver.BoundPort(0)));
        // The fixed SSRC, initial sequence and event id let the receiver's view be checked against
        // known values.
        var sender = new RtpDataChannelSender(0xABCD, initialSequence: 10, initialEventId: 500);
        sender.AddSink(udp);

        // Slot 1 gets level bits 0b10101 stamped with audio timestamp 4800; the data event below
        // uses slot 2 and timestamp 9600.
        sender.QueueGpioLevel(1, 0b10101, 4800);
        sender.QueueData(2, "hello"u8, 9600);
        // Each event rides Repeats datagrams, one per tick.
        for (int t = 0; t < RtpDataChannelSender.Repeats; t++) sender.Tick((uint)(t * 960), t * 20);

        var channel = new RtpDataChannelReceiver();
        var events = new List<(byte Kind, byte Slot, uint Id, uint Ts, byte[] Data)>();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // Reads until the receiver has counted every packet the sender emitted; the 5 s token
        // cancels ReadAsync if one never arrives.
        while (channel.Packets < sender.PacketsEmitted)
        {
            var d = await receiver.Datagrams.ReadAsync(cts.Token);
            channel.TryIngest(d.Buffer.AsSpan(0, d.Length), (in RtpDataEventView e) =>
                events.Add((e.Kind, e.Slot, e.EventId, e.AudioTimestamp, e.Payload.ToArray())));
            // The datagram goes back to the receiver only after its event payloads were copied out
            // with ToArray in the callback.
            RtpReceiver.Return(d);
        }

        Assert.Equal(0xABCDu, channel.Ssrc);
        Assert.Contains(events, e => e.Kind == RtpDataChannel.KindGpioLevel && e.Slot == 1 && e.Ts == 4800 && e.Data.SequenceEqual(new byte[] { 0b10101 }));
        Assert.Contains(events, e => e.Kind == RtpDataChannel.KindData && e.Slot == 2 && e.Ts == 9600 && e.Data.SequenceEqual("hello"u8.ToArray()));
        // A keyframe event arrives even though none was queued by this test.
        Assert.Contains(events, e => e.Kind == RtpDataChannel.KindKeyframe);
        // Repeated copies are dropped: every event id is delivered once.
        Assert.Equal(events.Count, events.Select(e => e.Id).Distinct().Count());
        // Each event was sent Repeats times, so the receiver must have counted and dropped copies
        // while still delivering every id once.
        Assert.True(channel.Duplicates > 0);
        Assert.Equal(0, channel.Malformed);
    }
}

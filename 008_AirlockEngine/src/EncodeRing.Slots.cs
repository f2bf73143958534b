using System.Threading;

namespace Airlock.Engine;

/// <summary>
/// Frame and control slots of the encode ring. The producer fills a slot, then publishes its
/// sequence number (1-based) with a release store; a reader keeps its own cursor (the next
/// sequence it wants, 0 = start at the oldest frame still held). A reader that falls more than a
/// ring behind skips ahead and reports how many frames it lost.
///
/// Frame slot header (64 B): seq(8) outputFrameIndex(8) inputFrameIndex(8) timecode(8)
/// videoBytes(4) audioBytes(4) audioSamples(4) width(4) height(4) fpsNum(4) fpsDen(4)
/// sourceKind(1) discontinuity(1). Control slot: seq(8) length(4) payload.
/// </summary>
public sealed partial class EncodeRing
{
    private const int ControlHeaderBytes = 12;
    private readonly object _ctrlWriteLock = new();

    public long ConsumerSeq => _view.ReadInt64(OffConsumerSeq);
    public long ConsumerDrops => _view.ReadInt64(OffConsumerDrops);
    /// <summary>UTC ticks of the consumer's last heartbeat; 0 until it first beats.</summary>
    public long ConsumerHeartbeatUtcTicks => _view.ReadInt64(OffConsumerHeartbeat);
    public long Scte35Emitted => _view.ReadInt64(OffScte35Emitted);
    public long LastSpliceEventId => _view.ReadInt64(OffLastSpliceEventId);
    public long LastSplicePts90k => _view.ReadInt64(OffLastSplicePts90k);
    public long AudioIntegratedMlufs => _view.ReadInt64(OffAudioIntegratedMlufs);
    public long AudioGrMdb => _view.ReadInt64(OffAudioGrMdb);
    public long AvOffsetMicros => _view.ReadInt64(OffAvOffsetMicros);
    public long AudioProcGrMdb => _view.ReadInt64(OffAudioProcGrMdb);

    /// <summary>Producer: writes one frame into the next slot and publishes it. Payloads longer
    /// than the ring's capacities are cut to fit; the stamp's byte counts follow the copy.</summary>
    public unsafe void WriteFrame(in EncodeFrameStamp stamp, ReadOnlySpan<byte> video, ReadOnlySpan<byte> audio)
    {
        long seq = Volatile.Read(ref *(long*)(_base + OffProducerSeq)) + 1;
        byte* slot = FrameSlot(seq);
        int vBytes = Math.Min(video.Length, VideoCapacity);
        int aBytes = Math.Min(audio.Length, AudioCapacity);
        // The slot's seq is cleared first, so a reader copying this slot sees the change.
        Volatile.Write(ref *(long*)slot, 0);
        *(long*)(slot + 8) = stamp.OutputFrameIndex;
        *(long*)(slot + 16) = stamp.InputFrameIndex;
        *(long*)(slot + 24) = stamp.Timecode;
        *(int*)(slot + 32) = vBytes;
        *(int*)(slot + 36) = aBytes;
        *(int*)(slot + 40) = stamp.AudioSamples;
        *(int*)(slot + 44) = stamp.Width;
        *(int*)(slot + 48) = stamp.Height;
        *(int*)(slot + 52) = stamp.FpsNum;
        *(int*)(slot + 56) = stamp.FpsDen;
        slot[60] = stamp.SourceKind;
        slot[61] = stamp.Discontinuity ? (byte)1 : (byte)0;
        video[..vBytes].CopyTo(new Span<byte>(slot + FrameSlotHeaderBytes, vBytes));
        audio[..aBytes].CopyTo(new Span<byte>(slot + FrameSlotHeaderBytes + Align64(VideoCapacity), aBytes));
        Volatile.Write(ref *(long*)slot, seq);
        Volatile.Write(ref *(long*)(_base + OffProducerSeq), seq);
        Volatile.Write(ref *(long*)(_base + OffProducerHeartbeat), Environment.TickCount64);
    }

    /// <summary>
    /// Reader: copies the frame at <paramref name="cursor"/> (video and/or audio; an empty span
    /// skips that part) and advances the cursor. False when no new frame is published.
    /// <paramref name="skipped"/> counts frames overwritten before this reader got to them.
    /// </summary>
    public unsafe bool TryReadFrame(ref long cursor, Span<byte> video, Span<byte> audio,
        out EncodeFrameStamp stamp, out long skipped)
    {
        stamp = default;
        skipped = 0;
        long head = Volatile.Read(ref *(long*)(_base + OffProducerSeq));
        long oldest = Math.Max(1, head - FrameSlots + 1);
        if (cursor < 1) cursor = oldest;
        while (cursor <= head)
        {
            if (cursor < oldest) { skipped += oldest - cursor; cursor = oldest; }
            byte* slot = FrameSlot(cursor);
            if (Volatile.Read(ref *(long*)slot) != cursor)
            {
                // Overwritten (or being written) since head was read: move on to the newer frames.
                head = Volatile.Read(ref *(long*)(_base + OffProducerSeq));
                oldest = Math.Max(cursor + 1, head - FrameSlots + 1);
                continue;
            }
            int vBytes = *(int*)(slot + 32), aBytes = *(int*)(slot + 36);
            stamp = new EncodeFrameStamp(*(long*)(slot + 8), *(long*)(slot + 16), *(long*)(slot + 24),
                vBytes, aBytes, *(int*)(slot + 40), *(int*)(slot + 44), *(int*)(slot + 48),
                *(int*)(slot + 52), *(int*)(slot + 56), slot[60], slot[61] != 0);
            if (!video.IsEmpty)
                new ReadOnlySpan<byte>(slot + FrameSlotHeaderBytes, Math.Min(vBytes, video.Length)).CopyTo(video);
            if (!audio.IsEmpty)
                new ReadOnlySpan<byte>(slot + FrameSlotHeaderBytes + Align64(VideoCapacity),
                    Math.Min(aBytes, audio.Length)).CopyTo(audio);
            // A producer that lapped the slot during the copy makes the copy worthless.
            if (Volatile.Read(ref *(long*)slot) != cursor) { skipped++; cursor++; continue; }
            cursor++;
            return true;
        }
        return false;
    }

    /// <summary>Writes one control record (at most <see cref="ControlSlotBytes"/> − 12 bytes).</summary>
    public unsafe void WriteControl(ReadOnlySpan<byte> record)
    {
        if (record.Length > ControlSlotBytes - ControlHeaderBytes)
            throw new ArgumentException("control record too long", nameof(record));
        lock (_ctrlWriteLock)
        {
            long seq = Volatile.Read(ref *(long*)(_base + OffCtrlProducerSeq)) + 1;
            byte* slot = CtrlSlot(seq);
            Volatile.Write(ref *(long*)slot, 0);
            *(int*)(slot + 8) = record.Length;
            record.CopyTo(new Span<byte>(slot + ControlHeaderBytes, record.Length));
            Volatile.Write(ref *(long*)slot, seq);
            Volatile.Write(ref *(long*)(_base + OffCtrlProducerSeq), seq);
        }
    }

    /// <summary>Reader: copies the next control record into <paramref name="buffer"/>; false when
    /// none is pending. Records overwritten before they were read are lost.</summary>
    public unsafe bool TryReadControl(ref long cursor, Span<byte> buffer, out int length)
    {
        length = 0;
        long head = Volatile.Read(ref *(long*)(_base + OffCtrlProducerSeq));
        long oldest = Math.Max(1, head - ControlSlots + 1);
        if (cursor < oldest) cursor = oldest;
        while (cursor <= head)
        {
            byte* slot = CtrlSlot(cursor);
            if (Volatile.Read(ref *(long*)slot) != cursor) { cursor++; continue; }
            length = Math.Min(*(int*)(slot + 8), buffer.Length);
            new ReadOnlySpan<byte>(slot + ControlHeaderBytes, length).CopyTo(buffer);
            if (Volatile.Read(ref *(long*)slot) != cursor) { cursor++; continue; }
            cursor++;
            Volatile.Write(ref *(long*)(_base + OffCtrlConsumerSeq), cursor - 1);
            return true;
        }
        return false;
    }

    /// <summary>Consumer: publishes how far it has read and its running drop count.</summary>
    public void WriteConsumerHeartbeat(long consumedSeq, long drops)
    {
        _view.Write(OffConsumerSeq, consumedSeq);
        _view.Write(OffConsumerDrops, drops);
        _view.Write(OffConsumerHeartbeat, DateTime.UtcNow.Ticks);
    }

    /// <summary>Consumer: counts one SCTE-35 section it sent, with its event id and splice PTS.</summary>
    public void WriteScte35Emitted(long spliceEventId, long splicePts90k)
    {
        _view.Write(OffScte35Emitted, Scte35Emitted + 1);
        _view.Write(OffLastSpliceEventId, spliceEventId);
        _view.Write(OffLastSplicePts90k, splicePts90k);
    }

    /// <summary>Consumer: publishes its audio measurements, in thousandths (mLUFS, mdB, µs).</summary>
    public void WriteAudioStats(long integratedMlufs, long grMdb, long avOffsetMicros, long procGrMdb)
    {
        _view.Write(OffAudioIntegratedMlufs, integratedMlufs);
        _view.Write(OffAudioGrMdb, grMdb);
        _view.Write(OffAvOffsetMicros, avOffsetMicros);
        _view.Write(OffAudioProcGrMdb, procGrMdb);
    }
}

using System.Buffers;

namespace Airlock.Streaming.Rtp;

/// <summary>
/// Fixed-capacity (power of two) reorder buffer with O(1) operations and pooled storage.
/// Sequence numbers map directly to slot index via a power-of-two mask and 16-bit
/// wraparound, so there are no allocations on the steady-state path. Lost packets show up as gaps;
/// the consumer asks <see cref="NextPresent"/>/<see cref="SkipNext"/>.
/// </summary>
public sealed class JitterBuffer : IDisposable
{
    /// <summary>
    /// A slot is valid only if Present and Seq match the looked-up sequence, since sequences
    /// Capacity apart share a slot.
    /// </summary>
    private struct Slot
    {
        public bool Present;
        public ushort Seq;
        public uint Timestamp;
        public bool Marker;
        public byte[] Data;
        public int Length;
        public byte PathMask;
    }

    private readonly Slot[] _slots;
    private readonly int _mask;
    private bool _started;
    private ushort _next;
    private ushort _highest;
    private uint _highestTs;

    public long Inserted { get; private set; }
    public long Duplicates { get; private set; }
    public long Late { get; private set; }
    public long Reordered { get; private set; }
    public long Resets { get; private set; }
    public int Count { get; private set; }
    public bool Started => _started;
    public ushort NextSequence => _next;
    public ushort HighestSequence => _highest;

    public JitterBuffer(int capacity = 1024)
    {
        // The mask lookup needs a power of two; 1024 gives mask 1023, so sequence 1030 uses slot
        // 6.
        if (capacity < 16 || (capacity & (capacity - 1)) != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity), "power of two ≥ 16");
        }
        _slots = new Slot[capacity];
        _mask = capacity - 1;
    }

    /// <remarks>
    /// <paramref name="pathBit"/> is a caller-chosen per-instance bit (typically 1 &lt;&lt; path index):
    /// the decoder routes each receive path to its own _jb[p], so every _jb instance records its own
    /// bit. <see cref="PopNext(Span{byte},out uint,out bool,out byte)"/> returns the accumulated mask
    /// so a caller (e.g. survivor-fed holdover) can confirm a frame was seen end-to-end on more than
    /// one path rather than by a primary alone. The default keeps this method self-contained for
    /// single-path callers.
    /// </remarks>
    public JitterInsert Insert(ushort seq, uint timestamp, bool marker, ReadOnlySpan<byte> payload, byte pathBit = 0b01)
    {
        // The first arrival sets the origin; earlier sequences are then rejected as too old.
        if (!_started)
        {
            _started = true;
            _next = seq;
            _highest = seq;
            _highestTs = timestamp;
            Store(seq, timestamp, marker, payload, pathBit);
            Inserted++;
            return JitterInsert.Inserted;
        }

        // Signed 16-bit distance, so wraparound counts as forward (0 after 65535 is +1).
        int diff = RtpSeq.Diff(seq, _next);
        if (diff < 0 && diff > -_slots.Length)
        {
            Late++;
            return JitterInsert.TooOld;
        }
        // A distance of Capacity or more in either direction would collide with live slots, so the
        // buffer restarts at this packet.
        if (diff >= _slots.Length || diff <= -_slots.Length)
        {
            // far jump — sender restarted or we fell behind: soft reset
            Flush();
            _next = seq;
            _highest = seq;
            _highestTs = timestamp;
            Store(seq, timestamp, marker, payload, pathBit);
            Inserted++;
            Resets++;
            return JitterInsert.Reset;
        }

        ref var slot = ref _slots[seq & _mask];
        // The same sequence again from any path only adds its bit to the mask.
        if (slot.Present && slot.Seq == seq)
        {
            slot.PathMask |= pathBit;     // gained a second path — no byte copy, nothing stored twice
            Duplicates++;
            return JitterInsert.Duplicate;
        }

        Store(seq, timestamp, marker, payload, pathBit);
        Inserted++;
        if (RtpSeq.Newer(seq, _highest))
        {
            _highest = seq;
            _highestTs = timestamp;
        }
        else
        {
            Reordered++;
        }
        return JitterInsert.Inserted;
    }

    private void Store(ushort seq, uint timestamp, bool marker, ReadOnlySpan<byte> payload, byte pathBit)
    {
        ref var slot = ref _slots[seq & _mask];
        // Overwrites a stale packet in this slot, returning its buffer instead of counting a new
        // entry.
        if (slot.Present && slot.Data is not null)
        {
            ArrayPool<byte>.Shared.Return(slot.Data);
        }
        else
        {
            Count++;
        }

        // Rent may return a larger array, so Length records the real size; one byte is rented for
        // empty payloads.
        var buf = ArrayPool<byte>.Shared.Rent(Math.Max(payload.Length, 1));
        payload.CopyTo(buf);
        slot = new Slot { Present = true, Seq = seq, Timestamp = timestamp, Marker = marker, Data = buf, Length = payload.Length, PathMask = pathBit };
    }

    public bool NextPresent
    {
        get { ref var s = ref _slots[_next & _mask]; return s.Present && s.Seq == _next; }
    }

    /// <summary>Pops the next in-order packet into the supplied span.</summary>
    public int PopNext(Span<byte> dst, out uint timestamp, out bool marker) => PopNext(dst, out timestamp, out marker, out _);

    /// <summary>Pops the next in-order packet; <paramref name="pathMask"/> is every <see cref="Insert"/> path bit that supplied it (one bit normally; more on duplicates).</summary>
    public int PopNext(Span<byte> dst, out uint timestamp, out bool marker, out byte pathMask)
    {
        ref var slot = ref _slots[_next & _mask];
        if (!slot.Present || slot.Seq != _next)
        {
            throw new InvalidOperationException($"PopNext with seq {_next} absent");
        }

        // dst must hold at least Length bytes or CopyTo throws and the slot is kept.
        slot.Data.AsSpan(0, slot.Length).CopyTo(dst);
        timestamp = slot.Timestamp;
        marker = slot.Marker;
        pathMask = slot.PathMask;
        var n = slot.Length;
        ArrayPool<byte>.Shared.Return(slot.Data!);
        // Clearing the slot keeps Present false so a later sequence can reuse it.
        slot = default;
        Count--;
        _next++;
        return n;
    }

    /// <summary>
    /// Moves past a gap; a packet for that sequence arriving later is counted late and rejected.
    /// </summary>
    public void SkipNext() => _next++;

    /// <summary>
    /// Copies the payload at a specific sequence number without removing it — supports the player's
    /// position-holding loss path (read a neighboring frame to estimate a missing one) and the
    /// survivor-fed no-signal window (re-read the last good frame every tick). -1 when absent/evicted.
    /// </summary>
    public int PeekAt(ushort seq, Span<byte> dst)
    {
        ref var slot = ref _slots[seq & _mask];
        if (!slot.Present || slot.Seq != seq)
        {
            return -1;
        }
        slot.Data.AsSpan(0, slot.Length).CopyTo(dst);
        return slot.Length;
    }

    /// <summary>RTP timestamp span between the oldest buffered packet and the newest seen (fill metric).</summary>
    public uint TimestampSpan()
    {
        if (Count == 0)
        {
            return 0;
        }
        // walk forward from _next until we find a present slot (it may have gaps at the head)
        for (int i = 0; i < _slots.Length; i++)
        {
            var seq = unchecked((ushort)(_next + i));
            ref var s = ref _slots[seq & _mask];
            if (s.Present && s.Seq == seq)
            {
                // Unsigned subtraction handles RTP timestamp wraparound.
                return _highestTs - s.Timestamp;
            }
        }
        return 0;
    }

    /// <summary>
    /// Keeps _next and _started, so the next arrival is judged against the old cursor.
    /// </summary>
    public void Flush()
    {
        for (int i = 0; i < _slots.Length; i++)
        {
            if (_slots[i].Present && _slots[i].Data is not null)
            {
                ArrayPool<byte>.Shared.Return(_slots[i].Data!);
            }
            _slots[i] = default;
        }
        Count = 0;
    }

    /// <summary>
    /// <see cref="Flush"/>, plus un-latch the start cursor — the next <see cref="Insert"/> treats its
    /// own arrival as the stream origin. <see cref="Flush"/> alone is NOT this: <see cref="Insert"/>
    /// below keys *everything* off <c>_started</c>, so without this a new origin is rejected as a
    /// far-jump <see cref="JitterInsert.Reset"/> and re-stored into the supposedly-empty old cursor.
    /// Only the once-per-session lease handoff needs the resume-at-the-new-sender's-head behaviour
    /// instead: steady-state recovery keeps position across a gap on purpose, so
    /// <see cref="Flush"/> stays for those callers.
    /// </summary>
    public void Restart()
    {
        Flush();
        _started = false;
    }

    public void Dispose() => Flush();
}

using System;

namespace Airlock.Engine;

/// <summary>
/// In-order, non-blocking book of held metadata entries, so a frame's metadata leaves with the
/// input frame that carries it: <see cref="TryReleaseDue"/> pops the head entry once its frame has
/// aired, and <see cref="DropSkipped"/> discards entries whose frame was skipped. Entries travel by
/// slab index in a ring; the payload lives in a fixed slab, with free slab indices kept in a second
/// ring, so steady-state operation allocates nothing. A full pool refuses new entries.
/// </summary>
public sealed class MetadataQueue
{
    /// <summary>Maximum bytes per held entry.</summary>
    public const int EntryBytes = 4096;
    private readonly byte[] _slab; // capacity * EntryBytes
    private readonly long[] _frameIndex; // input frame index each entry belongs to
    private readonly int[] _length;
    private readonly SpscRing _ring;     // indices ready to release, in order
    private readonly SpscRing _free;     // slab indices available for reuse
    public MetadataQueue(int capacity)
    {
        // One fixed EntryBytes region per slot; slot i's payload starts at i × EntryBytes.
        _slab = new byte[capacity * EntryBytes];
        _frameIndex = new long[capacity];
        _length = new int[capacity];
        _ring = new SpscRing(capacity);
        _free = new SpscRing(capacity);
        // Every slot starts on the free ring. A slot is on at most one of the two rings at a time.
        for (var i = 0; i < capacity; i++)
            _free.TryEnqueue(i);
    }

    /// <summary>Entries currently held: enqueued, not yet released or dropped.</summary>
    public int Count => _ring.Count;

    /// <summary>Holds <paramref name="payload"/> for input frame <paramref name="inputFrameIndex"/>.
    /// <c>false</c> on an oversized payload or a full pool.</summary>
    public bool TryEnqueue(long inputFrameIndex, ReadOnlySpan<byte> payload)
    {
        if (payload.Length > EntryBytes)
            return false;
        if (!_free.TryDequeue(out var slot))
            return false;
        payload.CopyTo(_slab.AsSpan(slot * EntryBytes, payload.Length));
        _frameIndex[slot] = inputFrameIndex;
        _length[slot] = payload.Length;
        if (!_ring.TryEnqueue(slot))
        {
            // Hand the slot back so a failed enqueue never leaks it from the pool.
            _free.TryEnqueue(slot);
            return false;
        }
        return true;
    }

    /// <summary>If the head entry's frame index is at or before
    /// <paramref name="airedInputFrameIndex"/>, copies it into <paramref name="dest"/>, frees the
    /// slot, and returns its length; <c>0</c> when empty or the head is not yet due.</summary>
    public int TryReleaseDue(long airedInputFrameIndex, Span<byte> dest)
    {
        if (!_ring.TryPeek(out var slot))
            return 0;
        // Only the head is checked. Entries must be enqueued in non-decreasing frame order, or a
        // due entry can wait behind one that is not yet due.
        if (_frameIndex[slot] > airedInputFrameIndex)
            return 0; // head not yet due
        _ring.TryDequeue(out _);
        var len = _length[slot];
        // dest must hold at least len bytes, or CopyTo throws and the slot is neither returned nor
        // freed.
        _slab.AsSpan(slot * EntryBytes, len).CopyTo(dest);
        _free.TryEnqueue(slot);
        return len;
    }

    /// <summary>Discards head entries whose frame index falls inside
    /// <c>[firstSkipped, lastSkipped]</c> and frees their slots. Does nothing for a negative
    /// <paramref name="firstSkipped"/>. Returns how many entries were dropped.</summary>
    public int DropSkipped(long firstSkipped, long lastSkipped)
    {
        if (firstSkipped < 0)
            return 0;
        var dropped = 0;
        // Stops at the first head outside the range. Entries older than firstSkipped are left for
        // TryReleaseDue.
        while (_ring.TryPeek(out var slot) && _frameIndex[slot] >= firstSkipped && _frameIndex[slot] <= lastSkipped)
        {
            _ring.TryDequeue(out _);
            _free.TryEnqueue(slot);
            dropped++;
        }
        return dropped;
    }
}

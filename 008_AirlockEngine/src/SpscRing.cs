using System.Runtime.CompilerServices;
using System.Threading;

namespace Airlock.Engine;

/// <summary>
/// Fixed-capacity single-producer/single-consumer ring of frames.
/// The producer thread enqueues decklink frame indices; the consumer
/// (the wgpu copy thread) dequeues them. Indices rather than pointers
/// keep this type free of unsafe code.
///
/// <para>Lock-free: a single monotonically increasing write cursor and a
/// single read cursor; indexing is masked with a power-of-two capacity.
/// </para>
/// </summary>
public sealed class SpscRing
{
    private readonly int[] _buffer;
    private readonly int _mask;

    // Monotonically increasing positions. Head is published by the
    // producer, tail by the consumer; volatile reads/writes plus the
    // single-writer discipline give acquire/release ordering on the
    // targets we build for (x86_64 is total-store-order enough, and
    // Volatile.* emits the required fences everywhere else).
    private long _head;
    private long _tail;

    public SpscRing(int minCapacity)
    {
        if (minCapacity < 1)
            throw new ArgumentOutOfRangeException(nameof(minCapacity));

        // Rounds up to a power of two so a cursor can be masked instead of taken modulo;
        // minCapacity 5 gives capacity 8 and mask 7.
        int cap = 1;
        while (cap < minCapacity)
            cap <<= 1;

        _buffer = new int[cap];
        _mask = cap - 1;
    }

    public int Capacity => _buffer.Length;

    /// <summary>
    /// Must equal <see cref="Capacity"/> before a channel transitions.
    /// A call racing the consumer may observe a transient value;
    /// callers treat this as advisory and recheck.
    /// </summary>
    public int Count => (int)(Volatile.Read(ref _head) - Volatile.Read(ref _tail));

    /// <returns>False when full — the frame is simply dropped.</returns>
    public bool TryEnqueue(int value)
    {
        // A plain read is enough here because only the producer writes _head.
        long head = _head;
        // Head minus tail is the fill level, so the ring never holds more than Capacity entries.
        if (head - Volatile.Read(ref _tail) >= _buffer.Length)
            return false;

        // Cursors only grow, and masking maps them to slots. For example, with capacity 8, head 13
        // is slot 5.
        _buffer[(int)(head & _mask)] = value;
        // Release: the slot write must be visible before the new head.
        Volatile.Write(ref _head, head + 1);
        return true;
    }

    /// <returns>False when empty.</returns>
    public bool TryDequeue(out int value)
    {
        // A plain read of the consumer's own cursor.
        long tail = _tail;
        if (Volatile.Read(ref _head) == tail)
        {
            value = 0;
            return false;
        }

        value = _buffer[(int)(tail & _mask)];
        // Release: the slot is reusable by the producer after this.
        Volatile.Write(ref _tail, tail + 1);
        return true;
    }

    /// <summary>
    /// Consumer-side peek at the oldest entry without removing it
    /// (pacing follows the next frame's recorded deadline).
    /// </summary>
    public bool TryPeek(out int value)
    {
        long tail = _tail;
        if (Volatile.Read(ref _head) == tail)
        {
            value = 0;
            return false;
        }

        // Tail is not advanced, so repeated peeks return the same entry until TryDequeue. Call
        // this on the consumer thread only.
        value = _buffer[(int)(tail & _mask)];
        return true;
    }
}

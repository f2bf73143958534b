namespace Airlock.Engine;

/// <summary>
/// Delay FIFO: a dedicated SPSC <see cref="SpscRing"/> carrying, in order, the slot index of each
/// emitted PROGRAM frame. The producer enqueues, the consumer dequeues; <see cref="Flush"/> is
/// called only while both are stopped.
/// </summary>
public sealed class DelayFifo
{
    /// <summary>
    /// The ring is sized to maxDepthFrames, and TryEnqueue also caps Depth at that value.
    /// </summary>
    private readonly SpscRing _ring;
    private readonly int _maxDepthFrames;
    private bool _recording;

    public DelayFifo(int maxDepthFrames)
    {
        _maxDepthFrames = maxDepthFrames;
        _ring = new SpscRing(maxDepthFrames);
    }

    public int Depth => _ring.Count;
    public int MaxDepthFrames => _maxDepthFrames;

    /// <summary>Whether recording is switched on.</summary>
    public bool Recording => Volatile.Read(ref _recording);

    public void RecordOn() => Volatile.Write(ref _recording, true);
    public void RecordOff() => Volatile.Write(ref _recording, false);

    /// <summary>Enqueue an emitted program slot index. Producer thread only; false when full.</summary>
    public bool TryEnqueue(int slot) => Depth < _maxDepthFrames && _ring.TryEnqueue(slot);

    /// <summary>Consumer only — the front program slot index.</summary>
    public bool TryDequeue(out int slot) => _ring.TryDequeue(out slot);

    /// <summary>
    /// Drain every queued index, releasing each via the producer's <paramref name="recycler"/>. Returns
    /// the input-frame-index range of the drained frames (first,last), or (-1,-1) if empty. Call only
    /// while both producer and consumer are stopped.
    /// </summary>
    public (long First, long Last) Flush(ISlotRecycler recycler, Func<int, long> inputIndexOf)
    {
        // The value -1 means no frame was drained. First and last follow dequeue order, which is
        // emit order.
        long first = -1, last = -1;
        while (_ring.TryDequeue(out int slot))
        {
            // The input index is read before Release, while the slot is still held.
            long index = inputIndexOf(slot);
            if (first < 0) first = index;
            last = index;
            recycler.Release(slot);
        }
        return (first, last);
    }
}

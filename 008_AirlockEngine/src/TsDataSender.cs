namespace Airlock.Engine;

/// <summary>
/// Sender side of the TS metadata push channel:
/// builds each packet once with a fresh
/// eventId and holds it for Repeats successful pushes before dropping it.
/// Each call to Tick pushes at most one copy of every owed element; the
/// remaining repeats come on later iterations.
/// </summary>
public sealed class TsDataSender
{
    /// <summary>Elements still owed pushes, with their remaining repeat count.</summary>
    private readonly List<(byte[] Packet, int Remaining)> _owed = new();
    private const int HeartbeatMs = 1000;

    private uint _nextEventId = 1;     // monotonic per process

    private long _oversizeDropped;
    private long _lastPushTicks;

    /// <summary>Lock-free read (Interlocked) of the running oversize-drop count.</summary>
    public long OversizeDropped => Interlocked.Read(ref _oversizeDropped);

    /// <summary>
    /// Queue one element for emission. Returns false (and counts it)
    /// if the payload won't fit the 200-byte limit.
    /// </summary>
    public bool Enqueue(byte kind, byte slot, ReadOnlySpan<byte> payload)
    {
        if (payload.Length > TsDataChannel.MaxDataBytes)
        {
            Interlocked.Increment(ref _oversizeDropped);
            return false;
        }

        var packet = new byte[TsDataChannel.BytesFor(payload.Length)];
        // Each element takes one eventId when it is built. All its repeats reuse the same bytes,
        // which is what lets TsDataDedupe drop them.
        TsDataChannel.Write(kind, slot, Interlocked.Increment(ref _nextEventId) - 1u, payload, packet);
        lock (_owed)
            _owed.Add((packet, TsDataChannel.Repeats));
        return true;
    }

    /// <summary>
    /// Called once per output iteration (display-rate cadence when idle).
    /// <paramref name="push"/> returns true when the element reached the
    /// host; false-pushed elements stay owed for the next iteration rather
    /// than being silently burned.
    /// </summary>
    public void Tick(Func<byte[], bool> push)
    {
        List<(byte[] Packet, int Remaining)> batch;
        lock (_owed)
        {
            // Snapshot and clear under the lock so push runs unlocked. Anything enqueued meanwhile
            // waits in _owed for the next tick.
            batch = new(_owed);
            _owed.Clear();
        }

        if (batch.Count == 0)
        {
            // Idle: cheap heartbeat, rate-limited to 1/s.
            if (Environment.TickCount64 - _lastPushTicks >= HeartbeatMs)
            {
                var hb = new byte[TsDataChannel.BytesFor(0)];
                TsDataChannel.Write(TsDataChannel.KindHeartbeat, 0,
                    Interlocked.Increment(ref _nextEventId) - 1u, ReadOnlySpan<byte>.Empty, hb);
                // A failed heartbeat still uses up an eventId, and the heartbeat is retried on the
                // next idle tick.
                if (push(hb))
                    _lastPushTicks = Environment.TickCount64;
            }
            return;
        }

        foreach (var (packet, remaining) in batch)
        {
            bool ok = push(packet);
            if (ok)
                _lastPushTicks = Environment.TickCount64;
            // An element with 3 repeats needs three successful pushes, one per tick.
            int left = ok ? remaining - 1 : remaining;  // a drop doesn't burn a repeat
            if (left > 0)
            {
                // Survivors are queued after anything enqueued while push ran.
                lock (_owed)
                    _owed.Add((packet, left));
            }
        }
    }
}

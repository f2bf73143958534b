using Airlock.Streaming.Rtp;

namespace Airlock.AudioDecode;

/// <summary>
/// One released codec-data event (the event IP). Owns its
/// payload bytes: leg threads own the receiver and the
/// playout-clock-driven drain may run on a different one, so nothing
/// here is a view into reused datagram storage.
/// </summary>
public readonly record struct ReleasedDataEvent(
    byte Kind, byte Slot, uint EventId, uint AudioTimestamp, byte[] Payload);

/// <summary>
/// Per-port decoder glue between an RTP data-channel receiver and the
/// stdout IPC: owns the <see cref="RtpDataChannelReceiver"/> and holds
/// verified events until the media playout clock reaches their stamp
/// (so `data_event` lines fire when the audio they annotate plays), then
/// hands them to the emit callback. One queue per decoder process —
/// matching one JSON fold and one decoder-service registration per node.
/// </summary>
public sealed class DataChannelQueue
{
    /// <summary>
    /// Events stamped more than this far past the playout clock are
    /// dropped rather than released HOURS LATER. The 32-bit session/
    /// audio TS wraps every ~29.8 h (worst clock, 44.1k); if the wrap
    /// lands exactly on an event's head start the head check passes and
    /// the backlog drains in a burst of stale control events.
    /// 30 s is far past any plausible pre-roll and far short of a wrap.
    /// </summary>
    public const int StaleFutureSeconds = 30;

    /// <summary>
    /// Hard cap on held events — malformed/adversarial traffic that
    /// never annotates media (and the wrap-dropped backlog) must not
    /// grow memory without bound.
    /// </summary>
    public const int MaxQueued = 1024;

    private readonly object _sync = new();
    private readonly List<ReleasedDataEvent> _queue = new();

    /// <summary>
    /// Payload type 99 is the data-channel PT. Reset rebuilds the receiver with the same value.
    /// </summary>
    private RtpDataChannelReceiver _receiver = new(RtpDataChannel.DefaultPayloadType);

    public long Released { get; private set; }
    public long StaleDropped { get; private set; }
    public long Overflowed { get; private set; }

    public long Packets => _receiver.Packets;
    public long Events => _receiver.Events;
    public long Duplicates => _receiver.Duplicates;
    public long Malformed => _receiver.Malformed;

    public DataChannelQueue(int tsClockRate, Action<ReleasedDataEvent> emit)
    {
        _tsClockRate = tsClockRate;
        _emit = emit;
    }

    /// <summary>Datagram ingress for a receive leg.</summary>
    public void Ingest(ReadOnlySpan<byte> datagram)
    {
        // Deliver runs inside TryIngest, so every queue mutation happens under this one lock,
        // shared with ReleaseDue and Reset.
        lock (_sync)
            _receiver.TryIngest(datagram, Deliver);
    }

    /// <summary>
    /// Release every held event whose presentation stamp the playout
    /// clock has reached (serial RTP modular compare — wrap-safe),
    /// FIFO, then drop the ones too far beyond it. O(held).
    /// </summary>
    public void ReleaseDue(uint playoutTs)
    {
        lock (_sync)
        {
            // This is a signed 32-bit serial difference. For example, an event at 100 with playout
            // at 4294967286 gives 110, which means it is still in the future across the wrap.
            static int Diff(in ReleasedDataEvent e, uint ts) =>
                unchecked((int)(e.AudioTimestamp - ts));

            // At 48000 Hz this is 1,440,000 ticks. It is computed in long so the product cannot
            // overflow int.
            long maxFuture = StaleFutureSeconds * (long)_tsClockRate;
            int expired = _queue.RemoveAll(e => Diff(in e, playoutTs) > maxFuture);
            StaleDropped += expired;

            List<ReleasedDataEvent>? due = null;
            foreach (var e in _queue)
            {
                if (Diff(in e, playoutTs) <= 0)
                    (due ??= new List<ReleasedDataEvent>()).Add(e);
            }
            // The common case of nothing being due allocates nothing.
            if (due is null) return;

            _queue.RemoveAll(e => Diff(in e, playoutTs) <= 0);
            // Stamp order, EventId-stable within a stamp.
            due.Sort((a, b) =>
            {
                // Every due diff is zero or below, so the most negative one, the oldest, sorts
                // first.
                int byStamp = Diff(in a, playoutTs).CompareTo(Diff(in b, playoutTs));
                return byStamp != 0 ? byStamp : unchecked((int)(a.EventId - b.EventId));
            });
            foreach (var e in due)
            {
                Released++;
                // _emit runs while the lock is held. A slow sink therefore stalls Ingest on every
                // leg.
                _emit(e);
            }
        }
    }

    /// <summary>Drop all held events and forget the stream (leg reset).</summary>
    public void Reset()
    {
        lock (_sync)
        {
            _queue.Clear();
            // Only the receiver's counters restart. Released, StaleDropped and Overflowed keep
            // accumulating across resets.
            _receiver = new RtpDataChannelReceiver(RtpDataChannel.DefaultPayloadType);
        }
    }

    /// <summary>
    /// Event sink — runs under the leg's lock; copies the datagram-backed
    /// payload into owned storage before it leaves the ingest call.
    /// </summary>
    private void Deliver(in RtpDataEventView e)
    {
        if (_queue.Count >= MaxQueued)
        {
            // When full, the oldest held event is dropped to make room for the new one.
            _queue.RemoveAt(0);
            Overflowed++;
        }
        _queue.Add(new ReleasedDataEvent(
            e.Kind, e.Slot, e.EventId, e.AudioTimestamp, e.Payload.ToArray()));
    }

    private readonly int _tsClockRate;
    private readonly Action<ReleasedDataEvent> _emit;
}

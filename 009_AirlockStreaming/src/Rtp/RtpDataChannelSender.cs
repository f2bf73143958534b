namespace Airlock.Streaming.Rtp;

/// <summary>
/// Packs RTP-sideband events into datagrams; every event is carried in
/// <see cref="Repeats"/> datagrams for reliability.
///
/// Flushed once per audio frame rather than once per event: coalescing
/// several events that landed in the same tick into one datagram keeps the
/// per-frame packet count bounded. Every <see cref="KeyframeIntervalMs"/> a
/// flush also carries a complete level snapshot, so a receiver that lost
/// every repeat of a one-shot change (or joined late) still converges within
/// one keyframe interval. Pulse events are not folded into the snapshot - a
/// pulse is a discrete command, not a level, and consumers tell them apart by
/// kind.
/// </summary>
public sealed class RtpDataChannelSender
{
    public const int Repeats = 3;
    public const int KeyframeIntervalMs = 1000;

    private readonly List<IRtpPacketSink> _sinks = [];
    private readonly byte[] _datagram;
    private readonly int _maxPayloadBytes;
    private readonly byte _payloadType;
    private readonly uint _ssrc;

    private readonly List<Pending> _pending = [];
    /// <summary>
    /// The sorted dictionary makes snapshots list slots in ascending slot order.
    /// </summary>
    private readonly SortedDictionary<byte, byte> _slotLevels = [];

    private ushort _seq;
    private uint _nextEventId;
    /// <summary>
    /// Example: a first Tick at nowMs 0 gives 0 - (-1000) = 1000, so a snapshot goes out
    /// immediately.
    /// </summary>
    private long _lastKeyframeMs = -1000;   // force one on the first tick

    /// <summary>Packets are serialized then handed to the sinks; the span is
    /// only valid for the call.</summary>
    public RtpDataChannelSender(uint ssrc, int payloadType = RtpDataChannel.DefaultPayloadType,
        int mtu = 1400, ushort? initialSequence = null, uint? initialEventId = null)
    {
        _ssrc = ssrc;
        _payloadType = (byte)payloadType;
        // The payload budget is the MTU less the 12-byte RTP header.
        _maxPayloadBytes = mtu - RtpHeader.Bytes;
        _datagram = new byte[mtu];
        _seq = initialSequence ?? (ushort)Random.Shared.Next(ushort.MaxValue);
        _nextEventId = initialEventId ?? (uint)Random.Shared.Next();
    }

    public long PacketsEmitted { get; private set; }
    public long EventsQueued { get; private set; }
    public long OversizeDropped { get; private set; }

    public void AddSink(IRtpPacketSink sink) => _sinks.Add(sink);

    /// <summary>Queue a slot's new GPIO levels (low five bits). Recorded for
    /// the next snapshot as well.</summary>
    public void QueueGpioLevel(byte slot, byte levels, uint audioTs)
    {
        // The level is recorded before queueing, so the next snapshot carries it even if every
        // repeat is lost.
        _slotLevels[slot] = (byte)(levels & 0x1F);
        Queue(RtpDataChannel.KindGpioLevel, slot, [(byte)(levels & 0x1F)], audioTs);
    }

    /// <summary>Queue a GPIO pulse request (low five bits).</summary>
    public void QueueGpioPulse(byte slot, byte pins, uint audioTs)
        => Queue(RtpDataChannel.KindGpioPulse, slot, [(byte)(pins & 0x1F)], audioTs);

    /// <summary>Queue a small data message. A message longer than
    /// <see cref="RtpDataChannel.MaxDataBytes"/> is dropped and counted.</summary>
    public void QueueData(byte streamId, ReadOnlySpan<byte> message, uint audioTs)
    {
        if (message.Length > RtpDataChannel.MaxDataBytes) { OversizeDropped++; return; }
        // The caller's span does not outlive the call.
        Queue(RtpDataChannel.KindData, streamId, message.ToArray(), audioTs);
    }

    private void Queue(byte kind, byte slot, byte[] payload, uint audioTs)
    {
        _pending.Add(new Pending
        {
            Kind = kind,
            Slot = slot,
            Id = _nextEventId++,
            AudioTs = audioTs,
            Payload = payload,
            CarriesLeft = Repeats,
        });
        EventsQueued++;
    }

    /// <summary>Flush pending events (call once per audio frame cadence).
    /// <paramref name="nowMs"/> drives the keyframe.</summary>
    public void Tick(uint audioTs, long nowMs)
    {
        // The snapshot is appended after the events already queued and is carried only once. The
        // next interval sends a fresh one instead of repeating it.
        if (nowMs - _lastKeyframeMs >= KeyframeIntervalMs)
        {
            _lastKeyframeMs = nowMs;
            // Snapshot: the last queued level of every slot.
            var body = new byte[1 + _slotLevels.Count * 2];
            body[0] = (byte)_slotLevels.Count;
            int o = 1;
            foreach (var (slot, levels) in _slotLevels) { body[o++] = slot; body[o++] = levels; }
            _pending.Add(new Pending { Kind = RtpDataChannel.KindKeyframe, Slot = 0,
                Id = _nextEventId++, AudioTs = audioTs, Payload = body, CarriesLeft = 1 });
        }

        // Each pass builds one datagram until every event with carries left has been written once
        // this tick.
        int next = 0;
        while (next < _pending.Count)
        {
            // Events start after the RTP header plus the tag and count bytes.
            int q = RtpHeader.Bytes + 2;
            byte count = 0;
            for (; next < _pending.Count; next++)
            {
                var e = _pending[next];
                if (e.CarriesLeft > 0)
                {
                    int need = RtpDataChannel.EventHeaderBytes + e.Payload.Length;
                    // An event that doesn't fit ends this datagram and leads the next one.
                    if (q + need > RtpHeader.Bytes + _maxPayloadBytes) break;
                    q += RtpDataChannel.WriteEvent(_datagram.AsSpan(q), e.Kind, e.Slot, e.Id, e.AudioTs, e.Payload);
                    // Each event is written at most once per tick, so its Repeats copies go out on
                    // consecutive ticks.
                    e.CarriesLeft--;
                    // The count field is one byte, so a datagram is closed at 255 events. next is
                    // advanced past the event just written.
                    if (++count == byte.MaxValue) { next++; break; }
                }
            }
            // If nothing fit, packing stops, and the remaining events wait for a later tick.
            if (count == 0) break;
            // The tag byte is always 1, which is the same value as KindGpioLevel. The receiver
            // checks for it.
            _datagram[RtpHeader.Bytes] = RtpDataChannel.KindGpioLevel;
            _datagram[RtpHeader.Bytes + 1] = count;   // count, fits: count ≤ 255
            // All datagrams of one tick share audioTs, while the sequence number increments per
            // datagram.
            RtpHeader.Write(_datagram, _payloadType, false, _seq, audioTs, _ssrc);
            _seq++;
            PacketsEmitted++;
            var span = _datagram.AsSpan(0, q);
            // Sinks get a view of the shared buffer, which the next datagram overwrites.
            foreach (var sink in _sinks) sink.Send(span);
        }

        // Spent events are purged only after packing, so indices stay stable while looping.
        _pending.RemoveAll(p => p.CarriesLeft <= 0);
    }

    private sealed class Pending
    {
        public required byte Kind;
        public required byte Slot;
        public required uint Id;
        public required uint AudioTs;
        public required byte[] Payload;
        public int CarriesLeft;
    }
}

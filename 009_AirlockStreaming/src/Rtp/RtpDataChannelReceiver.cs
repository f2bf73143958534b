namespace Airlock.Streaming.Rtp;

/// <summary>
/// Unpacks RTP-sideband datagrams. The first source SSRC is latched and
/// everything else dropped. Events are dispatched as they arrive, deduped by
/// event id, so the sender's redundant copies are delivered only once.
/// </summary>
public sealed class RtpDataChannelReceiver
{
    private uint _highestId;
    private ulong _seenBitmap;   // bit n = (_highestId - n) was seen
    private bool _any;
    private uint _ssrc;
    private bool _ssrcLatched;

    private readonly int _payloadType;
    public RtpDataChannelReceiver(int payloadType = RtpDataChannel.DefaultPayloadType)
    {
        _payloadType = payloadType;
    }

    public long Packets { get; private set; }
    public long Events { get; private set; }
    public long Duplicates { get; private set; }
    public long Malformed { get; private set; }
    public long Keyframes { get; private set; }
    /// <summary>The latched sender SSRC.</summary>
    public uint Ssrc => _ssrc;

    /// <summary>Parse a datagram and dispatch every unseen, well-formed event.</summary>
    public bool TryIngest(ReadOnlySpan<byte> datagram, RtpDataEventSink sink)
    {
        // The payload type is checked before latching, so a foreign packet type cannot claim the
        // SSRC.
        if (!RtpHeader.TryParse(datagram, out var hdr, out int off, out int len) || hdr.PayloadType != _payloadType)
        { Malformed++; return false; }
        // The first accepted datagram fixes the sender. Datagrams from any other SSRC are counted
        // as malformed.
        if (!_ssrcLatched) { _ssrc = hdr.Ssrc; _ssrcLatched = true; }
        else if (hdr.Ssrc != _ssrc) { Malformed++; return false; }

        var body = datagram.Slice(off, len);
        if (body.Length < 2 || body[0] != RtpDataChannel.KindGpioLevel) { Malformed++; return false; }
        Packets++;
        int count = body[1];
        int o = 2;
        // Events dispatched before a truncated one stay dispatched, and the rest of that datagram
        // is abandoned.
        for (int i = 0; i < count; i++)
        {
            int n = RtpDataChannel.TryReadEvent(body[o..], out var ev);
            if (n == 0) { Malformed++; return false; }
            o += n;

            // Dedupe runs before dispatch, so each redundant copy reaches the sink once.
            if (!MarkNew(ev.EventId)) { Duplicates++; continue; }
            Events++;
            if (ev.Kind == RtpDataChannel.KindKeyframe) Keyframes++;
            sink(ev);
        }
        return true;
    }

    /// <summary>Sliding-window dedupe over event ids (64 wide - ids further
    /// behind the newest one are treated as duplicates).</summary>
    private bool MarkNew(uint id)
    {
        // The first id seeds the window with only itself marked as seen.
        if (!_any) { _any = true; _highestId = id; _seenBitmap = 1; return true; }
        // The signed difference survives wrap. Example: highest 0xFFFFFFFF and id 1 give diff 2.
        // An id more than 2^31 ahead reads as old.
        int diff = unchecked((int)(id - _highestId));
        if (diff > 0)
        {
            // A jump of 64 or more resets the window instead of shifting, because ulong shift
            // counts are taken mod 64.
            _seenBitmap = diff >= 64 ? 1 : (_seenBitmap << diff) | 1;
            _highestId = id;
            return true;
        }
        int back = -diff;
        if (back >= 64) return false;   // ancient - treat as duplicate
        ulong bit = 1UL << back;
        if ((_seenBitmap & bit) != 0) return false;
        _seenBitmap |= bit;
        return true;
    }
}

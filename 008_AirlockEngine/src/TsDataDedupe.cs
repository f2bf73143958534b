namespace Airlock.Engine;

/// <summary>
/// Receive-side dedupe of the ×3 repeats: tell
/// the eventIds of packets we've already applied from the fresh ones. We
/// layer this on top of the client's upsert + cancel-on-death since those
/// alone don't dedupe the repeats.
///
/// <para>
/// Tracks the highest eventId seen plus a 64-wide bitmask of the ids just
/// below it, which is enough for the sender's strictly-increasing eventId
/// stream even with one packet interleaved between repeats of another. Ids
/// more than 64 behind the high-water mark are treated as already seen —
/// a producer can't legitimately lag that far inside one display.
/// </para>
/// </summary>
public sealed class TsDataDedupe
{
    private const int WindowBits = 64;

    private uint _maxId;
    private ulong _mask;     // bit i set ⇒ _maxId − i already seen
    private bool _any;

    /// <summary>True ⇒ first time this eventId has been seen.</summary>
    public bool Accept(uint eventId)
    {
        if (!_any)
        {
            _any = true;
            _maxId = eventId;
            // Bit 0 stands for _maxId itself.
            _mask = 1;
            return true;
        }

        // Subtracting as uint, then casting, gives a signed distance across wraparound: _maxId
        // 0xFFFFFFFF and eventId 0 give diff 1.
        int diff = unchecked((int)(eventId - _maxId));
        if (diff > 0)                 // advance the window
        {
            // The guard is needed because C# masks a ulong shift count to six bits, so shifting by
            // 64 would leave the mask unchanged.
            _mask = diff >= WindowBits ? 1 : (_mask << diff) | 1;
            _maxId = eventId;
            return true;
        }

        int back = -diff;             // how far behind the high-water mark
        if (back >= WindowBits)
            return false;             // outside the window ⇒ already seen
        ulong bit = 1UL << back;
        if ((_mask & bit) != 0)
            return false;
        _mask |= bit;
        return true;
    }
}

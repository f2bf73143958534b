using System.Buffers.Binary;

namespace Airlock.Engine;

/// <summary>
/// SCTE-35 trigger control record, written by the Engine into a <see cref="EncodeRing"/> control slot
/// (<see cref="EncodeRing.ControlSlotBytes"/> = 256 B) and read back by the Service.
/// </summary>
public readonly record struct EncodeTriggerRecord(
    long TriggerOutputFrameIndex,      // output frame index at which the splice applies
    uint SpliceEventId,
    bool OutOfNetwork,                 // true = leaving the network (CueOut), false = returning (CueIn)
    bool Cancel,                       // splice_event_cancel_indicator
    bool AutoReturn,                   // auto_return
    uint PreRoll35Ms,                  // pre-roll in ms
    uint BreakDurationMs,              // break duration in ms
    ushort UniqueProgramId,
    byte AvailNum,                     // avail_num
    byte AvailsExpected)               // avails_expected
{
    /// <summary>ABI magic "AEVT", little-endian.</summary>
    public const uint Magic = 0x54564541u;
    /// <summary>
    /// Fixed record size, which fits within one 256 B control slot.
    /// </summary>
    public const int Bytes = 40;

    private const ushort FlagOutOfNetwork = 1 << 0;
    private const ushort FlagCancel       = 1 << 1;
    private const ushort FlagAutoReturn   = 1 << 2;

    /// <summary>Serialise to a little-endian byte layout: magic(4) version(2) flags(2)
    /// triggerOutputFrameIndex(8) spliceEventId(4) preRoll35Ms(4) breakDurationMs(4) uniqueProgramId(2)
    /// availNum(1) availsExpected(1) + 8 B zero reserved (total 40 B).</summary>
    public int Write(Span<byte> dest)
    {
        // dest must hold at least Bytes. A shorter span throws, possibly after earlier fields have
        // been written.
        BinaryPrimitives.WriteUInt32LittleEndian(dest, Magic);
        // Version 1; TryParse rejects any other value.
        BinaryPrimitives.WriteUInt16LittleEndian(dest[4..], 1);
        ushort flags = 0;
        if (OutOfNetwork) flags |= FlagOutOfNetwork;
        if (Cancel) flags |= FlagCancel;
        if (AutoReturn) flags |= FlagAutoReturn;
        BinaryPrimitives.WriteUInt16LittleEndian(dest[6..], flags);
        BinaryPrimitives.WriteInt64LittleEndian(dest[8..], TriggerOutputFrameIndex);
        BinaryPrimitives.WriteUInt32LittleEndian(dest[16..], SpliceEventId);
        BinaryPrimitives.WriteUInt32LittleEndian(dest[20..], PreRoll35Ms);
        BinaryPrimitives.WriteUInt32LittleEndian(dest[24..], BreakDurationMs);
        BinaryPrimitives.WriteUInt16LittleEndian(dest[28..], UniqueProgramId);
        dest[30] = AvailNum;
        dest[31] = AvailsExpected;
        // Zeroed so a reused control slot carries no stale bytes.
        dest.Slice(32, 8).Clear();   // reserved
        return Bytes;
    }

    /// <summary>Parse a control-slot payload; false on bad magic/version/size.</summary>
    public static bool TryParse(ReadOnlySpan<byte> src, out EncodeTriggerRecord record)
    {
        record = default;
        // Bytes beyond the first 40 are ignored, so a whole 256 B slot can be passed in.
        if (src.Length < Bytes) return false;
        if (BinaryPrimitives.ReadUInt32LittleEndian(src) != Magic) return false;
        if (BinaryPrimitives.ReadUInt16LittleEndian(src[4..]) != 1) return false;
        // Unknown flag bits and the reserved bytes are not checked.
        ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(src[6..]);
        long f = BinaryPrimitives.ReadInt64LittleEndian(src[8..]);
        uint id = BinaryPrimitives.ReadUInt32LittleEndian(src[16..]);
        bool cancel  = (flags & FlagCancel) != 0; bool oon = (flags & FlagOutOfNetwork) != 0; bool ar = (flags & FlagAutoReturn) != 0;
        record = new EncodeTriggerRecord(f, id, oon, cancel, ar,
            BinaryPrimitives.ReadUInt32LittleEndian(src[20..]),
            BinaryPrimitives.ReadUInt32LittleEndian(src[24..]),
            BinaryPrimitives.ReadUInt16LittleEndian(src[28..]),
            src[30], src[31]);
        return true;
    }

    /// <summary>Compute the splice PTS (90 kHz, mod 2^33, clamped non-negative) for the trigger frame from
    /// the run's anchor PTS (<paramref name="anchorPtsNs"/>, ns) and frame duration, plus the pre-roll
    /// <paramref name="preRollMs"/>.</summary>
    public static ulong ComputeSplicePts90k(ulong anchorPtsNs, long anchorFrameIndex,
        long triggerFrameIndex, ulong frameDurationNs, uint preRollMs)
    {
        // Negative when the trigger precedes the anchor; a total below zero is clamped to 0.
        long frames = triggerFrameIndex - anchorFrameIndex;
        long baseNs = (long)anchorPtsNs + frames * (long)frameDurationNs;
        if (baseNs < 0) baseNs = 0;
        // Splitting into whole milliseconds and remainder avoids overflowing baseNs × 90. Example:
        // 1_000_500_000 ns gives 1000 × 90 + 500_000 × 90 / 1_000_000 = 90045 ticks. The mask then
        // wraps the result to 33 bits.
        ulong base90k = (ulong)((baseNs / 1_000_000) * 90 + (baseNs % 1_000_000) * 90 / 1_000_000) & Scte35Encoder.PtsMask;
        // Pre-roll is 90 ticks per ms (2000 ms gives 180000). It is computed as long so it cannot
        // overflow uint.
        return Scte35Encoder.AddPts(base90k, preRollMs * 90L);
    }
}

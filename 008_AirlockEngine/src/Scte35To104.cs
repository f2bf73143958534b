namespace Airlock.Engine;

/// <summary>Pure SCTE-35 ↔ SCTE-104 mapping logic.</summary>
public static class Scte35To104
{
    /// <summary>
    /// Returns milliseconds from arrival to the splice point, or 0 for a cancel, an immediate
    /// splice or a missing time. For example, splice 900000 with PCR 540000 gives 360000 ticks,
    /// which is 4000 ms.
    /// </summary>
    public static uint PreRollMsFor(in Scte35Section s, ulong pcrAtArrival90k)
    {
        if (s.SpliceInsert is not { Cancel: false, SplicePts90k: not 0 })
            return 0;

        if (s.EffectivePts90k is not { } eff)
            return 0;

        long delta = Pts33Diff(eff, pcrAtArrival90k & Scte35Encoder.PtsMask);
        // A splice time already passed yields 0.
        return delta > 0 ? (uint)((ulong)delta / 90) : 0;
    }

    public static bool PreRollBelowFloor(uint preRollMs) => preRollMs < 4000;

    /// <summary>Only a valid section carrying a splice_insert maps onto an SCTE-104 splice request.</summary>
    public static bool IsConvertible(in Scte35Section s) => s.IsValid && s.SpliceInsert is not null;

    public static SpliceRequest RequestFor(in Scte35Section s, uint preRollMs)
    {
        var x = s.SpliceInsert!.Value;
        var type = x switch
        {
            { Cancel: true } => SpliceInsertType.SpliceCancel,
            { OutOfNetwork: true, SplicePts90k: 0 } => SpliceInsertType.SpliceStartImmediate,
            { OutOfNetwork: true } => SpliceInsertType.SpliceStartNormal,
            { SplicePts90k: 0 } => SpliceInsertType.SpliceEndImmediate,
            _ => SpliceInsertType.SpliceEndNormal,
        };
        // 9000 ticks is 0.1 s, so 30 s (2700000 ticks) becomes 300; values are capped at 65535.
        ushort dur = x.BreakDuration90k is { } d ? (ushort)Math.Min(ushort.MaxValue, d / 9000) : (ushort)0;
        return new(type, x.SpliceEventId, x.UniqueProgramId, (ushort)Math.Min(ushort.MaxValue, preRollMs),
            dur, x.AvailNum, x.AvailsExpected, x.AutoReturn);
    }

    /// <summary>(event id, type) key and 33-bit time of a splice_insert, for repeat suppression.</summary>
    public static (long Key, ulong Pts) OccurrenceOf(in Scte35Section s)
    {
        var x = s.SpliceInsert!.Value;
        byte type = x.Cancel ? (byte)2 : x.OutOfNetwork ? (byte)1 : (byte)0;
        // The low 2 bits hold the type (0 end, 1 start, 2 cancel), so a start and an end with the
        // same id never match.
        return (((long)x.SpliceEventId << 2) | type, s.EffectivePts90k ?? 0);
    }

    /// <summary>Two splice_insert occurrences are repeats if they share (id, type) and are within ±90 ticks (1 ms).</summary>
    public static bool IsRepeat((long Key, ulong Pts) a, (long Key, ulong Pts) b)
        => a.Key == b.Key && Math.Abs(Pts33Diff(a.Pts, b.Pts)) <= 90;

    /// <summary>Signed modular difference (a - b) on the 33-bit clock, in [-2^32, 2^32).</summary>
    public static long Pts33Diff(ulong a, ulong b)
    {
        // Example: a=5, b=2^33-5 gives 10 across the wrap.
        long d = (long)((a - b) & Scte35Encoder.PtsMask);
        return d < (1L << 32) ? d : d - (1L << 33);
    }
}

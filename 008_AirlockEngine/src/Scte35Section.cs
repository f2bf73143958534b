/*
 * Holds one decoded section. IsValid and CrcOk are independent, so a parsed section may still fail
 * its CRC.
 */
namespace Airlock.Engine;

public readonly record struct Scte35Section(
    bool IsValid,
    bool CrcOk,
    byte CommandType,
    ulong PtsAdjustment90k,
    Scte35SpliceInsert? SpliceInsert,
    ulong? TimeSignalPts90k,
    Scte35Segmentation? Segmentation)
{
    public static Scte35Section Invalid => new(false, false, 0, 0, null, null, null);

    /// <summary>Splice time with pts_adjustment applied; null when the section carries no time.</summary>
    public ulong? EffectivePts90k
    {
        get
        {
            // A present splice_insert wins even with pts 0, so a time_signal value is only used
            // without one.
            ulong? pts = SpliceInsert?.SplicePts90k ?? TimeSignalPts90k;
            return pts is { } v ? Scte35Encoder.AddPts(v, (long)PtsAdjustment90k) : null;
        }
    }

    public uint? EventId => SpliceInsert?.SpliceEventId ?? Segmentation?.SegmentationEventId;
}

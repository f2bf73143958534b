namespace Airlock.Engine;

/// <summary>
/// A SCTE-35 splice_insert command in conversion-ready (decoded) form. 90 kHz vs SCTE-104's ms
/// and u16-tenths durations — <see cref="Scte35Encoder.WriteSpliceInsert"/> writes its section.
/// </summary>
public readonly record struct Scte35SpliceInsert(
    uint SpliceEventId, bool OutOfNetwork, ulong SplicePts90k, ulong? BreakDuration90k,
    bool AutoReturn, ushort UniqueProgramId, byte AvailNum, byte AvailsExpected, bool Cancel = false);

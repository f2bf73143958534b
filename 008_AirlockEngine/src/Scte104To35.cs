namespace Airlock.Engine;

/// <summary>
/// Policy constants and projections for the SCTE-104 → SCTE-35 cue conversion.
/// A third-party box whose splice pre-roll (≈0.5 s) is shorter than the endpoint's pipeline
/// latency needs a floor, and an element striping the same cue across overlapping packets needs
/// deduplication.
/// </summary>
public static class Scte104To35
{
    /// <summary>Minimum SCTE-35 pre-roll: below this the break fires before the endpoint is ready.</summary>
    public const uint PreRollFloorMs = 4_000;

    /// <summary>
    /// Deduplication window in output frames. An element re-sends a cue in consecutive datagrams
    /// within a few milliseconds; the span covers two frames.
    /// </summary>
    public const int DedupeWindowFrames = 2;

    /// <summary>
    /// The pre-roll a cue requests, in ms. Immediate inserts force 0;
    /// <see cref="PreRollBelowFloor"/> reports when the floor then overrides a sub-floor pre-roll.
    /// </summary>
    public static uint PreRollMsFor(in Scte104Cue cue)
        => IsImmediate(cue) ? 0u : cue.Splice.PreRollMs;

    /// <summary>
    /// True when a non-immediate splice requests a pre-roll under the floor.
    /// </summary>
    public static bool PreRollBelowFloor(in Scte104Cue cue)
        => !IsImmediate(cue) && cue.HasSplice
            && cue.Splice.PreRollMs < PreRollFloorMs;

    /// <summary>
    /// Identity of a cue for deduplication: event id plus insert type, so a start and its cancel
    /// never dedupe each other.
    /// </summary>
    public static long DedupeKey(in Scte104Cue cue)
        => unchecked((long)((ulong)cue.Splice.SpliceEventId << 8) | (byte)cue.Splice.InsertType);

    /// <summary>True when a cue with the same key was accepted within the dedup window.</summary>
    public static bool IsDuplicate(long key, long frame, long lastKey, long lastFrame)
        => key == lastKey && frame >= lastFrame && frame - lastFrame <= DedupeWindowFrames;

    /// <summary>
    /// The trigger record a firing cue becomes on the marker text channel — conversion stays here
    /// in the engine; the host only relays the record.
    /// </summary>
    public static EncodeTriggerRecord RecordFor(in Scte104Cue cue, long outputFrameIndex)
        => new(
            TriggerOutputFrameIndex: outputFrameIndex,
            SpliceEventId: cue.Splice.SpliceEventId,
            OutOfNetwork: cue.IsBreakStart,
            Cancel: cue.Splice.InsertType == SpliceInsertType.SpliceCancel,
            AutoReturn: cue.Splice.AutoReturn,
            PreRoll35Ms: PreRollMsFor(cue),
            BreakDurationMs: (uint)cue.Splice.BreakDurationTenths * 100,
            UniqueProgramId: cue.Splice.UniqueProgramId,
            AvailNum: cue.Splice.AvailNum,
            AvailsExpected: cue.Splice.AvailsExpected);

    /// <summary>
    /// Only the two immediate insert types count. For these, PreRollMsFor returns 0 and
    /// PreRollBelowFloor is false, so the pre-roll carried on the wire never reaches the trigger
    /// record.
    /// </summary>
    private static bool IsImmediate(in Scte104Cue cue) =>
        cue.Splice.InsertType is SpliceInsertType.SpliceStartImmediate or SpliceInsertType.SpliceEndImmediate;
}

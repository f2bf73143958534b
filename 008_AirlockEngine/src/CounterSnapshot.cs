namespace Airlock.Engine;

/// <summary>
/// Immutable telemetry snapshot — wire-serializable as-is (M.7). <see cref="DepthFrames"/> is the
/// instantaneous FIFO depth added for the operator panel and the SCTE invariant checker.
/// </summary>
public readonly record struct CounterSnapshot(
    long FramesIn,
    long FramesOut,
    long AudioFramesIn,
    long AudioFramesOut,
    long Drops,
    long HoldRepeats,
    int DepthFrames,
    long MetadataIn,
    long MetadataOut,
    long ScteSeen,
    long ScteInserted,
    long ScteAbsoluteAlarms,
    long ScteSkipDrops,
    long TransitionCount,
    long LastTransitionFrameError,
    long DeadlineEmissions,
    long RephaseEvents,
    // Free-run compensation move: exact duplicate of the held/newest output slot emitted
    // because the delay FIFO was below its clean target on the output clock. A healthy
    // runner shows a steady non-zero rate (~1 per depth-maintenance period); field-mix /
    // decklink runs are classified on this staying non-zero end to end.
    long DepthMaintRepeats = 0,
    // Single-var-sources: newest-wins supersedes — already-rendered delayed-ring slots the
    // scheduler skipped because newer ones were ready (not real drops).
    long SupersededFrames = 0);

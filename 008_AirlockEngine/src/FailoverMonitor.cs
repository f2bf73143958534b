namespace Airlock.Engine;

/// <summary>
/// Pure decision logic for relay failover, with no I/O so the cascade can be
/// tested against a scripted heartbeat-age sequence. Owns the Phase transition
/// and tells the caller what to do about it.
///
/// State machine:
///   Standby ──miss──▶ PassThrough ──fresh──▶ AwaitingFailback
///      ▲                  │   ▲                    │  │
///      ├──fresh+autoFailback┘   └───────miss────────┘  │
///      └──────────────failback requested────────────────┘
/// </summary>
public sealed class FailoverMonitor
{
    private readonly long thresholdMs;
    private readonly bool autoFailback;
    public FailoverPhase Phase { get; private set; } = FailoverPhase.Standby;

    /// <param name="missThresholdMs">
    /// How long the active relay's feed must be stale before failing over.
    /// </param>
    public FailoverMonitor(long missThresholdMs, bool autoFailback = false)
    {
        thresholdMs  = missThresholdMs;
        this.autoFailback = autoFailback;
    }

    /// <summary>
    /// One decision per engine tick. <paramref name="worstAgeMs"/> is the age
    /// of the feed being watched.
    /// <paramref name="failbackRequested"/> is the operator's request flag.
    /// Returns what the caller should DO; when it returns Yield the Phase is
    /// already Standby.
    /// </summary>
    public FailoverAction Poll(long worstAgeMs, bool failbackRequested)
    {
        // The comparison is strict, so an age exactly equal to the threshold still counts as
        // fresh; a channel that never beat reports long.MaxValue and always counts as missing.
        bool missing = worstAgeMs > thresholdMs;
        switch (Phase)
        {
            case FailoverPhase.Standby:
                return missing
                    ? (Phase = FailoverPhase.PassThrough, FailoverAction.EngagePassThrough).Item2
                    : FailoverAction.None;

            case FailoverPhase.PassThrough:
                // Staying in PassThrough while the feed is still stale means EngagePassThrough is
                // returned only once per outage, not on every tick.
                if (missing) return FailoverAction.None;
                if (autoFailback) { Phase = FailoverPhase.Standby;          return FailoverAction.Yield; }
                // Without auto failback, a fresh feed only arms the failback; the operator's
                // request is needed to yield, and another miss drops back to PassThrough without
                // re-engaging.
                Phase = FailoverPhase.AwaitingFailback;
                return FailoverAction.None;

            case FailoverPhase.AwaitingFailback:
                if (missing) { Phase = FailoverPhase.PassThrough; return FailoverAction.None; }
                // A request is honoured only while the feed is fresh; a miss on the same tick
                // takes priority and returns to PassThrough.
                if (failbackRequested) { Phase = FailoverPhase.Standby; return FailoverAction.Yield; }
                return FailoverAction.None;
        }
        return FailoverAction.None;
    }
}

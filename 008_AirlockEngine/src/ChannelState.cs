namespace Airlock.Engine;

/// <summary>Video channel delay state.</summary>
public enum ChannelState { Live, Building, Delayed, RollingOut, Dumping }

/// <summary>What a channel reports over its notification sink.</summary>
public enum ChannelEvent
{
    EnteredBuilding,
    BuildComplete,
    EnteredRollingOut,
    RolloutComplete,
    Dumped,
    ReturnedToLive,
    InvalidCommand,
    FreezeStarted,
    SessionFilled,
    SessionSpliced,
    OperatorClearRequired,
    PgmDropped,
    VideoFrameSkip,
}

/// <summary>Outcome of assigning or reconfiguring a channel's fill (or frozen build).</summary>
public enum FillAssignResult { Accepted, RejectedNotLive, RejectedDepthLicence, ExceedsMaxDepth }

namespace Airlock.Engine;

/// <summary>Audio delay line state, published through the heartbeat as an int (0 = Idle).</summary>
public enum AudioDelayState { Idle, Building, InDelay, Exiting, Balanced, PendingWithhold }

/// <summary>What the controller asks the audio delay to do; carried as an int in the heartbeat.</summary>
public enum AudioCommandKind
{
    None,
    Build,
    Cough,
    Dump,
    DumpAll,
    Censor,
    Exit,
    ExitCompress,
    ExitRollout,
    CoughOn,
    CoughOff,
    CensorOn,
    CensorOff,
    ForceCensorOff,
    CoughPostOn,
    CoughPostOff,
    CensorPostOn,
    CensorPostOff,
    Cue,
    Take,
    Release,
    Reset,
    Hold,
    Silence,
    PunchIn,
    PunchOut,
    Break,
    Freeze,
    Stop,
    SetLiveCensor,
    SetClipCensor,
    FadeToLive,
    FadeToClip,
    FadeToBlack,
}

/// <summary>A command for the audio delay, with who sent it.</summary>
public readonly record struct AudioDelayCommand(AudioCommandKind Kind, string Source = "unknown",
    string Principal = "unknown");

/// <summary>What happened in the audio delay.</summary>
public enum AudioDelayEvent
{
    Built,
    EnteredDelay,
    Coughed,
    Dumped,
    DumpedAll,
    DumpClearedAll,
    Censored,
    Exiting,
    WentLive,
    RolloutDrained,
    HeldTimedOut,
    InvalidCommand,
}

/// <summary>
/// An event from the audio delay, with the command it concerns, the depth in ms before and after,
/// and the frames a dump discarded.
/// </summary>
public readonly record struct AudioDelayNotification(AudioDelayEvent Event, AudioCommandKind Command,
    int DepthMsBefore, int DepthMsAfter, int DiscardedFrames);

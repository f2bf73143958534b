namespace Airlock.Scripting;

/// <summary>
/// The <c>channel</c> snapshot the host hands to a tick hook.
/// </summary>
public readonly record struct ChannelInfo(
    int Channel,
    string State,
    int DepthFrames,
    long OutputFrameIndex,
    bool EncodeEnabled);

/// <summary>Audio channel snapshot handed to a tick hook, if one is attached.</summary>
public readonly record struct AudioInfo(
    int Channel,
    bool Running,
    string State,
    int DepthMs,
    bool Alarm);

namespace Airlock.Engine;

/// <summary>
/// An event delivered over the channel's notification sink, with the command it
/// concerns, the output frame it happened at and the break it spans.
/// </summary>
public readonly record struct ChannelNotification(ChannelEvent Event, ChannelCommand Command,
    long OutputFrameIndex, int BreakDurationFrames, long SkipFirst = -1, long SkipLast = -1);

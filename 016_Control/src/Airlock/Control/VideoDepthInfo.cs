namespace Airlock.Control;

/// <summary>
/// A video channel's delay as the data routes arm messages with: the core's state name,
/// its depth and one frame's duration, both in milliseconds.
/// </summary>
public readonly record struct VideoDepthInfo(string State, double DepthMs, double FrameMs);

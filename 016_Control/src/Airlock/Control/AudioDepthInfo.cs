using Airlock.Engine;

namespace Airlock.Control;

/// <summary>
/// The active audio delay depth reported for display. State is a short
/// status label; DepthMs is the delay depth in milliseconds;
/// PostCensorOffsetMs is the extra offset in milliseconds applied after a
/// censor action.
/// </summary>
public readonly record struct AudioDepthInfo(
    string State,
    double DepthMs,
    int PostCensorOffsetMs);

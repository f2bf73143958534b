/*
 * Immutable snapshot of an audio delay's health and active modes; records compare by value, and
 * AudioDelayState comes from the engine namespace.
 */
using Airlock.Engine;

namespace Airlock.Control;

/// <summary>
/// Trailing flags and timestamps default to false and null, so callers can omit them.
/// </summary>
public sealed record AudioDelayStatus(
    bool Enabled,
    bool Running,
    int? Pid,
    int Restarts,
    bool Alarm,
    AudioDelayState State,
    int DepthMs,
    double? HeartbeatAgeSeconds,
    string? LastExit,
    string? LastError,
    bool CoughActive = false,
    bool CensorActive = false,
    bool PostCoughActive = false,
    bool PostCensorActive = false,
    bool SilenceActive = false,
    DateTime? AlarmSinceUtc = null,
    DateTime? SilenceSinceUtc = null);

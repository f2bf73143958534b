namespace Airlock.Control;

/// <summary>
/// One display row of the live alarm set after <see cref="AlarmOverlayService.Apply"/>: the alarm
/// plus its acknowledgement (who and when), if any.
/// </summary>
public sealed record ActiveAlarmView(
    int Channel,
    string ChannelName,
    string Code,
    string FriendlyName,
    string Category,
    string Severity,
    DateTime SinceUtc,
    bool Acked,
    string? AckedBy,
    DateTime? AckedAtUtc);

namespace Airlock.Control;

/// <summary>
/// One alarm live right now, as <see cref="AlarmSnapshotProvider"/> reports it. Category is the
/// wire key (<see cref="AlarmCatalog.CategoryKey"/>); SinceUtc marks the raise, so an ack or dismissal
/// is tied to it.
/// </summary>
public sealed record ActiveAlarm(
    int Channel,
    string ChannelName,
    string Code,
    string FriendlyName,
    string Category,
    string Severity,
    DateTime SinceUtc);

namespace Airlock.Control;

/// <summary>
/// One debounced alarm transition handed to <see cref="AlertMailer"/>: Active is true on assert, false on
/// restore; ActiveDurationSeconds is set on a restore only (null when the episode start was lost).
/// Category is the wire key (<see cref="AlarmCatalog.CategoryKey"/>).
/// </summary>
public sealed record AlarmAlert(
    int Channel,
    string ChannelName,
    string Code,
    string FriendlyName,
    string Category,
    string Severity,
    bool Active,
    DateTime WhenUtc,
    double? ActiveDurationSeconds);

namespace Airlock.Control;

/// <summary>
/// Alarm e-mail debounce (<see cref="AlarmDebouncer"/>): an alarm is mailed once present for
/// <see cref="ActiveHoldoffSeconds"/>, its restore once absent for <see cref="RestoredStableSeconds"/>,
/// and a new episode waits <see cref="CooldownSeconds"/> after the previous alarm mail.
/// </summary>
public sealed class AlarmEmailSettings
{
    public int ActiveHoldoffSeconds { get; set; } = 15;
    public int RestoredStableSeconds { get; set; } = 30;
    public int CooldownSeconds { get; set; } = 300;
}

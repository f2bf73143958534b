namespace Airlock.Control;

/// <summary>
/// Shared shape of the per-channel daypart schedules: the days (bit 0 = Sunday) and the minute
/// window of the day a row is in force.
/// </summary>
public abstract class ScheduleDoc : IDaypartRow
{
    public string Id { get; set; } = "";
    public int ChannelId { get; set; }
    public bool Enabled { get; set; } = true;
    public int DaysMask { get; set; } = 0b1111111;
    public int StartMinute { get; set; }
    public int EndMinute { get; set; } = 1440;
}

namespace Airlock.Control;

/// <summary>An audio-fill schedule row (collection "audioFillSchedules").</summary>
public class AudioFillScheduleDoc : ScheduleDoc
{
    public string FillId { get; set; } = "";
}

namespace Airlock.Control;

/// <summary>A video-fill schedule row (collection "videoFillSchedules").</summary>
public class VideoFillScheduleDoc : ScheduleDoc
{
    public string FillId { get; set; } = "";
}

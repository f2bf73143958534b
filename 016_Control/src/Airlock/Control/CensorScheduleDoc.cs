namespace Airlock.Control;

/// <summary>A censor schedule row (collection "censorSchedules"); the censor sound is an audio fill.</summary>
public class CensorScheduleDoc : ScheduleDoc
{
    public string CensorFileId { get; set; } = "";
}

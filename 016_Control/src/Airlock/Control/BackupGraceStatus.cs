namespace Airlock.Control;

/// <summary>The backup's 14-day local-control window as the UI shows it.</summary>
public sealed record BackupGraceStatus(bool Active, DateTime? EndsUtc, int? DaysRemaining, bool Expired)
{
    /// <summary>No window running.</summary>
    public static readonly BackupGraceStatus None = new(false, null, null, false);
}

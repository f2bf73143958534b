namespace Airlock.Control.Redundancy;

/// <summary>The redundancy role/state.</summary>
public enum RedundancyState
{
    /// <summary>Redundancy not configured.</summary>
    Standalone,
    /// <summary>Primary.</summary>
    Primary,
    /// <summary>Backup: syncing with the primary.</summary>
    BackupSyncing,
    /// <summary>Backup: in sync with the primary.</summary>
    BackupSynced,
    /// <summary>Backup: lost the primary.</summary>
    BackupDisconnected,
    /// <summary>Backup: grace expired.</summary>
    BackupGraceExpired,
    /// <summary>Backup: taken over.</summary>
    BackupTakenOver,
}

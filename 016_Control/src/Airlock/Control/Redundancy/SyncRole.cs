namespace Airlock.Control.Redundancy;

/// <summary>This node's part in configuration sync: a primary is the master its backups follow.</summary>
public enum SyncRole
{
    None,
    Master,
    Backup,
}

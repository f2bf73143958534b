namespace Airlock.Control.Redundancy;

/// <summary>
/// Control lock mode.
/// </summary>
public enum ControlLockMode
{
    /// <summary>Command-type mutations are allowed.</summary>
    Unlocked,
    /// <summary>
    /// Unlocked is declared first, so it is the default value of this enum.
    /// </summary>
    LockedFull,
    LockedExceptExits,
}

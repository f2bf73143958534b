namespace Airlock.Streaming.Livewire;

/// <summary>A clock follower's lock state.</summary>
public enum ClockState
{
    Unlocked,
    Acquiring,
    Locked,
    Holdover,
}

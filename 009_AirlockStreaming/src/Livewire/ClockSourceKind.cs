namespace Airlock.Streaming.Livewire;

/// <summary>Which reference a clock follower is following.</summary>
public enum ClockSourceKind
{
    NoClock,
    Livewire,
}

namespace Airlock.Control;

/// <summary>Livewire clock following: the fast or standard clock group, on one interface (empty = any).</summary>
public sealed class LivewireClockSettings
{
    public bool Enabled { get; set; }
    public bool Fast { get; set; }
    public string? Interface { get; set; }
}

namespace Airlock.AudioEncode;

/// <summary>
/// Auto-cueing settings: whether cue markers are dropped automatically,
/// their default duration and which events trigger them.
/// </summary>
public class AutoCueConfig
{
    /// <summary>When true, the auto-cue trigger is active. Defaults to false.</summary>
    public bool Enabled { get; set; }

    /// <summary>Default marker duration in seconds. Defaults to 60.</summary>
    public int DefaultDurationSec { get; set; } = 60;

    /// <summary>Trigger flavour. Defaults to "censorOrDump".</summary>
    public string TriggerOn { get; set; } = "censorOrDump";

    /// <summary>
    /// Only TriggerOn is defaulted. DefaultDurationSec is kept even when it is zero or negative.
    /// </summary>
    public void Normalize()
    {
        // Only null is replaced, so an empty TriggerOn stays empty.
        TriggerOn ??= "censorOrDump";
    }
}

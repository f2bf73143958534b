namespace Airlock.Control;

/// <summary>
/// Per-channel silence watchdog: audio below <see cref="ThresholdDbFs"/> for
/// <see cref="HoldSeconds"/> raises the alarm; audio back above threshold + <see cref="HysteresisDb"/>
/// for <see cref="RestoreSeconds"/> clears it. The defaults match the audio delay's watchdog.
/// </summary>
public sealed class SilenceDetectSettings
{
    public bool Enabled { get; set; }
    public double ThresholdDbFs { get; set; } = -50;
    public double HoldSeconds { get; set; } = 30;
    public double HysteresisDb { get; set; } = 6;
    public double RestoreSeconds { get; set; } = 5;

    /// <summary>Validate ranges; null = valid. The ranges are the audio delay's.</summary>
    public string? Validate()
    {
        if (ThresholdDbFs is < -100 or > 0) return "thresholdDbFs must be -100..0";
        if (HoldSeconds is < 1 or > 3600) return "holdSeconds must be 1..3600";
        if (HysteresisDb is < 0 or > 40) return "hysteresisDb must be 0..40";
        if (RestoreSeconds is < 0 or > 600) return "restoreSeconds must be 0..600";
        return null;
    }
}

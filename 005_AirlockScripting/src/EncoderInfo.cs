namespace Airlock.Scripting;

/// <summary>Indicator-bearing view of an encoder's configuration and live state.</summary>
public readonly record struct EncoderInfo(
    int      Channel,
    bool     Enabled,
    bool     Running,
    bool     Alarm,
    double?  IntegratedLufs,
    double   AvOffsetMs,
    bool     Watermarked);

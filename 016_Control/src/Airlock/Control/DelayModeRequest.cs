namespace Airlock.Control;

/// <summary>"toAsset" or "toTime"; null target and loop keep their defaults (4 s, no loop).</summary>
public record DelayModeRequest(string Mode, double? TargetSeconds = null, bool? LoopFill = null);

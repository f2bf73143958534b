namespace Airlock.Control;

/// <summary>Depth maintenance on/off, the regrow spacing (1–3600 s) and the erosion alarm percent (1–90).</summary>
public record DepthMaintenanceRequest(bool Enabled, int SpacingSeconds, int AlarmPercent);

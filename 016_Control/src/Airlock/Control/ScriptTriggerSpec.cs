namespace Airlock.Control;

/// <summary>
/// What starts a script: Kind is one of the kinds <see cref="ScriptEngineService"/> acts on:
/// "manual" (run on demand only), "startup", "shutdown", "timer" (every IntervalMs), "schedule"
/// (Cron), "status", "gpi", "channelEvent", "audioEvent", "encoderEvent", "audioEncoderEvent",
/// "audioDecoderEvent", "videoDecoderEvent", "dataReceived", "dataDelayed", "dataClientEvent",
/// "scteReceived", "scteAired", "scriptDelayed" or "scriptCompleted"; a script of any other kind is
/// stored but never runs. Channel (null = any) and EventName (empty = any) narrow the event kinds.
/// </summary>
public sealed class ScriptTriggerSpec
{
    public string Kind { get; set; } = "manual";
    public int? Channel { get; set; }
    public string? EventName { get; set; }
    public int? IntervalMs { get; set; }
    public string? Cron { get; set; }
    /// <summary>"gpi"/"gpio" kinds: the LWRP line ("gpi" or "gpo", empty = "gpo"), device, port and pin
    /// (null = any) and the edge.</summary>
    public string? Line { get; set; }
    public string? DeviceId { get; set; }
    public int? Port { get; set; }
    public int? PinIndex { get; set; }
    /// <summary>GPI: fallingEdge, risingEdge or both; status: activates, deactivates or both.</summary>
    public string? Edge { get; set; }
    /// <summary>"scriptCompleted": the script whose completion fires this one (null = any).</summary>
    public int? ScriptId { get; set; }
}

namespace Airlock.Control;

/// <summary>
/// An outbound GPO "tally" mapping. Per (device, port, pin) maps a local
/// signal source (such as <c>inDelay</c>) to the device's GPO at that pin.
/// Plain shapes, separate from Airlock.Lwrp types so the stores and form
/// code don't depend on LWRP directly.
/// </summary>
public class LwrpGpoMappingDoc
{
    /// <summary>
    /// Id and DeviceId default to empty strings rather than null, so new instances never carry null
    /// keys.
    /// </summary>
    public string Id { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public int Port { get; set; }
    public int PinIndex { get; set; }
    /// <summary>Source signal. Defaults to <c>inDelay</c>.</summary>
    public string Source { get; set; } = "inDelay";
    /// <summary>Which engine channel sources the signal.</summary>
    public int? ChannelId { get; set; }
    /// <summary><c>held</c> (default) or <c>pulse</c>.</summary>
    public string Mode { get; set; } = "held";
    /// <summary>Pulse width in milliseconds when Mode=pulse; default 100.</summary>
    public int PulseMs { get; set; } = 100;
    /// <summary>Level driven when active: <c>low</c> (default) or <c>high</c>.</summary>
    public string ActiveLevel { get; set; } = "low";
    /// <summary>What the GPO's resting level is when not active; default <c>high</c>.</summary>
    public string RestingLevel { get; set; } = "high";
    /// <summary>
    /// Disabled mappings keep their settings but are not driven.
    /// </summary>
    public bool Enabled { get; set; } = true;
}

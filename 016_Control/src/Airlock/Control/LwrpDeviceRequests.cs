/*
 * Positional records carrying the inputs for registering an LWRP device, mapping a GPI or GPO pin,
 * and setting a GPO pin; optional parameters fill defaults such as port 93.
 */
namespace Airlock.Control;

/// <param name="ApplyDefaultTemplate">True → apply the default audio template to the device.</param>
public record LwrpDeviceRequest(
    string Name,
    string IpAddress,
    int Port = 93,
    string? Password = null,
    bool Enabled = true,
    bool ApplyDefaultTemplate = true);

/// <summary>
/// DeviceId, Port, PinIndex, ChannelId and Command have no defaults and must be passed; ActiveOn
/// falls back to fallingEdge.
/// </summary>
public record LwrpGpiMappingRequest(
    string DeviceId,
    int Port,
    int PinIndex,
    int ChannelId,
    string Command,
    string? TriggerTemplateId = null,
    string ActiveOn = "fallingEdge",
    bool Enabled = true,
    int? ScriptId = null);

public record LwrpGpoMappingRequest(
    string DeviceId,
    int Port,
    int PinIndex,
    string Source,
    int? ChannelId = null,
    string Mode = "held",
    int PulseMs = 100,
    string ActiveLevel = "low",
    string RestingLevel = "high",
    bool Enabled = true);

public record LwrpGpoSetRequest(
    string DeviceId,
    int Port,
    int PinIndex,
    bool High,
    bool Override = false);

/*
 * Holds one GPI mapping as a mutable shape, with the same fields as LwrpGpiMappingRequest plus an
 * Id.
 */
namespace Airlock.Control;

public class LwrpGpiMappingDoc
{
    public string Id { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public int Port { get; set; }
    public int PinIndex { get; set; }
    public int ChannelId { get; set; }
    /// <summary>
    /// Starts as dump, whereas the request record has no default for Command.
    /// </summary>
    public string Command { get; set; } = "dump";
    public string? TriggerTemplateId { get; set; }
    public string ActiveOn { get; set; } = "fallingEdge";
    public bool Enabled { get; set; } = true;
    public int? ScriptId { get; set; }
}

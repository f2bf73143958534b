namespace Airlock.Control;

/// <summary>
/// A continuity routing rule mapping a source channel range to a destination
/// channel range. Plain shape, separate from the engine-side routing type.
/// </summary>
public class LwrpRoutingRuleDoc
{
    /// <summary>
    /// Source and destination ranges both start at 1 by default and span Count channels each, e.g.
    /// Count 4 from 1 covers channels 1 to 4.
    /// </summary>
    public string Id { get; set; } = "";
    public string SourceDeviceId { get; set; } = "";
    public string DestDeviceId { get; set; } = "";
    public int SourceRangeStart { get; set; } = 1;
    public int DestRangeStart { get; set; } = 1;
    public int Count { get; set; } = 1;
    public int Offset { get; set; }
    public string AddressMode { get; set; } = "ipPort";
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Re-drive each route every N seconds, even when state is unchanged.
    /// Defaults to 30.
    /// </summary>
    public int ReassertIntervalSec { get; set; } = 30;
}

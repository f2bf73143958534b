using Airlock.Decode;

namespace Airlock.Control;

/// <summary>
/// Controller-side configuration for one video decoder (collection "videoDecoders").
/// </summary>
public class VideoDecoderDoc
{
    public int Id { get; set; }
    public bool Enabled { get; set; }
    /// <summary>Only a request for a seat; seating is decided by the licence.</summary>
    public bool LicenseAssigned { get; set; }
    public string Name { get; set; } = "";
    public DecodeConfig? Config { get; set; } = new();
    public List<DataChannelOutputDoc> DataOutputs { get; set; } = new();
}

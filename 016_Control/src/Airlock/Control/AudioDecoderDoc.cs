using Airlock.AudioDecode;

namespace Airlock.Control;

/// <summary>
/// Controller-side configuration for one audio decoder (collection "audioDecoders").
/// </summary>
public class AudioDecoderDoc
{
    public int Id { get; set; }
    public bool Enabled { get; set; }
    /// <summary>Only a request for a seat; seating is decided by the licence.</summary>
    public bool LicenseAssigned { get; set; }
    public string Name { get; set; } = "";
    public AudioDecoderConfig? Config { get; set; } = new();
    public List<DataGpoMappingDoc> DataGpo { get; set; } = new();
    public List<DataChannelOutputDoc> DataOutputs { get; set; } = new();
}

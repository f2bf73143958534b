using Airlock.AudioEncode;

namespace Airlock.Control;

/// <summary>
/// Controller-side configuration for one audio encoder (collection "audioEncoders"). A saved
/// encoder does nothing until <see cref="Enabled"/> is true.
/// </summary>
public class AudioEncoderDoc
{
    public int Id { get; set; }
    public bool Enabled { get; set; }
    /// <summary>Only a request for a seat; seating is decided by the licence.</summary>
    public bool LicenseAssigned { get; set; }
    public string Name { get; set; } = "";
    public AudioEncoderConfig? Config { get; set; } = new();
    public List<DataGpioMappingDoc> DataGpio { get; set; } = new();
    public List<DataChannelInputDoc> DataInputs { get; set; } = new();
}

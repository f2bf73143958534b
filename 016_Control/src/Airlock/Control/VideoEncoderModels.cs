using Airlock.Encode;

namespace Airlock.Control;

/// <summary>
/// Controller-side configuration for one video encoder. A saved encoder does nothing until
/// <see cref="Enabled"/> is true.
/// </summary>
public class VideoEncoderDoc
{
    public int Id { get; set; }
    public bool Enabled { get; set; }
    /// <summary>
    /// Only a request for a seat; how many encoders actually get seats is decided separately.
    /// </summary>
    public bool LicenseAssigned { get; set; }
    public string Name { get; set; } = "";
    public EncodeConfig Config { get; set; } = new();
    /// <summary>
    /// Remote data-channel inputs for this encoder; see <see cref="DataChannelInputDoc"/>.
    /// </summary>
    public List<DataChannelInputDoc> DataInputs { get; set; } = new();
}

public record CreateVideoEncoderRequest(string Name);
/// <summary>
/// A null DataInputs is allowed, so callers can leave the input list out of the request.
/// </summary>
public record UpdateVideoEncoderRequest(string Name, Airlock.Encode.EncodeConfig Config, List<DataChannelInputDoc>? DataInputs = null);

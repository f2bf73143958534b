using Airlock.AudioEncode;

namespace Airlock.Control;

/// <summary>The audio-encoder count-screen data point: the chain's
/// identity, its configured source, the live state (running / watermarked / how
/// many outputs), and whether its upstream source is receiving.
/// <see cref="AudioEncoderLoudness"/> is optional and null unless a
/// measurement is attached.</summary>
public record AudioEncoderRow(
    int Id,
    string Name,
    bool Enabled,
    bool LicenseAssigned,
    bool Seated,
    string SourceKind,
    int SourceChannel,
    string NdiSourceName,
    bool Running,
    bool Watermarked,
    int OutputCount,
    bool SourceReceiving,
    AudioEncoderLoudness? Loudness = null,
    string? AudioIoId = null);

namespace Airlock.Control;

/// <summary>The video-encoder list row: the encoder's identity, its configured source, the live
/// state (running / watermarked) and where its transport sends — "udp://host:port" for UDP,
/// "srt mode :port" for SRT.</summary>
public record VideoEncoderRow(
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
    string Transport,
    string Destination);

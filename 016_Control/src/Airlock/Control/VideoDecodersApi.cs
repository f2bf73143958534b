/*
 * Declares the data shapes for the decoder control API: a flat row per decoder, a write request
 * that carries a DecodeConfig with optional data-channel outputs, and a supervisor status record
 * whose Stats may be null.
 */
using Airlock.Decode;

namespace Airlock.Control;

/// <summary>
/// Carries SRT and UDP endpoint fields side by side, whatever Transport holds, and none of its
/// fields are nullable.
/// </summary>
public record VideoDecoderRow(
    int Id,
    string Name,
    bool Enabled,
    bool LicenseAssigned,
    bool Seated,
    string NdiName,
    string Transport,
    string SrtMode,
    string SrtHost,
    int SrtPort,
    string UdpAddress,
    int UdpPort,
    string VideoCodec,
    bool AudioEnabled,
    bool Running,
    bool Watermarked,
    string State);

/// <summary>
/// Write-side request.
/// </summary>
public record UpdateVideoDecoderRequest(string Name, DecodeConfig Config,
    List<DataChannelOutputDoc>? DataOutputs = null);

/// <summary>Outbound /status section of one decoder's supervisor status.</summary>
public record VideoDecoderStatusInfo(
    bool Enabled,
    bool Running,
    int? Pid,
    int Restarts,
    bool Watermarked,
    string State,
    bool DownAlarm,
    DateTime? DownSinceUtc,
    bool StreamAlarm,
    DateTime? StreamSinceUtc,
    string? LastExit,
    string? LastError,
    DecoderStatus? Stats);

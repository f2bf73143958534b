/*
 * Holds a snapshot of audio encoder state: process details, loudness, per-output monitoring, alarm
 * flags with nullable UTC start times, last exit, error and cue.
 */
namespace Airlock.Control;

/// <summary>
/// The trailing source, silence, HLS and Icecast fields have defaults, so callers may omit them.
/// </summary>
public record AudioEncoderStatus(
    bool Enabled, bool Running, int? Pid, int Restarts,
    bool Watermarked, bool Suppressed,
    AudioEncoderLoudness Loudness,
    IReadOnlyList<Airlock.Streaming.OutputMonitoringStatus> Outputs,
    bool DownAlarm, DateTime? DownSinceUtc,
    bool RtmpAlarm, DateTime? RtmpSinceUtc,
    string? LastExit, string? LastError,
    Airlock.AudioEncode.CueStatus LastCue,
    bool SourceReceiving = false,
    bool SilenceAlarm = false,
    DateTime? SilenceSinceUtc = null,
    bool HlsAlarm = false,
    DateTime? HlsSinceUtc = null,
    bool IcecastAlarm = false,
    DateTime? IcecastSinceUtc = null);

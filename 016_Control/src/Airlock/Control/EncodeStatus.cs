namespace Airlock.Control;

/// <summary>Public status shape (GET /api/v1/encode/status).</summary>
public sealed record EncodeStatus(
    bool Enabled, bool Running, int? Pid, int Restarts,
    long FramesTapped, long FramesConsumed, long RingDrops,
    double? ConsumerHeartbeatAgeSeconds, string? LastExit, string? LastError,
    long Scte35Emitted, long LastSpliceEventId, long LastSplicePts90k,
    double? AudioIntegratedLufs, double AudioGainReductionDb, double AvOffsetMs,
    bool Watermarked, double AudioProcGainReductionDb = 0,
    bool Suppressed = false);

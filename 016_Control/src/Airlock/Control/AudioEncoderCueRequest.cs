namespace Airlock.Control;

/// <summary>A manual cue on an audio encoder: <see cref="Action"/> "out" or "in"; a cue-out may
/// carry <see cref="DurationSec"/> (absent or 0 = open-ended).</summary>
public record AudioEncoderCueRequest(string? Action, int? DurationSec = null);

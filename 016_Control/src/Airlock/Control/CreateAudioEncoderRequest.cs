namespace Airlock.Control;

/// <summary>Body of POST /api/audio-encoders.</summary>
public record CreateAudioEncoderRequest(string? Name);

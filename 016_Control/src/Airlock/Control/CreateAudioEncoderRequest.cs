namespace Airlock.Control;

/// <summary>Body of POST /control/api/audio-encoders.</summary>
public record CreateAudioEncoderRequest(string? Name);

namespace Airlock.Control;

/// <summary>Body of the video-encoder enable route.</summary>
public record EncodeToggleRequest(bool Enabled);

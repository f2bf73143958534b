namespace Airlock.Control;

/// <summary>Takes a live NDI source (its exact name) as the channel's fill.</summary>
public record NdiFillRequest(string? SourceName);

namespace Airlock.Control;

/// <summary>
/// Body of POST /api/channels/{n}/source: the NDI source to delay (NdiName), or a source and the
/// name of a preset.
/// </summary>
public record SourceRequest(string? Source = null, string? Name = null, string? NdiName = null);

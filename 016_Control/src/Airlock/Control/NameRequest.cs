namespace Airlock.Control;

/// <summary>Body of the rename routes.</summary>
public record NameRequest(string Name);

namespace Airlock.Control;

/// <summary>Assigns a managed fill (by id) as the channel's fill.</summary>
public record FillRequest(string FillId);

namespace Airlock.Control;

/// <summary>Body of the API-client create routes: a label (or name) and the client's role.</summary>
public record CreateApiClientRequest(string Label = "", string Role = "", string Name = "");

namespace Airlock.Control;

/// <summary>Body of POST /api/panel-tokens: the new token's label.</summary>
public record CreatePanelTokenRequest(string Label);

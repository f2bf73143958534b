namespace Airlock.Control;

/// <summary>Body of PUT /api/scripts/vars/{name}; Type is string, number, bool or json (else string).</summary>
public record ScriptVarRequest(string? Value, string? Type = null);

namespace Airlock.Control;

/// <summary>Body of PUT /api/settings.</summary>
public record UpdateSettingsRequest(string? LockoutMessage = null, int? SctePolicyNode = null, string? ToAddress = null);

namespace Airlock.Control;

/// <summary>Body of POST /api/auth/login.</summary>
public record LoginRequest(string Username, string Password);

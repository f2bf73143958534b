namespace Airlock.Control;

/// <summary>Body of POST /api/users: a local user and its role (admin, operator or viewer).</summary>
public record CreateUserRequest(string Username, string Password, string Role);

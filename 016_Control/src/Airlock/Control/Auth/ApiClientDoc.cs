namespace Airlock.Control.Auth;

/// <summary>
/// A machine credential for the OAuth client-credentials grant. Only the PBKDF2 hash of the
/// secret is stored; the plaintext is shown once on create.
/// </summary>
public sealed class ApiClientDoc
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Role { get; set; } = "viewer";
    public bool Enabled { get; set; } = true;
    public string SecretHash { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime? LastSeenAt { get; set; }
    public string? LastIp { get; set; }
}

/// <summary>A new client with its one-time plaintext secret.</summary>
public sealed record ApiClientCreated(string Id, string Secret, string Label, string Role);

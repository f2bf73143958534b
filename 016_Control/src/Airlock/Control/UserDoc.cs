namespace Airlock.Control;

/// <summary>
/// A user (collection "users"). Local users carry a password hash; directory and OIDC users
/// (AuthMode "ldap" / "oidc") are provisioned on first sign-in and carry none.
/// </summary>
public class UserDoc
{
    public string Id { get; set; } = "";
    public string Username { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    /// <summary>"viewer", "operator" or "admin".</summary>
    public string Role { get; set; } = "viewer";
    /// <summary>"" / "internal" for local users, else "ldap", "oidc" or "system".</summary>
    public string AuthMode { get; set; } = "";
    /// <summary>The role was set by an admin and is not overwritten by the mapped role.</summary>
    public bool RoleOverride { get; set; }
    /// <summary>Counts role changes, so tokens issued under an older role can be told apart.</summary>
    public int RoleEpoch { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? LastLogin { get; set; }
}

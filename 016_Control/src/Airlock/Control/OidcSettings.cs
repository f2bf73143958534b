namespace Airlock.Control;

/// <summary>
/// OpenID Connect sign-in. RoleClaim names the id-token claim whose values map to roles
/// through RoleMappings, else DefaultRole (empty refuses the sign-in).
/// </summary>
public sealed class OidcSettings
{
    public bool Enabled { get; set; }
    public string Authority { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string ClientSecret { get; set; } = "";
    public string Scopes { get; set; } = "openid profile email";
    public string RoleClaim { get; set; } = "groups";
    public List<RoleMapping> RoleMappings { get; set; } = new();
    public string DefaultRole { get; set; } = "";
    public string DisplayName { get; set; } = "SSO";
}

namespace Airlock.Control;

/// <summary>A directory group (LDAP memberOf DN, or an OIDC role-claim value) and the role it grants.</summary>
public sealed class RoleMapping
{
    public string Group { get; set; } = "";
    public string Role { get; set; } = "";
}

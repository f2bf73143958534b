namespace Airlock.Control;

/// <summary>
/// Directory sign-in. Security is "ssl" (LDAPS), "starttls" or "none"; UserFilter holds {0}
/// for the escaped user name. Groups from memberOf map to roles through RoleMappings, else
/// DefaultRole (empty refuses the sign-in).
/// </summary>
public sealed class LdapSettings
{
    public bool Enabled { get; set; }
    public string Host { get; set; } = "";
    public int Port { get; set; } = 636;
    public string Security { get; set; } = "ssl";
    public string BindDn { get; set; } = "";
    public string BindPassword { get; set; } = "";
    public string BaseDn { get; set; } = "";
    public string UserFilter { get; set; } = "(sAMAccountName={0})";
    public List<RoleMapping> RoleMappings { get; set; } = new();
    public string DefaultRole { get; set; } = "";
}

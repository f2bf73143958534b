using System.Text;

namespace Airlock.Control;

/// <summary>Group-to-role mapping for directory and OIDC sign-in, and LDAP filter escaping.</summary>
public static class RoleMapper
{
    /// <summary>Roles from least to most privileged.</summary>
    public static readonly string[] Roles = { "viewer", "operator", "admin" };

    public static bool IsRole(string? role) => role is "viewer" or "operator" or "admin";

    /// <summary>
    /// The most privileged role any of the groups maps to (group names compare case-insensitively),
    /// else the default role; null when neither gives a valid role.
    /// </summary>
    public static string? Map(IEnumerable<string> groups, IEnumerable<RoleMapping>? mappings, string? defaultRole)
    {
        var set = new HashSet<string>(groups, StringComparer.OrdinalIgnoreCase);
        string? best = null;
        foreach (var m in mappings ?? Array.Empty<RoleMapping>())
        {
            if (!IsRole(m.Role) || !set.Contains(m.Group)) continue;
            if (best is null || Array.IndexOf(Roles, m.Role) > Array.IndexOf(Roles, best)) best = m.Role;
        }
        return best ?? (IsRole(defaultRole) ? defaultRole : null);
    }

    /// <summary>RFC 4515 escaping of a value placed into a search filter.</summary>
    public static string EscapeLdapFilterValue(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (char c in value)
        {
            switch (c)
            {
                case '\\': sb.Append(@"\5c"); break;
                case '*': sb.Append(@"\2a"); break;
                case '(': sb.Append(@"\28"); break;
                case ')': sb.Append(@"\29"); break;
                case '\0': sb.Append(@"\00"); break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }
}

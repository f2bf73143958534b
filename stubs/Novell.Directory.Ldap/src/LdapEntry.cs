// Stand-in for Novell.Directory.Ldap's LdapEntry, LdapAttributeSet and LdapAttribute: one search
// result entry with its attributes (names compare case-insensitively, as in LDAP).
namespace Novell.Directory.Ldap;

public class LdapEntry(string dn, LdapAttributeSet attributes)
{
    public string Dn { get; } = dn;

    public LdapAttributeSet GetAttributeSet() => attributes;
}

public class LdapAttributeSet() : Dictionary<string, LdapAttribute>(StringComparer.OrdinalIgnoreCase);

public class LdapAttribute(string name, string[] values)
{
    public string Name { get; } = name;

    public string[] StringValueArray { get; } = values;
}

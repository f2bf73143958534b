// Stand-in for Novell.Directory.Ldap's LdapException: the LDAP result code of a failed operation
// (49 = invalid credentials).
namespace Novell.Directory.Ldap;

public class LdapException(string message, int resultCode) : Exception(message)
{
    public const int ConnectError = 91;

    public int ResultCode { get; } = resultCode;
}

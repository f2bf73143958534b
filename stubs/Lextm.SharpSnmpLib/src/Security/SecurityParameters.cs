// Stand-in for Lextm.SharpSnmpLib's SecurityParameters: for v1/v2c, the community string.
namespace Lextm.SharpSnmpLib.Security;

public sealed class SecurityParameters(OctetString userName)
{
    public OctetString UserName { get; } = userName;
}

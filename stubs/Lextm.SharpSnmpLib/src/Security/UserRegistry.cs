// Stand-in for Lextm.SharpSnmpLib's UserRegistry (SNMPv3 users). Community-based v1/v2c parsing needs none,
// so the registry holds nothing.
namespace Lextm.SharpSnmpLib.Security;

public sealed class UserRegistry
{
}

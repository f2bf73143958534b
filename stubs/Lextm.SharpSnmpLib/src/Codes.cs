// Stand-in for Lextm.SharpSnmpLib's VersionCode and ErrorCode: the wire values (RFC 1157 / RFC 3416).
namespace Lextm.SharpSnmpLib;

/// <summary>The message's version field: 0 is SNMPv1, 1 is SNMPv2c.</summary>
public enum VersionCode
{
    V1 = 0,
    V2 = 1,
}

/// <summary>PDU error-status values (RFC 3416).</summary>
public enum ErrorCode
{
    NoError = 0,
    GenError = 5,
    WrongType = 7,
    WrongValue = 10,
    InconsistentValue = 12,
    ResourceUnavailable = 13,
    AuthorizationError = 16,
    NotWritable = 17,
    InconsistentName = 18,
}

// Stand-in for Lextm.SharpSnmpLib's request and response message classes (v1/v2c, community-based).
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging;

public sealed class GetRequestMessage : ISnmpMessage
{
    internal const byte Tag = 0xA0;
    private readonly VersionCode _version;
    private readonly SnmpPdu _pdu;
    /// <summary>
    /// Internal here, so only MessageFactory creates request messages; the library also gives these
    /// classes public constructors taking request id, version, community and variables.
    /// </summary>
    internal GetRequestMessage(VersionCode version, OctetString community, SnmpPdu pdu) { _version = version; Parameters = new(community); _pdu = pdu; }
    public SecurityParameters Parameters { get; }
    public ISnmpPdu Pdu() => _pdu;
    public byte[] ToBytes() => _pdu.ToMessageBytes(_version, Parameters.UserName);
}

public sealed class GetNextRequestMessage : ISnmpMessage
{
    internal const byte Tag = 0xA1;
    private readonly VersionCode _version;
    private readonly SnmpPdu _pdu;
    internal GetNextRequestMessage(VersionCode version, OctetString community, SnmpPdu pdu) { _version = version; Parameters = new(community); _pdu = pdu; }
    public SecurityParameters Parameters { get; }
    public ISnmpPdu Pdu() => _pdu;
    public byte[] ToBytes() => _pdu.ToMessageBytes(_version, Parameters.UserName);
}

public sealed class SetRequestMessage : ISnmpMessage
{
    internal const byte Tag = 0xA3;
    private readonly VersionCode _version;
    private readonly SnmpPdu _pdu;
    internal SetRequestMessage(VersionCode version, OctetString community, SnmpPdu pdu) { _version = version; Parameters = new(community); _pdu = pdu; }
    public SecurityParameters Parameters { get; }
    public ISnmpPdu Pdu() => _pdu;
    public byte[] ToBytes() => _pdu.ToMessageBytes(_version, Parameters.UserName);
}

/// <summary>SNMPv2c GETBULK; ErrorStatus/ErrorIndex carry non-repeaters/max-repetitions.</summary>
public sealed class GetBulkRequestMessage : ISnmpMessage
{
    internal const byte Tag = 0xA5;
    private readonly VersionCode _version;
    private readonly SnmpPdu _pdu;
    internal GetBulkRequestMessage(VersionCode version, OctetString community, SnmpPdu pdu) { _version = version; Parameters = new(community); _pdu = pdu; }
    public SecurityParameters Parameters { get; }
    public ISnmpPdu Pdu() => _pdu;
    public byte[] ToBytes() => _pdu.ToMessageBytes(_version, Parameters.UserName);
}

public sealed class ResponseMessage : ISnmpMessage
{
    internal const byte Tag = 0xA2;
    private readonly VersionCode _version;
    private readonly SnmpPdu _pdu;

    public ResponseMessage(int requestId, VersionCode version, OctetString community, ErrorCode error, int index, IList<Variable> variables)
    {
        _version = version;
        Parameters = new(community);
        _pdu = new SnmpPdu(Tag, requestId, (int)error, index, variables);
    }

    internal ResponseMessage(VersionCode version, OctetString community, SnmpPdu pdu) { _version = version; Parameters = new(community); _pdu = pdu; }

    public SecurityParameters Parameters { get; }
    public ISnmpPdu Pdu() => _pdu;
    public byte[] ToBytes() => _pdu.ToMessageBytes(_version, Parameters.UserName);
}

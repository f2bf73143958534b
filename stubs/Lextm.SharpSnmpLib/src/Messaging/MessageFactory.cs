// Stand-in for Lextm.SharpSnmpLib's MessageFactory: decodes v1/v2c datagrams into message objects.
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging;

public static class MessageFactory
{
    /// <summary>
    /// Every message in buffer[index..index+length). Community-based versions only; an SNMPv3 or
    /// malformed message throws <see cref="SnmpException"/>.
    /// </summary>
    public static IList<ISnmpMessage> ParseMessages(byte[] buffer, int index, int length, UserRegistry registry)
    {
        // The registry argument is ignored and only v1/v2c messages parse; the library uses the
        // registry to decode SNMPv3 messages.
        var data = new ReadOnlyMemory<byte>(buffer, index, length);
        var list = new List<ISnmpMessage>();
        int pos = 0;
        while (pos < data.Length)
            list.Add(Parse(Ber.Expect(data, ref pos, Ber.Sequence)));
        return list;
    }

    private static ISnmpMessage Parse(ReadOnlyMemory<byte> msg)
    {
        int pos = 0;
        int v = Ber.ReadInteger(Ber.Expect(msg, ref pos, Ber.Integer).Span);
        if (v is not ((int)VersionCode.V1 or (int)VersionCode.V2))
            throw new SnmpException($"unsupported SNMP version {v}");
        var version = (VersionCode)v;
        var community = new OctetString(Ber.Expect(msg, ref pos, Ber.OctetString).ToArray());
        var (tag, body) = Ber.Read(msg, ref pos);

        int p = 0;
        int requestId = Ber.ReadInteger(Ber.Expect(body, ref p, Ber.Integer).Span);
        int status = Ber.ReadInteger(Ber.Expect(body, ref p, Ber.Integer).Span);
        int errIndex = Ber.ReadInteger(Ber.Expect(body, ref p, Ber.Integer).Span);
        var bindings = Ber.Expect(body, ref p, Ber.Sequence);
        var vars = new List<Variable>();
        int b = 0;
        while (b < bindings.Length)
            vars.Add(Variable.Decode(Ber.Expect(bindings, ref b, Ber.Sequence)));

        var pdu = new SnmpPdu(tag, requestId, status, errIndex, vars);
        // Trap, inform and report PDUs throw in this stub, while the library decodes them into
        // their own message types.
        return tag switch
        {
            GetRequestMessage.Tag => new GetRequestMessage(version, community, pdu),
            GetNextRequestMessage.Tag => new GetNextRequestMessage(version, community, pdu),
            SetRequestMessage.Tag => new SetRequestMessage(version, community, pdu),
            GetBulkRequestMessage.Tag when version == VersionCode.V2 => new GetBulkRequestMessage(version, community, pdu),
            ResponseMessage.Tag => new ResponseMessage(version, community, pdu),
            _ => throw new SnmpException($"unsupported PDU type 0x{tag:X2}"),
        };
    }
}

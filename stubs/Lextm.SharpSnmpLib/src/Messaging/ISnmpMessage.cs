// Stand-in for Lextm.SharpSnmpLib's ISnmpMessage and ISnmpPdu: a v1/v2c message (version, community, PDU).
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging;

public interface ISnmpMessage
{
    SecurityParameters Parameters { get; }
    ISnmpPdu Pdu();
    byte[] ToBytes();
}

public interface ISnmpPdu
{
    Integer32 RequestId { get; }
    /// <summary>In GETBULK this field carries non-repeaters.</summary>
    Integer32 ErrorStatus { get; }
    /// <summary>In GETBULK this field carries max-repetitions.</summary>
    Integer32 ErrorIndex { get; }
    IList<Variable> Variables { get; }
}

/// <summary>The PDU body shared by every message type: request id, two status fields, varbinds.</summary>
internal sealed class SnmpPdu(byte tag, int requestId, int errorStatus, int errorIndex, IList<Variable> variables) : ISnmpPdu
{
    public byte Tag { get; } = tag;
    public Integer32 RequestId { get; } = new(requestId);
    public Integer32 ErrorStatus { get; } = new(errorStatus);
    public Integer32 ErrorIndex { get; } = new(errorIndex);
    public IList<Variable> Variables { get; } = variables;

    /// <summary>The whole message: SEQUENCE { version, community, PDU }.</summary>
    public byte[] ToMessageBytes(VersionCode version, OctetString community) =>
        Ber.Encode(msg => Ber.Write(msg, Ber.Sequence, Ber.Encode(s =>
        {
            new Integer32((int)version).AppendBytesTo(s);
            community.AppendBytesTo(s);
            Ber.Write(s, Tag, Ber.Encode(p =>
            {
                RequestId.AppendBytesTo(p);
                ErrorStatus.AppendBytesTo(p);
                ErrorIndex.AppendBytesTo(p);
                Ber.Write(p, Ber.Sequence, Ber.Encode(vb => { foreach (var v in Variables) v.AppendBytesTo(vb); }));
            }));
        })));
}

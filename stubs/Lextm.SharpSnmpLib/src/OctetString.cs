// Stand-in for Lextm.SharpSnmpLib's OctetString (BER OCTET STRING); text is UTF-8.
using System.Text;

namespace Lextm.SharpSnmpLib;

public sealed class OctetString : ISnmpData
{
    private readonly byte[] _raw;

    public OctetString(string text) => _raw = Encoding.UTF8.GetBytes(text);

    internal OctetString(byte[] raw) => _raw = raw;

    public void AppendBytesTo(Stream stream) => Ber.Write(stream, Ber.OctetString, _raw);

    public override string ToString() => Encoding.UTF8.GetString(_raw);
}

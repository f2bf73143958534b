// Stand-in for Lextm.SharpSnmpLib's Variable: one variable binding (OID and value).
namespace Lextm.SharpSnmpLib;

/// <summary>
/// Unlike the library, no constructor here takes an OID alone.
/// </summary>
public sealed class Variable(ObjectIdentifier id, ISnmpData data)
{
    public ObjectIdentifier Id { get; } = id;
    public ISnmpData Data { get; } = data;

    internal void AppendBytesTo(Stream stream) =>
        Ber.Write(stream, Ber.Sequence, Ber.Encode(s => { Id.AppendBytesTo(s); Data.AppendBytesTo(s); }));

    internal static Variable Decode(ReadOnlyMemory<byte> content)
    {
        int pos = 0;
        var id = ObjectIdentifier.Decode(Ber.Expect(content, ref pos, Ber.ObjectIdentifier).Span);
        var (tag, value) = Ber.Read(content, ref pos);
        return new Variable(id, Ber.ReadData(tag, value));
    }
}

// Stand-in for Lextm.SharpSnmpLib's NULL, NoSuchInstance and EndOfMibView values (content-less BER elements).
namespace Lextm.SharpSnmpLib;

/// <summary>The NULL value requests carry in their variable bindings.</summary>
public sealed class Null : ISnmpData
{
    public void AppendBytesTo(Stream stream) => Ber.Write(stream, Ber.Null, ReadOnlySpan<byte>.Empty);
}

/// <summary>SNMPv2 exception value: no such instance of the requested object.</summary>
public sealed class NoSuchInstance : ISnmpData
{
    public void AppendBytesTo(Stream stream) => Ber.Write(stream, Ber.NoSuchInstance, ReadOnlySpan<byte>.Empty);
}

/// <summary>SNMPv2 exception value: the walk ran past the last object.</summary>
public sealed class EndOfMibView : ISnmpData
{
    public void AppendBytesTo(Stream stream) => Ber.Write(stream, Ber.EndOfMibView, ReadOnlySpan<byte>.Empty);
}

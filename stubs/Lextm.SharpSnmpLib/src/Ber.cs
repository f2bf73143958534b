// Stand-in for Lextm.SharpSnmpLib: the BER (X.690) reading and writing that the SNMP types below share.
namespace Lextm.SharpSnmpLib;

internal static class Ber
{
    public const byte Integer = 0x02;
    public const byte OctetString = 0x04;
    public const byte Null = 0x05;
    public const byte ObjectIdentifier = 0x06;
    public const byte Sequence = 0x30;
    public const byte NoSuchObject = 0x80;
    public const byte NoSuchInstance = 0x81;
    public const byte EndOfMibView = 0x82;

    /// <summary>Reads one tag-length-value at <paramref name="pos"/>, moving past it; returns the tag and its content.</summary>
    public static (byte Tag, ReadOnlyMemory<byte> Content) Read(ReadOnlyMemory<byte> buffer, ref int pos)
    {
        var span = buffer.Span;
        if (pos + 2 > span.Length) throw new SnmpException("truncated BER element");
        byte tag = span[pos++];
        if ((tag & 0x1F) == 0x1F) throw new SnmpException("multi-byte BER tags are not supported");
        int len = span[pos++];
        if ((len & 0x80) != 0)
        {
            int n = len & 0x7F;
            if (n == 0 || n > 4 || pos + n > span.Length) throw new SnmpException("bad BER length");
            len = 0;
            for (int i = 0; i < n; i++) len = (len << 8) | span[pos++];
            if (len < 0) throw new SnmpException("bad BER length");
        }
        if (pos + len > span.Length) throw new SnmpException("BER element runs past the buffer");
        var content = buffer.Slice(pos, len);
        pos += len;
        return (tag, content);
    }

    /// <summary>Reads one element that must carry <paramref name="expected"/>.</summary>
    public static ReadOnlyMemory<byte> Expect(ReadOnlyMemory<byte> buffer, ref int pos, byte expected)
    {
        var (tag, content) = Read(buffer, ref pos);
        if (tag != expected) throw new SnmpException($"expected BER tag 0x{expected:X2}, got 0x{tag:X2}");
        return content;
    }

    public static void Write(Stream s, byte tag, ReadOnlySpan<byte> content)
    {
        s.WriteByte(tag);
        int len = content.Length;
        if (len < 0x80) s.WriteByte((byte)len);
        else
        {
            int n = len > 0xFFFFFF ? 4 : len > 0xFFFF ? 3 : len > 0xFF ? 2 : 1;
            s.WriteByte((byte)(0x80 | n));
            for (int i = n - 1; i >= 0; i--) s.WriteByte((byte)(len >> (8 * i)));
        }
        s.Write(content);
    }

    /// <summary>Two's-complement content octets, shortest form.</summary>
    public static byte[] IntegerContent(long value)
    {
        var bytes = new List<byte>();
        while (true)
        {
            bytes.Insert(0, (byte)value);
            long rest = value >> 8;
            // Stop when the remaining bits are pure sign extension of the byte just written.
            if ((rest == 0 && (bytes[0] & 0x80) == 0) || (rest == -1 && (bytes[0] & 0x80) != 0)) break;
            value = rest;
        }
        return bytes.ToArray();
    }

    public static int ReadInteger(ReadOnlySpan<byte> content)
    {
        if (content.Length == 0 || content.Length > 5) throw new SnmpException("bad INTEGER length");
        long v = (sbyte)content[0];
        for (int i = 1; i < content.Length; i++) v = (v << 8) | content[i];
        return unchecked((int)v);
    }

    /// <summary>
    /// Only INTEGER, OCTET STRING, NULL, OBJECT IDENTIFIER, noSuchInstance and endOfMibView decode
    /// in this stub. noSuchObject, Counter32, Gauge32, TimeTicks and the other SNMP types throw
    /// here, while the library decodes them.
    /// </summary>
    public static ISnmpData ReadData(byte tag, ReadOnlyMemory<byte> content) => tag switch
    {
        Integer => new Integer32(ReadInteger(content.Span)),
        OctetString => new OctetString(content.ToArray()),
        Null => new Null(),
        ObjectIdentifier => Lextm.SharpSnmpLib.ObjectIdentifier.Decode(content.Span),
        NoSuchInstance => new NoSuchInstance(),
        EndOfMibView => new EndOfMibView(),
        _ => throw new SnmpException($"unsupported SNMP data type 0x{tag:X2}"),
    };

    public static byte[] Encode(Action<Stream> write)
    {
        using var ms = new MemoryStream();
        write(ms);
        return ms.ToArray();
    }
}

/// <summary>A message that cannot be decoded.</summary>
public sealed class SnmpException(string message) : Exception(message);

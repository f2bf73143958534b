// Stand-in for Lextm.SharpSnmpLib's ObjectIdentifier (BER OBJECT IDENTIFIER), ordered arc by arc.
namespace Lextm.SharpSnmpLib;

public sealed class ObjectIdentifier : ISnmpData, IComparable<ObjectIdentifier>, IEquatable<ObjectIdentifier>
{
    private readonly uint[] _arcs;

    public ObjectIdentifier(uint[] arcs)
    {
        if (arcs.Length < 2) throw new ArgumentException("an OID has at least two arcs", nameof(arcs));
        _arcs = (uint[])arcs.Clone();
    }

    public uint[] ToNumerical() => (uint[])_arcs.Clone();

    /// <summary>Lexicographic order: arc by arc, a prefix before its extensions.</summary>
    public int CompareTo(ObjectIdentifier? other)
    {
        if (other is null) return 1;
        int n = Math.Min(_arcs.Length, other._arcs.Length);
        for (int i = 0; i < n; i++)
            if (_arcs[i] != other._arcs[i]) return _arcs[i] < other._arcs[i] ? -1 : 1;
        return _arcs.Length.CompareTo(other._arcs.Length);
    }

    public bool Equals(ObjectIdentifier? other) => other is not null && _arcs.AsSpan().SequenceEqual(other._arcs);
    public override bool Equals(object? obj) => Equals(obj as ObjectIdentifier);
    public override int GetHashCode()
    {
        var h = new HashCode();
        foreach (var a in _arcs) h.Add(a);
        return h.ToHashCode();
    }

    public override string ToString() => string.Join(".", _arcs);

    public void AppendBytesTo(Stream stream)
    {
        using var content = new MemoryStream();
        // The first two arcs share one subidentifier (40 * first + second).
        WriteSubId(content, _arcs[0] * 40UL + _arcs[1]);
        for (int i = 2; i < _arcs.Length; i++) WriteSubId(content, _arcs[i]);
        Ber.Write(stream, Ber.ObjectIdentifier, content.ToArray());
    }

    private static void WriteSubId(Stream s, ulong v)
    {
        // Base 128, most significant group first, high bit set on all but the last octet.
        Span<byte> groups = stackalloc byte[10];
        int n = 0;
        do { groups[n++] = (byte)(v & 0x7F); v >>= 7; } while (v != 0);
        for (int i = n - 1; i >= 0; i--) s.WriteByte((byte)(groups[i] | (i > 0 ? 0x80 : 0)));
    }

    internal static ObjectIdentifier Decode(ReadOnlySpan<byte> content)
    {
        var subIds = new List<ulong>();
        ulong v = 0;
        int octets = 0;
        foreach (var b in content)
        {
            v = (v << 7) | (uint)(b & 0x7F);
            if (++octets > 9) throw new SnmpException("OID subidentifier too long");
            if ((b & 0x80) == 0) { subIds.Add(v); v = 0; octets = 0; }
        }
        if (octets != 0 || subIds.Count == 0) throw new SnmpException("truncated OID");
        var arcs = new List<uint>(subIds.Count + 1);
        ulong first = subIds[0];
        if (first < 40) { arcs.Add(0); arcs.Add((uint)first); }
        else if (first < 80) { arcs.Add(1); arcs.Add((uint)(first - 40)); }
        else { arcs.Add(2); arcs.Add(checked((uint)(first - 80))); }
        for (int i = 1; i < subIds.Count; i++) arcs.Add(checked((uint)subIds[i]));
        return new ObjectIdentifier(arcs.ToArray());
    }
}

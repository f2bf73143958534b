using System.IO;
using System.Text;

namespace Airlock.Streaming.Hls.Fmp4;

/// <summary>
/// Minimal MP4 box builder.
///
/// MP4 boxes are <c>[size:u32][type:4cc][payload...]</c>. Boxes are
/// buffered in a <see cref="MemoryStream"/> and the size is only known at
/// <see cref="End"/> time — at which point we seek back, patch the
/// 4-byte size, and seek forward. All multi-byte integers are big-endian
/// per ISO/IEC 14496-12.
///
/// Usage:
/// <code>
///   var box = new BoxWriter();
///   box.Begin("ftyp");
///   box.Fourcc("cmfc");
///   box.U32(0);
///   box.End();
///   File.WriteAllBytes(path, box.ToArray());
/// </code>
/// </summary>
public sealed class BoxWriter
{
    private readonly MemoryStream _ms = new MemoryStream();
    private readonly Stack<long> _open = new Stack<long>();

    public long Position => _ms.Position;

    /// <summary>Start a new box. Reserves 4 bytes for size and writes the 4-char type code.</summary>
    public void Begin(string type)
    {
        // The stack holds each box's start offset, so boxes can nest. Each Begin needs a matching
        // End in reverse order.
        _open.Push(_ms.Position);
        U32(0);          // placeholder for size
        Fourcc(type);
    }

    /// <summary>Close the most recently opened box, patching its size field.</summary>
    public void End()
    {
        long start = _open.Pop();
        long end = _ms.Position;
        _ms.Position = start;
        // The size covers the header too. For example, a box with an 8-byte payload gets a size of
        // 16. Boxes of 4 GiB or more would be truncated.
        U32((uint)(end - start));
        _ms.Position = end;
    }

    /// <summary>Convenience for full-boxes that carry a version + 24-bit flags header.</summary>
    public void FullBox(byte version, uint flags)
    {
        U8(version);
        U24(flags);
    }

    /// <summary>Write a 4-char ASCII type / brand code.</summary>
    public void Fourcc(string type)
    {
        if (type.Length != 4)
            throw new System.ArgumentException("fourcc must be 4 chars", nameof(type));
        // Encoding.ASCII turns non-ASCII characters into '?', so the length check alone does not
        // ensure a valid type code.
        Span<byte> tmp = stackalloc byte[4];
        Encoding.ASCII.GetBytes(type, tmp);
        _ms.Write(tmp);
    }

    public void U8(byte v) => _ms.WriteByte(v);
    public void U16(ushort v) { _ms.WriteByte((byte)(v >> 8)); _ms.WriteByte((byte)v); }
    public void U24(uint v)  { _ms.WriteByte((byte)(v >> 16)); _ms.WriteByte((byte)(v >> 8)); _ms.WriteByte((byte)v); }
    public void U32(uint v)  { _ms.WriteByte((byte)(v >> 24)); _ms.WriteByte((byte)(v >> 16)); _ms.WriteByte((byte)(v >> 8)); _ms.WriteByte((byte)v); }
    public void U64(ulong v) { U32((uint)(v >> 32)); U32((uint)v); }
    public void Bytes(System.ReadOnlySpan<byte> bytes) => _ms.Write(bytes);

    /// <summary>
    /// Patch a u32 at an arbitrary earlier position (e.g. trun.data_offset after
    /// we know moof's total size). Leaves write cursor at the original Position.
    /// </summary>
    public void PatchU32(long position, uint value)
    {
        long saved = _ms.Position;
        _ms.Position = position;
        U32(value);
        _ms.Position = saved;
    }

    public byte[] ToArray()
    {
        // Refuses to return bytes while any size field is still the zero placeholder.
        if (_open.Count != 0)
            throw new System.InvalidOperationException($"{_open.Count} box(es) still open");
        return _ms.ToArray();
    }
}

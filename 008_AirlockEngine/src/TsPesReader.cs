/*
 * Filters transport packets down to one PID and stitches their payloads into a buffer sized from
 * the PES header's declared length. Once that buffer is full, it passes the bytes after the PES
 * header to the callback. Feed finds packet boundaries and Push keeps the per-stream state between
 * calls, so packets must arrive in stream order.
 */
namespace Airlock.Engine;

/// <summary>
/// Reassembles one elementary stream's PES packets out of a transport stream and hands each PES payload to a
/// callback. The caller decides what a payload is; recovering it is generic PES work that belongs with the
/// transport state here rather than in any one consumer.
/// </summary>
public sealed class TsPesReader(ushort pid)
{
    const byte SyncByte = 0x47;
    /// <summary>
    /// Null while no bounded PES is being collected; _total is the full packet size and _filled
    /// counts the bytes copied so far.
    /// </summary>
    byte[]? _buf;
    int _filled;
    int _total;

    /// <summary>
    /// Consumes whole packets from <paramref name="data"/>, resynchronising on the sync byte where the framing
    /// drifts, and invokes <paramref name="onPesPayload"/> with the payload of every PES packet completed on this
    /// stream's PID. A stream that starts before its first header simply yields nothing until one arrives.
    /// </summary>
    public void Feed(ReadOnlySpan<byte> data, Action<byte[]> onPesPayload)
    {
        int i = 0;
        while (i + TsReader.PacketBytes <= data.Length)
        {
            if (data[i] != SyncByte) { i++; continue; }
            Push(data.Slice(i, TsReader.PacketBytes), onPesPayload);
            i += TsReader.PacketBytes;
        }
    }

    void Push(ReadOnlySpan<byte> pkt, Action<byte[]> onPesPayload)
    {
        if ((ushort)(((pkt[1] & 0x1F) << 8) | pkt[2]) != pid) return;
        bool start = (pkt[1] & 0x40) != 0;
        bool hasAdaptation = (pkt[3] & 0x20) != 0;
        // A packet without the payload flag carries only an adaptation field, and one whose
        // adaptation fills the packet has nothing to add.
        if ((pkt[3] & 0x10) == 0) return;
        int offset = 4;
        if (hasAdaptation)
        {
            offset = 5 + pkt[4];
            if (offset >= TsReader.PacketBytes) return;
        }
        var payload = pkt[offset..];
        if (start)
        {
            if (payload.Length < 6 || payload[0] != 0x00 || payload[1] != 0x00 || payload[2] != 0x01)
            { _buf = null; return; }
            ushort length = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(payload[4..]);
            // A zero length means "unbounded", which this reader does not reassemble.
            if (length == 0) { _buf = null; return; }
            // The length field counts the bytes after itself, so six header bytes are added: a
            // length of 16 gives a 22-byte buffer, and any unfinished earlier buffer is dropped.
            _total = 6 + length;
            _buf = new byte[_total];
            _filled = 0;
        }
        if (_buf is null) return;
        // Bytes beyond the declared length are not copied.
        int take = Math.Min(payload.Length, _total - _filled);
        payload[..take].CopyTo(_buf.AsSpan(_filled));
        _filled += take;
        if (_filled < _total) return;

        var pes = _buf;
        _buf = null;
        if (pes.Length < 9) return;
        // Byte 8 is the PES header data length, so a 5 there puts the payload at byte 14.
        int dataStart = 9 + pes[8];
        if (dataStart >= pes.Length) return;
        onPesPayload(pes[dataStart..]);
    }
}

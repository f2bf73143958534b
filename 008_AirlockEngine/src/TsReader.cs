/*
 * Parses transport packets into PSI sections per PID and buffers bytes until the 12-bit section
 * length says a section is complete. Each finished section is returned stamped with the latest
 * PCR. Sections on PID 0 set the program map PID, and later sections on that PID replace Streams,
 * so a PMT is only recognised after a PAT. The static Feed walks a byte buffer, aligning on sync
 * bytes, and drives Push one packet at a time.
 */
namespace Airlock.Engine;

/// <summary>
/// Reassembles the PSI sections a monitor needs from a transport stream and reads the program association and
/// program map tables. It follows the stream's own declaration rather than assuming conventions: the streams
/// the program map names are recorded as declared, so a caller finds the SCTE-35 PID wherever the muxer put it.
/// </summary>
public sealed class TsReader
{
    public const int PacketBytes = 188;
    const byte SyncByte = 0x47;

    /// <summary>
    /// Holds the bytes of the section being assembled on each PID; an entry exists only from a
    /// section start until that section completes or is abandoned.
    /// </summary>
    readonly Dictionary<ushort, List<byte>> _partial = [];
    /// <summary>
    /// Zero means no PAT has been read yet; PID 0 carries the PAT itself, so it never serves as a
    /// map PID here.
    /// </summary>
    ushort _pmtPid;
    ulong? _lastPcr;

    /// <summary>Every elementary stream the program map declares, in PID order as the map lists them.</summary>
    public List<TsStream> Streams { get; } = [];

    /// <summary>The program map PID once the program association table has been seen.</summary>
    public ushort? PmtPid => _pmtPid == 0 ? null : _pmtPid;

    /// <summary>The last PCR base seen in the reader's own packets, 90 kHz units. Used only to stamp sections.</summary>
    public ulong? LastPcr90k => _lastPcr;

    /// <summary>
    /// Consumes one 188-byte packet and returns any section it completed. Section identity is by PID, not by a
    /// fixed table-id list, so a section on any PID is emitted like any other.
    /// </summary>
    public TsSection? Push(ReadOnlySpan<byte> pkt)
    {
        if (pkt.Length != PacketBytes || pkt[0] != SyncByte) return null;
        ushort pid = (ushort)(((pkt[1] & 0x1F) << 8) | pkt[2]);
        bool pusi = (pkt[1] & 0x40) != 0;
        bool hasAdaptation = (pkt[3] & 0x20) != 0;
        bool hasPayload = (pkt[3] & 0x10) != 0;

        int offset = 4;
        if (hasAdaptation)
        {
            byte alen = pkt[4];
            // PCR is the 90 kHz timing of the packet that carries it, stamped onto the sections that follow.
            if (alen > 0 && 5 + alen <= PacketBytes && (pkt[5] & 0x10) != 0 && alen >= 7)
                _lastPcr = ((ulong)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(pkt[6..]) << 1) | (uint)(pkt[10] >> 7);
            offset = 5 + alen;
        }
        if (!hasPayload || offset >= PacketBytes) return null;
        var payload = pkt[offset..];

        if (pusi)
        {
            // The pointer field counts the bytes that finish the previous section before the next
            // one begins.
            byte pointer = payload[0];
            // A pointer that runs past the packet cannot start a section here.
            if (1 + pointer > payload.Length) return null;
            TsSection? finished = null;
            if (_partial.TryGetValue(pid, out var pending))
            {
                pending.AddRange(payload.Slice(1, pointer));
                // Reading the length needs bytes 1 and 2; until both are present the total counts
                // as unreachable, so nothing is emitted.
                int pendingTotal = pending.Count >= 3 ? ((pending[1] & 0x0F) << 8 | pending[2]) + 3 : int.MaxValue;
                if (pending.Count >= pendingTotal)
                {
                    var done = pending.GetRange(0, pendingTotal).ToArray();
                    if (pid == 0) ReadPat(done);
                    else if (_pmtPid != 0 && pid == _pmtPid) ReadPmt(done);
                    finished = new TsSection(pid, done, _lastPcr);
                }
            }
            // The pending section is dropped whether or not it completed, because a new section
            // starts in this packet.
            _partial.Remove(pid);
            payload = payload[(1 + pointer)..];
            if (payload.Length == 0) return finished;
            // When nothing finished, this empty list is filled by the shared path below, which can
            // complete a short section within this one packet.
            _partial[pid] = new List<byte>(payload.Length);
            if (finished is not null) { _partial[pid].AddRange(payload); return finished; }
        }
        else if (!_partial.ContainsKey(pid)) return null;

        var buffer = _partial[pid];
        buffer.AddRange(payload);
        if (buffer.Count < 3) return null;
        // Section length is 12 bits plus the three bytes before it: bytes 0xB0 0x0D give 13 + 3 =
        // 16.
        int total = ((buffer[1] & 0x0F) << 8 | buffer[2]) + 3;
        if (buffer.Count < total) return null;

        var section = buffer.GetRange(0, total).ToArray();
        _partial.Remove(pid);

        if (pid == 0) ReadPat(section);
        else if (_pmtPid != 0 && pid == _pmtPid) ReadPmt(section);

        return new TsSection(pid, section, _lastPcr);
    }

    void ReadPat(ReadOnlySpan<byte> s)
    {
        if (s.Length < 12 || s[0] != 0x00) return;
        // Program entries are four bytes each, starting at offset 8 and stopping before the 4-byte
        // CRC.
        for (int o = 8; o + 4 <= s.Length - 4; o += 4)
        {
            ushort program = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(s[o..]);
            ushort pid = (ushort)(System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(s[(o + 2)..]) & 0x1FFF);
            // Program number 0 points at the network PID and is skipped; the first other program
            // wins, and later ones are ignored.
            if (program != 0) { _pmtPid = pid; return; }
        }
    }

    void ReadPmt(ReadOnlySpan<byte> s)
    {
        if (s.Length < 16 || s[0] != 0x02) return;
        int programInfoLength = ((s[10] & 0x0F) << 8) | s[11];
        // Stream entries follow the 12-byte header and the program descriptors.
        int pos = 12 + programInfoLength;
        int end = s.Length - 4;
        var found = new List<TsStream>();
        while (pos + 5 <= end)
        {
            byte streamType = s[pos];
            ushort elementaryPid = (ushort)(System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(s[(pos + 1)..]) & 0x1FFF);
            int info = ((s[pos + 3] & 0x0F) << 8) | s[pos + 4];
            found.Add(new TsStream(elementaryPid, streamType));
            // Each entry is five bytes plus its own descriptor length.
            pos += 5 + info;
        }
        // A map the reader cannot parse must not erase the streams it already knew on a later read.
        if (found.Count == 0) return;
        // The map is a snapshot, not an append log: a changing map replaces the entries rather than duplicating them.
        Streams.Clear();
        Streams.AddRange(found);
    }

    /// <summary>
    /// Pushes every 188-byte packet in <paramref name="data"/>, resynchronising on the sync byte where the framing
    /// drifts, and invokes <paramref name="onSection"/> for each completed section.
    /// </summary>
    public static int Feed(TsReader reader, ReadOnlySpan<byte> data, Action<TsSection> onSection)
    {
        int i = 0;
        while (i + PacketBytes <= data.Length)
        {
            if (data[i] != SyncByte) { i++; continue; }
            var section = reader.Push(data.Slice(i, PacketBytes));
            if (section is not null) onSection(section);
            i += PacketBytes;
        }
        // Returns the offset where scanning stopped; the fewer than 188 bytes after it were not
        // consumed.
        return i;
    }
}

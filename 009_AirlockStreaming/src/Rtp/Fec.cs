/*
 * Implements SMPTE 2022-1 style forward error correction over RTP. Fec2022 writes and parses the
 * 16-byte FEC header. FecEncoder places consecutive media packets in an L×D grid and XORs each
 * payload, length, payload type and timestamp into per-column and per-row accumulators, then sends
 * a parity datagram to a sink whenever a column or row fills. FecDecoder caches received media by
 * sequence number and holds FEC packets until exactly one of their protected packets is missing.
 * It then rebuilds that packet by XOR, reports it through the callback, and rescans the held
 * packets, since one recovery can unlock another.
 */
using System.Buffers.Binary;

namespace Airlock.Streaming.Rtp;

public static class Fec2022
{
    /// <summary>Fixed header after RTP (SMPTE 2022-1).</summary>
    public const int HeaderBytes = 16;

    /// <summary>FEC payload type and destination port offsets per SMPTE 2022-1: column = media+2, row = media+4.</summary>
    public const byte PayloadType = 96;
    public const int ColumnPortOffset = 2;
    public const int RowPortOffset = 4;

    /// <summary>
    /// Byte layout: 0–1 SN base, 2–3 length recovery, 4 high bit set plus the low 7 bits of the
    /// payload type, 5–7 zero, 8–11 timestamp recovery, 12 bit 0x40 for a row packet, 13 offset, 14
    /// NA, 15 zero; dst needs at least HeaderBytes bytes.
    /// </summary>
    public static void WriteHeader(Span<byte> dst, ushort snBase, ushort lengthRecovery, byte ptRecovery,
        uint tsRecovery, bool isRow, byte offset, byte na)
    {
        BinaryPrimitives.WriteUInt16BigEndian(dst, snBase);
        BinaryPrimitives.WriteUInt16BigEndian(dst[2..], lengthRecovery);
        dst[4] = (byte)(0x80 | (ptRecovery & 0x7f));
        dst[5] = 0; dst[6] = 0; dst[7] = 0;
        BinaryPrimitives.WriteUInt32BigEndian(dst[8..], tsRecovery);
        dst[12] = (byte)(isRow ? 0x40 : 0);
        dst[13] = offset;
        dst[14] = na;
        dst[15] = 0;
    }

    public readonly record struct FecHeader(ushort SnBase, ushort LengthRecovery, byte PtRecovery,
        uint TsRecovery, bool IsRow, byte Offset, byte Na)
    {
        /// <summary>Sequence numbers this packet protects.</summary>
        public IEnumerable<ushort> Protected()
        {
            // Sequence numbers step by Offset and wrap modulo 65536 through the cast, e.g. SnBase
            // 65530, Offset 5, Na 4 yields 65530, 65535, 4, 9.
            for (int i = 0; i < Na; i++)
            {
                yield return (ushort)(SnBase + i * Offset);
            }
        }
    }

    public static bool TryParseHeader(ReadOnlySpan<byte> payload, out FecHeader header)
    {
        header = default;
        // Too-short payloads are rejected, and so is a zero offset or NA, which would otherwise
        // make Protected repeat SnBase or yield nothing.
        if (payload.Length < HeaderBytes)
        {
            return false;
        }

        var offset = payload[13];
        var na = payload[14];
        if (offset == 0 || na == 0)
        {
            return false;
        }

        // The payload type is masked to 7 bits, dropping the 0x80 bit that WriteHeader sets.
        header = new FecHeader(
            BinaryPrimitives.ReadUInt16BigEndian(payload),
            BinaryPrimitives.ReadUInt16BigEndian(payload[2..]),
            (byte)(payload[4] & 0x7f),
            BinaryPrimitives.ReadUInt32BigEndian(payload[8..]),
            (payload[12] & 0x40) != 0,
            offset,
            na);
        return true;
    }
}

/// <summary>
/// SMPTE 2022-1 FEC encoder. Packets are fed in arrival order; column parity is emitted as soon as a
/// column's D media packets have gone by; row parity after L packets.
/// </summary>
public sealed class FecEncoder : IRtpPacketSink
{
    private readonly int _l, _d;
    private readonly bool _rows;
    private readonly IRtpPacketSink _columnSink;
    private readonly IRtpPacketSink? _rowSink;
    private readonly int _maxPayload;
    private readonly Accumulator[] _columns;
    private readonly Accumulator _row;
    private readonly byte[] _datagram;
    /// <summary>
    /// Column and row parity packets each carry their own RTP sequence counter, wrapping at 65536.
    /// </summary>
    private ushort _colSeq, _rowSeq;
    /// <summary>
    /// Sequence the next media packet must have for the grid to continue; any other value restarts
    /// the grid.
    /// </summary>
    private ushort _expectedSeq;
    private int _position = -1;     // 0..L*D-1; -1 = need to (re)sync on next packet

    public long ColumnPacketsEmitted { get; private set; }
    public long RowPacketsEmitted { get; private set; }

    /// <summary>
    /// Allowed values are columns 1–20, rows 4–20 and a product of at most 100; row parity needs a
    /// row sink.
    /// </summary>
    public FecEncoder(int columns, int rows, bool emitRowFec, IRtpPacketSink columnSink, IRtpPacketSink? rowSink, int mtu = 1400)
    {
        if (columns is < 1 or > 20)
        {
            throw new ArgumentOutOfRangeException(nameof(columns));
        }
        if (rows is < 4 or > 20)
        {
            throw new ArgumentOutOfRangeException(nameof(rows));
        }
        if (columns * rows > 100)
        {
            throw new ArgumentException("L×D must be ≤ 100 (SMPTE 2022-1)");
        }
        if (emitRowFec && rowSink is null)
        {
            throw new ArgumentNullException(nameof(rowSink));
        }

        _l = columns;
        _d = rows;
        _rows = emitRowFec;
        _columnSink = columnSink;
        _rowSink = rowSink;
        // The 12 subtracted here is the fixed RTP header, so _maxPayload is the largest media
        // payload that can be protected.
        _maxPayload = mtu - 12;
        _columns = Enumerable.Range(0, columns).Select(_ => new Accumulator { Xor = new byte[_maxPayload] }).ToArray();
        _row = new Accumulator { Xor = new byte[_maxPayload] };
        // The outgoing buffer holds a 12-byte RTP header, the 16-byte FEC header and the largest
        // parity payload.
        _datagram = new byte[28 + _maxPayload];
    }

    public void Send(ReadOnlySpan<byte> datagram)
    {
        if (!RtpHeader.TryParse(datagram, out var h, out var po, out var ln))
        {
            return;
        }

        var payload = datagram.Slice(po, ln);
        if (payload.Length > _maxPayload)
        {
            return; // cannot protect; caller should keep air MTU at reference value
        }

        // If the stream jumped or this is the first packet, restart the grid at this packet.
        if (_position < 0 || h.Sequence != _expectedSeq)
        {
            foreach (var c in _columns)
            {
                c.Reset();
            }
            _row.Reset();
            _position = 0;
        }
        _expectedSeq = unchecked((ushort)(h.Sequence + 1));

        // Example with L=5, D=4: position 13 is row 2, column 3. Columns are emitted at positions
        // 15–19 (last row), rows at positions 4, 9, 14 and 19, and the position wraps to 0 after
        // 19.
        var row = _position / _l;
        var col = _position % _l;

        _columns[col].Add(h.Sequence, h.PayloadType, h.Timestamp, payload);
        if (row == _d - 1)
        {
            EmitColumn(_columns[col]);
            // The column is reset right after emission so the next grid's packets in this column
            // start from a clean XOR.
            _columns[col].Reset();
        }

        if (_rows)
        {
            _row.Add(h.Sequence, h.PayloadType, h.Timestamp, payload);
            if (col == _l - 1)
            {
                EmitRow(_row);
                _row.Reset();
            }
        }

        _position = (_position + 1) % (_l * _d);
    }

    private void EmitColumn(Accumulator acc)
    {
        // _datagram is shared by both emit paths and overwritten on the next emission, so the span
        // handed to a sink is only valid during its Send call.
        _columnSink.Send(_datagram.AsSpan(0, Build(acc, false, (byte)_l, (byte)_d, unchecked(_colSeq++))));
        ColumnPacketsEmitted++;
    }

    private void EmitRow(Accumulator acc)
    {
        // A row packet protects L consecutive packets (offset 1); a column packet protects D
        // packets spaced L apart.
        _rowSink!.Send(_datagram.AsSpan(0, Build(acc, true, 1, (byte)_l, unchecked(_rowSeq++))));
        RowPacketsEmitted++;
    }

    /// <summary>
    /// The parity payload is MaxLen bytes, the longest payload added; shorter payloads count as
    /// zero-padded because Xor is cleared on Reset. The RTP timestamp is the XOR of the protected
    /// timestamps, and the marker bit is false.
    /// </summary>
    private int Build(Accumulator acc, bool isRow, byte offset, byte na, ushort seq)
    {
        RtpHeader.Write(_datagram, Fec2022.PayloadType, false, seq, acc.TsRecovery, 0);
        Fec2022.WriteHeader(_datagram.AsSpan(12), acc.SnBase, acc.LengthRecovery, acc.PtRecovery,
            acc.TsRecovery, isRow, offset, na);
        acc.Xor.AsSpan(0, acc.MaxLen).CopyTo(_datagram.AsSpan(12 + Fec2022.HeaderBytes));
        return 12 + Fec2022.HeaderBytes + acc.MaxLen;
    }

    private sealed class Accumulator
    {
        public required byte[] Xor;
        public int MaxLen;
        public int Count;
        public ushort LengthRecovery;
        public byte PtRecovery;
        public uint TsRecovery;
        public ushort SnBase;

        public void Reset()
        {
            Array.Clear(Xor);
            // SnBase is not cleared because Count returning to 0 makes the next Add overwrite it.
            MaxLen = 0;
            Count = 0;
            LengthRecovery = 0;
            PtRecovery = 0;
            TsRecovery = 0;
        }

        public void Add(ushort seq, byte pt, uint ts, ReadOnlySpan<byte> payload)
        {
            if (Count == 0)
            {
                SnBase = seq;
            }

            for (int i = 0; i < payload.Length; i++)
            {
                Xor[i] ^= payload[i];
            }
            if (payload.Length > MaxLen)
            {
                MaxLen = payload.Length;
            }

            // Lengths are folded in by XOR so the decoder can recover the missing packet's true
            // length, not the padded one.
            LengthRecovery ^= (ushort)payload.Length;
            PtRecovery ^= pt;
            TsRecovery ^= ts;
            Count++;
        }
    }
}

/// <summary>
/// SMPTE 2022-1 FEC decoder with media cache, column/row recovery, and iterative propagation between
/// pending FEC packets (a row recovery can complete a column, and vice versa).
/// </summary>
public sealed class FecDecoder
{
    /// <summary>
    /// Once the cache exceeds this many entries, media more than Window sequence numbers behind the
    /// newest is evicted.
    /// </summary>
    private const int Window = 512;

    private readonly FecRecoveredSink _recovered;

    public FecDecoder(FecRecoveredSink recovered) => _recovered = recovered;

    public long RecoveredColumn { get; private set; }
    public long RecoveredRow { get; private set; }
    public long FecPacketsSeen { get; private set; }
    public long Unrecoverable { get; private set; }

    private readonly Dictionary<ushort, CachedMedia> _media = new();
    private readonly List<PendingFec> _pending = new();
    private ushort _newestSeq;
    private bool _any;

    private sealed record CachedMedia(byte PayloadType, uint Timestamp, byte[] Payload);

    private sealed class PendingFec
    {
        public required Fec2022.FecHeader Header;
        public required byte[] Payload;     // FEC payload after the 16-byte header
        public int Scans;
    }

    public void OnMedia(ushort seq, byte payloadType, uint timestamp, ReadOnlySpan<byte> payload)
    {
        // A duplicate sequence keeps the first cached copy and does not trigger a rescan.
        if (_media.ContainsKey(seq))
        {
            return;
        }

        _media[seq] = new CachedMedia(payloadType, timestamp, payload.ToArray());
        if (!_any || RtpSeq.Newer(seq, _newestSeq))
        {
            _newestSeq = seq;
            _any = true;
        }
        // Eviction runs before the rescan so pending FEC that refers to evicted media is dropped
        // rather than retried.
        Evict();
        ScanPending();
    }

    public void OnFec(ReadOnlySpan<byte> fecPayload)
    {
        if (!Fec2022.TryParseHeader(fecPayload, out var h))
        {
            return;
        }
        FecPacketsSeen++;

        var pending = new PendingFec { Header = h, Payload = fecPayload[Fec2022.HeaderBytes..].ToArray() };
        // Recovery is attempted at once; the packet is held only when it still lacks two or more
        // of its protected packets.
        if (TryRecover(pending))
        {
            return;
        }

        _pending.Add(pending);
        if (_pending.Count > 128) // bounded; drop oldest
        {
            // Index 0 is the earliest insertion still held.
            _pending.RemoveAt(0);
        }
    }

    private void ScanPending()
    {
        bool progress;
        do
        {
            progress = false;
            // The loop runs backwards so RemoveAt does not skip the next element. The outer loop
            // repeats while anything was consumed, because a packet rebuilt from a row can
            // complete a column and the reverse.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                if (TryRecover(_pending[i]))
                {
                    _pending.RemoveAt(i);
                    progress = true;
                }
                else if (++_pending[i].Scans > 4096)
                {
                    _pending.RemoveAt(i);
                    Unrecoverable++;
                }
            }
        }
        while (progress);
    }

    /// <summary>
    /// Returns true when the FEC packet is finished with: nothing is missing, a packet was rebuilt,
    /// or the result is inconsistent. Returns false when two or more protected packets are absent,
    /// so the caller should keep it pending.
    /// </summary>
    private bool TryRecover(PendingFec fec)
    {
        ushort missing = 0;
        int missCount = 0;
        foreach (var s in fec.Header.Protected())
        {
            if (!_media.ContainsKey(s))
            {
                missing = s;
                if (++missCount > 1)
                {
                    return false;
                }
            }
        }

        if (missCount == 0)
        {
            return true; // nothing to recover; consumed
        }

        // XOR-ing the recovery fields with every present packet leaves the missing packet's
        // values. For lengths 100, 120 and 80 the field holds 100^120^80, and removing 100 and 80
        // leaves 120.
        int length = fec.Header.LengthRecovery;
        byte pt = fec.Header.PtRecovery;
        uint ts = fec.Header.TsRecovery;
        // At least one byte is allocated so an empty FEC payload still yields a usable buffer.
        var xor = new byte[Math.Max(fec.Payload.Length, 1)];
        fec.Payload.CopyTo(xor, 0);
        foreach (var s in fec.Header.Protected())
        {
            if (s == missing)
            {
                continue;
            }
            var m = _media[s];
            length ^= m.Payload.Length;
            pt ^= m.PayloadType;
            ts ^= m.Timestamp;
            for (int i = 0; i < m.Payload.Length && i < xor.Length; i++)
            {
                xor[i] ^= m.Payload[i];
            }
        }

        // A recovered length beyond the parity payload means the fields do not agree with the
        // cached media.
        if (length < 0 || length > xor.Length)
        {
            Unrecoverable++;
            return true; // corrupt FEC; drop it
        }

        if (fec.Header.IsRow)
        {
            RecoveredRow++;
        }
        else
        {
            RecoveredColumn++;
        }

        // The rebuilt packet is cached so later FEC packets can use it, and _newestSeq advances if
        // it is newer.
        var recovered = xor.AsSpan(0, length).ToArray();
        _media[missing] = new CachedMedia(pt, ts, recovered);
        if (!_any || RtpSeq.Newer(missing, _newestSeq))
        {
            _newestSeq = missing;
            _any = true;
        }
        _recovered(missing, pt, ts, recovered, fec.Header.IsRow);
        return true;
    }

    private void Evict()
    {
        if (_media.Count <= Window)
        {
            return;
        }

        // With _newestSeq at 100, floor wraps to 65124. Media that RtpSeq.Diff places before floor
        // is removed, along with pending FEC that protects any such sequence.
        var floor = unchecked((ushort)(_newestSeq - Window));
        foreach (var k in _media.Keys.Where(s => RtpSeq.Diff(s, floor) < 0).ToList())
        {
            _media.Remove(k);
        }
        _pending.RemoveAll(p => p.Header.Protected().Any(s => RtpSeq.Diff(s, floor) < 0));
    }
}

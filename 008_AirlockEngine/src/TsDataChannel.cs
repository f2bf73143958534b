using System.Buffers.Binary;

namespace Airlock.Engine;

/// <summary>
/// Builder for the 14 ▸ 214-byte Airlock Metadata TS data elements,
/// used to push ST 2038 caption ANC out
/// of a channel's output raster.
///
/// Layout (little-endian throughout):
/// <code>
///   0  uint32  magic    0x56544441
///   4  uint8   version  = 1
///   5  uint8   kind     0 heartbeat, 1 add-cc608, 2 add-cea708,
///                       3 add-afd, 4 add-bar, 5 remove
///   6  uint8   slot     producer slot 0..15
///   7  uint8   -        flags (reserved, 0)
///   8  uint32  eventId  monotonic per process
///  12  uint16  dataLen  0..200
///  14  bytes   data
/// </code>
///
/// <para>
/// This class is pure data formatting: no I/O, no allocation beyond the
/// caller-supplied destination, so the packet shape is unit-testable.
/// Transmission (repeat ×3) lives in <see cref="TsDataSender"/>.
/// </para>
/// </summary>
public static class TsDataChannel
{
    /// <summary>Four-byte tag, little-endian.</summary>
    public const uint Magic = 0x56544441;

    public const byte KindHeartbeat = 0;

    public const int HeaderBytes = 14;
    public const int MaxDataBytes = 200;

    /// <summary>Default DL data-identifier PID (Anc Workflow default).</summary>
    public const int DefaultPid = 501;

    /// <summary>
    /// Each packet is sent three times
    /// so pid_lock acquisition lag can't eat caption ANC.
    /// </summary>
    public const int Repeats = 3;

    /// <summary>Total wire size for a payload of <paramref name="payloadLen"/> bytes.</summary>
    public static int BytesFor(int payloadLen) => HeaderBytes + payloadLen;

    /// <summary>
    /// Writes one element into <paramref name="dest"/> (which must be at
    /// least <see cref="BytesFor"/>(<paramref name="payload"/>.Length) bytes).
    /// Returns the number of bytes written.
    /// </summary>
    public static int Write(byte kind, byte slot, uint eventId,
                           ReadOnlySpan<byte> payload, Span<byte> dest)
    {
        // Checked before any byte is written, so an oversize payload leaves dest untouched.
        if (payload.Length > MaxDataBytes)
            throw new ArgumentOutOfRangeException(nameof(payload), payload.Length,
                $"data payload must be ≤ {MaxDataBytes} bytes");

        BinaryPrimitives.WriteUInt32LittleEndian(dest, Magic);
        // Version 1 is the only one TryRead accepts.
        dest[4] = 1;
        dest[5] = kind;
        dest[6] = slot;
        dest[7] = 0;
        BinaryPrimitives.WriteUInt32LittleEndian(dest[8..], eventId);
        // The cast cannot truncate, since the length is at most 200 here.
        BinaryPrimitives.WriteUInt16LittleEndian(dest[12..], (ushort)payload.Length);
        payload.CopyTo(dest[HeaderBytes..]);
        return BytesFor(payload.Length);
    }

    /// <summary>
    /// Parses an element (host side, and the metadata-smoke parser's view).
    /// Returns false when the buffer isn't an element of this schema version.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> src,
                              out byte kind, out byte slot, out uint eventId,
                              out ReadOnlySpan<byte> payload)
    {
        kind = 0;
        slot = 0;
        eventId = 0;
        payload = default;

        // Only size, magic and version are checked; kind and slot pass through unvalidated.
        if (src.Length < HeaderBytes ||
            BinaryPrimitives.ReadUInt32LittleEndian(src) != Magic ||
            src[4] != 1)
        {
            return false;
        }

        int dataLen = BinaryPrimitives.ReadUInt16LittleEndian(src[12..]);
        // A length over 200, or one running past the buffer end, rejects the element. Bytes after
        // the payload are ignored.
        if (dataLen > MaxDataBytes || src.Length < HeaderBytes + dataLen)
            return false;

        kind = src[5];
        slot = src[6];
        eventId = BinaryPrimitives.ReadUInt32LittleEndian(src[8..]);
        // The payload is a view into src, not a copy, so it is valid only as long as src is.
        payload = src.Slice(HeaderBytes, dataLen);
        return true;
    }
}

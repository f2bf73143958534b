using System.Buffers.Binary;

namespace Airlock.Streaming.Rtp;

/// <summary>
/// Sideband channel carried next to the RTP audio stream: GPIO level
/// changes, GPIO pulses, small data messages and periodic level snapshots.
/// It rides its own UDP port (audio port + <see cref="PortOffset"/>).
///
/// Datagram layout:
///
///   datagram := rtp_header (12)
///             | tag       (u8)   always 1
///             | count     (u8)
///             | event[count]
///
///   event (12-byte header) :=
///       kind         (u8)   1=GPIO level, 2=GPIO pulse, 3=data,
///                           4=snapshot: the complete GPIO input levels
///       slot         (u8)   stream id the event belongs to
///       event_id     (u32le) sender-monotonic, dedupe key
///       audio_ts     (u32le) audio timestamp the event lines up with
///       data_len     (u16le)
///       data         (data_len bytes)
///
/// Reliability: each event is carried in several datagrams (see
/// RtpDataChannelSender.Repeats) and receivers dedupe on event_id.
/// </summary>
public static class RtpDataChannel
{
    /// <summary>Offset from the audio port to the sideband port.</summary>
    public const int PortOffset = 6;

    /// <summary>
    /// This is a dynamic payload type number.
    /// </summary>
    public const int DefaultPayloadType = 99;

    // Event kinds.
    public const byte KindGpioLevel = 1;
    public const byte KindGpioPulse = 2;
    public const byte KindData = 3;
    /// <summary>Periodic complete input state. This lets receivers recover
    /// even after losing all three redundant datagrams of a transition.</summary>
    public const byte KindKeyframe = 4;

    public const int MaxDataBytes = 200;
    public const int EventHeaderBytes = 12;

    /// <summary>
    /// dst must hold 12 + payload.Length bytes. The length is stored as a u16.
    /// </summary>
    public static int WriteEvent(Span<byte> dst, byte kind, byte slot, uint eventId,
        uint audioTs, ReadOnlySpan<byte> payload)
    {
        dst[0] = kind;
        dst[1] = slot;
        BinaryPrimitives.WriteUInt32LittleEndian(dst[2..], eventId);
        BinaryPrimitives.WriteUInt32LittleEndian(dst[6..], audioTs);
        BinaryPrimitives.WriteUInt16LittleEndian(dst[10..], (ushort)payload.Length);
        payload.CopyTo(dst[EventHeaderBytes..]);
        return EventHeaderBytes + payload.Length;
    }

    /// <summary>Parse one event from the start of <paramref name="src"/>.
    /// Returns the bytes consumed, or 0 when the event is truncated.</summary>
    public static int TryReadEvent(ReadOnlySpan<byte> src, out RtpDataEventView view)
    {
        view = default;
        // A return of 0 tells the caller the rest of the datagram cannot be parsed.
        if (src.Length < EventHeaderBytes) return 0;
        int len = BinaryPrimitives.ReadUInt16LittleEndian(src[10..]);
        if (src.Length < EventHeaderBytes + len) return 0;
        // Payload is a slice of src, not a copy.
        view = new RtpDataEventView
        {
            Kind = src[0],
            Slot = src[1],
            EventId = BinaryPrimitives.ReadUInt32LittleEndian(src[2..]),
            AudioTimestamp = BinaryPrimitives.ReadUInt32LittleEndian(src[6..]),
            Payload = src.Slice(EventHeaderBytes, len),
        };
        // The byte count lets the caller step to the next event in the datagram.
        return EventHeaderBytes + len;
    }
}

/// <summary>View of one event inside a larger datagram buffer. The payload
/// span points into the caller's buffer and is only valid during the dispatch
/// callback.</summary>
public readonly ref struct RtpDataEventView
{
    public required byte Kind { get; init; }
    public required byte Slot { get; init; }
    public required uint EventId { get; init; }
    public required uint AudioTimestamp { get; init; }
    public required ReadOnlySpan<byte> Payload { get; init; }
}

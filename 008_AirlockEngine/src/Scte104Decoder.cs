using System.Buffers.Binary;

namespace Airlock.Engine;

/// <summary>
/// Pure decoder for one SCTE-104 message payload. Handles both framings seen across vendors:
///
/// <list type="bullet">
/// <item><b>A — multiple-operation message (MOM)</b>: starts with the SOM escape <c>0xFFFF</c>,
/// followed by the SRDR multi_message header, then op structures
/// (<c>[opID u16] [data_length u16] [data]</c>).</item>
/// <item><b>B — single op without envelope</b>: some third-party producers send only
/// <c>[opID][data_length][data]</c> with no 0xFFFF / multi_message header; their
/// absolute timestamp lives inside the op's <c>single_operation_message()</c> (offset 9..16),
/// not in a preceding multi_message header.</item>
/// </list>
///
/// Quasi-parser: packets arrive already RS(204,188)-corrected, so malformed input is "padding /
/// unrecognised", encoded as <c>IsValid = false</c>, never an exception on data. Pure / stateless /
/// zero-allocation; every step is bounds-checked.
/// </summary>
public static class Scte104Decoder
{
    /// <summary>
    /// This is the minimum framing-B length and the byte where its splice fields are read. It is
    /// also the auto_return index inside the splice data.
    /// </summary>
    private const int SomHeaderBytes = 13;
    /// <summary>
    /// This is the sum of SOM 2, size 2, protocol 1, AS 1, message number 1, DPI 2 and SCTE-35
    /// protocol 1.
    /// </summary>
    private const int MomTimeTypeOffset = 10;     // time_type byte after the fixed MOM header fields
    private const int SpliceRequestDataBytes = 14;

    /// <summary>
    /// Decode one message (the payload after the 2-byte preamble). Never throws — see
    /// <see cref="Scte104Cue.IsValid"/>.
    /// </summary>
    public static Scte104Cue Decode(ReadOnlySpan<byte> message)
    {
        // Returning default gives IsValid false with OperationCount 0.
        if (message.Length < 4) return default; // below the minimum opID + data_length envelope

        // Any first word other than 0xFFFF is treated as framing B.
        if (BinaryPrimitives.ReadUInt16BigEndian(message) != Scte104Encoder.ReservedSom)
            return DecodeSingle(message); // framing B
        return DecodeMultiple(message);   // framing A
    }

    // --- Framing B: single op without envelope --------------------------------------

    private static Scte104Cue DecodeSingle(ReadOnlySpan<byte> message)
    {
        if (message.Length < SomHeaderBytes) return default;

        ushort opCode = BinaryPrimitives.ReadUInt16BigEndian(message);
        if (opCode != Scte104Encoder.OpSpliceRequest)
            // Envelope-less EAS / timer / admin op: valid but without actionable content.
            return new Scte104Cue(true, false, 1, Scte104TimeType.None, false, default);

        // The splice fields start at byte 13. Unreadable data still counts as one valid op, just
        // with HasSplice false.
        if (!TryReadSpliceRequest(message[SomHeaderBytes..], out var splice))
            return new Scte104Cue(true, false, 1, Scte104TimeType.None, false, default); // recognised op, corrupt data

        return new Scte104Cue(true, false, 1, Scte104TimeType.None, true, splice);
    }

    // --- Framing A: multiple-operation message ---------------------------------------

    private static Scte104Cue DecodeMultiple(ReadOnlySpan<byte> message)
    {
        // Index 10 must exist before time_type can be read.
        if (message.Length <= MomTimeTypeOffset) return default;

        byte timeType = message[MomTimeTypeOffset];
        // Only 0 to 3 map onto Scte104TimeType. A larger value makes the whole message invalid.
        if (timeType > 0x03) return default; // outside the known time_type range

        var type = (Scte104TimeType)timeType;
        int tsBytes = type switch // timestamp body that follows the time_type byte
        {
            Scte104TimeType.Utc => 6,
            Scte104TimeType.Vitc => 4,
            Scte104TimeType.Gpi => 2,
            _ => 0,
        };

        // For example, UTC gives 10 + 1 + 6 = 17, so num_ops is byte 17 and the first op starts at
        // 18.
        int cursor = MomTimeTypeOffset + 1 + tsBytes;
        // This result still reports IsMultiple and the time type, but with zero ops.
        if (message.Length <= cursor) return new Scte104Cue(false, true, 0, type, false, default); // truncated
        byte numOps = message[cursor];
        var rest = message[(cursor + 1)..];

        bool found = false;
        SpliceRequest splice = default;

        // num_ops is a byte, so there are at most 255 ops. A value of 0 yields a valid cue with no
        // splice.
        for (int i = 0; i < numOps; i++)
        {
            // Truncation partway through the list marks the cue invalid but keeps any splice
            // already found.
            if (rest.Length < 4) return new Scte104Cue(false, true, numOps, type, found, splice); // truncated header
            ushort opCode = BinaryPrimitives.ReadUInt16BigEndian(rest);
            ushort dataLen = BinaryPrimitives.ReadUInt16BigEndian(rest[2..]);
            rest = rest[4..];
            if (rest.Length < dataLen) return new Scte104Cue(false, true, numOps, type, found, splice); // truncated data

            // After a splice is found, later splice ops are only skipped. A splice op that fails
            // to parse leaves a later one free to win.
            if (opCode == Scte104Encoder.OpSpliceRequest && !found
                && TryReadSpliceRequest(rest[..dataLen], out var parsed)) // skip unknown ops; first parsed wins
            {
                found = true;
                splice = parsed;
            }
            // Unknown op: skipped via dataLen.

            rest = rest[dataLen..];
        }

        // Bytes after the last declared op are ignored.
        return new Scte104Cue(true, true, numOps, type, found, splice);
    }

    /// <summary>
    /// Reads the <c>splice_request</c> field set from its byte position onward, shared by both
    /// framings. The <c>splice_event_cancel_indicator</c> is dropped by design:
    /// <c>SpliceInsertType</c> already encodes cancel (see <see cref="SpliceRequest"/>).
    /// </summary>
    private static bool TryReadSpliceRequest(ReadOnlySpan<byte> data, out SpliceRequest splice)
    {
        splice = default;
        // Only the first 14 bytes are read, so a longer data field is still accepted.
        if (data.Length < SpliceRequestDataBytes) return false;
        byte insertType = data[0];
        // Only insert types 1 to 5 are accepted.
        if (insertType is > 0x05 or 0x00) return false; // outside the known splice_insert_type range

        // The layout is type [0], event id [1..4], program id [5..6], pre-roll ms [7..8], duration
        // tenths [9..10], avail num [11], avails expected [12] and auto_return [13]. Any non-zero
        // auto_return byte counts as true.
        splice = new SpliceRequest(
            (SpliceInsertType)insertType,
            BinaryPrimitives.ReadUInt32BigEndian(data[1..]),
            BinaryPrimitives.ReadUInt16BigEndian(data[5..]),
            BinaryPrimitives.ReadUInt16BigEndian(data[7..]),
            BinaryPrimitives.ReadUInt16BigEndian(data[9..]),
            data[11],
            data[12],
            data[SomHeaderBytes] != 0); // positions identical within the data field
        return true;
    }

    /// <summary>
    /// True when a decoded splice carries a suspect duration — the policy threshold (60 s pre-roll,
    /// 1 h break) exists only because third-party encoders wrap garbage enough to surface as
    /// absurd durations, which then must be clamped.
    /// </summary>
    public static bool IsSuspect(in SpliceRequest splice) =>
        splice.PreRollMs > 60_000 || splice.BreakDurationTenths > 36_000;
}

using System.Buffers.Binary;

namespace Airlock.Engine;

/// <summary>
/// Builds minimal SCTE-104 messages for tests and (later) the HLS path's conversion. The natural
/// roundtrip target is <c>Scte104Decoder.Decode</c>.
/// </summary>
public static class Scte104Encoder
{
    /// <summary>
    /// The SOM value 0xFFFF is what makes Scte104Decoder.Decode choose the multiple-operation
    /// framing, so a message built here always takes that path.
    /// </summary>
    public const ushort ReservedSom = 0xFFFF;
    public const ushort OpSpliceRequest = 0x0101;
    /// <summary>
    /// The fields before time_type add up to 10 bytes, which matches
    /// Scte104Decoder.MomTimeTypeOffset.
    /// </summary>
    private const int MomHeaderBytes = 12;   // som(2) len(2) proto(1) AS(1) msgnum(1) dpi(2) scte35proto(1) time_type(1) num_ops(1)
    private const int OpHeaderBytes = 4;
    public const int SpliceRequestDataBytes = 14;
    public const int SpliceMessageBytes = MomHeaderBytes + OpHeaderBytes + SpliceRequestDataBytes; // 30

    /// <summary>
    /// Encode a complete SRDR MOM containing one <c>splice_request</c> (opID 0x0101). Time type
    /// is <c>none</c> (absolute UTC timestamps are not modeled here). Returns the byte count.
    /// </summary>
    public static int EncodeSpliceRequest(in SpliceRequest req, Span<byte> dest, byte messageNumber = 0)
    {
        const int total = SpliceMessageBytes;
        // The size check runs before any write, so a buffer that is too small is left untouched.
        if (dest.Length < total) throw new ArgumentException("Destination too small.", nameof(dest));
        var w = dest;
        BinaryPrimitives.WriteUInt16BigEndian(w, ReservedSom); w = w[2..];
        // message_size covers the whole message, including the SOM, so it is always 30.
        BinaryPrimitives.WriteUInt16BigEndian(w, (ushort)total); w = w[2..];
        w[0] = 0x00; w = w[1..];                       // protocol_version
        w[0] = 0;    w = w[1..];                       // AS_index
        w[0] = messageNumber; w = w[1..];              // message_number
        BinaryPrimitives.WriteUInt16BigEndian(w, 0); w = w[2..];  // DPI_PID_index
        w[0] = 0x00; w = w[1..];                       // SCTE35_protocol_version
        // time_type 0 has no timestamp body, so num_ops sits at offset 11, which is where the
        // decoder looks when the type is none.
        w[0] = 0x00; w = w[1..];                       // timestamp: time_type = 0 (none)
        w[0] = 1;    w = w[1..];                       // num_ops
        BinaryPrimitives.WriteUInt16BigEndian(w, OpSpliceRequest); w = w[2..];
        // data_length is fixed at 14. The decoder rejects anything shorter and reads only the
        // first 14 bytes.
        BinaryPrimitives.WriteUInt16BigEndian(w, SpliceRequestDataBytes); w = w[2..];
        w[0] = (byte)req.InsertType; w = w[1..];
        BinaryPrimitives.WriteUInt32BigEndian(w, req.SpliceEventId); w = w[4..];
        BinaryPrimitives.WriteUInt16BigEndian(w, req.UniqueProgramId); w = w[2..];
        BinaryPrimitives.WriteUInt16BigEndian(w, req.PreRollMs); w = w[2..];
        // Duration is in tenths of a second, so 300 means 30 s.
        BinaryPrimitives.WriteUInt16BigEndian(w, req.BreakDurationTenths); w = w[2..];
        w[0] = req.AvailNum; w = w[1..];
        w[0] = req.AvailsExpected; w = w[1..];
        w[0] = (byte)(req.AutoReturn ? 1 : 0);
        return total;
    }
}

using System.Buffers.Binary;
using System.Text;

namespace Airlock.Engine;

/// <summary>
/// Pure ST 291-1 / RFC 8331 helpers: word parity, the ANC packet word layout, and the vancData document
/// that <see cref="VancReader"/> reads back.
/// </summary>
public static class Vanc
{
    /// <summary>ST 291-1 DID for SCTE-104; SDID 0x07.</summary>
    public const byte DidScte104 = 0x41;
    public const byte SdidScte104 = 0x07;

    /// <summary>Where the carrier sits when the sender does not say.</summary>
    public const int DefaultLine = 10;

    /// <summary>Data parity and the complement code bit for one 8-bit word.</summary>
    public static ushort WithParity(byte value)
    {
        int p = 0;
        // Bit 8 makes the count of set bits in bits 0-8 even, and bit 9 is its complement. For
        // 0x41, with two bits set, the word is 0x241.
        for (int b = 0; b < 8; b++) p ^= (value >> b) & 1;
        int codeBit = p == 0 ? 1 : 0;
        return (ushort)(value | (p << 8) | (codeBit << 9));
    }

    /// <summary>
    /// The ANC packet as 10-bit word values in stream order: ADF, DID, SDID, DC, user data, checksum.
    /// </summary>
    public static ushort[] BuildPacketWords(byte did, byte sdid, ReadOnlySpan<byte> payload)
    {
        // The data count is a single 8-bit word.
        if (payload.Length > 255) throw new ArgumentException("ANC user data exceeds 255 words.", nameof(payload));
        var words = new ushort[6 + payload.Length + 1];
        // The ancillary data flag is 000, 3FF, 3FF.
        words[0] = 0x000; words[1] = 0x3FF; words[2] = 0x3FF;
        words[3] = WithParity(did);
        words[4] = WithParity(sdid);
        words[5] = WithParity((byte)payload.Length);
        for (int i = 0; i < payload.Length; i++) words[6 + i] = WithParity(payload[i]);
        int sum = 0;
        // The checksum runs from DID through the last user data word and excludes the flag. Only
        // the low 9 bits of each word survive the mask.
        for (int i = 3; i < words.Length - 1; i++) sum += words[i];
        sum &= 0x1FF;
        int cs = (sum >> 8) & 1;
        words[^1] = (ushort)(sum | ((cs == 0 ? 1 : 0) << 9));
        return words;
    }

    /// <summary>Build the vancData document; <see cref="VancReader"/> reads it back byte for byte.</summary>
    public static string BuildVancDataXml(ReadOnlySpan<byte> userDataWords, byte did = DidScte104, byte sdid = SdidScte104, int line = DefaultLine)
    {
        var sb = new StringBuilder(128 + ((userDataWords.Length * 4 + 2) / 3));
        // DID and SDID are written in decimal, which the reader's attribute parser accepts.
        sb.Append("<vancData version=\"1.0\"><vancPacket did=\"").Append(did)
          .Append("\" sdid=\"").Append(sdid).Append("\" line=\"").Append(line).Append("\">")
          .Append(Convert.ToBase64String(userDataWords)).Append("</vancPacket></vancData>");
        return sb.ToString();
    }
}

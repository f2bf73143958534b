/*
 * Serialises ID3v2 tags: a tag concatenates each frame's bytes after a 10-byte header whose size
 * field uses synchsafe integers. PRIV frames build their payload from an owner string and private
 * data. The HLS subclass fixes the owner and encodes a timestamp on a 90 kHz clock.
 */
using System;
using System.Collections.Generic;

namespace Airlock.Streaming.Hls;

public class ID3v2Tag
{
    private static readonly byte[] id3bytes = { (byte)'I', (byte)'D', (byte)'3' };
    public Version Version { get; set; } = new(4, 0);
    public ID3HeaderFlags Flags { get; set; }
    public List<ID3Frame> Frames { get; set; } = new List<ID3Frame>();

    /// <summary>
    /// Each output byte holds 7 bits, most significant first, so 4 bytes cover values below 2^28.
    /// For example, 200 gives bytes 0, 0, 1, 0x48.
    /// </summary>
    internal static byte[] GetSynchSafeIntBytes(int x)
    {
        if (x >= 268435456) { throw new ArgumentOutOfRangeException(nameof(x), "Integer must be less than 268,435,456"); }
        var bytes = new byte[] { 0, 0, 0, (byte)(x & 0x7f) };
        bytes[2] = (byte)((x >> 7) & 0x7f);
        bytes[1] = (byte)((x >> 14) & 0x7f);
        bytes[0] = (byte)((x >> 21) & 0x7f);
        return bytes;
    }

    internal byte[] GetBytes()
    {
        // Frames are serialised first because the header needs their total length.
        var len = 0;
        var framebytes = new byte[Frames.Count][];
        for (var i = 0; i < Frames.Count; i++)
        {
            var frame = Frames[i];
            framebytes[i] = frame.GetBytes();
            len += framebytes[i].Length;
        }

        // header 
        var headerbytes = new byte[10];
        Buffer.BlockCopy(id3bytes, 0, headerbytes, 0, 3); // id3
        // With the default Version 4.0 this writes bytes 4 and 0.
        Buffer.BlockCopy(Version.GetBytes(), 0, headerbytes, 3, 2); // version
        headerbytes[5] = (byte)Flags; // flags
        Buffer.BlockCopy(GetSynchSafeIntBytes(len), 0, headerbytes, 6, 4); // length

        var tagbytes = new byte[10 + len];
        int bytecount = 0;
        Buffer.BlockCopy(headerbytes, 0, tagbytes, 0, 10);
        bytecount += 10;

        for (int i = 0; i < framebytes.Length; i++)
        {
            Buffer.BlockCopy(framebytes[i], 0, tagbytes, bytecount, framebytes[i].Length);
            bytecount += framebytes[i].Length;
        }

        return tagbytes;
    }
}




public class Version
{
    public int Major { get; set; }
    public int Minor { get; set; }

    public Version(int Major, int Minor)
    {
        this.Major = Major;
        this.Minor = Minor;
    }
    /// <summary>
    /// Each part is cast to a byte, so values above 255 keep only their low 8 bits.
    /// </summary>
    internal Array GetBytes() => new byte[] { (byte)Major, (byte)Minor };
}
public class ID3Frame
{
    public virtual string ID { get; set; } = "";
    public virtual byte[] FramePayload { get; set; } = Array.Empty<byte>();
    public virtual ID3StatusFlags ID3StatusFlags { get; set; }
    public virtual ID3FormatFlags ID3FormatFlags { get; set; }

    public byte[] GetBytes()
    {
        var b = new byte[10 + FramePayload.Length];
        // Exactly four bytes of the ID are copied: longer IDs are cut, and an ID shorter than four
        // characters makes BlockCopy throw.
        Buffer.BlockCopy(System.Text.Encoding.ASCII.GetBytes(ID), 0, b, 0, 4);
        Buffer.BlockCopy(ID3v2Tag.GetSynchSafeIntBytes(FramePayload.Length), 0, b, 4, 4);
        b[8] = (byte)ID3StatusFlags;
        b[9] = (byte)ID3FormatFlags;
        Buffer.BlockCopy(FramePayload, 0, b, 10, FramePayload.Length);
        return b;
    }
}

public class PRIVID3Frame : ID3Frame
{
    /// <summary>
    /// The ID is always "PRIV"; assignments are ignored.
    /// </summary>
    public override string ID { get => "PRIV"; set { } }

    public virtual string OwnerIdentifier { get; set; } = "";
    public virtual byte[] PrivateData { get; set; } = Array.Empty<byte>();

    public override byte[] FramePayload
    {
        get
        {
            // The owner string is NUL-terminated to separate it from the private data, and the
            // payload is rebuilt on every read; the setter does nothing.
            var ownerBytes = System.Text.Encoding.ASCII.GetBytes(OwnerIdentifier + "\0");
            var b = new byte[ownerBytes.Length + PrivateData.Length];
            ownerBytes.CopyTo(b, 0);
            PrivateData.CopyTo(b, ownerBytes.Length);
            return b;
        }
        set { }
    }

    public override ID3StatusFlags ID3StatusFlags { get; set; }
    public override ID3FormatFlags ID3FormatFlags { get; set; }
}

public class HLSPRIVID3Frame : PRIVID3Frame
{

    public static readonly TimeSpan MaxTimestamp = TimeSpan.FromSeconds(190887.4353666);
    private TimeSpan timespan;

    public override string OwnerIdentifier { get => "com.apple.streaming.transportStreamTimestamp"; set { } }

    public override byte[] PrivateData
    {
        get
        {
            // Milliseconds times 90 gives 90 kHz ticks. For example, 2 s becomes 180000 (0x2BF20)
            // and is written big-endian into bytes 3 to 7, giving 0, 0, 0, 0, 0, 0x02, 0xBF, 0x20.
            // Bytes 0 to 2 stay zero.
            var stamp = (long)(timespan.TotalMilliseconds * 90);
            var bytes = new byte[8];
            bytes[7] = (byte)(stamp);
            bytes[6] = (byte)(stamp >> 8);
            bytes[5] = (byte)(stamp >> 16);
            bytes[4] = (byte)(stamp >> 24);
            bytes[3] = (byte)(stamp >> 32);
            return bytes;
        }
        set { }
    }

    public TimeSpan TimeStamp
    {
        set
        {
            // Values above MaxTimestamp are rejected when set, so PrivateData is only computed
            // from accepted values.
            if (value > MaxTimestamp)
                throw new ArgumentOutOfRangeException(nameof(value), "Timestamp can not exceed 190887.43536s");
            timespan = value;
        }
        get => timespan;
    }
}

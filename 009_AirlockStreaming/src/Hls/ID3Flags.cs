namespace Airlock.Streaming.Hls;

/// <summary>ID3v2 tag header flags (byte 5 of the header).</summary>
[Flags]
public enum ID3HeaderFlags : byte
{
    None = 0,
    Footer = 0x10,
    Experimental = 0x20,
    ExtendedHeader = 0x40,
    Unsynchronisation = 0x80,
}

/// <summary>ID3v2.4 frame status flags (first flag byte).</summary>
[Flags]
public enum ID3StatusFlags : byte
{
    None = 0,
    ReadOnly = 0x10,
    FileAlterPreservation = 0x20,
    TagAlterPreservation = 0x40,
}

/// <summary>ID3v2.4 frame format flags (second flag byte).</summary>
[Flags]
public enum ID3FormatFlags : byte
{
    None = 0,
    DataLengthIndicator = 0x01,
    Unsynchronisation = 0x02,
    Encryption = 0x04,
    Compression = 0x08,
    GroupingIdentity = 0x40,
}

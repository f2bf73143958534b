namespace Airlock.Engine;

/// <summary>One elementary stream as the program map declares it.</summary>
/// <param name="Pid">The elementary stream PID.</param>
/// <param name="StreamType">The stream type byte. 0x86 is SCTE-35 per SCTE 35 section 11.</param>
public sealed record TsStream(ushort Pid, byte StreamType)
{
    /// <summary>True for the SCTE-35 stream type.</summary>
    public bool IsScte35StreamType => StreamType == 0x86;

    /// <summary>A short name for the type, for the log and the watch surface.</summary>
    public string StreamTypeName => StreamType switch
    {
        0x02 => "MPEG-2 video",
        0x03 => "MPEG-1 audio",
        0x04 => "MPEG-2 audio",
        0x06 => "private PES",
        0x0F => "AAC ADTS",
        0x1B => "H.264",
        0x24 => "HEVC",
        0x86 => "SCTE-35",
        0x05 => "private sections",
        _ => $"0x{StreamType:X2}",
    };
}

/// <summary>
/// One reassembled PSI section with where it came from and the PCR last seen when it completed. Callers decide
/// what the bytes are.
/// </summary>
public sealed record TsSection(ushort Pid, byte[] Bytes, ulong? PcrAtArrival90k);

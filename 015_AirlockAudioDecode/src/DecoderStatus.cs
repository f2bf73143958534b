using System.Collections.Generic;

namespace Airlock.AudioDecode;

/// <summary>What the decode child writes to its status file about once a second.</summary>
public sealed class DecoderStatus
{
    public bool Running { get; set; } = true;
    public DateTime UpdatedUtc { get; set; }

    /// <summary>Waiting (no packet yet) | Playing | StreamLost | Stopped.</summary>
    public string State { get; set; } = "";

    public string Codec { get; set; } = "";
    public int SampleRate { get; set; }
    public int Channels { get; set; }
    public long Packets { get; set; }
    public long PacketsLost { get; set; }
    public long Duplicates { get; set; }
    public long FramesDecoded { get; set; }
    public long FecRecovered { get; set; }
    public long DataEvents { get; set; }
    public long Underruns { get; set; }

    /// <summary>Peak of the last played block, 0..1 — shows audio reaching the output.</summary>
    public double OutputPeak { get; set; }

    /// <summary>One entry per receive leg (two with the ST 2022-7 secondary).</summary>
    public List<DecoderPathStatus> Paths { get; set; } = new();
}

/// <summary>One receive leg.</summary>
public sealed class DecoderPathStatus
{
    public string Listen { get; set; } = "";
    public long Packets { get; set; }

    /// <summary>Seconds since this leg's last packet; null before the first.</summary>
    public double? LastPacketAgeSeconds { get; set; }
}

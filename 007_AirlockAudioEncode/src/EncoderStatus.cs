using System.Collections.Generic;
using Airlock.Streaming;

namespace Airlock.AudioEncode;

/// <summary>What the encode child writes to its status file about once a second.</summary>
public sealed class EncoderStatus
{
    public DateTime UpdatedUtc { get; set; }
    public bool Running { get; set; }
    public bool Suppressed { get; set; }
    public bool Watermarked { get; set; }
    public LoudnessStatus? Loudness { get; set; }
    public List<OutputMonitoringStatus> Outputs { get; set; } = new();
    public CueStatus? LastCue { get; set; }
}

/// <summary>The audio chain's loudness readings.</summary>
public sealed class LoudnessStatus
{
    /// <summary>Null until the meter has a gated reading.</summary>
    public double? IntegratedLufs { get; set; }
    public double GainReductionDb { get; set; }
    public double AudioProcGainReductionDb { get; set; }
}

/// <summary>The last cue applied: "out" or "in", its duration and when.</summary>
public sealed class CueStatus
{
    public string Action { get; set; } = "";
    public double DurationSec { get; set; }
    public DateTime AtUtc { get; set; }
}

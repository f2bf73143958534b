using System.Text.Json;

namespace Airlock.Aes67;

/// <summary>What a TX or RX child writes to its status file about once a second.</summary>
public sealed class Aes67Status
{
    public DateTime UpdatedUtc { get; set; }
    public bool Running { get; set; }

    /// <summary>TX: Sending | Suppressed | NoSource | Error | Stopped. RX: Receiving | NoSignal | Stopped.</summary>
    public string State { get; set; } = "";

    public int SampleRate { get; set; }
    public int Channels { get; set; }
    public long AudioBlocks { get; set; }
    public long RingFrames { get; set; }
    public long PipelineRestarts { get; set; }
    public long BytesServed { get; set; }

    /// <summary>free-run | unavailable | syncing | locked | holdover.</summary>
    public string Clock { get; set; } = "";
    public string? GrandmasterId { get; set; }
    public int PtpDomain { get; set; }
    public string? LastError { get; set; }

    // RX transport counters (rtpjitterbuffer stats).
    public long PacketsReceived { get; set; }
    public long PacketsLost { get; set; }
    public long PacketsLate { get; set; }
    public long PacketsDuplicated { get; set; }
    public int JitterBufferFillPercent { get; set; }
}

/// <summary>Writes the status file whole (temp file, then moved over), so readers never see it torn.</summary>
public sealed class Aes67StatusWriter(string path)
{
    public void Write(Aes67Status status)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(status));
        File.Move(tmp, path, overwrite: true);
    }
}

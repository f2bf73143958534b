namespace Airlock.Streaming;

/// <summary>
/// One output's state and counters for the monitoring endpoint.
/// </summary>
public class OutputMonitoringStatus
{
    /// <summary>Output kind, e.g. "rtmp", "icecast", "hls-file".</summary>
    public string Kind { get; set; } = "";
    public string? Name { get; set; }
    public string? State { get; set; }
    public bool Connected { get; set; }
    public double BitrateKbps { get; set; }
    public long BytesSent { get; set; }
    public DateTime? LastSuccessUtc { get; set; }
    public DateTime? LastErrorUtc { get; set; }
    public string? LastError { get; set; }
    public int ErrorCount { get; set; }
    public int Reconnects { get; set; }
}

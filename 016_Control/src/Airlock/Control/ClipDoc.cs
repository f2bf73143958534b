namespace Airlock.Control;

/// <summary>A dumped clip written to disk (collection "clips").</summary>
public class ClipDoc
{
    public string Id { get; set; } = "";
    public int Channel { get; set; }
    public DateTime TsUtc { get; set; }
    public int Frames { get; set; }
    public double DurationSeconds { get; set; }
    public string Dir { get; set; } = "";
    /// <summary>"writing", then the writer's final status.</summary>
    public string Status { get; set; } = "";
    public string Principal { get; set; } = "";
    public string SourceInterface { get; set; } = "";
}

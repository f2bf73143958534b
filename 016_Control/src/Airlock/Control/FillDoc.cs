namespace Airlock.Control;

/// <summary>
/// An uploaded video fill (collection "fills"). Path is the folder holding the upload and its
/// preview; the probe fills in the format fields.
/// </summary>
public class FillDoc
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public long SizeBytes { get; set; }
    public string UploadedBy { get; set; } = "";
    public DateTime UploadedAt { get; set; }
    public int W { get; set; }
    public int H { get; set; }
    public double Fps { get; set; }
    public int Frames { get; set; }
    public int AudioCh { get; set; }
    public double DurationSeconds { get; set; }
    public string? SourceCodec { get; set; }
    public string? FormatHash { get; set; }
    /// <summary>"uploaded" (not probed) or "ready".</summary>
    public string Status { get; set; } = "uploaded";
    public string? Note { get; set; }
    /// <summary>"none", "generating", "ready" or "failed".</summary>
    public string PreviewStatus { get; set; } = "none";
}

namespace Airlock.Control;

/// <summary>
/// An extra audio track on a video delay channel, ingested from a slice of an audio IO input
/// (<see cref="Source"/> "io") at 48 kHz and carried in the delayed frames after the source's own
/// planes. While the channel airs its fill, the track plays either the main fill's planes
/// (<see cref="FillMode"/> "main") or its own audio fill looped ("file").
/// </summary>
public sealed class AuxAudioTrack
{
    public string Name { get; set; } = "";
    public string Source { get; set; } = "io";
    public string? AudioIoId { get; set; }
    /// <summary>First channel of the slice within the IO object.</summary>
    public int IoChannelOffset { get; set; }
    public int Channels { get; set; } = 2;
    public string FillMode { get; set; } = "main";
    public string? FillAudioFillId { get; set; }

    /// <summary>Shape checks over a whole list; null = valid. References are checked by the caller.</summary>
    public static string? ValidateList(List<AuxAudioTrack> tracks)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int planes = 0;
        foreach (var t in tracks)
        {
            if (string.IsNullOrWhiteSpace(t.Name) || t.Name.Length > 32) return "each track needs a name of 1–32 characters";
            if (!names.Add(t.Name)) return $"track name '{t.Name}' is used twice";
            if (t.Source != "io") return $"track '{t.Name}': source must be io";
            if (string.IsNullOrEmpty(t.AudioIoId)) return $"track '{t.Name}': audioIoId required";
            if (t.IoChannelOffset < 0) return $"track '{t.Name}': ioChannelOffset must be >= 0";
            if (t.Channels is < 1 or > 16) return $"track '{t.Name}': channels must be 1..16";
            if (t.FillMode is not ("main" or "file")) return $"track '{t.Name}': fillMode must be main|file";
            if (t.FillMode == "file" && string.IsNullOrEmpty(t.FillAudioFillId)) return $"track '{t.Name}': fillAudioFillId required for file fill";
            planes += t.Channels;
        }
        // The frames carry at most 16 planes, source planes included.
        return planes > 16 ? "aux tracks carry at most 16 channels in total" : null;
    }
}

namespace Airlock.Control;

/// <summary>Display helpers for the panel's encoder list.</summary>
public static class PanelDisplay
{
    /// <summary>
    /// Reads the codec and preset from a GStreamer encoder element string. The codec comes from
    /// the element's factory name ("h264", "h265", or the factory name itself when neither fits);
    /// the preset is the value of its speed-preset / preset property, "" when it has none.
    /// Example: "x264enc tune=zerolatency speed-preset=veryfast" gives ("h264", "veryfast").
    /// </summary>
    public static (string Codec, string Preset) ParseEncoderElement(string? element)
    {
        var words = (element ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var factory = words.Length > 0 ? words[0] : "";
        var codec = factory.Contains("265") || factory.Contains("hevc", StringComparison.OrdinalIgnoreCase) ? "h265"
                  : factory.Contains("264") || factory.Contains("avc", StringComparison.OrdinalIgnoreCase) ? "h264"
                  : factory;
        var preset = "";
        foreach (var w in words.Skip(1))
        {
            var eq = w.IndexOf('=');
            if (eq > 0 && w[..eq] is "speed-preset" or "preset") preset = w[(eq + 1)..];
        }
        return (codec, preset);
    }
}

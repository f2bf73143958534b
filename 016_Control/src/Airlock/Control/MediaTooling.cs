/*
 * Finds ffmpeg and ffprobe once, when constructed, by scanning the PATH, then runs them as child
 * processes: ffprobe reads a file's streams as JSON into a MediaProbe, and ffmpeg renders a short
 * web preview. Both methods return null or false rather than throwing when the tool is absent,
 * fails to start, exits non-zero or gives output that can't be read. Each run drains standard
 * output and error together before using the exit code, so a process writing a lot to one pipe
 * cannot stall.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace Airlock.Control;

/// <summary>
/// The media tools the server shells out to: ffmpeg (fill conform, clip transcode, previews) and
/// ffprobe (upload probing), found on the PATH. Absent tools leave uploads stored unprobed and
/// fills airing as freeze frames.
/// </summary>
public sealed class MediaTooling
{
    public MediaTooling()
    {
        // Paths are resolved only here, so a tool installed later is not seen by this instance.
        FfmpegPath = Find("ffmpeg");
        FfprobePath = Find("ffprobe");
    }

    public string? FfmpegPath { get; }
    public string? FfprobePath { get; }
    public bool Available => FfmpegPath != null && FfprobePath != null;

    /// <summary>The result of probing one media file.</summary>
    public sealed record MediaProbe(int Width, int Height, double Fps, int Frames, int AudioChannels,
        double DurationSeconds, string? VideoCodec);

    private static string? Find(string tool)
    {
        // File.Exists needs the full file name, so the Windows executable suffix is added there.
        string exe = OperatingSystem.IsWindows() ? tool + ".exe" : tool;
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            // An empty PATH entry, as in "a::b", is skipped; combining it would give a path
            // relative to the working directory.
            if (dir.Length == 0) continue;
            var path = Path.Combine(dir, exe);
            if (File.Exists(path)) return path;
        }
        return null;
    }

    /// <summary>Geometry, rate, length and audio layout of a video file; null when it can't be probed.</summary>
    public async Task<MediaProbe?> ProbeAsync(string path)
    {
        if (FfprobePath is null) return null;
        try
        {
            var psi = new ProcessStartInfo(FfprobePath)
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
            };
            // ArgumentList passes each item as its own argument, so a path containing spaces needs
            // no quoting.
            foreach (var arg in new[] { "-v", "error", "-print_format", "json", "-show_streams", "-show_format", path })
                psi.ArgumentList.Add(arg);
            using var proc = Process.Start(psi);
            if (proc is null) return null;
            // Reading stderr starts before stdout is awaited, so both pipes keep draining while
            // the process runs.
            var stderr = proc.StandardError.ReadToEndAsync();
            string json = await proc.StandardOutput.ReadToEndAsync();
            await proc.WaitForExitAsync();
            await stderr;
            if (proc.ExitCode != 0) return null;
            using var doc = JsonDocument.Parse(json);
            JsonElement? video = null;
            int audioChannels = 0;
            // The first video stream is kept; the audio channel count comes from the first audio
            // stream that reports one.
            foreach (var s in doc.RootElement.GetProperty("streams").EnumerateArray())
            {
                string type = s.TryGetProperty("codec_type", out var t) ? t.GetString() ?? "" : "";
                if (type == "video" && video is null) video = s;
                else if (type == "audio" && audioChannels == 0 && s.TryGetProperty("channels", out var c)) audioChannels = c.GetInt32();
            }
            // A file without a video stream is not a video fill.
            if (video is not { } v) return null;
            double fps = Rate(v.TryGetProperty("avg_frame_rate", out var r) ? r.GetString() : null);
            // A stream reporting "0/0" gets 0 from Rate, so the frame rate falls back to
            // r_frame_rate.
            if (fps <= 0) fps = Rate(v.TryGetProperty("r_frame_rate", out var rr) ? rr.GetString() : null);
            double duration = Number(doc.RootElement.TryGetProperty("format", out var f) && f.TryGetProperty("duration", out var d) ? d.GetString() : null);
            // Without nb_frames the count is derived, e.g. 10.0 s at 29.97 fps gives 299.7,
            // rounded to 300.
            int frames = v.TryGetProperty("nb_frames", out var nb) && int.TryParse(nb.GetString(), out var n) ? n
                : (int)Math.Round(duration * fps);
            // A missing width or height makes GetProperty throw, which the catch turns into null.
            return new MediaProbe(v.GetProperty("width").GetInt32(), v.GetProperty("height").GetInt32(), fps, frames,
                audioChannels, duration, v.TryGetProperty("codec_name", out var cn) ? cn.GetString() : null);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>"30000/1001" → 29.97; unreadable → 0.</summary>
    private static double Rate(string? text)
    {
        if (text is null) return 0;
        var parts = text.Split('/');
        // "30000/1001" gives 29.97; "25" has one part and goes to Number, giving 25; "0/0" has a
        // zero denominator and Number cannot parse it, giving 0.
        return parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var num)
               && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var den) && den != 0
            ? num / den : Number(text);
    }

    private static double Number(string? text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>A small H.264 preview (270 lines, no audio, first 30 s) for the web UI; false on failure.</summary>
    public async Task<bool> GeneratePreviewAsync(string source, string destination)
    {
        if (FfmpegPath is null) return false;
        try
        {
            var psi = new ProcessStartInfo(FfmpegPath)
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
            };
            // "-y" overwrites an existing destination, "-t 30" caps the length, scale=-2:270 keeps
            // the aspect with an even width, and +faststart moves the index to the front for
            // browser playback.
            foreach (var arg in new[] { "-v", "error", "-y", "-i", source, "-t", "30", "-an", "-vf", "scale=-2:270",
                         "-c:v", "libx264", "-preset", "veryfast", "-pix_fmt", "yuv420p", "-movflags", "+faststart", destination })
                psi.ArgumentList.Add(arg);
            using var proc = Process.Start(psi);
            if (proc is null) return false;
            var stdout = proc.StandardOutput.ReadToEndAsync();
            var stderr = proc.StandardError.ReadToEndAsync();
            await proc.WaitForExitAsync();
            await Task.WhenAll(stdout, stderr);
            // Success needs both a zero exit code and an output file at the destination.
            return proc.ExitCode == 0 && File.Exists(destination);
        }
        catch (Exception)
        {
            return false;
        }
    }
}

namespace Airlock.Streaming.Hls;

/// <summary>
/// The Content-Type an HLS file is served with, chosen by its extension.
/// </summary>
public static class HlsContentTypes
{
    public static string ForName(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".m3u8" => "application/vnd.apple.mpegurl",
        ".aac" => "audio/aac",
        ".m4s" => "audio/mp4",
        ".mp4" => "audio/mp4",
        ".ts" => "video/mp2t",
        _ => "application/octet-stream",
    };
}

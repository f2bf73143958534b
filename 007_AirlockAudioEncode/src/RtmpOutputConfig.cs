namespace Airlock.AudioEncode;

/// <summary>One RTMP publish destination, fed by one AAC rendition.</summary>
public class RtmpOutputConfig
{
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;

    /// <summary>rtmp://host[:port]/app — the publish path is the URL path.</summary>
    public string Url { get; set; } = "";

    public string StreamKey { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";

    /// <summary>Index into the encoder's renditions.</summary>
    public int Rendition { get; set; }

    public void Normalize()
    {
        Name ??= "";
        Url ??= "";
        StreamKey ??= "";
        Username ??= "";
        Password ??= "";
    }
}

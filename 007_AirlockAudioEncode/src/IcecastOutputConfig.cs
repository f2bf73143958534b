namespace Airlock.AudioEncode;

/// <summary>
/// One Icecast / SHOUTcast output destination for a stream. The
/// <see cref="Protocol"/> field selects the server flavour.
/// </summary>
public class IcecastOutputConfig
{
    /// <summary>"icecast" or "shoutcast". Null normalises to "icecast".</summary>
    public string Protocol { get; set; } = "icecast";

    /// <summary>Friendly label for the UI. Free-text.</summary>
    public string Name { get; set; } = "";

    /// <summary>Codec selector: "mp3" / "aacAdts" / "opus". Empty normalises to "mp3".</summary>
    public string Codec { get; set; } = "mp3";

    /// <summary>AAC profile when <c>Codec="aacAdts"</c>: "aacLc" or "heAacV2". Empty normalises to "aacLc".</summary>
    public string Profile { get; set; } = "aacLc";

    public string Host { get; set; } = "";
    public int Port { get; set; } = 8000;
    public string Mount { get; set; } = "";
    public string Username { get; set; } = "source";
    public string Password { get; set; } = "";

    /// <summary>Constant encoder bitrate in kbps. Non-positive values normalise to 128.</summary>
    public int BitrateKbps { get; set; } = 128;

    public int SampleRate { get; set; } = 44100;

    public bool Enabled { get; set; } = true;
    public string IcyName { get; set; } = "";
    public string IcyGenre { get; set; } = "";
    public string IcyUrl { get; set; } = "";
    public bool IcyPublic { get; set; }

    /// <summary>
    /// Unlike HlsConfig, Protocol and Username are defaulted only when null, while Codec and
    /// Profile are also defaulted when empty.
    /// </summary>
    public void Normalize()
    {
        Name ??= "";
        Host ??= "";
        Mount ??= "";
        // A null username becomes "source", the same value the initializer sets.
        Username ??= "source";
        Password ??= "";
        Protocol ??= "icecast";
        IcyName ??= "";
        IcyGenre ??= "";
        IcyUrl ??= "";
        if (string.IsNullOrEmpty(Codec)) Codec = "mp3";
        // The profile is filled in even when Codec is not "aacAdts", so it always holds a value.
        if (string.IsNullOrEmpty(Profile)) Profile = "aacLc";
        if (BitrateKbps <= 0) BitrateKbps = 128;
        // The sample rate default depends on the codec. Opus gets 48000 and everything else gets
        // 44100. Codec is normalised on the line above so the default is not chosen from an empty
        // string.
        if (SampleRate <= 0) SampleRate = Codec == "opus" ? 48000 : 44100;
    }
}

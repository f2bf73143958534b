namespace Airlock.AudioEncode;

/// <summary>
/// One RTP codec stream (the sending side of the audio decoder's receive config: same codec,
/// profile, rate and ptime on both ends). FEC goes to port+2/+4 and the data channel to port+6.
/// </summary>
public class RtpOutputConfig
{
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string Host { get; set; } = "";
    public int Port { get; set; } = 5004;

    /// <summary>"opus" | "aac" | "mp3".</summary>
    public string Codec { get; set; } = "opus";

    /// <summary>AAC profile token when Codec = "aac".</summary>
    public string Profile { get; set; } = "aacLc";

    public int BitrateKbps { get; set; } = 128;
    public int SampleRate { get; set; } = 48000;
    public int PtimeMs { get; set; } = 20;

    /// <summary>0 = the codec default.</summary>
    public int PayloadType { get; set; }

    public int Ttl { get; set; } = 64;

    /// <summary>Local NIC address the packets leave from; empty = default route.</summary>
    public string MulticastInterface { get; set; } = "";

    /// <summary>"none" | "column" | "columnRow" (SMPTE 2022-1, 5×5).</summary>
    public string Fec { get; set; } = "none";

    /// <summary>ST 2022-7: a second copy of every packet to SecondaryHost:SecondaryPort.</summary>
    public bool SecondaryEnabled { get; set; }
    public string SecondaryHost { get; set; } = "";
    public int SecondaryPort { get; set; }

    /// <summary>Carry the codec-data side channel (PT 99) on port+6.</summary>
    public bool DataChannel { get; set; }

    public void Normalize()
    {
        Name ??= "";
        Host ??= "";
        MulticastInterface ??= "";
        SecondaryHost ??= "";
        if (string.IsNullOrEmpty(Codec)) Codec = "opus";
        if (string.IsNullOrEmpty(Profile)) Profile = "aacLc";
        if (string.IsNullOrEmpty(Fec)) Fec = "none";
        if (BitrateKbps <= 0) BitrateKbps = 128;
        if (SampleRate <= 0) SampleRate = 48000;
        if (PtimeMs <= 0) PtimeMs = 20;
    }
}

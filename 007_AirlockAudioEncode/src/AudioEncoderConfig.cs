using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Airlock.AudioEncode;

/// <summary>
/// One audio encoder's whole config: its source, the processing and loudness settings, the AAC
/// renditions and every egress output (RTMP, Icecast, HLS, RTP, AES67). Control writes it next to
/// the ring; the encode child loads it at start.
/// </summary>
public class AudioEncoderConfig
{
    /// <summary>"channel" (a channel's audio tap), "ndi" or "device". Null normalises to "channel".</summary>
    public string SourceKind { get; set; } = "channel";

    /// <summary>Channel id whose tap feeds the encoder when SourceKind = "channel".</summary>
    public int SourceChannel { get; set; }

    /// <summary>NDI sender name when SourceKind = "ndi".</summary>
    public string NdiSourceName { get; set; } = "";

    /// <summary>Audio I/O input object id when SourceKind = "device".</summary>
    public string AudioIoId { get; set; } = "";

    /// <summary>First device channel captured when SourceKind = "device".</summary>
    public int DeviceChannelOffset { get; set; }

    /// <summary>Encode channel count (1 or 2). Defaults to 2.</summary>
    public int Channels { get; set; } = 2;

    /// <summary>Source rate stamped by Control from the source; the ring carries audio at this rate.</summary>
    public int SourceSampleRate { get; set; } = 48000;

    /// <summary>Source channel count stamped by Control; the ring carries this many channels.</summary>
    public int SourceChannels { get; set; } = 2;

    /// <summary>Gain / EQ / compressor ahead of the outputs. Null = bypass.</summary>
    public Engine.AudioProcessingSettings? AudioProcessing { get; set; }

    /// <summary>Loudness normalisation to <see cref="TargetLufs"/> with a true-peak ceiling.</summary>
    public bool LoudnessEnabled { get; set; }
    public double TargetLufs { get; set; } = -23;
    public double TruePeakCeilingDb { get; set; } = -2;

    /// <summary>Input silence watchdog (run by Control on the fed audio).</summary>
    public bool SilenceDetectEnabled { get; set; }
    public double SilenceThresholdDbFs { get; set; } = -50;
    public double SilenceHoldSeconds { get; set; } = 30;
    public double SilenceHysteresisDb { get; set; } = 6;
    public double SilenceRestoreSeconds { get; set; } = 5;

    /// <summary>The AAC ladder: RTMP outputs pick one by index; HLS encodes all of them.</summary>
    public List<RenditionConfig> Renditions { get; set; } = new() { new RenditionConfig() };

    public List<RtmpOutputConfig> Rtmp { get; set; } = new();
    public List<IcecastOutputConfig> Icecast { get; set; } = new();
    public HlsConfig Hls { get; set; } = new();
    public List<RtpOutputConfig> Rtp { get; set; } = new();
    public List<Aes67OutputConfig> Aes67 { get; set; } = new();
    public AutoCueConfig AutoCue { get; set; } = new();

    /// <summary>Server-only: the licence watermark is applied by the audio chain.</summary>
    public bool Watermarked { get; set; }

    /// <summary>Server-only: outputs start suppressed.</summary>
    public bool SuppressOutputs { get; set; }

    /// <summary>Fills in what deserialization can leave null. Safe to call more than once.</summary>
    public void Normalize()
    {
        if (string.IsNullOrEmpty(SourceKind)) SourceKind = "channel";
        NdiSourceName ??= "";
        AudioIoId ??= "";
        if (Channels <= 0) Channels = 2;
        if (SourceSampleRate <= 0) SourceSampleRate = 48000;
        if (SourceChannels <= 0) SourceChannels = 2;
        Renditions ??= new();
        if (Renditions.Count == 0) Renditions.Add(new RenditionConfig());
        foreach (var r in Renditions) r.Normalize();
        Rtmp ??= new();
        foreach (var o in Rtmp) o.Normalize();
        Icecast ??= new();
        foreach (var o in Icecast) o.Normalize();
        Hls ??= new();
        Hls.Normalize();
        Rtp ??= new();
        foreach (var o in Rtp) o.Normalize();
        Aes67 ??= new();
        foreach (var o in Aes67) o.Normalize();
        AutoCue ??= new();
        AutoCue.Normalize();
    }

    /// <summary>True when any rendition is xHE-AAC (a licensed feature).</summary>
    public bool UsesXheAac() =>
        Renditions.Any(r => Streaming.Aac.AacProfiles.TryParse(r.Profile, out var p) && p == Streaming.Aac.CodecProfile.XheAac);

    /// <summary>Human message when invalid, null when usable.</summary>
    public string? Validate()
    {
        Normalize();
        if (SourceKind is not ("channel" or "ndi" or "device")) return "sourceKind must be channel|ndi|device";
        if (Channels is < 1 or > 2) return "channels must be 1 or 2";
        for (var i = 0; i < Renditions.Count; i++)
        {
            var r = Renditions[i];
            if (!Streaming.Aac.AacProfiles.TryParse(r.Profile, out var p)) return $"renditions[{i}]: unknown profile '{r.Profile}'";
            if (!Streaming.Aac.AacProfiles.GetSupportedSampleRates(p).Contains(r.SampleRate))
                return $"renditions[{i}]: sample rate {r.SampleRate} not supported for {r.Profile}";
        }
        for (var i = 0; i < Rtmp.Count; i++)
        {
            var o = Rtmp[i];
            if (o.Rendition < 0 || o.Rendition >= Renditions.Count) return $"rtmp[{i}]: rendition {o.Rendition} does not exist";
            if (!Uri.TryCreate(o.Url, UriKind.Absolute, out var u) || u.Scheme is not ("rtmp" or "rtmps"))
                return $"rtmp[{i}]: url must be rtmp:// or rtmps://";
        }
        for (var i = 0; i < Icecast.Count; i++)
        {
            var o = Icecast[i];
            if (o.Port is < 1 or > 65535) return $"icecast[{i}]: port must be 1..65535";
        }
        foreach (var o in Hls.Outputs)
            if (o.Kind is not ("file" or "s3" or "sftp" or "ftp")) return $"hls output '{o.Name}': kind must be file|s3|sftp|ftp";
        for (var i = 0; i < Rtp.Count; i++)
        {
            var o = Rtp[i];
            if (o.Codec is not ("opus" or "aac" or "mp3")) return $"rtp[{i}]: codec must be opus|aac|mp3";
            if (o.Port is < 1 or > 65529) return $"rtp[{i}]: port must be 1..65529";
            if (o.Fec is not ("none" or "column" or "columnRow")) return $"rtp[{i}]: fec must be none|column|columnRow";
        }
        for (var i = 0; i < Aes67.Count; i++)
        {
            var o = Aes67[i];
            if (o.Port is < 1 or > 65535) return $"aes67[{i}]: port must be 1..65535";
            if (o.Encoding is not ("L16" or "L24")) return $"aes67[{i}]: encoding must be L16|L24";
        }
        return AudioProcessing?.Validate();
    }

    /// <summary>
    /// Set-only secrets the client left empty are taken from <paramref name="stored"/>, matched by
    /// list position.
    /// </summary>
    public void MergeSecretsFrom(AudioEncoderConfig stored)
    {
        Normalize();
        for (var i = 0; i < Rtmp.Count && i < stored.Rtmp.Count; i++)
        {
            if (Rtmp[i].StreamKey.Length == 0) Rtmp[i].StreamKey = stored.Rtmp[i].StreamKey;
            if (Rtmp[i].Password.Length == 0) Rtmp[i].Password = stored.Rtmp[i].Password;
        }
        for (var i = 0; i < Icecast.Count && i < stored.Icecast.Count; i++)
            if (Icecast[i].Password.Length == 0) Icecast[i].Password = stored.Icecast[i].Password;
        for (var i = 0; i < Hls.Outputs.Count && i < stored.Hls.Outputs.Count; i++)
        {
            if (Hls.Outputs[i].SecretKey.Length == 0) Hls.Outputs[i].SecretKey = stored.Hls.Outputs[i].SecretKey;
            if (Hls.Outputs[i].Password.Length == 0) Hls.Outputs[i].Password = stored.Hls.Outputs[i].Password;
        }
    }

    public static AudioEncoderConfig Load(string path)
    {
        var cfg = JsonSerializer.Deserialize<AudioEncoderConfig>(File.ReadAllText(path)) ?? new AudioEncoderConfig();
        cfg.Normalize();
        return cfg;
    }

    public void Save(string path) =>
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
}

/// <summary>One AAC rendition of the ladder.</summary>
public class RenditionConfig
{
    /// <summary>AAC profile token (aacLc|heV1|heV2|xheAac).</summary>
    public string Profile { get; set; } = "aacLc";
    public int BitrateKbps { get; set; } = 128;
    public int SampleRate { get; set; } = 48000;

    public void Normalize()
    {
        if (string.IsNullOrEmpty(Profile)) Profile = "aacLc";
        if (BitrateKbps <= 0) BitrateKbps = 128;
        if (SampleRate <= 0) SampleRate = 48000;
    }
}

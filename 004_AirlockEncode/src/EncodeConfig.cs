using System;
using System.IO;
using System.Text.Json;
using Airlock.Engine;

namespace Airlock.Encode;

/// <summary>
/// Declarative configuration for one video encoder: where its frames come from, how they are
/// encoded and where the MPEG-TS goes (SRT or UDP). Saved as JSON by the controller and loaded
/// by the encode child; normalized and validated here.
/// </summary>
public class EncodeConfig
{
    // --- source -------------------------------------------------------------

    /// <summary>Frame source: <c>"channel"</c> (a video delay channel's encode tap) or <c>"ndi"</c>.</summary>
    public string SourceKind { get; set; } = "channel";
    public int SourceChannel { get; set; } = 1;
    public string NdiSourceName { get; set; } = "";

    // --- video --------------------------------------------------------------

    /// <summary>GStreamer encoder element with its properties, e.g. <c>x264enc bitrate=6000</c>.</summary>
    public string VideoEncoderElement { get; set; } = "x264enc tune=zerolatency speed-preset=veryfast bitrate=6000 key-int-max=50";
    /// <summary><c>"on"</c> deinterlaces the encoded branch; anything else leaves frames as they are.</summary>
    public string Deinterlace { get; set; } = "off";
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public int FpsNum { get; set; } = 25;
    public int FpsDen { get; set; } = 1;
    public int TsVideoPid { get; set; } = 256;
    public int TsServiceId { get; set; } = 1;

    // --- transport ----------------------------------------------------------

    /// <summary>Outbound transport: <c>"srt"</c> or <c>"udp"</c>.</summary>
    public string Transport { get; set; } = "srt";
    /// <summary>SRT mode: <c>"listener"</c> (wait for the decoder to dial in) or <c>"caller"</c>.</summary>
    public string SrtMode { get; set; } = "listener";
    /// <summary>Remote listener to dial in caller mode; unused as a listener.</summary>
    public string SrtHost { get; set; } = "";
    public int SrtPort { get; set; } = 9710;
    public int SrtLatencyMs { get; set; } = 200;
    /// <summary>Empty disables AES encryption; 10..79 characters when set.</summary>
    public string SrtPassphrase { get; set; } = "";
    public int SrtPbKeyLen { get; set; } = 16;
    public string SrtStreamId { get; set; } = "";
    /// <summary>SRT packet filter (e.g. FEC config); empty = none.</summary>
    public string SrtPacketFilter { get; set; } = "";
    public string UdpHost { get; set; } = "127.0.0.1";
    public int UdpPort { get; set; } = 9720;
    public int UdpTtl { get; set; } = 16;
    /// <summary>Interface to send multicast from; empty = OS default.</summary>
    public string UdpMulticastInterface { get; set; } = "";

    // --- SCTE-35 ------------------------------------------------------------

    public bool Scte35Enabled { get; set; } = true;
    public int Scte35Pid { get; set; } = 500;
    /// <summary>Interval of the mux's splice_null heartbeat sections, in ms.</summary>
    public int Scte35NullIntervalMs { get; set; } = 300000;

    // --- audio --------------------------------------------------------------

    public bool AudioEnabled { get; set; } = true;
    public string AudioEncoderElement { get; set; } = "avenc_aac bitrate=192000";
    public int AudioPid { get; set; } = 257;
    public int AudioSampleRate { get; set; } = 48000;
    public int AudioChannels { get; set; } = 2;
    public double TargetLufs { get; set; } = -23;
    public double TruePeakCeilingDb { get; set; } = -1;
    public AudioProcessingSettings? AudioProcessing { get; set; }

    // --- AIRLOCK data PID ---------------------------------------------------

    public bool DataChannelEnabled { get; set; }
    public int DataPid { get; set; } = TsDataChannel.DefaultPid;

    // --- set by the controller at spawn -------------------------------------

    /// <summary>Text stamped on the output while the encoder holds no licence seat; empty = none.</summary>
    public string WatermarkText { get; set; } = "";
    /// <summary>Encode into a fakesink: the pipeline runs but nothing leaves the machine.</summary>
    public bool SuppressOutputs { get; set; }
    /// <summary>Where the viewfinder JPEG is written; empty = no preview.</summary>
    public string PreviewPath { get; set; } = "";

    /// <summary>The encoder element's factory name: the first word of <see cref="VideoEncoderElement"/>.</summary>
    public string EncoderFactoryName() => FirstWord(VideoEncoderElement);

    public string AudioEncoderFactoryName() => FirstWord(AudioEncoderElement);

    private static string FirstWord(string element) =>
        element.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries) is { Length: > 0 } parts ? parts[0] : "";

    public static EncodeConfig Load(string path)
    {
        var cfg = JsonSerializer.Deserialize<EncodeConfig>(File.ReadAllText(path)) ?? new EncodeConfig();
        cfg.Normalize();
        return cfg;
    }

    public void Save(string path)
    {
        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(path, json);
    }

    /// <summary>
    /// Repairs a hand-written or partial config: null strings become empty, empty enumerations
    /// and elements their defaults. Out-of-range numbers are left for <see cref="Validate"/>.
    /// </summary>
    public void Normalize()
    {
        if (string.IsNullOrEmpty(SourceKind)) SourceKind = "channel";
        NdiSourceName ??= "";
        if (string.IsNullOrWhiteSpace(VideoEncoderElement)) VideoEncoderElement = new EncodeConfig().VideoEncoderElement;
        if (string.IsNullOrWhiteSpace(AudioEncoderElement)) AudioEncoderElement = new EncodeConfig().AudioEncoderElement;
        Deinterlace ??= "off";
        if (string.IsNullOrEmpty(Transport)) Transport = "srt";
        if (string.IsNullOrEmpty(SrtMode)) SrtMode = "listener";
        SrtHost ??= "";
        SrtPassphrase ??= "";
        SrtStreamId ??= "";
        SrtPacketFilter ??= "";
        UdpHost ??= "";
        UdpMulticastInterface ??= "";
        WatermarkText ??= "";
        PreviewPath ??= "";
        if (SrtLatencyMs <= 0) SrtLatencyMs = 200;
        if (SrtPbKeyLen <= 0) SrtPbKeyLen = 16;
    }

    /// <summary>Operator-facing validation; null when the config is usable.</summary>
    public string? Validate()
    {
        Normalize();
        if (SourceKind is not ("channel" or "ndi")) return "sourceKind must be channel|ndi";
        if (SourceKind == "ndi" && NdiSourceName.Trim().Length == 0) return "ndiSourceName is required for an ndi source";
        if (Width is < 16 or > 7680 || Height is < 16 or > 4320 || Width % 2 != 0 || Height % 2 != 0) return "width/height must be even, 16..7680 x 16..4320";
        if (FpsNum <= 0 || FpsDen <= 0) return "fpsNum/fpsDen must be positive";
        if (Transport is not ("srt" or "udp")) return "transport must be srt|udp";
        if (Transport == "srt")
        {
            if (SrtMode is not ("caller" or "listener")) return "srtMode must be caller|listener";
            if (SrtMode == "caller" && SrtHost.Trim().Length == 0) return "srtHost is required in caller mode";
            if (SrtPort is < 1 or > 65535) return "srtPort must be 1..65535";
            if (SrtLatencyMs is < 20 or > 8000) return "srtLatencyMs must be 20..8000";
            if (SrtPassphrase.Length > 0 && SrtPassphrase.Length is < 10 or > 79) return "srtPassphrase must be 10..79 characters (SRT requirement)";
            if (SrtPbKeyLen is not (16 or 24 or 32)) return "srtPbKeyLen must be 16|24|32";
        }
        else
        {
            if (UdpHost.Trim().Length == 0) return "udpHost is required";
            if (UdpPort is < 1 or > 65535) return "udpPort must be 1..65535";
            if (UdpTtl is < 1 or > 255) return "udpTtl must be 1..255";
        }
        if (TsVideoPid is < 32 or > 8186 || AudioPid is < 32 or > 8186 || Scte35Pid is < 32 or > 8186 || DataPid is < 32 or > 8186)
            return "pids must be 32..8186";
        if (AudioEnabled && (AudioSampleRate is < 8000 or > 192000 || AudioChannels is < 1 or > 8)) return "audio must be 8000..192000 Hz, 1..8 channels";
        return null;
    }
}

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Airlock.AudioDecode;

/// <summary>
/// Headless RTP receive-and-play configuration. Mirrors the app's
/// StreamReceiver settings; the codec matches the sender's (the
/// duplicate-codec model).
/// </summary>
public class AudioDecoderConfig
{
    public string ListenAddress { get; set; } = "";

    public int ListenPort { get; set; }

    /// <summary>
    /// Second independent listener on SecondaryAddress:SecondaryPort for
    /// the receive-side ST 2022-7 pair.
    /// </summary>
    public bool SecondaryEnabled { get; set; }

    public string SecondaryAddress { get; set; } = "";

    public int SecondaryPort { get; set; }

    /// <summary>
    /// Arm the codec-data side channel: RTP PT 99, port listenPort+6,
    /// events emitted on <c>data_event</c>.
    /// </summary>
    public bool DataChannel { get; set; } = false;

    /// <summary>RTP payload type for codec frames (0 = the codec default).</summary>
    public int PayloadType { get; set; }

    /// <summary>
    /// RTP multicast join interface — local NIC IPv4. Empty = default
    /// route. Only relevant when ListenAddress is a multicast group
    /// (ignored for unicast).
    /// </summary>
    public string MulticastInterface { get; set; } = "";

    /// <summary>Source-verify (SSM / ST 2022-7): "" = accept anyone.</summary>
    public string SourceHost { get; set; } = "";

    /// <summary>"none" | "column" | "columnRow".</summary>
    public string Fec { get; set; } = "none";

    public string Codec { get; set; } = "opus";

    /// <summary>AAC profile token (aacLc|heV1|heV2; must match the sender).</summary>
    public string Profile { get; set; } = "aacLc";

    public int SampleRate { get; set; } = 48000;

    public int Channels { get; set; } = 2;
    public int PtimeMs { get; set; } = 20;

    /// <summary>Jitter-buffer target delay.</summary>
    public int JitterMs { get; set; } = 60;

    public int StreamLostMs { get; set; } = 3000;

    /// <summary>Output device backend: "sim" | "alsa" | "asio" | "io".</summary>
    public string DeviceBackend { get; set; } = "sim";

    /// <summary>
    /// io backend: the Audio I/O output id to bridge decoded frames into
    /// (a virtual-output node the engine's Output service plays from).
    /// Empty when DeviceBackend isn't io.
    /// </summary>
    public string? AudioIoOutId { get; set; }

    /// <summary>
    /// io backend: index added to each decoded output channel before
    /// writing into the Audio I/O engine's packed blocks (0..255).
    /// This is the stream-chan to output-chan offset, which only selects
    /// on a virtual-output node (bridge format == output block width,
    /// index == absolute arena channel). On an ordinary output node
    /// (Network/File) the bridge format is the narrow device block
    /// (e.g. 2 wide), so the sink indexes [0..width) and a non-zero
    /// offset lands past the block end — the client pump never reads the
    /// written slots out and the sink receives nothing. The core's
    /// StreamReceiverConverter maps per node type; a bare decoder must
    /// leave this 0 unless it really targets a virtual output.
    /// </summary>
    public int OutputChannelOffset { get; set; }

    /// <summary>Output-chain processing (high-pass / limiter / dither).</summary>
    public Engine.AudioProcessingSettings? AudioProcessing { get; set; }

    /// <summary>Apply the trigger watermark to the decoded output.</summary>
    public bool Watermarked { get; set; }

    public string DeviceName { get; set; } = "";
    public int DeviceSampleRate { get; set; } = 48000;
    public int BufferFrames { get; set; } = 480;

    /// <summary>Idempotent: resets invalid string fields.</summary>
    public void Normalize()
    {
        // System.Text.Json stores an explicit JSON null over the initializer, so each
        // nullable-by-JSON string is put back to "" here. Empty stays empty, because empty means
        // "default route" or "accept anyone".
        ListenAddress ??= "";
        SecondaryAddress ??= "";
        MulticastInterface ??= "";
        SourceHost ??= "";
        // Token fields also treat "" as unset, since an empty token would never match the allowed
        // sets in Validate.
        if (string.IsNullOrEmpty(Fec)) Fec = "none";
        if (string.IsNullOrEmpty(Codec)) Codec = "opus";
        if (string.IsNullOrEmpty(Profile)) Profile = "aacLc";
        // Only non-positive numbers are reset. Positive values that are out of range are left for
        // Validate to reject.
        if (SampleRate <= 0) SampleRate = 48000;
        if (Channels <= 0) Channels = 2;
        if (PtimeMs <= 0) PtimeMs = 20;
        if (JitterMs <= 0) JitterMs = 60;
        if (StreamLostMs <= 0) StreamLostMs = 3000;
        if (string.IsNullOrEmpty(DeviceBackend)) DeviceBackend = "sim";
        DeviceName ??= "";
        if (DeviceSampleRate <= 0) DeviceSampleRate = 48000;
        if (BufferFrames <= 0) BufferFrames = 480;
    }

    public static readonly IReadOnlyList<string> SupportedCodecs = ["opus", "aac", "mp3", "aptx"];

    /// <summary>
    /// Load and normalize. A missing/"{}" doc is accepted: every property
    /// carries the service default as its initializer, and AUDIO IO
    /// ADAPTER seeds decoder-* nodes with "{}".
    /// </summary>
    public static AudioDecoderConfig Load(string path)
    {
        // A JSON "null" document deserializes to null, and that null becomes a fresh instance with
        // every initializer default.
        var cfg = JsonSerializer.Deserialize<AudioDecoderConfig>(
                      File.ReadAllText(path)) ?? new AudioDecoderConfig();
        cfg.Normalize();
        return cfg;
    }

    /// <summary>
    /// Writes the current values as they stand, without normalizing first.
    /// </summary>
    public void Save(string path) =>
        File.WriteAllText(path, JsonSerializer.Serialize(this,
            new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>Human message when invalid, null when usable.</summary>
    public string? Validate()
    {
        // Validate checks the normalized values, so a Channels of 0 becomes 2 and passes.
        Normalize();
        // The data channel lands on listenPort+6 and FEC uses +2 and
        // +4 — cap the media port so every socket fits, so a valid
        // config can't fail at launch with an obscure "port out of range".
        int maxListenPort = 65535 - (DataChannel ? 6 : Fec != "none" ? 4 : 0);
        if (ListenPort < 1 || ListenPort > maxListenPort)
            return $"listenPort must be 1..{maxListenPort}"
                + (DataChannel ? " (the data channel listens on listenPort+6)"
                   : Fec != "none" ? " (fec listens on listenPort+2/+4)"
                   : "");
        if (SecondaryEnabled)
        {
            // The secondary gets the same cap as the primary.
            if (SecondaryPort < 1 || SecondaryPort > maxListenPort)
                return $"secondaryPort must be 1..{maxListenPort}";
            // This is an exact string compare, so the same address written two different ways
            // still counts as a distinct tuple.
            if (SecondaryPort == ListenPort && SecondaryAddress == ListenAddress)
                return "the 2022-7 secondary must be a different "
                    + "(address, port) tuple";
        }
        if (Fec is not ("none" or "column" or "columnRow"))
            return "fec must be none|column|columnRow";
        if (MulticastInterface.Length > 0)
        {
            if (!System.Net.IPAddress.TryParse(MulticastInterface, out _))
                return "multicastInterface must be a local NIC IPv4 address "
                    + "(or empty for the default interface)";
            // This is checked only when an interface is set. Unicast with the default interface
            // never reaches it.
            if (!Streaming.Rtp.RtpReceiver.IsMulticastAddress(ListenAddress))
                return "multicastInterface only applies when listenAddress "
                    + "is a multicast group (224–239.x)";
        }
        if (!SupportedCodecs.Contains(Codec))
            return $"codec must be {string.Join("|", SupportedCodecs)}";
        if (Codec == "opus")
        {
            if (SampleRate != 48000)
                return "opus streams are always 48000 Hz on the wire (RFC 7587)";
            if (!Streaming.Opus.OpusRtpEncoder.AllowedPtimesMs.Contains(PtimeMs))
                return $"ptimeMs must be one of {string.Join("/", Streaming.Opus.OpusRtpEncoder.AllowedPtimesMs)}";
        }
        if (Codec == "mp3" && !Streaming.Mp3.Mp3Encoder.AllowedSampleRates.Contains(SampleRate))
            return $"sample rate {SampleRate} not supported for MP3 "
                + "(32000/44100/48000)";
        // The value is read only on the aac path.
        Streaming.Aac.CodecProfile aacProfile = default;
        if (Codec == "aac")
        {
            if (!Streaming.Aac.AacProfiles.TryParse(Profile, out aacProfile))
                return "profile must be aacLc|heV1|heV2 (must match the sender)";
            // The channel rule is checked before the profile's sample-rate table.
            if (aacProfile == Streaming.Aac.CodecProfile.HEv2_AAC && Channels != 2)
                return "heV2 (parametric stereo) requires channels=2";
            if (!Streaming.Aac.AacProfiles.GetSupportedSampleRates(aacProfile).Contains(SampleRate))
                return $"sample rate {SampleRate} not supported for {Profile}";
        }
        if (Codec == "aptx")
        {
            if (Channels != 2) return "aptX is a stereo codec (channels=2)";
            if (!Streaming.Aptx.AptxRtpEncoder.AllowedSampleRates.Contains(SampleRate))
                return $"sample rate {SampleRate} not supported for aptX "
                    + "(44100/48000)";
            if (PtimeMs is < 2 or > 20)
                return "ptimeMs must be 2..20 for aptX";
        }
        // The pattern binds to PayloadType alone. A value is rejected only when it is non-zero,
        // outside 96..127 and not 14. Note that 14 passes for every codec.
        if (PayloadType != 0
            && PayloadType is < 96 or > 127
            && PayloadType != 14)
            return "payloadType must be 0 (codec default), 96..127, "
                + "or 14 (mp3 static)";
        // aptX and heV2 have already demanded exactly 2 channels above. This is the general bound.
        if (Channels is < 1 or > 2) return "channels must be 1 or 2";
        if (JitterMs is < 20 or > 2000) return "jitterMs must be 20..2000";
        if (StreamLostMs is < 500 or > 60000) return "streamLostMs must be 500..60000";
        if (DeviceBackend is not ("sim" or "alsa" or "asio" or "io"))
            return "deviceBackend must be sim|alsa|asio|io";
        if (DeviceBackend == "asio" && string.IsNullOrWhiteSpace(DeviceName))
            return "deviceName is required for asio";
        // AudioIoOutId is never normalized, so null, empty and whitespace all fail here.
        if (DeviceBackend == "io" && string.IsNullOrWhiteSpace(AudioIoOutId))
            return "audioIoOutId is required for io";
        // This is checked for every backend, not only io.
        if (OutputChannelOffset is < 0 or > 255) return "outputChannelOffset must be 0..255";
        if (DeviceSampleRate is < 22050 or > 192000) return "deviceSampleRate must be 22050..192000";
        if (BufferFrames is < 64 or > 4096) return "bufferFrames must be 64..4096";
        // A missing processing block is not an error.
        var audioProcessingError = AudioProcessing?.Validate();
        if (audioProcessingError is not null) return $"audioProcessing: {audioProcessingError}";
        return null;
    }
}

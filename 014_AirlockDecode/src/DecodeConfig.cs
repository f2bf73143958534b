using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Airlock.Engine;

namespace Airlock.Decode;

/// <summary>
/// Declarative configuration for the decode/receive side of a contribution link.
/// The decode side pulls one transport stream (SRT, or UDP/RTP as a legacy/LAN
/// fallback), recovers the embedded SCTE-35 and the AIRLOCK-shadow data PID, and
/// re-publishes the video+audio as an NDI source.
///
/// This is declarative *state*: it is loaded from and saved to disk as JSON,
/// normalized and validated here.
/// </summary>
public class DecodeConfig
{
    public string NdiName { get; set; } = "";

    /// <summary>Inbound transport: <c>"srt"</c> or <c>"udp"</c> (RTP/UDP native).</summary>
    public string Transport { get; set; } = "srt";

    // --- transport: udp -----------------------------------------------------

    /// <summary>Local address to bind a UDP/RTP listener on. Empty = all interfaces.</summary>
    public string UdpAddress { get; set; } = "";
    public int UdpPort { get; set; } = 9720;

    /// <summary>
    /// Local interface address (IPv4) to join a multicast group on — the capture
    /// NIC. Empty = OS default route. Only applies when <see cref="UdpAddress"/> is
    /// a multicast group (224–239.0.0.0/8).
    /// </summary>
    public string UdpMulticastInterface { get; set; } = "";

    /// <summary>
    /// UDP receive (kernel) socket buffer in bytes. 4 MiB is the default;
    /// <c>0</c> uses the OS default; otherwise 65536..268435456 (256 MiB).
    /// </summary>
    public const int DefaultUdpBufferBytes = 4194304;
    public int? UdpBufferBytes { get; set; }

    // --- transport: srt -----------------------------------------------------

    /// <summary>SRT mode, enumerated: <c>"caller"</c> (dial out) or <c>"listener"</c> (accept).</summary>
    public string SrtMode { get; set; } = "caller";

    /// <summary>SRT peer host. In <c>caller</c> mode this is the remote listener to dial; in <c>listener</c> mode it is the local interface to bind (empty = all).</summary>
    public string SrtHost { get; set; } = "";

    public int SrtPort { get; set; }

    public int SrtLatencyMs { get; set; } = 200;

    /// <summary>SRT stream ID. Empty means <c>streamid</c> is omitted.</summary>
    public string SrtStreamId { get; set; } = "";

    /// <summary>SRT payload passphrase. Empty disables AES encryption (a clear test flow). Enumerated range 10..79 chars when set (SRT requirement).</summary>
    public string SrtPassphrase { get; set; } = "";

    /// <summary>AES key length in bytes: 16 / 24 / 32 (pbkeylen). Ignored when <see cref="SrtPassphrase"/> is empty. Enumerated set {16, 24, 32}.</summary>
    public int SrtPbKeyLen { get; set; } = 16;

    // --- video/audio --------------------------------------------------------

    public string VideoCodec { get; set; } = "h264"; // "h264" | "h265"
    public bool AudioEnabled { get; set; } = true;

    // --- SCTE-35 ------------------------------------------------------------

    public bool ScteEnabled { get; set; } = true;

    // --- AIRLOCK shadow data PID --------------------------------------------

    public int DataPid { get; set; } = TsDataChannel.DefaultPid;
    public bool DataChannel { get; set; }

    // --- operator -----------------------------------------------------------

    public bool Watermarked { get; set; }

    // --- preview ------------------------------------------------------------

    /// <summary>
    /// Optional tap of the decoded program for the receive UI's program monitor.
    /// Empty = disabled.
    /// </summary>
    public string PreviewPath { get; set; } = "";

    /// <summary>Program selection within a multi-program transport stream. 0 (default)
    /// = the FIRST program in the PMT. 1..65535 = an explicit MPEG-TS program number.</summary>
    public int ProgramNumber { get; set; }

    public static DecodeConfig Load(string path)
    {
        var json = File.ReadAllText(path);
        // A JSON literal null yields a default instance instead of null; keys absent from the file
        // keep their initializer defaults.
        var cfg = JsonSerializer.Deserialize<DecodeConfig>(json) ?? new DecodeConfig();
        // Only null or empty fields are repaired here; out-of-range values are left for Validate
        // to report.
        cfg.Normalize();
        return cfg;
    }

    public void Save(string path)
    {
        // Serialization uses the default PascalCase property names, matching what Deserialize in
        // Load expects.
        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(path, json);
    }

    /// <summary>
    /// Normalize a config that may have been hand-written: null strings → "";
    /// non-positive latency / key length → defaults — the last resort
    /// behind <see cref="Validate"/>, which surfaces the remaining out-of-range
    /// values as an error.
    /// </summary>
    public void Normalize()
    {
        NdiName ??= "";
        // Empty and null both fall back to "srt"; a non-empty unknown value is kept for Validate
        // to reject.
        if (string.IsNullOrEmpty(Transport)) Transport = "srt";

        UdpAddress ??= "";
        UdpMulticastInterface ??= "";

        if (string.IsNullOrEmpty(VideoCodec)) VideoCodec = "h264";

        // NOTE: UdpPort / SrtPort / ProgramNumber are not normalized here, so an
        // explicit port 0 is reported by Validate() (1..65535) instead of being
        // silently rewritten; only empty string sentinels and unset keys clamp
        // to a default.
        if (string.IsNullOrEmpty(SrtMode)) SrtMode = "caller";
        SrtHost ??= "";
        // Zero or negative latency becomes 200 ms; positive values outside 20..8000 are kept and
        // rejected by Validate.
        SrtLatencyMs = SrtLatencyMs <= 0 ? 200 : SrtLatencyMs;

        SrtPassphrase ??= "";
        // Zero or negative key length becomes 16; other values such as 20 survive to Validate's
        // set check.
        SrtPbKeyLen  = SrtPbKeyLen  <= 0 ? 16  : SrtPbKeyLen;
        SrtStreamId  ??= "";
        PreviewPath  ??= "";

        // Unset or negative → the 4 MiB default; 0 ("leave the OS default") is kept;
        // the 256 MiB ceiling is Validate's error case.
        if (UdpBufferBytes is null or < 0) UdpBufferBytes = DefaultUdpBufferBytes;
    }

    /// <summary>
    /// Operator-facing validation (the decode UI surfaces this verbatim) —
    /// strict enumeration set membership, enumerated ranges, and the cross-field
    /// rules (caller needs a remote host; srtPort required).
    /// Runs <see cref="Normalize"/> first so unset keys (hand-written/partial
    /// config) validate as their defaults.
    /// </summary>
    public string? Validate()
    {
        // Validate mutates the instance: unset or null values are rewritten to defaults before
        // checking, so calling it changes what Save writes.
        Normalize();

        // Whitespace-only names count as missing, though the name itself is not trimmed.
        if (NdiName.Trim().Length == 0) return "ndiName is required";

        // Matching is case-sensitive; "SRT" fails and is not lowercased by Normalize.
        if (Transport is not ("srt" or "udp")) return "transport must be srt|udp";
        if (Transport == "srt")
        {
            // 1) Enumerations (strict set membership).
            if (SrtMode is not ("caller" or "listener")) return "srtMode must be caller|listener";
            // 2) Operator cross-field rule: caller must name a remote host.
            if (SrtMode == "caller" && SrtHost.Trim().Length == 0) return "srtHost is required in caller mode";
            // A port is required: 0 is an error, not rewritten to a default.
            var port = SrtPort;
            // Port 0 is never normalized away, so a config missing srtPort fails here instead of
            // dialing or binding a default.
            if (port is < 1 or > 65535) return "srtPort must be 1..65535";
            // 3) Enumerated ranges.
            if (SrtLatencyMs is < 20 or > 8000) return "srtLatencyMs must be 20..8000";
            // An empty passphrase skips the length check and means no encryption; a 9-character
            // passphrase is rejected rather than treated as clear.
            if (SrtPassphrase.Length > 0 && SrtPassphrase.Length is < 10 or > 79) return "srtPassphrase must be 10..79 characters (SRT requirement)";
            if (SrtPbKeyLen is not (16 or 24 or 32)) return "srtPbKeyLen must be 16|24|32";
        }
        else
        {
            // Same required-field rule as the SRT port — 0 is never "unset".
            var port = UdpPort;
            // Same rule for UDP, though UdpPort itself defaults to 9720 when the key is absent.
            if (port is < 1 or > 65535) return "udpPort must be 1..65535";
            // No '"' in the address fields, and udpMulticastInterface only
            // applies to a multicast destination.
            if (UdpAddress.Contains('"')) return "udpAddress must not contain double quotes";
            if (UdpMulticastInterface.Contains('"')) return "udpMulticastInterface must not contain double quotes";
            // Compares against UdpAddress as written, so an empty or hostname address never counts
            // as multicast and any set interface is then an error.
            if (UdpMulticastInterface.Length > 0 && !IsMulticast(UdpAddress)) return "udpMulticastInterface only applies when udpAddress is a multicast group (224–239.x)";
            // "is not 0 and (...)" lets exactly 0 through as the OS-default sentinel; any other
            // value must fall in 65536..268435456, so 1000 is rejected while 0 passes.
            if (UdpBufferBytes is not 0 and (< 65536 or > 268_435_456)) return "udpBufferBytes must be 0 (OS default) or 65536..268435456";
        }

        // ProgramNumber is not clamped by Normalize, so a negative value surfaces here as an
        // error.
        if (ProgramNumber is < 0 or > 65535) return "programNumber must be 0 (first program) or 1..65535";
        if (VideoCodec is not ("h264" or "h265")) return "videoCodec must be h264|h265";
        // The && binds tighter than the "is" pattern, so dataPid is range-checked only when
        // DataChannel is on; a disabled channel may keep any PID, e.g. 0, and still validate.
        if (DataChannel && DataPid is < 32 or > 8186) return "dataPid must be 32..8186";
        return null;
    }

    /// <summary>True when <paramref name="address"/> parses as an IPv4 multicast
    /// address (224–239.0.0.0/8).
    /// </summary>
    public static bool IsMulticast(string address) =>
        System.Net.IPAddress.TryParse(address, out var ip)
        && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
        && (ip.GetAddressBytes()[0] & 0xF0) == 0xE0;
}

using System.Text.Json;

namespace Airlock.Aes67;

/// <summary>
/// One AES67 transmit stream as the TX child reads it: destination, wire format, stream profile,
/// the ring's sample rate, SAP announcement and the media clock. Control writes it before each
/// launch.
/// </summary>
public sealed class Aes67TxConfig
{
    /// <summary>SDP session name (s=).</summary>
    public string SourceName { get; set; } = "";
    public string Address { get; set; } = "";
    public int Port { get; set; } = 5004;
    public string MulticastInterface { get; set; } = "";
    public int Ttl { get; set; } = 32;
    public int PayloadType { get; set; } = 96;

    /// <summary>Stream profile token, see <see cref="StreamProfile.Parse"/>.</summary>
    public string Profile { get; set; } = "aes67";

    /// <summary>"L24" or "L16".</summary>
    public string Encoding { get; set; } = "L24";

    public int Channels { get; set; } = 2;

    /// <summary>Rate of the float audio in the ring; the pipeline resamples to 48 kHz.</summary>
    public int RingSampleRate { get; set; } = 48000;

    public bool SapAnnounce { get; set; }

    /// <summary>SDP o= address: the sender's own IPv4.</summary>
    public string OriginAddress { get; set; } = "127.0.0.1";

    public long SessionId { get; set; } = 1;

    /// <summary>"ptp" or "free-run".</summary>
    public string ClockMode { get; set; } = "free-run";
    public int PtpDomain { get; set; }
    public string PtpInterface { get; set; } = "";

    public bool Watermarked { get; set; }

    /// <summary>Start muted; later changes come through ring suppress records.</summary>
    public bool Suppressed { get; set; }

    /// <summary>Human message when invalid, null when usable.</summary>
    public string? Validate()
    {
        if (!System.Net.IPAddress.TryParse(Address, out _)) return "address must be an IPv4 address";
        if (Port is < 1 or > 65535) return "port must be 1..65535";
        if (PayloadType is < 96 or > 127) return "payloadType must be 96..127";
        if (Encoding is not ("L16" or "L24")) return "encoding must be L16|L24";
        if (Channels is < 1 or > 64) return "channels must be 1..64";
        if (RingSampleRate is < 8000 or > 192000) return "ringSampleRate must be 8000..192000";
        if (!StreamProfile.IsValidToken(Profile)) return "profile must be aes67|livewire-live|livewire-standard";
        if (ClockMode is not ("ptp" or "free-run")) return "clockMode must be ptp|free-run";
        if (SapAnnounce && !System.Net.IPAddress.TryParse(OriginAddress, out _)) return "originAddress must be an IPv4 address";
        return null;
    }

    public static Aes67TxConfig Load(string path) =>
        JsonSerializer.Deserialize<Aes67TxConfig>(File.ReadAllText(path)) ?? new Aes67TxConfig();

    public void Save(string path) =>
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
}

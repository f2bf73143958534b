using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Airlock.Aes67;

/// <summary>
/// One AES67 receive stream: where it arrives, its RTP format (as an SDP describes it) and the
/// receive latency. The RX child delivers the audio into the ring named on its command line.
/// </summary>
public sealed class Aes67RxConfig
{
    /// <summary>Multicast group or unicast address to listen on; empty = any.</summary>
    public string Address { get; set; } = "";
    public int Port { get; set; } = 5004;
    public string MulticastInterface { get; set; } = "";
    public int PayloadType { get; set; } = 96;
    public string Encoding { get; set; } = "L24";
    public int SampleRate { get; set; } = 48000;
    public int Channels { get; set; } = 2;

    /// <summary>Jitter-buffer latency in ms.</summary>
    public int LinkOffsetMs { get; set; } = 20;

    /// <summary>udpsrc receive buffer; 0 keeps the default.</summary>
    public int BufferBytes { get; set; }

    public string? Validate()
    {
        if (Address.Length > 0 && !IPAddress.TryParse(Address, out _)) return "address must be an IPv4 address";
        if (Port is < 1 or > 65535) return "port must be 1..65535";
        if (Encoding is not ("L16" or "L24")) return "encoding must be L16|L24";
        if (Channels is < 1 or > 64) return "channels must be 1..64";
        if (LinkOffsetMs is < 0 or > 2000) return "linkOffsetMs must be 0..2000";
        return null;
    }

    /// <summary>IPv4 224.0.0.0/4.</summary>
    public static bool IsMulticast(string address) =>
        IPAddress.TryParse(address, out var ip)
        && ip.AddressFamily == AddressFamily.InterNetwork
        && (ip.GetAddressBytes()[0] & 0xF0) == 0xE0;

    public static Aes67RxConfig Load(string path) =>
        JsonSerializer.Deserialize<Aes67RxConfig>(File.ReadAllText(path)) ?? new Aes67RxConfig();

    public void Save(string path) =>
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
}

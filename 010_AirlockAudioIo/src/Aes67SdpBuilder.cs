using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Airlock.AudioIo;

/// <summary>
/// Stream configuration for <see cref="Aes67SdpBuilder"/>: the AES67 subset
/// of SDP.
/// </summary>
public sealed record Aes67SdpSpec
{
    /// <summary>Session name (s=).</summary>
    public required string Name { get; init; }

    /// <summary>Sender address for o=: the source's own IP.</summary>
    public required string OriginAddress { get; init; }

    /// <summary>Destination address for c=: a multicast group.</summary>
    public required string GroupAddress { get; init; }

    public required int Port { get; init; }

    /// <summary>Dynamic payload type (96-127).</summary>
    public int PayloadType { get; init; } = 96;

    /// <summary>"L16" or "L24".</summary>
    public string Encoding { get; init; } = "L24";

    public int SampleRate { get; init; } = 48000;
    public int Channels { get; init; } = 2;

    /// <summary>Packet time; AES67 profile 1 uses 1 ms.</summary>
    public double PtimeMs { get; init; } = 1.0;

    /// <summary>o= session id (NTP seconds in real senders).</summary>
    public long SessionId { get; init; } = 1;
    public long SessionVersion { get; init; } = 1;

    /// <summary>
    /// Raw a=ts-refclk value (e.g. ptp=IEEE1588-2008:00-...-domain). Empty
    /// omits the clock lines.
    /// </summary>
    public string RefClock { get; init; } = "";

    /// <summary>Raw a=mediaclk value.</summary>
    public string MediaClock { get; init; } = "direct=0";
}

public static class Aes67SdpBuilder
{
    public static string Build(Aes67SdpSpec s)
    {
        // Invariant culture keeps the decimal point, giving "0.125" rather than "0,125" under
        // comma locales.
        var ptimeText = s.PtimeMs.ToString(CultureInfo.InvariantCulture);
        var connection = IsMulticast(s.GroupAddress) ? s.GroupAddress + "/32" : s.GroupAddress;

        // Lines end in CRLF, and maxptime is always set equal to ptime, so a receiver cannot
        // negotiate a longer packet.
        return "v=0\r\n"
            + $"o=- {s.SessionId} {s.SessionVersion} IN IP4 {s.OriginAddress}\r\n"
            + "s=" + s.Name + "\r\n"
            + "c=IN IP4 " + connection + "\r\n"
            + "t=0 0\r\n"
            + $"m=audio {s.Port} RTP/AVP {s.PayloadType}\r\n"
            + $"a=rtpmap:{s.PayloadType} {s.Encoding}/{s.SampleRate}/{s.Channels}\r\n"
            + "a=recvonly\r\n"
            + "a=ptime:" + ptimeText + "\r\n"
            + "a=maxptime:" + ptimeText + "\r\n"
            + (s.RefClock.Length > 0
                ? $"a=ts-refclk:{s.RefClock}\r\n"
                  + $"a=mediaclk:{s.MediaClock}\r\n"
                : "");
    }

    private static bool IsMulticast(string address)
    {
        // IPv4 multicast is 224-239 in the first octet, that is a top nibble of 1110: 239 is 0xEF,
        // and 0xEF & 0xF0 gives 0xE0.
        return IPAddress.TryParse(address, out var ip)
            && ip.AddressFamily == AddressFamily.InterNetwork
            && (ip.GetAddressBytes()[0] & 0xF0) == 0xE0;
    }
}

/*
 * Sends each datagram passed to Send to every configured destination, each through its own UDP
 * socket set up in the constructor. A socket error on one destination is recorded on that
 * destination and does not stop the rest. Status returns a snapshot of the per-destination counts
 * and last error. Setting Suppressed makes Send drop datagrams without touching sockets.
 */
using System.Net;
using System.Net.Sockets;

namespace Airlock.Streaming.Rtp;

/// <summary>
/// Host is a literal or DNS name; LocalAddress must be an IP literal; Ttl is clamped to 1–255.
/// </summary>
public sealed record RtpLegConfig(string Host, int Port, string? LocalAddress = null, int Ttl = 64);

/// <summary>
/// Destination is the configured Host:Port text, not the resolved address.
/// </summary>
public sealed record RtpLegStatus(string Destination, long PacketsSent, long SendErrors, string? LastError);

public sealed class RtpSender : IRtpPacketSink, IDisposable
{
    private sealed class Leg
    {
        public required Socket Socket;
        public required IPEndPoint Destination;
        public required string Label;
        public long Sent;
        public long Errors;
        public string? LastError;
    }

    private readonly Leg[] _legs;
    /// <summary>
    /// Volatile so a change made on another thread is seen by the next Send.
    /// </summary>
    public volatile bool Suppressed;

    public RtpSender(params RtpLegConfig[] legs)
    {
        if (legs.Length == 0) throw new ArgumentException("at least one leg required", nameof(legs));
        _legs = new Leg[legs.Length];
        for (int i = 0; i < legs.Length; i++)
        {
            var l = legs[i];
            var addr = Resolve(l.Host);
            var dest = new IPEndPoint(addr, l.Port);
            // The socket family follows the resolved address, so an IPv6 destination gets an IPv6
            // socket.
            var sock = new Socket(addr.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                if (!string.IsNullOrWhiteSpace(l.LocalAddress))
                    sock.Bind(new IPEndPoint(IPAddress.Parse(l.LocalAddress), 0));
                if (addr.AddressFamily == AddressFamily.InterNetwork)
                {
                    // Clamping makes Ttl 0 become 1 and 300 become 255; IPv6 legs keep the OS
                    // default.
                    sock.Ttl = (short)Math.Clamp(l.Ttl, 1, 255);
                    if (IsMulticast(addr))
                    {
                        // Multicast has its own TTL option, separate from the unicast TTL set
                        // above.
                        sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, Math.Clamp(l.Ttl, 1, 255));
                        if (!string.IsNullOrWhiteSpace(l.LocalAddress))
                            sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Parse(l.LocalAddress).GetAddressBytes());
                    }
                }
            }
            catch
            {
                sock.Dispose();
                throw;
            }
            _legs[i] = new Leg { Socket = sock, Destination = dest, Label = $"{l.Host}:{l.Port}" };
        }
    }

    private static IPAddress Resolve(string host)
    {
        if (IPAddress.TryParse(host, out var ip)) return ip;
        var addrs = Dns.GetHostAddresses(host);
        // Prefers the first IPv4 result, falls back to the first of any family, and throws if DNS
        // returns nothing.
        return addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
            ?? addrs.FirstOrDefault()
            ?? throw new ArgumentException("cannot resolve '" + host + "'");
    }

    private static bool IsMulticast(IPAddress a)
    {
        var b = a.GetAddressBytes();
        return b.Length == 4 && b[0] >= 224 && b[0] <= 239;
    }

    public void Send(ReadOnlySpan<byte> datagram)
    {
        // Returns before any leg, so no counters change while suppressed.
        if (Suppressed) return;
        foreach (var leg in _legs)
        {
            try
            {
                leg.Socket.SendTo(datagram, SocketFlags.None, leg.Destination);
                leg.Sent++;
            }
            catch (SocketException ex)
            {
                leg.Errors++;
                // Holds only the most recent error code; each new failure overwrites it.
                leg.LastError = ex.SocketErrorCode.ToString();
            }
            catch (ObjectDisposedException)
            {
                // shutting down
            }
        }
    }

    public RtpLegStatus[] Status() => _legs
        .Select(l => new RtpLegStatus(l.Label, l.Sent, l.Errors, l.LastError)).ToArray();

    public void Dispose()
    {
        // Later Send calls hit ObjectDisposedException, which Send ignores.
        foreach (var l in _legs) l.Socket.Dispose();
    }
}

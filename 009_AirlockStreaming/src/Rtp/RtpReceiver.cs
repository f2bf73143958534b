/*
 * Each configured endpoint gets its own socket, and Start gives each socket its own background
 * thread that blocks on receive. Every accepted datagram is copied into a rented array and tagged
 * with its socket's position. All sockets feed the same channel, read through Datagrams.
 * Per-socket counters are written by that socket's thread with Interlocked and read the same way
 * by SocketCounters. Dispose clears the running flag, closes sockets so blocked receives fail,
 * then returns buffers still queued.
 */
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;

namespace Airlock.Streaming.Rtp;

/// <summary>
/// Address must be an IP literal or blank (blank binds every IPv4 interface). SourceHost may be a
/// literal or a DNS name. MulticastInterface is the literal local address used for the group join.
/// </summary>
public sealed record RtpListenConfig(
    string Address,
    int Port,
    string? SourceHost = null,
    string? MulticastInterface = null);

/// <summary>
/// Buffer comes from the shared pool and can be longer than Length, so only the first Length bytes
/// are payload; SocketIndex is the config's position in the constructor arguments.
/// </summary>
public readonly record struct RtpDatagram(byte[] Buffer, int Length, int SocketIndex);

// One UDP socket per listen endpoint. Supports IPv4 unicast and group-joined
// multicast. Datagrams land on a shared bounded channel as pooled buffers
// (drop-oldest): the consumer returns each via Return. When SourceHost is set,
// datagrams from any other address are dropped and counted as filtered.
public sealed class RtpReceiver : IDisposable
{
    private sealed class Sock
    {
        public required UdpClient Udp;
        /// <summary>
        /// Null means every sender is accepted.
        /// </summary>
        public required IPAddress? AllowedSource;
        public Thread? Thread;
        public long Received;
        public long Filtered;
    }

    private readonly Sock[] _socks;
    private readonly Channel<RtpDatagram> _channel;
    /// <summary>
    /// Volatile so receive threads see the false written by Dispose.
    /// </summary>
    private volatile bool _running;

    public long QueueDrops { get; private set; }

    public RtpReceiver(params RtpListenConfig[] listens)
    {
        if (listens.Length == 0) throw new ArgumentException("at least one listen socket required", nameof(listens));

        // With capacity 512 and DropOldest, a slow consumer loses the oldest queued datagrams
        // instead of blocking the receive threads.
        _channel = Channel.CreateBounded<RtpDatagram>(
            new BoundedChannelOptions(512) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });

        _socks = new Sock[listens.Length];
        for (int i = 0; i < listens.Length; i++)
        {
            var l = listens[i];
            var address = string.IsNullOrWhiteSpace(l.Address) ? IPAddress.Any : IPAddress.Parse(l.Address);

            UdpClient udp;
            if (IsMulticast(address))
            {
                udp = new UdpClient();
                // ReuseAddress must be set before Bind; the socket binds the port on any address
                // and then joins the group.
                udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, l.Port));
                if (!string.IsNullOrWhiteSpace(l.MulticastInterface))
                    udp.JoinMulticastGroup(address, IPAddress.Parse(l.MulticastInterface));
                else
                    udp.JoinMulticastGroup(address);
            }
            else
            {
                // Port 0 lets the OS choose a port, which BoundPort then reports.
                udp = new UdpClient(new IPEndPoint(address, l.Port));
            }

            IPAddress? allowed = null;
            // A literal is used as-is; a name takes its first IPv4 result, and if there is none
            // allowed stays null so this socket accepts every sender.
            if (!string.IsNullOrWhiteSpace(l.SourceHost) && !IPAddress.TryParse(l.SourceHost, out allowed))
            {
                allowed = Dns.GetHostAddresses(l.SourceHost).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            }

            _socks[i] = new Sock { Udp = udp, AllowedSource = allowed };
        }
    }

    private static bool IsMulticast(IPAddress a)
    {
        var b = a.GetAddressBytes();
        return b.Length == 4 && b[0] >= 224 && b[0] <= 239;
    }

    public static bool IsMulticastAddress(string? address) =>
        !string.IsNullOrWhiteSpace(address) && IPAddress.TryParse(address, out var a) && IsMulticast(a);

    public int BoundPort(int index) => ((IPEndPoint)_socks[index].Udp.Client.LocalEndPoint!).Port;

    public ChannelReader<RtpDatagram> Datagrams => _channel.Reader;

    public (long Received, long Filtered) SocketCounters(int index) =>
        (Interlocked.Read(ref _socks[index].Received), Interlocked.Read(ref _socks[index].Filtered));

    public void Start()
    {
        if (_running) return;
        _running = true;
        for (int i = 0; i < _socks.Length; i++)
        {
            // Copies the loop variable so each thread's lambda keeps its own index rather than
            // sharing i.
            int index = i;
            var sock = _socks[i];
            // Background threads do not keep the process alive.
            sock.Thread = new Thread(() => ReceiveLoop(sock, index)) { IsBackground = true, Name = $"rtp-recv-{index}" };
            sock.Thread.Start();
        }
    }

    private void ReceiveLoop(Sock sock, int index)
    {
        var remote = new IPEndPoint(IPAddress.Any, 0);
        while (_running)
        {
            try
            {
                // Blocks until a datagram arrives; remote is overwritten with each sender's
                // address, which the filter below compares.
                var data = sock.Udp.Receive(ref remote);
                var allowed = sock.AllowedSource;
                if (allowed is not null && !remote.Address.Equals(allowed))
                {
                    Interlocked.Increment(ref sock.Filtered);
                    continue;
                }
                Interlocked.Increment(ref sock.Received);
                var buf = ArrayPool<byte>.Shared.Rent(data.Length);
                data.CopyTo(buf, 0);
                if (!_channel.Writer.TryWrite(new RtpDatagram(buf, data.Length, index)))
                {
                    QueueDrops++;
                    ArrayPool<byte>.Shared.Return(buf);
                }
            }
            catch (SocketException)
            {
                // While running, socket errors are skipped and receiving continues; after Dispose
                // they end the loop.
                if (!_running) break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// The consumer calls this once per datagram read, after it is done with the bytes.
    /// </summary>
    public static void Return(in RtpDatagram d) => ArrayPool<byte>.Shared.Return(d.Buffer);

    public void Dispose()
    {
        _running = false;
        _channel.Writer.TryComplete();
        foreach (var s in _socks)
        {
            s.Udp.Dispose();
            // Closing the socket first unblocks Receive, so Join can wait at most one second per
            // thread.
            s.Thread?.Join(1000);
        }
        while (_channel.Reader.TryRead(out var d)) ArrayPool<byte>.Shared.Return(d.Buffer);
    }
}

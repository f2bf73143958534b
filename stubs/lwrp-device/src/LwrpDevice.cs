// Stand-in LWRP device, for runs and tests only: a TCP server on 127.0.0.1 with a number of GPI and
// GPO ports of five pins each (all resting high). It answers the lines the control program sends:
// LOGIN (any password, unless the device is given one: then a wrong LOGIN gets
// "1000 login refused"), VER (a capability line), ADD GPI / ADD GPO (a Begin/End dump of the ports,
// and from then on every change of that kind is reported to the client), GPI/GPO <port> <pins>
// (sets the pins given as 'h'/'l', leaves those given as 'x') and CFG (kept, not acted on). Any
// other line gets "201 unknown command". A port line reads "<code> <pins> N=<port>" with code 100
// for GPI and 151 for GPO; changed pins are upper case ("L"/"H"). SetGpi simulates a hardware
// input change. Every received line is kept in Received.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LwrpDeviceStandIn;

public sealed class LwrpDevice : IAsyncDisposable
{
    private readonly object _sync = new();
    private readonly char[][] _gpi, _gpo;
    private readonly List<Client> _clients = new();
    private readonly CancellationTokenSource _cts = new();
    private TcpListener? _listener;

    private readonly string? _password;

    public LwrpDevice(int gpiPorts = 8, int gpoPorts = 8, string? password = null)
    {
        _password = password;
        _gpi = Enumerable.Range(0, gpiPorts).Select(_ => "hhhhh".ToCharArray()).ToArray();
        _gpo = Enumerable.Range(0, gpoPorts).Select(_ => "hhhhh".ToCharArray()).ToArray();
    }

    public int Port { get; private set; }

    /// <summary>Every line received from any client, in order.</summary>
    public ConcurrentQueue<string> Received { get; } = new();

    /// <summary>Listens on 127.0.0.1; port 0 picks a free one (see <see cref="Port"/>).</summary>
    public void Start(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync(_listener, _cts.Token);
    }

    /// <summary>The five levels of a port ("gpi" or "gpo", 1-based), e.g. "hhlhh".</summary>
    public string Pins(string kind, int port)
    {
        lock (_sync) return new string((kind == "gpi" ? _gpi : _gpo)[port - 1]);
    }

    /// <summary>A hardware input change on one GPI pin (0-based), reported to the GPI subscribers.</summary>
    public void SetGpi(int port, int pin, bool high) =>
        Apply(true, port, new string(Enumerable.Range(0, 5).Select(i => i == pin ? (high ? 'h' : 'l') : 'x').ToArray()));

    private async Task AcceptAsync(TcpListener listener, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
                _ = ServeAsync(new Client(await listener.AcceptTcpClientAsync(ct)), ct);
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException) { }
    }

    private async Task ServeAsync(Client client, CancellationToken ct)
    {
        lock (_sync) _clients.Add(client);
        try
        {
            using var reader = new StreamReader(client.Tcp.GetStream(), Encoding.UTF8);
            while (await reader.ReadLineAsync(ct) is { } line)
            {
                Received.Enqueue(line);
                var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var verb = parts.Length > 0 ? parts[0].ToUpperInvariant() : "";
                switch (verb)
                {
                    case "LOGIN" when _password is not null && (parts.Length < 2 || parts[1] != _password):
                        client.Send("1000 login refused");
                        break;
                    case "LOGIN" or "CFG":
                        break;
                    case "VER":
                        client.Send($"VER LWRP:1.0 DEVN:\"stand-in\" SYSV:1.0 NSRC:0 NDST:0 NGPI:{_gpi.Length} NGPO:{_gpo.Length}");
                        break;
                    case "ADD" when parts.Length > 1 && parts[1].ToUpperInvariant() is "GPI" or "GPO":
                        var gpi = parts[1].ToUpperInvariant() == "GPI";
                        lock (_sync)
                        {
                            if (gpi) client.Gpi = true; else client.Gpo = true;
                            var ports = gpi ? _gpi : _gpo;
                            client.Send("Begin");
                            for (int p = 0; p < ports.Length; p++) client.Send(PortLine(gpi, p + 1, new string(ports[p])));
                            client.Send("End");
                        }
                        break;
                    case "GPI" or "GPO" when parts.Length > 2 && int.TryParse(parts[1], out var port) && parts[2].Length == 5:
                        if (!Apply(verb == "GPI", port, parts[2])) client.Send("202 bad port");
                        break;
                    default:
                        client.Send("201 unknown command");
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
        finally
        {
            lock (_sync) _clients.Remove(client);
            client.Tcp.Close();
        }
    }

    /// <summary>Sets the 'h'/'l' pins of a port and reports a change to that kind's subscribers.</summary>
    private bool Apply(bool gpi, int port, string pattern)
    {
        lock (_sync)
        {
            var ports = gpi ? _gpi : _gpo;
            if (port < 1 || port > ports.Length) return false;
            var pins = ports[port - 1];
            var report = new char[5];
            bool changed = false;
            for (int i = 0; i < 5; i++)
            {
                var want = pattern[i] is 'h' or 'l' ? pattern[i] : pins[i];
                report[i] = want != pins[i] ? char.ToUpperInvariant(want) : want;
                changed |= want != pins[i];
                pins[i] = want;
            }
            if (changed)
                foreach (var c in _clients.Where(c => gpi ? c.Gpi : c.Gpo))
                    c.Send(PortLine(gpi, port, new string(report)));
            return true;
        }
    }

    private static string PortLine(bool gpi, int port, string pins) => $"{(gpi ? 100 : 151)} {pins} N={port}";

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        _listener?.Stop();
        lock (_sync) foreach (var c in _clients) c.Tcp.Close();
        await Task.CompletedTask;
    }

    private sealed class Client(TcpClient tcp)
    {
        public TcpClient Tcp { get; } = tcp;
        public bool Gpi, Gpo;

        public void Send(string line)
        {
            try { Tcp.GetStream().Write(Encoding.UTF8.GetBytes(line + "\r\n")); }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException) { }
        }
    }
}

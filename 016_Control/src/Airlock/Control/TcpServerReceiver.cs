using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Airlock.Control;

/// <summary>
/// A data receiver that listens on a TCP port: each accepted client's bytes are delivered as
/// messages (framed per the doc), the on-connect message is sent to each new client, the
/// keep-alive message to every client on its interval, and <see cref="TrySend"/> writes to all
/// connected clients (a tcpServer data output uses it that way).
/// </summary>
public sealed class TcpServerReceiver : DataReceiverBase
{
    private readonly ILogger _log;
    /// <summary>
    /// Keyed by the remote endpoint text ("?" when unknown). A later client with the same key
    /// replaces the entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, Peer> _peers = new();
    private TcpListener? _listener;
    /// <summary>
    /// Read from the socket, so Doc.Port 0 reports the port the OS chose.
    /// </summary>
    private int _boundPort;

    public TcpServerReceiver(DataReceiverDoc doc, ILogger log) : base(doc) => _log = log;

    public override int BoundPort => _boundPort;

    public override IReadOnlyList<DataReceiverClient> Clients =>
        _peers.Values.Select(p => p.Info).ToList();

    public override void Start()
    {
        try
        {
            _listener = new TcpListener(BindAddressOrAny(), Doc.Port);
            _listener.Start();
            _boundPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
            SetState("Listening");
        }
        catch (Exception ex)
        {
            _log.Warning("data receiver {Name}: tcp listen on :{Port} failed — {Error}", Doc.Name, Doc.Port, ex.Message);
            SetError(ex.Message);
            // On failure no accept loop starts; the receiver stays in its error state and Loop
            // stays unset.
            return;
        }
        Loop = Task.Run(() => AcceptLoopAsync(Cts.Token));
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        // Keep-alive runs for the receiver's whole life and is awaited after accepting stops.
        var keepAlive = KeepAliveLoopAsync(ct);
        while (!ct.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await _listener!.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException ex)
            {
                if (ct.IsCancellationRequested) break;
                SetError(ex.Message);
                // A socket error ends accepting. Clients already connected keep being served.
                break;
            }
            // Each client runs on its own task and stops with the receiver's token.
            _ = Task.Run(() => ServeClientAsync(tcp, ct));
        }
        await keepAlive.ConfigureAwait(false);
    }

    private async Task ServeClientAsync(TcpClient tcp, CancellationToken ct)
    {
        var endpoint = tcp.Client.RemoteEndPoint?.ToString() ?? "?";
        var peer = new Peer(tcp, new DataReceiverClient(endpoint, DateTime.UtcNow));
        _peers[endpoint] = peer;
        RaiseClientChanged(endpoint, true);
        try
        {
            // Sent to this peer only, before its reads start.
            if (!string.IsNullOrEmpty(Doc.OnConnectMessage)) peer.Write(Line(Doc.OnConnectMessage));
            await ReadAllAsync(endpoint, tcp.GetStream(), ct).ConfigureAwait(false);
        }
        catch (Exception) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            _log.Debug("data receiver {Name}: client {Endpoint} dropped — {Error}", Doc.Name, endpoint, ex.Message);
        }
        finally
        {
            // Removed before disposal, so TrySend stops picking this peer.
            _peers.TryRemove(endpoint, out _);
            tcp.Dispose();
            RaiseClientChanged(endpoint, false);
        }
    }

    /// <summary>Writes the text to every connected client; false when none took it.</summary>
    public override bool TrySend(string text)
    {
        var payload = Line(text);
        var sent = false;
        // |= makes sure every peer is tried even after one succeeds. A peer whose write fails just
        // returns false.
        foreach (var peer in _peers.Values) sent |= peer.Write(payload);
        return sent;
    }

    protected override void CloseCore()
    {
        try { _listener?.Stop(); } catch { }
        // Disposing each client ends its pending read, and ServeClientAsync then removes it.
        foreach (var peer in _peers.Values) peer.Tcp.Dispose();
    }

    private sealed class Peer
    {
        public readonly TcpClient Tcp;
        public readonly DataReceiverClient Info;
        private readonly object _sendLock = new();

        public Peer(TcpClient tcp, DataReceiverClient info) { Tcp = tcp; Info = info; }

        public bool Write(byte[] payload)
        {
            try
            {
                // The per-peer lock keeps on-connect, keep-alive and TrySend writes from
                // interleaving.
                lock (_sendLock) Tcp.GetStream().Write(payload);
                return true;
            }
            catch { return false; }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Airlock.Control;

/// <summary>
/// A data receiver that connects out to Host:Port and takes in what the far end sends,
/// reconnecting after a drop (a retry every 5 s). The on-connect message is sent on each
/// connect and the keep-alive message on its interval; <see cref="TrySend"/> writes to the
/// connection.
/// </summary>
public sealed class TcpClientReceiver : DataReceiverBase
{
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);

    private readonly ILogger _log;
    private readonly object _sendLock = new();
    private volatile NetworkStream? _stream;
    private volatile DataReceiverClient? _peer;

    public TcpClientReceiver(DataReceiverDoc doc, ILogger log) : base(doc) => _log = log;

    public override int BoundPort => 0;

    public override IReadOnlyList<DataReceiverClient> Clients =>
        _peer is { } p ? new[] { p } : Array.Empty<DataReceiverClient>();

    public override void Start() => Loop = Task.Run(() => RunAsync(Cts.Token));

    private async Task RunAsync(CancellationToken ct)
    {
        var keepAlive = KeepAliveLoopAsync(ct);
        while (!ct.IsCancellationRequested)
        {
            SetState("Connecting");
            var endpoint = $"{Doc.Host}:{Doc.Port}";
            try
            {
                using var tcp = new TcpClient();
                await tcp.ConnectAsync(Doc.Host, Doc.Port, ct).ConfigureAwait(false);
                var stream = tcp.GetStream();
                _stream = stream;
                _peer = new DataReceiverClient(endpoint, DateTime.UtcNow);
                SetState("Connected");
                RaiseClientChanged(endpoint, true);
                try
                {
                    if (!string.IsNullOrEmpty(Doc.OnConnectMessage)) TrySend(Doc.OnConnectMessage);
                    await ReadAllAsync(endpoint, stream, ct).ConfigureAwait(false);
                }
                finally
                {
                    _stream = null;
                    _peer = null;
                    RaiseClientChanged(endpoint, false);
                }
                SetState("Disconnected");
            }
            catch (Exception) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _log.Debug("data receiver {Name}: connect to {Endpoint} failed — {Error}", Doc.Name, endpoint, ex.Message);
                SetError(ex.Message);
            }
            try { await Task.Delay(ReconnectDelay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
        SetState("Disconnected");
        await keepAlive.ConfigureAwait(false);
    }

    /// <summary>Writes the text to the connection (newline-terminated in <c>lines</c> framing); false when not connected.</summary>
    public override bool TrySend(string text)
    {
        var stream = _stream;
        if (stream == null) return false;
        var payload = Line(text);
        try
        {
            lock (_sendLock) stream.Write(payload);
            return true;
        }
        catch { return false; }
    }

    protected override void CloseCore() => _stream?.Dispose();
}

namespace Airlock.Control;

using Airlock.AudioIo;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

/// <summary>
/// AES67 source discovery for the API: runs the <see cref="SapListener"/> for the life of the host
/// and serves its <see cref="Aes67SourceTable"/>. The listener joins the SAP group
/// (<c>Aes67:SapGroup</c>, default 239.255.255.255) on <c>Aes67:SapPort</c> (default 9875); a unicast
/// address there (e.g. 127.0.0.1) receives announces sent straight to this host instead. A listener
/// that cannot start leaves the table empty and its reason in <see cref="LastError"/>.
/// </summary>
public sealed class Aes67DiscoveryService : IHostedService, IDisposable
{
    private readonly Aes67SourceTable _table = new();
    private readonly Serilog.ILogger _log;
    private readonly string _group;
    private readonly int _port;
    private SapListener? _listener;

    public Aes67DiscoveryService(IConfiguration config, Serilog.ILogger log)
    {
        _log = log;
        _group = config["Aes67:SapGroup"] is { Length: > 0 } group ? group : SapPacket.Group;
        _port = int.TryParse(config["Aes67:SapPort"], out var port) ? port : SapPacket.Port;
    }

    /// <summary>Why the listener is not running; null while it runs.</summary>
    public string? LastError { get; private set; }

    /// <summary>The sessions currently announced, expired ones dropped.</summary>
    public IReadOnlyList<Aes67Source> Snapshot() => _table.Snapshot();

    public Task StartAsync(CancellationToken ct)
    {
        var listener = new SapListener(_table, _log, _group, _port);
        try
        {
            listener.Start();
            _listener = listener;
            LastError = null;
        }
        catch (Exception ex)
        {
            listener.Dispose();
            LastError = $"SAP listener on {_group}:{_port} failed: {ex.Message}";
            _log.Warning("AES67 discovery: {Error}", LastError);
        }
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct)
    {
        _listener?.Dispose();
        _listener = null;
        return Task.CompletedTask;
    }

    public void Dispose() => _listener?.Dispose();
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Airlock.Control;

/// <summary>
/// Runs the user-defined data receivers stored in <see cref="Db.DataReceivers"/>: one
/// <see cref="IDataReceiver"/> per enabled doc, reconciled against the db on each change. Every
/// received message goes to the log hub (and the receiver's log file when FileLogging is on),
/// then to <see cref="MessageReceived"/> (data routes) and <see cref="DataReceived"/> (scripts).
/// </summary>
public sealed class DataReceiverManager : IHostedService
{
    private readonly Db _db;
    private readonly DataReceiverLogHub _hub;
    private readonly string _logDir;
    private readonly ILogger _log;
    private readonly object _sync = new();
    private readonly object _fileSync = new();
    private readonly Dictionary<string, Runtime> _running = new();

    public DataReceiverManager(Db db, DataReceiverLogHub hub, IConfiguration config, ILogger log)
    {
        _db = db;
        _hub = hub;
        _logDir = Path.Combine(config["DataDir"] ?? Directory.GetCurrentDirectory(), "logs", "receivers");
        _log = log;
    }

    /// <summary>Each received message, with its receiver.</summary>
    public event Action<DataReceivedEvent>? MessageReceived;
    /// <summary>(receiver name, source, text) for each received message.</summary>
    public event Action<string, string, string>? DataReceived;
    /// <summary>(receiver name, remote endpoint, connected) when a peer connects or drops.</summary>
    public event Action<string, string, bool>? ClientEvent;

    private sealed class Runtime
    {
        public required DataReceiverDoc Doc;
        public required IDataReceiver Rx;
    }

    public Task StartAsync(CancellationToken ct)
    {
        Reconcile();
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken ct)
    {
        List<Runtime> stopping;
        lock (_sync)
        {
            stopping = _running.Values.ToList();
            _running.Clear();
        }
        foreach (var rt in stopping) await rt.Rx.DisposeAsync();
    }

    /// <summary>Starts receivers for new or changed enabled docs and stops the rest.</summary>
    public void Reconcile()
    {
        var wanted = _db.DataReceivers.Find(r => r.Enabled).ToDictionary(r => r.Id);
        var stopping = new List<Runtime>();
        lock (_sync)
        {
            foreach (var (id, rt) in _running.ToList())
            {
                if (wanted.TryGetValue(id, out var doc) && Same(rt.Doc, doc))
                {
                    wanted.Remove(id);
                    continue;
                }
                stopping.Add(rt);
                _running.Remove(id);
            }
        }
        // The old receivers are disposed and waited for, so a replacement binds only after the
        // old one has let go of its port.
        foreach (var rt in stopping) rt.Rx.DisposeAsync().AsTask().GetAwaiter().GetResult();
        lock (_sync)
        {
            foreach (var doc in wanted.Values)
                if (!_running.ContainsKey(doc.Id)) _running[doc.Id] = Start(doc);
        }
    }

    private static bool Same(DataReceiverDoc a, DataReceiverDoc b) =>
        a.Name == b.Name && a.Kind == b.Kind && a.Host == b.Host && a.Port == b.Port &&
        a.BindAddress == b.BindAddress && a.Framing == b.Framing && a.FileLogging == b.FileLogging &&
        a.OnConnectMessage == b.OnConnectMessage && a.KeepAliveMessage == b.KeepAliveMessage &&
        a.KeepAliveIntervalSec == b.KeepAliveIntervalSec && a.DecoderId == b.DecoderId;

    private Runtime Start(DataReceiverDoc doc)
    {
        IDataReceiver rx = doc.Kind switch
        {
            "tcpClient" => new TcpClientReceiver(doc, _log),
            "udpServer" => new UdpServerReceiver(doc, _log),
            "rtpDecoder" or "videoDecoder" => new DecoderDataReceiver(doc),
            _ => new TcpServerReceiver(doc, _log),
        };
        rx.DataReceived += e => OnData(doc, e);
        rx.ClientChanged += (endpoint, connected) =>
        {
            _hub.PublishEvent(doc.Id, doc.Name, endpoint, connected);
            ClientEvent?.Invoke(doc.Name, endpoint, connected);
        };
        _log.Information("data receiver {Name} ({Kind} :{Port}) starting", doc.Name, doc.Kind, doc.Port);
        rx.Start();
        return new Runtime { Doc = doc, Rx = rx };
    }

    private void OnData(DataReceiverDoc doc, DataReceivedEvent e)
    {
        _hub.Publish(e);
        if (doc.FileLogging)
        {
            try
            {
                lock (_fileSync)
                {
                    Directory.CreateDirectory(_logDir);
                    File.AppendAllText(Path.Combine(_logDir, doc.Id + ".log"),
                        $"{DateTime.UtcNow:O}\t{e.Source}\t{e.Text}{Environment.NewLine}");
                }
            }
            catch (IOException ex)
            {
                _log.Warning("data receiver {Name}: log file write failed — {Error}", doc.Name, ex.Message);
            }
        }
        MessageReceived?.Invoke(e);
        DataReceived?.Invoke(e.ReceiverName, e.Source, e.Text);
    }

    /// <summary>Every stored receiver with its live state ("Disabled" when not running).</summary>
    public IReadOnlyList<DataReceiverStatus> Statuses()
    {
        Dictionary<string, Runtime> running;
        lock (_sync) running = new Dictionary<string, Runtime>(_running);
        return _db.DataReceivers.FindAll().OrderBy(d => d.Name).Select(d =>
        {
            running.TryGetValue(d.Id, out var rt);
            var rx = rt?.Rx;
            return new DataReceiverStatus(d.Id, d.Name, d.Kind, d.Host, d.Port, d.Enabled, d.Framing, d.FileLogging,
                d.OnConnectMessage ?? "", d.KeepAliveMessage ?? "", d.KeepAliveIntervalSec,
                rx?.State ?? "Disabled", rx?.BoundPort ?? 0, rx?.Clients ?? Array.Empty<DataReceiverClient>(),
                rx?.MessagesReceived ?? 0, rx?.BytesReceived ?? 0, rx?.LastReceivedAtUtc, rx?.LastError ?? "",
                d.BindAddress ?? "");
        }).ToList();
    }

    /// <summary>Zeroes a running receiver's counters; false when it is not running.</summary>
    public bool ResetStats(string id)
    {
        Runtime? rt;
        lock (_sync) _running.TryGetValue(id, out rt);
        if (rt?.Rx is not DataReceiverBase rx) return false;
        rx.ResetStats();
        return true;
    }

    /// <summary>Sends text out through a running receiver's connection(s); false when nothing was sent.</summary>
    public bool TrySend(string id, string text)
    {
        Runtime? rt;
        lock (_sync) _running.TryGetValue(id, out rt);
        return rt?.Rx.TrySend(text) ?? false;
    }

    /// <summary>Hands a decoder's data event to the running receivers of that kind bound to that decoder.</summary>
    public void InjectDecoderData(int decoderId, string source, byte[] payload, int count, string kind)
    {
        List<DecoderDataReceiver> targets;
        lock (_sync)
        {
            targets = _running.Values
                .Where(rt => rt.Doc.Kind == kind && rt.Doc.DecoderId == decoderId)
                .Select(rt => rt.Rx).OfType<DecoderDataReceiver>().ToList();
        }
        foreach (var rx in targets) rx.Inject(source, payload, count);
    }
}

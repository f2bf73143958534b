namespace Airlock.Control;

using System.Collections.Concurrent;
using Airlock.Lwrp;
using Serilog;

/// <summary>
/// Runs one <see cref="LwrpConnection"/> per enabled record in <c>lwrpDevices</c>, exposing their state for the UI and API. It reconciles the set against
/// settings, rebuilds the pin cache on every reconnect, cross-checks the device's advertisement against what the dump actually returned, and probes
/// whether the device accepts writes.
/// </summary>
public sealed class LwrpDeviceManager : Microsoft.Extensions.Hosting.IHostedService
{
    public const int ProbeWindowMs = 1000;

    private readonly object _sync = new();
    private readonly Dictionary<string, DeviceRuntime> _running = new();

    private Db _db;
    private AuditService _audit;
    private Serilog.ILogger _log;

    public LwrpDeviceManager(Db db, AuditService audit, Serilog.ILogger log)
    {
        _db = db;
        _audit = audit;
        _log = log;
    }

    /// <summary>An indication reached the backend — carries the device id so subscribers can scope their work.</summary>
    public event Action<string, GpioLine>? IndicationReceived;

    /// <summary>A device's session just reached Ready; fires before the ADD dumps are sent.</summary>
    public event Action<string>? DeviceSessionStarted;

    /// <summary>Every line that comes off a device.</summary>
    public event Action<string, LwrpLine>? LineReceived;

    /// <summary>
    /// The last-known state of a device's pins, as refreshed by indications. Empty while a device is connecting or disabled.
    /// </summary>
    public IReadOnlyList<LwrpPinState> Pins(string deviceId)
    {
        lock (_sync)
        {
            if (!_running.TryGetValue(deviceId, out var rt)) return Array.Empty<LwrpPinState>();
            // Sorted by kind, then port, so callers get a stable order; the list is a copy built
            // under the pin lock, so later indications cannot change it.
            lock (rt.Pins) return rt.Pins.OrderBy(kv => kv.Key.Kind).ThenBy(kv => kv.Key.Port)
                .Select(kv => new LwrpPinState(kv.Key.Kind == GpioKind.Gpi ? "gpi" : "gpo", kv.Key.Port, kv.Value.ToString())).ToList();
        }
    }

    /// <summary>
    /// The cached level of one pin of a device's GPI port, or <c>null</c> when the device or the port is not known.
    /// </summary>
    public bool? ControlPinHigh(string deviceId, int port, int pinIndex)
    {
        lock (_sync)
        {
            if (!_running.TryGetValue(deviceId, out var rt)) return null;
            // Only GPI ports are looked up; a port with no indication seen yet returns null, not
            // false.
            lock (rt.Pins) return rt.Pins.TryGetValue((GpioKind.Gpi, port), out var state) ? state.IsHigh(pinIndex) : null;
        }
    }

    public Task StartAsync(CancellationToken ct)
    {
        Reconcile();
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken ct)
    {
        List<DeviceRuntime> toDispose;
        lock (_sync)
        {
            // The map is emptied under the lock, but connections are disposed outside it, so
            // awaiting disposal never holds _sync.
            toDispose = _running.Values.ToList();
            _running.Clear();
        }
        foreach (var rt in toDispose)
            await rt.Conn.DisposeAsync();
    }

    /// <summary>Active devices: the set is read from <c>lwrpDevices</c> on each call, and a record whose endpoint changed gets torn down and re-dialed
    /// with the new one.
    /// <para>Handlers are wired before <c>connection.Start()</c>, so no early event is lost.</para></summary>
    public void Reconcile()
    {
        // A device that was disabled or deleted is missing from wanted, so the loop below tears it
        // down.
        var wanted = _db.LwrpDevices.Find(d => d.Enabled).ToDictionary(d => d.Id);
        var stale = new List<DeviceRuntime>();
        lock (_sync)
        {
            foreach (var (id, rt) in _running.ToList())
            {
                // Only the address, port and password count as an endpoint change; changing other
                // fields such as the name keeps the live session.
                if (!wanted.TryGetValue(id, out var doc) || EndpointChanged(rt.Doc, doc))
                {
                    stale.Add(rt);
                    _running.Remove(id);
                }
                else
                {
                    // Removing entries already running leaves wanted holding only the devices that
                    // still need starting.
                    wanted.Remove(id);
                }
            }
            foreach (var doc in wanted.Values)
                _running[doc.Id] = Start(doc);
        }
        foreach (var rt in stale)
            rt.Conn.DisposeAsync().AsTask();  // fire-and-forget
    }

    private static bool EndpointChanged(LwrpDeviceDoc a, LwrpDeviceDoc b) =>
        a.IpAddress != b.IpAddress || a.Port != b.Port || a.Password != b.Password;

    private DeviceRuntime Start(LwrpDeviceDoc doc)
    {
        var conn = new LwrpConnection(new LwrpConnectionOptions
        {
            Host = doc.IpAddress,
            Port = doc.Port,
            Password = string.IsNullOrEmpty(doc.Password) ? null : doc.Password
        });
        var rt = new DeviceRuntime { Doc = doc, Conn = conn };
        conn.SessionReady += c => OnSessionReady(rt, c);
        conn.BlockReceived += block => OnBlock(rt, block);
        conn.LineReceived += line =>
        {
            OnLine(rt, line);
            LineReceived?.Invoke(doc.Id, line);
        };
        conn.IndicationReceived += ind =>
        {
            // Only the settled state is cached; the dictionary entry is replaced, so each port
            // keeps its latest state only.
            lock (rt.Pins) rt.Pins[(ind.Kind, ind.Port)] = ind.State.Settled;
            IndicationReceived?.Invoke(doc.Id, ind);
        };
        conn.StateChanged += state => _log.Information("lwrp {Device} {Endpoint} → {State}", doc.Name, $"{doc.IpAddress}:{doc.Port}", state);
        conn.Start();
        return rt;
    }

    /// <summary>Per-device state: the connection, its pin cache, the dump cross-check and the write probe.</summary>
    private sealed class DeviceRuntime
    {
        public required LwrpDeviceDoc Doc { get; init; }
        public required LwrpConnection Conn { get; init; }
        /// <summary>When the current session's write probe went out; -1 until it is sent.</summary>
        public long ProbeSentAt = -1;

        public volatile int GpiPortsSeen;
        public volatile int GpoPortsSeen;
        public string? Mismatch;
        public bool ProbeFailed;
        public readonly Dictionary<(GpioKind Kind, int Port), PortState> Pins = new();

        /// <summary>Device writability: <c>null</c> while the probe is unsent or still inside its window, <c>false</c> once the device refused it,
        /// <c>true</c> once the window passed without a refusal.</summary>
        public bool? GpiWritable => ProbeFailed ? false : ProbeSentAt < 0 || Environment.TickCount64 - ProbeSentAt <= ProbeWindowMs ? null : true;
    }

    /// <summary>An error reply within the probe window marks the device as refusing writes.</summary>
    private static void OnLine(DeviceRuntime rt, LwrpLine line)
    {
        // Error codes 1000 and 1001 count as a refusal only inside the window after the probe;
        // errors before the probe or after the window leave the verdict as it is.
        if (line is ErrorLine { Code: 1000 or 1001 } && rt.ProbeSentAt >= 0 && !rt.ProbeFailed
            && Environment.TickCount64 - rt.ProbeSentAt <= ProbeWindowMs)
        {
            rt.ProbeFailed = true;
        }
    }

    /// <summary>Raised once the session handshake completes: resets the per-session state, stores the capabilities and requests the GPI/GPO dumps.</summary>
    private void OnSessionReady(DeviceRuntime rt, LwrpConnection conn)
    {
        // Every reconnect starts a new session, so counts, pins and probe state are reset;
        // otherwise the previous session's verdict would carry over.
        rt.GpiPortsSeen = 0;
        rt.GpoPortsSeen = 0;
        lock (rt.Pins) rt.Pins.Clear();
        rt.ProbeSentAt = -1;
        rt.ProbeFailed = false;
        DeviceSessionStarted?.Invoke(rt.Doc.Id);

        if (conn.Capabilities is { } caps)
        {
            // The capabilities are written to a fresh copy from the database, so Statuses can show
            // them for devices that are not running.
            var doc = _db.LwrpDevices.FindById(rt.Doc.Id);
            if (doc is not null)
            {
                doc.Caps = LwrpDeviceCaps.From(caps);
                _db.LwrpDevices.Update(doc);
            }
        }
        conn.TrySend("ADD GPI");
        conn.TrySend("ADD GPO");
    }

    /// <summary>One dump block: counts the GPI/GPO ports, cross-checks them, and sends the write probe once both dumps are in.</summary>
    private void OnBlock(DeviceRuntime rt, IReadOnlyList<LwrpLine> block)
    {
        var gpiPorts = block.Count(l => l is GpioLine { Kind: GpioKind.Gpi });
        var gpoPorts = block.Count(l => l is GpioLine { Kind: GpioKind.Gpo });
        // A block holding only one kind leaves the other count untouched, so the GPI and GPO dumps
        // can arrive in separate blocks.
        if (gpiPorts > 0) rt.GpiPortsSeen = gpiPorts;
        if (gpoPorts > 0) rt.GpoPortsSeen = gpoPorts;

        CrossCheck(rt);
        // The probe goes out once per session, after both dumps are in; ProbeSentAt >= 0 blocks a
        // second send until OnSessionReady resets it.
        if (rt.GpiPortsSeen > 0 && rt.GpoPortsSeen > 0 && rt.ProbeSentAt < 0) { rt.ProbeSentAt = Environment.TickCount64; rt.Conn.TrySend("GPI 1 xxxxx"); }
    }

    /// <summary>Live cross-check per device: a mismatch is the device breaking its own contract.</summary>
    private void CrossCheck(DeviceRuntime rt)
    {
        if (rt.Conn.Capabilities is not { } caps) return;
        // The GPI mismatch is checked first, so when both counts disagree, only the GPI mismatch
        // is reported.
        var mismatch = rt.GpiPortsSeen > 0 && rt.GpiPortsSeen != caps.Ngpi ? $"VER declares NGPI:{caps.Ngpi} but the ADD GPI dump returned {rt.GpiPortsSeen} ports"
                     : rt.GpoPortsSeen > 0 && rt.GpoPortsSeen != caps.Ngpo ? $"VER declares NGPO:{caps.Ngpo} but the ADD GPO dump returned {rt.GpoPortsSeen} ports"
                     : null;
        // Only a change in the verdict logs and audits, so repeated blocks with the same mismatch
        // produce one audit entry.
        if (mismatch == rt.Mismatch) return;
        rt.Mismatch = mismatch;
        if (mismatch is not null)
        {
            _log.Warning("lwrp {Device}: {Mismatch}", rt.Doc.Name, mismatch);
            _audit.Write(0, "LWRP_CAPABILITY_MISMATCH", "system", rt.Doc.Name, $$$"""{"detail":"{{{mismatch}}}"}""");
        }
    }

    /// <summary>Config-panel status per configured device: session state, capabilities, dump counts, the cross-check verdict and the write-probe verdict.</summary>
    public IReadOnlyList<LwrpDeviceStatus> Statuses()
    {
        Dictionary<string, DeviceRuntime> running;
        // The running map is copied under the lock, so the database query runs without holding
        // _sync.
        lock (_sync) running = new(_running);
        return _db.LwrpDevices.FindAll().OrderBy(d => d.Name).Select(doc =>
        {
            running.TryGetValue(doc.Id, out var rt);
            // A live session's capabilities take priority; without one, the stored copy is shown.
            LwrpDeviceCaps? caps = rt?.Conn.Capabilities is { } c ? LwrpDeviceCaps.From(c) : doc.Caps;
            return new LwrpDeviceStatus(
                doc.Id, doc.Name, doc.IpAddress, doc.Port, doc.Enabled, !string.IsNullOrEmpty(doc.Password),
                rt?.Conn.State.ToString() ?? "Disabled",
                caps,
                rt?.GpiPortsSeen ?? 0, rt?.GpoPortsSeen ?? 0,
                rt?.Mismatch, rt?.GpiWritable);
        }).ToList();
    }

    /// <summary>Send through a device's live session; false when the device is unknown to this process or not ready.</summary>
    public bool TrySend(string deviceId, string command)
    {
        lock (_sync) return _running.TryGetValue(deviceId, out var rt) && rt.Conn.TrySend(command);
    }
}

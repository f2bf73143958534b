/*
 * Runs an SNMPv2c agent on a background loop. The loop binds a UDP socket from the stored SNMP
 * settings, answers Get, GetNext and GetBulk requests from an OID tree, and turns Set requests
 * into channel commands. ExecuteAsync owns the socket: on each pass it re-reads the settings,
 * drops the socket when the enabled flag, port or bind address differ from the recorded ones, and
 * retries the bind. A 5 s recheck or RestartAsync breaks out of the receive loop so that setting
 * changes take effect. Read requests use a tree that BuildTree rebuilds for each request. Set
 * requests pass through HandleSet and DispatchCommand to the audio delay service, the command gate
 * or the channel runtime.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Airlock.Aes67;
using Airlock.Control.Redundancy;
using Airlock.Engine;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace Airlock.Control;

/// <summary>SNMPv2c read agent + command SET. Enterprise arc 1.3.6.1.4.1.99999.134</summary>
public sealed class SnmpAgentService : BackgroundService
{
    // .1.3.6.1.4.1.99999.134
    public static readonly uint[] OidRoot = { 1, 3, 6, 1, 4, 1, 99999, 134 };

    /// <summary>
    /// These collaborators are assigned only in the constructor; BuildTree reads them and the Set
    /// path calls them.
    /// </summary>
    private Db _db;
    private AlarmSnapshotProvider _alarms;
    private ChannelManager _channels;
    private AudioDelayService _audioDelay;
    private EncodeService _encode;
    private ChannelCommandGate _gate;
    private RedundancyService _redundancy;
    private AuditService _audit;
    private ChannelLockService _locks;
    /// <summary>
    /// This is called on every tree build, so the licence scalar reflects the state at the moment
    /// of the request.
    /// </summary>
    private Func<bool> _licenseValid;
    private Serilog.ILogger _log;

    public SnmpAgentService(Db db, AlarmSnapshotProvider alarms, ChannelManager channels, AudioDelayService audioDelay, EncodeService encode, ChannelCommandGate gate, RedundancyService redundancy, AuditService audit, ChannelLockService locks, Func<bool> licenseValid, Serilog.ILogger log)
    {
        _db = db;
        _alarms = alarms;
        _channels = channels;
        _audioDelay = audioDelay;
        _encode = encode;
        _gate = gate;
        _redundancy = redundancy;
        _audit = audit;
        _locks = locks;
        _licenseValid = licenseValid;
        _log = log;
    }

    /// <summary>
    /// A null _udp means nothing is listening. _boundPort of -1 makes the next pass treat the port
    /// as changed.
    /// </summary>
    private UdpClient? _udp;
    private int _boundPort = -1;
    private string _boundBind = "";
    private bool _bindFailureAudited;
    /// <summary>
    /// RestartAsync replaces this source; each wait in ExecuteAsync links to the token of the
    /// source current at that moment.
    /// </summary>
    private CancellationTokenSource _restart = new();

    /// <summary>
    /// A settings save changed the listener: the loop re-reads the settings now instead of at its
    /// next 5 s recheck, rebinding when the port, bind address or enabled flag changed.
    /// </summary>
    public Task RestartAsync()
    {
        // The fresh source is installed before the old one is cancelled, so later waits link to an
        // uncancelled token while the current wait wakes.
        Interlocked.Exchange(ref _restart, new CancellationTokenSource()).Cancel();
        return Task.CompletedTask;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // A missing SNMP section falls back to default settings.
                var cfg = _db.GetSettings().Snmp ?? new SnmpSettings();
                // (Re)bind when enabled state, port, or bind address changed.
                if (!cfg.Enabled || cfg.Port != _boundPort || (cfg.BindAddress ?? "") != _boundBind)
                {
                    // This also runs when the agent is disabled, so turning SNMP off closes the
                    // port on the next pass.
                    _udp?.Dispose();
                    _udp = null;
                    _boundPort = -1;
                }
                if (cfg.Enabled && _udp == null)
                    TryBind(cfg.Port, cfg.BindAddress ?? "");
                if (_udp == null)
                {
                    // With no socket (disabled, or the bind failed), the loop waits up to 5 s and
                    // then retries. RestartAsync cuts the wait short. Shutdown cancellation
                    // reaches the outer catch and ends the service.
                    using var wake = CancellationTokenSource.CreateLinkedTokenSource(ct, _restart.Token);
                    try { await Task.Delay(TimeSpan.FromSeconds(5), wake.Token); }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested) { /* restart */ }
                    continue;
                }

                // The receive loop is time-boxed to 5 s, so settings are re-read even when no
                // traffic arrives. The recheck cancellation is swallowed below, and the outer loop
                // rebinds only if something changed.
                using var recheck = CancellationTokenSource.CreateLinkedTokenSource(ct, _restart.Token);
                recheck.CancelAfter(TimeSpan.FromSeconds(5));
                try
                {
                    while (!recheck.IsCancellationRequested)
                    {
                        var datagram = await _udp.ReceiveAsync(recheck.Token);
                        // A parse or handling error drops only this datagram and is logged at
                        // debug level. Cancellation is rethrown so that the recheck timer and
                        // shutdown still end the loop.
                        try
                        {
                            var msgs = MessageFactory.ParseMessages(datagram.Buffer, 0, datagram.Buffer.Length, new Lextm.SharpSnmpLib.Security.UserRegistry());
                            // Settings are re-read for each datagram, so community changes apply
                            // without a rebind.
                            var current = _db.GetSettings().Snmp ?? new SnmpSettings();
                            foreach (var msg in msgs)
                            {
                                // One datagram can yield several messages. Each gets its own reply
                                // to the sender, or no reply when Handle returns null.
                                var response = Handle(msg, current);
                                if (response != null)
                                    await _udp.SendAsync(response.ToBytes(), datagram.RemoteEndPoint, recheck.Token);
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex) { _log.Debug(ex, "snmp: malformed or unhandled datagram from {Remote}", datagram.RemoteEndPoint); }
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { /* settings recheck */ }
                catch (SocketException ex)
                {
                    // After a socket error, _boundPort of -1 makes the next pass rebind from
                    // scratch.
                    _log.Warning(ex, "snmp: socket error, rebinding");
                    _udp?.Dispose();
                    _udp = null;
                    _boundPort = -1;
                }
            }
        }
        catch (OperationCanceledException) { /* shutdown */ }
        finally { _udp?.Dispose(); }
    }

    /// <summary>
    /// On failure, the attempted port and address are recorded as bound, so the outer loop does not
    /// treat them as a change. It keeps retrying every 5 s with no socket. The warning and audit
    /// entry are written once; only a successful bind clears the flag.
    /// </summary>
    private void TryBind(int port, string bindAddress)
    {
        try
        {
            // An empty or whitespace address binds all interfaces. Unparseable text throws
            // FormatException, which the catch below handles.
            IPAddress address = string.IsNullOrWhiteSpace(bindAddress) ? IPAddress.Any : IPAddress.Parse(bindAddress);
            _udp = new UdpClient(new IPEndPoint(address, port));
            _boundPort = port;
            _boundBind = bindAddress;
            _bindFailureAudited = false;
            _log.Information("snmp: agent listening on udp/{Bind}:{Port}", string.IsNullOrWhiteSpace(bindAddress) ? "*" : bindAddress, port);
        }
        catch (Exception ex) when (ex is SocketException or FormatException or ArgumentOutOfRangeException)
        {
            _udp = null;
            _boundPort = port;   // remember so the failure is audited only once
            _boundBind = bindAddress;
            if (!_bindFailureAudited)
            {
                _bindFailureAudited = true;
                _log.Warning(ex, "snmp: cannot bind udp/{Port} — on Linux ports <1024 need CAP_NET_BIND_SERVICE (systemd AmbientCapabilities) or choose a port >=1024", port);
                _audit.Write(0, "SNMP_BIND_FAILED", "system", "snmp-agent",
                    JsonSerializer.Serialize(new { port, error = ex.Message }), 0, 0);
            }
        }
    }

    /// <summary>
    /// Set requires a non-empty write community that matches exactly; every other request must
    /// match the read community. A mismatch or an unsupported message type returns null, so no
    /// reply is sent. Replies are always version 2.
    /// </summary>
    internal ISnmpMessage? Handle(ISnmpMessage message, SnmpSettings cfg)
    {
        var community = message.Parameters.UserName.ToString();
        var pdu = message.Pdu();
        int reqId = pdu.RequestId.ToInt32();

        if (message is SetRequestMessage set)
        {
            if (string.IsNullOrEmpty(cfg.WriteCommunity) || community != cfg.WriteCommunity) return null;
            return HandleSet(reqId, message.Parameters.UserName, pdu.Variables);
        }
        if (community != cfg.ReadCommunity) return null;

        var tree = BuildTree();
        switch (message)
        {
            // Each varbind is looked up exactly. An unknown OID becomes NoSuchInstance for that
            // varbind only, while the PDU still reports NoError.
            case GetRequestMessage:
            {
                // Unknown OID → NoSuchInstance for that varbind.
                var vars = pdu.Variables.Select(v => new Variable(v.Id, tree.TryGetValue(v.Id, out var d) ? d : new NoSuchInstance()!)).ToList();
                return new ResponseMessage(reqId, VersionCode.V2, message.Parameters.UserName, ErrorCode.NoError, 0, vars);
            }
            case GetNextRequestMessage:
            {
                // Each varbind is replaced by the next OID in tree order. Past the end, it keeps
                // the requested OID with EndOfMibView.
                var vars = pdu.Variables.Select(v => Next(tree, v.Id)).ToList();
                return new ResponseMessage(reqId, VersionCode.V2, message.Parameters.UserName, ErrorCode.NoError, 0, vars);
            }
            case GetBulkRequestMessage:
            {
                // In a GetBulk PDU, the error-status and error-index fields carry non-repeaters
                // and max-repetitions. Negative values count as 0, and repetitions are capped at
                // 200. Example: non-repeaters 1, max-repetitions 3, varbinds A, B, C gives one
                // Next for A, then up to three rounds of Next for B and C, so at most 7 varbinds.
                int nonRepeaters = Math.Max(0, pdu.ErrorStatus.ToInt32());
                int maxRep = Math.Clamp(pdu.ErrorIndex.ToInt32(), 0, 200);
                var vars = new List<Variable>();
                int n = Math.Min(nonRepeaters, pdu.Variables.Count);
                for (int i = 0; i < n; i++)
                    vars.Add(Next(tree, pdu.Variables[i].Id));
                var ids = pdu.Variables.Skip(n).Select(v => v.Id).ToList();
                for (int r = 0; r < maxRep && ids.Count > 0; r++)
                {
                    bool allEnd = true;
                    for (int j = 0; j < ids.Count; j++)
                    {
                        var next = Next(tree, ids[j]);
                        vars.Add(next);
                        if (next.Data is not EndOfMibView) allEnd = false;
                        // Each round continues from the previous result. A varbind that reached
                        // EndOfMibView keeps its OID, so it repeats the marker until every varbind
                        // has ended.
                        ids[j] = next.Id;
                    }
                    // A walk stops once every repeating varbind has reached the end of the tree,
                    // keeping the EndOfMibView markers as the last round.
                    if (allEnd) break;
                }
                return new ResponseMessage(reqId, VersionCode.V2, message.Parameters.UserName, ErrorCode.NoError, 0, vars);
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Scans the sorted tree in key order and returns the first OID greater than `after`. The cost
    /// is linear in tree size for every call.
    /// </summary>
    private static Variable Next(SortedDictionary<ObjectIdentifier, ISnmpData> tree, ObjectIdentifier after)
    {
        foreach (var (oid, data) in tree)
            if (after.CompareTo(oid) < 0) return new Variable(oid, data);
        return new Variable(after, new EndOfMibView());
    }

    // Command SET: OID .1.3.6.1.4.1.99999.134.10.1.12.<channelId> (Integer32 = Command code)
    private ResponseMessage HandleSet(int requestId, OctetString community, IList<Variable> variables)
    {
        // Error replies echo the request varbinds with the given status and a 1-based varbind
        // index.
        ResponseMessage Error(ErrorCode code, int index)
            => new(requestId, VersionCode.V2, community, code, index, variables);

        // While redundancy locks the controls, the whole Set is refused and audited before any
        // varbind is examined.
        if (_redundancy.ControlsLocked)
        {
            _audit.Write(0, "SNMP_SET_REFUSED_LOCKED", "snmp", "snmp", "{}", 0, 0);
            return Error(ErrorCode.AuthorizationError, 1);
        }

        // Varbinds are checked and dispatched one at a time. A failure returns at that varbind,
        // but commands already dispatched for earlier varbinds stay in effect.
        for (int i = 0; i < variables.Count; i++)
        {
            var v = variables[i];
            // The OID must be exactly the root plus four arcs. For example, root.10.1.12.5 targets
            // channel 5, and anything else is NotWritable.
            var arr = v.Id.ToNumerical().ToArray();
            // Must be .10.1.12.<channelId> under our root
            if (arr.Length != OidRoot.Length + 4
                || !arr.AsSpan(0, OidRoot.Length).SequenceEqual(OidRoot)
                || arr[^4] != 10 || arr[^3] != 1 || arr[^2] != 12)
                return Error(ErrorCode.NotWritable, i + 1);

            if (v.Data is not Integer32 code)
                return Error(ErrorCode.WrongType, i + 1);

            // The final arc is taken as the channel id.
            int channelId = (int)arr[^1];
            if (!DispatchCommand(channelId, code.ToInt32(), out var err))
                return Error(err, i + 1);
        }
        return new ResponseMessage(requestId, VersionCode.V2, community, ErrorCode.NoError, 0, variables);
    }

    // snmpCommand Command code → kind:  1 take, 2 release, 3 reset, 4 silence,
    // 5 punch-in, 6 punch-out, 7 cough, 8 cough release.
    private bool DispatchCommand(int channelId, int command, out ErrorCode error)
    {
        // An unknown channel id yields InconsistentName. The lock check runs before the command
        // code is interpreted, so a locked channel refuses even invalid codes.
        error = ErrorCode.NoError;
        var doc = _db.Channels.FindById(channelId);
        if (doc == null) { error = ErrorCode.InconsistentName; return false; }

        // Manual lock: the panel owns the channel.
        if (_locks.LeaderOf(channelId) is int lockedLeader)
        {
            _audit.Write(channelId, "CMD_REFUSED_LOCKED", "snmp", "snmp", $"{{\"command\":{command},\"leader\":{lockedLeader}}}", 0, 0);
            error = ErrorCode.AuthorizationError;
            return false;
        }

        // On audio channels, 2 and 3 both exit, and codes 5 and 6 or unlisted codes get
        // WrongValue. A false result from the delay service is reported as ResourceUnavailable.
        if (doc.Kind == ChannelKind.Audio)
        {
            // The core's commands for what the video branch does with the same code (reset ≡ release).
            AudioCommandKind? kind = command switch { 1 => AudioCommandKind.Build, 2 or 3 => AudioCommandKind.Exit, 4 => AudioCommandKind.Dump,
                                         7 => AudioCommandKind.CoughOn, 8 => AudioCommandKind.CoughOff, _ => null };
            if (kind == null) { error = ErrorCode.WrongValue; return false; }
            if (!_audioDelay.SendCommand(channelId, kind.Value, "snmp", "snmp")) { error = ErrorCode.ResourceUnavailable; return false; }   // channel not running
            return true;
        }

        // On other channels, codes not listed here, including 5 and 6, get WrongValue.
        switch (command)
        {
            case 1: // take
            case 2: // release
            case 4: // silence
            {
                // Take, release and silence go through the command gate. Its NotFound and
                // InvalidState outcomes map to InconsistentName and InconsistentValue, and any
                // other rejection maps to GenError.
                var kind = command switch { 1 => CommandKind.Build, 2 => CommandKind.Rollout, _ => CommandKind.Dump };
                var outcome = _gate.Enqueue(channelId, kind,
                    "snmp", "snmp", out _, out _);
                if (outcome == ChannelCommandGate.Outcome.Accepted) return true;
                error = outcome == ChannelCommandGate.Outcome.NotFound ? ErrorCode.InconsistentName
                      : outcome == ChannelCommandGate.Outcome.InvalidState ? ErrorCode.InconsistentValue
                      : ErrorCode.GenError;
                return false;
            }
            case 3: // reset ≡ release
                // Re-enters with code 2, which repeats the channel lookup and lock check.
                return DispatchCommand(channelId, 2, out error);
            case 7:  // cough on
            case 8:  // cough off
            {
                // Cough commands bypass the gate and go straight to the running channel's censor
                // queue. They are audited before being enqueued, and a channel with no runtime
                // yields ResourceUnavailable.
                var runtime = _channels.Get(channelId);
                if (runtime == null) { error = ErrorCode.ResourceUnavailable; return false; }
                var c = command == 7 ? FrameCensorCommand.Cough : FrameCensorCommand.CoughOff;
                _audit.Write(channelId, command == 7 ? "CENSORON" : "CENSOROFF", "snmp", "snmp", "{}", 0, 0);
                runtime.EnqueueCensor(c);
                return true;
            }
            default: error = ErrorCode.WrongValue; return false;
        }
    }

    /// <summary>
    /// Scalars sit at root.leaf.0 and table cells at root.10.1.column.channel. The tree is sorted
    /// by OID, so GetNext and GetBulk walk the table column by column, covering every channel of a
    /// column before the next column.
    /// </summary>
    internal SortedDictionary<ObjectIdentifier, ISnmpData> BuildTree()
    {
        var tree = new SortedDictionary<ObjectIdentifier, ISnmpData>();
        void Scalar(uint leaf, ISnmpData data) { tree[new ObjectIdentifier(OidRoot.Concat(new[] { leaf, 0u }).ToArray())] = data; }
        void Cell(uint col, uint ch, ISnmpData data) { tree[new ObjectIdentifier(OidRoot.Concat(new[] { 10u, 1u, col, ch }).ToArray())] = data; }

        var alarms = _alarms.Snapshot();
        // Any alarm that is not critical counts as a warning. Example: 3 alarms with 1 critical
        // gives scalars 1–4 the values 3, 1, 2 and 2.
        int critical = alarms.Count(a => a.Severity == "critical");
        int warning = alarms.Count - critical;
        Scalar(1, new Integer32(alarms.Count));
        Scalar(2, new Integer32(critical));
        Scalar(3, new Integer32(warning));
        // The overall state is 2 when any alarm is critical, 1 when only warnings exist, and 0
        // otherwise.
        Scalar(4, new Integer32(critical > 0 ? 2 : warning > 0 ? 1 : 0));
        // Roles other than primary and backup report 0.
        int roleCode = _redundancy.Role switch { "primary" => 1, "backup" => 2, _ => 0 };
        Scalar(5, new Integer32(roleCode));
        Scalar(6, new Integer32(_licenseValid() ? 1 : 0));
        Scalar(7, new Integer32((int)_channels.WatchdogState));

        // Alarms for channels that have no stored record count only in the scalars.
        var byChannel = alarms.ToLookup(a => a.Channel);
        foreach (var doc in _db.Channels.FindAll().OrderBy(d => d.Id))
        {
            uint ch = (uint)doc.Id;
            var chAlarms = byChannel[doc.Id].ToList();
            int alarmState = chAlarms.Any(a => a.Severity == "critical") ? 2 : chAlarms.Count > 0 ? 1 : 0;
            Cell(1, ch, new OctetString(doc.Name ?? ""));
            Cell(2, ch, new Integer32(doc.Kind == ChannelKind.Audio ? 1 : 0));
            Cell(5, ch, new Integer32(chAlarms.Count));
            Cell(6, ch, new Integer32(alarmState));
            Cell(7, ch, new OctetString(string.Join(",", chAlarms.Select(a => a.Code))));
            // Column 12 is also the Set target; reads always return 0 here.
            Cell(12, ch, new Integer32(0));   // lockState

            if (doc.Kind == ChannelKind.Audio)
            {
                var st = _audioDelay.Status(doc.Id);
                Cell(3, ch, new Integer32((int)st.State));
                Cell(4, ch, new Integer32(st.DepthMs));
                Cell(8, ch, new Integer32(st.CensorActive ? 1 : 0));
                Cell(9, ch, new Integer32(st.CoughActive ? 1 : 0));
                Cell(10, ch, new Integer32(0));   // encodeState — no encoders on audio channels
                Cell(11, ch, new Integer32(0));   // delayHighWater — no frame delay tap on audio channels
            }
            else
            {
                var runtime = _channels.Get(doc.Id);
                var core = runtime?.ActiveCore;
                // Depth in frames is converted to milliseconds with the frame rate floored at 1.
                // For example, 150 frames at 25 fps gives 6000. With no runtime or core, the depth
                // is 0.
                int depthMs = (runtime == null || core == null) ? 0 : (int)(core.Depth / Math.Max(1, runtime.EffectiveFps) * 1000);
                // A channel with no active core reports the Live state.
                Cell(3, ch, new Integer32((int)(core?.State ?? Airlock.Engine.ChannelState.Live)));
                Cell(4, ch, new Integer32(depthMs));
                Cell(8, ch, new Integer32(runtime?.ActiveCensor.CensorActive ?? false ? 1 : 0));
                Cell(9, ch, new Integer32(0));
                var statuses = _encode.StatusesForChannel(doc.Id);
                // Reports running only when the channel has at least one encoder and all of its
                // encoders are running.
                Cell(10, ch, new Integer32(statuses.Count > 0 && statuses.All(s => s.Item2.Running) ? 1 : 0));   // 0 stopped / 1 running
                Cell(11, ch, new Integer32(runtime?.DelayWatermarked ?? false ? 1 : 0));   // delay-tap high-water
            }
        }
        return tree;
    }
}

using Serilog;

namespace Airlock.Control;

// The core-owned TCP/UDP legs of data channels. A block supplies the input/output docs; the core brings each leg up
// and down, raises InputReceived for incoming text and forwards outgoing text to the outputs whose Slot matches.
public sealed class DataChannelEndpoints : IAsyncDisposable
{
    private readonly string _owner;
    private readonly ILogger _log;
    private readonly object _sync = new();
    private readonly Dictionary<string, InputRuntime> _inputs = new();
    private readonly Dictionary<string, OutputRuntime> _outputs = new();

    // When this returns true, Forward is a no-op (e.g. while the owning block is stopped).
    public Func<bool> SuppressOutputs { get; set; } = () => false;

    // Per-message ceiling, checked on delivery so a lowered value takes effect without a restart; larger messages are
    // dropped and counted in OversizeDropped.
    public int MaxMessageBytes { get; set; } = int.MaxValue;

    // Updated with Interlocked: it is read from other threads than the receiver's own.
    private long _oversizeDropped;

    // Raised with (slot, text, byteCount) for each accepted input message.
    public event Action<int, string, int>? InputReceived;

    public DataChannelEndpoints(string owner, ILogger log) { _owner = owner; _log = log; }

    public long OversizeDropped => Interlocked.Read(ref _oversizeDropped);

    public void ReconcileInputs(IReadOnlyList<DataChannelInputDoc> docs)
    {
        // ToDictionary throws on a duplicate Id among enabled docs, before any running input is
        // touched.
        var wanted = docs.Where(d => d.Enabled).ToDictionary(d => d.Id);
        var stopList = new List<InputRuntime>();

        lock (_sync)
        {
            foreach (var (id, rt) in _inputs.ToList())
            {
                // Any change to Kind, Port, Framing or BindAddress forces a restart, because the
                // receiver is bound with those values; a null and an empty BindAddress count as
                // equal.
                if (!wanted.TryGetValue(id, out var doc) || rt.Doc.Kind != doc.Kind || rt.Doc.Port != doc.Port ||
                    rt.Doc.Framing != doc.Framing || (rt.Doc.BindAddress ?? "") != (doc.BindAddress ?? ""))
                {
                    stopList.Add(rt);
                    _inputs.Remove(id);
                    continue;
                }
                rt.Doc = doc; // Slot/Name change without a restart
                wanted.Remove(id);
            }
        }
        // The old receivers are disposed outside the lock and waited for, so a replacement
        // starts only after the old one has let go.
        foreach (var rt in stopList) rt.Rx.DisposeAsync().AsTask().GetAwaiter().GetResult();
        lock (_sync)
        {
            foreach (var doc in wanted.Values) _inputs[doc.Id] = StartInput(doc);
        }
    }

    // All inputs act as servers (UDP or TCP).
    private InputRuntime StartInput(DataChannelInputDoc doc)
    {
        var receiver = new DataReceiverDoc
        {
            Id = doc.Id, Name = $"{_owner} data input", Kind = doc.Kind, Port = doc.Port,
            Framing = doc.Framing, Enabled = true, BindAddress = doc.BindAddress ?? ""
        };
        var rx = (IDataReceiver)(doc.Kind == "udpServer" ? new UdpServerReceiver(receiver, _log) : new TcpServerReceiver(receiver, _log));
        var rt = new InputRuntime { Doc = doc, Rx = rx };
        // The handler reads rt.Doc, not doc, so a Slot swapped in by a later reload is used for
        // the very next message without rebinding.
        rx.DataReceived += e =>
        {
            // MaxMessageBytes is read for every message, so a lowered limit applies at once; a
            // message exactly at the limit is still delivered.
            if (e.ByteCount > MaxMessageBytes) { Interlocked.Increment(ref _oversizeDropped); return; }
            InputReceived?.Invoke(rt.Doc.Slot, e.Text, e.ByteCount);
        };
        _log.Information("{Owner}: data input ({Kind} :{Port} slot {Slot}) starting", _owner, doc.Kind, doc.Port, doc.Slot);
        rx.Start();
        return rt;
    }

    public void ReconcileOutputs(IReadOnlyList<DataChannelOutputDoc> docs)
    {
        var wanted = docs.Where(d => d.Enabled).ToDictionary(d => d.Id);
        var stopList = new List<OutputRuntime>();

        lock (_sync)
        {
            foreach (var (id, rt) in _outputs.ToList())
            {
                // Kind, Host, Port and AppendNewline are baked into the sender or listener when it
                // is built, so a change to any of them rebuilds the output.
                if (!wanted.TryGetValue(id, out var doc) || rt.Doc.Kind != doc.Kind || rt.Doc.Host != doc.Host ||
                    rt.Doc.Port != doc.Port || rt.Doc.AppendNewline != doc.AppendNewline)
                {
                    stopList.Add(rt);
                    _outputs.Remove(id);
                    continue;
                }
                rt.Doc = doc;
                wanted.Remove(id);
            }
        }

        // Same as for inputs: disposal runs after the lock is released and is waited for
        // before the replacements start.
        foreach (var rt in stopList) DisposeOutputAsync(rt).GetAwaiter().GetResult();
        lock (_sync)
        {
            foreach (var doc in wanted.Values) _outputs[doc.Id] = StartOutput(doc);
        }
    }

    // tcpServer reuses TcpServerReceiver as a listener that sends to its connected clients.
    private OutputRuntime StartOutput(DataChannelOutputDoc doc)
    {
        _log.Information("{Owner}: data output ({Kind} {Host}:{Port}) starting", _owner, doc.Kind, doc.Kind == "tcpServer" ? "" : doc.Host, doc.Port);
        if (doc.Kind == "tcpServer")
        {
            // The newline option becomes the listener's framing, "lines" when set and "raw"
            // otherwise.
            var server = new TcpServerReceiver(new DataReceiverDoc { Id = doc.Id, Name = $"{_owner} data output", Kind = "tcpServer", Port = doc.Port, Framing = doc.AppendNewline ? "lines" : "raw", Enabled = true }, _log);
            server.Start();
            return new OutputRuntime { Doc = doc, Server = server };
        }

        // Any kind other than tcpServer or udpEndpoint gets a TCP sender.
        var sendDoc = new DataSendDoc { Id = doc.Id, Kind = doc.Kind == "udpEndpoint" ? "udpOut" : "tcpOut", Host = doc.Host, Port = doc.Port, AppendNewline = doc.AppendNewline };
        var sender = (IDataSender)(doc.Kind == "udpEndpoint" ? new UdpDataSender(sendDoc, _log) : new TcpDataSender(sendDoc, _log));
        sender.Start();
        return new OutputRuntime { Doc = doc, Sender = sender };
    }

    // Forwards to every output whose Slot matches, or whose Slot is "any" (-1).
    public void Forward(int slot, string text)
    {
        // Checked before taking the lock, so a suppressed call costs nothing and counts nothing.
        if (SuppressOutputs()) return;
        List<OutputRuntime> matching;
        // Matches are copied under the lock and sent outside it, so a slow send never holds up a
        // reload; an output removed meanwhile may still get this one message.
        lock (_sync) matching = _outputs.Values.Where(rt => rt.Doc.Slot == -1 || rt.Doc.Slot == slot).ToList();
        // Sent is only bumped when the send reports success.
        foreach (var rt in matching) if (rt.Send(text)) Interlocked.Increment(ref rt.Sent);
    }

    public IReadOnlyList<DataChannelInputStatus> InputStatuses(IEnumerable<DataChannelInputDoc> docs)
    {
        Dictionary<string, InputRuntime> running;
        // A snapshot taken under the lock lets status be built without holding it.
        lock (_sync) running = new Dictionary<string, InputRuntime>(_inputs);
        return docs.Select(d =>
        {
            running.TryGetValue(d.Id, out var rt);
            // Docs with no running input show as "Disabled" with zeros. OversizeDropped is one
            // counter for all inputs, so each row shows the same total.
            return new DataChannelInputStatus(d.Id, d.Slot, d.Kind, d.Port, d.Framing, d.Enabled,
                rt?.Rx.State ?? "Disabled", rt?.Rx.BoundPort ?? 0, rt?.Rx.Clients ?? Array.Empty<DataReceiverClient>(),
                rt?.Rx.MessagesReceived ?? 0, OversizeDropped, rt?.Rx.LastError, d.BindAddress ?? "");
        }).ToList();
    }

    public IReadOnlyList<DataChannelOutputStatus> OutputStatuses(IEnumerable<DataChannelOutputDoc> docs)
    {
        Dictionary<string, OutputRuntime> running;
        lock (_sync) running = new Dictionary<string, OutputRuntime>(_outputs);
        return docs.Select(d =>
        {
            running.TryGetValue(d.Id, out var rt);
            // Bound port is only known for tcpServer outputs; senders report 0.
            return new DataChannelOutputStatus(d.Id, d.Slot, d.Kind, d.Host, d.Port, d.AppendNewline, d.Enabled,
                rt?.State ?? "Disabled", rt?.Clients ?? Array.Empty<DataReceiverClient>(), rt == null ? 0 : Interlocked.Read(ref rt.Sent), rt?.Server?.BoundPort ?? 0);
        }).ToList();
    }

    private static async Task DisposeOutputAsync(OutputRuntime rt)
    {
        if (rt.Sender != null) await rt.Sender.DisposeAsync();
        if (rt.Server != null) await rt.Server.DisposeAsync();
    }

    public async ValueTask DisposeAsync()
    {
        List<InputRuntime> inputs;
        List<OutputRuntime> outputs;
        // Both maps are emptied under the lock first, so a Forward arriving during shutdown finds
        // no outputs.
        lock (_sync) { inputs = _inputs.Values.ToList(); _inputs.Clear(); outputs = _outputs.Values.ToList(); _outputs.Clear(); }
        // Inputs are stopped before outputs, and each is awaited in turn.
        foreach (var rt in inputs) await rt.Rx.DisposeAsync();
        foreach (var rt in outputs) await DisposeOutputAsync(rt);
    }

    private sealed class InputRuntime
    {
        public required IDataReceiver Rx { get; init; }
        // Swapped on reload when only fields that don't need a restart (e.g. Slot) change.
        public required volatile DataChannelInputDoc Doc;
    }

    // Doc is volatile so a reload can swap it without rebuilding the runtime (which would drop connected TCP clients).
    // A Slot of -1 matches every slot in Forward.
    private sealed class OutputRuntime
    {
        public required volatile DataChannelOutputDoc Doc;
        public long Sent;
        // Exactly one of Sender/Server is set, chosen by Doc.Kind at creation time.
        public IDataSender? Sender { get; init; }
        public TcpServerReceiver? Server { get; init; }

        public string State => Sender?.State ?? Server?.State ?? "Disabled";
        public IReadOnlyList<DataReceiverClient> Clients => Server?.Clients ?? Array.Empty<DataReceiverClient>();

        // Reports success, so Forward counts only messages that were sent.
        public bool Send(string text) => Sender?.Send(text) ?? Server?.TrySend(text) ?? false;
    }
}

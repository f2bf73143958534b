/*
 * Keeps per-encoder and per-decoder event-data endpoint sets, for both audio and video, in step
 * with the docs stored in the database. StartAsync subscribes to the decoder event callbacks and
 * then reconciles. Each reconcile rebuilds the four maps under one lock, collects the sets whose
 * docs are gone, and disposes them after the lock is released. On the encoder side, text arriving
 * on an input is sent into the encoder as kind-3 data on that input's slot; on the decoder side,
 * kind-3 payloads are decoded as UTF-8 and forwarded to that decoder's outputs. Status queries
 * read the running set, or else list each configured entry as "Disabled".
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;

namespace Airlock.Control;

/// <summary>A configured event-data input.</summary>
public class DataChannelInputDoc
{
    public string Id { get; set; } = "";
    public int    Slot { get; set; }
    public string Kind { get; set; } = "tcpServer";
    /// <summary>Listen port.</summary>
    public int    Port { get; set; }
    /// <summary>Local address to bind to.</summary>
    public string BindAddress { get; set; } = "";
    public string Framing { get; set; } = "raw";
    public bool   Enabled { get; set; } = true;
}

/// <summary>A configured event-data output.</summary>
public class DataChannelOutputDoc
{
    public string Id { get; set; } = "";
    public int    Slot { get; set; } = -1;
    public string Kind { get; set; } = "udpEndpoint";
    public string Host { get; set; } = "";
    public int    Port { get; set; }
    public bool   AppendNewline { get; set; } = true;
    public bool   Enabled { get; set; } = true;
}

/// <summary>Live status of one configured event-data input.</summary>
public record DataChannelInputStatus(string Id, int Slot, string Kind, int Port, string Framing, bool Enabled, string State,
    int BoundPort, IReadOnlyList<DataReceiverClient> Clients, long MessagesReceived, long OversizeDropped, string LastError,
    string BindAddress = "");

/// <summary>Hosted service managing the event-data endpoints of every encoder and decoder, reconciled against
/// the DB whenever parameters are saved.</summary>
public sealed class DataChannelEndpointService : IHostedService
{
    private readonly Db                   _db;
    private readonly Serilog.ILogger    _log;
    private readonly AudioEncodeService  _audioEncode;
    private readonly AudioDecodeService  _audioDecode;
    private readonly EncodeService           _videoEncode;
    private readonly VideoDecodeService      _videoDecode;
    private readonly DataReceiverManager  _receivers;
    /// <summary>
    /// Guards the four endpoint maps. Reconcile, StopAsync, both event handlers and the status
    /// lookups all take it, but none of them disposes or forwards while holding it.
    /// </summary>
    private readonly object               _sync = new();

    public DataChannelEndpointService(Db db, AudioEncodeService audioEncode, AudioDecodeService audioDecode,
        EncodeService videoEncode, VideoDecodeService videoDecode, DataReceiverManager receivers, Serilog.ILogger log)
    {
        _db = db; _audioEncode = audioEncode; _audioDecode = audioDecode; _videoEncode = videoEncode; _videoDecode = videoDecode; _receivers = receivers; _log = log;
        // This default lets decoder sets call the delegate without a null check until a caller
        // assigns a real one.
        SuppressOutputs = () => false;
    }

    /// <summary>Whether decoder data outputs are suppressed; passed on to each decoder's endpoints.</summary>
    public Func<bool> SuppressOutputs { get; set; }

    // Keyed by encoder/decoder doc id.
    private readonly Dictionary<int, DataChannelEndpoints> _encoders = new();
    /// <summary>
    /// Encoder maps hold sets that only use inputs, and decoder maps hold sets that only use
    /// outputs.
    /// </summary>
    private readonly Dictionary<int, DataChannelEndpoints> _decoders = new();
    private readonly Dictionary<int, DataChannelEndpoints> _videoEncoders = new();
    private readonly Dictionary<int, DataChannelEndpoints> _videoDecoders = new();

    public Task StartAsync(CancellationToken ct)
    {
        // Subscribing before Reconcile means an event can arrive before its set exists; it then
        // finds no map entry and is dropped.
        _audioDecode.DataEventReceived += OnDecoderEvent;
        _videoDecode.DataEventReceived += OnVideoDecoderEvent;
        Reconcile();
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken ct)
    {
        // Unsubscribing first stops new events from reaching sets that are about to be disposed.
        _audioDecode.DataEventReceived -= OnDecoderEvent;
        _videoDecode.DataEventReceived -= OnVideoDecoderEvent;
        List<DataChannelEndpoints> all;
        lock (_sync)
        {
            // The sets are copied and the maps cleared under the lock, but disposal is awaited
            // outside it, so handlers and status calls are not blocked while endpoints close.
            all = new List<DataChannelEndpoints>(_encoders.Values);
            all.AddRange(_decoders.Values);
            all.AddRange(_videoEncoders.Values);
            all.AddRange(_videoDecoders.Values);
            _encoders.Clear(); _decoders.Clear();
            _videoEncoders.Clear(); _videoDecoders.Clear();
        }
        foreach (var d in all) await d.DisposeAsync();
    }

    /// <summary>Diff the encoder/decoder docs' configured inputs/outputs against the running endpoints.</summary>
    public void Reconcile()
    {
        // Sets removed from the maps are collected here and disposed only after the lock is
        // released.
        var stop = new List<DataChannelEndpoints>();
        lock (_sync)
        {
            ReconcileEncoders(stop);
            ReconcileDecoders(stop);
            ReconcileVideoEncoders(stop);
            ReconcileVideoDecoders(stop);
        }
        // Disposal is started but not awaited, so Reconcile returns before the removed endpoints
        // have finished closing.
        foreach (var d in stop) _ = d.DisposeAsync().AsTask();
    }

    private void ReconcileEncoders(List<DataChannelEndpoints> stop)
    {
        var docs = _db.AudioEncoders.FindAll().ToDictionary(d => d.Id);
        // The keys are copied with ToList so entries can be removed from the map while looping.
        foreach (var id in _encoders.Keys.ToList())
        {
            if (!docs.ContainsKey(id)) { stop.Add(_encoders[id]); _encoders.Remove(id); }
        }

        foreach (var (id, doc) in docs)
        {
            // A disabled doc keeps its set, which reconciles to zero inputs. The set itself is
            // dropped only when the doc leaves the database. For example, disabling encoder 5
            // closes its inputs, but _encoders[5] stays.
            var inputs = doc.Enabled ? doc.DataInputs : new List<DataChannelInputDoc>();
            // No set is created for a doc that has nothing to run and has no existing set.
            if (inputs.Count == 0 && !_encoders.ContainsKey(id)) continue;
            if (!_encoders.TryGetValue(id, out var dce))
            {
                // Encoder-side sets get MaxMessageBytes of 200; decoder-side sets keep the class
                // default.
                dce = new DataChannelEndpoints($"audio-encoder {id}", _log){ MaxMessageBytes = 200 };
                // The handler captures this encoder's id. It UTF-8 encodes the text and sends it
                // as kind 3, the same kind the decoder handlers filter for, with the input's slot
                // cast to byte.
                dce.InputReceived += (slot, text, _) => { _audioEncode.SendData(id, 3, (byte)slot, System.Text.Encoding.UTF8.GetBytes(text)); };
                _encoders[id] = dce;
            }
            dce.ReconcileInputs(inputs);
        }
    }

    private void ReconcileDecoders(List<DataChannelEndpoints> stop)
    {
        var docs = _db.AudioDecoders.FindAll().ToDictionary(d => d.Id);
        foreach (var id in _decoders.Keys.ToList())
        {
            if (!docs.ContainsKey(id)) { stop.Add(_decoders[id]); _decoders.Remove(id); }
        }

        foreach (var (id, doc) in docs)
        {
            var outputs = doc.Enabled ? doc.DataOutputs : new List<DataChannelOutputDoc>();
            if (outputs.Count == 0 && !_decoders.ContainsKey(id)) continue;
            if (!_decoders.TryGetValue(id, out var dce))
            {
                // The lambda reads the service's SuppressOutputs property on every call, so
                // assigning a new delegate after the set exists still takes effect.
                dce = new DataChannelEndpoints($"audio-decoder {id}", _log){ SuppressOutputs = () => SuppressOutputs() };
                _decoders[id] = dce;
            }
            dce.ReconcileOutputs(outputs);
        }
    }

    /// <summary>Forwards a host decoder's event data to its configured output slot.</summary>
    private void OnDecoderEvent(int decoderId, byte kind, byte slot, uint audioTs, byte[] payload)
    {
        if (kind != 3) return; // event-data only
        DataChannelEndpoints dce;
        // Only the lookup is locked. Forward runs outside _sync, and the ?. skips decoders that
        // have no set.
        lock (_sync) _decoders.TryGetValue(decoderId, out dce);
        dce?.Forward(slot, Encoding.UTF8.GetString(payload));
    }

    private void ReconcileVideoEncoders(List<DataChannelEndpoints> stop)
    {
        var docs = _db.VideoEncoders.FindAll().ToDictionary(d => d.Id);
        foreach (var id in _videoEncoders.Keys.ToList())
        {
            if (!docs.ContainsKey(id)) { stop.Add(_videoEncoders[id]); _videoEncoders.Remove(id); }
        }

        foreach (var (id, doc) in docs)
        {
            // Enabled iff the doc is enabled and has its data channel on.
            bool dataEnabled = doc.Enabled && doc.Config?.DataChannelEnabled == true;
            // If Config is null, dataEnabled is false and the inputs are treated as empty.
            var inputs = dataEnabled ? doc.DataInputs : new List<DataChannelInputDoc>();
            if (inputs.Count == 0 && !_videoEncoders.ContainsKey(id)) continue;
            if (!_videoEncoders.TryGetValue(id, out var dce))
            {
                dce = new DataChannelEndpoints($"video-encoder {id}", _log){ MaxMessageBytes = 200 };
                dce.InputReceived += (slot, text, _) => { _videoEncode.SendData(id, 3, (byte)slot, Encoding.UTF8.GetBytes(text)); };
                _videoEncoders[id] = dce;
            }
            dce.ReconcileInputs(inputs);
        }
    }

    private void ReconcileVideoDecoders(List<DataChannelEndpoints> stop)
    {
        var docs = _db.VideoDecoders.FindAll().ToDictionary(d => d.Id);
        foreach (var id in _videoDecoders.Keys.ToList())
        {
            if (!docs.ContainsKey(id)) { stop.Add(_videoDecoders[id]); _videoDecoders.Remove(id); }
        }

        foreach (var (id, doc) in docs)
        {
            // Video decoders check Config.DataChannel, while video encoders check
            // Config.DataChannelEnabled. A null Config yields empty outputs here too.
            var outputs = doc.Enabled && doc.Config?.DataChannel == true ? doc.DataOutputs : new List<DataChannelOutputDoc>();
            if (outputs.Count == 0 && !_videoDecoders.ContainsKey(id)) continue;
            if (!_videoDecoders.TryGetValue(id, out var dce))
            {
                dce = new DataChannelEndpoints($"video-decoder {id}", _log){ SuppressOutputs = () => SuppressOutputs() };
                _videoDecoders[id] = dce;
            }
            dce.ReconcileOutputs(outputs);
        }
    }

    private void OnVideoDecoderEvent(int decoderId, byte kind, byte slot, byte[] payload)
    {
        if (kind != 3) return;
        // Every kind-3 video decoder payload is also injected into the receiver manager, whether
        // or not a set exists. Its source name is built from the id and slot, so decoder 7, slot 2
        // gives "vdecoder7/2".
        _receivers.InjectDecoderData(decoderId,
            string.Concat("vdecoder", decoderId.ToString(), "/", slot.ToString()), payload, payload.Length, "videoDecoder");
        DataChannelEndpoints dce;
        lock (_sync) _videoDecoders.TryGetValue(decoderId, out dce);
        // Forwarding to the decoder's own outputs happens after the injection and outside the
        // lock, just as in the audio path.
        dce?.Forward(slot, Encoding.UTF8.GetString(payload));
    }

    /// <summary>Live status of a video encoder's configured event data inputs (empty if not running).</summary>
    public IReadOnlyList<DataChannelInputStatus> VideoEncoderInputStatuses(VideoEncoderDoc doc)
    {
        DataChannelEndpoints dce;
        lock (_sync) _videoEncoders.TryGetValue(doc.Id, out dce);
        // With no running set, every configured input is listed with state "Disabled", bound port
        // 0, no clients, zero counters and a null error, so the list is as long as doc.DataInputs.
        return dce?.InputStatuses(doc.DataInputs)
            ?? doc.DataInputs.Select(d =>
                new DataChannelInputStatus(d.Id, d.Slot, d.Kind, d.Port, d.Framing, d.Enabled, "Disabled",
                    0, Array.Empty<DataReceiverClient>(), 0, 0, null)).ToList();
    }

    /// <summary>Live status of a video decoder's configured event data outputs (empty if not running).</summary>
    public IReadOnlyList<DataChannelOutputStatus> VideoDecoderOutputStatuses(VideoDecoderDoc doc)
    {
        DataChannelEndpoints dce;
        lock (_sync) _videoDecoders.TryGetValue(doc.Id, out dce);
        // The fallback mirrors the input case: each configured output is reported as "Disabled"
        // with no clients and zero counters.
        return dce?.OutputStatuses(doc.DataOutputs)
            ?? doc.DataOutputs.Select(d =>
                new DataChannelOutputStatus(d.Id, d.Slot, d.Kind, d.Host, d.Port, d.AppendNewline, d.Enabled,
                    "Disabled", Array.Empty<DataReceiverClient>(), 0, 0)).ToList();
    }

    /// <summary>Live status of an encoder's configured event data inputs (empty if the encoder isn't running).</summary>
    public IReadOnlyList<DataChannelInputStatus> EncoderInputStatuses(AudioEncoderDoc doc)
    {
        DataChannelEndpoints dce;
        lock (_sync) _encoders.TryGetValue(doc.Id, out dce);
        // This is the same lookup and fallback as the video encoder status, read from _encoders.
        return dce?.InputStatuses(doc.DataInputs)
            ?? doc.DataInputs.Select(d =>
                new DataChannelInputStatus(d.Id, d.Slot, d.Kind, d.Port, d.Framing, d.Enabled, "Disabled",
                    0, Array.Empty<DataReceiverClient>(), 0, 0, null)).ToList();
    }

    /// <summary>Live status of a decoder's configured event data outputs (empty if the decoder isn't running).</summary>
    public IReadOnlyList<DataChannelOutputStatus> DecoderOutputStatuses(AudioDecoderDoc doc)
    {
        DataChannelEndpoints dce;
        lock (_sync) _decoders.TryGetValue(doc.Id, out dce);
        // This is the same lookup and fallback as the video decoder status, read from _decoders.
        return dce?.OutputStatuses(doc.DataOutputs)
            ?? doc.DataOutputs.Select(d =>
                new DataChannelOutputStatus(d.Id, d.Slot, d.Kind, d.Host, d.Port, d.AppendNewline, d.Enabled,
                    "Disabled", Array.Empty<DataReceiverClient>(), 0, 0)).ToList();
    }
}

/*
 * Passes data-receiver bind validation, reload requests and the DataReceived event straight
 * through to the DataReceiverManager it is given, so callers never touch that manager directly. It
 * also keeps the database, the audio and video encode and decode services, and one table of pump
 * or capture slots per transport: UDP, UDP multicast, RTP, RTP multicast, TCP, HTTP and HTTP
 * capture.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Airlock.Decode;
using Airlock.Encode;
using Airlock.Engine;
using Serilog;

namespace Airlock.Control;

public sealed class DataChannelEndpointService
{
    private readonly Db _database;
    private readonly AudioEncodeService _audioEncode;
    private readonly AudioDecodeService _audioDecode;
    private readonly EncodeService _encode;
    private readonly VideoDecodeService _videoDecode;
    private readonly DataReceiverManager _receivers;
    private readonly ILogger _log;

    /// <summary>
    /// Keys compare with OrdinalIgnoreCase, so "Ch1" and "ch1" find the same slot list in this and
    /// every sibling table.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<PumpSlot>> _udpSlots = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, List<PumpSlot>> _udpMulticastSlots = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, List<PumpSlot>> _rtpSlots = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, List<PumpSlot>> _rtpMulticastSlots = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, List<PumpSlot>> _tcpSlots = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, List<PumpSlot>> _httpSlots = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, List<CaptureSlot>> _httpCaptureSlots = new(StringComparer.OrdinalIgnoreCase);

    public DataChannelEndpointService(Db database, AudioEncodeService audioEncode, AudioDecodeService audioDecode, EncodeService encode, VideoDecodeService videoDecode, DataReceiverManager receivers, ILogger log)
    {
        _database = database;
        _audioEncode = audioEncode;
        _audioDecode = audioDecode;
        _encode = encode;
        _videoDecode = videoDecode;
        _receivers = receivers;
        _log = log;
    }

    /// <summary>
    /// The result is whatever DataReceiverManager.ValidateBind returns for these four values,
    /// unchanged.
    /// </summary>
    public string? ValidateReceiverBind(int id, DataEncoding encoding, string? protocol, int port) => _receivers.ValidateBind(id, encoding, protocol, port);

    public void ReloadReceiverBinds() => _receivers.Reload();

    /// <summary>
    /// The custom accessors store subscriptions on the manager's own DataReceived event, so
    /// handlers added here are raised by the manager, and removing one needs the same delegate
    /// instance that was added.
    /// </summary>
    public event Action<string, string, string>? DataReceived
    {
        add => _receivers.DataReceived += value;
        remove => _receivers.DataReceived -= value;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Airlock.Lwrp;
using Airlock.Streaming.Rtp;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Airlock.Control;

/// <summary>
/// What the audio decoders' RTP data channels carry, taken to its destinations: event data
/// (kind 3) goes to the <c>rtpDecoder</c> data receivers bound to the decoder; GPIO state
/// (kinds 1 level / 2 pulse, one pin bit per source pin in the first payload byte) drives the
/// LWRP GPOs of the decoder's <see cref="DataGpoMappingDoc"/>s. In the other direction it carries
/// an LWRP device's GPI state up the data stream of each audio encoder with a
/// <see cref="DataGpioMappingDoc"/> for that device, and route text up an encoder's data stream.
/// </summary>
public sealed class RtpDataCarriageService : IHostedService
{
    private readonly Db _db;
    private readonly LwrpDeviceManager _devices;
    private readonly AudioEncodeService _audioEncode;
    private readonly AudioDecodeService _audioDecode;
    private readonly DataReceiverManager _receivers;
    private readonly LwrpGpoDriver _gpo;
    private readonly ILogger _log;
    private readonly object _sync = new();
    /// <summary>Last source level per mapping id, so level mappings write on change and pulse mappings fire on a rise.</summary>
    private readonly Dictionary<string, bool> _lastLevel = new();

    public RtpDataCarriageService(Db db, LwrpDeviceManager devices, AudioEncodeService audioEncode, AudioDecodeService audioDecode,
        DataReceiverManager receivers, LwrpGpoDriver gpo, ILogger log)
    {
        _db = db; _devices = devices; _audioEncode = audioEncode; _audioDecode = audioDecode; _receivers = receivers; _gpo = gpo; _log = log;
    }

    public Task StartAsync(CancellationToken ct)
    {
        _audioDecode.DataEventReceived += OnDecoderEvent;
        _devices.IndicationReceived += OnIndication;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct)
    {
        _audioDecode.DataEventReceived -= OnDecoderEvent;
        _devices.IndicationReceived -= OnIndication;
        return Task.CompletedTask;
    }

    /// <summary>Sends text up an audio encoder's RTP data stream as event data (encoderId, streamId, text).</summary>
    public bool SendToEncoder(int encoderId, byte streamId, string text) =>
        _audioEncode.SendData(encoderId, RtpDataChannel.KindData, streamId, Encoding.UTF8.GetBytes(text));

    /// <summary>A device's GPI levels go to every enabled audio encoder mapping that device, on the mapping's slot.</summary>
    private void OnIndication(string deviceId, GpioLine ind)
    {
        if (ind.Kind != GpioKind.Gpi) return;
        var levels = new[] { ind.State.Settled.Levels };
        foreach (var enc in _db.AudioEncoders.Find(e => e.Enabled))
        {
            foreach (var m in enc.DataGpio.Where(m => m.DeviceId == deviceId))
                _audioEncode.SendData(enc.Id, RtpDataChannel.KindGpioLevel, (byte)m.Slot, levels);
        }
    }

    private void OnDecoderEvent(int decoderId, byte kind, byte slot, uint audioTs, byte[] payload)
    {
        if (kind == RtpDataChannel.KindData)
        {
            _receivers.InjectDecoderData(decoderId, $"adecoder{decoderId}/{slot}", payload, payload.Length, "rtpDecoder");
            return;
        }
        if (kind is not (RtpDataChannel.KindGpioLevel or RtpDataChannel.KindGpioPulse) || payload.Length == 0) return;
        var mappings = _db.AudioDecoders.FindById(decoderId)?.DataGpo;
        if (mappings == null) return;
        foreach (var m in mappings.Where(m => m.Slot == slot))
        {
            var high = ((payload[0] >> m.SrcPin) & 1) != 0;
            bool changed, rose;
            lock (_sync)
            {
                var had = _lastLevel.TryGetValue(m.Id, out var last);
                // A pulse event is a rise by itself; a level event rises only from low.
                rose = high && (kind == RtpDataChannel.KindGpioPulse || !had || !last);
                changed = !had || last != high;
                _lastLevel[m.Id] = kind == RtpDataChannel.KindGpioPulse ? false : high;
            }
            if (m.Mode == "pulse")
            {
                if (rose) _ = PulseAsync(m);
            }
            else if (changed)
            {
                _gpo.SetDataLevel(m.DeviceId, m.Port, m.PinIndex, high);
            }
        }
    }

    private async Task PulseAsync(DataGpoMappingDoc m)
    {
        _gpo.SetDataLevel(m.DeviceId, m.Port, m.PinIndex, true);
        await Task.Delay(Math.Max(10, m.PulseMs)).ConfigureAwait(false);
        _gpo.SetDataLevel(m.DeviceId, m.Port, m.PinIndex, false);
    }
}

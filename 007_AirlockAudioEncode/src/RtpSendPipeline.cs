using System.Collections.Generic;
using System.Linq;
using Airlock.Streaming;
using Airlock.Streaming.Rtp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Airlock.AudioEncode;

/// <summary>
/// The RTP egress of one encoder: per enabled RTP output a resampling feed (float at the source
/// rate → 16-bit at the codec rate), a codec frame encoder, an <see cref="RtpPackager"/> and its
/// sinks — the primary UDP leg (plus the ST 2022-7 secondary), optional SMPTE 2022-1 FEC on
/// port+2/+4 and the codec-data side channel on port+6. Suppression holds every socket silent
/// while encoding carries on, so the media clock stays continuous.
/// </summary>
public sealed class RtpSendPipeline : IDisposable
{
    private const int FecColumns = 5, FecRows = 5;

    /// <summary>
    /// Per-output state. Each stream resamples and encodes the shared block on its own.
    /// </summary>
    private sealed class Stream
    {
        public required RtpOutputConfig Config;
        public required BufferedWaveProvider Buffer;
        public required IWaveProvider Pcm16;
        public required RtpPackager Packager;
        /// <summary>
        /// Output bytes per input frame. Example: a 48 kHz stereo source to a 44.1 kHz MP3 is
        /// 0.91875 × 2 × 2 = 3.675 bytes.
        /// </summary>
        public required double BytesPerSourceFrame;
        public required List<RtpSender> Senders;
        public RtpDataChannelSender? Data;
        /// <summary>
        /// Fractional bytes carried between pumps, so the long-run output rate stays exact.
        /// </summary>
        public double ByteCarry;
        public byte[] Bytes = Array.Empty<byte>();
        public string? LastError;
    }

    private readonly List<Stream> _streams = new();
    private readonly Action<string> _log;
    private readonly long _startMs = Environment.TickCount64;
    private bool _suppressed;

    public RtpSendPipeline(AudioEncoderConfig config, int srcRate, int encChannels, bool suppressed, Action<string> log)
    {
        _log = log;
        _suppressed = suppressed;
        for (var i = 0; i < config.Rtp.Count; i++)
        {
            var o = config.Rtp[i];
            if (!o.Enabled) continue;
            IRtpFrameEncoder encoder;
            IRtpPayloadFormat format;
            // Any codec other than aac or mp3 takes the Opus branch.
            switch (o.Codec)
            {
                case "aac":
                    // This throws out of the constructor, and Program exits with 3.
                    if (!Streaming.Aac.AacProfiles.TryParse(o.Profile, out var prof))
                        throw new InvalidOperationException($"rtp[{i}]: unknown aac profile '{o.Profile}'");
                    encoder = new Streaming.Aac.AacRtpEncoder(prof, o.SampleRate, encChannels, o.BitrateKbps);
                    format = AacHbrPayloadFormat.Instance;
                    break;
                case "mp3":
                    encoder = new Streaming.Mp3.Mp3RtpEncoder(o.SampleRate, encChannels, o.BitrateKbps);
                    format = MpaPayloadFormat.Instance;
                    break;
                default:
                    encoder = new Streaming.Opus.OpusRtpEncoder(encChannels, o.BitrateKbps, o.PtimeMs);
                    format = OpusPayloadFormat.Instance;
                    break;
            }
            // The rate comes from the encoder, not the config, because Opus ignores SampleRate.
            var rate = encoder.SampleRate;
            // A 10 s buffer that drops on overflow instead of throwing. With ReadFully off, Read
            // returns only buffered data and never pads with silence.
            var buffer = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(srcRate, encChannels))
            {
                BufferDuration = TimeSpan.FromSeconds(10),
                DiscardOnBufferOverflow = true,
                ReadFully = false,
            };
            ISampleProvider samples = buffer.ToSampleProvider();
            if (rate != srcRate)
                samples = new WdlResamplingSampleProvider(samples, rate);

            var packager = new RtpPackager(encoder, format, o.PayloadType, 1400);
            var senders = new List<RtpSender>();
            // An empty interface becomes null, which means the default route.
            var local = o.MulticastInterface.Length > 0 ? o.MulticastInterface : null;
            var legs = new List<RtpLegConfig> { new(o.Host, o.Port, local, o.Ttl) };
            if (o.SecondaryEnabled)
                legs.Add(new RtpLegConfig(o.SecondaryHost, o.SecondaryPort, null, o.Ttl));
            // The media sender is always Senders[0]. OutputStatuses depends on that.
            var media = new RtpSender(legs.ToArray()) { Suppressed = suppressed };
            senders.Add(media);
            packager.AddSink(media);
            // Any value other than "none" gets the column sender. Only "columnRow" adds the row
            // sender.
            if (o.Fec != "none")
            {
                var column = new RtpSender(new RtpLegConfig(o.Host, o.Port + Fec2022.ColumnPortOffset, local, o.Ttl)) { Suppressed = suppressed };
                senders.Add(column);
                RtpSender? row = null;
                if (o.Fec == "columnRow")
                {
                    row = new RtpSender(new RtpLegConfig(o.Host, o.Port + Fec2022.RowPortOffset, local, o.Ttl)) { Suppressed = suppressed };
                    senders.Add(row);
                }
                packager.AddSink(new FecEncoder(FecColumns, FecRows, row is not null, column, row));
            }
            RtpDataChannelSender? data = null;
            if (o.DataChannel)
            {
                var dataSender = new RtpSender(new RtpLegConfig(o.Host, o.Port + RtpDataChannel.PortOffset, local, o.Ttl)) { Suppressed = suppressed };
                senders.Add(dataSender);
                // The side channel shares the media stream's SSRC.
                data = new RtpDataChannelSender(packager.Ssrc);
                data.AddSink(dataSender);
            }
            _streams.Add(new Stream
            {
                Config = o,
                Buffer = buffer,
                Pcm16 = samples.ToWaveProvider16(),
                Packager = packager,
                BytesPerSourceFrame = (double)rate / srcRate * encChannels * 2,
                Senders = senders,
                Data = data,
            });
            _log($"rtp[{i}] '{o.Name}': {o.Codec} {o.BitrateKbps} kbps @ {rate} Hz pt{packager.PayloadType} → {o.Host}:{o.Port}"
                 + (o.SecondaryEnabled ? $" + {o.SecondaryHost}:{o.SecondaryPort}" : "")
                 + (o.Fec != "none" ? $", fec {o.Fec}" : "") + (o.DataChannel ? ", data channel" : ""));
        }
    }

    /// <summary>Takes one fan-out block (float32 bytes at the source rate) into every stream.</summary>
    public void Pump(byte[] pcm, int count, int frames, int blockAlign)
    {
        // Milliseconds since construction, the time base for data channel ticks.
        var nowMs = Environment.TickCount64 - _startMs;
        foreach (var s in _streams)
        {
            s.Buffer.AddSamples(pcm, 0, count);
            s.ByteCarry += frames * s.BytesPerSourceFrame;
            // Example: 1000 frames × 3.675 = 3675 bytes. With blockAlign 4 that takes 3672 and
            // carries 3.
            var take = (int)s.ByteCarry;
            take -= take % blockAlign;
            if (take > 0)
            {
                // The amount requested is subtracted, not the amount read, so a short read is not
                // asked for again.
                s.ByteCarry -= take;
                if (s.Bytes.Length < take) s.Bytes = new byte[take];
                var got = s.Pcm16.Read(s.Bytes, 0, take);
                // Trimmed to whole frames before being reinterpreted as 16-bit samples.
                got -= got % blockAlign;
                // A failure is recorded for status and does not stop the other streams or later
                // pumps.
                try
                {
                    s.Packager.Write(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(s.Bytes.AsSpan(0, got)));
                }
                catch (Exception e) { s.LastError = e.Message; }
            }
            // Ticks on every pump, even when no audio was taken this time.
            s.Data?.Tick(s.Packager.CurrentTimestamp, nowMs);
        }
    }

    /// <summary>A data record from the ring: queued on every stream's data channel, stamped with
    /// the stream's current media timestamp.</summary>
    public void InjectData(byte kind, byte slot, ReadOnlySpan<byte> payload)
    {
        foreach (var s in _streams)
        {
            if (s.Data is not { } data) continue;
            var ts = s.Packager.CurrentTimestamp;
            // A GPIO record with an empty payload is queued as plain data.
            if (kind == RtpDataChannel.KindGpioLevel && payload.Length > 0) data.QueueGpioLevel(slot, payload[0], ts);
            else if (kind == RtpDataChannel.KindGpioPulse && payload.Length > 0) data.QueueGpioPulse(slot, payload[0], ts);
            else data.QueueData(slot, payload, ts);
        }
    }

    public void SetSuppressed(bool suppress)
    {
        // Only the sockets go quiet. Packagers keep encoding, so timestamps stay continuous when
        // suppression lifts.
        _suppressed = suppress;
        foreach (var s in _streams)
            foreach (var sender in s.Senders) sender.Suppressed = suppress;
    }

    /// <summary>One row per stream, from its primary leg's counters.</summary>
    public IEnumerable<OutputMonitoringStatus> OutputStatuses()
    {
        foreach (var s in _streams)
        {
            // Status comes from the media sender only. FEC and data legs are not reported.
            var legs = s.Senders[0].Status();
            // A pipeline-side error takes precedence over any leg error.
            var error = s.LastError ?? legs.Select(l => l.LastError).FirstOrDefault(e => e is not null);
            yield return new OutputMonitoringStatus
            {
                Kind = "rtp",
                Name = s.Config.Name.Length > 0 ? s.Config.Name : $"{s.Config.Host}:{s.Config.Port}",
                State = _suppressed ? "SUPPRESSED" : legs[0].PacketsSent > 0 ? "Sending" : "Starting",
                Connected = !_suppressed && legs[0].PacketsSent > 0,
                BitrateKbps = s.Config.BitrateKbps,
                LastError = error,
            };
        }
    }

    public void Dispose()
    {
        foreach (var s in _streams)
        {
            // Each packager is disposed before the senders it feeds.
            s.Packager.Dispose();
            foreach (var sender in s.Senders) sender.Dispose();
        }
    }
}

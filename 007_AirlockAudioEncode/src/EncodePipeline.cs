/*
 * Reads audio blocks from a shared encode ring, runs each block through one processing chain, and
 * fans the processed audio out to RTMP renditions, Icecast packagers, an HLS packager and an RTP
 * send pipeline. The constructor builds every feed from config up front. Each RTMP, Icecast and
 * HLS feed is a float buffer at the source rate, optionally resampled and then converted to
 * 16-bit, which its packager reads from. Run is the consumer loop: it drains control records
 * (processing params, suppression, cues, data) before frames, and FanOut pushes each processed
 * block into every buffer and tells each packager how many bytes its own rate yields. The
 * suppression flag is shared by Start, SetSuppressed, the status writer and the RTP pipeline, and
 * Dispose tears everything down while logging failures instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Airlock.Engine;
using Airlock.Streaming;
using Airlock.Streaming.Aac;
using Airlock.Streaming.Hls;
using Airlock.Streaming.Icecast;
using Airlock.Streaming.Opus;
using Airlock.Streaming.Rtmp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Airlock.AudioEncode;

/// <summary>
/// The whole encode path as one unit — ring reader → audio chain → fan-out to every
/// configured output (RTMP renditions, Icecast, HLS, RTP).
///
/// The whole audio chain runs regardless of suppression; suppression only holds the outputs
/// off (sockets down, HLS uploads skipped) and is initialised from config.suppressOutputs.
/// </summary>
public sealed class EncodePipeline : IDisposable
{
    /// <summary>One AAC rendition's feed: its own resampling chain and its RTMP packager.</summary>
    private sealed class RenditionFeed
    {
        public required int RenditionIndex;
        public required BufferedWaveProvider Buffer;
        public required RTMPPackager Packager;
        /// <summary>
        /// 16-bit output bytes this feed yields per source frame. For example, a 44100 Hz rendition
        /// from a 48000 Hz source in stereo gives 44100/48000 × 2 × 2 = 3.675.
        /// </summary>
        public required double BytesPerSourceFrame;
        /// <summary>
        /// Fractional bytes not yet handed to the packager. TakeAligned carries them from block to
        /// block so the long-run byte count matches the feed's rate.
        /// </summary>
        public double ByteCarry;
    }

    /// <summary>One Icecast packager's feed: its own resampling chain and its Icecast-only
    /// packager.</summary>
    private sealed class IcecastFeed
    {
        public required BufferedWaveProvider Buffer;
        public required IcecastPackager Packager;
        /// <summary>
        /// Same derivation as the rendition feed, using the packager's own sample rate.
        /// </summary>
        public required double BytesPerSourceFrame;
        public double ByteCarry;
    }

    /// <summary>The hls packager's feed: the packager owns the AAC ladder and the outputs.</summary>
    private sealed class HlsFeed
    {
        public required BufferedWaveProvider Buffer;
        public required HLSPackager Packager;
        /// <summary>
        /// Kept here as well as inside the packager so that suppression, status snapshots and
        /// disposal can reach each output.
        /// </summary>
        public required List<SuppressibleHlsOutput> Outputs;
        public required double BytesPerSourceFrame;
        public double ByteCarry;
    }

    /// <summary>
    /// Builds all feeds eagerly. Construction fails with InvalidOperationException on an unknown
    /// AAC profile or an unsupported HLS output kind, and new Uri fails on a malformed RTMP URL.
    /// </summary>
    public EncodePipeline(
        AudioEncoderConfig config,
        EncodeRing ring,
        Action<string> log,
        Streaming.StreamLogger streamLog,
        int encoderId = 0)
    {
        _config = config;
        _ring = ring;
        _log = log;
        _srcRate = config.SourceSampleRate;
        _srcChannels = config.SourceChannels;
        _encChannels = config.Channels;
        // The largest number of interleaved float32 frames one ring audio payload can hold, never
        // below 1. For example, a capacity of 32768 bytes in stereo gives 32768 / 8 = 4096 frames.
        // The scratch buffers are sized from this value so no block needs an allocation.
        _maxBlockFrames = Math.Max(1, ring.AudioCapacity / (4 * _srcChannels));
        _chain = new AudioChain(config, _maxBlockFrames);
        _suppressed = config.SuppressOutputs;
        _audio = new byte[ring.AudioCapacity];
        _encScratch = new float[_maxBlockFrames * _encChannels];
        // Sized for the wider of the source and encode layouts in float bytes, so FanOut's copy
        // fits whichever span it produced.
        _pcmScratch = new byte[_maxBlockFrames * Math.Max(_srcChannels, _encChannels) * sizeof(float)];

        // one feed per rendition that has at least one enabled rtmp output
        var socketId = 0;
        // Each distinct rendition index used by an enabled RTMP output, in ascending order.
        // socketId keeps counting across renditions, so socket ids are unique within the pipeline.
        foreach (var index in config.Rtmp.Where(o => o.Enabled).Select(o => o.Rendition).Distinct().OrderBy(i => i))
        {
            var r = config.Renditions[index];
            if (!AacProfiles.TryParse(r.Profile, out var prof))
                throw new InvalidOperationException($"renditions[{index}]: unknown profile '{r.Profile}'");
            var buffer = NewFeedBuffer();
            ISampleProvider samples = buffer.ToSampleProvider();
            // The resampler is inserted only when the rates differ. ToWaveProvider16 then turns
            // floats into 16-bit samples, which is why BytesPerSourceFrame counts 2 bytes per
            // sample.
            if (r.SampleRate != _srcRate)
                samples = new WdlResamplingSampleProvider(samples, r.SampleRate);
            var packager = new RTMPPackager($"rendition{index}", streamLog)
            {
                Id = index,
                Profile = AacProfiles.ProfileToFDKMode(prof),
                Bitrate = r.BitrateKbps * 1000,
            };
            packager.Init(samples.ToWaveProvider16());
            // Scans the full RTMP list so that CreateSocket receives the config index, which it
            // uses for the default name, rather than a position within the rendition.
            for (var i = 0; i < config.Rtmp.Count; i++)
            {
                var o = config.Rtmp[i];
                if (o.Enabled && o.Rendition == index)
                    packager.AddOutput(CreateSocket(o, i, socketId++, streamLog));
            }
            _feeds.Add(new RenditionFeed
            {
                RenditionIndex = index,
                Buffer = buffer,
                Packager = packager,
                BytesPerSourceFrame = (double)r.SampleRate / _srcRate * _encChannels * 2,
            });
            _log($"rendition {index}: {r.Profile} {r.BitrateKbps} kbps @ {r.SampleRate} Hz → {packager.RTMPSockets.Length} rtmp output(s)"
                 + (r.SampleRate == _srcRate ? "" : $" (resampled from {_srcRate} Hz)"));
        }

        // BuildIcecast has already grouped the outputs into packagers. Each packager gets its own
        // buffer and resampling chain at its SampleRate.
        if (config.Icecast.Any(o => o.Enabled))
        {
            foreach (var packager in BuildIcecast(config, streamLog))
            {
                var rate = packager.SampleRate;
                var buffer = NewFeedBuffer();
                ISampleProvider samples = buffer.ToSampleProvider();
                if (rate != _srcRate)
                    samples = new WdlResamplingSampleProvider(samples, rate);
                packager.Init(samples.ToWaveProvider16());
                _ice.Add(new IcecastFeed
                {
                    Buffer = buffer,
                    Packager = packager,
                    BytesPerSourceFrame = (double)rate / _srcRate * _encChannels * 2,
                });
                _log($"icecast: {packager.Name} ({packager.BitrateKbps} kbps @ {rate} Hz) → {packager.IcecastSockets.Length} icecast output(s)"
                     + (rate == _srcRate ? "" : $" (resampled from {_srcRate} Hz)"));
            }
        }

        // HLS is built only when it is enabled and at least one of its outputs is enabled.
        if (config.Hls.Enabled && config.Hls.Outputs.Any(o => o.Enabled))
        {
            var (packager, outputs) = BuildHls(config, encoderId, streamLog);
            foreach (var output in outputs)
            {
                // Each output is initialised before the packager takes it.
                output.Init();
                packager.AddOutput(output);
            }
            // The whole HLS ladder is fed at the first rendition's sample rate, so HLS needs at
            // least one rendition configured.
            var rate = config.Renditions[0].SampleRate;
            var buffer = NewFeedBuffer();
            ISampleProvider samples = buffer.ToSampleProvider();
            if (rate != _srcRate)
                samples = new WdlResamplingSampleProvider(samples, rate);
            packager.Init(samples.ToWaveProvider16());
            _hls = new HlsFeed
            {
                Buffer = buffer,
                Packager = packager,
                Outputs = outputs,
                BytesPerSourceFrame = (double)rate / _srcRate * _encChannels * 2,
            };
            _log($"hls: {packager.Encoders.Length}-rendition ladder ({config.Hls.Container}) @ {rate} Hz"
                 + (rate == _srcRate ? "" : $" (resampled from {_srcRate} Hz)")
                 + $", {config.Hls.SegmentSeconds} s segments × {config.Hls.WindowSegments} window → "
                 + $"{outputs.Count} output(s): {string.Join(", ", outputs.Select(o => o.Inner.GetType().Name + " '" + o.Name + "'"))}");
        }

        // The RTP pipeline receives raw source-rate PCM in Pump and does its own conversion. It
        // starts with the current suppression state.
        if (config.Rtp.Any(o => o.Enabled))
            _rtp = new RtpSendPipeline(config, _srcRate, _encChannels, _suppressed, _log);
    }
    private readonly AudioEncoderConfig _config;
    private readonly EncodeRing _ring;
    private readonly Action<string> _log;
    private readonly int _srcRate, _srcChannels, _encChannels, _maxBlockFrames;
    private readonly AudioChain _chain;
    private readonly List<RenditionFeed> _feeds = [];
    private readonly List<IcecastFeed> _ice = [];
    private readonly HlsFeed? _hls;
    private readonly RtpSendPipeline? _rtp;
    /// <summary>
    /// Receives each frame's audio payload, which is reinterpreted in place as floats in Run.
    /// </summary>
    private readonly byte[] _audio;
    /// <summary>
    /// Written only when the source and encode channel counts differ.
    /// </summary>
    private readonly float[] _encScratch;
    private readonly byte[] _pcmScratch;
    /// <summary>
    /// Only audio is consumed here, so an empty video buffer is passed to the ring read.
    /// </summary>
    private readonly byte[] _video = Array.Empty<byte>();
    /// <summary>
    /// Holds one control record at a time, up to 256 bytes.
    /// </summary>
    private readonly byte[] _ctrl = new byte[256];
    private bool _suppressed;
    /// <summary>
    /// Volatile, so a status read on another thread sees the latest CueStatus reference.
    /// </summary>
    private volatile CueStatus? _lastCue;

    /// <summary>Outputs are currently suppressed — sockets/uploads held off, the audio chain
    /// stays warm.</summary>
    public bool Suppressed => _suppressed;

    /// <summary>The audio chain applies the watermark.</summary>
    public bool Watermarked => _chain.Watermarked;

    /// <summary>The audio processing chain every block runs through before fan-out.</summary>
    public AudioChain Chain => _chain;
    private Airlock.Streaming.Rtmp.RTMPSocket CreateSocket(RtmpOutputConfig o, int outputIndex, int socketId, Streaming.StreamLogger streamLog)
    {
        var u = new Uri(o.Url);
        if (u.Scheme == "rtmps")
            _log($"rtmp[{outputIndex}] '{o.Name}': rtmps requested but the RTMP client is plaintext TCP — connecting without TLS");
        return new RTMPSocket(streamLog)
        {
            Id = socketId,
            Name = string.IsNullOrEmpty(o.Name) ? $"rtmp{outputIndex}" : o.Name,
            Host = u.Host,
            Port = u.Port > 0 ? u.Port : 1935,
            PublishPath = u.AbsolutePath.Trim('/'),
            StreamName = o.StreamKey,
            Username = string.IsNullOrEmpty(o.Username) ? null : o.Username,
            Password = string.IsNullOrEmpty(o.Password) ? null : o.Password,
        };
    }

    /// <summary>A float32 buffer at the source rate in the encode channel count — the input of
    /// one output's resampling chain.</summary>
    private BufferedWaveProvider NewFeedBuffer() => new(WaveFormat.CreateIeeeFloatWaveFormat(_srcRate, _encChannels))
    {
        BufferDuration = TimeSpan.FromSeconds(10),
        DiscardOnBufferOverflow = true,
        ReadFully = false, // Read()s past the tail return 0 instead of zero-padding
    };

    /// <summary>Starts the outputs. The HLS packager always plays; while suppressed the RTMP
    /// and Icecast packagers are left stopped.</summary>
    public void Start()
    {
        // HLS plays even while suppressed, because its outputs skip uploads themselves and the
        // segmenter keeps running.
        _hls?.Packager.Play();
        if (_suppressed)
        {
            _log("outputs start SUPPRESSED (config.suppressOutputs) — sockets stay down, hls uploads skipped, until unsuppressed");
            // The early return leaves the RTMP and Icecast packagers unplayed.
            // SetSuppressed(false) later sees Enabled as false and plays them.
            return;
        }
        foreach (var feed in _feeds) feed.Packager.Play();
        foreach (var feed in _ice) feed.Packager.Play();
    }

    /// <summary>Suppresses or resumes the outputs. On suppress all RTMP/Icecast sockets are
    /// disconnected; on unsuppress they reconnect, or a packager that never started gets its
    /// first Play. HLS outputs skip uploads while suppressed.</summary>
    public void SetSuppressed(bool suppress)
    {
        // A no-op when the state is unchanged, so repeated suppress records cause no reconnect
        // churn.
        if (suppress == _suppressed) return;
        _suppressed = suppress;
        foreach (var feed in _feeds)
        {
            if (suppress)
            {
                // Only the sockets go down. FanOut does not check suppression, so the packagers
                // keep being handed audio.
                foreach (var socket in feed.Packager.RTMPSockets) socket.Disconnect(false, 10);
            }
            else if (!feed.Packager.Enabled)
            {
                // A packager whose Enabled is false gets Play instead of having its sockets
                // connected.
                feed.Packager.Play();
            }
            else
            {
                foreach (var socket in feed.Packager.RTMPSockets) socket.Connect();
            }
        }
        foreach (var feed in _ice)
        {
            if (suppress)
            {
                foreach (var socket in feed.Packager.IcecastSockets) socket.Disconnect(false, 5);
            }
            else if (!feed.Packager.Enabled)
            {
                feed.Packager.Play();
            }
            else
            {
                foreach (var socket in feed.Packager.IcecastSockets) socket.Connect();
            }
        }
        if (_hls is { } hls)
        {
            // Outputs are unsuppressed before the master playlist refresh on the next line, so the
            // refresh happens while uploads are allowed again.
            foreach (var output in hls.Outputs) output.SetSuppressed(suppress);
            if (!suppress) hls.Packager.RefreshMasterPlaylist();
        }
        // RTP follows the same flag.
        _rtp?.SetSuppressed(suppress);
        _log(suppress
            ? "outputs SUPPRESSED — all rtmp/icecast sockets disconnected, hls uploads skipped (segmenter stays warm)"
            : "outputs unsuppressed — reconnecting rtmp/icecast sockets, hls uploads resumed");
    }

    /// <summary>Live per-output snapshots, in order: rtmp sockets per rendition, icecast
    /// sockets, hls outputs, then rtp outputs.</summary>
    public List<OutputMonitoringStatus> OutputStatuses()
    {
        var list = new List<OutputMonitoringStatus>();
        foreach (var feed in _feeds)
            foreach (var socket in feed.Packager.RTMPSockets) list.Add(socket.ToMonitoringStatus());
        foreach (var feed in _ice)
            foreach (var socket in feed.Packager.IcecastSockets) list.Add(socket.ToMonitoringStatus());
        if (_hls is { } hls)
            foreach (var output in hls.Outputs) list.Add(output.ToMonitoringStatus());
        if (_rtp is { } rtp) list.AddRange(rtp.OutputStatuses());
        return list;
    }
    /// <summary>
    /// The ring consumer loop. Per iteration: apply control and data records, run every new
    /// frame through the audio chain and fan it out to the outputs, publish the heartbeat and
    /// loudness stats, and write the status about once a second. Returns when a stop is
    /// requested or the parent process is gone.
    /// </summary>
    public int Run(int parentPid, Func<bool> stopRequested, StatusWriter? status)
    {
        // Frame cursor advanced by TryReadFrame. The heartbeat reports one below it.
        var lastVideoSeq = 0L;
        long frames = 0, audioDrops = 0;
        long lastFrames = 0;
        // Cursor advanced by TryReadControl for control records.
        long lastAudioSeq = 0;
        var loop = Stopwatch.StartNew();
        var stats = Stopwatch.StartNew();
        // A running status is written before the first iteration, so one exists even before the
        // first one-second tick.
        WriteStatus(status, running: true);

        while (!stopRequested())
        {
            var busy = false;

            // control and data records
            while (_ring.TryReadControl(ref lastAudioSeq, _ctrl, out var ctrlLen))
            {
                var cspan = _ctrl.AsSpan(0, ctrlLen);
                // Parsers are tried in this order and the first match wins. A record that matches
                // none is dropped silently.
                if (EncodeAudioParamsRecord.TryParse(cspan, out var cfg))
                {
                    _chain.Configure(cfg);
                    _log($"audio-processing params applied: enabled={cfg.Enabled} gain={cfg.GainDb:0.0}dB eq={cfg.EqEnabled} comp={cfg.Compressor.Enabled}");
                }
                else if (EncodeSuppressRecord.TryParse(cspan, out var suppress))
                    SetSuppressed(suppress);
                else if (EncodeCueRecord.TryParse(cspan, out var cueAction, out var cueMs, out var cueScte35))
                    ApplyCue(cueAction, cueMs, cueScte35.Length);
                else if (EncodeDataRecord.TryParse(cspan, out var dataKind, out var dataKey, out var dataJson))
                    _rtp?.InjectData(dataKind, dataKey, dataJson);
            }

            // frames
            while (_ring.TryReadFrame(ref lastVideoSeq, _video, _audio, out var at, out var dropped))
            {
                frames++;
                audioDrops += dropped;
                busy = true;

                // Bounded by the header's sample count, by the frames the byte count can hold, and
                // by the scratch capacity. For example, a header of 1024 samples with 6000 bytes
                // in stereo gives min(1024, 6000/8 = 750) = 750 frames.
                var sampleCount = Math.Min(at.AudioSamples, at.AudioBytes / (4 * _srcChannels));
                sampleCount = Math.Min(sampleCount, _maxBlockFrames);
                if (sampleCount > 0)
                {
                    // Reinterprets the ring bytes as interleaved floats without copying. FanOut
                    // reads the same span after Process has run on it.
                    var src = MemoryMarshal.Cast<byte, float>(_audio.AsSpan(0, sampleCount * _srcChannels * 4));
                    _chain.Process(src, sampleCount);
                    FanOut(src, sampleCount);
                }
            }

            // Written every iteration, idle or not. Before any frame it reports 0.
            _ring.WriteConsumerHeartbeat(frames == 0 ? 0 : lastVideoSeq - 1, audioDrops);

            // Values are sent in thousandths. An integrated loudness that is not yet measured is
            // sent as -70 LUFS, i.e. -70000, and the third value is always 0.
            if (_chain.LoudnessEnabled)
                _ring.WriteAudioStats(
                    (long)((_chain.IntegratedLufs ?? -70.0) * 1000),
                    (long)(_chain.GainReductionDb * 1000),
                    0,
                    (long)(_chain.ProcessorGainReductionDb * 1000));

            // status ~1 Hz
            if (loop.ElapsedMilliseconds >= 1000)
            {
                WriteStatus(status, running: true);
                loop.Restart();

                // GetProcessById throws ArgumentException when no process with that id runs.
                // Returning here skips the final running:false status write.
                if (parentPid > 0)
                {
                    try { Process.GetProcessById(parentPid); }
                    catch (ArgumentException) { _log("parent gone — exiting"); return 0; }
                }
            }

            if (stats.ElapsedMilliseconds >= 5000)
            {
                // Blocks per second over the window, e.g. 250 blocks in 5000 ms → 50.0 blk/s.
                var fps = (frames - lastFrames) * 1000.0 / stats.ElapsedMilliseconds;
                _log($"consumed={frames} ({fps:0.0} blk/s) drops={audioDrops} suppressed={_suppressed}{(_chain.LoudnessEnabled ? $" lufs={(_chain.IntegratedLufs?.ToString("0.0") ?? "-inf")} gr={_chain.GainReductionDb:0.0}dB" : "")}");
                lastFrames = frames;
                stats.Restart();
            }

            // busy is set only by frames, so an iteration that handled only control records still
            // sleeps 2 ms.
            if (!busy) Thread.Sleep(2);
        }

        WriteStatus(status, running: false);
        _log($"stopped: consumed={frames} drops={audioDrops}");
        return 0;
    }

    /// <summary>Applies a cue record: action 1 (out) starts HLS segment marking, any other
    /// action ends it. RTMP/Icecast outputs carry no cue signalling. The last cue is kept for
    /// the status.</summary>
    private void ApplyCue(byte action, uint durationMs, int scte35Len)
    {
        // The label counts only action 1 as "out". ApplyCueToHls decides from the action itself,
        // where 2 ends marking and anything else marks.
        var where = action == 1 ? "out" : "in";
        if (_hls is { } hls) ApplyCueToHls(hls.Packager, action, durationMs, scte35Len, _log);
        else _log($"cue {where}: no HLS output configured — nothing to mark");
        if (_feeds.Count > 0 || _ice.Count > 0)
            _log($"cue {where}: rtmp/icecast outputs carry no cue signalling (reference parity) — HLS playlists only");
        // A duration is recorded only for action 1, e.g. 30000 ms → 30.0 s.
        _lastCue = new CueStatus { Action = where, DurationSec = action == 1 ? durationMs / 1000.0 : 0, AtUtc = DateTime.UtcNow };
    }

    /// <summary>The cue marking on an HLS packager: action 2 ends the marking; otherwise a
    /// duration marks segments for that period and no duration starts open-ended marking. A
    /// carried SCTE-35 section is only logged.</summary>
    internal static void ApplyCueToHls(HLSPackager packager, byte action, uint durationMs, int scte35Len, Action<string> log)
    {
        // Ends any marking by setting CUE to "0", whether it was open-ended or timed.
        if (action == 2)
        {
            packager.SetMetadata("CUE", "0");
            log("cue in: hls segment marking ended");
            return;
        }
        // Only the section's length reaches this method, so the bytes themselves are never used.
        if (scte35Len > 0) log(
            $"cue out: record carries a {scte35Len}-byte SCTE-35 section — the ported HLS packager " +
            "only self-generates splice_inserts (no raw-section pass-through); payload ignored, marking by duration");
        if (durationMs > 0)
        {
            // Clamped before the cast so a uint above int.MaxValue does not wrap negative. For
            // example, 4000000000 ms becomes 2147483647.
            packager.MarkSegmentsForPeriod((int)Math.Min(durationMs, int.MaxValue));
            log($"cue out: hls segments marked for {durationMs / 1000.0:0.##} s (splice_insert advertised)");
        }
        else
        {
            // With no duration, CUE stays "true" until an action-2 record sets it back.
            packager.SetMetadata("CUE", "true");
            log("cue out: hls segment marking started (open-ended, no splice_insert)");
        }
    }

    /// <summary>Builds the Icecast packagers (mp3, aac and opus) with their sockets.</summary>
    internal static List<IcecastPackager> BuildIcecast(AudioEncoderConfig config, Streaming.StreamLogger streamLog)
    {
        // A static logger shared by every IcecastPackager instance.
        IcecastPackager.Logger = streamLog;

        // one packager per distinct (codec, profile, bitrate, sample rate)
        var perCodec = new List<IcecastPackager>();
        var socketId = 0;
        // The grouping key blanks the profile for non-AAC codecs so it cannot split mp3 or opus
        // groups. Ordering puts mp3 and any other codec first, then aac, then opus, and then sorts
        // by profile, rate and bitrate. Channels are not part of the key, since all packagers use
        // config.Channels.
        foreach (var key in config.Icecast.Where(o => o.Enabled)
                     .Select(o => (o.Codec, Profile: o.Codec == "aac" ? o.Profile : "", o.BitrateKbps, o.SampleRate))
                     .Distinct()
                     .OrderBy(g => g.Codec == "aac" ? 1 : g.Codec == "opus" ? 2 : 0)
                     .ThenBy(g => g.Profile).ThenBy(g => g.SampleRate).ThenBy(g => g.BitrateKbps))
        {
            // The packager receives a factory rather than an encoder instance, via EncoderFactory.
            Func<IAudioEncoder> makeEncoder;
            string idStr;
            if (key.Codec == "aac")
            {
                if (!AacProfiles.TryParse(key.Profile, out var aacProf))
                    throw new InvalidOperationException($"icecast: unknown aac profile '{key.Profile}'");
                var mode = AacProfiles.ProfileToFDKMode(aacProf);
                var kbps = key.BitrateKbps;
                // ADTS framing for the Icecast stream
                makeEncoder = () => new AacEncoder(mode, kbps * 1000) { TransportMux = TransportMux.TT_MP4_ADTS };
                // AAC_PLUS maps to "hev1", AAC to "lc", and any other parsed profile to "hev2". An
                // LC stream at 128 kbps and 44100 Hz is thus named "icecast-aac-lc-128k-44100".
                idStr = aacProf switch
                {
                    CodecProfile.AAC_PLUS => "hev1",
                    CodecProfile.AAC => "lc",
                    _ => "hev2",
                };
                idStr = $"icecast-aac-{idStr}-{key.BitrateKbps}k-{key.SampleRate}";
            }
            else if (key.Codec == "opus")
            {
                var kbps = key.BitrateKbps;
                // Each encoder the factory creates gets its own random integer from Random.Shared.
                makeEncoder = () => new OpusOggEncoder(kbps, Random.Shared.Next()); // Ogg/Opus
                idStr = $"icecast-opus-{key.BitrateKbps}k-{key.SampleRate}";
            }
            else
            {
                // Any codec other than aac or opus falls through to the mp3 encoder.
                var kbps = key.BitrateKbps;
                makeEncoder = () => new Streaming.Mp3.Mp3Encoder(kbps);
                idStr = $"icecast-mp3-{key.BitrateKbps}k-{key.SampleRate}";
            }
            // Id is read before the Add below, giving a 0-based index into the returned list.
            var packager = new IcecastPackager(idStr)
            {
                // packager id = its index in the list
                Id = perCodec.Count,
                EncoderFactory = makeEncoder,
                BitrateKbps = key.BitrateKbps,
                SampleRate = key.SampleRate,
                Channels = config.Channels,
            };
            for (var i = 0; i < config.Icecast.Count; i++)
            {
                var output = config.Icecast[i];
                // Re-matches every enabled config against the group key, with the profile compared
                // only for aac. socketId keeps counting across packagers.
                if (!output.Enabled || output.Codec != key.Codec || output.BitrateKbps != key.BitrateKbps || output.SampleRate != key.SampleRate) continue;
                if (key.Codec == "aac" && output.Profile != key.Profile) continue;
                var socket = CreateIcecastSocket(output, i, socketId++);
                // Only opus sockets receive the packager's EncoderStreamHeaders as StreamHeader.
                if (key.Codec == "opus") freshWatcherHeaders(socket, packager);
                packager.AddOutput(socket);
            }
            perCodec.Add(packager);
        }
        return perCodec;

        // opus sockets replay the packager's stream headers to fresh listeners
        static void freshWatcherHeaders(IcecastSocket s, IcecastPackager p) =>
            s.StreamHeader = p.EncoderStreamHeaders;
    }

    /// <summary>Maps one icecast destination config onto a socket.</summary>
    internal static IcecastSocket CreateIcecastSocket(IcecastOutputConfig o, int outputIndex, int socketId)
    {
        // An empty username becomes "source". Only "shoutcast" selects ICY, and anything else uses
        // HTTP. Opus uses the OGG format, while aac and mp3 both use the MP3 format value and
        // differ only in ContentType.
        var s = new IcecastSocket
        {
            Id = socketId,
            Name = string.IsNullOrEmpty(o.Name) ? $"icecast{outputIndex}" : o.Name,
            Host = o.Host,
            Port = o.Port,
            Mount = o.Mount,
            Username = string.IsNullOrEmpty(o.Username) ? "source" : o.Username,
            Password = o.Password,
            Protocol = o.Protocol == "shoutcast"
                ? IcecastSocket.SHOUT_PROTOCOL.SHOUT_PROTOCOL_ICY
                : IcecastSocket.SHOUT_PROTOCOL.SHOUT_PROTOCOL_HTTP,
            Format = o.Codec == "opus"
                ? IcecastSocket.SHOUT_FORMAT.FORMAT_OGG
                : IcecastSocket.SHOUT_FORMAT.FORMAT_MP3,
            ContentType = o.Codec switch { "aac" => "audio/aac", "opus" => "audio/ogg", _ => "audio/mpeg" },
        };
        // Icy fields are set only when non-empty, leaving the socket's defaults otherwise.
        // SetPublic is always called.
        if (!string.IsNullOrEmpty(o.IcyName)) s.StreamName = o.IcyName;
        if (!string.IsNullOrEmpty(o.IcyGenre)) s.Genre = o.IcyGenre;
        if (!string.IsNullOrEmpty(o.IcyUrl)) s.Url = o.IcyUrl;
        s.SetPublic(o.IcyPublic);
        return s;
    }

    /// <summary>Builds the HLS packager with one AAC encoding per configured rendition and
    /// one suppressible output per enabled HLS output.</summary>
    internal static (HLSPackager Packager, List<SuppressibleHlsOutput> Outputs) BuildHls(AudioEncoderConfig config, int encoderId, Streaming.StreamLogger streamLog)
    {
        // Named from encoderId. Only a container value of "adts" selects ADTS, and any other value
        // gives FMP4_LATM.
        var packager = new HLSPackager($"enc{encoderId}")
        {
            Log = streamLog,
            MediaSegmentDuration = TimeSpan.FromSeconds(config.Hls.SegmentSeconds),
            EmitProgramDateTime = config.Hls.ProgramDateTime,
            Container = config.Hls.Container == "adts" ? HlsContainer.ADTS : HlsContainer.FMP4_LATM,
            TargetLufs = config.TargetLufs,
        };
        // One encoding per configured rendition, including renditions no RTMP output uses. The
        // rendition index is passed along with it.
        for (var i = 0; i < config.Renditions.Count; i++)
        {
            var r = config.Renditions[i];
            if (!AacProfiles.TryParse(r.Profile, out var prof))
                throw new InvalidOperationException($"renditions[{i}]: unknown profile '{r.Profile}'");
            packager.AddEncoding(prof, r.BitrateKbps * 1000, i);
        }
        // live playlist window in segments
        foreach (var enc in packager.Encoders) enc.SegmentCount = config.Hls.WindowSegments;

        var outputs = new List<SuppressibleHlsOutput>();
        for (var i = 0; i < config.Hls.Outputs.Count; i++)
        {
            var o = config.Hls.Outputs[i];
            if (!o.Enabled) continue;
            // Wrapped with the configured initial suppression. Because i is the config index,
            // disabled entries leave gaps: a list of [disabled, enabled] yields one output with id
            // 1.
            outputs.Add(new SuppressibleHlsOutput(CreateHlsOutput(o, i, streamLog), config.SuppressOutputs) { Log = streamLog });
        }
        return (packager, outputs);
    }

    /// <summary>Maps one HLS output config onto an S3, SFTP, FTP or file output.</summary>
    internal static IHLSOutput CreateHlsOutput(HlsOutputConfig o, int index, Streaming.StreamLogger streamLog)
    {
        // The kind must match exactly. The S3 prefix is trimmed of slashes at both ends, while
        // SFTP and FTP paths lose only trailing slashes.
        IHLSOutput output = o.Kind switch
        {
            "s3" => new HLSS3Output
            {
                BucketName = o.Bucket,
                RegionEndpoint = o.Region,
                S3Directory = o.KeyPrefix.Trim('/'),
                S3AccessKey = o.AccessKey,
                S3SecretKey = o.SecretKey,
                Log = streamLog,
            },
            "sftp" => new HLSSFTPOutput
            {
                BaseAddress = o.Host,
                Port = o.Port,
                UserName = o.Username,
                Password = o.Password,
                OutputDirectory = o.RemotePath.TrimEnd('/'),
                Log = streamLog,
            },
            "ftp" => new HLSFtpOutput
            {
                BaseAddress = o.Host,
                Port = o.Port,
                UserName = o.Username,
                Password = o.Password,
                OutputDirectory = o.RemotePath.TrimEnd('/'),
                Log = streamLog,
            },
            "file" => new HLSFileOutput(o.Directory) { Log = streamLog },
            _ => throw new InvalidOperationException($"hls.outputs[{index}]: kind '{o.Kind}' not supported"),
        };
        output.Id = index; // stable output id == config index
        // Defaults to "hls" plus the config index, e.g. "hls1".
        output.Name = string.IsNullOrEmpty(o.Name) ? $"hls{index}" : o.Name;
        return output;
    }

    private void WriteStatus(StatusWriter? status, bool running)
    {
        // With no writer there is nothing to do. Write failures are logged and swallowed so the
        // consumer loop keeps running.
        if (status == null) return;
        try
        {
            // Output snapshots are rebuilt via OutputStatuses on each write.
            status.Write(new EncoderStatus
            {
                UpdatedUtc = DateTime.UtcNow,
                Running = running,
                Suppressed = _suppressed,
                Watermarked = _chain.Watermarked,
                Loudness = new LoudnessStatus
                {
                    IntegratedLufs = _chain.IntegratedLufs,
                    GainReductionDb = _chain.GainReductionDb,
                    AudioProcGainReductionDb = _chain.ProcessorGainReductionDb,
                },
                Outputs = OutputStatuses(),
                LastCue = _lastCue,
            });
        }
        catch (Exception e)
        {
            _log("status write failed: " + e.Message);
        }
    }

    /// <summary>Converts a processed source block to the encode channel count and hands it to
    /// every feed; each feed's packager encodes the block-aligned byte count its own rate
    /// yields.</summary>
    private void FanOut(Span<float> source, int frames)
    {
        // With no outputs at all nothing is converted. The chain has already run in Run
        // regardless.
        if (_feeds.Count == 0 && _ice.Count == 0 && _hls == null && _rtp == null) return;

        Span<float> enc;
        // With equal channel counts the source is used directly, with no copy.
        if (_encChannels == _srcChannels)
        {
            enc = source.Slice(0, frames * _srcChannels);
        }
        else
        {
            enc = _encScratch.AsSpan(0, frames * _encChannels);
            // Stereo to mono averages the pair, e.g. L 0.8 and R 0.2 → 0.5.
            if (_srcChannels == 2 && _encChannels == 1)
            {
                for (var n = 0; n < frames; n++)
                    enc[n] = 0.5f * (source[n * 2] + source[n * 2 + 1]);
            }
            else if (_srcChannels == 1 && _encChannels == 2)
            {
                // Mono to stereo duplicates each sample into both channels.
                for (var n = 0; n < frames; n++)
                    enc[n * 2] = enc[n * 2 + 1] = source[n];
            }
            else
            {
                // Encode channel c takes source channel min(c, src−1). Extra encode channels
                // repeat the last source channel and surplus source channels are dropped, so 2 → 4
                // maps channels 0,1,1,1.
                for (var n = 0; n < frames; n++)
                    for (var c = 0; c < _encChannels; c++)
                        enc[n * _encChannels + c] = source[n * _srcChannels + Math.Min(c, _srcChannels - 1)];
            }
        }

        // Copying into _pcmScratch gives every buffer the same byte array. count is frames ×
        // encode channels × 4 float bytes at the source rate.
        var bytes = MemoryMarshal.AsBytes(enc);
        bytes.CopyTo(_pcmScratch);
        var count = bytes.Length;
        // One 16-bit frame in the encode layout, matching what the packagers read through
        // ToWaveProvider16.
        var blockAlign = _encChannels * 2;

        foreach (var feed in _feeds)
        {
            // The buffer receives float bytes, while take is measured in the packager's 16-bit
            // bytes at the feed's rate.
            feed.Buffer.AddSamples(_pcmScratch, 0, count);
            var take = TakeAligned(ref feed.ByteCarry, feed.BytesPerSourceFrame, frames, blockAlign);
            if (take > 0) feed.Packager.EncodeBytes(take);
        }
        foreach (var feed in _ice)
        {
            feed.Buffer.AddSamples(_pcmScratch, 0, count);
            var take = TakeAligned(ref feed.ByteCarry, feed.BytesPerSourceFrame, frames, blockAlign);
            if (take > 0) feed.Packager.EncodeBytes(take);
        }
        if (_hls is { } hls)
        {
            hls.Buffer.AddSamples(_pcmScratch, 0, count);
            var take = TakeAligned(ref hls.ByteCarry, hls.BytesPerSourceFrame, frames, blockAlign);
            if (take > 0) hls.Packager.EncodeBytes(take);
        }
        // RTP receives the float bytes, the frame count and the 16-bit block size, and paces
        // itself.
        _rtp?.Pump(_pcmScratch, count, frames, blockAlign);
    }

    /// <summary>Adds the block's bytes to the carry and takes the whole blocks out of it.</summary>
    private static int TakeAligned(ref double byteCarry, double bytesPerSourceFrame, int frames, int blockAlign)
    {
        // Example: a carry of 0 at 3.675 bytes per frame over 1024 frames gives 3763.2. Truncating
        // gives 3763, and removing 3763 % 4 = 3 gives 3760, leaving 3.2 bytes carried into the
        // next block.
        byteCarry += frames * bytesPerSourceFrame;
        var take = (int)byteCarry;
        take -= take % blockAlign;
        // Less than one whole block returns 0 and keeps the full carry.
        if (take <= 0) return 0;
        byteCarry -= take;
        return take;
    }

    /// <summary>
    /// Disposes RTMP packagers, then Icecast packagers, then the HLS packager before its outputs,
    /// then RTP. Each call is guarded so one failure does not stop the rest.
    /// </summary>
    public void Dispose()
    {
        foreach (var feed in _feeds)
        {
            try { feed.Packager.Dispose(); } catch (Exception e) { _log("packager dispose failed: " + e.Message); }
        }
        foreach (var feed in _ice)
        {
            try { feed.Packager.Dispose(); } catch (Exception e) { _log("icecast packager dispose failed: " + e.Message); }
        }
        if (_hls is { } hls)
        {
            try { hls.Packager.Dispose(); } catch (Exception e) { _log("hls packager dispose failed: " + e.Message); }
            foreach (var output in hls.Outputs)
                try { output.Dispose(); } catch (Exception e) { _log("hls output dispose failed: " + e.Message); }
        }
        try { _rtp?.Dispose(); } catch (Exception e) { _log("rtp pipeline dispose failed: " + e.Message); }
    }
}

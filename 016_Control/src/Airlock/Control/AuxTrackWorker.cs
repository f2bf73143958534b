/*
 * Feeds one aux track from its audio input. Start first decodes a file fill through ffmpeg, when
 * the track asks for one, and then opens the claimed slice of the audio IO input with OnCapture as
 * its callback. OnCapture writes each captured block into the Ring, updates MeterIn with
 * per-channel peak and RMS, and sends a mono mix to the input tap. PushOutputMonitor is called
 * from outside with the planes as they aired. Dispose stops and releases the capture and both
 * taps.
 */
using System.Diagnostics;
using Airlock.AudioIo;
using Airlock.Engine;
using Serilog;

namespace Airlock.Control;

/// <summary>
/// Feeds one <see cref="AuxAudioTrack"/> into its <see cref="AuxTrackRing"/>: the claimed slice of the
/// audio IO input is written into the ring as it is captured, and the delay engine reads the ring
/// into each stored frame. A track with a file fill decodes its audio fill once (ffmpeg, 48 kHz)
/// into the loop the engine plays while the channel airs its fill.
/// </summary>
public sealed class AuxTrackWorker : IDisposable
{
    /// <summary>
    /// Rate the fill is decoded at; metering and the input tap also fall back to it when no capture
    /// device is open.
    /// </summary>
    private const int Rate = 48000;

    private readonly AuxAudioTrack _track;
    private readonly AudioIoRegistry? _registry;
    private readonly Func<AudioIoDoc?> _ioDoc;
    private readonly int _channelId;
    private readonly ILogger _log;
    private readonly string? _fillPath;
    private readonly string? _ffmpegPath;
    private readonly OpusTapStreamer? _tapIn, _tapOut;
    private ICaptureDevice? _capture;
    /// <summary>
    /// Scratch buffers reused by every capture callback; they are reallocated only when the channel
    /// count changes or a longer block arrives.
    /// </summary>
    private float[] _peak = [], _rms = [], _mono = [];

    public AuxTrackWorker(AuxAudioTrack track, AudioIoRegistry? registry, Func<AudioIoDoc?> ioDoc, int channelId,
        ILogger log, string? realFilePath = null, string? ffmpegPath = null, AudioStreamHub? audioHub = null,
        int tapPairIndex = 0)
    {
        _track = track;
        _registry = registry;
        _ioDoc = ioDoc;
        _channelId = channelId;
        _log = log;
        _fillPath = realFilePath;
        _ffmpegPath = ffmpegPath;
        Ring = new AuxTrackRing(track.Channels);
        if (audioHub != null)
        {
            // The tap names carry tapPairIndex, so tracks given different indices get different
            // stream names, e.g. index 1 gives "aux1" and "auxout1".
            _tapIn = new OpusTapStreamer(audioHub, channelId, "aux" + tapPairIndex);
            _tapOut = new OpusTapStreamer(audioHub, channelId, "auxout" + tapPairIndex);
        }
    }

    public string Name => _track.Name;
    public int Channels => _track.Channels;
    public AuxTrackRing Ring { get; }
    public AudioMeter MeterIn { get; } = new();
    public AudioMeter MeterOut { get; } = new();
    /// <summary>Captured audio landed within the last 1.5 s.</summary>
    public bool Receiving => Ring.Receiving;
    public AuxFillLoop? FillLoop { get; private set; }
    public bool FillFromFile => _track.FillMode == "file" && FillLoop != null;

    public void Start()
    {
        // The fill is loaded before capture opens. A null loop leaves FillFromFile false, so the
        // track plays the main fill.
        if (_track.FillMode == "file") FillLoop = LoadFill();
        var doc = _ioDoc();
        if (_registry is null || doc is null)
        {
            _log.Warning("ch {Ch}: aux track {Track} has no audio IO input — it stays silent", _channelId, Name);
            return;
        }
        try
        {
            // The claim label names the channel and track, e.g. channel 3, track "Eng" gives
            // "ch3:Eng".
            _capture = _registry.OpenInput(doc, _track.IoChannelOffset, _track.Channels, $"ch{_channelId}:{Name}");
            _capture.Start(OnCapture);
        }
        catch (Exception ex)
        {
            // An open failure is logged rather than thrown, so the channel keeps running with this
            // track silent.
            _log.Warning(ex, "ch {Ch}: aux track {Track} could not open {Io}", _channelId, Name, doc.Name);
        }
    }

    private void OnCapture(ReadOnlySpan<float> input, int frames)
    {
        Ring.Write(input, frames);
        int n = _track.Channels;
        if (_peak.Length != n) { _peak = new float[n]; _rms = new float[n]; }
        if (_mono.Length < frames) _mono = new float[frames];
        Array.Clear(_peak);
        Array.Clear(_rms);
        for (int f = 0; f < frames; f++)
        {
            float sum = 0;
            for (int c = 0; c < n; c++)
            {
                // Input is interleaved: the sample for frame f, channel c sits at f*n+c, e.g.
                // frame 2, right channel of stereo at index 5.
                float s = input[f * n + c];
                sum += s;
                _peak[c] = Math.Max(_peak[c], Math.Abs(s));
                _rms[c] += s * s;
            }
            // The mono mix for the tap is the plain average of the track's channels.
            _mono[f] = sum / n;
        }
        // RMS is the square root of the mean square; a zero-frame block yields 0 instead of
        // dividing by zero.
        for (int c = 0; c < n; c++) _rms[c] = frames > 0 ? MathF.Sqrt(_rms[c] / frames) : 0;
        MeterIn.Update(n, _capture?.SampleRate ?? Rate, _peak, _rms);
        _tapIn?.PushMono(_mono.AsSpan(0, frames), _capture?.SampleRate ?? Rate);
    }

    /// <summary>The track's planes as they aired, for its output monitor stream.</summary>
    public void PushOutputMonitor(IntPtr planes, int channelStrideBytes, int channels, int samples, int sampleRate) =>
        _tapOut?.PushPlanar(planes, channelStrideBytes, channels, samples, sampleRate);

    /// <summary>Decode the audio fill to 48 kHz f32 at the track's width; null when it can't be.</summary>
    private AuxFillLoop? LoadFill()
    {
        if (_fillPath is null || _ffmpegPath is null || !File.Exists(_fillPath)) return null;
        try
        {
            var psi = new ProcessStartInfo(_ffmpegPath)
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
            };
            // Arguments drop video, convert to the track's channel count at 48 kHz, cap the length
            // at MaxSeconds, and write raw little-endian float32 to stdout.
            foreach (var arg in new[] { "-v", "error", "-i", _fillPath, "-vn", "-ac", $"{_track.Channels}", "-ar", $"{Rate}",
                         "-t", $"{AuxFillLoop.MaxSeconds}", "-f", "f32le", "pipe:1" })
                psi.ArgumentList.Add(arg);
            using var proc = Process.Start(psi);
            if (proc is null) return null;
            // Stderr is drained in the background so a full error pipe cannot stall ffmpeg while
            // stdout is read.
            _ = proc.StandardError.ReadToEndAsync();
            var loop = AuxFillLoop.Load(proc.StandardOutput.BaseStream, _track.Channels, Rate);
            // After stdout is consumed, waits at most 5 s for exit; the loop is returned either
            // way.
            proc.WaitForExit(5000);
            return loop;
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "ch {Ch}: aux track {Track} fill could not be decoded — it plays the main fill", _channelId, Name);
            return null;
        }
    }

    public void Dispose()
    {
        _capture?.Stop();
        _capture?.Dispose();
        _capture = null;
        _tapIn?.Dispose();
        _tapOut?.Dispose();
    }
}

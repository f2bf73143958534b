using System.Diagnostics;
using Airlock.Aes67;
using Airlock.AudioIo;
using Airlock.Engine;

namespace Airlock.Control;

/// <summary>
/// The "aes67" capture backend: an Airlock.Aes67 child in rx mode receives the input's SDP stream
/// into a ring (audio/aes67-&lt;id&gt;.ring, its config and status beside it), read by a
/// <see cref="RingInputAudioDevice"/>. Disposing the device stops the child.
/// </summary>
public sealed class Aes67RxCaptureDevice : ICaptureDevice
{
    private readonly EncodeRing _ring;
    private readonly RingInputAudioDevice _input;
    private readonly Process _proc;
    private readonly string _statusPath;
    private float[] _block = [];

    /// <param name="channels">The width the hub opens the stream with; the stream's own channels
    /// beyond it are dropped, missing ones read silence.</param>
    public Aes67RxCaptureDevice(AudioIoDoc doc, int channels, ILogger log)
    {
        var sdp = Aes67SdpSession.TryParse(doc.Aes67Sdp, out var sdpError)
            ?? throw new InvalidOperationException($"audio IO '{doc.Name}': aes67Sdp: {sdpError}");
        var cfg = new Aes67RxConfig
        {
            Address = sdp.Address, Port = sdp.Port, MulticastInterface = doc.Aes67Interface ?? "",
            PayloadType = sdp.PayloadType, Encoding = sdp.Encoding, SampleRate = sdp.SampleRate,
            Channels = sdp.Channels, LinkOffsetMs = doc.Aes67LinkOffsetMs,
        };
        if (cfg.Validate() is { } error) throw new InvalidOperationException($"audio IO '{doc.Name}': {error}");
        var dll = Path.Combine(AppContext.BaseDirectory, "Airlock.Aes67.dll");
        if (!File.Exists(dll)) throw new FileNotFoundException("Airlock.Aes67.dll not found", dll);
        string FilePath(string suffix) => Path.GetFullPath(Path.Combine("audio", $"aes67-{doc.Id}{suffix}"));
        _statusPath = FilePath(".status.json");
        SampleRate = cfg.SampleRate;
        Channels = channels;
        // The child writes one record per received block (1 ms at AES67's packet time), so the ring
        // keeps 128 of them for a reader that takes one 20 ms block per tick.
        _ring = EncodeRing.Create(FilePath(".ring"), 0, 0, cfg.Channels * 4096 * 4, 128);
        _input = new RingInputAudioDevice(_ring.Path, cfg.SampleRate, cfg.Channels, Math.Max(1, cfg.SampleRate / 50));
        cfg.Save(FilePath(".json"));
        try { File.Delete(_statusPath); } catch { /* stale/absent */ }

        var psi = ChildProcess.Launcher(dll);
        foreach (var a in new[] { "--mode", "rx", "--config", FilePath(".json"), "--ring", _ring.Path,
                     "--status", _statusPath, "--parent-pid", Environment.ProcessId.ToString() })
            psi.ArgumentList.Add(a);
        try { _proc = Process.Start(psi) ?? throw new InvalidOperationException("failed to start Airlock.Aes67"); }
        catch { _ring.Dispose(); throw; }
        _proc.OutputDataReceived += (_, e) => { if (e.Data != null) log.Debug("aes67rx {Id}: {Line}", doc.Id, e.Data); };
        _proc.ErrorDataReceived += (_, e) => { if (e.Data != null) log.Warning("aes67rx {Id}: {Line}", doc.Id, e.Data); };
        _proc.BeginOutputReadLine();
        _proc.BeginErrorReadLine();
        log.Information("AES67 RX child up for audio IO {Id}: {Source}", doc.Id, RxPipeline.SourceDescription(cfg));
    }

    public int SampleRate { get; }
    public int Channels { get; }
    public int BlockFrames => _input.BlockFrames;
    public bool Running => _input.Running && !_proc.HasExited;

    /// <summary>Blocks stop once the child has exited, so the hub's stall check reopens the device
    /// (and starts a new child).</summary>
    public void Start(AudioCaptureCallback onCapture) =>
        _input.Start((input, _, frames) => { if (!_proc.HasExited) onCapture(Width(input, frames), frames); });

    /// <summary>The stream's frames cut or padded to <see cref="Channels"/>.</summary>
    private ReadOnlySpan<float> Width(ReadOnlySpan<float> input, int frames)
    {
        int inCh = _input.Channels;
        if (inCh == Channels) return input;
        if (_block.Length < frames * Channels) _block = new float[frames * Channels];
        for (int f = 0; f < frames; f++)
            for (int c = 0; c < Channels; c++)
                _block[f * Channels + c] = c < inCh ? input[f * inCh + c] : 0f;
        return _block.AsSpan(0, frames * Channels);
    }

    public void Stop() => _input.Stop();

    public void Dispose()
    {
        _input.Dispose();
        try
        {
            if (!_proc.HasExited)
            {
                _proc.Kill(true);
                _proc.WaitForExit(3000);
            }
        }
        catch { /* already gone */ }
        _proc.Dispose();
        _ring.Dispose();
        try { File.Delete(_statusPath); } catch { /* absent */ }
    }
}

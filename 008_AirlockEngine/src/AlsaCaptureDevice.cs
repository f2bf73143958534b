/*
 * Opens the named ALSA device for capture only, falling back to "default" when the name is blank.
 * It configures interleaved S32_LE hardware parameters and prepares the stream, then runs a
 * background thread at highest priority. That thread reads one block at a time into a pinned int
 * buffer, converts it to float and hands the filled span to the callback. Stop clears the running
 * flag, waits for the thread, closes the handle and unpins the buffer. Setup errors in Start
 * throw; errors in the loop end the thread without raising anything.
 */
using System.Threading;

namespace Airlock.Engine;

/// <summary>
/// Capture-only ALSA device: S32_LE interleaved capture, opened, configured and prepared at Start,
/// read in bulk on a dedicated thread and handed to the callback as float.
/// </summary>
public sealed class AlsaCaptureDevice(string deviceName, int sampleRate = 48000, int channels = 2, int blockFrames = 480) : ICaptureDevice
{
    private readonly string _device = string.IsNullOrWhiteSpace(deviceName) ? "default" : deviceName;
    private nint _capture;
    private int[] _s32In = [];
    private float[] _fIn = [];
    /// <summary>
    /// Pinning keeps _s32In at a fixed address so snd_pcm_readi can write into it through a raw
    /// pointer; the pin is released in Stop.
    /// </summary>
    private System.Runtime.InteropServices.GCHandle _inPin;
    private Thread? _thread;
    /// <summary>
    /// Volatile so the loop thread sees Stop's write; Loop also clears it when reading cannot
    /// continue, and Running then reports false.
    /// </summary>
    private volatile bool _running;
    private AudioCaptureCallback? _cb;

    public int SampleRate { get; } = sampleRate;
    public int Channels { get; } = channels;
    public int BlockFrames { get; } = blockFrames;
    public bool Running => _running;

    /// <summary>
    /// Number of capture overruns (EPIPE) seen since Start.
    /// </summary>
    public long Xruns { get; private set; }

    public void Start(AudioCaptureCallback onCapture)
    {
        // A second Start while running returns early and keeps the first callback.
        if (_running) return;
        _cb = onCapture;
        AlsaNative.Check(AlsaNative.snd_pcm_open(out _capture, _device, AlsaNative.StreamCapture, 0),
            $"snd_pcm_open({_device},capture)");
        Configure(_capture, Channels);
        _s32In = new int[BlockFrames * Channels];
        _fIn = new float[BlockFrames * Channels];
        _inPin = System.Runtime.InteropServices.GCHandle.Alloc(_s32In, System.Runtime.InteropServices.GCHandleType.Pinned);
        AlsaNative.Check(AlsaNative.snd_pcm_prepare(_capture), "snd_pcm_prepare");
        _running = true;
        _thread = new Thread(Loop) { IsBackground = true, Name = "alsa-capture", Priority = ThreadPriority.Highest };
        _thread.Start();
    }

    public void Stop()
    {
        _running = false;
        // Join waits at most 2000 ms before the handle is closed and the buffer unpinned.
        _thread?.Join(2000); _thread = null;
        if (_capture != 0) { AlsaNative.snd_pcm_close(_capture); _capture = 0; }
        if (_inPin.IsAllocated) _inPin.Free();
    }

    private void Configure(nint pcm, int channels)
    {
        AlsaNative.Check(AlsaNative.snd_pcm_hw_params_malloc(out nint hw), "hw_params_malloc");
        try
        {
            AlsaNative.Check(AlsaNative.snd_pcm_hw_params_any(pcm, hw), "hw_params_any");
            AlsaNative.Check(AlsaNative.snd_pcm_hw_params_set_access(pcm, hw, AlsaNative.AccessRwInterleaved), "set_access");
            AlsaNative.Check(AlsaNative.snd_pcm_hw_params_set_format(pcm, hw, AlsaNative.FormatS32Le), "set_format(S32_LE)");
            AlsaNative.Check(AlsaNative.snd_pcm_hw_params_set_channels(pcm, hw, (uint)channels), "set_channels");
            uint rate = (uint)SampleRate; int dir = 0;
            AlsaNative.Check(AlsaNative.snd_pcm_hw_params_set_rate_near(pcm, hw, ref rate, ref dir), "set_rate_near");
            ulong period = (ulong)BlockFrames;
            AlsaNative.Check(AlsaNative.snd_pcm_hw_params_set_period_size_near(pcm, hw, ref period, ref dir), "set_period_size_near");
            // Asks for a buffer of four periods (480 frames gives 1920); the "near" calls may pick
            // other sizes, but Loop still requests BlockFrames per read because the arrays are
            // sized from it.
            ulong buf = (ulong)(BlockFrames * 4);
            AlsaNative.Check(AlsaNative.snd_pcm_hw_params_set_buffer_size_near(pcm, hw, ref buf), "set_buffer_size_near");
            AlsaNative.Check(AlsaNative.snd_pcm_hw_params(pcm, hw), "hw_params(commit)");
        }
        finally { AlsaNative.snd_pcm_hw_params_free(hw); }
    }

    private void Loop()
    {
        int consecutiveFailures = 0;
        nint inPtr = _inPin.AddrOfPinnedObject();
        while (_running)
        {
            long frames = AlsaNative.snd_pcm_readi(_capture, inPtr, (ulong)BlockFrames);
            if (frames < 0)
            {
                // After more than 20 failed reads in a row the loop exits with Running false.
                if (++consecutiveFailures > 20) { _running = false; return; }
                // From the fourth consecutive failure on, each retry first sleeps 1 ms so it does
                // not spin.
                if (consecutiveFailures > 3) Thread.Sleep(1);
                // An overrun (EPIPE) is counted, then the stream is re-prepared.
                if ((int)frames == -AlsaNative.EPipe) { Xruns++; if (AlsaNative.snd_pcm_prepare(_capture) < 0) { _running = false; return; } }
                else if (AlsaNative.snd_pcm_recover(_capture, (int)frames, 1) < 0) { _running = false; return; }
                continue;
            }
            consecutiveFailures = 0;
            // A zero-frame read skips the callback and has already reset the failure count.
            if (frames == 0) continue;
            // n counts samples, not frames: 480 frames of stereo give 960; only that prefix is
            // converted and passed on, so a short read exposes no samples from an earlier block.
            int n = (int)frames * Channels;
            AudioFormat.S32ToFloat(_s32In.AsSpan(0, n), _fIn.AsSpan(0, n));
            // The span aliases _fIn, which the next read overwrites, so the callback must copy
            // anything it keeps.
            _cb!(_fIn.AsSpan(0, n), (int)frames);
        }
    }

    public void Dispose() => Stop();
}

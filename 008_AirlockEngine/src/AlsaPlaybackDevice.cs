/*
 * Plays audio through one ALSA playback stream fed by a render callback on a background thread of
 * highest priority. Start opens the device, configures interleaved S32_LE at the requested rate,
 * channel count and period, pins the integer output buffer and prepares the stream before the loop
 * starts. Each pass asks the callback for a float block, converts it into the pinned buffer and
 * writes it with writei. Stop clears the running flag, waits for the loop, then closes the PCM and
 * frees the pin.
 */
using System.Threading;

namespace Airlock.Engine;

/// <summary>
/// Playback-only twin of <see cref="AlsaAudioDevice"/> — the same S32_LE bulk <c>writei</c> discipline
/// (blocking write paces the loop, EPIPE → prepare, other errors → recover) with no capture stream and
/// no link.
/// </summary>
public sealed class AlsaPlaybackDevice(string deviceName, int sampleRate = 48000, int channels = 2, int blockFrames = 480) : IPlaybackDevice
{
    /// <summary>
    /// A blank or null device name falls back to ALSA's "default" device.
    /// </summary>
    private readonly string _device = string.IsNullOrWhiteSpace(deviceName) ? "default" : deviceName;
    private nint _playback;
    private int[] _s32Out = [];
    private float[] _fOut = [];
    private System.Runtime.InteropServices.GCHandle _outPin;
    private Thread? _thread;
    private volatile bool _running;
    private AudioRenderCallback? _cb;

    public int SampleRate { get; } = sampleRate;
    public int Channels { get; } = channels;
    public int BlockFrames { get; } = blockFrames;
    public bool Running => _running;
    public long Xruns { get; private set; }

    public void Start(AudioRenderCallback onRender)
    {
        // A second Start while running is ignored and keeps the first callback.
        if (_running) return;
        _cb = onRender;
        AlsaNative.Check(AlsaNative.snd_pcm_open(out _playback, _device, AlsaNative.StreamPlayback, 0),
            $"snd_pcm_open({_device},playback)");
        Configure(_playback, Channels);
        // Both buffers hold BlockFrames × Channels interleaved samples, e.g. 480 × 2 = 960.
        _s32Out = new int[BlockFrames * Channels];
        _fOut = new float[BlockFrames * Channels];
        // Pinning keeps the array at a fixed address, so the pointer Loop takes once stays valid
        // for every native write.
        _outPin = System.Runtime.InteropServices.GCHandle.Alloc(_s32Out, System.Runtime.InteropServices.GCHandleType.Pinned);
        AlsaNative.Check(AlsaNative.snd_pcm_prepare(_playback), "snd_pcm_prepare");
        _running = true;
        _thread = new Thread(Loop) { IsBackground = true, Name = "alsa-playback", Priority = ThreadPriority.Highest };
        _thread.Start();
    }

    public void Stop()
    {
        _running = false;
        // Waits at most two seconds for the loop before the PCM is closed and the pin freed.
        _thread?.Join(2000); _thread = null;
        if (_playback != 0) { AlsaNative.snd_pcm_close(_playback); _playback = 0; }
        if (_outPin.IsAllocated) _outPin.Free();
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
            // The rate ALSA settles on stays in the local; SampleRate still reports the requested
            // value.
            AlsaNative.Check(AlsaNative.snd_pcm_hw_params_set_rate_near(pcm, hw, ref rate, ref dir), "set_rate_near");
            ulong period = (ulong)BlockFrames;
            AlsaNative.Check(AlsaNative.snd_pcm_hw_params_set_period_size_near(pcm, hw, ref period, ref dir), "set_period_size_near");
            // Asks for a buffer of four periods, e.g. 480 × 4 = 1920 frames, 40 ms at 48 kHz.
            ulong buf = (ulong)(BlockFrames * 4);
            AlsaNative.Check(AlsaNative.snd_pcm_hw_params_set_buffer_size_near(pcm, hw, ref buf), "set_buffer_size_near");
            AlsaNative.Check(AlsaNative.snd_pcm_hw_params(pcm, hw), "hw_params(commit)");
        }
        finally { AlsaNative.snd_pcm_hw_params_free(hw); }
    }

    private void Loop()
    {
        nint outPtr = _outPin.AddrOfPinnedObject();
        while (_running)
        {
            // Clearing first means a callback that writes nothing produces silence.
            Array.Clear(_fOut); // the callback fills a zeroed block
            _cb!(_fOut, BlockFrames);
            AudioFormat.FloatToS32(_fOut, _s32Out);
            // The blocking write paces this loop, since nothing else here waits.
            long wrote = AlsaNative.snd_pcm_writei(_playback, outPtr, (ulong)BlockFrames);
            if (wrote < 0)
            {
                // A recovery that fails ends the loop and clears Running, so a stream that keeps
                // failing is not retried on every pass.
                long rc;
                // -EPIPE marks an underrun, counted in Xruns and cleared by re-preparing; other
                // negative codes go to snd_pcm_recover with its silent flag set.
                if ((int)wrote == -AlsaNative.EPipe) { Xruns++; rc = AlsaNative.snd_pcm_prepare(_playback); }
                else rc = AlsaNative.snd_pcm_recover(_playback, (int)wrote, 1);
                if (rc < 0) { _running = false; break; }
            }
        }
    }

    public void Dispose() => Stop();
}

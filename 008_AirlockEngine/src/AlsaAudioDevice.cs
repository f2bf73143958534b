using System.Threading;

namespace Airlock.Engine;

/// <summary>
/// Duplex ALSA device: a capture stream and a playback stream linked together, S32_LE interleaved.
/// The main pair always occupies the first channels of the playback frame; an optional post pair and
/// an optional return pair follow it, each filled by its own callback. Bulk capture reads, one write
/// per period, prime-before-start, and a consecutive-failure counter → Faulted once.
/// </summary>
public sealed class AlsaAudioDevice(
    string deviceName, int sampleRate = 48000, int channels = 2, int blockFrames = 480,
    bool postOutputPair = false, bool returnOutputPair = false) : IAudioDevice
{
    /// <summary>
    /// Consecutive failed reads or writes allowed before the device faults; the counter resets
    /// after any successful read.
    /// </summary>
    const int maxConsecutiveFailuresCap = 20;
    const int StartPrimePeriods = 2;    // pre-roll at Start
    const int RecoverPrimePeriods = 4;  // re-fill headroom on recovery

    /// <summary>
    /// A blank name falls back to the ALSA "default" device.
    /// </summary>
    private readonly string _device = string.IsNullOrWhiteSpace(deviceName) ? "default" : deviceName;
    /// <summary>
    /// Width of a playback frame: with stereo and both extra pairs enabled, this is 2 + 2 + 2 = 6
    /// channels.
    /// </summary>
    private readonly int _playCh = channels + (postOutputPair ? channels : 0) + (returnOutputPair ? channels : 0);
    // Per-stream channel slots in the playback frame (the main pair is always at slot 0): the
    // POST pair, and the RETURN pair. -1 = stream absent.
    private readonly int _postSlot = postOutputPair ? channels : -1;
    /// <summary>
    /// Return sits after the post pair when post is present, otherwise straight after main: slot 4
    /// or slot 2 for stereo.
    /// </summary>
    private readonly int _returnSlot = returnOutputPair ? channels + (postOutputPair ? channels : 0) : -1;
    private nint _capture, _playback;
    private int[] _s32In = [], _s32Out = [];
    private float[] _fIn = [], _fOut = [], _fMain = [], _fPost = [], _fReturn = [];
    private System.Runtime.InteropServices.GCHandle _inPin, _outPin;
    private Thread? _thread;
    private volatile bool _running;
    private AudioBufferCallback? _cb;
    /// <summary>
    /// Set to 1 by the first Fault, so Faulted is raised at most once per instance.
    /// </summary>
    private int _faulted;
    public int SampleRate { get; } = sampleRate;
    public int Channels { get; } = channels;
    public int BlockFrames { get; } = blockFrames;
    public bool Running => _running;
    public int PlaybackChannels => _playCh;

    /// <summary>Post-pair supplier: fills this period's post output, which is written into the post
    /// slot of each playback frame; zeros when unset.</summary>
    public AudioPostOutputCallback? PostOutput { get; set; }

    /// <summary>Return-pair supplier: fills this period's return output, which is written into the
    /// return slot of each playback frame; zeros when unset.</summary>
    public AudioPostOutputCallback? ReturnOutput { get; set; }

    public event Action<Exception>? Faulted;

    public void Start(AudioBufferCallback onBuffer)
    {
        if (_running) return;
        _cb = onBuffer;
        Open(ref _capture, AlsaNative.StreamCapture);
        Open(ref _playback, AlsaNative.StreamPlayback);
        Configure(_capture, Channels);
        Configure(_playback, _playCh);
        // Linking makes the two streams start and stop together, so capture and playback stay in
        // step.
        AlsaNative.Check(AlsaNative.snd_pcm_link(_capture, _playback), "snd_pcm_link");
        int n = BlockFrames * Channels;
        _s32In = new int[n]; _s32Out = new int[BlockFrames * _playCh];
        _fIn = new float[n]; _fOut = new float[BlockFrames * _playCh];
        // Scratch blocks are only needed when the frame is wider than the main pair; otherwise the
        // callback writes straight into _fOut.
        if (_playCh != Channels) // extra output pairs: the callback's main block is interleaved into the frame
        {
            _fMain = new float[n]; _fPost = new float[n]; _fReturn = new float[n];
        }
        // The arrays are pinned because ALSA reads and writes through their raw addresses for the
        // device's whole run.
        _inPin = System.Runtime.InteropServices.GCHandle.Alloc(_s32In, System.Runtime.InteropServices.GCHandleType.Pinned);
        _outPin = System.Runtime.InteropServices.GCHandle.Alloc(_s32Out, System.Runtime.InteropServices.GCHandleType.Pinned);

        AlsaNative.Check(AlsaNative.snd_pcm_prepare(_capture), "snd_pcm_prepare");
        // Silence is queued before the thread starts, so playback has headroom before the first
        // captured block is processed.
        AlsaNative.Check(PrimePlayback(StartPrimePeriods), "snd_pcm_writei(prime)");
        _running = true;
        _thread = new Thread(Loop) { IsBackground = true, Name = "alsa-duplex", Priority = ThreadPriority.Highest };
        _thread.Start();
    }

    /// <summary>Writes zero-filled playback periods ahead of the capture.</summary>
    private int PrimePlayback(int primePeriods)
    {
        // Every primed period is silent, whatever the last processed block held.
        System.Array.Clear(_s32Out);
        nint outPtr = _outPin.AddrOfPinnedObject();
        for (int i = 0; i < primePeriods; i++)
        {
            long w = AlsaNative.snd_pcm_writei(_playback, outPtr, (ulong)BlockFrames);
            if (w < 0) return (int)w;
        }
        return 0;
    }

    public void Stop()
    {
        _running = false;
        // Join waits at most two seconds; the handles are then closed and the buffers unpinned
        // even if the loop is still running.
        _thread?.Join(2000); _thread = null;
        if (_capture != 0) { AlsaNative.snd_pcm_close(_capture); _capture = 0; }
        if (_playback != 0) { AlsaNative.snd_pcm_close(_playback); _playback = 0; }
        if (_inPin.IsAllocated) _inPin.Free();
        if (_outPin.IsAllocated) _outPin.Free();
    }

    private void Open(ref nint pcm, int stream)
    {
        int r = AlsaNative.snd_pcm_open(out pcm, _device, stream, 0);
        AlsaNative.Check(r, $"AlsaNative.snd_pcm_open({_device},{(stream == AlsaNative.StreamCapture ? "capture" : "playback")})");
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
            // Buffer of 8 periods: 3840 frames at the default block of 480, which leaves room for
            // the four periods primed on recovery.
            ulong buf = (ulong)(BlockFrames * 8);
            AlsaNative.Check(AlsaNative.snd_pcm_hw_params_set_buffer_size_near(pcm, hw, ref buf), "set_buffer_size_near");
            AlsaNative.Check(AlsaNative.snd_pcm_hw_params(pcm, hw), "hw_params(commit)");
        }
        finally { AlsaNative.snd_pcm_hw_params_free(hw); }
    }

    private void Loop()
    {
        int consecutiveFailures = 0;
        nint inPtr = _inPin.AddrOfPinnedObject();
        nint outPtr = _outPin.AddrOfPinnedObject();
        while (_running)
        {
            // A blocking read paces the loop at one period per pass.
            long frames = AlsaNative.snd_pcm_readi(_capture, inPtr, (ulong)BlockFrames);
            if (frames < 0)
            {
                if (!Recover((int)frames, ref consecutiveFailures)) return;
                continue;
            }
            consecutiveFailures = 0;
            AudioFormat.S32ToFloat(_s32In, _fIn);
            // The callback receives the period's frame count, which may be less than BlockFrames.
            if (_playCh == Channels) _cb!(_fIn, _fOut, (int)frames);
            else // extra output pairs: main block rides slot 0; post and return each get their own pair when present
            {
                _cb!(_fIn, _fMain, (int)frames);
                if (_postSlot >= 0)
                {
                    var post = PostOutput;
                    if (post != null) post(_fPost, (int)frames);
                    else Array.Clear(_fPost);
                }
                if (_returnSlot >= 0)
                {
                    var ret = ReturnOutput;
                    if (ret != null) ret(_fReturn, (int)frames);
                    else Array.Clear(_fReturn);
                }
                // Interleaves each source frame into its slot, for example with stereo main plus
                // post, frame f is main L, main R, post L, post R.
                for (int f = 0; f < frames; f++)
                    for (int c = 0; c < Channels; c++)
                    {
                        _fOut[f * _playCh + c] = _fMain[f * Channels + c];
                        if (_postSlot >= 0) _fOut[f * _playCh + _postSlot + c] = _fPost[f * Channels + c];
                        if (_returnSlot >= 0) _fOut[f * _playCh + _returnSlot + c] = _fReturn[f * Channels + c];
                    }
            }
            AudioFormat.FloatToS32(_fOut, _s32Out);
            long wrote = AlsaNative.snd_pcm_writei(_playback, outPtr, (ulong)frames);
            // Negative results from a write go through the same shared failure counter as failed
            // reads.
            if (wrote < 0 && !Recover((int)wrote, ref consecutiveFailures)) return;
        }
    }

    private bool Recover(int err, ref int fails)
    {
        if (++fails > maxConsecutiveFailuresCap)
            return Fault($"ALSA device stopped delivering — {fails} consecutive failures (last {Str(err)})");
        // After three failures in a row, a short sleep keeps recovery from spinning at full speed.
        if (fails > 3) Thread.Sleep(1);
        // On an overrun the capture stream is re-prepared; other errors go through
        // snd_pcm_recover. Only the capture stream is handled here, since the streams are linked.
        int r = err == -AlsaNative.EPipe
            ? AlsaNative.snd_pcm_prepare(_capture)
            : AlsaNative.snd_pcm_recover(_capture, err, 1);
        if (r < 0) return Fault($"ALSA recovery failed: {Str(r)} (from {Str(err)})");
        // Refills playback with silence after recovery so the linked streams restart with
        // headroom.
        int prime = PrimePlayback(RecoverPrimePeriods);
        if (prime < 0) return Fault($"ALSA re-prime after recovery failed: {Str(prime)}");
        return true;
    }

    private static string Str(int err) => System.Runtime.InteropServices.Marshal.PtrToStringAnsi(AlsaNative.snd_strerror(err)) ?? $"{err}";

    private bool Fault(string message)
    {
        // Clearing _running ends the loop even when another fault has already been reported.
        _running = false;
        if (Interlocked.Exchange(ref _faulted, 1) == 0)
            Faulted?.Invoke(new InvalidOperationException(message));
        return false;
    }

    public void Dispose() => Stop();
}

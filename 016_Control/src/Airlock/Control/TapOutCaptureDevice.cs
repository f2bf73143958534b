/*
 * Presents the delay service's file-backed tap-out ring as a capture device. Start attaches to the
 * ring file, checks its sample rate and channel count against the configured ones, and starts a
 * background thread that passes blocks of up to 100 ms of frames to the callback. While no frames
 * arrive, that thread periodically checks whether the file was recreated. It then reattaches, or
 * ends itself if the new ring's format differs. Stop clears the running flag, waits briefly for
 * the thread and releases the ring.
 */
using Airlock.Aes67;
using Airlock.Engine;
using System.Threading;

namespace Airlock.Control;

/// <summary>
/// AES67 sink as a core capture device: reads the delay service's tap-out ring.
/// </summary>
public sealed class TapOutCaptureDevice : ICaptureDevice, IDisposable
{
    private readonly string _tapPath;
    private AudioTapRing? _ring;
    private Thread? _pump;
    /// <summary>
    /// The pump thread reads this flag while Stop and a format mismatch clear it, so writes must be
    /// visible across threads.
    /// </summary>
    private volatile bool _running;

    public TapOutCaptureDevice(string tapPath, int sampleRate, int channels)
    {
        _tapPath = tapPath;
        SampleRate = sampleRate;
        Channels = channels;
    }

    public int SampleRate { get; }
    public int Channels { get; }
    /// <summary>
    /// Holds the frame count of the last delivered block, and 0 until the first one.
    /// </summary>
    public int BlockFrames { get; private set; }
    public bool Running => _running;

    public void Start(AudioCaptureCallback onCapture)
    {
        // The ring file must already exist. A format mismatch releases the ring and throws before
        // any thread starts.
        if (!File.Exists(_tapPath)) throw new FileNotFoundException("delay tap not created yet", _tapPath);
        _ring = AudioTapRing.Attach(_tapPath);
        if (_ring.SampleRate != SampleRate || _ring.Channels != Channels)
        {
            var msg = $"tap is {_ring.SampleRate} Hz/{_ring.Channels} ch, expected {SampleRate}/{Channels}";
            _ring.Dispose(); _ring = null;
            throw new InvalidOperationException(msg);
        }
        _running = true;
        _pump = new Thread(() => Pump(onCapture)) { IsBackground = true, Name = "aes67-tapout" };
        _pump.Start();
    }

    private void Pump(AudioCaptureCallback cb)
    {
        // At 48000 Hz, cap is 4800 frames, or 9600 floats in stereo. The buffer is reused, so the
        // callback must consume the span before returning.
        int cap = Math.Max(1, SampleRate / 10);          // ~100 ms per read
        var buf = new float[cap * Channels];
        long idle = 0;
        while (_running)
        {
            var ring = _ring;
            if (ring == null) break;
            // The return value is the number of frames copied; 0 means nothing was available.
            int frames = ring.Read("out", buf, cap);
            if (frames > 0)
            {
                BlockFrames = frames;
                cb(buf.AsSpan(0, frames * Channels), frames);
                idle = 0;
            }
            else
            {
                Thread.Sleep(5);
                // Cheap liveness check (~every 500 ms): delay service restart/tune recreates
                // the file with a new CreationId — reattach so we don't hold a stale mapping.
                if (++idle % 100 == 0)
                {
                    try
                    {
                        // A different creation id means the file was recreated, so the current
                        // mapping is stale.
                        if (File.Exists(_tapPath) && AudioTapRing.PeekCreationId(_tapPath) != ring.CreationId)
                        {
                            var fresh = AudioTapRing.Attach(_tapPath);
                            // A new format ends the pump, so the owner reopens the device and Start
                            // reports the mismatch.
                            if (fresh.SampleRate != SampleRate || fresh.Channels != Channels)
                            {
                                fresh.Dispose();
                                _running = false;
                            }
                            else
                            {
                                _ring = fresh;
                                // The old ring is disposed only after the new one is installed, so
                                // the next loop pass reads from the fresh ring.
                                ring.Dispose();
                            }
                        }
                    }
                    catch { /* transient; next poll retries */ }
                }
            }
        }
    }

    public void Stop()
    {
        _running = false;
        // Waits at most 1.5 s for the pump thread before releasing the ring.
        _pump?.Join(1500);
        _ring?.Dispose();
        _ring = null;
    }

    public void Dispose() => Stop();
}

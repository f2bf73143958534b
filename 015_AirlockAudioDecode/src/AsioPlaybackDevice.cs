using Airlock.Engine;
using NAudio.Wave;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Airlock.AudioDecode;

/// <summary>
/// The engine's only door to a sound card: an IPlaybackDevice that owns a
/// NAudio AsioOut and renders by pulling from the installed AudioRenderCallback.
///
/// Threading contract (see IPlaybackDevice): the host's thread calls Start/Stop;
/// NAudio's internal thread pulls audio through the callback. One callback, one
/// pull — a block of blockFrames frames per invocation.
/// </summary>
public sealed class AsioPlaybackDevice : IPlaybackDevice, IDisposable
{
    private readonly string? _driverName;
    private readonly int _outputOffset;

    private AsioOut? _asio;
    private RenderCallbackWaveProvider? _provider;
    private Thread? _staThread;
    private readonly ManualResetEventSlim _stopRequested = new(false);

    public int SampleRate { get; }
    public int Channels { get; }
    public int BlockFrames => _provider?.LastBlockFrames ?? 0;
    public bool Running => _asio != null;

    /// <param name="driverName">ASIO driver to open; null or blank = the first installed driver.</param>
    /// <param name="outputOffset">First hardware output channel (0-based).</param>
    public AsioPlaybackDevice(string? driverName, int sampleRate = 48_000, int channels = 2, int outputOffset = 0)
    {
        _driverName = driverName;
        SampleRate = sampleRate;
        Channels = channels;
        _outputOffset = outputOffset;
    }

    public void Start(AudioRenderCallback onRender)
    {
        // A second Start while running is ignored, keeping the first callback installed.
        if (_asio != null) return;

        _provider = new RenderCallbackWaveProvider(SampleRate, Channels, onRender);

        // Drivers are created and final-disposed on the STA thread that owns them.
        Exception? startError = null;
        using var started = new ManualResetEventSlim(false);
        _stopRequested.Reset();
        _staThread = new Thread(() =>
        {
            AsioOut? asio = null;
            try
            {
                // A null or whitespace name falls back to the first installed driver; none
                // installed fails Start with InvalidOperationException.
                var name = !string.IsNullOrWhiteSpace(_driverName)
                    ? _driverName
                    : NAudio.Wave.AsioOut.GetDriverNames().FirstOrDefault()
                        ?? throw new InvalidOperationException("no ASIO drivers installed");
                asio = new AsioOut(name) { ChannelOffset = _outputOffset };
                asio.Init(_provider);
                asio.Play();
                _asio = asio;
            }
            catch (Exception ex)
            {
                startError = ex;
                asio?.Dispose();
                started.Set();
                return;
            }

            started.Set();
            // Parks the STA thread so the driver is stopped and disposed on the same thread that
            // created it; Stop() releases this wait.
            _stopRequested.Wait();    // wait until Stop() is called
            asio.Stop();
            asio.Dispose();
            _asio = null;
        })
        { IsBackground = true, Name = "asio-playback-sta" };
        if (OperatingSystem.IsWindows())
            _staThread.SetApartmentState(ApartmentState.STA);
        _staThread.Start();

        // Blocks until the thread has either started playback or failed, so Start never returns
        // before _asio is set or the error is known.
        started.Wait();
        if (startError != null)
        {
            _staThread = null;
            // Rethrows the driver error on the caller's thread; the worker has already disposed
            // any half-built AsioOut.
            throw startError;
        }
    }

    public void Stop()
    {
        if (_staThread == null) return;
        _stopRequested.Set();
        // Waits at most five seconds for the driver to shut down; _asio is cleared here even if
        // the thread is still finishing.
        _staThread.Join(5000);
        _staThread = null;
        _asio = null;
    }

    public void Dispose() => Stop();
}

/// <summary>
/// Bridges the engine's render callback to NAudio's byte world: each Read views
/// the requested IEEE-float little-endian buffer as floats and lets the callback
/// render one block of whole frames straight into it.
/// </summary>
public sealed class RenderCallbackWaveProvider : IWaveProvider
{
    private readonly int _channels;
    private readonly AudioRenderCallback _onRender;

    public RenderCallbackWaveProvider(int sampleRate, int channels, AudioRenderCallback onRender)
    {
        _channels = channels;
        _onRender = onRender;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, _channels);
    }

    public WaveFormat WaveFormat { get; }

    /// <summary>Frames the callback was blocked at on the most recent render (0 before the first).</summary>
    public int LastBlockFrames { get; private set; }

    public int Read(byte[] buffer, int offset, int count)
    {
        var frameBytes = _channels * sizeof(float);
        // Rounds down to whole frames: with 2 channels a frame is 8 bytes, so count 1030 gives 128
        // frames and 1024 bytes used.
        int blockFrames = count / frameBytes;
        // Fewer bytes than one frame renders nothing and reports zero bytes read.
        if (blockFrames <= 0) return 0;

        Span<float> render = MemoryMarshal.Cast<byte, float>(buffer.AsSpan(offset, blockFrames * frameBytes));
        // Clears the block first so samples the callback leaves unwritten play as silence.
        render.Clear();
        _onRender(render, blockFrames);
        LastBlockFrames = blockFrames;

        return blockFrames * frameBytes;
    }
}

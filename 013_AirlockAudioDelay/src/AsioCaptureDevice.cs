using System;
using System.Linq;
using System.Threading;
using Airlock.Engine;
using NAudio.Wave;

namespace Airlock.AudioDelay;

/// <summary>
/// Capture-only ASIO device: an ICaptureDevice that owns a NAudio AsioOut opened for recording
/// and hands each driver buffer to the installed AudioCaptureCallback as interleaved float.
/// The driver is created, run and disposed on one STA thread.
/// </summary>
public sealed class AsioCaptureDevice : ICaptureDevice, IDisposable
{
    private readonly string? _driverName;
    private readonly int _requestedBufferFrames;
    private AsioOut? _asio;
    private Thread? _staThread;
    private readonly ManualResetEventSlim _stopRequested = new(false);
    private float[] _block = Array.Empty<float>();

    public int SampleRate { get; }
    public int Channels { get; }
    public int BlockFrames { get; private set; }
    public bool Running => _asio != null;

    /// <param name="driverName">ASIO driver to open; null or blank = the first installed driver.</param>
    /// <param name="requestedBufferFrames">Not applied: the driver's own buffer size is used.</param>
    public AsioCaptureDevice(string? driverName, int sampleRate = 48_000, int channels = 2, int requestedBufferFrames = 0)
    {
        _driverName = driverName;
        SampleRate = sampleRate;
        Channels = channels;
        _requestedBufferFrames = requestedBufferFrames;
    }

    public void Start(AudioCaptureCallback onCapture)
    {
        if (_asio != null) return;
        Exception? startError = null;
        using var started = new ManualResetEventSlim(false);
        _stopRequested.Reset();
        _staThread = new Thread(() =>
        {
            AsioOut? asio = null;
            try
            {
                var name = !string.IsNullOrWhiteSpace(_driverName)
                    ? _driverName
                    : AsioOut.GetDriverNames().FirstOrDefault()
                        ?? throw new InvalidOperationException("no ASIO drivers installed");
                asio = new AsioOut(name);
                asio.AudioAvailable += (_, e) =>
                {
                    int frames = e.SamplesPerBuffer;
                    if (_block.Length < frames * Channels) _block = new float[frames * Channels];
                    // GetAsInterleavedSamples converts every driver input channel; the first
                    // Channels of each frame are kept.
                    var all = e.GetAsInterleavedSamples();
                    int inCh = e.InputBuffers.Length;
                    for (int f = 0; f < frames; f++)
                        for (int c = 0; c < Channels; c++)
                            _block[f * Channels + c] = c < inCh ? all[f * inCh + c] : 0f;
                    BlockFrames = frames;
                    onCapture(_block.AsSpan(0, frames * Channels), frames);
                };
                asio.InitRecordAndPlayback(null, Channels, SampleRate);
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
            _stopRequested.Wait();
            asio.Stop();
            asio.Dispose();
            _asio = null;
        })
        { IsBackground = true, Name = "asio-capture-sta" };
        if (OperatingSystem.IsWindows())
            _staThread.SetApartmentState(ApartmentState.STA);
        _staThread.Start();
        started.Wait();
        if (startError != null)
        {
            _staThread = null;
            throw startError;
        }
    }

    public void Stop()
    {
        if (_staThread == null) return;
        _stopRequested.Set();
        _staThread.Join(5000);
        _staThread = null;
        _asio = null;
    }

    public void Dispose() => Stop();
}

using System.Runtime.InteropServices;
using Airlock.Engine;
using Airlock.Interop;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Airlock.Control;

/// <summary>
/// The built-in NDI test source: colour bars with a moving mark, burnt-in timecode and a 1 kHz tone,
/// sent as "Airlock Test Pattern" at 25 fps while enabled. Each frame's NDI timecode is the time since
/// the pattern started (100 ns units), so a delayed copy shows its delay against the clock.
/// </summary>
public sealed class TestPatternService : IHostedService, IDisposable
{
    public const int Fps = 25;
    private const int AudioRate = 48000;
    private const int AudioChannels = 2;

    private readonly NdiService _ndi;
    private readonly AuditService _audit;
    private readonly ILogger _log;
    private readonly object _lock = new();
    private Thread? _thread;
    private volatile bool _running;

    public TestPatternService(NdiService ndi, AuditService audit, ILogger log)
    {
        _ndi = ndi;
        _audit = audit;
        _log = log;
    }

    /// <summary>The NDI name the pattern is sent under.</summary>
    public string NdiName => "Airlock Test Pattern";

    public bool Enabled => _running;

    public Task StartAsync(CancellationToken ct) => Task.CompletedTask;

    public Task StopAsync(CancellationToken ct)
    {
        Stop();
        return Task.CompletedTask;
    }

    /// <summary>Start or stop the pattern; refused when the NDI runtime isn't available.</summary>
    public (bool Ok, string? Error) SetEnabled(bool enabled, string principal)
    {
        lock (_lock)
        {
            if (enabled == _running) return (true, null);
            if (enabled)
            {
                if (!_ndi.Available) return (false, "NDI runtime not available");
                _running = true;
                _thread = new Thread(Loop) { IsBackground = true, Name = "ndi-test-pattern" };
                _thread.Start();
            }
            else Stop();
        }
        _audit.Write(0, enabled ? "TEST_PATTERN_ON" : "TEST_PATTERN_OFF", "rest", principal, "{}");
        return (true, null);
    }

    private void Stop()
    {
        _running = false;
        _thread?.Join(2000);
        _thread = null;
    }

    private unsafe void Loop()
    {
        var name = Marshal.StringToCoTaskMemUTF8(NdiName);
        IntPtr send = IntPtr.Zero;
        try
        {
            var create = new send_create_t { p_ndi_name = name, clock_video = false, clock_audio = false };
            send = Ndi.send_create(ref create);
            if (send == IntPtr.Zero) { _log.Warning("Test pattern: NDI sender could not be created"); return; }
            var renderer = new TestPatternRenderer();
            int samples = AudioRate / Fps;
            var planar = new float[samples * AudioChannels];
            long phase = 0;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            long frame = 0;
            while (_running)
            {
                var at = TimeSpan.FromTicks(frame * TimeSpan.TicksPerSecond / Fps);
                renderer.RenderFrame(at, Fps);
                renderer.ConvertToUyvy();
                // Both planes carry the same tone.
                long p = phase;
                TestPatternRenderer.FillTone(planar.AsSpan(0, samples), AudioRate, ref phase);
                TestPatternRenderer.FillTone(planar.AsSpan(samples, samples), AudioRate, ref p);
                long timecode = clock.Elapsed.Ticks;
                fixed (byte* video = renderer.FrameUyvy)
                fixed (float* audio = planar)
                {
                    var v = new video_frame_v2_t
                    {
                        xres = renderer.Width, yres = renderer.Height,
                        FourCC = FourCC_video_type_e.FourCC_video_type_UYVY,
                        frame_rate_N = Fps, frame_rate_D = 1, picture_aspect_ratio = 16f / 9f,
                        frame_format_type = frame_format_type_e.frame_format_type_progressive,
                        timecode = timecode, p_data = (IntPtr)video, line_stride_in_bytes = renderer.Width * 2,
                    };
                    Ndi.send_send_video_v2(send, ref v);
                    var a = new audio_frame_v3_t
                    {
                        sample_rate = AudioRate, no_channels = AudioChannels, no_samples = samples,
                        timecode = timecode, FourCC = FourCC_audio_type_e.FourCC_audio_type_FLTP,
                        p_data = (IntPtr)audio, channel_stride_in_bytes = samples * sizeof(float),
                    };
                    Ndi.send_send_audio_v3(send, ref a);
                }
                frame++;
                // Paced against the clock, so a late frame doesn't slow the rate.
                long dueMs = frame * 1000 / Fps;
                int sleep = (int)(dueMs - clock.ElapsedMilliseconds);
                if (sleep > 0) Thread.Sleep(sleep);
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Test pattern sender crashed");
            _running = false;
        }
        finally
        {
            if (send != IntPtr.Zero) Ndi.send_destroy(send);
            Marshal.FreeCoTaskMem(name);
        }
    }

    public void Dispose() => Stop();
}

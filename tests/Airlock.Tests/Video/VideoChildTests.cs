/*
 * Runs the real encode and decode children as separate dotnet processes over loopback.
 * StartEncoder creates an empty ring, saves a config file, and launches the encoder, which streams
 * MPEG-TS over UDP. The first test reads those datagrams directly and checks the ring heartbeat,
 * the preview still, and that the child exits once its parent dies. The second chains the encoder
 * into a decoder and checks its NDI output, status file, preview and heartbeat.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Airlock.Decode;
using Airlock.Encode;
using Airlock.Engine;
using Airlock.Interop;

namespace Airlock.Tests.Video;

/// <summary>
/// The encode and decode children started from their dlls with the arguments their launchers
/// pass (EncodeService, VideoDecodeService), on configs of their own, over 127.0.0.1 only.
/// </summary>
public class VideoChildTests
{
    /// <summary>
    /// Encoder raster; the ring slot size and the decoder's NDI frame checks both depend on it.
    /// </summary>
    private const int W = 320, H = 240;

    // As ChildProcess.Launcher falls back to: `dotnet <dll> args…`.
    private static Process Start(string dll, params string[] args)
    {
        // Both streams are redirected and drained by empty handlers, so a child writing a lot of
        // output cannot block on a full pipe.
        var si = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        si.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var a in args) si.ArgumentList.Add(a);
        var p = Process.Start(si)!;
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    /// <summary>An encode child streaming the pattern source as TS over UDP, fed by an empty ring.</summary>
    private static (Process Child, EncodeRing Ring) StartEncoder(string dir, int port, int parentPid)
    {
        var ring = EncodeRing.Create(Path.Combine(dir, "enc1.ring"), 1, W * H * 2, 16384, 8);
        var config = new EncodeConfig
        {
            Transport = "udp", UdpHost = "127.0.0.1", UdpPort = port, Width = W, Height = H,
            VideoEncoderElement = "x264enc tune=zerolatency speed-preset=ultrafast key-int-max=10",
            // What EncodeService sets for an encoder without a seat.
            WatermarkText = "AIRLOCK — ENCODE UNLICENSED", PreviewPath = Path.Combine(dir, "enc1.preview.jpg"),
        };
        config.Save(Path.Combine(dir, "enc1.json"));
        // The child reads its settings from the --config path, so the config must be saved before
        // launch; --parent-pid ties the child's lifetime to that process.
        var child = Start("Airlock.Encode.dll", "--ring", ring.Path, "--channel", "1",
            "--parent-pid", parentPid.ToString(), "--config", Path.Combine(dir, "enc1.json"));
        return (child, ring);
    }

    private static string TempDir()
    {
        // A GUID in N form gives every test run its own directory, so parallel runs share no
        // files.
        var dir = Path.Combine(Path.GetTempPath(), "airlock-video-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public async Task EncoderChild_StreamsPatternAsTs_BeatsInTheRing_AndEndsWithItsParent()
    {
        var dir = TempDir();
        int port = TestApp.FreePort(SocketType.Dgram);
        using var listen = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        // A separate sleep process acts as the parent so the test can kill it without touching the
        // test runner.
        using var parent = Process.Start(new ProcessStartInfo("sleep", "30"))!;
        var (child, ring) = StartEncoder(dir, port, parent.Id);
        using (ring)
        using (child)
        {
            try
            {
                // MPEG-TS: datagrams of whole 188-byte packets, each starting with the sync byte.
                var got = await listen.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
                Assert.True(got.Buffer.Length > 0 && got.Buffer.Length % 188 == 0);
                Assert.All(Enumerable.Range(0, got.Buffer.Length / 188), i => Assert.Equal(0x47, got.Buffer[i * 188]));
                // The ring stores the heartbeat as UTC ticks; under 3 s old means the child is
                // still writing it.
                Assert.True((DateTime.UtcNow - new DateTime(ring.ConsumerHeartbeatUtcTicks, DateTimeKind.Utc)).TotalSeconds < 3);
                // Polls every 50 ms for up to 5 s, since the preview can appear after the first
                // datagrams.
                for (var sw = Stopwatch.StartNew(); !File.Exists(Path.Combine(dir, "enc1.preview.jpg")) && sw.Elapsed.TotalSeconds < 5;) Thread.Sleep(50);
                Assert.True(File.Exists(Path.Combine(dir, "enc1.preview.jpg")), "no viewfinder still");

                parent.Kill();
                // Killing the parent must make the child exit on its own within 5 s, with exit
                // code 0 rather than a failure code.
                Assert.True(child.WaitForExit(5000), "encoder outlived its parent");
                Assert.Equal(0, child.ExitCode);
            }
            finally
            {
                // Whatever still runs is killed here, so a failed assertion leaves no processes
                // behind.
                if (!child.HasExited) child.Kill();
                if (!parent.HasExited) parent.Kill();
                try { Directory.Delete(dir, true); } catch { }
            }
        }
    }

    [Fact]
    public void DecoderChild_PutsTheStreamOutAsAnNdiSource_WithStatusAndHeartbeat()
    {
        var dir = TempDir();
        int port = TestApp.FreePort(SocketType.Dgram);
        // A short unique NDI name keeps the finder from matching any other sender on the network.
        var name = "airlock-test-" + Guid.NewGuid().ToString("N")[..8];
        // Watermarked, as the service starts a decoder that holds no seat.
        new DecodeConfig { NdiName = name, Transport = "udp", UdpAddress = "127.0.0.1", UdpPort = port, Watermarked = true,
            PreviewPath = Path.Combine(dir, "dec1.preview.jpg") }
            .Save(Path.Combine(dir, "dec1.json"));
        string status = Path.Combine(dir, "dec1.status.json"), hb = Path.Combine(dir, "dec1.hb");
        // Here the parent pid is the test process itself, so neither child is ended by its parent
        // during the test.
        using var decoder = Start("Airlock.Decode.dll", "--config", Path.Combine(dir, "dec1.json"), "--decoder-id", "1",
            "--parent-pid", Environment.ProcessId.ToString(), "--status", status, "--heartbeat", hb);
        // The encoder sends to the same loopback port the decoder's config listens on.
        var (encoder, ring) = StartEncoder(dir, port, Environment.ProcessId);
        var finder = IntPtr.Zero;
        var recv = IntPtr.Zero;
        // The name is copied to unmanaged UTF-8 memory for source_t; it is freed in finally.
        var namePtr = Marshal.StringToCoTaskMemUTF8(name);
        try
        {
            // The finder lists the decoder's sender by its configured name.
            Assert.True(Ndi.initialize());
            var fc = new find_create_t { show_local_sources = true };
            // show_local_sources lets the finder list the decoder, which sends from this machine.
            finder = Ndi.find_create_v2(ref fc);
            var found = false;
            for (var sw = Stopwatch.StartNew(); !found && sw.Elapsed < TimeSpan.FromSeconds(10);)
            {
                Ndi.find_wait_for_sources(finder, 200);
                // The sources come back as an unmanaged array, read by stepping the pointer by the
                // size of source_t.
                var list = Ndi.find_get_current_sources(finder, out var n);
                for (int i = 0; i < n; i++)
                    found |= Marshal.PtrToStringUTF8(Marshal.PtrToStructure<source_t>(list + i * Marshal.SizeOf<source_t>()).p_ndi_name) == name;
            }
            Assert.True(found, "decoder's NDI source not found");

            // The receiver connects by name alone; the BGRX_BGRA format is why video arrives as
            // BGRA with a stride of W*4 bytes.
            var rc = new recv_create_v3_t
            {
                source_to_connect_to = new source_t { p_ndi_name = namePtr },
                color_format = recv_color_format_e.recv_color_format_BGRX_BGRA,
                bandwidth = recv_bandwidth_e.recv_bandwidth_highest,
            };
            recv = Ndi.recv_create_v3(ref rc);
            var video = new video_frame_v2_t();
            var audio = new audio_frame_v3_t();
            var meta = new metadata_frame_t();
            bool gotVideo = false, gotAudio = false;
            for (var sw = Stopwatch.StartNew(); !(gotVideo && gotAudio) && sw.Elapsed < TimeSpan.FromSeconds(15);)
            {
                // Each capture waits up to 200 ms; other frame types fall through and the loop
                // tries again until both kinds are seen or 15 s pass.
                switch (Ndi.recv_capture_v3(recv, ref video, ref audio, ref meta, 200))
                {
                    case frame_type_e.frame_type_video:
                        // The decoded pattern: the encoder's raster, as BGRA.
                        Assert.Equal((W, H, FourCC_video_type_e.FourCC_video_type_BGRA), (video.xres, video.yres, video.FourCC));
                        Assert.Equal(W * 4, video.line_stride_in_bytes);
                        gotVideo = true;
                        // Each captured frame is handed back to NDI after it has been checked.
                        Ndi.recv_free_video_v2(recv, ref video);
                        break;
                    case frame_type_e.frame_type_audio:
                        Assert.Equal((48000, 2), (audio.sample_rate, audio.no_channels));
                        gotAudio = true;
                        Ndi.recv_free_audio_v3(recv, ref audio);
                        break;
                }
            }
            Assert.True(gotVideo, "no video frame received");
            Assert.True(gotAudio, "no audio frame received");

            // What the service reads: a fresh heartbeat and a Receiving status.
            DecoderStatus? s = null;
            // The status file can be missing or in an earlier state at first, so it is reread
            // every 100 ms for up to 5 s.
            for (var sw = Stopwatch.StartNew(); s?.State != "Receiving" && sw.Elapsed < TimeSpan.FromSeconds(5); Thread.Sleep(100))
                s = File.Exists(status) ? System.Text.Json.JsonSerializer.Deserialize<DecoderStatus>(File.ReadAllText(status),
                    new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)) : null;
            Assert.Equal("Receiving", s?.State);
            Assert.True(s!.VideoFrames > 0 && s.TsPacketsReceived > 0);
            Assert.True(File.Exists(Path.Combine(dir, "dec1.preview.jpg")), "no program-monitor still");
            using var beat = AudioDelayHeartbeat.CreateOrOpen(hb);
            // An age under 3 s means the decoder is still beating into the heartbeat file.
            Assert.True(beat.AgeSeconds is < 3);
        }
        finally
        {
            // Only handles that were actually created are destroyed, so a failure before the
            // finder or receiver existed still cleans up.
            if (recv != IntPtr.Zero) Ndi.recv_destroy(recv);
            if (finder != IntPtr.Zero) Ndi.find_destroy(finder);
            Marshal.FreeCoTaskMem(namePtr);
            if (!encoder.HasExited) encoder.Kill();
            if (!decoder.HasExited) decoder.Kill();
            encoder.Dispose();
            ring.Dispose();
            // Gives the killed decoder up to 2 s to exit before its directory is removed.
            decoder.WaitForExit(2000);
            // A directory that can't be removed is ignored so cleanup never fails the test.
            try { Directory.Delete(dir, true); } catch { }
        }
    }
}

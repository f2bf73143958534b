/*
 * Runs the HLS packager into a temporary folder with a file output and checks what lands on disk.
 * Three seconds of sine in one-second segments must give three non-empty ADTS segment files, a
 * media playlist that names them, and a master playlist with the AAC-LC codec string. The second
 * test runs under German culture and feeds less audio than requested, so EncodeBytes must return
 * once the source is empty and EXTINF must still use a dot. Both tests poll because the file
 * output writes in the background, and both delete the folder in finally.
 */
using System.Globalization;
using Airlock.Streaming.Aac;
using Airlock.Streaming.Hls;
using NAudio.Wave;

namespace Airlock.Tests.Streaming;

public class HlsPackagerTests
{
    [Fact]
    public void Packager_writes_adts_segments_and_playlists_to_a_folder()
    {
        // A unique folder under the temp path keeps parallel runs apart.
        var dir = Path.Combine(Path.GetTempPath(), "airlock-hls-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The 5 s buffer holds all 3 s of input; with ReadFully false, a read returns only the
            // bytes present instead of padding with silence.
            var source = new BufferedWaveProvider(new WaveFormat(48000, 16, 2)) { BufferDuration = TimeSpan.FromSeconds(5), ReadFully = false };
            // One-second segments make 3 s of input split into three.
            using var packager = new HLSPackager("test") { MediaSegmentDuration = TimeSpan.FromSeconds(1) };
            packager.AddEncoding(CodecProfile.AAClc, 128000);
            var output = new HLSFileOutput(dir) { Id = 1, Name = "file" };
            output.Init();
            packager.AddOutput(output);
            packager.Init(source);
            packager.Play();

            var pcm = CodecRtpTests.Sine(48000, 2, 3.0);
            var bytes = new byte[pcm.Length * 2];
            // Copies the 16-bit samples into a byte array in host byte order, which matches the
            // 16-bit PCM wave format.
            Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
            source.AddSamples(bytes, 0, bytes.Length);
            packager.EncodeBytes(bytes.Length);

            var encoder = packager.Encoders.Single();
            // The segment count is read straight after EncodeBytes: 3 s / 1 s = 3.
            Assert.Equal(3, encoder.CurrentSegments.Count);
            string playlist = Path.Combine(dir, encoder.Name + ".m3u8");
            string master = Path.Combine(dir, "test.m3u8");
            // The file output writes asynchronously.
            var deadline = DateTime.UtcNow.AddSeconds(5);
            // Waits until all three .aac files have content and the media playlist exists, or 5 s
            // have passed.
            while (DateTime.UtcNow < deadline && (Directory.GetFiles(dir, "*.aac").Count(f => new FileInfo(f).Length > 0) < 3 || !File.Exists(playlist)))
                Thread.Sleep(20);

            var segments = Directory.GetFiles(dir, "*.aac").OrderBy(f => f).ToArray();
            Assert.Equal(3, segments.Length);
            foreach (var segment in segments)
            {
                var data = File.ReadAllBytes(segment);
                // ADTS sync word at the start of each segment, about a second of 128 kbit/s audio.
                Assert.Equal(0xFF, data[0]);
                // The mask 0xF6 keeps the low sync nibble and the two layer bits, so 0xF0 means a
                // full 12-bit sync word with layer 00; the ID and protection_absent bits are
                // ignored.
                Assert.Equal(0xF0, data[1] & 0xF6);
                // 128 kbit/s is about 16,000 bytes per second, so each one-second segment should
                // land between 8000 and 24000 bytes.
                Assert.InRange(data.Length, 8000, 24000);
            }

            var text = File.ReadAllText(playlist);
            Assert.StartsWith("#EXTM3U", text);
            Assert.Contains("#EXT-X-TARGETDURATION:2", text);
            foreach (var segment in segments) Assert.Contains(Path.GetFileName(segment), text);
            // mp4a.40.2 is the RFC 6381 codec string for AAC-LC, which the master playlist must
            // advertise.
            Assert.Contains("mp4a.40.2", File.ReadAllText(master));
        }
        finally
        {
            // An IOException during cleanup is ignored so a folder that cannot be deleted does not
            // fail the test.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }

    [Fact]
    public async Task Packager_returns_when_the_source_runs_dry_and_writes_durations_with_a_dot()
    {
        // The current culture is saved so the finally block can restore it for other tests on this
        // thread.
        var culture = CultureInfo.CurrentCulture;
        var dir = Path.Combine(Path.GetTempPath(), "airlock-hls-" + Guid.NewGuid().ToString("N"));
        try
        {
            // German formats 1.02 as "1,02", which would cut the EXTINF duration short.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            var source = new BufferedWaveProvider(new WaveFormat(48000, 16, 2)) { BufferDuration = TimeSpan.FromSeconds(5), ReadFully = false };
            using var packager = new HLSPackager("test") { MediaSegmentDuration = TimeSpan.FromSeconds(1) };
            packager.AddEncoding(CodecProfile.AAClc, 128000);
            var output = new HLSFileOutput(dir) { Id = 1, Name = "file" };
            output.Init();
            packager.AddOutput(output);
            packager.Init(source);
            packager.Play();

            var pcm = CodecRtpTests.Sine(48000, 2, 1.0);
            var bytes = new byte[pcm.Length * 2];
            Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
            source.AddSamples(bytes, 0, bytes.Length);
            // Twice what the source holds: the one second present is packaged and the call returns.
            await Task.Run(() => packager.EncodeBytes(bytes.Length * 2)).WaitAsync(TimeSpan.FromSeconds(10));

            string playlist = Path.Combine(dir, packager.Encoders.Single().Name + ".m3u8");
            var deadline = DateTime.UtcNow.AddSeconds(5);
            // Waits until the playlist exists and lists at least one .aac segment.
            while (DateTime.UtcNow < deadline && !(File.Exists(playlist) && File.ReadAllText(playlist).Contains(".aac")))
                Thread.Sleep(20);
            // The number must use a dot as decimal separator and be followed by a comma and CRLF.
            Assert.Matches(@"#EXTINF:\d+\.\d+,\r\n", File.ReadAllText(playlist));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }
}

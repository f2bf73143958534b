/*
 * Round-trips a one-second 1 kHz sine through each RTP audio codec (AAC, MP3, Opus). RoundTrip
 * drives encoder, packager and payload format, parses every RTP packet, depacketizes and decodes,
 * and returns the decoded sample count and peak. The sample-count bounds follow each codec's frame
 * size, and the peak bounds follow the sine's amplitude. A separate test checks how the Ogg Opus
 * encoder handles a partial frame when it is initialized again with a new format.
 */
using Airlock.Streaming.Aac;
using Airlock.Streaming.Mp3;
using Airlock.Streaming.Opus;
using Airlock.Streaming.Rtp;
using NAudio.Wave;

namespace Airlock.Tests.Streaming;

public class CodecRtpTests
{
    private sealed class Collect : IRtpPacketSink
    {
        public readonly List<byte[]> Packets = [];
        /// <summary>
        /// Each datagram is copied with ToArray so the stored packet does not depend on the
        /// caller's span after Send returns.
        /// </summary>
        public void Send(ReadOnlySpan<byte> datagram) => Packets.Add(datagram.ToArray());
    }

    internal static short[] Sine(int rate, int channels, double seconds, double freq = 1000)
    {
        int frames = (int)(rate * seconds);
        var pcm = new short[frames * channels];
        for (int i = 0; i < frames; i++)
        {
            // An amplitude of 12000 out of 32767 is about 0.37 of full scale, which is why decoded
            // peaks are expected between 0.2 and 0.6.
            var v = (short)(Math.Sin(2 * Math.PI * freq * i / rate) * 12000);
            // Every channel of a frame gets the same sample, interleaved.
            for (int c = 0; c < channels; c++) pcm[i * channels + c] = v;
        }
        return pcm;
    }

    /// <summary>Encodes a second of sine through the packager and payload format, then
    /// depacketizes and decodes it; returns the decoded samples per channel and the peak level.</summary>
    private static (int Samples, float Peak) RoundTrip(IRtpFrameEncoder encoder, IRtpPayloadFormat format, IRtpFrameDecoder decoder)
    {
        var sink = new Collect();
        // Packets are only inspected after the using block has disposed the packager.
        using (var packager = new RtpPackager(encoder, format, 0, 1400))
        {
            packager.AddSink(sink);
            // Fed in 10 ms blocks, as a capture callback would.
            var pcm = Sine(encoder.SampleRate, encoder.Channels, 1.0);
            // 10 ms is SampleRate / 100 frames times channels, for example 480 × 2 = 960 shorts at
            // 48 kHz stereo; Math.Min shortens the last block.
            int block = encoder.SampleRate / 100 * encoder.Channels;
            for (int o = 0; o < pcm.Length; o += block)
                packager.Write(pcm.AsSpan(o, Math.Min(block, pcm.Length - o)));
        }
        Assert.NotEmpty(sink.Packets);

        var depacketizer = format.CreateDepacketizer();
        // Must hold one decoded frame of interleaved samples, for example 1152 × 2 = 2304 floats
        // for stereo MP3.
        var out_ = new float[8192];
        int total = 0;
        float peak = 0;
        using (decoder)
        {
            foreach (var p in sink.Packets)
            {
                Assert.True(RtpHeader.TryParse(p, out var h, out int off, out int len));
                Assert.Equal(format.DefaultPayloadType, h.PayloadType);
                depacketizer.Push(p.AsSpan(off, len), h.Marker, h.Timestamp, frame =>
                {
                    int n = decoder.Decode(frame, out_);
                    total += n;
                    // Decode returns samples per channel, so the interleaved scan covers n ×
                    // Channels values.
                    for (int i = 0; i < n * decoder.Channels; i++) peak = Math.Max(peak, Math.Abs(out_[i]));
                });
            }
        }
        return (total, peak);
    }

    [Fact]
    public void Aac_sine_round_trips_through_rtp()
    {
        var (samples, peak) = RoundTrip(new AacRtpEncoder(CodecProfile.AACLC, 48000, 2, 128),
            AacHbrPayloadFormat.Instance, new AacRtpDecoder(CodecProfile.AACLC, 48000, 2));
        // The encoder holds back its look-ahead, so a little under a second comes back whole frames.
        Assert.InRange(samples, 48000 - 4 * 1024, 48000);
        Assert.Equal(0, samples % 1024);
        Assert.InRange(peak, 0.2f, 0.6f);
    }

    [Fact]
    public void Mp3_sine_round_trips_through_rtp()
    {
        var (samples, peak) = RoundTrip(new Mp3RtpEncoder(48000, 2, 128),
            MpaPayloadFormat.Instance, new Mp3RtpDecoder(48000, 2));
        Assert.InRange(samples, 48000 - 4 * 1152, 48000);
        // MP3 frames are 1152 samples, so only whole frames can come back.
        Assert.Equal(0, samples % 1152);
        Assert.InRange(peak, 0.2f, 0.6f);
    }

    [Fact]
    public void Opus_sine_round_trips_through_rtp()
    {
        var (samples, peak) = RoundTrip(new OpusRtpEncoder(2, 64, 20),
            OpusPayloadFormat.Instance, new OpusRtpDecoder(2, 20));
        // At 20 ms, a second is exactly 50 frames of 960 samples, and all of it comes back.
        Assert.Equal(48000, samples);
        Assert.InRange(peak, 0.2f, 0.6f);
    }

    [Fact]
    public void Opus_ogg_encoder_reinit_drops_the_previous_streams_partial_frame()
    {
        using var encoder = new OpusOggEncoder(64, 1);
        var stereo = new BufferedWaveProvider(new WaveFormat(48000, 16, 2)) { ReadFully = false };
        encoder.Init(stereo);
        // Less than one 3840-byte stereo frame: it is held back for the next call.
        stereo.AddSamples(new byte[3000], 0, 3000);
        int size = 0, consumed = 0;
        encoder.EncodeBytes(3000, ref size, ref consumed);
        // All 3000 bytes are taken in but no encoded bytes come out.
        Assert.Equal((0, 3000), (size, consumed));

        var mono = new BufferedWaveProvider(new WaveFormat(48000, 16, 1)) { ReadFully = false };
        encoder.Init(mono);
        // 1920 bytes is 960 mono samples × 2 bytes, exactly one 20 ms mono frame after the switch
        // to mono.
        mono.AddSamples(new byte[1920], 0, 1920);
        encoder.EncodeBytes(1920, ref size, ref consumed);
        Assert.Equal(1920, consumed);
        Assert.True(size > 0);
    }
}

using System.Runtime.InteropServices;
using Airlock.Engine;
using Airlock.Interop;

namespace Airlock.Control;

/// <summary>
/// Direct NDI audio source of an audio encoder: an audio-only NDI receiver on the named sender
/// whose planar float audio is interleaved into the encoder's <see cref="EncodeRing"/> and handed to
/// the push callback (block, frames, channels, rate). The sender's rate and channel count are
/// learned from its frames (<see cref="SampleRate"/>, <see cref="Channels"/>; 0 until the first one)
/// and reported through the format callback whenever they change. The ring belongs to the caller.
/// </summary>
public sealed class AudioNdiFeeder : AudioRingFeeder
{
    private readonly string _sourceName;
    private readonly Action<int, int> _onFormat;

    public AudioNdiFeeder(string sourceName, EncodeRing ring, int sampleRate, int channels, ILogger log,
        Action<int, int> onFormat, Action<float[], int, int, int>? push = null) : base(ring, log, push, "aenc-ndi")
    {
        _sourceName = sourceName;
        _onFormat = onFormat;
    }

    /// <summary>The sender's sample rate; 0 until its first audio frame.</summary>
    public int SampleRate { get; private set; }

    /// <summary>The sender's channel count; 0 until its first audio frame.</summary>
    public int Channels { get; private set; }

    protected override void Loop()
    {
        IntPtr name = Marshal.StringToCoTaskMemUTF8(_sourceName);
        IntPtr recv = 0;
        float[] block = [];
        try
        {
            var create = new recv_create_v3_t
            {
                source_to_connect_to = new source_t { p_ndi_name = name },
                color_format = recv_color_format_e.recv_color_format_UYVY_BGRA,
                bandwidth = recv_bandwidth_e.recv_bandwidth_audio_only,
                allow_video_fields = false,
            };
            recv = Ndi.recv_create_v3(ref create);
            if (recv == 0)
            {
                _log.Error("Audio NDI feeder {Id}: NDI receiver create failed for '{Src}'", _ring.ChannelId, _sourceName);
                return;
            }

            var video = new video_frame_v2_t();
            var audio = new audio_frame_v3_t();
            var meta = new metadata_frame_t();
            while (_running)
            {
                switch (Ndi.recv_capture_v3(recv, ref video, ref audio, ref meta, 100))
                {
                    case frame_type_e.frame_type_audio:
                        block = Interleave(ref audio, block, out int frames, out int channels, out int rate);
                        Ndi.recv_free_audio_v3(recv, ref audio);
                        if (frames <= 0) break;
                        if (rate != SampleRate || channels != Channels)
                        {
                            (SampleRate, Channels) = (rate, channels);
                            _log.Information("Audio NDI feeder {Id}: '{Src}' delivers {Rate} Hz/{Ch} ch", _ring.ChannelId, _sourceName, rate, channels);
                            _onFormat(rate, channels);
                        }
                        Deliver(block, frames, channels, rate);
                        break;
                    case frame_type_e.frame_type_video:
                        Ndi.recv_free_video_v2(recv, ref video);
                        break;
                    case frame_type_e.frame_type_metadata:
                        Ndi.recv_free_metadata(recv, ref meta);
                        break;
                }
            }
        }
        catch (Exception e)
        {
            _log.Error(e, "Audio NDI feeder crashed for encoder {Id}", _ring.ChannelId);
        }
        finally
        {
            if (recv != 0) Ndi.recv_destroy(recv);
            Marshal.FreeCoTaskMem(name);
        }
    }

    /// <summary>Planar float (one channel stride apart) to interleaved; the buffer grows as needed.</summary>
    private static unsafe float[] Interleave(ref audio_frame_v3_t a, float[] block, out int frames, out int channels, out int rate)
    {
        frames = a.no_samples;
        channels = a.no_channels;
        rate = a.sample_rate;
        if (a.p_data == 0 || frames <= 0 || channels <= 0 || rate <= 0) { frames = 0; return block; }
        if (block.Length < frames * channels) block = new float[frames * channels];
        byte* src = (byte*)a.p_data;
        for (int c = 0; c < channels; c++)
        {
            float* plane = (float*)(src + (long)c * a.channel_stride_in_bytes);
            for (int f = 0; f < frames; f++)
                block[f * channels + c] = plane[f];
        }
        return block;
    }
}

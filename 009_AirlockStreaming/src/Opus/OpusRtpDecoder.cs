using System;
using System.Linq;
using Airlock.Streaming.Rtp;
using Concentus;
using Concentus.Enums;

namespace Airlock.Streaming.Opus;

/// <summary>
/// The receiving leg's <see cref="IRtpFrameDecoder"/>: one coded Opus packet
/// per frame (RFC 7587 — no self-delimiting-length transform, RFC 6716 §2.1.6),
/// decoded by managed Concentus at the declared (rate, channel-count) = (48000, ptime-fixed channels).
/// </summary>
public sealed class OpusRtpDecoder : IRtpFrameDecoder
{
    private readonly IOpusDecoder _decoder;
    private readonly int _nominalFrameSamples;

    /// <summary>
    /// <paramref name="channels"/> is the FIXED ptime-bound PCM geometry of this track (the
    /// coded packet's TOC stereo bit does NOT alter it) and the SDP `c=` channel count; <paramref name="ptimeMs"/> is the
    /// fixed, offer-negotiated packetization (10/20/40/60).
    /// </summary>
    public OpusRtpDecoder(int channels, int ptimeMs = 20)
    {
        if (channels is < 1 or > 2)
        {
            throw new ArgumentOutOfRangeException(nameof(channels));
        }

        if (!OpusRtpEncoder.AllowedPtimesMs.Contains(ptimeMs))
        {
            throw new ArgumentOutOfRangeException(nameof(ptimeMs));
        }

        Channels = channels;
        // `Frame.FrameSamples` = SampleRate × ptime.
        _nominalFrameSamples = SampleRate * ptimeMs / 1000;
        _decoder = OpusCodecFactory.CreateDecoder(SampleRate, channels);
    }

    public int SampleRate => 48000;
    public int Channels { get; }

    /// <summary>The last decoded packet's actual PCM duration (`OPUS_GET_LAST_PACKET_DURATION`) or, before
    /// any packet (and after a failed decode), the receiver's fixed prediction.</summary>
    public int FrameSamples => _decoder.LastPacketDuration > 0 ? _decoder.LastPacketDuration : _nominalFrameSamples;

    public int Decode(ReadOnlySpan<byte> frame, Span<float> interleavedPcm)
    {
        try
        {
            // An empty frame means packet loss; the decoder conceals with the last known duration.
            // Otherwise the output span's capacity per channel bounds the decode.
            var frameSize = frame.IsEmpty ? FrameSamples : interleavedPcm.Length / Channels;
            return _decoder.Decode(frame, interleavedPcm, frameSize, false);
        }
        catch (Exception)
        {
            // A failed decode reports zero samples so the caller can conceal; the exception is not
            // passed on.
            return 0;
        }
    }

    public bool SupportsRecoveryDecode => true;

    public int DecodeRecovery(ReadOnlySpan<byte> nextFrame, Span<float> interleavedPcm)
    {
        // Recovery needs the packet that follows the lost one; without it there is no FEC data to
        // use.
        if (nextFrame.IsEmpty)
        {
            return 0;
        }

        try
        {
            // `OPUS_GET_LAST_PACKET_DURATION` still reports the previously decoded (current/normal) packet's
            // duration here — the FEC-concealment duration is the CURRENT (normal) frame size,
            // deliberately NOT `nextFrame`'s own TOC-derived duration.
            return _decoder.Decode(nextFrame, interleavedPcm, FrameSamples, true);
        }
        catch (Exception)
        {
            return 0;
        }
    }

    public void Dispose() => _decoder.Dispose();
}

using System;
using System.Collections.Generic;
using System.Linq;
using Airlock.Streaming.Rtp;
using Concentus;
using Concentus.Enums;

namespace Airlock.Streaming.Opus;

/// <summary>
/// The sending leg's <see cref="IRtpFrameEncoder"/>: managed single-stream Opus (48 kHz, ptime-fixed
/// frame, VBR off) emitting one coded packet per frame, no
/// per-frame packet delimiting (RFC 7587 §4.2.1's self-delimiting-length transform is for MULTI-stream
/// packets only — RFC 6716 §3.1, default SDP offers single-stream).
/// </summary>
public sealed class OpusRtpEncoder : IRtpFrameEncoder
{
    public const int OpusSampleRate = 48000;
    public const int MinBitrateKbps = 6;
    public const int MaxBitrateKbps = 510;

    public static readonly IReadOnlyList<int> AllowedPtimesMs = [10, 20, 40, 60];

    private readonly IOpusEncoder _encoder;

    public OpusRtpEncoder(int channels, int bitrateKbps, int ptimeMs, bool inbandFec = false, int expectedLossPct = 5)
    {
        if (channels is < 1 or > 2)
        {
            throw new ArgumentOutOfRangeException(nameof(channels));
        }

        if (!AllowedPtimesMs.Contains(ptimeMs))
        {
            throw new ArgumentOutOfRangeException(nameof(ptimeMs));
        }

        if (bitrateKbps is < MinBitrateKbps or > MaxBitrateKbps)
        {
            throw new ArgumentOutOfRangeException(nameof(bitrateKbps));
        }

        Channels = channels;
        // `Frame.FrameSamples` = SampleRate × ptime (480/960/1920/2880 @48k).
        FrameSamples = OpusSampleRate * ptimeMs / 1000;

        _encoder = OpusCodecFactory.CreateEncoder(OpusSampleRate, channels, OpusApplication.OPUS_APPLICATION_AUDIO);
        _encoder.Bitrate = bitrateKbps * 1000;
        // RFC 7587 negotiates bitrate via `b=` SDP lines; a VBR stream's
        // instantaneous rate drifts from the negotiated rate.
        _encoder.UseVBR = false;
        // RFC 7587 §3.1.1: in-band FEC (`OPUS_SET_INBAND_FEC` + `OPUS_SET_PACKET_LOSS_PERC`) — additive, OFF by
        // default. When on, the expected loss percentage is clamped to 0..50.
        _encoder.UseInbandFEC = inbandFec;
        if (inbandFec)
        {
            // Outside 0..50 the value is clamped, not rejected.
            _encoder.PacketLossPercent = Math.Clamp(expectedLossPct, 0, 50);
        }
    }

    public int SampleRate => OpusSampleRate;
    public int Channels { get; }
    public int FrameSamples { get; }

    /// <summary>
    /// A fixed bound on each coded packet's bytes.
    /// </summary>
    public int MaxFrameBytes => 1500;

    /// <summary>
    /// interleavedPcm must hold FrameSamples × Channels shorts; the return value is the packet
    /// length in bytes.
    /// </summary>
    public int Encode(ReadOnlySpan<short> interleavedPcm, Span<byte> dst) =>
        _encoder.Encode(interleavedPcm, FrameSamples, dst, dst.Length);

    public void Dispose() => _encoder.Dispose();
}

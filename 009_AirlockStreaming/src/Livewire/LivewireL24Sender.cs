using System.Buffers.Binary;

using Airlock.Streaming;
using Airlock.Streaming.Rtp;

namespace Airlock.Streaming.Livewire;

/// <summary>
/// Packetises interleaved PCM into Livewire media, one RTP datagram per packet: a 12-byte RTP header
/// followed by big-endian L24 or L16 samples.
/// </summary>
/// <remarks>
/// <b>RTP has to count the same crystal the network clock counts.</b> When a media counter is supplied
/// the stamp comes from <i>it</i>: media-time = the recovered crystal's sample counter, anchored once and
/// re-anchored if the two move more than a second apart. Without one the counter is
/// samples-sent-since-start, exactly right if the source really runs at the nominal rate.
/// </remarks>
public sealed class LivewireL24Sender
{
    private readonly int _channels;
    private readonly int _bytesPerSample;          // 3 = L24, 2 = L16
    private readonly int _framesPerPacket;
    private readonly byte _payloadType;
    private readonly uint _ssrc;
    private readonly int _maxPayloadBytes;
    private readonly byte[] _datagram;             // 12-byte header + media payload
    private readonly float[] _pending;             // a packet's worth of interleaved PCM
    private int _pendingFrames;

    // ---- timestamp source: the recovered master crystal when one is supplied, else a local derivation ----
    private readonly Func<long>? _mediaCounter;    // media-time: crystal samples since 0; null = no clock yet
    private bool _haveEpoch;
    private long _epochLocalBaseSamples;           // _totalSamples at the instant the epoch was taken
    private long _epochMediaBase;                  // media-time counter then
    private long _totalSamples;                    // lifetime frames packetised
    private ushort _seq;
    private long _packets, _bytes, _underruns, _epochResyncs;
    private uint _lastTimestamp;
    private readonly List<IRtpPacketSink> _sinks = new();

    public LivewireL24Sender(int channels, string encoding, int framesPerPacket, int payloadType, uint ssrc,
        Func<long>? mediaCounter = null, int mtu = 1452, ushort? initialSequence = null)
    {
        if (channels is < 1 or > 8) { throw new ArgumentOutOfRangeException(nameof(channels)); }
        if (framesPerPacket < 1) { throw new ArgumentOutOfRangeException(nameof(framesPerPacket)); }
        _channels = channels;
        // Any encoding string other than "L16" selects 3-byte L24.
        _bytesPerSample = encoding == "L16" ? 2 : 3;
        _framesPerPacket = framesPerPacket;
        _payloadType = (byte)payloadType;
        _ssrc = ssrc;
        _mediaCounter = mediaCounter;
        // With the default MTU the payload budget is 1452 − 12 = 1440 bytes. 8 channels of L24 fit
        // at 60 frames per packet; at 61 frames they need 1464 bytes and the constructor throws.
        _maxPayloadBytes = mtu - 12;
        _datagram = new byte[mtu];
        _pending = new float[framesPerPacket * channels * 2];   // 2x headroom for an input block > one packet
        // Random initial sequence unless the caller fixes one.
        _seq = initialSequence ?? (ushort)Random.Shared.Next(ushort.MaxValue);
        if (framesPerPacket * channels * _bytesPerSample > _maxPayloadBytes)
        {
            throw new ArgumentException($"{channels}ch {encoding} at {framesPerPacket} frames/packet exceeds the {_maxPayloadBytes}-byte MTU budget");
        }
    }

    /// <summary>Targets receive the whole datagram as UDP payload — the listener demultiplexes by PT/SSRC.</summary>
    public void AddSink(IRtpPacketSink sink) => _sinks.Add(sink);
    public LivewireSendStats Stats => new(_packets, _bytes, _totalSamples, _lastTimestamp, _underruns, _epochResyncs);

    /// <summary>
    /// Stream interleaved PCM (channel-minor, as the engine delivers) through, cutting packets at
    /// <c>framesPerPacket</c>. Input blocks are small, so frames accumulate until the configured cut.
    /// </summary>
    public void Write(ReadOnlySpan<float> interleaved)
    {
        int consumed = 0;
        while (consumed < interleaved.Length)
        {
            // This is the number of samples still missing from the current packet. take never
            // exceeds it, so _pending is never filled past one packet.
            int need = _framesPerPacket * _channels - _pendingFrames * _channels;
            int take = Math.Min(need, interleaved.Length - consumed);
            interleaved.Slice(consumed, take).CopyTo(_pending.AsSpan(_pendingFrames * _channels));
            // The frame count advances by whole frames only, so the input is expected to hold
            // whole interleaved frames.
            _pendingFrames += take / _channels;
            consumed += take;
            if (_pendingFrames == _framesPerPacket)
            {
                EmitPacket(_pending.AsSpan(0, _framesPerPacket * _channels));
                _pendingFrames = 0;
            }
        }
    }

    /// <summary>Underrun: emit one zero packet so the stream stays continuous at the nominal rate.</summary>
    public void WriteSilence()
    {
        Array.Clear(_pending, 0, _framesPerPacket * _channels);
        _underruns++;
        EmitPacket(_pending.AsSpan(0, _framesPerPacket * _channels));
    }

    private void EmitPacket(ReadOnlySpan<float> frame)
    {
        // The stamp is taken before _totalSamples advances, so it addresses the first frame of
        // this packet.
        uint ts = NextTimestamp();
        int mediaBytes = _framesPerPacket * _channels * _bytesPerSample;
        Span<byte> media = _datagram.AsSpan(12, mediaBytes);
        Pack(frame, media);
        RtpHeader.Write(_datagram, _payloadType, false, _seq, ts, _ssrc);   // marker always 0
        // Wraps from 65535 to 0, as the 16-bit RTP sequence number does.
        _seq++;
        _totalSamples += _framesPerPacket;
        _packets++;
        _bytes += 12 + mediaBytes;
        _lastTimestamp = ts;
        var datagram = _datagram.AsSpan(0, 12 + mediaBytes);
        // Sinks receive a view of the reused _datagram buffer. The next packet overwrites it, so a
        // sink must finish with or copy the bytes inside Send.
        foreach (var sink in _sinks) { sink.Send(datagram); }
    }

    /// <summary>
    /// Media address of the next packet. With a clock slave attached this is the recovered crystal's own
    /// sample counter (established once, from the clock's first reading). Without one it counts locally —
    /// exactly right if the source really runs at the nominal rate.
    /// </summary>
    private uint NextTimestamp()
    {
        if (_mediaCounter is null)
        {
            // The 64-bit count is truncated to 32 bits, so the stamp wraps every 2³² frames.
            return MediaTime.ToRtpTimestamp(_totalSamples);   // no clock: local sample counter — right if the source runs nominal
        }
        long media = _mediaCounter();
        if (!_haveEpoch)
        {
            // First stamp of this session: start on the crystal at the frame being consumed.
            _haveEpoch = true;
            // The epoch is taken on the first packet after construction, and the clock reading at
            // that instant becomes the base.
            _epochMediaBase = media;
            _epochLocalBaseSamples = _totalSamples;
        }
        else
        {
            long expected = _epochMediaBase + (_totalSamples - _epochLocalBaseSamples);
            // 48 000 samples is one second at 48 kHz. Any smaller gap is ignored, so clock jitter
            // never moves the stamps.
            if (Math.Abs(media - expected) > 48000)
            {
                // The clock and our frame count moved apart by over a second: the source restarted, or
                // the clock re-established. Re-anchor on the clock.
                _epochMediaBase = media;
                _epochLocalBaseSamples = _totalSamples;
                _epochResyncs++;
            }
        }
        // Example: epoch media 1 000 000 at local 0. After 480 frames the stamp is 1 000 480,
        // whatever the clock reads now, unless it has moved past the threshold.
        return MediaTime.ToRtpTimestamp(_epochMediaBase + (_totalSamples - _epochLocalBaseSamples));
    }

    private void Pack(ReadOnlySpan<float> frame, Span<byte> dst)
    {
        int o = 0;
        if (_bytesPerSample == 3)
        {
            foreach (float s in frame) { int v = Clamp24(s); dst[o++] = (byte)(v >> 16); dst[o++] = (byte)(v >> 8); dst[o++] = (byte)v; }
        }
        else
        {
            foreach (float s in frame) { BinaryPrimitives.WriteInt16BigEndian(dst[o..], (short)Clamp16(s)); o += 2; }
        }
    }

    /// <summary>
    /// Full scale is ±8 388 607. The mask keeps 24-bit two's complement, so −1.0 packs as 0x800001
    /// (bytes 80 00 01).
    /// </summary>
    private static int Clamp24(float s) => (int)MathF.Round(Math.Clamp(s, -1f, 1f) * 8_388_607f) & 0xFFFFFF;
    /// <summary>
    /// ±1.0 maps to ±32 767, so −32 768 is never produced.
    /// </summary>
    private static int Clamp16(float s) => (int)MathF.Round(Math.Clamp(s, -1f, 1f) * 32_767f);
}

namespace Airlock.Streaming.Rtp;

/// <summary>
/// Turns a timed interleaved PCM stream into framed, RTP-packetized datagrams:
/// accumulates <see cref="IRtpFrameEncoder.FrameSamples"/>-sample frames,
/// encodes them, fragments per <see cref="IRtpPayloadFormat"/>,
/// adds an RFC 3550 header and hands each complete datagram to every
/// <see cref="IRtpPacketSink"/>.
/// </summary>
public sealed class RtpPackager : IDisposable
{
    private readonly IRtpFrameEncoder _encoder;
    private readonly IRtpPayloadFormat _format;
    private readonly byte _payloadType;
    private readonly int _maxPayloadBytes;
    private readonly int _tsIncrementPerFrame;
    private readonly uint _ssrc;
    private readonly List<IRtpPacketSink> _sinks = [];

    private readonly short[] _frame;
    private int _frameFill;
    private readonly byte[] _encoded;
    private readonly byte[] _datagram;

    private ushort _seq;
    private uint _timestamp;

    public RtpPackager(IRtpFrameEncoder encoder, IRtpPayloadFormat format,
        int payloadType, int mtu,
        uint? ssrc = null, ushort? initialSequence = null, uint? initialTimestamp = null)
    {
        // The MTU must be between 576 and 9000 bytes inclusive.
        if (mtu is < 576 or > 9000) throw new ArgumentOutOfRangeException(nameof(mtu));
        _encoder = encoder;
        _format = format;
        // A payload type of zero or below selects the format's default.
        _payloadType = (byte)(payloadType > 0 ? payloadType : format.DefaultPayloadType);
        _maxPayloadBytes = mtu - RtpHeader.Bytes;
        int clockRate = format.TimestampClockRate(encoder.SampleRate);
        // Example: Opus, 960 samples at 48 kHz on a 48 kHz clock, advances 960. MP3, 1152 samples
        // at 44100 Hz on 90 kHz, advances 2351 once the fraction is dropped.
        _tsIncrementPerFrame = (int)((long)encoder.FrameSamples * clockRate / encoder.SampleRate);

        _ssrc = ssrc ?? ((uint)Random.Shared.Next() ^ (uint)Environment.TickCount64);
        _seq = initialSequence ?? (ushort)Random.Shared.Next(ushort.MaxValue);
        _timestamp = initialTimestamp ?? (uint)Random.Shared.Next();

        _frame = new short[encoder.FrameSamples * encoder.Channels];
        // The buffer is at least the payload budget, whatever the encoder reports.
        _encoded = new byte[Math.Max(encoder.MaxFrameBytes, _maxPayloadBytes)];
        _datagram = new byte[RtpHeader.Bytes + _maxPayloadBytes];
    }
    /// <summary>The 32-bit SSRC placed on every outgoing packet header (RFC 3550 5.1).</summary>
    public uint Ssrc => _ssrc;
    /// <summary>This stream's RTP Payload Type number.</summary>
    public int PayloadType => _payloadType;
    /// <summary>RTP media timestamp (<see cref="IRtpPayloadFormat.TimestampClockRate"/> units)
    /// of the next sample to be written, i.e. the current frame's timestamp advanced by the
    /// samples already buffered in it.</summary>
    public uint CurrentTimestamp
        => _timestamp + (uint)((long)_frameFill * _tsIncrementPerFrame / _encoder.FrameSamples);
    /// <summary>Total RTP datagrams handed to the sinks so far.</summary>
    public long PacketsEmitted { get; private set; }

    public void AddSink(IRtpPacketSink sink) => _sinks.Add(sink);

    /// <summary>Submits this sender's audio to the RTP packetizer.</summary>
    public void Write(ReadOnlySpan<short> interleavedPcm)
    {
        int channels = _encoder.Channels;
        int frameTotal = _encoder.FrameSamples * channels;

        while (!interleavedPcm.IsEmpty)
        {
            // take counts interleaved values, so input is expected in whole sample frames (a
            // multiple of channels).
            int take = Math.Min(frameTotal - (_frameFill * channels), interleavedPcm.Length);
            interleavedPcm[..take].CopyTo(_frame.AsSpan(_frameFill * channels));
            _frameFill += take / channels;
            interleavedPcm = interleavedPcm[take..];

            // A full frame is encoded, and leftover input continues filling the next frame.
            if (_frameFill == _encoder.FrameSamples)
            {
                EmitFrame();
                _frameFill = 0;
            }
        }
    }

    private void EmitFrame()
    {
        int frameLength = _encoder.Encode(_frame, _encoded);
        // A frame that encodes to 0 bytes produces no packet, but the media
        // clock still advances exactly one frame - this is a real timeline
        // position, and not re-timing it would make every media timestamp
        // after it wrong by a full frame.
        if (frameLength > 0)
        {
            var encoded = _encoded.AsSpan(0, frameLength);
            int packetCount = _format.PacketCount(frameLength, _maxPayloadBytes);
            for (int index = 0; index < packetCount; index++)
            {
                int payloadLength = _format.WritePacket(
                    encoded, index, _maxPayloadBytes, _datagram.AsSpan(RtpHeader.Bytes), out var marker);
                // Every fragment of one frame carries the same timestamp, and the sequence number
                // increments per packet.
                RtpHeader.Write(_datagram, _payloadType, marker, _seq, _timestamp, _ssrc);
                _seq++;
                PacketsEmitted++;
                foreach (var sink in _sinks)
                    sink.Send(_datagram.AsSpan(0, RtpHeader.Bytes + payloadLength));
            }
        }
        _timestamp += (uint)_tsIncrementPerFrame;
    }

    /// <summary>
    /// Disposing the packager also disposes the encoder.
    /// </summary>
    public void Dispose() => _encoder.Dispose();
}

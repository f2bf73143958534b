using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.Utils;
using NAudio.Wave;
using Airlock.Streaming.Aac;

namespace Airlock.Streaming.Mp3;

// NAudio.Lame.LameMP3FileWriter minus the container half: a raw MP3 elementary-stream
// encoder over libmp3lame. Callers pull MP3 bytes via the Encode* methods and
// route them to their own sink.
public class Mp3Encoder : IAudioEncoder
{
    // Input format sets the rate and channel count; everything else is the fixed recipe.
    private const int SamplesPerFrame = 1152; // MPEG-1 Layer III

    // frame + spare
    private const int OutputBufferBytes = 8640;

    // MPEG-1 Layer III bitrates in kbps (free format excluded)
    private static readonly int[] Mpeg1Layer3BitratesKbps =
        [32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320];

    private readonly int bitrateKbps;
    private CircularBuffer spareAudio;

    public static readonly IReadOnlyList<int> AllowedSampleRates = [32000, 44100, 48000];

    // Only MPEG-1 sample rates are supported. Unknown rates yield an empty list.
    public static IReadOnlyList<int> AllowedBitrates(int sampleRate)
    {
        // Each allowed rate maps to the same MPEG-1 table; any other rate gets an empty list.
        return !AllowedSampleRates.Contains(sampleRate) ? (IReadOnlyList<int>)[] : Mpeg1Layer3BitratesKbps;
    }

    public IWaveProvider SourceStream { get; private set; }
    public int BitRate => bitrateKbps * 1000;
    public int FrameSize { get; private set; }

    public PlaybackState PlaybackState { get; private set; }

    public event EventHandler<StoppedEventArgs> PlaybackStopped;
    public event EventHandler<DataAvailableEventArgs> DataAvailable;

    private readonly LibMp3Lame lame = new();
    private byte[] _frameOutputBuffer = [];
    private byte[] _frameInputBuffer = [];
    private short[] _encodeBuffer = [];

    /// <param name="bitrateKbps">Total bitrate in kbps; must be a member of <see cref="Mpeg1Layer3BitratesKbps" />.</param>
    public Mp3Encoder(int bitrateKbps)
    {
        if (!Mpeg1Layer3BitratesKbps.Contains(bitrateKbps))
        {
            throw new ArgumentOutOfRangeException(
                nameof(bitrateKbps), bitrateKbps,
                "not an MPEG-1 Layer III bitrate (32..320 kbps table)");
        }

        this.bitrateKbps = bitrateKbps;
        spareAudio = new CircularBuffer(8192);
    }

    public void Init(IWaveProvider waveProvider)
    {
        WaveFormat fmt = waveProvider.WaveFormat;
        if (fmt.BitsPerSample != 16 || fmt.Channels is < 1 or > 2 || fmt.Encoding != WaveFormatEncoding.Pcm ||
            !AllowedSampleRates.Contains(fmt.SampleRate))
        {
            throw new FormatException("Wave Format of source not supported");
        }

        SourceStream = waveProvider;

        lame.InputSampleRate = fmt.SampleRate;
        // Matching input and output rates keeps libmp3lame from resampling, so Init can check for
        // MPEG-1 below.
        lame.OutputSampleRate = fmt.SampleRate; // no resampling
        lame.NumChannels = fmt.Channels;
        lame.Mode = fmt.Channels == 1 ? MPEGMode.Mono : MPEGMode.JointStereo;
        lame.BitRate = bitrateKbps; // kbps
        lame.VBR = VBRMode.Off; // CBR
        // No Xing/Info header frame is written, so the output is plain back-to-back frames.
        lame.WriteVBRTag = false; // frames only, no Xing/Info tag
        if (!lame.InitParams())
        {
            throw new InvalidOperationException("libmp3lame: lame_init_params failed");
        }

        // liblame must have picked MPEG-1 for the configured rate.
        if (lame.Version != MPEGVersion.MPEG1)
        {
            throw new InvalidOperationException(
                $"libmp3lame chose {lame.Version} for {fmt.SampleRate} Hz — expected MPEG1");
        }

        // For example 1152 × 2 channels × 2 bytes = 4608 bytes for stereo.
        FrameSize = SamplesPerFrame * fmt.Channels * (fmt.BitsPerSample / 8);

        _frameOutputBuffer = BufferHelpers.Ensure(_frameOutputBuffer, OutputBufferBytes);
        _frameInputBuffer = BufferHelpers.Ensure(_frameInputBuffer, FrameSize);
        // One short for each 16-bit sample.
        _encodeBuffer = Ensure(_encodeBuffer, FrameSize / 2);
        spareAudio.Reset();
    }

    private static short[] Ensure(short[] buffer, int length) => buffer.Length >= length ? buffer : new short[length];

    public void Play() => PlaybackState = PlaybackState.Playing;

    // Pause() stops.
    public void Pause() => Stop();

    public void Stop()
    {
        PlaybackState = PlaybackState.Stopped;
        PlaybackStopped?.Invoke(this, new StoppedEventArgs());
    }

    public void Dispose()
    {
        // frees a discarded encoding stream even if the final Flush() was skipped.
        lame.Dispose();
        GC.SuppressFinalize(this);
    }

    public byte[] EncodeTime(TimeSpan time, ref int encodedSize)
    {
        int byteCount = (int)(time.TotalSeconds * SourceStream.WaveFormat.AverageBytesPerSecond);
        var toc = 0;
        return EncodeBytes(byteCount, ref encodedSize, ref toc);
    }

    public byte[] EncodeSamples(int SampleCount, ref int encodedSize)
    {
        int byteCount = SourceStream.WaveFormat.BitsPerSample / 8 * SourceStream.WaveFormat.Channels * SampleCount;
        var toc = 0;
        return EncodeBytes(byteCount, ref encodedSize, ref toc);
    }

    public byte[] EncodeFrame(ref int encodedSize, ref int bytesConsumed, bool primeSegment = false)
    {
        encodedSize = 0;
        var read = spareAudio.Read(_frameInputBuffer, 0, spareAudio.Count);
        var frameLength = SourceStream.Read(_frameInputBuffer, read, FrameSize - read);

        if (frameLength + read < FrameSize)
        {
            // partial end-of-stream read: stash the bytes for the next pass and consume them, but emit no frame
            spareAudio.Write(_frameInputBuffer, 0, frameLength + read);
            // Counts only new bytes; the stashed leftover was already counted on its first read.
            bytesConsumed = frameLength;
            return _frameOutputBuffer;
        }

        Buffer.BlockCopy(_frameInputBuffer, 0, _encodeBuffer, 0, FrameSize);

        encodedSize = lame.Write(
            _encodeBuffer,
            FrameSize / 2,
            _frameOutputBuffer,
            _frameOutputBuffer.Length,
            SourceStream.WaveFormat.Channels == 1);

        bytesConsumed = FrameSize;
        return _frameOutputBuffer;
    }

    public byte[] EncodeBytes(int ByteCount, ref int encodedSize, ref int bytesConsumed, bool primeSegments = false)
    {
        encodedSize = 0;
        // Unlike EncodeFrame, this reads ByteCount bytes in one pass and does not use the spare
        // audio buffer.
        _frameInputBuffer = BufferHelpers.Ensure(_frameInputBuffer, ByteCount);
        _encodeBuffer = Ensure(_encodeBuffer, _frameInputBuffer.Length / 2);

        // Per-channel sample count; 1.25 × samples + 7200 follows the usual libmp3lame output
        // buffer bound.
        var maxFrames = ByteCount / 2 / SourceStream.WaveFormat.Channels;
        _frameOutputBuffer = BufferHelpers.Ensure(_frameOutputBuffer, maxFrames + (maxFrames / 4) + 7200);

        // The source may return fewer bytes than asked; only what it returns is encoded.
        bytesConsumed = SourceStream.Read(_frameInputBuffer, 0, ByteCount);
        if (bytesConsumed <= 0)
        {
            return _frameOutputBuffer;
        }

        Buffer.BlockCopy(_frameInputBuffer, 0, _encodeBuffer, 0, bytesConsumed);
        // 16-bit samples: two bytes each.
        var samples = bytesConsumed / 2;
        encodedSize = lame.Write(_encodeBuffer, samples, _frameOutputBuffer, _frameOutputBuffer.Length,
            SourceStream.WaveFormat.Channels == 1);

        return _frameOutputBuffer;
    }
}

using System.Threading.Channels;
using Airlock.Streaming.Aac;
using NAudio.Wave;

namespace Airlock.Control;

/// <summary>
/// One listener's audio preview as a readable ADTS AAC-LC stream: mono blocks pushed by the monitor
/// loop are encoded frame by frame and handed out in order; a reader waits for the next frame. A
/// listener that falls behind loses its oldest frames. The stream ends when <see cref="Complete"/> is
/// called (its channel stopped) and unsubscribes through <see cref="Closed"/> when disposed.
/// </summary>
public sealed class AacPreviewStream : Stream
{
    private const int BitRate = 64000;

    private readonly object _lock = new();
    private readonly BufferedWaveProvider _pcm;
    private readonly AacEncoder _encoder;
    private readonly Channel<byte[]> _frames = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(256) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
    private byte[] _pcmBytes = [];
    private ReadOnlyMemory<byte> _current;
    private bool _disposed;

    public AacPreviewStream(int sampleRate)
    {
        _pcm = new BufferedWaveProvider(new WaveFormat(sampleRate, 16, 1))
        {
            ReadFully = false, DiscardOnBufferOverflow = true, BufferDuration = TimeSpan.FromSeconds(2),
        };
        _encoder = new AacEncoder(AACModes.AACLC, BitRate) { TransportMux = TransportMux.Adts };
        _encoder.Init(_pcm);
    }

    /// <summary>Called once when the stream is disposed.</summary>
    public Action<AacPreviewStream>? Closed { get; set; }

    /// <summary>Mono float samples at the stream's rate.</summary>
    public void Push(ReadOnlySpan<float> mono)
    {
        lock (_lock)
        {
            if (_disposed) return;
            if (_pcmBytes.Length < mono.Length * 2) _pcmBytes = new byte[mono.Length * 2];
            for (int i = 0; i < mono.Length; i++)
            {
                short s = (short)(Math.Clamp(mono[i], -1f, 1f) * short.MaxValue);
                _pcmBytes[2 * i] = (byte)s;
                _pcmBytes[2 * i + 1] = (byte)(s >> 8);
            }
            _pcm.AddSamples(_pcmBytes, 0, mono.Length * 2);
            while (_pcm.BufferedBytes >= _encoder.FrameSize)
            {
                int encoded = 0, consumed = 0;
                var output = _encoder.EncodeFrame(ref encoded, ref consumed);
                if (consumed == 0) break;
                if (encoded > 0) _frames.Writer.TryWrite(output.AsSpan(0, encoded).ToArray());
            }
        }
    }

    /// <summary>No more audio: a reader gets the frames queued so far, then the end of the stream.</summary>
    public void Complete() => _frames.Writer.TryComplete();

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        while (_current.IsEmpty)
        {
            if (!await _frames.Reader.WaitToReadAsync(ct)) return 0;
            if (_frames.Reader.TryRead(out var frame)) _current = frame;
        }
        int n = Math.Min(buffer.Length, _current.Length);
        _current[..n].CopyTo(buffer);
        _current = _current[n..];
        return n;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            Complete();
            _encoder.Dispose();
        }
        Closed?.Invoke(this);
        base.Dispose(disposing);
    }
}

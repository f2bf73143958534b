using System.Runtime.InteropServices;
using Airlock.Engine;

namespace Airlock.Control;

/// <summary>
/// What the audio feeders share: a thread (<see cref="Loop"/>, named after the feeder and the ring)
/// whose blocks go into an encoder's <see cref="EncodeRing"/> as interleaved float32 records and, when
/// given, to the push callback (block, frames, channels, rate); and whether they keep arriving. The
/// ring belongs to the caller.
/// </summary>
public abstract class AudioRingFeeder(EncodeRing ring, ILogger log, Action<float[], int, int, int>? push, string threadName)
    : IDisposable
{
    protected readonly EncodeRing _ring = ring;
    protected readonly ILogger _log = log;
    protected volatile bool _running;
    private Thread? _thread;
    private long _lastBlockMs;
    private long _index;

    /// <summary>True while audio keeps arriving (last block within 1.5 s).</summary>
    public bool Receiving
    {
        get
        {
            var t = Interlocked.Read(ref _lastBlockMs);
            return t != 0 && Environment.TickCount64 - t < 1500;
        }
    }

    public void Start()
    {
        _running = true;
        _thread = new Thread(Loop) { IsBackground = true, Name = $"{threadName}-{_ring.ChannelId}" };
        _thread.Start();
    }

    /// <summary>The feeder's thread; it runs while <c>_running</c> holds.</summary>
    protected abstract void Loop();

    /// <summary>One block arrived: into the ring, then to the push callback.</summary>
    protected void Deliver(float[] block, int frames, int channels, int rate)
    {
        Interlocked.Exchange(ref _lastBlockMs, Environment.TickCount64);
        WriteBlock(_ring, block, frames, channels, ref _index);
        push?.Invoke(block, frames, channels, rate);
    }

    /// <summary>Writes an interleaved block into the ring, one record per at most 4096 frames
    /// (fewer when the block has more channels than the ring was sized for).</summary>
    private static void WriteBlock(EncodeRing ring, float[] interleaved, int frames, int channels, ref long index)
    {
        if (frames <= 0 || channels <= 0) return;
        int perRecord = Math.Max(1, Math.Min(EncodeRing.AudioPlaneSamples, ring.AudioCapacity / (sizeof(float) * channels)));
        for (int done = 0; done < frames; done += perRecord)
        {
            int n = Math.Min(perRecord, frames - done);
            var audio = MemoryMarshal.AsBytes(interleaved.AsSpan(done * channels, n * channels));
            index++;
            var stamp = new EncodeFrameStamp(index, index, 0, 0, audio.Length, n, 0, 0, 0, 0);
            ring.WriteFrame(stamp, ReadOnlySpan<byte>.Empty, audio);
        }
    }

    public virtual void Dispose()
    {
        _running = false;
        _thread?.Join(2000);
    }
}

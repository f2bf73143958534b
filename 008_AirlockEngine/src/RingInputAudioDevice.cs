/*
 * Feeds a callback from an encode ring at a steady block rate: Start attaches to the ring, then a
 * background thread repeatedly fills one block, invokes the callback and sleeps until that block's
 * wall-clock slot. FillBlock pulls frames through a carry-over buffer, so a ring frame larger than
 * the space left in a block is split across blocks. When the ring has nothing to give, the rest of
 * the block is zeroed and counted as an underrun. Dispose stops the thread before disposing the
 * ring.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Airlock.Engine;

/// <summary>Input ring as an audio input device: a paced thread reads frames from the ring, one
/// block per tick, silence on underrun.</summary>
public sealed class RingInputAudioDevice : IAudioDevice, IDisposable
{
    private readonly string _ringPath;
    private EncodeRing? _ring;
    private Thread? _thread;
    private volatile bool _running;
    private AudioBufferCallback? _cb;
    private long _seq;
    private readonly byte[] _audioBytes;
    private readonly float[] _pending;
    /// <summary>
    /// Both pending fields count floats, not frames; the pending buffer is empty once _pendingPos
    /// reaches _pendingCount.
    /// </summary>
    private int _pendingCount; // floats held past one block
    private int _pendingPos;

    public RingInputAudioDevice(string ringPath, int sampleRate, int channels, int blockFrames)
    {
        _ringPath = ringPath;
        SampleRate = sampleRate;
        Channels = channels;
        BlockFrames = blockFrames;
        // Both buffers hold up to 4096 frames of 32-bit floats per channel, so the byte buffer is
        // four times the length of the float one.
        _audioBytes = new byte[channels * 4096 * 4];
        _pending = new float[channels * 4096];
    }

    public int SampleRate { get; }
    public int Channels { get; }
    public int BlockFrames { get; }
    public bool Running => _running;
    public long TotalInputFrames { get; private set; }
    public long TotalOutputFrames { get; private set; }
    public long Underruns { get; private set; }

    public void Start(AudioBufferCallback onBuffer)
    {
        if (_running) return;
        _cb = onBuffer;
        // Up to 50 attach attempts with a 100 ms sleep after each failure, so about five seconds
        // before giving up.
        for (var attempt = 0; _ring == null && attempt < 50; attempt++)
        {
            try { _ring = EncodeRing.Attach(_ringPath); }
            catch { Thread.Sleep(100); }
        }
        if (_ring == null) throw new InvalidOperationException("aes67 input ring not available: " + _ringPath);
        _running = true;
        _thread = new Thread(Loop) { IsBackground = true, Name = "delay-ring-input" };
        _thread.Start();
    }

    private void Loop()
    {
        var input = new float[BlockFrames * Channels];
        var output = new float[BlockFrames * Channels]; // sink output unused here — the caller's callback observes input
        // For example, 480 frames at 48000 Hz give 10 ms per block.
        var blockMs = 1000.0 * BlockFrames / SampleRate;
        // Blocks are paced by wall-clock accumulation.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var nextTick = 0.0;
        while (_running)
        {
            FillBlock(input);
            _cb!(input, output, BlockFrames);
            TotalInputFrames += BlockFrames;
            TotalOutputFrames += BlockFrames;
            // Deadlines advance from the start time by whole block lengths rather than from the
            // last wake, so sleep overshoot does not add up into drift.
            nextTick += blockMs;
            var sleep = nextTick - sw.Elapsed.TotalMilliseconds;
            if (sleep > 0) Thread.Sleep(TimeSpan.FromMilliseconds(sleep));
            else if (sleep < -4 * blockMs) nextTick = sw.Elapsed.TotalMilliseconds; // fell behind badly — re-anchor
        }
    }

    private void FillBlock(float[] input)
    {
        var needed = BlockFrames * Channels;
        var have = 0;
        while (have < needed)
        {
            if (_pendingPos >= _pendingCount)
            {
                if (_ring!.TryReadFrame(ref _seq, Span<byte>.Empty, _audioBytes, out var info, out _))
                {
                    // The sample count is capped by what the byte length can hold, at four bytes
                    // per float per channel.
                    var samples = Math.Min(info.AudioSamples, info.AudioBytes / (4 * Channels));
                    _pendingCount = Math.Max(0, samples) * Channels;
                    _pendingPos = 0;
                    if (_pendingCount > 0)
                        MemoryMarshal.Cast<byte, float>(_audioBytes.AsSpan(0, _pendingCount * 4))
                            .CopyTo(_pending);
                    // A frame with no audio is skipped and the next one is read.
                    if (_pendingCount == 0) continue;
                }
                else
                {
                    // One underrun is counted per short block, however much of it was already
                    // filled.
                    Array.Clear(input, have, needed - have);
                    Underruns++;
                    return;
                }
            }
            var take = Math.Min(needed - have, _pendingCount - _pendingPos);
            _pending.AsSpan(_pendingPos, take).CopyTo(input.AsSpan(have, take));
            _pendingPos += take;
            have += take;
        }
    }

    public void Stop()
    {
        _running = false;
        // Waits at most 500 ms for the thread to finish its current block.
        _thread?.Join(500);
    }

    public void Dispose()
    {
        Stop();
        _ring?.Dispose();
        _ring = null;
    }
}

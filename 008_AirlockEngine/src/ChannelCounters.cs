/*
 * Keeps per-channel telemetry as 64-bit counters that any thread can bump through Interlocked
 * calls, with no lock. The render thread's channel core calls HoldRepeat, DepthMaintRepeat and
 * Transition, and other stages feed the rest. Reset zeroes every field and Snapshot copies them
 * into an immutable CounterSnapshot together with a FIFO depth that the caller supplies. Each
 * field is read or written atomically on its own, but neither Reset nor Snapshot is one atomic
 * step across all fields.
 */
using System.Threading;

namespace Airlock.Engine;

/// <summary>
/// Lock-free per-channel telemetry counters. Any thread may bump; <see cref="Snapshot"/> reads them all.
/// </summary>
public sealed class ChannelCounters
{
    private long _framesIn;
    private long _framesOut;
    private long _audioFramesIn;
    private long _audioFramesOut;
    private long _drops;
    private long _holdRepeats;
    private long _metadataIn;
    private long _metadataOut;
    private long _scteSeen;
    private long _scteInserted;
    private long _scteAbsoluteAlarms;
    private long _scteSkipDrops;
    private long _transitionCount;
    /// <summary>
    /// Unlike the other fields, this holds only the most recent value and is never summed.
    /// </summary>
    private long _lastTransitionFrameError;
    private long _deadlineEmissions;
    private long _rephaseEvents;
    private long _depthMaintRepeats;
    private long _supersededFrames;

    public void FrameIn() => Interlocked.Increment(ref _framesIn);
    public void FrameOut() => Interlocked.Increment(ref _framesOut);
    public void AudioFrameIn() => Interlocked.Increment(ref _audioFramesIn);
    public void AudioFrameOut() => Interlocked.Increment(ref _audioFramesOut);
    public void Drop() => Interlocked.Increment(ref _drops);
    public void HoldRepeat() => Interlocked.Increment(ref _holdRepeats);
    public void MetadataIn() => Interlocked.Increment(ref _metadataIn);
    public void MetadataOut() => Interlocked.Increment(ref _metadataOut);
    public void ScteSeen() => Interlocked.Increment(ref _scteSeen);
    public void ScteInserted() => Interlocked.Increment(ref _scteInserted);
    public void ScteAbsoluteAlarm() => Interlocked.Increment(ref _scteAbsoluteAlarms);
    /// <summary>
    /// Adds a whole batch in one step, so a skip of n frames raises the total by exactly n; a
    /// negative n would lower it.
    /// </summary>
    public void ScteSkipDrops(long n) => Interlocked.Add(ref _scteSkipDrops, n);
    public void Transition() => Interlocked.Increment(ref _transitionCount);
    /// <summary>
    /// Exchange overwrites the previous error, so after errors of 3 and then -1 frames the stored
    /// value is -1.
    /// </summary>
    public void TransitionFrameError(long err) => Interlocked.Exchange(ref _lastTransitionFrameError, err);
    public void DeadlineEmission() => Interlocked.Increment(ref _deadlineEmissions);
    public void RephaseEvent() => Interlocked.Increment(ref _rephaseEvents);
    public void DepthMaintRepeat() => Interlocked.Increment(ref _depthMaintRepeats);
    public void SupersededFrame() => Interlocked.Increment(ref _supersededFrames);

    /// <summary>
    /// Zeroes each field separately, so an increment on another thread that lands between two
    /// Exchange calls can survive the reset.
    /// </summary>
    public void Reset()
    {
        Interlocked.Exchange(ref _framesIn, 0);
        Interlocked.Exchange(ref _framesOut, 0);
        Interlocked.Exchange(ref _audioFramesIn, 0);
        Interlocked.Exchange(ref _audioFramesOut, 0);
        Interlocked.Exchange(ref _drops, 0);
        Interlocked.Exchange(ref _holdRepeats, 0);
        Interlocked.Exchange(ref _metadataIn, 0);
        Interlocked.Exchange(ref _metadataOut, 0);
        Interlocked.Exchange(ref _scteSeen, 0);
        Interlocked.Exchange(ref _scteInserted, 0);
        Interlocked.Exchange(ref _scteAbsoluteAlarms, 0);
        Interlocked.Exchange(ref _scteSkipDrops, 0);
        Interlocked.Exchange(ref _transitionCount, 0);
        Interlocked.Exchange(ref _lastTransitionFrameError, 0);
        Interlocked.Exchange(ref _deadlineEmissions, 0);
        Interlocked.Exchange(ref _rephaseEvents, 0);
        Interlocked.Exchange(ref _depthMaintRepeats, 0);
        Interlocked.Exchange(ref _supersededFrames, 0);
    }

    /// <summary>
    /// Interlocked.Read gives untorn 64-bit reads even on 32-bit runtimes. The arguments are
    /// positional and must follow CounterSnapshot's field order, with depthFrames placed between
    /// HoldRepeats and MetadataIn.
    /// </summary>
    public CounterSnapshot Snapshot(int depthFrames) => new(
        Interlocked.Read(ref _framesIn),
        Interlocked.Read(ref _framesOut),
        Interlocked.Read(ref _audioFramesIn),
        Interlocked.Read(ref _audioFramesOut),
        Interlocked.Read(ref _drops),
        Interlocked.Read(ref _holdRepeats),
        depthFrames,
        Interlocked.Read(ref _metadataIn),
        Interlocked.Read(ref _metadataOut),
        Interlocked.Read(ref _scteSeen),
        Interlocked.Read(ref _scteInserted),
        Interlocked.Read(ref _scteAbsoluteAlarms),
        Interlocked.Read(ref _scteSkipDrops),
        Interlocked.Read(ref _transitionCount),
        Interlocked.Read(ref _lastTransitionFrameError),
        Interlocked.Read(ref _deadlineEmissions),
        Interlocked.Read(ref _rephaseEvents),
        Interlocked.Read(ref _depthMaintRepeats),
        Interlocked.Read(ref _supersededFrames));
}

using System;
using System.Threading;

namespace Airlock.Decode;

// Maps each frame's timestamp to a send deadline through an adaptive anchor:
//
//     deadline = ptsMs + anchor
//
// The anchor starts so that the first frame is due one budget from now. Once
// per 2 s window it is nudged by at most 2 ms to keep the smallest slack seen
// between the margin and the budget. A late frame only bumps a counter and is
// sent immediately; a slack far away from the budget re-anchors.
public sealed class SendPacer
{
    private readonly object _gate = new();
    private readonly long _budget;
    private const int ServoWindowMs = 2000;
    private const int ServoStepMs = 2;

    private bool _anchored;
    private long _anchorMs; // deadline - pts
    private long _minSlack; // min(deadline - now) seen this window
    private long _windowEndMs;
    private long _late;
    private long _reanchors;

    public SendPacer(int budgetMs)
    {
        _budget = Math.Max(1, budgetMs);
        _minSlack = long.MaxValue;
    }

    // Margin floor: max(5ms, B/4). The re-anchor window is wide (B+1000ms) so
    // the servo's small corrections never trip it.
    long Margin => Math.Max(5, _budget / 4);
    long ReanchorWindow => _budget + 1000;

    /// <summary>
    /// Read without the gate; Interlocked keeps the 64-bit read whole.
    /// </summary>
    public long Late => Interlocked.Read(ref _late);
    public long Reanchors => Interlocked.Read(ref _reanchors);

    public long DeadlineFor(long ptsMs, long nowMs)
    {
        lock (_gate)
        {
            if (!_anchored)
            {
                return Anchor(ptsMs, nowMs);
            }

            long deadline = ptsMs + _anchorMs;
            long slack = deadline - nowMs;
            // Example with budget 100: the window is 1100, so only slack below -1000 or above 1200
            // re-anchors. Anchor returns now + budget, so that frame is never counted late.
            if (Math.Abs(slack - _budget) > ReanchorWindow)
            {
                Interlocked.Increment(ref _reanchors);
                return Anchor(ptsMs, nowMs);
            }
            // Recorded before the window check so the frame that closes a window still counts
            // toward its correction.
            if (slack < _minSlack)
            {
                _minSlack = slack;
            }
            if (nowMs >= _windowEndMs)
            {
                if (_minSlack < Margin)
                {
                    // Example with budget 100: margin is 25, so a window minimum of 20 pushes
                    // every later deadline 2 ms further out.
                    _anchorMs += Math.Min(ServoStepMs, Margin - _minSlack);
                }
                else if (_minSlack > _budget)
                {
                    _anchorMs -= Math.Min(ServoStepMs, _minSlack - _budget);
                }
                _minSlack = long.MaxValue;
                _windowEndMs = nowMs + ServoWindowMs;
            }
            if (slack >= 0)
            {
                return deadline;
            }
            Interlocked.Increment(ref _late);
            return nowMs; // late: sends immediately, never drops
        }
    }

    private long Anchor(long ptsMs, long nowMs)
    {
        _anchored = true;
        _anchorMs = nowMs + _budget - ptsMs;
        _minSlack = long.MaxValue;
        _windowEndMs = nowMs + ServoWindowMs;
        return nowMs + _budget;
    }
}

namespace Airlock.Engine;

/// <summary>
/// Plays the station's fill clip during failover.
///
/// Two shapes share the player: the fixed slot-index list, which either loops
/// or holds on its last frame once exhausted, and the LIVE form, which asks a
/// callback for the slot of each tick and reports whether that tick's frame
/// repeats the last.
/// </summary>
public sealed class FillPlayer
{
    private readonly int[] _slots;                 // empty for the live form
    private readonly Func<int>? _live;             // tick → slot index
    private bool _liveRepeat;                      // last _live tick returned the same slot twice
    private int _index, _targetFrames;
    private bool _loop;                            // fixed form only — see Configure
    private int _lastLiveSlot = -1;

    public FillPlayer(int[] fillSlots)
    {
        // An empty clip would leave NextSlot with no last slot to clamp to.
        if (fillSlots.Length == 0) throw new ArgumentException("Fill must contain at least one frame.", nameof(fillSlots));
        _slots = fillSlots;
        _targetFrames = fillSlots.Length;
    }

    /// <summary>
    /// LIVE form: <c>liveLatestSlot</c> is polled once per frame.
    /// <paramref name="targetFrames"/> bounds the run.
    /// </summary>
    public FillPlayer(Func<int> liveLatestSlot, int targetFrames)
    {
        // The live form has no clip length to fall back on, so the run length must come from the
        // caller.
        if (targetFrames < 1) throw new ArgumentOutOfRangeException(nameof(targetFrames));
        _live = liveLatestSlot;
        _slots = Array.Empty<int>();
        _targetFrames = targetFrames;
    }

    public bool Live         => _live != null;
    /// <summary>Frames this source can offer: the clip length for a fixed clip,
    /// the target run length for the live form.</summary>
    public int  FrameCount   => _live != null ? _targetFrames : _slots.Length;
    /// <summary>The run length asked for.</summary>
    public int  TargetFrames => _targetFrames;
    /// <summary>Whether a fixed clip restarts at frame 0 when it runs out rather
    /// than holding on its last frame. Always false for the live form.</summary>
    public bool Loop         => _loop;
    public int  Position     => _index;
    /// <summary>True once the run has drawn its target number of frames.</summary>
    public bool Finished     => _index >= _targetFrames;
    /// <summary>
    /// Fixed clip: true once a non-looping clip has been drawn past its end.
    /// Live form: true when the last tick drew the same slot as the tick before.
    /// </summary>
    public bool Frozen => _live == null ? !_loop && _index > _slots.Length : _liveRepeat;
    /// <summary>True when the last NextSlot of a looping fixed clip restarted at frame 0.</summary>
    public bool JustWrapped  { get; private set; }

    /// <summary>Run a different length than the clip holds, optionally looping
    /// it (fixed form only).</summary>
    public void Configure(int targetFrames, bool loop)
    {
        if (targetFrames < 1) throw new ArgumentOutOfRangeException(nameof(targetFrames));
        _targetFrames = targetFrames;
        // A live run ignores the loop request, so Loop stays false for it whatever is passed.
        _loop = _live == null && loop; // looping applies to the fixed form only
    }
    public void Reset()              { _index = 0; JustWrapped = false; _lastLiveSlot = -1; _liveRepeat = false; }

    public int NextSlot()
    {
        int n = _index++;
        if (_live != null)
        {
            JustWrapped = false;
            int slot = _live();
            // The first live tick after Reset compares against -1, so it never reports a repeat
            // unless the callback itself returns -1.
            _liveRepeat = slot == _lastLiveSlot;
            _lastLiveSlot = slot;
            return slot;
        }
        if (_loop)
        {
            // Example, 3-slot clip: draws 0,1,2,3 give slots 0,1,2,0, and JustWrapped is true only
            // on the fourth draw; the very first draw never counts as a wrap.
            JustWrapped = n > 0 && n % _slots.Length == 0;
            return _slots[n % _slots.Length];
        }
        // Exhausted: clamp to the last slot rather than restarting, so position can
        // run past the clip length deliberately (position > _slots.Length is the
        // "fill is frozen" signal).
        JustWrapped = false;
        // Position keeps counting past the clip, so Finished and Frozen can still be read from it.
        return _slots[Math.Min(n, _slots.Length - 1)];
    }
}

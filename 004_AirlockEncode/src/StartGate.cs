using System;

namespace Airlock.Encode;

/// <summary>Releases an output pipeline's two producers together.</summary>
/// <remarks>A listening SRT sink transmits from its first push. The video and
/// audio encodes boot at different speeds, so without a gate one side would
/// reach the receiver well before the other. Holding the producers until both
/// have produced releases them at once, so both streams start together.</remarks>
public sealed class StartGate
{
    private readonly object _lock = new();
    private bool _video, _audio, _open;
    private string _state = "armed";

    /// <summary>A side has produced its first buffer and asks whether to release.</summary>
    public Action Arrive(Side side)
    {
        lock (_lock)
        {
            // Once open, every later arrival is released, including those after Open was called.
            if (_open) return Action.Release;
            if (side == Side.Video) _video = true; else _audio = true;
            _state = $"video {(_video ? "pending" : "-")}, audio {(_audio ? "pending" : "-")}";
            // The first side to arrive is held until the other side also arrives; repeat arrivals
            // of the same side keep holding.
            if (!_video || !_audio) return Action.Hold;
            _open = true; _state = "released together";
            return Action.Release;
        }
    }

    /// <summary>Opens the gate on the caller's say-so, recording why.</summary>
    public void Open(string why) { lock (_lock) { _open = true; _state = why; } }

    public bool IsOpen { get { lock (_lock) return _open; } }
    public string State { get { lock (_lock) return _state; } }

    public enum Side { Video, Audio }
    public enum Action { Hold, Release }
}

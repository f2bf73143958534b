using Airlock.Engine;

namespace Airlock.Control;

// Per-channel debounce for the hardware buttons. Dump commands are exempt.
// Kept separate from GpioService so the filter is unit-testable.
public sealed class GpioEdgeFilter(int debounceMs = 50)
{
    /// <summary>
    /// Keyed by channel only, so all buttons on one channel share a single debounce window.
    /// </summary>
    private readonly Dictionary<int, long> _lastChannelEdge = new();

    public bool Accept(int channel, CommandKind kind, long nowMs)
        => AcceptEdge(channel, kind == CommandKind.Dump, nowMs);

    // `exempt` bypasses the debounce while still updating the timestamp.
    public bool AcceptEdge(int channel, bool exempt, long nowMs)
    {
        // A rejected edge leaves the timestamp alone. With 50 ms, edges at 1000, 1030 and 1050 are
        // accepted, rejected and accepted. An exempt dump edge still restarts the window for the
        // channel's other buttons.
        if (!exempt && _lastChannelEdge.TryGetValue(channel, out var last) && nowMs - last < debounceMs)
            return false;
        _lastChannelEdge[channel] = nowMs;
        return true;
    }
}

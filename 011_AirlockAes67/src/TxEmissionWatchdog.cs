namespace Airlock.Aes67;

/// <summary>
/// A TX egress watchdog: a stall is the bytes-sent counter not advancing
/// while audio is being fed. Without a counter no stall is reported, and
/// while nothing is fed the window keeps restarting, so an idle transmitter
/// never looks broken.
/// </summary>
internal sealed class TxEmissionWatchdog(int stallMs = TxEmissionWatchdog.StallMs)
{
    /// <summary>Default time without progress, in milliseconds, that counts as a stall.</summary>
    public const int StallMs = 3000;

    ulong _bytes;
    long _lastAdvanceTick;
    bool _started;

    /// <summary>Advancing resets the window and clears the flag; FLAT while feeding for the window is a stall.</summary>
    public void Sample(ulong? bytesServed, long nowTick, bool feeding)
    {
        // With no counter, nothing is reported and the baseline is left as it was.
        if (bytesServed is not { } b) { Stalled = false; StalledForMs = 0; return; }
        // The first reading only sets the baseline.
        if (!_started) { _started = true; _bytes = b; _lastAdvanceTick = nowTick; }
        else if (b != _bytes) { _bytes = b; _lastAdvanceTick = nowTick; }
        else if (feeding)
        {
            // Ticks are taken as milliseconds. For example, last advance at 1000 and now 4200
            // gives 3200, which is a stall at the 3000 default.
            StalledForMs = nowTick - _lastAdvanceTick;
            Stalled = StalledForMs >= stallMs;
            return;
        }
        else _lastAdvanceTick = nowTick;
        Stalled = false; StalledForMs = 0;
    }

    public bool Stalled { get; private set; }
    public long StalledForMs { get; private set; }
    public ulong Bytes => _bytes;
}

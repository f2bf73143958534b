using Airlock.Streaming;
using Airlock.Streaming.Hls;

namespace Airlock.AudioEncode;

/// <summary>
/// Decorator that gates all writes to a single HLS output through a runtime-mutable
/// suppression flag. Used by airlock-audio-encode's monitor-key fallback: when
/// BroadcastApp's null source kicks in (all real broadcast inputs exhausted), we
/// suppress lock-audio's writes so the always-encoding sidecar's content isn't
/// published over a "NO SIGNAL" placeholder. When a real broadcast input goes live
/// and tuner-watcher clears the null source, we un-suppress and resume publishing.
///
/// Reads (Queue, Enabled, Name, etc.) pass through unchanged so the TUI's
/// monitoring stays accurate even while the output is silent on disk. Monitoring
/// status is passed through with the suppression state overlaid, so operators
/// see "lock-audio is suppressed" rather than a healthy running output.
///
/// Only writes are gated. Init() is skipped while suppressed — the inner output's
/// Init does directory cleanup and kicks off FFmpeg subprocesses, which we want
/// only once publishing is allowed. The deferred Init() runs when the output is
/// un-suppressed (see <see cref="SetSuppressed"/>).
/// </summary>
public sealed class SuppressibleHlsOutput : IHLSOutput, IDisposable, IHasMonitoringStatus
{
    private readonly IHLSOutput _inner;
    private readonly IHasMonitoringStatus _innerStatus;
    /// <summary>
    /// The field is volatile because SetSuppressed may run on a different thread from the write
    /// handlers. A check-then-write can still pass one write through just after suppression is set.
    /// </summary>
    private volatile bool _suppressed;

    // If the user launched airlock-audio-encode while BroadcastApp was already in
    // fallback (no TLV running, or peer tuner has nothing visible), our constructor-
    // time Init() would have been skipped and lock-audio's pipelines would never
    // spawn — so when fallback ends and we un-suppress, we have to retry the inner
    // Init. _initDone records that the inner Init has succeeded; _initErrorUtc and
    // _initError hold the most recent Init failure for monitoring.
    private bool _initDone;
    private DateTime? _initErrorUtc;
    private string? _initError;

    // Optional logger for Init failures; routed to StreamLogger by the
    // AudioEncodeApp wiring. May be left unset.
    public StreamLogger? Log { get; set; }

    public SuppressibleHlsOutput(IHLSOutput inner, bool suppressed)
    {
        _inner = inner;
        // The cast is done once here, so a non-monitorable inner output fails at construction
        // instead of on the first status poll.
        _innerStatus = inner as IHasMonitoringStatus
            ?? throw new ArgumentException($"{inner.GetType().Name} does not expose monitoring status", nameof(inner));
        _suppressed = suppressed;
    }

    public IHLSOutput Inner => _inner;
    public bool Suppressed => _suppressed;

    public bool Enabled { get => _inner.Enabled; set => _inner.Enabled = value; }
    public string Name { get => _inner.Name; set => _inner.Name = value; }
    public int Id { get => _inner.Id; set => _inner.Id = value; }
    public string Type => _inner.Type;

    /// <summary>
    /// The queue passes through unchanged, so monitoring still sees it while writes are gated.
    /// </summary>
    public Queue<(string LogData, DateTime TimeStamp)> Queue => _inner.Queue;

    public void ClearQueue() => _inner.ClearQueue();

    /// <summary>
    /// Runs the upstream initialisation (directory setup, NVENC intro etc.) unless the
    /// output is currently suppressed, in which case nothing happens and
    /// <see cref="SetSuppressed"/> performs the initialisation later. A failure is
    /// logged and remembered for monitoring rather than thrown.
    /// </summary>
    public void Init()
    {
        // While suppressed, Init leaves _initDone false, so the first SetSuppressed(false)
        // performs the deferred Init.
        if (_suppressed)
            return;

        TryInitInner();
    }

    private void TryInitInner()
    {
        try
        {
            _inner.Init();
            // A later success clears any earlier recorded failure, so monitoring stops showing a
            // stale Init error.
            _initDone = true;
            _initErrorUtc = null;
            _initError = null;
        }
        catch (Exception e)
        {
            // The failure is recorded and not rethrown. Init and SetSuppressed never throw from
            // the inner Init, and _initDone stays false so the next un-suppress tries again.
            _initErrorUtc = DateTime.UtcNow;
            _initError = $"HLS output '{Name}': init failed: {e.Message}";
            Log?.Invoke(_initError, e);
        }
    }

    /// <summary>
    /// Setter for the runtime suppression flag.
    /// </summary>
    /// <remarks>
    /// Un-suppression retries the inner Init() if it has not yet succeeded, so that a
    /// BroadcastApp outage at startup can self-heal once the TLV is back without
    /// requiring the process to restart. Failures during the retry are captured in
    /// <see cref="_initErrorUtc"/> / <see cref="_initError"/> and surfaced via
    /// <see cref="ToMonitoringStatus"/>; we don't throw out of here because the
    /// caller is the main loop, which has nothing useful to do with an exception.
    /// </remarks>
    public void SetSuppressed(bool suppress)
    {
        // The flag is set before the retry. Writes that arrive while Init is running are therefore
        // passed to the inner output, not dropped.
        _suppressed = suppress;
        // Only a successful inner Init sets _initDone. A failed attempt is retried on every later
        // un-suppress, and repeated un-suppress calls after a success never re-run Init.
        if (!suppress && !_initDone)
            TryInitInner();
    }

    public void SegmentChangedEventHandler(object source, SegmentChangedEventArgs args)
    {
        // Segment events raised while suppressed are dropped, not buffered. They are not replayed
        // when publishing resumes.
        if (_suppressed) return;
        _inner.SegmentChangedEventHandler(source, args);
    }

    public void WritePlaylist(string name, string body)
    {
        if (_suppressed) return;
        _inner.WritePlaylist(name, body);
    }

    public void WriteInitSegment(string name, byte[] bytes)
    {
        if (_suppressed) return;
        _inner.WriteInitSegment(name, bytes);
    }

    public void RemovePlaylist(string name)
    {
        if (_suppressed) return;
        _inner.RemovePlaylist(name);
    }

    /// <summary>
    /// This cast throws InvalidCastException if the inner output does not implement IDisposable.
    /// </summary>
    public void Dispose() => ((IDisposable)_inner).Dispose();

    /// <summary>
    /// Pass-through that overlays suppression state, used by the TUI's monitoring poller.
    /// When suppressed, force Connected=false so the TUI renders lock-audio as not-yet-
    /// initialised rather than as a healthy running output — otherwise the only signal an
    /// operator gets that something has gone wrong is "live-relay shows non-* tuner."
    ///
    /// When Init() has failed (BroadcastApp config fetch threw, pipeline spawn aborted),
    /// surface that error here too regardless of suppression state, unless the inner
    /// output reports a more recent error. Otherwise it would only be visible via
    /// StreamLogger, which the TUI doesn't display for HLS outputs.
    ///
    /// The wrapped object is already cast to IHasMonitoringStatus at construction, so the
    /// inner statistics are available without a type test here.
    /// </summary>
    public OutputMonitoringStatus ToMonitoringStatus()
    {
        var status = _innerStatus.ToMonitoringStatus();
        // The Init error wins only when it is newer than the inner error. With init failing at
        // 10:00:05 and an inner error at 10:00:02, the Init error is shown; an inner error at
        // 10:00:09 is kept instead. A null inner error always takes the Init error.
        if (_initErrorUtc is { } initErrorAt
            && (status.LastErrorUtc is null || initErrorAt > status.LastErrorUtc))
        {
            status.LastErrorUtc = initErrorAt;
            status.LastError = _initError;
        }
        // The suppression overlay is applied after the error merge. A suppressed output therefore
        // still shows its last Init error, while State and Connected are overwritten.
        if (_suppressed)
        {
            status.State = "SUPPRESSED";
            status.Connected = false;
        }
        return status;
    }
}

using Airlock.Streaming;

namespace Airlock.Streaming.Livewire;

/// <summary>
/// Follows a Livewire network clock master — the TTWP-CLK dialect today, LWCP once captured — from the
/// multicast datagrams the master emits at ~1.5 k packets/s, reconstructing the sample-rate crystal
/// through the same clock-recovery servo the AES67 path uses.
///
/// <para>
/// The packets carry <i>no sequence number</i> and <i>no wall-clock instant</i> — the master simply
/// broadcasts "now" at a fixed interval. That is harmless: a difference of raw 32-bit timestamps between
/// consecutive packets is an exact sample count, and the unsigned wrap makes it correct across the 2³²
/// boundary.
/// </para>
///
/// <para>
/// <b>Master election</b>, by comparing the priority byte:
/// <list type="bullet">
///   <item>one master at a time, keyed on its clock ID — a packet from a different master while the
///         current one is alive is ignored unless it may take over;</item>
///   <item>a lower priority number from a <i>different</i> master takes over at once when
///         "follow lowest priority" is on (highest priority is 0x00);</item>
///   <item>any other different master takes over only once the current master has been silent for
///         <c>masterTimeout</c> (default 5 s) — that timeout is what prevents two coexisting masters
///         from flapping.</item>
/// </list>
/// A master switch discards everything from the previous crystal before the new one is fed in.
/// </para>
///
/// <para>
/// Things deliberately NOT done: no silence, no mute, no invented samples — this class only supplies the
/// master clock as a reference; media is left alone.
/// </para>
/// </summary>
public sealed class LivewireClockSlave
{
    private readonly ClockServo _servo;
    private readonly double _nanosPerSample;
    private readonly long _masterTimeoutNanos;
    private readonly bool _followLowestPriority;

    // ---- all mutable state is guarded by _sync ----
    private readonly object _sync = new();
    private ClockState _state = ClockState.Unlocked;
    private uint _lastRawTimestamp;
    private long _timestampWrapBase;
    private bool _hasTimestamp;
    private uint _currentClockId;
    private byte _currentPriority = 255;
    private string _masterDescription = "";
    private long _lastPacketLocalNanos;
    private long _packetsSeen;
    private long _datagramsReceived;
    private long _parseFailures;

    /// <param name="clockSampleRate">The crystal rate — 48 000 on TTWP-CLK.</param>
    /// <param name="masterTimeout">How long a master may be silent before another one takes over.</param>
    /// <param name="followLowestPriority">Whether a numerically-lower priority takes over promptly.</param>
    public LivewireClockSlave(int clockSampleRate = 48000, TimeSpan? masterTimeout = null, bool followLowestPriority = true)
    {
        // At 48 000 Hz one sample is 20 833.33 ns. A timestamp multiplied by this gives the
        // nanosecond offset fed to the servo.
        _nanosPerSample = 1e9 / clockSampleRate;
        // The cast applies to TotalMilliseconds, so sub-millisecond parts are dropped before
        // scaling. The default 5 s becomes 5 000 × 1 000 000 = 5 000 000 000 ns.
        _masterTimeoutNanos = (long)(masterTimeout ?? TimeSpan.FromSeconds(5)).TotalMilliseconds * 1_000_000L;
        _followLowestPriority = followLowestPriority;
        // Three of the thresholds are in nanoseconds (1 ms, 2 s and 10 ms); the fourth is a count
        // of 24 observations.
        _servo = new ClockServo(512)
        {
            LockResidualNanos = 1_000_000,
            MinLockSamples = 24,
            MinLockSpanNanos = 2_000_000_000L,
            StepThresholdNanos = 10_000_000L,
        };
    }

    /// <summary>Lock state, updated from the receive thread.</summary>
    public ClockState State { get { lock (_sync) return _state; } }
    public long PacketsSeen => Interlocked.Read(ref _packetsSeen);
    public ClockServo Servo => _servo;

    /// <summary>
    /// Raised while _sync is held, on whichever thread called Ingest, Tick or Reset.
    /// </summary>
    public event EventHandler<ClockStateChangedEventArgs>? StateChanged;

    /// <summary>Media-time counter (in samples of the recovered crystal) at this instant. False while
    /// unlocked, so a receiver falls back to its plain estimated clock rather than chasing garbage.</summary>
    public bool TryGetMediaSampleCounter(out long counter)
    {
        counter = 0;
        lock (_sync)
        {
            if (_state == ClockState.Unlocked)
            {
                return false;
            }
        }
        // Example: a media time of 1 000 000 000 ns at 48 kHz gives a counter of 48 000.
        counter = (long)Math.Round(_servo.LocalToMedia(MonotonicClock.Nanos) / _nanosPerSample);
        return true;
    }

    /// <summary>
    /// Feed one UDP clock datagram, stamped at arrival by whoever read it off the socket. All the
    /// protocol smarts (unwrap, election, servo) live here, behind a plain byte buffer.
    /// </summary>
    public void Ingest(ReadOnlySpan<byte> datagram, long arrivalNanos)
    {
        // These counters use Interlocked outside _sync, so datagrams that fail to parse never take
        // the lock.
        Interlocked.Increment(ref _datagramsReceived);
        if (!LivewireClockPacket.TryParse(datagram, out var packet))
        {
            Interlocked.Increment(ref _parseFailures);
            return;
        }
        Interlocked.Increment(ref _packetsSeen);

        lock (_sync)
        {
            // Only a packet carrying identity can challenge the current master. While
            // _currentClockId is 0 (no master yet), any packet is adopted without election.
            if (packet.HasIdentity && _currentClockId != 0 && packet.ClockId != _currentClockId)
            {
                bool prefer = _followLowestPriority && packet.Priority < _currentPriority;
                // This compares against arrival stamps, so arrivalNanos must be on the
                // MonotonicClock time base.
                bool silent = MonotonicClock.Nanos - _lastPacketLocalNanos > _masterTimeoutNanos;
                if (!prefer && !silent)
                {
                    return;   // the current master is alive and keeps the lead — coexistence, not flap
                }
                // Different crystal from here on: nothing of the old one may leak into the new.
                _servo.Clear();
                _hasTimestamp = false;
            }
            // Identity and priority are recorded on a master change, or on the first packet after
            // construction or Reset.
            if (_currentClockId != packet.ClockId || _masterDescription.Length == 0)
            {
                _currentClockId = packet.ClockId;
                _currentPriority = packet.Priority;
                _masterDescription = $"prio={packet.Priority} hwid=0x{packet.HardwareId:X4}"
                                     + (packet.HasIdentity ? " mac=" + packet.MacAddressString : "");
            }
            // Only packets from the master in the lead get here, so a rejected competitor never
            // refreshes the silence timer.
            _lastPacketLocalNanos = arrivalNanos;

            // Raw 32-bit, counting up from boot — not epoch time.
            long stamp = Unwrap(packet.Timestamp);
            // Example at 48 kHz: a stamp of 48 000 gives 1 000 000 000 ns.
            long offsetNanos = (long)(stamp * _nanosPerSample);
            _servo.Update(arrivalNanos, offsetNanos, out bool stepped);
            // The state stays Acquiring until the servo reports lock. A packet arriving after
            // Holdover moves the state straight back to Locked or Acquiring.
            SetState(_servo.HasLock ? ClockState.Locked : ClockState.Acquiring);
        }
    }

    /// <summary>
    /// Periodically: detect a silent master and say so. Nothing here touches media — a receiver that
    /// sees <see cref="ClockState.Holdover"/> simply stops getting the master as a reference.
    /// </summary>
    public void Tick()
    {
        lock (_sync)
        {
            // Zero means nothing has been received since construction or Reset, so there is no
            // master to time out.
            if (_lastPacketLocalNanos == 0)
            {
                return;
            }
            long gap = MonotonicClock.Nanos - _lastPacketLocalNanos;
            // Only Locked and Acquiring move to Holdover, so the event fires once per silence
            // rather than on every Tick.
            if (gap > _masterTimeoutNanos && _state is ClockState.Locked or ClockState.Acquiring)
            {
                _servo.EnterHoldover();
                SetState(ClockState.Holdover, $"no clock packet for {gap / 1e9:0.0}s");
            }
        }
    }

    /// <summary>Snapshot for diagnostics / the method API.</summary>
    public ClockStats GetStats()
    {
        lock (_sync)
        {
            // double.MaxValue marks "never heard" rather than a real age.
            double ageMs = _lastPacketLocalNanos == 0
                ? double.MaxValue
                : (MonotonicClock.Nanos - _lastPacketLocalNanos) / 1e6;
            return new ClockStats
            {
                Source = ClockSourceKind.Livewire,
                State = _state,
                LastOffsetNanos = _servo.LastOffsetNanos,
                RmsResidualNanos = _servo.RmsResidualNanos,
                PeakResidualNanos = _servo.PeakResidualNanos,
                FrequencyErrorPpm = _servo.FrequencyErrorPpm,
                WindowSamples = _servo.WindowSamples,
                ReferencePacketsPerSecond = _servo.ObservationsPerSecond,
                AcceptedPackets = _servo.AcceptedCount,
                RejectedPackets = _servo.RejectedCount,
                PhaseSteps = _servo.PhaseStepCount,
                ReferenceAgeMs = ageMs,
                DatagramsReceived = Interlocked.Read(ref _datagramsReceived),
                ParseFailures = Interlocked.Read(ref _parseFailures),
                MasterDescription = _masterDescription.Length == 0 ? null : _masterDescription,
            };
        }
    }

    /// <summary>Forget everything — back to cold start (subscription changed to another source).</summary>
    public void Reset()
    {
        lock (_sync)
        {
            _servo.Clear();
            _hasTimestamp = false;
            // A zero clock ID lets the next packet from any master be adopted without election.
            _currentClockId = 0;
            _currentPriority = 255;
            _masterDescription = "";
            _lastPacketLocalNanos = 0;
            SetState(ClockState.Unlocked, "reset");
        }
    }

    /// <summary>
    /// Unwrap a 32-bit raw Livewire timestamp into a monotonically-increasing count. A step from the top
    /// quarter of the range into the bottom quarter counts as a 2³² wrap; anything else keeps the base.
    /// </summary>
    private long Unwrap(uint raw)
    {
        // This is the first stamp after construction, Reset or a master switch. The count restarts
        // at the new raw value with no wrap base.
        if (!_hasTimestamp)
        {
            _hasTimestamp = true;
            _lastRawTimestamp = raw;
            _timestampWrapBase = 0;
            return raw;
        }
        uint delta = raw - _lastRawTimestamp;   // modular: the true forward distance, 0 .. 2³²-1
        // Signed view of the same modular distance tells us whether that's really "forward" or a reboot.
        if (unchecked((int)delta) >= 0 && _lastRawTimestamp > 0xC0000000u && raw < 0x40000000u)
        {
            // Top of the range wrapped into the bottom — a genuine 2³² wrap on a long-running master.
            _timestampWrapBase += 1L << 32;
        }
        // else: backwards by a large amount (reboot) or forwards — a reboot makes the servo step.
        _lastRawTimestamp = raw;
        // Example: last raw 0xFFFF_FF00 then raw 0x0000_0100 adds 2³² to the base and returns 4
        // 294 967 552. Last raw 0x1000_0000 then raw 5 keeps the base and returns 5.
        return _timestampWrapBase + raw;
    }

    /// <summary>
    /// Callers always hold _sync. No event is raised when the state does not change.
    /// </summary>
    private void SetState(ClockState next, string? reason = null)
    {
        var prev = _state;
        if (prev == next)
        {
            return;
        }
        _state = next;
        StateChanged?.Invoke(this, new ClockStateChangedEventArgs(ClockSourceKind.Livewire, prev, next, reason));
    }
}

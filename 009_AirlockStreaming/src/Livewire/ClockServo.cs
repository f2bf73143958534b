namespace Airlock.Streaming.Livewire;

/// <summary>
/// Phase-locks a follower's LOCAL monotonic clock onto a MASTER's media clock. Observations are kept in
/// a bounded window and fitted with a least-squares line; the active map follows that fit through a
/// low-pass frequency blend and a bounded proportional phase correction, while a residual beyond the
/// step threshold is adopted in one move. Reports how tightly it is locked.
/// </summary>
public sealed partial class ClockServo
{
    private readonly object _gate = new();

    // Ring buffer of recent (localNanos, mediaNanos) observations, oldest-first.
    private readonly long[] _localNanos;
    private readonly long[] _mediaNanos;
    private int _count;
    private int _head;   // next write slot

    // The ACTIVE map: mediaNanos = appliedRef.media + appliedSlope * (localNanos - appliedRef.local).
    // While the servo is in lock this advances by a SMALL PROPORTIONAL phase correction and a SMALL
    // low-pass frequency adjustment per good observation — it is not a jump.
    private long _appliedRefLocal;
    private double _appliedIntercept;
    private double _appliedSlope;
    private bool _hasApplied;

    private double _fitSlope;      // most recent fit (for FrequencyErrorPpm)
    private double _rmsResidual;
    private double _peakResidual;
    private double _lastOffset;    // (media - model) at the latest observation

    private long _accepted;
    private long _rejected;
    private long _steps;
    private long _lastObservationLocal;
    private long _firstObservationLocal;

    public ClockServo(int windowSize = 256)
    {
        // The window holds at least 8 observations whatever is requested.
        _localNanos = new long[Math.Max(8, windowSize)];
        _mediaNanos = new long[Math.Max(8, windowSize)];
        _appliedSlope = 1.0;
        _fitSlope = 1.0;

        // A residual beyond 5 ms is a STEP — a genuine reference change, not jitter — and the follower
        // adopts it in one move. A residual within the gate is folded in.
        StepThresholdNanos = 5_000_000;
        LockResidualNanos = 250_000.0;    // RMS residual under 250 µs counts as locked
        MinLockSamples = 16;
        MinLockSpanNanos = 2_000_000_000; // hold 2 s of history before claiming lock
        FrequencyBlend = 0.25;
        PhaseTimeConstantSeconds = 4.0;   // the proportional pull toward the fit
        MaxPhaseCorrectionPpm = 500.0;
    }

    public long StepThresholdNanos { get; init; }
    public double LockResidualNanos { get; init; }
    public int MinLockSamples { get; init; }
    public long MinLockSpanNanos { get; init; }
    public double FrequencyBlend { get; init; }
    public double PhaseTimeConstantSeconds { get; init; }
    public double MaxPhaseCorrectionPpm { get; init; }

    // -- observable state ---------------------------------------------------------------------

    public bool HasLock { get; private set; }
    /// <summary>Frequency error of the fitted rate in ppm; negative = the clock is running slow
    /// relative to the master.</summary>
    public double FrequencyErrorPpm { get { lock (_gate) return (_fitSlope - 1.0) * 1_000_000.0; } }
    public double RmsResidualNanos { get { lock (_gate) return _rmsResidual; } }
    public double PeakResidualNanos { get { lock (_gate) return _peakResidual; } }
    public double LastOffsetNanos { get { lock (_gate) return _lastOffset; } }
    public int WindowSamples { get { lock (_gate) return _count; } }
    public long AcceptedCount { get { lock (_gate) return _accepted; } }
    public long RejectedCount { get { lock (_gate) return _rejected; } }
    public long PhaseStepCount { get { lock (_gate) return _steps; } }
    public long LastObservationLocalNanos { get { lock (_gate) return _lastObservationLocal; } }
    public double ObservationsPerSecond
    {
        get
        {
            lock (_gate)
            {
                if (_count < 2) return 0;
                long span = _localNanos[IndexOf(_count - 1)] - _localNanos[IndexOf(0)];
                // Example: 11 observations spanning 5 s give 10 intervals, so 10 * 1e9 / 5e9 = 2
                // per second.
                return span <= 0 ? 0 : (_count - 1) * 1e9 / span;
            }
        }
    }

    // -- feed ---------------------------------------------------------------------------------

    /// <summary>
    /// Feed one master observation: "the master said media time <paramref name="mediaNanos"/> at our
    /// local monotonic phase <paramref name="localNanos"/>". Returns false when the observation was
    /// rejected as implausible (a hard-spike jump — see the gate below).
    /// </summary>
    public bool Update(long localNanos, long mediaNanos, out bool stepped)
    {
        stepped = false;
        lock (_gate)
        {
            if (!_hasApplied)
            {
                Reset(localNanos, mediaNanos);   // first observation — adopt the reference outright
                stepped = true;
                return true;
            }

            // The residual is measured against the applied map before this sample enters the
            // window.
            double predicted = PredictLocked(localNanos);
            double residual = mediaNanos - predicted;

            // While locked with a full minimum window, a jump beyond 8x the step threshold is never
            // slew or jitter: reject it and keep free-running on the current map.
            if (HasLock && _count >= MinLockSamples && Math.Abs(residual) > StepThresholdNanos * 8)
            {
                // With the default 5 ms threshold the gate is 40 ms. A rejected sample is neither
                // stored nor fitted, and the last-observation time does not advance.
                _rejected++;
                return false;
            }

            Push(localNanos, mediaNanos);
            _lastObservationLocal = localNanos;
            _accepted++;

            // The fit runs on the enlarged window before the step test. On a step, Reset then cuts
            // the window to this one sample and zeroes the residual statistics.
            Fit();                                // always recompute the raw least-squares line

            // This test also applies when unlocked or in holdover. There the 8x gate is off, so
            // even a huge residual is taken as a step.
            if (Math.Abs(residual) > StepThresholdNanos)
            {
                // A genuine reference step: adopt the new reference outright rather than dragging
                // toward it for many seconds.
                Reset(localNanos, mediaNanos);
                // A step keeps the applied slope, drops the lock and restarts the lock span. Lock
                // is only re-evaluated on later in-lock updates.
                _steps++;
                stepped = true;
                _lastOffset = residual;
                return true;
            }

            _lastOffset = residual;

            // --- in lock: apply a SMALL correction, never a jump -------------------------------
            // Re-anchor the active map at the present local instant so the correction reads as "from
            // here", keeping the current continuous phase as the starting point.
            _appliedIntercept = predicted;
            _appliedRefLocal = localNanos;

            // (a) FREQUENCY — low-pass blend toward the fitted rate. Steadies the slope estimate rather
            // than chasing every noisy sample.
            double blended = _appliedSlope + (_fitSlope - _appliedSlope) * FrequencyBlend;

            // (b) PHASE — a proportional pull of the current phase toward the fit: read the residual
            // as a rate offset over the correction horizon, in ppm.
            double tauNanos = PhaseTimeConstantSeconds * 1e9;
            // Example: a 1 ms residual over a 4 s horizon is 1e6 / 4e9 * 1e6 = 250 ppm, closing
            // that gap in about 4 s. A residual near the 5 ms step threshold would ask for 1250
            // ppm and is capped at 500.
            double phasePpm = Math.Clamp(residual / tauNanos * 1e6, -MaxPhaseCorrectionPpm, MaxPhaseCorrectionPpm);
            // The phase term stays in the applied slope, so the next frequency blend starts from
            // it.
            _appliedSlope = blended + phasePpm * 1e-6;

            // (c) FLOOR/CAP — never let the rate run away, whatever the residual: +-10,000 ppm (1 %).
            if (_appliedSlope < 0.99 || _appliedSlope > 1.01)
                _appliedSlope = Math.Clamp(_appliedSlope, 0.99, 1.01);

            // Lock is evaluated only here, never after a rejection or a step.
            EvaluateLock();
            return true;
        }
    }

    // -- mapping ------------------------------------------------------------------------------

    /// <summary>Map a local time to media time using the applied map; identity until the first
    /// observation.</summary>
    public long LocalToMedia(long localNanos)
    {
        lock (_gate)
            return _hasApplied ? (long)PredictLocked(localNanos) : localNanos;
    }

    /// <summary>Inverse of <see cref="LocalToMedia"/>.</summary>
    public long MediaToLocal(long mediaNanos)
    {
        lock (_gate)
        {
            if (!_hasApplied) return mediaNanos;
            // The applied slope is only ever 1.0 or clamped to 0.99 to 1.01, so this division
            // never divides by zero.
            return _appliedRefLocal + (long)((mediaNanos - _appliedIntercept) / _appliedSlope);
        }
    }

    /// <summary>Mark a lost/untrusted reference without discarding the held map. Observations restart a
    /// fresh window; the clock keeps reporting the last good phase meanwhile.</summary>
    public void EnterHoldover()
    {
        lock (_gate)
        {
            // The applied map is kept, so mapping carries on at the last rate. Dropping HasLock
            // also disables the 8x rejection gate, so the first new observation far off the map is
            // adopted as a step.
            HasLock = false;
            _count = 0;
            _head = 0;
        }
    }

    /// <summary>Throw the whole map away.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            // Counters for accepted, rejected and steps survive a Clear. With _hasApplied false,
            // the next Update goes through Reset as a first observation.
            _count = 0;
            _head = 0;
            _hasApplied = false;
            _appliedSlope = 1.0;
            HasLock = false;
            _rmsResidual = 0;
            _peakResidual = 0;
            _lastOffset = 0;
            _fitSlope = 1.0;
        }
    }

    // -- internals ----------------------------------------------------------------------------

    private void Reset(long localNanos, long mediaNanos)
    {
        _count = 0;
        _head = 0;
        Push(localNanos, mediaNanos);
        _appliedRefLocal = localNanos;
        _appliedIntercept = mediaNanos;
        // Only a first observation (after construction or Clear) forces the slope to 1.0.
        if (!_hasApplied)
            _appliedSlope = 1.0;             // first sample / fresh lock starts from unity
        // A step reuses the current applied slope — a reference change is an OFFSET event, not a
        // rate change, and resetting the slope would silently destroy a good frequency estimate.
        // A FULL reset (Clear) sets it back to unity instead.
        _hasApplied = true;
        HasLock = false;
        _rmsResidual = 0;
        _peakResidual = 0;
        _lastObservationLocal = localNanos;
        _firstObservationLocal = localNanos;
        // The first observation returns before the accepted counter is bumped; this makes sure it
        // is counted.
        _accepted = Math.Max(_accepted, 1);
    }

    private void Push(long localNanos, long mediaNanos)
    {
        // Set only when the window is empty, so the lock span measures time since the window last
        // restarted, not since the oldest sample still retained.
        if (_count == 0) _firstObservationLocal = localNanos;
        _localNanos[_head] = localNanos;
        _mediaNanos[_head] = mediaNanos;
        // Once full, the next write overwrites the oldest observation.
        _head = (_head + 1) % _localNanos.Length;
        if (_count < _localNanos.Length) _count++;
    }

    /// <summary>One least-squares pass over the window, centred on the given reference point.
    /// <paramref name="accept"/> selects which observations participate — null means all.
    /// Returns the slope, NaN if degenerate.</summary>
    private double FitPass(long refLocal, long refMedia,
        Func<int, double, bool>? accept, out double intercept, Span<double> residuals)
    {
        // Centring on the reference keeps x and y small. Raw nanosecond timestamps squared in
        // double would lose the precision the slope needs.
        double sumX = 0, sumY = 0, sumXX = 0, sumXY = 0;
        int n = 0;
        for (int i = 0; i < _count; i++)
        {
            // When a filter is given, residuals must have at least _count entries in logical
            // (oldest-first) order.
            if (accept is not null && !accept(i, residuals[i])) continue;
            int slot = IndexOf(i);
            double x = _localNanos[slot] - refLocal;          // local phase
            double y = _mediaNanos[slot] - refMedia;          // media phase
            sumX += x; sumY += y; sumXX += x * x; sumXY += x * y; n++;
        }
        if (n < 3)
        {
            intercept = 0;
            return double.NaN;
        }

        // The denominator is zero when every participating local time is the same, so no rate can
        // be fitted.
        double denom = n * sumXX - sumX * sumX;
        if (Math.Abs(denom) < 1e-6)
        {
            intercept = 0;
            return double.NaN;
        }
        double slopeLocal = (n * sumXY - sumX * sumY) / denom;    // media nanoseconds per local nanosecond
        // The intercept is in centred units: media minus refMedia at local time refLocal.
        intercept = (sumY - slopeLocal * sumX) / n;
        return slopeLocal;
    }

    private void EvaluateLock()
    {
        long span = _lastObservationLocal - _firstObservationLocal;
        // With the defaults, locking needs 16 samples, 2 s of span and an RMS residual of 250 µs
        // or less.
        bool locked = _count >= MinLockSamples
                      && span >= MinLockSpanNanos
                      && _rmsResidual <= LockResidualNanos;

        // Hysteresis-ish: once locked, a single moderately-noisy residual does not bounce the lock off.
        if (HasLock && !locked)
            locked = _rmsResidual <= LockResidualNanos * 4 && _count >= MinLockSamples;

        HasLock = locked;
    }

    private double PredictLocked(long localNanos)
        => _appliedIntercept + _appliedSlope * (localNanos - _appliedRefLocal);

    /// <summary>Logical age -> physical slot; oldest is logical 0.</summary>
    private int IndexOf(int logical) => (((_count == _localNanos.Length) ? _head : 0) + logical) % _localNanos.Length;
}

/// <summary>
/// Immutable snapshot of one clock follower's state.
/// </summary>
public sealed record ClockStats
{
    public ClockSourceKind Source { get; init; }
    public ClockState State { get; init; }
    public double LastOffsetNanos { get; init; }      // signed, nanoseconds
    public double RmsResidualNanos { get; init; }
    public double PeakResidualNanos { get; init; }
    public double FrequencyErrorPpm { get; init; }    // negative = slow
    public int WindowSamples { get; init; }
    public double ReferencePacketsPerSecond { get; init; }
    public long AcceptedPackets { get; init; }
    public long RejectedPackets { get; init; }
    public long DatagramsReceived { get; init; }      // raw datagrams — decoded or not
    public long ParseFailures { get; init; }          // malformed traffic on the clock socket
    public long PhaseSteps { get; init; }
    public double ReferenceAgeMs { get; init; }       // age of the last reference observation
    public string MasterDescription { get; init; }
}

public sealed class ClockStateChangedEventArgs : EventArgs
{
    public ClockStateChangedEventArgs(ClockSourceKind source, ClockState previous, ClockState current, string? reason)
    { Source = source; Previous = previous; Current = current; Reason = reason; }

    public ClockSourceKind Source { get; }
    public ClockState Previous { get; }
    public ClockState Current { get; }
    public string? Reason { get; }

    public override string ToString() => $"{Source}: {Previous} -> {Current}{(Reason is null ? "" : " (" + Reason + ")")}";
}

/// <summary>
/// An LWSYNC clock packet: an RTP-style header followed by the sending device's identity fields
/// (magic, priority, hardware id and MAC), 36 bytes on the wire.
/// </summary>
public readonly struct LivewireClockPacket
{
    public const int Size = 36;
    /// <summary>Minimum datagram accepted — the fixed RTP header.</summary>
    public const int MinimumUsableSize = 12;

    public byte Version { get; init; }               // RTP version byte (0x80 when written)
    public byte PayloadType { get; init; }
    public ushort Sequence { get; init; }            // big-endian on the wire
    public uint Timestamp { get; init; }
    public uint Ssrc { get; init; }
    public uint FrameCounter { get; init; }
    public uint PacketId { get; init; }
    public byte Magic { get; init; }
    public byte Priority { get; init; }              // selection priority
    public ushort HardwareId { get; init; }
    public ulong MacAddress48 { get; init; }         // 48-bit MAC address
    public int ParsedLength { get; init; }

    /// <summary>
    /// 30 bytes reach through the hardware id. With 30 to 35 bytes HasIdentity is true while the
    /// MAC stays 0.
    /// </summary>
    public bool HasIdentity => ParsedLength >= 30;   // MAGIC + PRIORITY + HWID
    /// <summary>
    /// Example: Magic 0x12, Priority 0x05, HardwareId 0x3456 gives 0x12053456.
    /// </summary>
    public uint ClockId => ((uint)Magic << 24) | ((uint)Priority << 16) | HardwareId;
    public string MacAddressString
    {
        get
        {
            if (!HasIdentity) return "";
            // 17 characters are 6 hex pairs and 5 dashes, most significant byte first.
            Span<char> s = stackalloc char[17];
            var o = 0;
            for (var i = 5; i >= 0; i--)
            {
                var b = (byte)(MacAddress48 >> (i * 8));
                if (o > 0) s[o++] = '-';
                s[o++] = Hex(b >> 4);
                s[o++] = Hex(b & 0x0F);
            }
            return new string(s[..o]);
        }
    }

    private static char Hex(int v) => (char)(v < 10 ? '0' + v : 'A' + (v - 10));

    public static bool TryParse(ReadOnlySpan<byte> source, out LivewireClockPacket packet)
    {
        packet = default;
        if (source.Length < MinimumUsableSize) return false;
        // The top two bits of the first byte carry the RTP version.
        if ((source[0] >> 6) != 2) return false;   // RTP v2

        // Longer datagrams are read only up to 36 bytes. Fields past the end of a shorter one stay
        // zero. Bytes 12 to 15 are never read.
        var take = Math.Min(source.Length, Size);
        packet = new LivewireClockPacket
        {
            Version = source[0],
            PayloadType = source[1],
            Sequence = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(source[2..]),
            Timestamp = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(source[4..]),
            Ssrc = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(source[8..]),
            FrameCounter = take >= 20 ? System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(source[16..]) : 0,
            PacketId = take >= 24 ? System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(source[20..]) : 0,
            Magic = take >= 27 ? source[26] : (byte)0,
            Priority = take >= 28 ? source[27] : (byte)0,
            HardwareId = take >= 30 ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(source[28..]) : (ushort)0,
            MacAddress48 = take >= Size ? ReadMac(source[30..]) : 0,
            ParsedLength = take,
        };
        return true;
    }

    /// <summary>Serialise to the 36-byte wire form.</summary>
    public int Write(Span<byte> dst)
    {
        if (dst.Length < Size) throw new ArgumentException("buffer too small for an LWSYNC packet", nameof(dst));
        // Clearing leaves the bytes this method does not write (12 to 15 and 24 to 25) as zero.
        dst[..Size].Clear();
        // A default Version of 0 is written as 0x80 so the packet still passes the version check
        // in TryParse.
        dst[0] = Version == 0 ? (byte)0x80 : Version;
        dst[1] = PayloadType;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(dst[2..], Sequence);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(dst[4..], Timestamp);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(dst[8..], Ssrc);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(dst[16..], FrameCounter);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(dst[20..], PacketId);
        dst[26] = Magic;
        dst[27] = Priority;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(dst[28..], HardwareId);
        WriteMac(dst[30..], MacAddress48);
        return Size;
    }

    private static ulong ReadMac(ReadOnlySpan<byte> s)
    {
        ulong v = 0;
        // The caller guarantees 6 bytes here, since it reads the MAC only when at least 36 bytes
        // are taken.
        for (var i = 0; i < 6; i++) v = (v << 8) | s[i];
        return v;
    }

    private static void WriteMac(Span<byte> dst, ulong mac)
    {
        // This writes big-endian; bits above the low 48 of the ulong are dropped.
        for (var i = 0; i < 6; i++) dst[i] = (byte)(mac >> ((5 - i) * 8));
    }

    public override string ToString() =>
        $"LWSYNC seq={Sequence} ts={Timestamp} prio={Priority} hwid=0x{HardwareId:X4}{(HasIdentity ? " mac=" + MacAddressString : "")}";
}

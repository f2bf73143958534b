using System.Diagnostics;
using System.Runtime.InteropServices;
using Airlock.Engine;
using Airlock.Interop;

namespace Airlock.Decode;

/// <summary>
/// One paced sender per feed. Every decoded frame is retimed from the sender's media clock
/// onto our wall-clock axis, held until its deadline and then sent to the NDI output. Video
/// and audio each have their own ring, pacer and send thread.
/// </summary>
public sealed class PacedSender : IDisposable
{
    // Ring depths per lane. When a ring is full the oldest held frame is dropped and counted.
    private const int VideoSlots = 32;
    private const int AudioSlots = 96;

    private readonly NdiOutput _ndi;
    private readonly SendPacer _videoPacer;
    private readonly SendPacer _audioPacer;
    private readonly Func<string?> _vancSource; // this feed's own caption data, sent with each video frame
    private readonly bool _watermarked;

    private readonly Ring _video = new(VideoSlots);
    private readonly Ring _audio = new(AudioSlots);
    // Per-lane hold positions, so that one lane's deadline never pins the other's.
    private long _lastVideoDeadline;
    private long _lastAudioDeadline;
    /// <summary>
    /// Volatile, so the send threads see Dispose's stop without holding a lock.
    /// </summary>
    private volatile bool _running = true;

    // -------- Diagnostics: arrival gaps, slack, send lateness, depth and sender-PTS jumps,
    // collected here and reported and reset by DiagLine.
    private readonly object _diagGate = new();
    private long _dArrPrev = -1;
    private long _dGapMin = long.MaxValue, _dGapMax = -1;
    private long _dArrCount;
    private long _dSlackMin = long.MaxValue;
    private long _dLateMax = long.MinValue, _dLateMin = long.MaxValue;
    private long _dPtsPrev = -1;
    private long _dPtsJumps;
    private int _dDepthMax;

    /// <summary>
    /// Wall-clock now in ms.
    /// </summary>
    internal static long NowMs => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;

    public PacedSender(NdiOutput ndi, int budgetMs, bool watermarked, Func<string?> vancSource)
    {
        _ndi = ndi;
        _videoPacer = new SendPacer(budgetMs);
        _audioPacer = new SendPacer(budgetMs);
        _watermarked = watermarked;
        _vancSource = vancSource;
        // 1 ms system-timer resolution, so short holds are not rounded up to the default quantum.
        if (OperatingSystem.IsWindows()) timeBeginPeriod(1);
        // The send threads start in the constructor, so the rings and pacers must already be
        // assigned.
        _videoThread = new Thread(() => Drain(_video, true))
        {
            IsBackground = true,
            Name = "vdec-pace-v",
        };
        _audioThread = new Thread(() => Drain(_audio, false))
        {
            IsBackground = true,
            Name = "vdec-pace-a",
        };
        _videoThread.Start();
        _audioThread.Start();
    }

    private readonly Thread _videoThread;
    private readonly Thread _audioThread;

    /// <summary>Current video hold depth.</summary>
    public long VideoDepth { get { lock (_video) return _video.Count; } }
    /// <summary>
    /// Lock order is video, then audio; any other path taking both must use the same order.
    /// </summary>
    public long Drops { get { lock (_video) lock (_audio) return _video.Drops + _audio.Drops; } }
    public long Late => _videoPacer.Late + _audioPacer.Late;
    /// <summary>Total holds reanchored by the pacers.</summary>
    public long Reanchors => _videoPacer.Reanchors + _audioPacer.Reanchors;

    /// <summary>
    /// Returns one diagnostics line and resets the interval counters.
    /// ptsJumps counts sender-PTS discontinuities.
    /// </summary>
    public string DiagLine()
    {
        long gapMin, gapMax, slackMin, sendLateMax, sendLateMin, ptsJumps;
        int depthMax;
        long arrivalCount;
        lock (_diagGate)
        {
            gapMin = _dGapMin; gapMax = _dGapMax;
            arrivalCount = _dArrCount;
            slackMin = _dSlackMin;
            sendLateMax = _dLateMax; sendLateMin = _dLateMin;
            ptsJumps = _dPtsJumps;
            depthMax = _dDepthMax;
            // Reset to the sentinels that F prints as "-". _dArrPrev and _dPtsPrev are kept, so
            // the first gap of the next interval spans the reset.
            _dGapMin = long.MaxValue; _dGapMax = -1; _dArrCount = 0;
            _dSlackMin = long.MaxValue;
            _dLateMin = long.MaxValue; _dLateMax = long.MinValue;
            _dPtsJumps = 0; _dDepthMax = 0;
        }
        static string F(long v, long unset) => v == unset ? "-" : v.ToString();
        return $"pace n={arrivalCount} gap {F(gapMin, long.MaxValue)}/{F(gapMax, -1)}ms " +
               $"slackMin {F(slackMin, long.MaxValue)}ms " +
               $"sendLate {F(sendLateMin, long.MaxValue)}/{F(sendLateMax, long.MinValue)}ms " +
               $"depth {VideoDepth} (max {depthMax}) " +
               $"ptsJump {ptsJumps} " +
               $"| v late={_videoPacer.Late} reanch={_videoPacer.Reanchors} " +
               $"· a late={_audioPacer.Late} reanch={_audioPacer.Reanchors} · drops={Drops}";
    }

    /// <summary>Per-frame arrival cadence + hold depth, taken at submission (before any hold).</summary>
    private void DiagArrival(long now, long deadline, in DecodePipeline.VideoSample f, int depthNow)
    {
        lock (_diagGate)
        {
            // The first arrival has no predecessor, so it adds no gap.
            if (_dArrPrev >= 0)
            {
                long gap = now - _dArrPrev;
                if (gap < _dGapMin) _dGapMin = gap;
                if (gap > _dGapMax) _dGapMax = gap;
            }
            _dArrPrev = now;
            _dArrCount++;
            // Slack is how long the frame will be held; a negative value means it arrived already
            // past its deadline.
            long slack = deadline - now;
            if (slack < _dSlackMin) _dSlackMin = slack;
            if (depthNow > _dDepthMax) _dDepthMax = depthNow;
            // Frames without a PTS neither count a jump nor move _dPtsPrev, so the next stamped
            // frame is compared with the last stamped one.
            if (f.PtsNs != ulong.MaxValue)
            {
                long ptsMs = (long)(f.PtsNs / 1_000_000UL);
                // Integer ms. For example, 30000/1001 gives 33 ms, and fpsNum 0 falls back to 40
                // ms.
                long periodMs = PeriodMs(f.FpsNum, f.FpsDen);
                // A step counts as a jump when it differs from one period by more than half a
                // period. At 25 fps (40 ms), a step of 65 ms counts and a step of 55 ms does not.
                if (_dPtsPrev >= 0 && Math.Abs(ptsMs - _dPtsPrev - periodMs) > periodMs / 2) _dPtsJumps++;
                _dPtsPrev = ptsMs;
            }
        }
    }

    /// <summary>Late-send reading (positive = sent past its deadline).</summary>
    private void DiagSend(long lateBy)
    {
        lock (_diagGate)
        {
            if (lateBy > _dLateMax) _dLateMax = lateBy;
            if (lateBy < _dLateMin) _dLateMin = lateBy;
        }
    }

    /// <summary>
    /// Called with one decoded frame. Copies it into a ring slot, stamps its deadline and
    /// leaves it for the send thread — never blocks on NDI.
    /// </summary>
    public unsafe void SubmitVideo(in DecodePipeline.VideoSample f)
    {
        long now = NowMs;
        // Without a PTS the frame is held at the cadence clock; the deadline stays monotonic.
        long deadline = f.PtsNs == ulong.MaxValue
            ? Math.Max(now, _lastVideoDeadline + PeriodMs(f.FpsNum, f.FpsDen))
            : _videoPacer.DeadlineFor((long)(f.PtsNs / 1_000_000UL), now);
        // Recorded for both paths, so a later PTS-less frame continues from here.
        _lastVideoDeadline = deadline;
        int depth;
        lock (_video)
        {
            var s = Reserve(_video);
            // Buffers only grow. A smaller frame reuses the larger buffer, and Bytes carries the
            // live length.
            if (s.Buf.Length < f.Bytes) s.Buf = new byte[f.Bytes]; // sized once per format, reused
            new ReadOnlySpan<byte>((void*)f.Data, f.Bytes).CopyTo(s.Buf);
            if (_watermarked && f.Width > 0)
                Watermark(f.Width, f.Height).Blend(s.Buf.AsSpan(0, f.Bytes));
            (s.Bytes, s.A, s.B, s.C, s.D, s.PtsNs, s.DeadlineMs) =
                (f.Bytes, f.Width, f.Height, f.FpsNum, f.FpsDen, f.PtsNs, deadline);
            Commit(_video);
            depth = _video.Count;
        }
        DiagArrival(now, deadline, f, depth);
        // Set after the lock is released. It wakes a send thread sleeping on the old head so it
        // re-reads the deadline.
        _video.Kick.Set();
    }

    public unsafe void SubmitAudio(in DecodePipeline.AudioSample a)
    {
        long now = NowMs;
        // Assumes interleaved 32-bit float samples; zero channels gives zero frames.
        int frames = a.Channels > 0 ? a.Bytes / sizeof(float) / a.Channels : 0;
        // Example: 48 kHz stereo with 7680 bytes is 960 frames, which is 20 ms. The floor of 1
        // keeps PTS-less deadlines strictly advancing for tiny blocks.
        long dur = a.SampleRate > 0 ? Math.Max(1, frames * 1000L / a.SampleRate) : 20; // one block's duration in ms
        long deadline = a.PtsNs == ulong.MaxValue
            ? Math.Max(now, _lastAudioDeadline + dur)
            : _audioPacer.DeadlineFor((long)(a.PtsNs / 1_000_000UL), now);
        _lastAudioDeadline = deadline;
        lock (_audio)
        {
            var s = Reserve(_audio);
            if (s.Buf.Length < a.Bytes) s.Buf = new byte[a.Bytes];
            new ReadOnlySpan<byte>((void*)a.Data, a.Bytes).CopyTo(s.Buf);
            // Watermark tone, stamped at submission: the slot's bytes are the packet.
            if (_watermarked && a.Channels > 0)
            {
                var floats = a.Bytes / sizeof(float);
                // The byte buffer is pinned to view it as floats; the second argument is frames
                // per channel.
                fixed (byte* p = s.Buf)
                    Tone(a.SampleRate, a.Channels).Apply(new Span<float>(p, floats), floats / a.Channels);
            }
            (s.Bytes, s.A, s.B, s.PtsNs, s.DeadlineMs) = (a.Bytes, a.SampleRate, a.Channels, a.PtsNs, deadline);
            Commit(_audio);
        }
        _audio.Kick.Set();
    }

    /// <summary>periodMs(fpsNum, fpsDen): a period in ms for a 0-guarded cadence.</summary>
    private static long PeriodMs(int fpsN, int fpsD) =>
        fpsN > 0 ? Math.Max(1, 1000L * fpsD / fpsN) : 40;

    /// <summary>
    /// Claim the next tail slot for writing under the caller's lock — dropping the oldest
    /// held frame if the ring is full (drop-oldest: the newest frame wins, and the drop is counted).
    /// </summary>
    private static Slot Reserve(Ring r)
    {
        if (r.Count == r.Slots.Length)
        {
            // The ring is full here, so Tail equals Head; advancing Head drops the oldest frame
            // and frees its slot for the newest. A head slot still being sent is kept: it swaps
            // places with the next slot, and that next frame is dropped instead.
            if (r.Sending)
            {
                int next = (r.Head + 1) % r.Slots.Length;
                (r.Slots[r.Head], r.Slots[next]) = (r.Slots[next], r.Slots[r.Head]);
            }
            r.Head = (r.Head + 1) % r.Slots.Length;
            r.Count--;
            r.Drops++;
        }
        // When a drop happened, this is the slot just vacated. The caller fills it and must Commit
        // under the same lock, or Count and Tail disagree.
        return r.Slots[r.Tail];
    }

    private static void Commit(Ring r)
    {
        r.Tail = (r.Tail + 1) % r.Slots.Length;
        r.Count++;
    }

    /// <summary>
    /// One send thread: hold the head until its deadline, send it, repeat. Waits on the
    /// lane's event rather than polling.
    /// </summary>
    private unsafe void Drain(Ring r, bool video)
    {
        while (_running)
        {
            Slot? due = null;
            long waitMs;
            lock (r)
            {
                if (r.Count == 0)
                {
                    // With an empty ring, the thread waits up to 100 ms or until the next Kick.
                    waitMs = 100;
                }
                else
                {
                    var head = r.Slots[r.Head];
                    // Only the head is examined, so frames leave in ring order even if a later one
                    // has an earlier deadline.
                    waitMs = head.DeadlineMs - NowMs;
                    if (waitMs <= 0) { due = head; r.Sending = true; }
                }
            }
            if (due == null)
            {
                // Sleep out most of the hold; the last ≤ 2 ms is a short spin.
                if (waitMs > 2) r.Kick.WaitOne((int)Math.Min(waitMs - 2, 100));
                else Thread.SpinWait(200);
                continue;
            }
            // Send lateness is measured for video only.
            if (video) DiagSend(NowMs - due.DeadlineMs);
            // Pinned for the whole send, because NDI receives a raw pointer into the slot's
            // buffer.
            fixed (byte* p = due.Buf)
            {
                if (video)
                {
                    var f = new DecodePipeline.VideoSample((nint)p, due.Bytes, due.A, due.B, due.C, due.D, due.PtsNs);
                    _ndi.SendVideo(f, _vancSource?.Invoke());
                }
                else
                {
                    _ndi.SendAudio(new DecodePipeline.AudioSample((nint)p, due.Bytes, due.A, due.B, due.PtsNs));
                }
            }
            // Head advances only after the send returns.
            lock (r)
            {
                r.Head = (r.Head + 1) % r.Slots.Length;
                r.Count--;
                r.Sending = false;
            }
        }
    }

    // Watermark blender per resolution and tone per audio format, rebuilt when the format changes.
    private VideoWatermark? _mark;
    private int _markW, _markH;
    private WatermarkTone? _tone;
    private int _toneRate, _toneCh;

    private VideoWatermark Watermark(int w, int h)
    {
        if (_mark == null || _markW != w || _markH != h)
        {
            var (nw, nh) = (w, h);
            (_markW, _markH) = (nw, nh);
            // The stride of w * 2 matches UYVY at 2 bytes per pixel; frames in another layout
            // would not match it.
            _mark = new VideoWatermark(w, h, w * 2, FourCC_video_type_e.FourCC_video_type_UYVY);
        }
        return _mark;
    }

    private WatermarkTone Tone(int rate, int channels)
    {
        if (_tone == null || _toneRate != rate || _toneCh != channels)
        {
            var (nr, nc) = (rate, channels);
            (_toneRate, _toneCh) = (nr, nc);
            _tone = new WatermarkTone(rate, channels, 8192, 0x41495232u);
        }
        return _tone;
    }

    public void Dispose()
    {
        _running = false;
        _video.Kick.Set(); // wake waiting send threads so they see the stop flag
        _audio.Kick.Set();
        // Each thread gets at most 2 s; a send still blocked in NDI is not waited on further.
        _videoThread.Join(2000);
        _audioThread.Join(2000);
        // Disposed after the joins, so a send thread that has stopped no longer waits on them.
        _video.Kick.Dispose(); _audio.Kick.Dispose();
        // Balances the timeBeginPeriod(1) from the constructor.
        if (OperatingSystem.IsWindows()) timeEndPeriod(1);
    }

    /// <summary>One held frame together with its send deadline. The buffer is sized once
    /// per format and reused; Bytes is the live length.</summary>
    private sealed class Slot
    {
        public int Bytes, A, B, C, D;
        public byte[] Buf = Array.Empty<byte>();
        public ulong PtsNs; // the frame's original PTS
        public long DeadlineMs;
    }

    /// <summary>Fixed ring between the submitting thread and the send thread: drop-oldest
    /// when full, the newest frame wins.</summary>
    private sealed class Ring
    {
        public readonly Slot[] Slots;
        public int Head, Tail, Count;
        public long Drops;
        public bool Sending; // the head slot is being sent outside the lock
        public readonly AutoResetEvent Kick = new(false);

        public Ring(int slots) => Slots = Enumerable.Range(0, slots).Select(_ => new Slot()).ToArray();
    }

    // Windows timer resolution (winmm); only called on Windows.
    [DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint ms);
    [DllImport("winmm.dll")] private static extern uint timeEndPeriod(uint ms);
}

using Serilog;
using Airlock.Engine;
using Airlock.AudioDelay;

namespace Airlock.AudioIo;

/// <summary>
/// One shared ALSA capture stream per card: every input instance on that card
/// subscribes to the SAME stream and takes its slice. Instances can
/// never contend — the read is one-way, so there is no device to seize and hold
/// exclusively. The stream opens wide enough for the max channel offset + count
/// across subscribers, and REOPENS wider when a later subscriber needs more.
/// </summary>
public sealed class AudioCaptureHub : IDisposable
{
    // One device block's worth of audio, by TIME rather than by channel count:
    // 50/s everywhere — 960 at 48k, 1920 at 96k.
    private const int AlsaBlocksPerSecond = 50;
    /// <summary>
    /// This is the pause after a failed open or a stall before the next attempt. It is skipped when
    /// a widening reopen is pending.
    /// </summary>
    private const int RetrySeconds = 3;
    /// <summary>
    /// Facade.Running already reads false after 1.5 s without data; the stream is only torn down
    /// and reopened after 5 s.
    /// </summary>
    private const int StallSeconds = 5;

    private readonly ILogger _log;
    private readonly object _lock = new();
    private readonly Dictionary<string, SharedDevice> _devices = new(StringComparer.OrdinalIgnoreCase);
    private bool _disposed;

    /// <summary>
    /// The arguments are api, device name, sample rate and channel width. The ALSA block is rate/50
    /// frames: 48000 gives 960 and 44100 gives 882. Math.Max keeps it at least 1.
    /// </summary>
    internal Func<string, string, int, int, ICaptureDevice> PhysicalFactory { get; set; }
        = (api, device, rate, channels) => api.Equals("asio", StringComparison.OrdinalIgnoreCase)
            ? new AsioCaptureDevice(device, rate, channels, requestedBufferFrames: 0)
            : new AlsaCaptureDevice(device, rate, channels, Math.Max(1, rate / AlsaBlocksPerSecond));

    private readonly Dictionary<string, Func<string, string, int, int, ICaptureDevice>> _backends
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Register a backend under an api name (Audio I/O instance <c>Backend</c>).
    /// Built-ins (alsa / asio) stay factory-based so a test can still substitute
    /// the seam; anything stored in <c>_backends</c> is authoritative and wins.
    /// </summary>
    public void RegisterBackend(string api, Func<string, string, int, int, ICaptureDevice> factory)
    {
        // A later registration under the same name replaces the earlier one. It takes effect at
        // the next open, because the factory is looked up on every (re)open.
        lock (_lock) _backends[api] = factory;
    }

    private Func<string, string, int, int, ICaptureDevice> FactoryFor(string api)
    {
        lock (_lock)
            return _backends.TryGetValue(api, out var f) ? f : PhysicalFactory;
    }

    public AudioCaptureHub(ILogger log)
    {
        _log = log.ForContext("Source", "AudioCaptureHub");
    }

    /// <summary>
    /// A hub-owned capture stream for <paramref name="deviceName"/>. The returned
    /// facade mimics <see cref="Engine.ICaptureDevice"/> for the bridge: its
    /// block width is <paramref name="channels"/> (the instance slice) and its
    /// callback hands over just that slice. The first open of a card fixes its
    /// sample rate; a bridge that asks for a different rate is refused rather
    /// than silently resampled.
    /// </summary>
    public ICaptureDevice OpenShared(string api, string deviceName, int sampleRate, int channelOffset, int channels)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The key holds the full device name, not AlsaCard's card half, so "hw:0,0" and "hw:0,1"
        // get separate streams here.
        var key = api + "|" + deviceName;
        lock (_lock)
        {
            if (!_devices.TryGetValue(key, out var dev))
                _devices[key] = dev = new SharedDevice(this, api, deviceName, sampleRate);
            // The first open fixes the rate. A mismatched request throws and leaves the existing
            // stream as it was.
            if (dev.SampleRate != sampleRate)
                throw new InvalidOperationException(
                    $"audio device '{deviceName}' is already open at {dev.SampleRate} Hz (requested {sampleRate} Hz)");
            // The facade is returned unattached; the stream only starts when its Start calls
            // Attach.
            return new Facade(dev, channelOffset, channels);
        }
    }

    /// <summary>
    /// Point-in-time delivery state per shared stream, so a stalled or failing
    /// card is visible rather than silent. Channel NAMES stay presentation-side.
    /// </summary>
    public IReadOnlyList<DeviceState> Snapshot()
    {
        lock (_lock)
            return _devices.Select(kv => new DeviceState(
                kv.Key, kv.Value.DeliveredRecently, kv.Value.LastError, kv.Value.SubscriberCount)).ToList();
    }

    /// <param name="Key">The hub key: "<c>api</c>|<c>deviceName</c>".</param>
    public readonly record struct DeviceState(string Key, bool Receiving, string? Error, int Subscribers);

    public void Dispose()
    {
        lock (_lock)
        {
            // After this, OpenShared throws ObjectDisposedException.
            _disposed = true;
            foreach (var d in _devices.Values) d.Shutdown();
            _devices.Clear();
        }
    }

    private void Remove(SharedDevice dev)
    {
        lock (_lock)
        {
            // The entry is removed only if it is still this instance, so a newer SharedDevice
            // opened under the same key is not dropped.
            if (_devices.TryGetValue(dev.Api + "|" + dev.Name, out var d) && ReferenceEquals(d, dev))
                _devices.Remove(dev.Api + "|" + dev.Name);
        }
    }

    // --- the shared device -------------------------------------------------

    private sealed class SharedDevice(AudioCaptureHub hub, string api, string name, int sampleRate)
    {
        public string Api { get; } = api;
        public string Name { get; } = name;
        public int SampleRate { get; } = sampleRate;
        private readonly object _subLock = new();
        private readonly List<Facade> _subs = new();
        /// <summary>
        /// The snapshot is rebuilt under _subLock on every change. The capture thread iterates it
        /// without locking and never sees the list while it is being mutated.
        /// </summary>
        private volatile Facade[] _subsSnapshot = Array.Empty<Facade>();
        private Thread? _thread;
        private volatile bool _running;
        private volatile bool _reopenWider;
        private int _openWidth;
        private long _lastDataMs;
        private volatile string? _lastError;

        /// <summary>The last open failure, surfaced to a subscriber so a dead
        /// card fails that bridge (its delay objects then carry the reason)
        /// instead of looking alive with silence.</summary>
        public string? LastError => _lastError;

        /// <summary>
        /// Current subscriber count, lock-free over the delivery snapshot.
        /// </summary>
        public int SubscriberCount => _subsSnapshot.Length;

        /// <summary>
        /// Whether a block arrived in the last second and a half — the "is the
        /// device actually delivering" signal, independent of a subscriber ever
        /// attaching (so it is testable on the SIM backend) and of whether the
        /// supervise loop is running. <c>_lastDataMs == 0</c> means no block has
        /// ever arrived; the supervise loop seeds it with the current tick count,
        /// so a device that never started reads false after that 1.5 s.
        /// </summary>
        public bool DeliveredRecently
        {
            // A value of 0 is reserved for "never". Otherwise the stream counts as delivering if
            // the last block is under 1500 ms old.
            get { var ms = Interlocked.Read(in _lastDataMs); return ms != 0 && Environment.TickCount64 - ms < 1500; }
        }

        /// <summary>
        /// Join the stream. The FIRST subscriber starts the supervise loop; a
        /// later one that needs more channels than the stream is open with makes
        /// the loop reopen it wider. Throws if the last open failed.
        /// </summary>
        public void Attach(Facade f)
        {
            // The hub lock is taken before _subLock, in Dispose's order, so joining and the hub
            // entry are decided together with a Detach.
            lock (hub._lock)
            lock (_subLock)
            {
                _subs.Add(f); _subsSnapshot = _subs.ToArray();
                // A facade opened before the last subscriber left puts its device back in the hub,
                // unless a newer device has taken the key meanwhile.
                hub._devices.TryAdd(Api + "|" + Name, this);
                // The width needed is the largest offset+count. Slices 0+2 and 2+2 need a
                // 4-channel stream.
                var needed = _subs.Max(s => s.ChannelOffset + s.Channels);
                // A loop that is stopping but has not reached its exit check is revived. The loop
                // clears _thread under this lock as it exits, so a null thread means none runs and
                // a new one is started: a device whose last subscriber left can be restarted.
                _running = true;
                if (_thread is null)
                {
                    _openWidth = needed;
                    _thread = new Thread(Supervise) { IsBackground = true, Name = "cap-hub-" + Name };
                    _thread.Start();
                }
                else if (needed > _openWidth)
                {
                    // The width only grows. A detach never narrows a running stream.
                    _openWidth = needed;     // the loop reopens wider
                    _reopenWider = true;
                }
            }
            // A subscriber joining a card whose last open failed is refused with that failure's
            // message.
            if (_lastError is { } err) throw new InvalidOperationException(err);
        }

        public void Detach(Facade f)
        {
            // Same lock order as Attach, so "last one out" and leaving the hub are one step.
            lock (hub._lock)
            lock (_subLock)
            {
                _subs.Remove(f); _subsSnapshot = _subs.ToArray();
                if (_subs.Count > 0) return;          // the stream keeps serving the rest
                _running = false;                     // last one out: stop + close
                // The device leaves the hub before the join, so a new OpenShared for the same key
                // builds a fresh SharedDevice instead of reusing this stopping one.
                hub.Remove(this);
            }
            // The wait is bounded at 5 s. A pending 3 s retry sleep can delay the loop's exit by
            // up to that long.
            _thread?.Join(5000);
        }

        public void Shutdown()
        {
            lock (_subLock) { _subs.Clear(); _subsSnapshot = Array.Empty<Facade>(); _running = false; }
            _thread?.Join(5000);
        }

        private void Supervise()
        {
            string? lastReported = null;
            while (true)
            {
                ICaptureDevice? device = null;
                try
                {
                    int width;
                    // Width and flag are taken together under the lock. A widening request that
                    // lands after this read sets the flag again and causes one more reopen. The
                    // loop only ends here, under the lock, so an Attach either revives it before
                    // this check or finds _thread cleared and starts a new one.
                    lock (_subLock) { if (!_running) { _thread = null; return; } width = _openWidth; _reopenWider = false; }
                    device = hub.FactoryFor(Api).Invoke(Api, Name, SampleRate, width);
                    // Width is captured per open, so each block is sliced with the stride of the
                    // stream that produced it.
                    device.Start((input, frames) => OnCapture(input, frames, width));
                    _lastError = null; lastReported = null;
                    // The tick is seeded so the stall check gives a freshly opened stream 5 s to
                    // deliver its first block.
                    Interlocked.Exchange(ref _lastDataMs, Environment.TickCount64);
                    hub._log.Information("Capture hub {Device}: opened ({Rate} Hz, {Ch} ch, {Subs} subscriber(s))",
                        Name, SampleRate, width, _subsSnapshot.Length);
                    // The inner loop ends on stop, on a pending widen or on a stall. The device is
                    // then disposed in finally and reopened unless stopped.
                    while (_running && !_reopenWider)
                    {
                        Thread.Sleep(250);
                        if (Environment.TickCount64 - Interlocked.Read(in _lastDataMs) > StallSeconds * 1000L)
                        {
                            hub._log.Warning("Capture hub {Device}: no data for {S}s — restarting", Name, StallSeconds);
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error stays set until the next successful open, so subscribers attaching
                    // meanwhile are refused.
                    _lastError = ex.Message;
                    if (ex.Message != lastReported)   // failures repeat every 3 s; log once per state
                    {
                        lastReported = ex.Message;
                        hub._log.Warning("Capture hub {Device}: open failed — {Error} (retrying every {S}s)", Name, ex.Message, RetrySeconds);
                    }
                }
                finally
                {
                    // A failing Dispose is swallowed so it cannot end the supervise loop.
                    try { device?.Dispose(); } catch { /* ignored */ }
                }
                if (_running && !_reopenWider) Thread.Sleep(RetrySeconds * 1000);
            }
        }

        private void OnCapture(ReadOnlySpan<float> input, int frames, int deviceChannels)
        {
            // Every device block refreshes the delivery time, even with no subscribers.
            Interlocked.Exchange(ref _lastDataMs, Environment.TickCount64);
            foreach (var f in _subsSnapshot)
                f.Deliver(input, frames, deviceChannels);
        }
    }

    // --- the per-instance facade -------------------------------------------

    /// <summary>
    /// What a bridge's audio reader sees: the same Start/Stop/SampleRate/Channels/
    /// BlockFrames shape as an exclusive <see cref="AlsaCaptureDevice"/>, plus
    /// <see cref="Deliver"/> — the hub pushing this instance's slice of each
    /// device block on the device's capture thread.
    /// The facade owns nothing: stopping it only detaches this instance.
    /// </summary>
    private sealed class Facade(SharedDevice dev, int channelOffset, int channels) : ICaptureDevice
    {
        public int ChannelOffset { get; } = channelOffset;
        public int SampleRate => dev.SampleRate;
        public int Channels { get; } = channels;
        public int BlockFrames { get; private set; }
        public bool Running => _attached && dev.DeliveredRecently;

        private AudioCaptureCallback? _cb;
        private float[] _slice = Array.Empty<float>();
        private volatile bool _attached;

        public void Start(AudioCaptureCallback onCapture)
        {
            if (_attached) throw new InvalidOperationException("already started");
            _cb = onCapture;
            _attached = true;
            // Attach joins before it refuses, so a refused facade leaves the stream again.
            try { dev.Attach(this); }
            catch { _attached = false; _cb = null; dev.Detach(this); throw; }
        }

        public void Stop()
        {
            if (!_attached) return;
            // The flag is cleared before Detach, so a Deliver still running from an older snapshot
            // returns early.
            _attached = false;          // stop delivery even if the stream lives on
            dev.Detach(this);
            _cb = null;
        }

        public void Dispose() => Stop();

        /// Called by the hub with one device block (producer thread). Passes the
        /// slice straight through when it is the whole block, otherwise copies it
        /// into a reused staging buffer.
        public void Deliver(ReadOnlySpan<float> input, int frames, int deviceChannels)
        {
            // _cb is read once into a local, so a concurrent Stop clearing it cannot null it
            // mid-call.
            var cb = _cb;
            if (!_attached || cb is null) return;
            // On a pass-through the callback receives the device's own buffer, with no copy.
            if (ChannelOffset == 0 && Channels == deviceChannels)
            {
                BlockFrames = frames;
                cb(input, frames);
                return;
            }
            // The staging buffer only grows and is reused. The span handed over is overwritten by
            // the next block, so it is valid only during the callback.
            if (_slice.Length < frames * Channels) _slice = new float[frames * Channels];
            for (var f = 0; f < frames; f++)
                for (var c = 0; c < Channels; c++)
                {
                    // Samples are interleaved frame-major. With an 8-channel stream and offset 4,
                    // frame 1 channel 0 reads index 1·8+4 = 12. An index past the block reads 0,
                    // giving silence for a slice wider than the stream currently open.
                    var src = f * deviceChannels + ChannelOffset + c;
                    _slice[f * Channels + c] = src < input.Length ? input[src] : 0f;
                }
            BlockFrames = frames;
            cb(_slice.AsSpan(0, frames * Channels), frames);
        }
    }
}
